using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.Wire;
using MelsaVik.FirebaseRest;

/// <summary>
/// <see cref="IVoteCombatEncounterHost"/> backed by the live <see cref="GameManager"/>.
/// The seam reaches the very RoomService/ItemsManager a round already uses —
/// nothing is rewired or rebuilt. It holds no state beyond the game and its sfx,
/// so building one per call is cheap and never stale.
/// </summary>
public sealed class GameManagerVoteCombatEncounterHost : IVoteCombatEncounterHost {
    // How long a spoken line stays up before the next command.
    private const float SpokenLineHoldSeconds = 0.65f;

    private readonly GameManager game;
    private readonly IVoteCombatSfx sfx;

    public GameManagerVoteCombatEncounterHost(GameManager game, IVoteCombatSfx sfx = null) {
        // The game is required up front; every member dereferences it without checking.
        this.game = game ?? throw new ArgumentNullException(nameof(game));
        this.sfx = sfx ?? new SoundEffectManagerVoteCombatSfx();
    }

    public string RoomCode => game.GameCode;
    public GameState CurrentState => game.currentState;
    public void SetGameState(GameState state) => game.SetGameState(state);
    public StatsService Stats => game.Stats;
    public ICoroutineRunner Runner => game;
    public IEnumerable<Player> Players => game.players.Values;
    public IReadOnlyDictionary<string, CombatantModel> Companions => game.Companions;

    public IReadOnlyList<Player> SeatedCpus => Syretec.CpuPlayers.In(game.RoomService?.Players);

    public void DismissCompanion(string companionId) => game.CompanionParty?.Dismiss(companionId);

    /// <summary>Delegates to GameManager's own join tracker, the single
    /// authority for the awaiting-customization set.</summary>
    public bool IsAwaitingCustomization(string playerId) =>
        game.LateJoinPlayerCoordinator?.IsAwaitingCustomization(playerId) ?? false;

    public void EnsureEquipmentInitialized() => game.Equipment?.EnsureAllInitialized();
    public IReadOnlyDictionary<string, string> EquipmentOf(string playerId) => game.Equipment?.EquippedForPlayer(playerId);

    public object ActiveQuest => game.QuestManager?.ActiveQuest;

    public IReadOnlyList<string> CombatEnvironments {
        get {
            // Environment values are turned into strings; a missing quest or scene gives an empty
            // list, never null.
            var envs = game.QuestManager?.CurrentScene?.CombatEnvironments;
            var result = new List<string>();
            if (envs == null) return result;
            foreach (var e in envs) result.Add(e.ToString());
            return result;
        }
    }

    public string EnvironmentId => game.QuestManager?.CurrentScene?.EnvironmentId;

    public IEnumerable<QuestCharacter> LivingSceneCast {
        get {
            var qm = game.QuestManager;
            var runtime = qm?.SceneRuntimeState;
            // The cast is filtered lazily, so dead characters are judged when the sequence is
            // walked, not when the property is read.
            return QuestCastBuilder.EnumerateSceneCast(qm?.ActiveQuest, qm?.CurrentScene, runtime)
                .Where(qc => qc != null && runtime?.IsCharacterDead(qc.Id) != true);
        }
    }

    public ICombatEconomy CreateEconomy() => new VoteCombatEconomyHandler(
        game.PlayerInventory, game.PartyInventory, game.Equipment,
        ClassDefaultItemsOf);

    public IVoteCombatWirePublisher CreateWirePublisher() => new RoomServiceVoteCombatPublisher(game.RoomService);

    public VoteCombatBallotReceiver CreateBallotReceiver(IBallotSink sink, Func<string, bool> isKnownVoter) =>
        new VoteCombatBallotReceiver(game.RoomService, sink, isKnownVoter);

    public IVoteCombatSfx Sfx => sfx;

