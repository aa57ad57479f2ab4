/*
 * Keeps a run's experience: a shared party pool fed by kill grants, plus personal XP per character
 * from skill checks, answer votes and quest kills. Every grant is keyed by a source id in one
 * ledger, so a source pays at most once. After each grant the new values are published, to the
 * grid communicator when one is configured or else to the quest publisher callbacks. Level-ups are
 * then applied at once, or held while combat is in progress until ProcessPendingLevelUps runs. A
 * character's level comes from pool plus personal XP, and a companion's from the pool alone.
 * Applied levels set the stat and pick budgets.
 */
using System;
using System.Collections.Generic;

namespace Syretec
{
    public class PartyProgression
    {
        /// <summary>
        /// Prefixes for ledger source ids. The composed ids below join their parts with ':', so two
        /// grants collide only when every part matches.
        /// </summary>
        public const string KillSourcePrefix = "kill:";
        public const string SkillCheckSourcePrefix = "skillCheck:";
        public const string AnswerVoteSourcePrefix = "answerVotes:";

        public const string QuestKillSourcePrefix = "questKill:";

        /// <summary>
        /// Minimum XP for a quest kill, and also the XP paid per vote in GrantAnswerVoteXp.
        /// </summary>
        public const int QuestKillXpFloor = 10;

        readonly StatsService stats;
        /// <summary>
        /// Called again on every lookup and scanned linearly by CharacterIdForPlayer, so a player
        /// who is not currently listed cannot receive personal XP.
        /// </summary>
        readonly Func<IEnumerable<(string playerId, string characterId)>> livePlayers;
        readonly Func<IEnumerable<(string entityId, string companionId)>> liveCompanions;

        /// <summary>
        /// Session hooks set by the Configure methods. A null isInCombat counts as never in combat,
        /// and a null communicator sends publishing to the quest callbacks.
        /// </summary>
        Func<bool> isInCombat;
        IGridCommunicator communicator;
        Action<string> showSystemLine;

        Action<string, Dictionary<string, object>> questPublishPlayer;

        Action<long> questPublishShared;

        /// <summary>
        /// Receives the entity (player) id and returns points already spent; when unset, spend
        /// counts as zero.
        /// </summary>
        public Func<string, int> StatSpendFor { get; set; }

        public Func<string, int> PickSpendFor { get; set; }

        /// <summary>
        /// When unset, PickBudgetFor passes true to PickPools.EffectiveBudget.
        /// </summary>
        public Func<bool> GridPickEconomy { get; set; }

        public long PartyXp { get; private set; }

        public event Action<string, int> OnCharacterLeveledUp;

        /// <summary>
        /// The ledger is shared by every grant kind. appliedLevel holds the level whose rewards
        /// have been given, which can lag the XP level during combat; missing entries read as level
        /// 1.
        /// </summary>
        readonly HashSet<string> grantedSources = new HashSet<string>();
        readonly Dictionary<string, long> personalXp = new Dictionary<string, long>();
        readonly Dictionary<string, int> appliedLevel = new Dictionary<string, int>();
        readonly Dictionary<string, int> companionLevel = new Dictionary<string, int>();

        public PartyProgression(StatsService stats, Func<IEnumerable<(string playerId, string characterId)>> livePlayers,
            Func<IEnumerable<(string entityId, string companionId)>> liveCompanions = null)
        {
            this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
            this.livePlayers = livePlayers ?? throw new ArgumentNullException(nameof(livePlayers));
            this.liveCompanions = liveCompanions;
        }

        public void ConfigureSession(Func<bool> isInCombat, IGridCommunicator communicator,
            Action<string> showSystemLine)
        {
            this.isInCombat = isInCombat;
            this.communicator = communicator;
            this.showSystemLine = showSystemLine;
        }

        /// <summary>
        /// Leaves communicator as it is, so one set earlier by ConfigureSession still takes
        /// priority when publishing.
        /// </summary>
        public void ConfigureQuestSession(Func<bool> isInCombat, Action<string> showSystemLine = null)
        {
            this.isInCombat = isInCombat;
            this.showSystemLine = showSystemLine;
        }

