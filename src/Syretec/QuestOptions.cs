/*
 * Assembles the quest board's catalog and chooses which quest flyers to offer. BuildQuests merges
 * the built-in, creator, user and campaign quests, keeping the first entry for each id, and then
 * forces in the make-your-own quest. Selection offers three flyers. A creator-content pack draws
 * only user quests. Guided or player-GM runs take two random quests plus make-your-own, and
 * otherwise three random quests are drawn. SelectPrioritizedQuests orders the enabled quests in
 * the pool as favorited, then regular, then blocked, shuffling each group, and takes them from the
 * front.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace Syretec
{
    public static class QuestOptions
    {
        /// <summary>
        /// Every read rebuilds a new dictionary from all catalogs, so callers that read it several
        /// times should keep one copy, as SelectPrioritizedQuests does.
        /// </summary>
        public static Dictionary<string, QuestData> quests => BuildQuests();

        private static Dictionary<string, QuestData> BuildQuests()
        {
            var result = new Dictionary<string, QuestData>();
            foreach (var kvp in QuestCatalog.Quests)
                result[kvp.Key] = kvp.Value;
            foreach (var kvp in CreatorQuestCatalog.Quests)
                result.TryAdd(kvp.Key, kvp.Value);
            foreach (var kvp in UserQuestCatalog.Quests)
                result.TryAdd(kvp.Key, kvp.Value);

            foreach (var kvp in CampaignQuests.BuildBoardEntries())
                result.TryAdd(kvp.Key, kvp.Value);

            // The make-your-own flyer is always set last, replacing any entry with the same id.
            result["MakeYourOwn"] = BuildMakeYourOwnQuest();
            return result;
        }

        private static QuestData BuildMakeYourOwnQuest()
        {
            return new QuestData(
                id: "MakeYourOwn",
                questId: "MakeYourOwn",
                title: Localization.T("guidedCustomQuest.flyerTitle"),
                description: "",
                fullDetails: "",
                characters: null,
                combatEnvironments: null,
                firstSceneId: "make_your_own",
                scenes: new Dictionary<string, QuestScene> {
                    { "make_your_own", new QuestScene(
                        id: "make_your_own",
                        displayName: "Tavern",
                        description: "The party gathers at the quest board to invent a custom adventure together.",
                        environmentId: "Tavern",
                        combatEnvironments: null,
                        introMessages: new List<NarrativeMessage> {
                            new NarrativeMessage(
                                dialogueLines: new List<DialogueLine> {
                                    new DialogueLine { text = Localization.T("guidedCustomQuest.goalPrompt") }
                                },
                                id: "guided_goal"
                            )
                        },
                        characters: new List<QuestCharacter>(),
                        objects: new List<EnvironmentObject>(),
                        connections: null
                    ) }
                }
            );
        }

        public static List<QuestData> GetQuestSelectionOptions(bool playerGmRun = false)
        {
            if (GameManager.SelectedGamePackId == "CreatorContent") return GetCreatorQuests(3);

            // BuildQuests always inserts MakeYourOwn, so with guided or player-GM runs this branch
            // is taken.
            if ((GameSettings.EnableGuidedQuest || playerGmRun) && quests.TryGetValue("MakeYourOwn", out var makeYourOwn)) {
                // MakeYourOwn goes last; if fewer than two quests are eligible, the list holds
                // fewer than three entries.
                var randomQuests = GetRandomQuests(2);
                randomQuests.Add(makeYourOwn);
                return randomQuests;
            }

            return GetRandomQuests(3);
        }

        public static List<QuestData> GetRandomQuests(int count)
        {
            // MakeYourOwn is excluded here so it cannot appear twice when it is appended
            // separately.
            return SelectPrioritizedQuests(count, questId =>
                questId != "MakeYourOwn" && !UserQuestIds.IsUserQuest(questId));
        }

        public static List<QuestData> GetCreatorQuests(int count)
        {
            return SelectPrioritizedQuests(count, UserQuestIds.IsUserQuest);
        }

        private static List<QuestData> SelectPrioritizedQuests(int count, System.Func<string, bool> poolFilter)
        {
            // A count of zero or less returns an empty list without building the catalog.
            if (count <= 0)
                return new List<QuestData>();

            var quests = QuestOptions.quests;
            var allQuestIds = quests
                .Where(kvp => poolFilter(kvp.Key) && kvp.Value.Enabled)
                .Select(kvp => kvp.Key)
                .ToList();

            // With no save manager or no stored preferences, prefs is null and every pool quest
            // counts as regular.
            var prefs = SaveSystemManager.Instance?.TryGettingQuestPriorityPreferenceDictionary();
            var favoritedIds = new List<string>();
            var blockedIds = new System.Collections.Generic.HashSet<string>();

            if (prefs != null)
            {
                foreach (var kvp in prefs)
                {
                    switch (kvp.Value)
                    {
                        case QuestPriorityPreference.Favorited:
                            favoritedIds.Add(kvp.Key);
                            break;
                        case QuestPriorityPreference.Blocked:
                            blockedIds.Add(kvp.Key);
                            break;
                    }
                }
            }

            // Favorited: sampled first, in random order, filtered to quests still in the pool
            var favoritedCandidates = favoritedIds.Where(id => allQuestIds.Contains(id)).ToList();
            favoritedCandidates.Shuffle();

            // Regular: not blocked, not favorited, shuffled
            var regular = allQuestIds.Where(id => !blockedIds.Contains(id) && !favoritedIds.Contains(id)).ToList();
            regular.Shuffle();

            // Blocked: last resort (not favorited, otherwise just blocked)
            var blocked = allQuestIds.Where(id => blockedIds.Contains(id) && !favoritedIds.Contains(id)).ToList();
            blocked.Shuffle();

            // Example: pool A–E, A favorited, E blocked, count 3 gives A followed by two of B, C,
            // D; E is reached only when fewer than three others exist.
            var orderedCandidates = favoritedCandidates.Concat(regular).Concat(blocked).ToList();
            Debug.Log($"[QuestOptions] Ordered candidates: {string.Join(", ", orderedCandidates)}");

            var selected = new List<QuestData>(count);
            // Takes ids from the front until count is reached or the candidates run out, so the
            // result can be shorter than count.
            while (selected.Count < count && orderedCandidates.Count > 0)
            {
                var candidateId = orderedCandidates.First();
                if (quests.TryGetValue(candidateId, out var quest))
                {
                    selected.Add(quest);
                }
                orderedCandidates.Remove(candidateId);
            }

            return selected;
        }
    }
}
