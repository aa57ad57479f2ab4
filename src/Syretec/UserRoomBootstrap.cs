/*
 * Lists every locally saved draft, validates each against a validation context, registers the
 * playable ones with UserRoomCatalog and logs how many were registered; a null store or context is
 * replaced by its default.
 */
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Registers locally-saved draft rooms with the catalog.
    /// </summary>
    public static class UserRoomBootstrap
    {
        /// <summary>
        /// Scans the local draft store and registers every valid draft with
        /// UserRoomCatalog. Invalid drafts are logged and skipped (never thrown).
        /// </summary>
        public static void LoadLocalRooms(UserRoomStore store = null, RoomValidationContext validationContext = null)
        {
            // Any exception, including one from the default factories or from listing, ends the
            // whole pass: drafts registered before it stay registered and no count is logged.
            try
            {
                if (store == null)
                    store = UserRoomStore.CreateDefault();
                if (validationContext == null)
                    validationContext = RoomValidationContext.CreateDefault();

                int registered = 0;
                foreach (UserRoomRecord record in store.ListRooms())
                {
                    // Files that failed to parse were already dropped by ListRooms, so only parsed
                    // documents reach validation.
                    RoomValidationReport report = RoomValidator.Validate(record.Document, validationContext);
                    if (!report.IsValid)
                    {
                        Debug.LogWarning("[UserRoomBootstrap] Draft '" + record.RoomId + "' is not playable: " + report.Summarize());
                        continue;
                    }
                    // RegisterLocal replaces any earlier entry with the same id and raises
                    // OnChanged once per draft.
                    UserRoomCatalog.RegisterLocal(record);
                    registered++;
                }

                Debug.Log(string.Format(
                    "[UserRoomBootstrap] Registered {0} local room draft(s).",
                    registered
                ));
            }
            catch (System.Exception exception)
            {
                Debug.LogError(string.Format(
                    "[UserRoomBootstrap] Failed to load local rooms: {0}",
                    exception
                ));
            }
        }
    }
}