        public void ConfigureQuestPublisher(Action<string, Dictionary<string, object>> publish,
            Action<long> publishShared)
        {
            questPublishPlayer = publish;
            questPublishShared = publishShared;
        }

        /// <summary>
        /// Clears the ledger along with all XP and levels; it does not publish.
        /// </summary>
        public void ResetRun()
        {
            PartyXp = 0;
            grantedSources.Clear();
            personalXp.Clear();
            appliedLevel.Clear();
            companionLevel.Clear();
        }

        /// <summary>
        /// Invalid input is rejected before the ledger is touched, so it does not use up the id.
        /// For example, ("kill:a", 25) adds 25 to the pool and returns true, and a repeat of it
        /// returns false with no change.
        /// </summary>
        public bool GrantKillXp(string sourceId, int amount)
        {
            if (string.IsNullOrEmpty(sourceId) || amount <= 0) return false;
            if (!grantedSources.Add(sourceId)) return false;

            PartyXp += amount;
            UnityEngine.Debug.Log($"[PartyProgression] +{amount} party XP from '{sourceId}' (pool now {PartyXp})");

            PublishShared();
            RecomputeOrDefer();
            return true;
        }

        /// <summary>
        /// An amount of zero or less, such as the default -1, falls back to
        /// ProgressionConfig.SkillCheckXp. The source id has no player in it, so only the first
        /// player to perform a given room/object/action is paid.
        /// </summary>
        public bool GrantSkillCheckXp(string playerId, string roomId, string objectId,
            string actionId, int amount = -1)
        {
            string characterId = CharacterIdForPlayer(playerId);
            if (string.IsNullOrEmpty(characterId)) return false;

            string sourceId =
                $"{SkillCheckSourcePrefix}{roomId}:{objectId}:{actionId}";
            int xp = amount > 0 ? amount : ProgressionConfig.SkillCheckXp;
            return GrantPersonalXp(playerId, characterId, sourceId, xp);
        }

        /// <summary>
        /// Keyed by round and player, so each player is paid at most once per round; 3 votes pay 3
        /// × 10 = 30 XP.
        /// </summary>
        public bool GrantAnswerVoteXp(string playerId, int roundIndex, int votes)
        {
            if (votes <= 0) return false;
            string characterId = CharacterIdForPlayer(playerId);
            if (string.IsNullOrEmpty(characterId)) return false;

            string sourceId = $"{AnswerVoteSourcePrefix}{roundIndex}:{playerId}";
            int xp = votes * QuestKillXpFloor;
            return GrantPersonalXp(playerId, characterId, sourceId, xp);
        }

        /// <summary>
        /// Keyed by encounter, enemy and player, so every player involved in a kill can be paid
        /// once for it.
        /// </summary>
        public bool GrantQuestKillXp(string playerId, string encounterId, string enemyId, int xpValue)
        {
            string characterId = CharacterIdForPlayer(playerId);
            if (string.IsNullOrEmpty(characterId)) return false;

            string sourceId = $"{QuestKillSourcePrefix}{encounterId}:{enemyId}:{playerId}";
            int xp = QuestKillXpFor(xpValue);
            return GrantPersonalXp(playerId, characterId, sourceId, xp);
        }

        /// <summary>
        /// Half the enemy value, rounded down, but never below the floor: 50 gives 25, 15 gives 7
        /// and so becomes 10, and a negative value counts as 0 and gives 10.
        /// </summary>
        public static int QuestKillXpFor(int xpValue)
        {
            int half = (int)Math.Floor(Math.Max(0, xpValue) * 0.5f);
            return Math.Max(QuestKillXpFloor, half);
        }

        /// <summary>
        /// The ledger entry is added before the XP. The publish here shows the state from before
        /// any level-up. ApplyCharacterLevelUps publishes again if a level is gained, and
        /// OnPersonalXpGranted fires only after that.
        /// </summary>
        bool GrantPersonalXp(string playerId, string characterId, string sourceId, int xp)
        {
            if (xp <= 0) return false;
            if (!grantedSources.Add(sourceId)) return false;

            long current = personalXp.TryGetValue(characterId, out long have) ? have : 0;
            personalXp[characterId] = current + xp;
            UnityEngine.Debug.Log(
                $"[PartyProgression] +{xp} personal XP to {characterId} from '{sourceId}' (now {current + xp})");

            PublishFor(playerId);
            RecomputeOrDefer();
            OnPersonalXpGranted?.Invoke(playerId, xp);
            return true;
        }

