using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.Wire;

/// <summary>
/// What VoteCombatEncounter needs from its host.
/// </summary>
public interface IVoteCombatEncounterHost
{
    string RoomCode { get; }
    GameState CurrentState { get; }
    void SetGameState(GameState state);
    StatsService Stats { get; }

    /// <summary>
    /// Coroutines for the encounter run through Runner.
    /// </summary>
    ICoroutineRunner Runner { get; }

    IEnumerable<Player> Players { get; }

    /// <summary>
    /// The party combatants spawned when the fight begins.
    /// </summary>
    IReadOnlyDictionary<string, CombatantModel> Companions { get; }

    /// <summary>
    /// Seated players the host runs in place of a human.
    /// </summary>
    IReadOnlyList<Player> SeatedCpus { get; }

    void DismissCompanion(string companionId);

    bool IsAwaitingCustomization(string playerId);

    void EnsureEquipmentInitialized();

    IReadOnlyDictionary<string, string> EquipmentOf(string playerId);

    /// <summary>The quest this fight resolves.</summary>
    object ActiveQuest { get; }

    IReadOnlyList<string> CombatEnvironments { get; }

    string EnvironmentId { get; }

    IEnumerable<QuestCharacter> LivingSceneCast { get; }

    ICombatEconomy CreateEconomy();
    IVoteCombatWirePublisher CreateWirePublisher();
    /// <summary>
    /// isKnownVoter decides from a voter id whether a ballot is taken.
    /// </summary>
    Syretec.VoteCombat.Wire.VoteCombatBallotReceiver CreateBallotReceiver(IBallotSink sink, System.Func<string, bool> isKnownVoter);

    Syretec.VoteCombat.Host.IVoteCombatSfx Sfx { get; }

    /// <summary>
    /// Records a defeated enemy against the quest's kill objective and grants its XP to
    /// the beating player.
    /// </summary>
    bool GrantQuestKillXp(string playerId, string encounterId, string enemyId, int xpValue);

    /// <summary>
    /// Extra votes come from the player's items and are counted per player id.
    /// </summary>
    int ExtraVotesFromItems(string playerId);

    int LootableItemCount(string playerId);

    string Localize(string key);
    void RenamePlayer(string playerId, string newName);

    string CastName(string name);
    string EnemyDisplayName(string catalogId);

    /// <summary>
    /// Use DeltaTime and CombatSpeed for combat pacing, rather than reading frame time directly.
    /// </summary>
    float DeltaTime { get; }

    float CombatSpeed { get; }

    /// <summary>
    /// Every BeginVoteCombat should be paired with an EndVoteCombat.
    /// </summary>
    void BeginVoteCombat(Syretec.VoteCombat.Host.ICombatItemHost itemHost);

    void EndVoteCombat();

    void ClearRoundItemState();
    void PlayBattleTheme();
    void PlayAmbient();

    /// <summary>
    /// Narrates one line through the shared narrator, hiding at the end only when asked.
    /// </summary>
    IEnumerator Speak(NarratorDialogue line, bool hideAtEnd);

    // ── the encounter's own surfaces ─────────────────────────────────────

    /// <summary>Cancels work the encounter starts in the background when the game goes away.</summary>
    System.Threading.CancellationToken Cancel { get; }

    /// <summary>The canvas the default host view is built under.</summary>
    UnityEngine.Transform RunnerCanvas { get; }

    /// <summary>Where the pointer is, in screen pixels.</summary>
    System.Func<UnityEngine.Vector3> Mouse { get; }

    /// <summary>The pooled combatant views the default stage draws from.</summary>
    CombatantViewPools CombatantViewPools { get; }

    /// <summary>How far the combat camera stands from the tableau.</summary>
    float CameraDistance { get; }

    /// <summary>The speaker that reads lines aloud, or null when none is live.</summary>
    object HumanStreamSpeaker { get; }

    /// <summary>The economy for one encounter.</summary>
    ICombatEconomy BeginCombatEconomy();

    /// <summary>The wire for one encounter under <paramref name="wireKey"/>; a previous wire
    /// still open is cleared first.</summary>
    IVoteCombatWirePublisher BeginCombatWire(int wireKey, IVoteCombatWirePublisher previous);

    /// <summary>Tells the room the fight has begun for the table's member.</summary>
    void PublishCombatStarted(VoteCombatTableauMember player);

    /// <summary>Clears what a fight that never came up left behind.</summary>
    void ClearCombatState();

    /// <summary>Runs one of <paramref name="toolbox"/>'s items on <paramref name="receiverId"/>;
    /// <paramref name="done"/> gets the item used, or null.</summary>
    void RunVoteCombatItem(string receiverId, IReadOnlyList<string> toolbox, System.Action<string> done);

    /// <summary>Uses a party utility item; <paramref name="done"/> tells whether it was used.</summary>
    void UseVoteCombatUtilityItem(string utilityItemId, System.Action<bool> done);
}
