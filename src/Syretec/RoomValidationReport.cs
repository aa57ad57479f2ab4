/*
 * Supplies the policy a room is validated against and the report that collects the outcome.
 * RoomValidationContext pairs fixed allow-lists and deny-lists with per-instance hooks.
 * CreateDefault wires those hooks to the game catalogs, and a caller may replace any hook;
 * RoomValidator skips a check when its hook is null. Issues reach a RoomValidationReport through
 * AddError and AddWarning, and each holds a code, a dotted path into the document and a message
 * built from a key and named parameters. Only errors make the report invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.Dungeon;

namespace Syretec
{
    public sealed class RoomValidationContext
    {
        public static readonly IReadOnlyList<string> ExcludedCharacterIds = new[] { CharacterId.GoldSnake }
            .Concat(CharacterIdSets.Utility)
            .Concat(CharacterIdSets.Hidden)
            .Select(id => id.ToString())
            .ToArray();

        public static readonly IReadOnlyList<string> RestrictedItemIds = new[]
        {
            "RoaringSeal", "LabyrinthKey", "MapPieceNW", "MapPieceNE", "MapPieceSW", "MapPieceSE"
        };

        public static readonly IReadOnlyList<string> ExcludedTemplates = new[] { "portal", "merchantCart" };
        public static readonly IReadOnlyList<string> AllowedPrefabs = new[]
        {
            "Shared/Chest", "Shared/Door", "Shared/Key", "Shared/SpikeTrap", "Shared/Stairs", "Shared/ItemPile"
        };

        public ISet<string> ReservedRoomIds;
        public IReadOnlyList<string> AllowedIdPrefixes;
        public Func<string, bool> CombatantAllowed;
        public Func<string, bool> ItemAllowed;
        public Func<string, bool> TemplateExists;

        /// <summary>
        /// This must stay below ExcludedCharacterIds. Static initializers run in text order, so if
        /// it were declared above, it would be built from a list that is still null.
        /// </summary>
        private static readonly HashSet<string> ExcludedCharacterSet = new HashSet<string>(ExcludedCharacterIds, StringComparer.Ordinal);

        /// <summary>
        /// An id passes only if it parses as a CharacterId name, is not excluded and the catalog
        /// returns base stats for it. The &amp;&amp; chain stops at the first failing test, so an
        /// empty id never reaches the catalog.
        /// </summary>
        public static bool DefaultCombatantAllowed(string id)
        {
            return !string.IsNullOrEmpty(id)
                && Enum.TryParse(id, out CharacterId enumId)
                && !ExcludedCharacterSet.Contains(id)
                && CombatantCatalog.GetBaseStats(id, true) != null;
        }

        public static RoomValidationContext CreateDefault()
        {
            // This set is built once per context and captured by the ItemAllowed lambda. A null or
            // empty key is rejected before either lookup.
            var restrictedItems = new HashSet<string>(RestrictedItemIds, StringComparer.Ordinal);
            return new RoomValidationContext
            {
                ReservedRoomIds = BuiltInRoomIds(),
                AllowedIdPrefixes = new[] { "user.", "workshop." },
                CombatantAllowed = DefaultCombatantAllowed,
                ItemAllowed = key => !string.IsNullOrEmpty(key) && !restrictedItems.Contains(key) && ItemCatalog.Get(key) != null,
                TemplateExists = id => ObjectTemplateCatalog.Instance.TryGetTemplate(id, out _)
            };
        }

        /// <summary>
        /// Reflection collects the values of the public const string fields of LabyrinthRoomId.
        /// IsLiteral keeps consts and leaves out static readonly fields.
        /// </summary>
        public static HashSet<string> BuiltInRoomIds()
        {
            return new HashSet<string>(
                typeof(LabyrinthRoomId)
                    .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    .Where(field => field.IsLiteral && field.FieldType == typeof(string))
                    .Select(field => (string)field.GetRawConstantValue()),
                StringComparer.Ordinal);
        }
    }

    public sealed class RoomValidationIssue
    {
        public RoomValidationCode Code;
        public string Path;
        public CreatorMessage Message;

        public RoomValidationIssue(RoomValidationCode code, string path, CreatorMessage message)
        {
            Code = code;
            Path = path;
            Message = message;
        }

        public override string ToString()
        {
            return $"{Code} at '{Path}': {Message}";
        }
    }

    public sealed class RoomValidationReport
    {
        /// <summary>
        /// Warnings never affect validity, so a report with only warnings is still valid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        public void AddError(RoomValidationCode code, string path, string messageKey, params (string Name, object Value)[] parameters)
        {
            Errors.Add(new RoomValidationIssue(code, path, new CreatorMessage(messageKey, parameters)));
        }

        public void AddWarning(RoomValidationCode code, string path, string messageKey, params (string Name, object Value)[] parameters)
        {
            Warnings.Add(new RoomValidationIssue(code, path, new CreatorMessage(messageKey, parameters)));
        }

        /// <summary>
        /// With 2 errors and 1 warning this gives "2 error(s), 1 warning(s) — first: " plus the
        /// first error. With warnings only, no first part is added because there is no error to
        /// show.
        /// </summary>
        public string Summarize()
        {
            if (IsValid && Warnings.Count == 0) return "valid";
            var first = Errors.FirstOrDefault()?.ToString();
            return $"{Errors.Count} error(s), {Warnings.Count} warning(s)" + (first != null ? " — first: " + first : "");
        }

        /// <summary>
        /// Field initializers run at construction whatever their position, so both lists exist
        /// before any Add call.
        /// </summary>
        public readonly List<RoomValidationIssue> Errors = new List<RoomValidationIssue>();
        public readonly List<RoomValidationIssue> Warnings = new List<RoomValidationIssue>();
    }
}