        public event Action<string, int> OnPersonalXpGranted;

        /// <summary>
        /// Zeroes the pool and all personal XP but keeps the ledger, so sources already claimed
        /// stay unpayable. Stats on the combatant models are left unchanged.
        /// </summary>
        public void DemoteAllToLevelOne()
        {
            PartyXp = 0;
            personalXp.Clear();


            // The keys are copied so the dictionary is not written while its own key collection is
            // being enumerated.
            var keys = new List<string>(appliedLevel.Keys);
            foreach (string key in keys) appliedLevel[key] = 1;

            // Also sets live characters that have no entry yet, so they read 1 explicitly.
            foreach ((string playerId, string characterId) in livePlayers())
            {
                if (string.IsNullOrEmpty(characterId)) continue;
                appliedLevel[characterId] = 1;
            }

            var companionKeys = new List<string>(companionLevel.Keys);
            foreach (string key in companionKeys) companionLevel[key] = 1;

            UnityEngine.Debug.Log("[PartyProgression] Party wiped: everyone demoted to level 1 (ledger kept)");
            PublishAll();
        }

        public long PersonalXpFor(string characterId) =>
            personalXp.TryGetValue(characterId, out long v) ? v : 0;

        public long TotalXpFor(string characterId) => PartyXp + PersonalXpFor(characterId);

        /// <summary>
        /// The level the XP reaches. It can exceed AppliedLevelFor until ProcessPendingLevelUps
        /// runs outside combat.
        /// </summary>
        public int LevelFor(string characterId) =>
            ProgressionConfig.LevelForXp(TotalXpFor(characterId));

        public int AppliedLevelFor(string characterId) =>
            appliedLevel.TryGetValue(characterId, out int v) ? v : 1;

        public int AppliedLevelForPlayer(string playerId)
        {
            string characterId = CharacterIdForPlayer(playerId);
            return string.IsNullOrEmpty(characterId) ? 1 : AppliedLevelFor(characterId);
        }


        /// <summary>
        /// Based on the applied level, not the reached one, so points from a level earned
        /// mid-combat appear only once that level-up is applied.
        /// </summary>
        public int StatBudgetFor(string characterId)
        {
            int level = AppliedLevelFor(characterId);
            return ProgressionConfig.StatBudgetForLevel(level);
        }


        public int PickBudgetFor(string characterId)
        {
            int level = AppliedLevelFor(characterId);
            // Character ids that parse as a CharacterId value use the per-character pick pools;
            // any other id uses the generic per-level budget.
            if (!Enum.TryParse<CharacterId>(characterId, out CharacterId id))
                return ProgressionConfig.PickBudgetForLevel(level);
            return PickPools.EffectiveBudget(id, level, GridPickEconomy?.Invoke() ?? true);
        }

        /// <summary>
        /// Clamped at zero, so spending more than the budget shows 0 pending rather than a negative
        /// count.
        /// </summary>
        public int PendingStatPointsFor(string entityId, string characterId)
        {
            int spent = StatSpendFor != null ? StatSpendFor(entityId) : 0;
            return Math.Max(0, StatBudgetFor(characterId) - spent);
        }

        /// <summary>
        /// Counts each learned ability once, using ordinal matching and excluding starting cards.
        /// For example, deck {a,b,b,c} with starting {a} leaves {b,c}, which costs 2 when there is
        /// no cost function. Any cost below 1 counts as 1.
        /// </summary>
        public static int SumLearnedAbilityCosts(IEnumerable<string> deckActions,
            IEnumerable<string> startingDeck, Func<string, int> pickCostOf)
        {
            if (deckActions == null) return 0;
            var learned = new HashSet<string>(deckActions, StringComparer.Ordinal);
            if (startingDeck != null)
                foreach (string s in startingDeck) learned.Remove(s);
            int sum = 0;
            foreach (string id in learned) sum += Math.Max(1, pickCostOf != null ? pickCostOf(id) : 1);
            return sum;
        }

