/*
 * Defines the request and result objects passed to the stage, plus a one-shot operation status.
 * All properties are get-only except on StageOperation. Constructors normalize their inputs so
 * readers need fewer null checks: missing lists become empty arrays, empty id strings become null,
 * negative gold is clamped to zero, and a non-positive load timeout falls back to the default. The
 * static builders DeathBeat.From and StageCombatant.FromSnapshot turn core read-model objects into
 * stage-facing ones and return null when given null. StageOperation settles once, and every later
 * call leaves it unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>Every await path in the stage: completion / failure to <c>IsDone</c>.</summary>
    public interface IStageOperation
    {
        bool IsDone { get; }
        bool Succeeded { get; }
        string Error { get; }
    }

    /// <summary>Completed/failed operation with an error value.</summary>
    public sealed class StageOperation : IStageOperation
    {
        public bool IsDone { get; private set; }
        public bool Succeeded { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Returns an operation that is already done and succeeded, so a loop waiting on IsDone
        /// ends at once.
        /// </summary>
        public static StageOperation Completed()
        {
            var operation = new StageOperation();
            operation.Complete();
            return operation;
        }

        public static StageOperation Failed(string error)
        {
            var operation = new StageOperation();
            operation.Fail(error);
            return operation;
        }

        public void Complete()
        {
            // The first settle wins. A Complete after a Fail, or a second Complete, leaves the
            // state as it was. Fail guards the same way.
            if (IsDone) return;
            IsDone = true;
            Succeeded = true;
        }

        public void Fail(string error)
        {
            if (IsDone) return;
            IsDone = true;
            Succeeded = false;
            // A null or empty message is stored as "failed", so a failed operation always has an
            // Error. For example, Fail(null) gives Succeeded false and Error "failed".
            Error = string.IsNullOrEmpty(error) ? "failed" : error;
        }
    }

    public sealed class BlockedBeat
    {
        public BlockedBeat(string cardId, string enemyActorId, IReadOnlyList<string> blockerIds,
            bool wholePartyBlocked, string floatText)
        {
            CardId = cardId;
            EnemyActorId = enemyActorId;
            // A null blocker list becomes an empty array, so consumers can loop over BlockerIds
            // without a null check.
            BlockerIds = blockerIds ?? Array.Empty<string>();
            WholePartyBlocked = wholePartyBlocked;
            FloatText = floatText;
        }

        public string CardId { get; }
        public string EnemyActorId { get; }
        public IReadOnlyList<string> BlockerIds { get; }
        public bool WholePartyBlocked { get; }
        public string FloatText { get; }
    }

    public sealed class CardPlayRequest
    {
        public CardPlayRequest(string cardId, CardKind kind, CombatSide side, string actorId,
            string representativeVoterId, IReadOnlyList<string> cheeringVoterIds, IReadOnlyList<string> targetIds,
            string cardActionId, IReadOnlyList<string> affectedIds = null, string cardDefId = null)
        {
            CardId = cardId;
            Kind = kind;
            Side = side;
            ActorId = actorId;
            RepresentativeVoterId = representativeVoterId;
            // Lists default to empty arrays, and empty id strings become null. This way
            // CardActionId and CardDefId are either null or non-empty, never "".
            CheeringVoterIds = cheeringVoterIds ?? Array.Empty<string>();
            TargetIds = targetIds ?? Array.Empty<string>();
            CardActionId = string.IsNullOrEmpty(cardActionId) ? null : cardActionId;
            AffectedIds = affectedIds ?? Array.Empty<string>();
            CardDefId = string.IsNullOrEmpty(cardDefId) ? null : cardDefId;
        }

        public string CardId { get; }
        public CardKind Kind { get; }
        public CombatSide Side { get; }
        public string ActorId { get; }
        public string RepresentativeVoterId { get; }
        public IReadOnlyList<string> CheeringVoterIds { get; }
        public IReadOnlyList<string> TargetIds { get; }
        public IReadOnlyList<string> AffectedIds { get; }
        public string CardActionId { get; }
        public string CardDefId { get; }
    }

    public sealed class DeathBeat
    {
        public DeathBeat(string combatantId, bool isHuman, int goldToPile, string ghostColor,
            LootPileSnapshot pileAfter, string goldFloatText)
        {
            CombatantId = combatantId;
            IsHuman = isHuman;
            // Negative gold is clamped to zero: -5 becomes 0, and 12 stays 12.
            GoldToPile = goldToPile < 0 ? 0 : goldToPile;
            GhostColor = ghostColor;
            PileAfter = pileAfter;
            GoldFloatText = goldFloatText;
        }

        /// <summary>Only humans keep a ghost color.</summary>
        public static DeathBeat From(DeathNotice notice, string ghostColor, LootPileSnapshot pileAfter,
            string goldFloatText)
        {
            // A null notice gives a null beat rather than an exception, so callers must check the
            // result.
            if (notice == null) return null;
            // Non-human deaths drop the ghost color passed in, so GhostColor is null for them
            // whatever the caller supplied.
            return new DeathBeat(notice.CombatantId, notice.IsHuman, notice.GoldToPile,
                notice.IsHuman ? ghostColor : null, pileAfter, goldFloatText);
        }

        public string CombatantId { get; }
        public bool IsHuman { get; }
        public int GoldToPile { get; }
        public string GhostColor { get; }
        public LootPileSnapshot PileAfter { get; }
        public string GoldFloatText { get; }
    }

    public sealed class DiceShowRequest
    {
        public DiceShowRequest(string cardId, string rollerId, IReadOnlyList<DiceRoll> rolls, string resultText)
        {
            CardId = cardId;
            RollerId = rollerId;
            Rolls = rolls ?? Array.Empty<DiceRoll>();
            ResultText = resultText;
        }

        public string CardId { get; }
        public string RollerId { get; }
        public IReadOnlyList<DiceRoll> Rolls { get; }
        public string ResultText { get; }

        public int Total
        {
            get
            {
                // Null rolls are skipped: values 3, 5 and a null entry give 8, and an empty list
                // gives 0. The sum is recomputed on every read.
                var total = 0;
                foreach (var roll in Rolls)
                {
                    if (roll != null) total += roll.Value;
                }
                return total;
            }
        }

        /// <summary>True when any die landed on its highest face.</summary>
        public bool AnyMaxFace
        {
            get
            {
                foreach (var roll in Rolls)
                {
                    // Returns at the first non-null roll whose Value is at least
                    // DiceFaces.Of(roll.Type). Null entries are skipped, and an empty list returns
                    // false.
                    if (roll != null && roll.Value >= DiceFaces.Of(roll.Type)) return true;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Per-combatant staging plan built by session wiring:
    /// <see cref="EquipmentByPlacement"/> maps a kit snap-point key to an equipment catalog id.
    /// </summary>
    public sealed class StageCombatant
    {
        public StageCombatant(string id, CombatSide side, string characterId, string catalogId,
            bool isCompanion, int slot, bool isGhost = false, string ghostColor = null,
            IReadOnlyDictionary<string, string> equipmentByPlacement = null, bool allowQuestDrawing = false)
        {
            Id = id;
            Side = side;
            CharacterId = characterId;
            CatalogId = catalogId;
            IsCompanion = isCompanion;
            Slot = slot;
            IsGhost = isGhost;
            GhostColor = ghostColor;
            // Unlike the list arguments elsewhere in this file, a null equipment map is stored as
            // null, so readers must check it.
            EquipmentByPlacement = equipmentByPlacement;
            AllowQuestDrawing = allowQuestDrawing;
        }

        public string Id { get; }
        public CombatSide Side { get; }
        public string CharacterId { get; }
        public string CatalogId { get; }
        public bool IsCompanion { get; }
        /// <summary>
        /// Derived, not stored: a companion on the Human side does not count as human here.
        /// </summary>
        public bool IsHuman => Side == CombatSide.Human && !IsCompanion;
        public int Slot { get; }
        public bool IsGhost { get; }
        public string GhostColor { get; }
        public IReadOnlyDictionary<string, string> EquipmentByPlacement { get; }
        public bool AllowQuestDrawing { get; }

        /// <summary>Build a staging plan from a read-model snapshot (UI/session layer only).</summary>
        public static StageCombatant FromSnapshot(CombatantSnapshot snapshot, int slot, string ghostColor = null,
            IReadOnlyDictionary<string, string> equipmentByPlacement = null, bool allowQuestDrawing = false)
        {
            if (snapshot == null) return null;
            // IsGhost is set when the snapshot is human and not alive. Quest drawing is kept only
            // for Enemy-side snapshots, so passing true for a Human-side snapshot stores false.
            return new StageCombatant(snapshot.Id, snapshot.Side, snapshot.CharacterId, snapshot.CatalogId,
                snapshot.IsCompanion, slot, snapshot.IsHuman && !snapshot.IsAlive, ghostColor, equipmentByPlacement,
                allowQuestDrawing && snapshot.Side == CombatSide.Enemy);
        }
    }

    /// <summary>
    /// Live-state delta for one staged character.
    /// </summary>
    public sealed class StageCombatantUpdate
    {
        /// <summary>
        /// Every value is optional, so one update can carry only hp, or only statuses. A null
        /// GhostColor or Statuses stays null rather than being replaced with an empty value.
        /// </summary>
        public StageCombatantUpdate(string combatantId, int? hp = null, int? maxHp = null,
            bool? isGhost = null, string ghostColor = null, IReadOnlyCollection<StatusAilmentType> statuses = null)
        {
            CombatantId = combatantId;
            Hp = hp;
            MaxHp = maxHp;
            IsGhost = isGhost;
            GhostColor = ghostColor;
            Statuses = statuses;
        }

        public string CombatantId { get; }
        public int? Hp { get; }
        public int? MaxHp { get; }
        public bool? IsGhost { get; }
        public string GhostColor { get; }
        public IReadOnlyCollection<StatusAilmentType> Statuses { get; }
    }

    public sealed class StageEnterRequest
    {
        public const float DefaultLoadTimeoutSeconds = 30f;

        public StageEnterRequest(string encounterId, IReadOnlyList<StageCombatant> combatants,
            IReadOnlyList<string> combatEnvironments = null, string environmentId = null,
            LootPileSnapshot initialLootPile = null, Func<IEnumerator> whileCovered = null,
            float loadTimeoutSeconds = DefaultLoadTimeoutSeconds, bool forceCardsOnly = false)
        {
            EncounterId = encounterId;
            Combatants = combatants ?? Array.Empty<StageCombatant>();
            CombatEnvironments = combatEnvironments ?? Array.Empty<string>();
            EnvironmentId = environmentId;
            // A missing initial pile becomes new LootPileSnapshot(0, null) rather than null, so
            // InitialLootPile is never null.
            InitialLootPile = initialLootPile ?? new LootPileSnapshot(0, null);
            WhileCovered = whileCovered;
            // Any timeout that fails the greater-than-zero test falls back to 30 seconds. For
            // example, -1 and 0 give 30, NaN also gives 30, and 5 stays 5.
            LoadTimeoutSeconds = loadTimeoutSeconds > 0f ? loadTimeoutSeconds : DefaultLoadTimeoutSeconds;
            ForceCardsOnly = forceCardsOnly;
        }

        public string EncounterId { get; }
        public IReadOnlyList<StageCombatant> Combatants { get; }
        public IReadOnlyList<string> CombatEnvironments { get; }
        public string EnvironmentId { get; }
        public LootPileSnapshot InitialLootPile { get; }

        /// <summary>
        /// Optional enter cover cast: runs while the mask is opaque, before the reveal.
        /// Null keeps a plain mask-covered load.
        /// </summary>
        public Func<IEnumerator> WhileCovered { get; }

        /// <summary>Watchdog on addressable loads; &lt;=0 uses the default.</summary>
        public float LoadTimeoutSeconds { get; }

        public bool ForceCardsOnly { get; }
    }

    public sealed class StageEnterResult
    {
        public StageEnterResult(bool isUp, StageFallbackReason reason, string detail)
        {
            IsUp = isUp;
            // Reason is forced to None whenever isUp is true, whatever reason was passed. For
            // example, new StageEnterResult(true, LoadFailed, "x") still reports None.
            Reason = isUp ? StageFallbackReason.None : reason;
            Detail = detail;
        }

        /// <summary>A cards-only fallback never carries <see cref="StageFallbackReason.None"/>.</summary>
        public static StageEnterResult CardsOnly(StageFallbackReason reason, string detail)
        {
            // For example, CardsOnly(None, "x") gives IsUp false and Reason LoadFailed, while any
            // other reason passes through unchanged.
            return new StageEnterResult(false,
                reason == StageFallbackReason.None ? StageFallbackReason.LoadFailed : reason, detail);
        }

        public bool IsUp { get; }
        public bool CardsOnlyFallback => !IsUp;
        public StageFallbackReason Reason { get; }
        public string Detail { get; }

        /// <summary>
        /// One instance serves every successful entry. Its properties are get-only, so sharing it
        /// lets no caller change another caller's result.
        /// </summary>
        public static readonly StageEnterResult Up = new StageEnterResult(true, StageFallbackReason.None, null);
    }

    public sealed class StageExitRequest
    {
        public StageExitRequest(EncounterOutcome outcome, Func<IEnumerator> whileCovered = null, bool aborted = false)
        {
            // Unlike the enter request, nothing here is normalized: WhileCovered stays null when
            // omitted, and Aborted defaults to false.
            Outcome = outcome;
            WhileCovered = whileCovered;
            Aborted = aborted;
        }

        public EncounterOutcome Outcome { get; }

        /// <summary>
        /// Runs inside the opaque mask before teardown.
        /// </summary>
        public Func<IEnumerator> WhileCovered { get; }

        public bool Aborted { get; }
    }
}
