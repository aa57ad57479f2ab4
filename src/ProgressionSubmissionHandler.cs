/*
 * Validates and applies per-player progression submissions of two kinds: character-creation stat
 * customization and level-up respecs. Each handler walks a dictionary keyed by player id and
 * checks payloads against pick pools built by PickPools and budgets read from room or progression
 * state. Accepted values are written as path-keyed entries into a patch that goes to the
 * SubmissionResolver. Creation input is trimmed leniently, while a level-up is all-or-nothing and
 * also mutates StatsService and the player models directly.
 */
using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// Optional hooks. ApplyChosenAbilities and CustomizationAccepted are called only when set. A null
/// Progression or Stats makes every level-up fail. A null GridPickEconomy is read as true.
/// </summary>
public sealed class ProgressionDeps
{
    public Action<string, List<string>> ApplyChosenAbilities { get; set; }
    public PartyProgression Progression { get; set; }
    public StatsService Stats { get; set; }
    public Func<bool> GridPickEconomy { get; set; }
    public Action<string, Dictionary<string, object>> CustomizationAccepted { get; set; }
}

public class ProgressionSubmissionHandler
{
    private readonly SubmissionResolver core;
    private readonly RoomService roomService;
    private readonly RosterSubmissionHandler roster;
    /// <summary>
    /// Starts as an empty ProgressionDeps, so every hook is null until the caller assigns one.
    /// </summary>
    internal ProgressionDeps Deps { get; set; } = new ProgressionDeps();

    internal ProgressionSubmissionHandler(SubmissionResolver core, RoomService roomService, RosterSubmissionHandler roster)
    {
        this.core = core;
        this.roomService = roomService;
        this.roster = roster;
    }

    /// <summary>
    /// Reads the optional keys "base", "accepted", "abilities", "proficiencies" and "tongues" from
    /// each player's request. Invalid picks are dropped rather than rejecting the request, and all
    /// players' changes go out in one patch.
    /// </summary>
    internal void OnStatCustomizationSubmissions(Dictionary<string, object> submissions)
    {
        if (submissions == null || submissions.Count == 0) return;

        Dictionary<string, object> patch = new Dictionary<string, object>();
        List<(string playerId, Dictionary<string, object> stats)> customizationAcceptedCallbacks =
            new List<(string playerId, Dictionary<string, object> stats)>();

        foreach (KeyValuePair<string, object> kvp in submissions)
        {
            string playerId = kvp.Key;
            if (string.IsNullOrEmpty(playerId)) continue;
            if (!(kvp.Value is Dictionary<string, object> request)) continue;
            // Once the build is final, the player's request is ignored entirely, including any
            // stat or acceptance changes.
            if (IsBuildFinal(playerId)) continue;

            // Stays null when this request carries no "base" dictionary, so the accepted callback
            // can receive null stats.
            Dictionary<string, object> acceptedStats = null;

            if (request.TryGetValue("base", out object baseVal) && baseVal is Dictionary<string, object> baseDict)
            {
                acceptedStats = baseDict;
                patch["playerGameData/" + playerId + "/stats/base"] = baseDict;
            }

            if (request.TryGetValue("accepted", out object acceptedVal))
            {
                bool accepted = SubmissionResolver.ToBool(acceptedVal);
                patch["statCustomization/" + playerId + "/accepted"] = accepted;
                if (accepted)
                {
                    // The roster commit is added to the same patch only on acceptance; a false
                    // "accepted" just records the flag.
                    roster.AppendRosterCommit(patch, playerId);
                    customizationAcceptedCallbacks.Add((playerId, acceptedStats));
                }
            }

            // One budget is shared across abilities, proficiencies and tongues in that order, so
            // earlier kinds claim points first. Example: with budget 5 and abilities costing 2 and
            // 2, proficiencies get 1 point and tongues get 0 after one proficiency is taken.
            int remainingBudget = GetAbilityPointBudget(playerId);
            // This is null when the player is unknown or has no character. The validators then get
            // a null pool and return empty lists, so each submitted kind is written as null.
            PickPools creationPools = CreationPoolsFor(playerId);

            if (request.TryGetValue("abilities", out object abVal))
            {
                List<string> abilities = ValidateAbilityPicks(abVal, creationPools?.Abilities, remainingBudget);
                remainingBudget -= PickPools.SumAbilityPickCosts(abilities);
                patch["playerGameData/" + playerId + "/abilities"] =
                    abilities.Count > 0 ? new List<object>(abilities) : null;
                Deps.ApplyChosenAbilities?.Invoke(playerId, abilities);
            }

            if (request.TryGetValue("proficiencies", out object profVal))
            {
                List<string> profs = ValidateUnitPicks(profVal, creationPools?.Proficiencies, remainingBudget);
                remainingBudget -= profs.Count;
                patch["players/" + playerId + "/proficiencies"] =
                    profs.Count > 0 ? new List<object>(profs) : null;
            }

            if (request.TryGetValue("tongues", out object tonVal))
            {
                List<string> tongues = ValidateUnitPicks(tonVal, creationPools?.Tongues, remainingBudget);
                patch["players/" + playerId + "/tongues"] =
                    tongues.Count > 0 ? new List<object>(tongues) : null;
            }
        }

        // Callbacks are queued in the loop and passed to ApplyProjection together with the single
        // patch, rather than being invoked per player during validation.
        core.ApplyProjection(patch, "statCustomization", () =>
        {
            foreach ((string playerId, Dictionary<string, object> stats) in customizationAcceptedCallbacks)
                Deps.CustomizationAccepted?.Invoke(playerId, stats);
        });
    }