        public int PendingPicksFor(string entityId, string characterId)
        {
            int spent = PickSpendFor != null ? PickSpendFor(entityId) : 0;
            return Math.Max(0, PickBudgetFor(characterId) - spent);
        }

        public int CompanionLevelFor(string companionId) =>
            companionLevel.TryGetValue(companionId, out int v) ? v : 1;

        /// <summary>
        /// Does nothing in combat. Otherwise it checks every live character, then every live
        /// companion when a companion source was given.
        /// </summary>
        public void ProcessPendingLevelUps()
        {
            if (isInCombat != null && isInCombat()) return;

            foreach ((string playerId, string characterId) in livePlayers())
            {
                if (string.IsNullOrEmpty(characterId)) continue;
                ApplyCharacterLevelUps(playerId, characterId);
            }

            if (liveCompanions != null)
                foreach ((string entityId, string companionId) in liveCompanions())
                {
                    if (string.IsNullOrEmpty(companionId)) continue;
                    ApplyCompanionLevelUps(entityId, companionId);
                }
        }

        /// <summary>
        /// A character seen for the first time is recorded at level 1 before the comparison. A jump
        /// of several levels is applied as one step: one heal to max HP, one message and one event
        /// carrying the final level. The log reads the budgets after appliedLevel is updated, so it
        /// shows the new level's budgets.
        /// </summary>
        void ApplyCharacterLevelUps(string entityId, string characterId)
        {
            int reached = LevelFor(characterId);
            if (!appliedLevel.TryGetValue(characterId, out int applied))
            {
                applied = 1;
                appliedLevel[characterId] = 1;
            }

            if (reached <= applied) return;

            appliedLevel[characterId] = reached;

            CombatantModel model = stats.Get(entityId);
            if (model != null) stats.SetHp(entityId, model.maxHp);

            UnityEngine.Debug.Log($"[PartyProgression] {characterId} leveled up to {reached} " +
                $"(budgets now {StatBudgetFor(characterId)} stat points / {PickBudgetFor(characterId)} picks)");
            showSystemLine?.Invoke(Localization.T("gridProgression.levelUp",
                ("name", DisplayNameFor(entityId)), ("level", reached)));
            PublishFor(entityId);
            OnCharacterLeveledUp?.Invoke(characterId, reached);
        }

        /// <summary>
        /// A companion seen for the first time takes the current pool level without stat bumps.
        /// After that, every schedule bump is applied once per level gained: going from 2 to 4
        /// applies each bump twice. Schedule entries that are null or name an unknown stat are
        /// skipped.
        /// </summary>
        void ApplyCompanionLevelUps(string entityId, string companionId)
        {
            int reached = ProgressionConfig.LevelForXp(PartyXp);

            if (!companionLevel.TryGetValue(companionId, out int applied))
            {
                companionLevel[companionId] = reached;
                return;
            }

            if (reached <= applied) return;

            int steps = reached - applied;
            // Recorded before the model check, so with no model the level still advances but no
            // bumps or heal happen.
            companionLevel[companionId] = reached;

            CombatantModel model = stats.Get(entityId);
            if (model == null) return;

            for (int i = 0; i < steps; i++)
            {
                foreach (ProgressionConfig.CompanionStatBump bump
                         in ProgressionConfig.CompanionStatSchedule)
                {
                    if (bump == null || !Enum.TryParse<CharacterStat>(bump.stat, out CharacterStat stat)) continue;
                    int current = model.GetBaseStatsForPersistence().GetStat(stat);
                    stats.SetBaseStat(entityId, stat, current + bump.amount);
                }
            }

            // The model is looked up again after the bumps before HP is set to its maxHp. Unlike
            // characters, companions are not published here.
            stats.SetHp(entityId, stats.Get(entityId).maxHp);

            UnityEngine.Debug.Log(
                $"[PartyProgression] Companion {companionId} leveled up to {reached}");
            showSystemLine?.Invoke(Localization.T("gridProgression.levelUp",
                ("name", DisplayNameFor(entityId)), ("level", reached)));
            OnCharacterLeveledUp?.Invoke(companionId, reached);
        }