    // Routed through Progression. Returns whether the reward actually landed.
    public bool GrantQuestKillXp(string playerId, string encounterId, string enemyId, int xpValue) =>
        game.Progression != null && game.Progression.GrantQuestKillXp(playerId, encounterId, enemyId, xpValue);

    public int ExtraVotesFromItems(string playerId) =>
        game.Equipment?.EquippedEffectTotal(playerId, EventEffectKind.CombatVotes) ?? 0;

    /// <summary>
    /// How many of the player's items could be lost on defeat, as counted by
    /// <see cref="DefeatPenaltyService"/>.
    /// </summary>
    public int LootableItemCount(string playerId) {
        if (string.IsNullOrEmpty(playerId)) return 0;
        // Class default items are passed as null here, while the economy is handed the character's
        // class defaults.
        var subject = new PenaltySubject(playerId, CharacterIdOf(playerId),
            game.PlayerInventory.ToDict(playerId), equipped: null);
        return DefeatPenaltyService.LootableItemCount(subject, ItemFactsBuilder.ForItemId);
    }

    public string Localize(string key) => Localization.T(key);

    // Unknown ids are no-ops.
    public void RenamePlayer(string playerId, string newName) {
        // Unknown or empty ids return before any rename is sent.
        if (string.IsNullOrEmpty(playerId)
            || !game.players.TryGetValue(playerId, out var player)) return;
        RoomPlayerRename.Rename(game.RoomService, player, newName);
    }

    public string EnemyDisplayName(string catalogId) => Localization.TVoteCombatEnemyName(catalogId);

    // Tournament cast swap — null stage (no tournament running) is the
    // identity by design, so the same call serves both worlds.
    public string CastName(string name) => game.RandomEventStage == null ? name : game.RandomEventStage.Cast.NameFor(name);
    public float DeltaTime => Time.deltaTime;
    public float CombatSpeed => GameSettings.CombatSpeed;

    public void BeginVoteCombat(ICombatItemHost itemHost) => game.EncounterBracket.Open(itemHost);
    public void EndVoteCombat() => game.EncounterBracket.Close();
    public void ClearRoundItemState() => game.ItemsManager?.ClearRoundState();

    public void PlayBattleTheme() =>
        SoundtrackManager.Instance?.PlayExclusive(TrackMapping.TrackId.BattleTheme, -1f, 0.5f);
    public void PlayAmbient() => SoundtrackManager.Instance?.PlayAmbient(-1f);

    public IEnumerator Speak(NarratorDialogue line, bool hideAtEnd) {
        var narrator = game.narratorManager;
        var ui = game.uiManager;
        // Nothing is raised before this point, so an early exit leaves no prompt state behind.
        if (narrator == null || ui == null) yield break;
        // No hide is registered for an undisplayable line: a refusal must not
        // leave a prompt level that the next real presentation trusts later.
        if (ui.promptUIHandler == null) yield break;
        // The raise happens only after the handler check, so every raise meets a hide below when
        // the line is cut short or the caller asks for one.
        ui.promptUIHandler.RaiseUntilHidden(21);
        var completed = false;
        try {
            yield return narrator.SpeakDialogueAtTable(line,
                (text, seconds) => ui.ShowPrompt(text, useTypewriterEffect: true, seconds));
            yield return new WaitForSeconds(SpokenLineHoldSeconds);
            completed = true;
        }
        finally {
            // An interrupted line is always hidden and the narrator told it was cancelled; a
            // finished line stays up unless the caller asked to hide it.
            if (hideAtEnd || !completed) {
                if (ui != null && ui.promptUIHandler != null) ui.HidePrompt();
                if (narrator != null) narrator.Hide(immediately: !completed);
            }
        }
    }

    // ── the encounter's own surfaces ─────────────────────────────────────

    private readonly System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
    private CombatantViewPools viewPools;

    /// <summary>Cancelled once the game object is gone, so background warm-ups stop with it.</summary>
    public System.Threading.CancellationToken Cancel {
        get {
            if (game == null && !cancel.IsCancellationRequested) cancel.Cancel();
            return cancel.Token;
        }
    }