    /// <summary>
    /// An unparsable room state or any creation-phase state counts as not final. In any later
    /// state, the build is final only when the player has an accepted customization entry.
    /// </summary>
    private bool IsBuildFinal(string playerId)
    {
        GameState stateEnum;
        if (!Enum.TryParse(roomService.Shared.State, out stateEnum)) return false;
        if (stateEnum == GameState.PreGame || stateEnum == GameState.Lobby
            || stateEnum == GameState.BasicCharacterCustomization
            || stateEnum == GameState.StatCustomization) return false;
        return roomService.StatCustomization.TryGetValue(playerId, out PlayerStatCustomization c)
            && c != null && c.Accepted;
    }

    /// <summary>
    /// A player without a customization entry gets 0 points, so all of their picks are dropped.
    /// </summary>
    private int GetAbilityPointBudget(string playerId)
    {
        if (!roomService.StatCustomization.TryGetValue(playerId, out PlayerStatCustomization c)) return 0;
        return c.AbilityPoints;
    }

    private int GetCreationLevel(string playerId)
    {
        // Falls back to level 1 and clamps stored levels below 1 up to 1.
        if (!roomService.StatCustomization.TryGetValue(playerId, out PlayerStatCustomization c)) return 1;
        return Math.Max(1, c.Level);
    }

    private PickPools CreationPoolsFor(string playerId)
    {
        if (!roomService.Players.TryGetValue(playerId, out Player player)) return null;
        if (player.Character == CharacterId.None) return null;
        return PickPools.For(player.Character, GetCreationLevel(playerId), GridPickEconomy);
    }

    /// <summary>
    /// Defaults to true when no hook is set.
    /// </summary>
    private bool GridPickEconomy => Deps.GridPickEconomy?.Invoke() ?? true;

    /// <summary>
    /// Works greedily in submitted order. An ability that would overshoot the budget is skipped,
    /// but later cheaper ones are still tried. Example: with budget 3 and picks costing 2, 2 and 1,
    /// the first (spent 2) and third (spent 3) are kept. Non-strings, empty names, out-of-pool
    /// names and repeats are skipped.
    /// </summary>
    private static List<string> ValidateAbilityPicks(object abilitiesObj, IReadOnlyList<string> pool, int budget)
    {
        List<string> picks = new List<string>();
        if (!(abilitiesObj is List<object> abilitiesList) || abilitiesList.Count == 0) return picks;
        if (pool == null) return picks;

        HashSet<string> allowed = new HashSet<string>(pool, StringComparer.Ordinal);
        int spent = 0;
        foreach (object obj in abilitiesList)
        {
            if (spent >= budget) break;
            if (!(obj is string name) || string.IsNullOrEmpty(name)) continue;
            if (!allowed.Contains(name)) continue;
            if (picks.Contains(name)) continue;
            int cost = ActionCatalog.GetPickCost(name);
            if (spent + cost > budget) continue;
            spent += cost;
            picks.Add(name);
        }
        return picks;
    }

    /// <summary>
    /// Every pick costs one point, so at most budget picks are kept. A budget of zero or less
    /// yields an empty list.
    /// </summary>
    private static List<string> ValidateUnitPicks(object picksObj, IReadOnlyList<string> pool, int budget)
    {
        List<string> picks = new List<string>();
        if (!(picksObj is List<object> list) || list.Count == 0) return picks;
        if (pool == null) return picks;

        HashSet<string> allowed = new HashSet<string>(pool, StringComparer.Ordinal);
        foreach (object obj in list)
        {
            if (picks.Count >= budget) break;
            if (!(obj is string name) || string.IsNullOrEmpty(name)) continue;
            if (!allowed.Contains(name)) continue;
            if (picks.Contains(name)) continue;
            picks.Add(name);
        }
        return picks;
    }

