using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Startup wiring for local quest authoring: load valid local drafts into the read-only catalog.
    /// Does not touch the Steam story quest manager, room catalog, or validation singletons.
    /// </summary>
    public static class UserQuestBootstrap
    {
        /// <summary>
        /// Both arguments are optional so tests can inject a temp store and context; nulls fall
        /// back to the Steam-user defaults.
        /// </summary>
        public static void LoadLocalQuests(UserQuestStore store = null, QuestValidationContext validationContext = null)
        {
            // Any exception is logged rather than rethrown, so a failure here never stops startup,
            // but quests registered before the failure stay in the catalog.
            try
            {
                store ??= UserQuestStore.CreateDefault();
                validationContext ??= QuestValidationContext.CreateDefault();

                int loaded = 0;
                foreach (var record in store.ListQuests())
                {
                    // Only drafts that pass validation reach the catalog; invalid ones are logged
                    // and skipped for this session.
                    QuestValidationReport report = QuestValidator.Validate(record.Quest, validationContext);
                    if (!report.IsValid)
                    {
                        // Leave broken drafts on disk.
                        Debug.LogWarning($"[UserQuestBootstrap] Draft '{record.QuestId}' is not playable: {report.Summarize()}");
                        continue;
                    }

                    UserQuestCatalog.RegisterLocal(record);
                    loaded++;
                }

                Debug.Log($"[UserQuestBootstrap] Registered {loaded} local quest draft(s).");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[UserQuestBootstrap] Failed to load local quests: {ex}");
            }
        }
    }
}