    public Transform RunnerCanvas =>
        game.uiManager != null && game.uiManager.canvas != null ? game.uiManager.canvas.transform : null;

    public Func<Vector3> Mouse => () => Input.mousePosition;

    // One set of pools for the host's life, parented under the canvas it was first asked under.
    public CombatantViewPools CombatantViewPools => viewPools ??= new CombatantViewPools(RunnerCanvas);

    // The combat view stands at the grid camera's overview boom length.
    public float CameraDistance => GridCameraController.OverviewBoomLength;

    // The tutorial is read through the narrator that Speak uses; null when the scene has none.
    public object HumanStreamSpeaker => game.narratorManager != null ? game.narratorManager : null;

    public ICombatEconomy BeginCombatEconomy() => CreateEconomy();

    public IVoteCombatWirePublisher BeginCombatWire(int wireKey, IVoteCombatWirePublisher previous) {
        if (previous != null) {
            // A wire left open by an earlier fight is cleared; its fault is only logged.
            previous.Clear()?.ContinueWith(t => Debug.LogWarning(
                    $"[GameManagerVoteCombatEncounterHost] clearing the previous combat wire failed: {t.Exception?.GetBaseException().Message}"),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
        Debug.Log($"[GameManagerVoteCombatEncounterHost] combat wire {wireKey} opened");
        return CreateWirePublisher();
    }

    public void PublishCombatStarted(VoteCombatTableauMember player) {
        int seated = player?.Humans.Count ?? 0;
        Debug.Log($"[GameManagerVoteCombatEncounterHost] combat started for {seated} seated player(s), lead {player?.Id ?? "none"}");
    }

    public void ClearCombatState() {
        // The bracket is only closed when it was opened; the round's item state is cleared either way.
        if (game.EncounterBracket.IsOpen) game.EncounterBracket.Close();
        game.ItemsManager?.ClearRoundState();
    }

    public void RunVoteCombatItem(string receiverId, IReadOnlyList<string> toolbox, Action<string> done) {
        string used = null;
        if (!string.IsNullOrEmpty(receiverId) && toolbox != null) {
            var itemHost = game.EncounterBracket.ItemHost;
            foreach (var itemId in toolbox) {
                if (string.IsNullOrEmpty(itemId)) continue;
                if (itemHost != null && !itemHost.AcceptsItemUse(receiverId, itemId)) continue;
                if (game.ApplyConsumableItem(receiverId, itemId, 1)) { used = itemId; break; }
            }
        }
        done?.Invoke(used);
    }

    public void UseVoteCombatUtilityItem(string utilityItemId, Action<bool> done) {
        // A party utility acts on every seated player it applies to.
        bool used = false;
        if (!string.IsNullOrEmpty(utilityItemId)) {
            foreach (var playerId in new List<string>(game.players.Keys)) {
                if (game.ApplyConsumableItem(playerId, utilityItemId, 1)) used = true;
            }
        }
        done?.Invoke(used);
    }

    /// <summary>The player's character id as a string, or null when the player
    /// is unknown or has no character.</summary>
    private string CharacterIdOf(string playerId) {
        if (string.IsNullOrEmpty(playerId) || !game.players.TryGetValue(playerId, out var p) || p == null) return null;
        // A player with no character gives null, so neither class default items nor a character id
        // are looked up for it.
        return p.Character != CharacterId.None ? p.Character.ToString() : null;
    }

    /// <summary>The class default items of the player's character, or null.</summary>
    private IReadOnlyCollection<string> ClassDefaultItemsOf(string playerId) {
        var characterId = CharacterIdOf(playerId);
        // A character missing from the catalog gives null rather than an empty collection.
        return characterId != null ? Syretec.CombatantCatalog.GetBaseStats(characterId)?.defaultItems : null;
    }
}