    /// <summary>
    /// Each player's pending "submissions/levelUp/&lt;id&gt;" entry is nulled whether or not the
    /// request succeeds. A rejected request is therefore consumed, not retried. Only successful
    /// players are added to LevelUpPlayers.
    /// </summary>
    internal void OnLevelUpStateSubmissions(Dictionary<string, object> submissions)
    {
        if (submissions == null || submissions.Count == 0) return;
        SubmissionResolver.IntentContext ctx = core.CreateIntentContext();
        foreach (KeyValuePair<string, object> kvp in submissions)
        {
            string playerId = kvp.Key;
            if (string.IsNullOrEmpty(playerId)) continue;
            ctx.Patch["submissions/levelUp/" + playerId] = null;
            if (TryApplyLevelUp(ctx.Players, playerId, kvp.Value, ctx.Patch))
                ctx.LevelUpPlayers.Add(playerId);
        }
        core.FinishIntentPass(ctx, "levelUp");
    }

    /// <summary>
    /// Every check runs before the first mutation, so a false result leaves stats, models and the
    /// patch untouched.
    /// </summary>
    private bool TryApplyLevelUp(IReadOnlyDictionary<string, Player> players, string playerId,
        object payload, Dictionary<string, object> patch)
    {
        if (Deps.Progression == null || Deps.Stats == null) return false;
        if (core.IsCombatLocked)
        {
            GameLogger.LogWarning("SubmissionResolver", "levelUp from " + playerId + " rejected: combat active");
            return false;
        }
        if (!players.TryGetValue(playerId, out Player player)) return false;
        if (player == null || player.Character == CharacterId.None) return false;

        string character = player.Character.ToString();
        if (!(payload is Dictionary<string, object> req)) return false;

        // The request is accepted only if the player has pending stat points or pending picks.
        if (Deps.Progression.PendingStatPointsFor(playerId, character) <= 0
            && Deps.Progression.PendingPicksFor(playerId, character) <= 0)
        {
            GameLogger.LogWarning("SubmissionResolver", "levelUp from " + playerId + " rejected: no respec unlocked");
            return false;
        }

        CombatantCatalogEntry baseEntry = CombatantCatalog.GetBaseStats(character, suppressMissingWarning: true);
        if (baseEntry == null) return false;

        if (!(req.TryGetValue("base", out object baseObj) && baseObj is Dictionary<string, object> baseDict))
        {
            GameLogger.LogWarning("SubmissionResolver", "levelUp from " + playerId + " rejected: no base stats in payload");
            return false;
        }

        Dictionary<CharacterStat, int> newStats = new Dictionary<CharacterStat, int>();
        int statSpend = 0;
        // Every CharacterStat must be present and parse as an int via ToString, so boxed numbers
        // and numeric strings both pass. No value may fall below the catalog base.
        foreach (CharacterStat label in (CharacterStat[])Enum.GetValues(typeof(CharacterStat)))
        {
            if (!(baseDict.TryGetValue(label.ToString(), out object sv)
                && int.TryParse(sv?.ToString(), out int value)))
            {
                GameLogger.LogWarning("SubmissionResolver",
                    $"levelUp from {playerId} rejected: missing/invalid stat '{label}'");
                return false;
            }
            int catalogBase = baseEntry.GetStat(label);
            if (value < catalogBase)
            {
                GameLogger.LogWarning("SubmissionResolver",
                    $"levelUp from {playerId} rejected: {label} {value} below catalog base {catalogBase}");
                return false;
            }
            newStats[label] = value;
            statSpend += value - catalogBase;
        }
        // The total raise must equal the budget exactly. Example: raising one stat from 10 to 12
        // and another from 8 to 9 spends 3, so the budget must be 3.
        if (statSpend != Deps.Progression.StatBudgetFor(character))
        {
            GameLogger.LogWarning("SubmissionResolver",
                $"levelUp from {playerId} rejected: stat spend {statSpend} != budget {Deps.Progression.StatBudgetFor(character)}");
            return false;
        }

        int appliedLevel = Deps.Progression.AppliedLevelFor(character);
        // Level-up pools use the applied progression level, while creation uses the customization
        // level.
        PickPools pools = PickPools.For(player.Character, appliedLevel, GridPickEconomy);

