/*
 * Adapts a live GameManager to the combat-outcome interface by forwarding each member to the
 * game's own services. Most calls go through null-conditional access, so a missing AI interactor,
 * quest manager, archiver, player GM or stats binder gives a no-op or a default value instead of
 * an exception. No state is held beyond the two constructor references. Each penalty call and each
 * closeout builds a fresh helper over the game's current handlers.
 */
using System.Collections.Generic;
using Syretec;
using Syretec.Achievements;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using UnityEngine;

/// <summary>
/// <see cref="ICombatOutcomeContext"/> backed by the live <see cref="GameManager"/>.
/// The cost handlers (gm.Stats, gm.PlayerInventory, ...) it hands out are the
/// exact ones the rest of a combat round already uses — nothing is rebuilt.
/// </summary>
public sealed class GameManagerCombatOutcomeContext : ICombatOutcomeContext {
    private readonly GameManager gameManager;
    /// <summary>
    /// May be null, in which case ArchiveCombatResult does nothing.
    /// </summary>
    private readonly RoundTranscriptArchiver roundTranscriptArchiver;

    public GameManagerCombatOutcomeContext(GameManager gameManager, RoundTranscriptArchiver roundTranscriptArchiver) {
        this.gameManager = gameManager;
        this.roundTranscriptArchiver = roundTranscriptArchiver;
    }

    /// <summary>
    /// The round index is the game's count of turns taken so far.
    /// </summary>
    public int RoundIndex => gameManager.turnsTaken;
    public QuestState QuestState => gameManager.questState;
    public string CurrentNarrative => gameManager.AIInteractor?.currentMessage?.narrative;
    /// <summary>
    /// Reads false when there is no player GM at all.
    /// </summary>
    public bool PlayerGmActive => gameManager.PlayerGm?.IsActive ?? false;

    public void AddHistoryMessage(string message, AIRole role) =>
        gameManager.AIInteractor?.AddMessageToHistory(message, role);

    public void RequestNarration(NarratorTurn turn) => gameManager.AIInteractor?.RequestNarration(turn);

    public void ArchiveCombatResult(int roundIndex, CombatResult result, string[] enemyNames) =>
        roundTranscriptArchiver?.AddCombatResult(roundIndex, result, enemyNames);

    public void MarkQuestCharacterDead(string questCharacterId) {
        // Null or empty ids stop here and never reach the scene runtime state.
        if (string.IsNullOrEmpty(questCharacterId)) return;
        gameManager.QuestManager?.SceneRuntimeState?.MarkCharacterDead(questCharacterId);
    }

    public void UnlockAchievement(AchievementId id) => AchievementService.Unlock(id);

    /// <summary>
    /// Planning and applying each construct their own applier, so a plan is applied by a different
    /// instance built over the same live handlers.
    /// </summary>
    public DefeatPenaltyPlan PlanPartyWipePenalty() => CreateDefeatPenaltyApplier().PlanPartyWipe();
    public void ApplyPenalty(DefeatPenaltyPlan plan) => CreateDefeatPenaltyApplier().Apply(plan);

    public void RunCloseout(EncounterOutcomeReport outcome, IReadOnlyList<CombatantModel> humans) {
        var gm = gameManager;
        // Republishing falls back to false when there is no stats binder, so closeout sees a
        // failed republish rather than a null reference.
        new EncounterCloseout(gm.Stats, gm.ItemsManager, gm.Progression, playerId =>
            gm.PlayerStatsBinder?.Republish(playerId) ?? false).Run(outcome, humans);
    }

    public void SuppressNextEndQuest() => gameManager.QuestManager?.SuppressNextEndQuest();

    public void PushPromptToPhones(string prompt) {
        // Null or empty prompts never reach UpdateFirebasePrompt.
        if (string.IsNullOrEmpty(prompt)) return;
        gameManager.UpdateFirebasePrompt(prompt);
    }

    public void SetGameState(GameState state) => gameManager.SetGameState(state);

    /// <summary>
    /// A fresh <see cref="DefeatPenaltyApplier"/> over this GameManager's live
    /// cost handlers — one shared construction for both penalty calls above.
    /// </summary>
    private DefeatPenaltyApplier CreateDefeatPenaltyApplier() {
        var gm = gameManager;
        // Players are passed as a closure, so the applier reads the player dictionary when it
        // calls it, not at construction time.
        return new DefeatPenaltyApplier(
            gm.Stats, gm.PlayerInventory, gm.Equipment, gm.DeckManager, gm.Progression,
            () => gm.players.Values, ItemFactsBuilder.ForItemId,
            patch => {
                var rs = gm.RoomService;
                // Without a room service, or while it is disconnected, the patch is silently
                // dropped.
                if (rs == null || !rs.IsConnected) return;
                rs.ApplyPatch(patch, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
            },
            playerId => gm.MirrorPlayerInventory(playerId),
            playerId => gm.PlayerStatsBinder?.Republish(playerId) ?? false);
    }
}