        /// <summary>
        /// Used after every grant so level-ups apply immediately outside combat.
        /// </summary>
        void RecomputeOrDefer()
        {
            if (isInCombat != null && isInCombat()) return;
            ProcessPendingLevelUps();
        }

        public void PublishAll()
        {
            PublishShared();
            foreach ((string playerId, string characterId) in livePlayers())
            {
                if (string.IsNullOrEmpty(characterId)) continue;
                PublishFor(playerId);
            }
        }

        /// <summary>
        /// When the communicator exists but is disconnected, nothing is sent or queued; the next
        /// publish carries the total current at that time.
        /// </summary>
        void PublishShared()
        {
            if (communicator == null)
            {
                questPublishShared?.Invoke(PartyXp);
                return;
            }
            if (!communicator.IsConnected) return;
            communicator.SetPartyProgression(PartyXp);
        }

        /// <summary>
        /// Uses the same routing as PublishShared. A player without a character builds a null node,
        /// and nothing is sent.
        /// </summary>
        public void PublishFor(string playerId)
        {
            if (communicator == null)
            {
                if (questPublishPlayer == null) return;
                Dictionary<string, object> node = BuildProgressionNode(playerId);
                if (node == null) return;
                questPublishPlayer(playerId, node);
                return;
            }
            if (!communicator.IsConnected) return;
            Dictionary<string, object> nodeG = BuildProgressionNode(playerId);
            if (nodeG == null) return;
            communicator.PublishPlayerProgression(playerId, nodeG);
        }

        /// <summary>
        /// Reports the applied level and the XP for the next level from it. The player id also
        /// serves as the entity id for spend lookups.
        /// </summary>
        public Dictionary<string, object> BuildProgressionNode(string playerId)
        {
            string characterId = CharacterIdForPlayer(playerId);
            if (string.IsNullOrEmpty(characterId)) return null;

            int applied = AppliedLevelFor(characterId);
            return new Dictionary<string, object>
            {
                ["personalXp"] = PersonalXpFor(characterId),
                ["level"] = applied,
                ["nextLevelXp"] = ProgressionConfig.XpForNextLevel(applied),
                ["pendingStatPoints"] = PendingStatPointsFor(playerId, characterId),
                ["pendingPicks"] = PendingPicksFor(playerId, characterId),
                ["statBudget"] = StatBudgetFor(characterId),
                ["pickBudget"] = PickBudgetFor(characterId)
            };
        }

        /// <summary>
        /// A copy, so later grants do not change the returned list.
        /// </summary>
        public List<string> SnapshotLedger() => new List<string>(grantedSources);

        /// <summary>
        /// Restores only the pool and the ledger; characters and companions are restored
        /// separately. It neither publishes nor applies level-ups.
        /// </summary>
        public void RestoreRun(long partyXp, IEnumerable<string> ledger)
        {
            PartyXp = Math.Max(0, partyXp);
            grantedSources.Clear();
            if (ledger != null)
                foreach (string source in ledger)
                    if (!string.IsNullOrEmpty(source)) grantedSources.Add(source);
        }

        /// <summary>
        /// Negative XP is clamped to 0 and levels below 1 to 1.
        /// </summary>
        public void RestoreCharacter(string characterId, long personalXp, int level)
        {
            if (string.IsNullOrEmpty(characterId)) return;
            this.personalXp[characterId] = Math.Max(0, personalXp);
            appliedLevel[characterId] = Math.Max(1, level);
        }

        public void RestoreCompanion(string companionId, int level)
        {
            if (string.IsNullOrEmpty(companionId)) return;
            companionLevel[companionId] = Math.Max(1, level);
        }

        /// <summary>
        /// Returns the first matching live entry, or null when the player is empty or not listed.
        /// </summary>
        string CharacterIdForPlayer(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return null;
            foreach ((string pid, string characterId) in livePlayers())
                if (pid == playerId) return characterId;
            return null;
        }

        /// <summary>
        /// Falls back to the entity id when there is no model or its name is empty.
        /// </summary>
        string DisplayNameFor(string entityId)
        {
            CombatantModel model = stats.Get(entityId);
            return string.IsNullOrEmpty(model?.Name) ? entityId : model.Name;
        }
    }
}