        // Unlike creation, one bad entry rejects the whole request.
        if (!TryParsePicks(req, "abilities", pools.Abilities, out List<string> abilities))
        {
            GameLogger.LogWarning("SubmissionResolver",
                $"levelUp from {playerId} rejected: out-of-pool/duplicate ability pick (level {appliedLevel} pool)");
            return false;
        }
        if (!TryParsePicks(req, "proficiencies", pools.Proficiencies, out List<string> profs))
        {
            GameLogger.LogWarning("SubmissionResolver",
                $"levelUp from {playerId} rejected: out-of-pool/duplicate proficiency pick");
            return false;
        }
        if (!TryParsePicks(req, "tongues", pools.Tongues, out List<string> tongues))
        {
            GameLogger.LogWarning("SubmissionResolver",
                $"levelUp from {playerId} rejected: out-of-pool/duplicate tongue pick");
            return false;
        }

        // Abilities count by their pick cost, and proficiencies and tongues count one each. The
        // total must equal RequiredSpend exactly; staying under the budget is not enough.
        int pickSpend = PickPools.SumAbilityPickCosts(abilities) + profs.Count + tongues.Count;
        int pickBudget = Deps.Progression.PickBudgetFor(character);
        int requiredSpend = pools.RequiredSpend(pickBudget);
        if (pickSpend != requiredSpend)
        {
            GameLogger.LogWarning("SubmissionResolver",
                $"levelUp from {playerId} rejected: pick spend {pickSpend} != required {requiredSpend} (budget {pickBudget}, pools {pools.Capacity})");
            return false;
        }

        foreach (KeyValuePair<CharacterStat, int> pair in newStats)
            Deps.Stats.SetBaseStat(playerId, pair.Key, pair.Value);
        // This runs after the base stats are written, so GetMaxHp is read after those writes.
        Deps.Stats.SetHp(playerId, Deps.Stats.GetMaxHp(playerId));
        Deps.ApplyChosenAbilities?.Invoke(playerId, abilities);

        // The stats entity can be a different object from the roster player. When it is, the same
        // proficiency and tongue replacement is mirrored onto the player so both agree.
        CombatantModel entity = Deps.Stats.Get(playerId) ?? player;
        // Proficiencies are replaced rather than appended.
        entity.skillProficiencies?.Clear();
        foreach (string prof in profs) entity.AddSkillProficiency(prof);
        // Tongues are set on the entity only when it is a Player; otherwise only the roster player
        // gets them.
        if (entity is Player appliedPlayer) appliedPlayer.Tongues = new List<string>(tongues);
        if (!ReferenceEquals(entity, player))
        {
            player.skillProficiencies?.Clear();
            foreach (string prof in profs) player.AddSkillProficiency(prof);
            player.Tongues = new List<string>(tongues);
        }

        // Equipment is skipped when null.
        core.Equipment?.OnProficiencyPicksReplaced(playerId, character, profs);

        // The patch records the applied state, keyed by stat name, at the same paths creation
        // uses.
        Dictionary<string, object> statsOut = new Dictionary<string, object>();
        foreach (KeyValuePair<CharacterStat, int> pair in newStats) statsOut[pair.Key.ToString()] = pair.Value;
        patch["playerGameData/" + playerId + "/stats/base"] = statsOut;
        patch["playerGameData/" + playerId + "/abilities"] =
            abilities.Count > 0 ? new List<object>(abilities) : null;
        patch["players/" + playerId + "/proficiencies"] =
            profs.Count > 0 ? new List<object>(profs) : null;
        patch["players/" + playerId + "/tongues"] =
            tongues.Count > 0 ? new List<object>(tongues) : null;
        return true;
    }

    /// <summary>
    /// A missing or null key counts as no picks and returns true with an empty list. A non-list
    /// value fails. Any empty, non-string, out-of-pool or repeated entry also fails. Budget is not
    /// checked here; the caller checks the total spend.
    /// </summary>
    private static bool TryParsePicks(Dictionary<string, object> request, string key,
        IReadOnlyList<string> pool, out List<string> picks)
    {
        picks = new List<string>();
        if (!request.TryGetValue(key, out object obj) || obj == null) return true;
        if (!(obj is List<object> list)) return false;
        HashSet<string> allowed = new HashSet<string>(pool, StringComparer.Ordinal);
        foreach (object entry in list)
        {
            if (!(entry is string name) || string.IsNullOrEmpty(name)) return false;
            if (!allowed.Contains(name) || picks.Contains(name)) return false;
            picks.Add(name);
        }
        return true;
    }
}
