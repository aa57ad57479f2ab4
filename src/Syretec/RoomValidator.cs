/*
 * Checks a user-authored room document against fixed limits and a RoomValidationContext, and
 * records every problem in one RoomValidationReport instead of stopping at the first. Validate
 * runs the stages in order: identity and definition, then the grid, then objects, spawn points and
 * walkability, then the declarative logic, and last the serialized size. The grid's blocked-cell
 * set feeds the object, spawn-point and walkability checks. ValidateObjects also returns the
 * single stairs object, which ValidateWalkability uses as the start of its flood fill. Shared
 * helpers judge id format, duplicate ids, skill names, difficulty classes and effect lists the
 * same way wherever they appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Validates a user-authored room document and collects errors and warnings
    /// into a report. The document itself is never mutated.
    /// </summary>
    public static class RoomValidator
    {
        /// <summary>
        /// This is compared against width × height minus the distinct in-bounds blocked cells; see
        /// ValidateWalkability.
        /// </summary>
        public const int MinWalkableCells = 10;

        /// <summary>
        /// This is the largest width or height, in cells, of an object's footprint, so 4×4 is the
        /// biggest allowed size.
        /// </summary>
        private const int MaxFootprintSize = 4;
        private const int MaxItemQty = 5;
        private const int MaxStatusDuration = 3;
        private const int MaxPerceptionRadius = 3;
        private const int MaxMinPlayers = 8;
        private const int MaxNpcNameLength = 40;

        /// <summary>
        /// A null context falls back to <see cref="RoomValidationContext.CreateDefault"/>.
        /// </summary>
        public static RoomValidationReport Validate(
            UserRoomDocument document,
            RoomValidationContext context = null)
        {
            // Each call without a context builds a new default, including a reflection pass over
            // LabyrinthRoomId. Callers validating many rooms can build one context and pass it in.
            context = context ?? RoomValidationContext.CreateDefault();
            var report = new RoomValidationReport();

            // Nothing below can run without a room, so this is the only issue reported, and the
            // definition goes unchecked.
            if (document?.room == null)
            {
                report.AddError(RoomValidationCode.MissingRoomId, "room",
                    "roomMissing");
                return report;
            }

            var room = document.room;

            // Identity and definition are checked before the grid test, so a room with no grid
            // still reports a bad id, title or player count.
            ValidateIdentity(room, context, report);
            ValidateDefinition(document.def, report);

            // Every later stage reads the grid dimensions, so a missing grid ends the run here and
            // skips objects, logic and the size check.
            if (room.grid == null)
            {
                report.AddError(RoomValidationCode.NoGrid, "room.grid", "noGrid");
                return report;
            }

            // The blocked set holds only distinct in-bounds cells and is shared by the next three
            // stages. ValidateObjects must run before ValidateWalkability because it supplies the
            // stairs start cell.
            var blocked = ValidateGrid(room.grid, report);
            var stairs = ValidateObjects(room, blocked, context, document.logic, report);
            ValidateSpawnPoints(room, blocked, report);
            ValidateWalkability(room.grid, blocked, stairs, report);

            // Logic gets the whole document because rule and trigger references are checked
            // against the ids in room.objects.
            ValidateLogic(document, context, report);

            // The size check runs last and always, even after earlier errors, so an oversized or
            // unserializable document is reported alongside them.
            ValidateSerializedSize(document, report);
            return report;
        }

        private static void ValidateIdentity(
            RoomData room, RoomValidationContext context, RoomValidationReport report)
        {
            // An empty id gets only noId, because the reserved and prefix checks need a value to
            // compare.
            if (string.IsNullOrEmpty(room.roomId))
            {
                report.AddError(RoomValidationCode.MissingRoomId, "room.roomId",
                    "noId");
            }
            else
            {
                // In the default context the reserved ids are the built-in LabyrinthRoomId
                // constants, so a user room cannot take one of those ids.
                if (context.ReservedRoomIds != null && context.ReservedRoomIds.Contains(room.roomId))
                    report.AddError(RoomValidationCode.ReservedRoomId, "room.roomId",
                        "reservedId", ("id", room.roomId));

                // The prefix match is ordinal and case-sensitive. With the default prefixes,
                // "user.crypt" passes while "User.crypt" and "crypt" fail. A reserved id that also
                // lacks a prefix gets both errors.
                if (context.AllowedIdPrefixes != null &&
                    !context.AllowedIdPrefixes.Any(prefix =>
                        room.roomId.StartsWith(prefix, StringComparison.Ordinal)))
                    report.AddError(RoomValidationCode.BadIdNamespace, "room.roomId",
                        "badIdNamespace",
                        ("id", room.roomId),
                        ("prefixes", string.Join(", ", context.AllowedIdPrefixes)));
            }

            // Any non-empty behaviorId is an error, whatever its value.
            if (!string.IsNullOrEmpty(room.behaviorId))
                report.AddError(RoomValidationCode.FieldNotAllowed, "room.behaviorId",
                    "behaviorIdNotAllowed");
        }

        private static void ValidateDefinition(UserRoomDefinition def,
            RoomValidationReport report)
        {
            // A null def is reported as a missing title. The ?. and def != null guards below then
            // skip the other definition checks instead of throwing.
            if (def == null || string.IsNullOrWhiteSpace(def.title))
            {
                report.AddError(RoomValidationCode.MissingTitle, "def.title",
                    "noTitle");
            }
            else if (def.title.Length > 60)
                report.AddError(RoomValidationCode.StringTooLong, "def.title",
                    "titleTooLong", ("count", def.title.Length), ("max", 60));

            if (def?.description != null && def.description.Length > 300)
                report.AddError(RoomValidationCode.StringTooLong, "def.description",
                    "descriptionTooLong",
                    ("count", def.description.Length), ("max", 300));

            // An out-of-range minPlayers is only a warning, so a value of 0 or 9 leaves the report
            // valid.
            if (def != null && (def.minPlayers < 1 || def.minPlayers > MaxMinPlayers))
                report.AddWarning(RoomValidationCode.MinPlayersOutOfRange,
                    "def.minPlayers", "minPlayersOutOfRange",
                    ("value", def.minPlayers), ("max", MaxMinPlayers));
        }

        private static HashSet<(int x, int y)> ValidateGrid(
            GridDimensions grid, RoomValidationReport report)
        {
            // A size error does not stop validation. Cells, objects and spawns are still checked
            // against the given width and height, so one bad dimension can also cause bounds
            // errors later on.
            if (grid.width < 4 || grid.width > 16 ||
                grid.height < 4 || grid.height > 12)
            {
                report.AddError(RoomValidationCode.GridOutOfRange, "room.grid",
                    "gridOutOfRange",
                    ("width", grid.width), ("height", grid.height),
                    ("minWidth", 4), ("minHeight", 4),
                    ("maxWidth", 16), ("maxHeight", 12));
            }

            var blocked = new HashSet<(int x, int y)>();
            CollectCells(grid, grid.blocked, "room.grid.blocked", blocked, report);

            // Invisible cells are collected only to reject malformed payloads.
            // Walkability intentionally ignores visibility.
            var invisible = new HashSet<(int x, int y)>();
            CollectCells(grid, grid.invisible, "room.grid.invisible", invisible, report);
            // Elevation data is refused if it has any entries; a null or empty list is accepted.
            if (grid.elevation != null && grid.elevation.Count > 0)
                report.AddError(RoomValidationCode.FieldNotAllowed,
                    "room.grid.elevation", "elevationNotAllowed");
            return blocked;
        }

        /// <summary>
        /// Each well-formed, in-bounds cell is added to "into", and every other entry is reported
        /// by its index, such as room.grid.blocked[2]. Entries longer than two use only the first
        /// two numbers. A repeated cell is stored once, so repeats do not shrink the walkable
        /// count.
        /// </summary>
        private static void CollectCells(
            GridDimensions grid, List<int[]> cells, string basePath,
            HashSet<(int x, int y)> into, RoomValidationReport report)
        {
            if (cells == null) return;

            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var path = $"{basePath}[{i}]";
                if (cell == null || cell.Length < 2)
                {
                    report.AddError(RoomValidationCode.CellOutOfBounds, path,
                        "badCellEntry");
                    continue;
                }

                // Bounds are half-open. On a 6×5 grid x runs from 0 to 5 and y from 0 to 4, so
                // [6,0] and [0,5] are out of bounds.
                if (cell[0] < 0 || cell[0] >= grid.width ||
                    cell[1] < 0 || cell[1] >= grid.height)
                {
                    report.AddError(RoomValidationCode.CellOutOfBounds, path,
                        "cellOutOfBounds",
                        ("x", cell[0]), ("y", cell[1]),
                        ("width", grid.width), ("height", grid.height));
                    continue;
                }

                into.Add((cell[0], cell[1]));
            }
        }

        /// <summary>
        /// Returns the unique required stairs object, or null when there is
        /// not exactly one.
        /// </summary>
        private static RoomObject ValidateObjects(
            RoomData room,
            HashSet<(int x, int y)> blocked,
            RoomValidationContext context,
            RoomLogicData logic,
            RoomValidationReport report)
        {
            // A null list counts as empty, so a room with no objects still reaches ValidateStairs
            // and gets missingStairs.
            var objects = room.objects ?? new List<RoomObject>();
            // More than 40 objects is reported once, but every object is still checked.
            if (objects.Count > 40)
                report.AddError(RoomValidationCode.LimitExceeded, "room.objects",
                    "tooManyObjects",
                    ("count", objects.Count), ("max", 40));

            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            var stairsObjects = new List<(RoomObject obj, string path)>();

            for (int i = 0; i < objects.Count; i++)
            {
                var obj = objects[i];
                var path = $"room.objects[{i}]";
                // Null entries are skipped without an error but keep their index, so paths still
                // match positions in the authored list.
                if (obj == null) continue;

                ValidateObjectId(obj, path, seenIds, report);

                // Types outside the list, such as exit or trigger, get this error.
                // ValidateForbiddenFields adds a second, more specific error for those two.
                if (string.IsNullOrEmpty(obj.type) || !AllowedObjectTypes.Contains(obj.type))
                    report.AddError(RoomValidationCode.TypeNotAllowed, path + ".type",
                        "typeNotAllowed", ("type", obj.type));

                // These per-object checks are independent: each reports on its own fields and none
                // stops the others, so one object can collect many issues.
                ValidatePlacement(room.grid, obj, path, report);
                ValidateForbiddenFields(obj, path, logic, report);
                ValidateCharacter(obj, path, context, report);
                ValidateVisuals(obj, path, context, report);
                ValidateReveal(obj, path, report);
                ValidateActions(obj, path, logic, report);
                ValidateBaseStats(obj, path, report);
                ValidateItems(obj, path, context, report);
                ValidateOnStep(obj, path, report);

                // Doors need a facing. For other types facing is optional, but when set it must be
                // N, E, S or W.
                if (obj.type == "door" && string.IsNullOrEmpty(obj.facing))
                    report.AddError(RoomValidationCode.MissingFacing, path + ".facing",
                        "doorMissingFacing");

                if (!string.IsNullOrEmpty(obj.facing) && !IsFacing(obj.facing))
                    report.AddError(RoomValidationCode.BadFacing, path + ".facing",
                        "badFacing", ("facing", obj.facing));

                // A locked object can still be intentionally destructible.
                if (obj.locked && !obj.destructible &&
                    (obj.actions == null ||
                     obj.actions.All(a => a?.id != "lockpick")))
                    report.AddWarning(RoomValidationCode.LockedWithoutLockpick,
                        path + ".locked", "lockedWithoutLockpick");

                // Stairs are gathered with their paths so ValidateStairs can point its error at
                // the exact entry.
                if (obj.type == "stairs") stairsObjects.Add((obj, path));
            }

            // Stairs are judged after the loop, once every stairs object is known.
            ValidateStairs(room.grid, blocked, stairsObjects, report);

            // A room holding nothing but its stairs is likely accidental.
            if (objects.Count(o => o != null && o.type != "stairs") == 0)
                report.AddWarning(RoomValidationCode.EmptyRoom, "room.objects",
                    "emptyRoom");

            // With zero or several stairs this returns null, and ValidateWalkability then checks
            // only the minimum walkable count.
            return stairsObjects.Count == 1 ? stairsObjects[0].obj : null;
        }

        private static void ValidateObjectId(
            RoomObject obj, string path, HashSet<string> seenIds,
            RoomValidationReport report)
        {
            // A missing or malformed id is reported once and never added to seenIds, so it cannot
            // also raise a duplicate error. Duplicates are compared ordinally, so "Door" and
            // "door" are distinct.
            if (!CheckIdFormat(report, path + ".id", "object", obj.id)) return;
            if (!seenIds.Add(obj.id))
                AddDuplicateId(report, path + ".id", "object", obj.id);
        }

        private static void ValidatePlacement(
            GridDimensions grid, RoomObject obj, string path,
            RoomValidationReport report)
        {
            // Without a position there is nothing to place, so the size is not checked either.
            if (obj.pos == null || obj.pos.Length < 2)
            {
                report.AddError(RoomValidationCode.MissingPosition, path + ".pos",
                    "missingPosition");
                return;
            }

            int width = 1;
            int height = 1;
            // A missing size means a 1×1 footprint. A given size needs both parts from 1 to 4, and
            // a bad size skips the bounds check because the footprint is unknown.
            if (obj.size != null)
            {
                if (obj.size.Length < 2 ||
                    obj.size[0] < 1 || obj.size[0] > MaxFootprintSize ||
                    obj.size[1] < 1 || obj.size[1] > MaxFootprintSize)
                {
                    report.AddError(RoomValidationCode.BadSize, path + ".size",
                        "badSize", ("max", MaxFootprintSize));
                    return;
                }

                width = obj.size[0];
                height = obj.size[1];
            }

            // The footprint covers x through x + width − 1. On a 16-wide grid, a 3-wide object at
            // x = 14 gives 17 > 16 and is out of bounds, while x = 13 fits.
            if (obj.pos[0] < 0 || obj.pos[1] < 0 ||
                obj.pos[0] + width > grid.width || obj.pos[1] + height > grid.height)
                report.AddError(RoomValidationCode.PositionOutOfBounds, path + ".pos",
                    "footprintOutOfBounds",
                    ("x", obj.pos[0]), ("y", obj.pos[1]),
                    ("sizeWidth", width), ("sizeHeight", height),
                    ("width", grid.width), ("height", grid.height));
        }

        private static void ValidateForbiddenFields(
            RoomObject obj, string path, RoomLogicData logic, RoomValidationReport report)
        {
            // Each refused field is reported under its own path, such as room.objects[3].merchant,
            // with the FieldNotAllowed code.
            void Forbid(string field, string messageKey) =>
                report.AddError(RoomValidationCode.FieldNotAllowed,
                    path + "." + field, messageKey);

            if (!string.IsNullOrEmpty(obj.dialogueId))
            {
                // A dialogueId must be a key of logic.dialogues. With no logic or no dialogues,
                // every id is unknown.
                if (logic?.dialogues == null || !logic.dialogues.ContainsKey(obj.dialogueId))
                    report.AddError(RoomValidationCode.BadDialogueRef,
                        path + ".dialogueId", "unknownDialogue",
                        ("id", obj.dialogueId));
            }

            // Each flag or field below is refused whenever it is set, independently of the others,
            // so one object can report several.
            if (obj.merchant) Forbid("merchant", "merchantNotAllowed");
            if (obj.hasInventory) Forbid("hasInventory", "inventoryNotAllowed");
            if (obj.container) Forbid("container", "containerNotAllowed");
            if (obj.vision != null) Forbid("vision", "visionNotAllowed");
            if (!string.IsNullOrEmpty(obj.guardedBy)) Forbid("guardedBy", "guardedByNotAllowed");
            if (!string.IsNullOrEmpty(obj.ownerId)) Forbid("ownerId", "ownerNotAllowed");
            if (obj.equipment?.Count > 0) Forbid("equipment", "equipmentNotAllowed");
            if (obj.drops?.Count > 0) Forbid("drops", "dropsNotAllowed");
            if (obj.visualVariants?.Count > 0)
                Forbid("visualVariants", "visualVariantsNotAllowed");
            if (!string.IsNullOrEmpty(obj.destroyActionId))
                Forbid("destroyActionId", "destroyActionNotAllowed");
            if (obj.sealLocked) Forbid("sealLocked", "sealLockedNotAllowed");
            if (obj.enterable) Forbid("enterable", "enterableNotAllowed");
            if (!string.IsNullOrEmpty(obj.leadsTo)) Forbid("leadsTo", "leadsToNotAllowed");

            if (obj.type == "exit") Forbid("type", "exitTypeNotAllowed");
            if (obj.type == "trigger") Forbid("type", "triggerTypeNotAllowed");
        }

        private static void ValidateCharacter(
            RoomObject obj, string path, RoomValidationContext context,
            RoomValidationReport report)
        {
            // An NPC without a character gets only this error, and the return also skips the
            // hostile check, which would report the same gap.
            bool isNpc = obj.type == "npc";
            if (isNpc && string.IsNullOrEmpty(obj.characterId))
            {
                report.AddError(RoomValidationCode.BadCharacterId,
                    path + ".characterId", "npcNeedsCharacter");
                return;
            }

            // When present, the character id must pass the context's allow-list.
            if (!string.IsNullOrEmpty(obj.characterId))
            {
                if (context.CombatantAllowed != null &&
                    !context.CombatantAllowed(obj.characterId))
                    report.AddError(RoomValidationCode.BadCharacterId,
                        path + ".characterId", "characterNotAllowed",
                        ("id", obj.characterId));

                // A character on a non-NPC object is a disguise, so it must
                // bring its own visual through template or prefab.
                if (!isNpc && string.IsNullOrEmpty(obj.prefab) && string.IsNullOrEmpty(obj.template))
                    report.AddError(RoomValidationCode.BadCharacterId,
                        path + ".characterId", "disguiseNeedsVisual");
            }

            // Hostility needs a character on any type. An NPC reaches this line only with a
            // character set.
            if (obj.hostile && string.IsNullOrEmpty(obj.characterId))
                report.AddError(RoomValidationCode.FieldNotAllowed,
                    path + ".hostile", "hostileNeedsCharacter");
        }

        private static void ValidateVisuals(
            RoomObject obj, string path, RoomValidationContext context,
            RoomValidationReport report)
        {
            bool hasTemplate = !string.IsNullOrEmpty(obj.template);
            bool hasPrefab = !string.IsNullOrEmpty(obj.prefab);
            bool isNpc = obj.type == "npc";

            // The branches go from most to least specific: template first, then NPC rules, then
            // the prefab allow-list. Each branch returns, so only one applies.
            if (hasTemplate)
            {
                // Both the template lookup and the excluded list must hold.
                if ((context.TemplateExists != null &&
                     !context.TemplateExists(obj.template)) ||
                    RoomValidationContext.ExcludedTemplates.Contains(obj.template))
                    report.AddError(RoomValidationCode.BadTemplate,
                        path + ".template", "templateNotAllowed",
                        ("template", obj.template));

                // A template and a prefab together are ambiguous; choose one.
                if (hasPrefab)
                    report.AddError(RoomValidationCode.BadPrefab, path + ".prefab",
                        "prefabWithTemplate");
                return;
            }

            // An NPC with neither template nor prefab is accepted here; ValidateCharacter requires
            // its character id instead.
            if (isNpc)
            {
                // NPCs get their visual from the character id.
                if (hasPrefab)
                    report.AddError(RoomValidationCode.BadPrefab, path + ".prefab",
                        "npcPrefabNotAllowed");
                return;
            }

            if (hasPrefab)
            {
                // The allow-list is matched exactly and case-sensitively, so "Shared/Chest" passes
                // and "shared/chest" does not.
                if (!RoomValidationContext.AllowedPrefabs.Contains(obj.prefab))
                    report.AddError(RoomValidationCode.BadPrefab, path + ".prefab",
                        "prefabNotAllowed", ("prefab", obj.prefab));
            }
            else
            {
                // Every non-NPC object without a template needs one of the allowed prefabs.
                report.AddError(RoomValidationCode.BadPrefab, path + ".prefab",
                    "objectNeedsVisual");
            }
        }

        private static void ValidateReveal(
            RoomObject obj, string path, RoomValidationReport report)
        {
            // The radius must be from 0 to 3, and this is checked even on objects without a reveal
            // check.
            if (obj.perceptionRadius < 0 || obj.perceptionRadius > MaxPerceptionRadius)
                report.AddError(RoomValidationCode.LimitExceeded,
                    path + ".perceptionRadius", "perceptionRadiusOutOfRange",
                    ("max", MaxPerceptionRadius));

            if (obj.revealCheck == null) return;

            // A reveal check only makes sense on a hidden object.
            if (!obj.hidden)
                report.AddWarning(RoomValidationCode.RevealCheckOnVisibleObject,
                    path + ".revealCheck", "revealCheckOnVisibleObject");

            // Reveal checks, object actions and dialogue replies all use IsKnownSkill and
            // WarnDifficulty, so skill checks follow the same rules in all three places.
            if (!IsKnownSkill(obj.revealCheck.skill))
                report.AddError(RoomValidationCode.BadSkill,
                    path + ".revealCheck.skill", "badSkill",
                    ("skill", obj.revealCheck.skill));

            WarnDifficulty(obj.revealCheck.difficultyClass,
                path + ".revealCheck.difficultyClass", report);
        }

        private static void ValidateActions(
            RoomObject obj, string path, RoomLogicData logic,
            RoomValidationReport report)
        {
            // A null action list is allowed. More than four actions is an error, but every entry
            // is still checked.
            if (obj.actions == null) return;

            if (obj.actions.Count > 4)
                report.AddError(RoomValidationCode.LimitExceeded, path + ".actions",
                    "tooManyActions",
                    ("count", obj.actions.Count), ("max", 4));

            var seenActionIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < obj.actions.Count; i++)
            {
                var action = obj.actions[i];
                var actionPath = $"{path}.actions[{i}]";
                if (action == null) continue;

                // Because of the else-if chain, duplicates are tracked only among allowed ids. An
                // unknown id used twice gives two actionNotAllowed errors and no duplicate error.
                if (string.IsNullOrEmpty(action.id))
                {
                    report.AddError(RoomValidationCode.BadActionId, actionPath + ".id",
                        "missingId", ("kind", "objectAction"));
                }
                else if (!AllowedActionIds.Contains(action.id))
                {
                    report.AddError(RoomValidationCode.BadActionId, actionPath + ".id",
                        "actionNotAllowed", ("action", action.id));
                }
                else if (!seenActionIds.Add(action.id))
                {
                    AddDuplicateId(report, actionPath + ".id", "objectAction", action.id);
                }

                // Any requires value is refused, whatever it contains.
                if (action.requires != null)
                    report.AddError(RoomValidationCode.FieldNotAllowed,
                        actionPath + ".requires", "requiresNotAllowed");

                // A talk action needs the object's own dialogueId to resolve in logic.dialogues.
                // If the id is set but unknown, this error appears alongside unknownDialogue from
                // ValidateForbiddenFields.
                bool talkNeedsDialogue = action.id == "talk";
                if (talkNeedsDialogue &&
                    (string.IsNullOrEmpty(obj.dialogueId) ||
                     logic?.dialogues == null ||
                     !logic.dialogues.ContainsKey(obj.dialogueId)))
                    report.AddError(RoomValidationCode.BadDialogueRef,
                        actionPath + ".id", "talkNeedsDialogue");

                if (action.skillCheck != null)
                {
                    if (!IsKnownSkill(action.skillCheck.skill))
                        report.AddError(RoomValidationCode.BadSkill,
                            actionPath + ".skillCheck.skill", "badSkill",
                            ("skill", action.skillCheck.skill));

                    WarnDifficulty(action.skillCheck.difficultyClass,
                        actionPath + ".skillCheck.difficultyClass", report);

                    // rawRoll is refused on object actions even when the skill is valid.
                    if (action.skillCheck.rawRoll)
                        report.AddError(RoomValidationCode.FieldNotAllowed,
                            actionPath + ".skillCheck.rawRoll", "rawRollNotAllowed");
                }
            }
        }

        private static void ValidateBaseStats(
            RoomObject obj, string path, RoomValidationReport report)
        {
            // hasHealth is true for any baseStats entry at all; the Health key is checked entry by
            // entry below.
            bool hasHealth = obj.baseStats?.Count > 0;
            // There are four cases. Destructible with no stats is an error. Neither destructible
            // nor stats is fine. Stats without destructible is an error. Destructible with stats
            // has each entry checked.
            if (obj.destructible && !hasHealth)
            {
                report.AddError(RoomValidationCode.BadBaseStats, path + ".baseStats",
                    "destructibleNeedsHealth");
                return;
            }

            if (!hasHealth) return;

            if (!obj.destructible)
            {
                report.AddError(RoomValidationCode.BadBaseStats, path + ".baseStats",
                    "baseStatsNotAllowed");
                return;
            }

            foreach (var stat in obj.baseStats)
            {
                // Only the Health key is allowed, with a value from 1 to 30. Health 0 or 31 is an
                // error, and any other stat is rejected whatever its value.
                if (stat.Key != CharacterStat.Health)
                {
                    report.AddError(RoomValidationCode.BadBaseStats, path + ".baseStats",
                        "onlyHealthStat", ("stat", stat.Key));
                    continue;
                }

                if (stat.Value < 1 ||
                    stat.Value > 30)
                    report.AddError(RoomValidationCode.BadBaseStats, path + ".baseStats",
                        "healthOutOfRange",
                        ("value", stat.Value), ("max", 30));
            }
        }

        private static void ValidateItems(
            RoomObject obj, string path, RoomValidationContext context,
            RoomValidationReport report)
        {
            // A null or empty item list needs no checks.
            if (obj.items == null || obj.items.Count == 0) return;

            if (obj.items.Count > 8)
                report.AddError(RoomValidationCode.LimitExceeded, path + ".items",
                    "tooManyItems",
                    ("count", obj.items.Count), ("max", 8));

            for (int i = 0; i < obj.items.Count; i++)
            {
                var item = obj.items[i];
                var itemPath = $"{path}.items[{i}]";
                if (item == null) continue;

                // Items must refer to the catalog by key. An inline definition is refused, and the
                // rest of that entry is skipped.
                if (item.item != null)
                {
                    report.AddError(RoomValidationCode.FieldNotAllowed, itemPath + ".item",
                        "inlineItemNotAllowed");
                    continue;
                }

                if (string.IsNullOrEmpty(item.itemKey))
                {
                    report.AddError(RoomValidationCode.BadItemId, itemPath + ".itemKey",
                        "missingItemKey");
                    continue;
                }

                // With the default context this rejects keys in RestrictedItemIds and keys that
                // ItemCatalog.Get does not find.
                if (context.ItemAllowed != null && !context.ItemAllowed(item.itemKey))
                    report.AddError(RoomValidationCode.ItemNotAllowed, itemPath + ".itemKey",
                        "itemNotAllowed", ("item", item.itemKey));

                // The quantity must be from 1 to 5, so 0 and 6 are both errors.
                if (item.qty < 1 || item.qty > MaxItemQty)
                    report.AddError(RoomValidationCode.LimitExceeded, itemPath + ".qty",
                        "amountOutOfRange", ("min", 1), ("max", MaxItemQty));
            }
        }

        private static void ValidateOnStep(
            RoomObject obj, string path, RoomValidationReport report)
        {
            // Non-empty onStep lists follow the same effect rules as ApplyEffects rule actions.
            if (obj.onStep == null || obj.onStep.Count == 0) return;
            ValidateEffectList(obj.onStep, path + ".onStep", report);
        }

        /// <summary>
        /// Ids are 1 to 64 characters of letters, digits, underscore, hyphen or dot.
        /// "user.crypt_01" matches, "crypt 01" fails on the space, and a 65-character id fails on
        /// length. The pattern also checks variable names in conditions and rule actions.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex IdPattern =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9_\-\.]{1,64}$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Types are compared ordinally and case-sensitively, so "Door" is not accepted as a door.
        /// </summary>
        public static readonly IReadOnlyList<string> AllowedObjectTypes = new[]
        {
            "door", "trap", "pickup", "obstacle", "furniture", "npc", "container", "stairs"
        };

        public static readonly IReadOnlyList<string> AllowedActionIds = new[]
        {
            "open", "pickup", "lockpick", "attack", "search", "talk", "investigate"
        };

        /// <summary>
        /// The same list also limits ApplyEffects rule actions through ValidateEffectList.
        /// </summary>
        public static readonly IReadOnlyList<EventEffectKind> AllowedOnStepEffects = new[]
        {
            EventEffectKind.Damage, EventEffectKind.Heal, EventEffectKind.ApplyStatus
        };

        private static void ValidateEffectList(List<EventEffect> effects,
            string basePath, RoomValidationReport report)
        {
            // More than three effects is an error, but every entry is still checked.
            if (effects.Count > 3)
                report.AddError(RoomValidationCode.LimitExceeded, basePath,
                    "tooManyEffects",
                    ("count", effects.Count), ("max", 3));

            for (int i = 0; i < effects.Count; i++)
            {
                var effect = effects[i];
                var path = $"{basePath}[{i}]";
                if (effect == null) continue;

                // A disallowed kind skips the amount and status checks for that entry.
                if (!AllowedOnStepEffects.Contains(effect.effect))
                {
                    report.AddError(RoomValidationCode.BadEffect, path + ".effect",
                        "effectNotAllowed", ("effect", effect.effect));
                    continue;
                }

                if (effect.effect == EventEffectKind.Damage ||
                    effect.effect == EventEffectKind.Heal)
                {
                    // Damage and Heal amounts must be from 1 to 5.
                    if (effect.amount < 1 || effect.amount > 5)
                        report.AddError(RoomValidationCode.EffectAmountOutOfRange,
                            path + ".amount", "amountOutOfRange", ("min", 1), ("max", 5));
                }

                if (effect.effect == EventEffectKind.ApplyStatus)
                {
                    // ApplyStatus needs a status type other than None and a duration from 1 to 3.
                    if (effect.statusType == StatusAilmentType.None)
                        report.AddError(RoomValidationCode.BadStatus,
                            path + ".statusType", "statusTypeMissing");

                    if (effect.statusDuration < 1 ||
                        effect.statusDuration > MaxStatusDuration)
                        report.AddError(RoomValidationCode.LimitExceeded,
                            path + ".statusDuration", "statusDurationOutOfRange",
                            ("max", MaxStatusDuration));
                }
            }
        }

        private static void ValidateStairs(GridDimensions grid,
            HashSet<(int x, int y)> blocked,
            List<(RoomObject obj, string path)> stairsObjects,
            RoomValidationReport report)
        {
            // Exactly one stairs object is required. With several, only the second entry is
            // reported, as the first extra.
            if (stairsObjects.Count == 0)
            {
                report.AddError(RoomValidationCode.MissingReturnStairs,
                    "room.objects", "missingStairs");
                return;
            }

            if (stairsObjects.Count > 1)
            {
                report.AddError(RoomValidationCode.ExtraReturnStairs,
                    stairsObjects[1].path, "extraStairs");
                return;
            }

            var stairs = stairsObjects[0].obj;
            // ValidatePlacement has already reported a missing position, so nothing more is added
            // here.
            if (stairs.pos == null || stairs.pos.Length < 2) return;

            (int x, int y) cell = (stairs.pos[0], stairs.pos[1]);
            // ValidatePlacement checks the whole footprint. This checks that the stairs' origin
            // cell is on the grid and not blocked, because that cell starts the walkability fill.
            if (cell.x < 0 || cell.x >= grid.width ||
                cell.y < 0 || cell.y >= grid.height ||
                blocked.Contains(cell))
            {
                report.AddError(RoomValidationCode.BadStairsPlacement,
                    stairsObjects[0].path + ".pos", "stairsNotWalkable");
            }
        }

        private static void ValidateSpawnPoints(RoomData room,
            HashSet<(int x, int y)> blocked, RoomValidationReport report)
        {
            // Spawn points are optional. The grid is non-null here because Validate returns
            // earlier when it is missing.
            if (room.spawnPoints == null) return;
            if (room.spawnPoints.Count > 16)
                report.AddError(RoomValidationCode.LimitExceeded,
                    "room.spawnPoints", "tooManySpawnPoints",
                    ("count", room.spawnPoints.Count), ("max", 16));

            for (int i = 0; i < room.spawnPoints.Count; i++)
            {
                var spawn = room.spawnPoints[i];
                var path = $"room.spawnPoints[{i}]";
                if (spawn == null) continue;

                if (spawn.x < 0 || spawn.x >= room.grid.width ||
                    spawn.y < 0 || spawn.y >= room.grid.height)
                {
                    // A malformed spawn is an error, not an authoring preference.
                    report.AddError(RoomValidationCode.CellOutOfBounds, path,
                        "spawnOutOfBounds",
                        ("x", spawn.x), ("y", spawn.y),
                        ("width", room.grid.width), ("height", room.grid.height));
                    continue;
                }

                // A spawn on a blocked cell is only a warning, unlike an out-of-bounds spawn.
                if (blocked.Contains((spawn.x, spawn.y)))
                {
                    report.AddWarning(RoomValidationCode.SpawnOnBlockedCell, path,
                        "spawnOnBlockedCell",
                        ("x", spawn.x), ("y", spawn.y));
                }

                if (!string.IsNullOrEmpty(spawn.facing) && !IsFacing(spawn.facing))
                    report.AddError(RoomValidationCode.BadFacing,
                        path + ".facing", "badFacing", ("facing", spawn.facing));
            }
        }

        private static void ValidateWalkability(GridDimensions grid,
            HashSet<(int x, int y)> blocked,
            RoomObject stairs, RoomValidationReport report)
        {
            // This guards against a zero or negative size, which ValidateGrid reports but does not
            // stop.
            if (grid.width <= 0 || grid.height <= 0) return;

            // Blocked holds only distinct in-bounds cells. On a 4×4 grid with 7 blocked cells,
            // walkable is 16 − 7 = 9, which is below 10, so this stops with an error.
            int walkable = grid.width * grid.height - blocked.Count;
            if (walkable < MinWalkableCells)
            {
                report.AddError(RoomValidationCode.TooFewWalkableCells,
                    "room.grid", "tooFewWalkableCells",
                    ("count", walkable), ("min", MinWalkableCells));
                return;
            }

            // Without a usable stairs position only the minimum is checked.
            if (stairs?.pos == null || stairs.pos.Length < 2) return;

            (int x, int y) start = (stairs.pos[0], stairs.pos[1]);
            // A stairs origin off the grid or on a blocked cell was already reported by
            // ValidateStairs, so the fill is skipped instead of starting there.
            if (start.x < 0 || start.x >= grid.width ||
                start.y < 0 || start.y >= grid.height ||
                blocked.Contains(start))
                return;

            // Flood fill from the stairs over open cells.
            var reached = new HashSet<(int x, int y)> { start };
            var queue = new Queue<(int x, int y)>();
            queue.Enqueue(start);

            // This is a breadth-first search over the four orthogonal neighbours. reached.Add
            // marks a cell and rejects cells already seen, so each cell is queued at most once.
            while (queue.Count > 0)
            {
                var (x, y) = queue.Dequeue();
                var neighbours = new (int x, int y)[]
                {
                    (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1)
                };

                foreach (var next in neighbours)
                {
                    if (next.x >= 0 && next.x < grid.width &&
                        next.y >= 0 && next.y < grid.height &&
                        !blocked.Contains(next) && reached.Add(next))
                        queue.Enqueue(next);
                }
            }

            // For a 6×5 grid with 4 blocked cells, walkable is 26. If the fill reaches 22 cells,
            // the 4 cut-off cells give one warning with count 4.
            int unreachable = walkable - reached.Count;
            if (unreachable > 0)
                report.AddWarning(RoomValidationCode.UnreachableCells,
                    "room.grid", "unreachableCells",
                    ("count", unreachable));
        }

        private static void ValidateLogic(
            UserRoomDocument document,
            RoomValidationContext context,
            RoomValidationReport report)
        {
            // Without a logic section there is nothing to check here. Any object dialogueId has
            // already been rejected, because no dialogues exist.
            var logic = document.logic;
            if (logic == null) return;

            // Ids are referenced by declarative rules and dialogue triggers.
            // A case-insensitive comparison would create silent wrong targets.
            var objectIds = new HashSet<string>(
                document.room.objects?.Where(o => !string.IsNullOrEmpty(o?.id))
                    .Select(o => o.id) ?? Enumerable.Empty<string>(),
                StringComparer.Ordinal);
            // Like objectIds, this set is ordinal, and it holds the only valid dialogue targets
            // for triggers. Malformed or repeated object ids still count, so references are judged
            // on existence alone.
            var dialogueIds = new HashSet<string>(
                logic.dialogues?.Keys ?? Enumerable.Empty<string>(),
                StringComparer.Ordinal);

            // The three parts are independent. Rules get the id sets built above, so references
            // resolve against this document.
            ValidateVars(logic, report);
            ValidateRules(logic, objectIds, dialogueIds, context, report);
            ValidateDialogues(logic, report);
        }

        private static void ValidateVars(RoomLogicData logic, RoomValidationReport report)
        {
            // Only variable names are checked; their starting values may be any int.
            if (logic.vars == null) return;

            if (logic.vars.Count > 12)
                report.AddError(RoomValidationCode.LimitExceeded, "logic.vars",
                    "tooManyVars",
                    ("count", logic.vars.Count), ("max", 12));

            // Each name is reported under the path logic.vars.<name>.
            foreach (var variable in logic.vars.Keys)
                CheckIdFormat(report, "logic.vars." + variable, "counter", variable);
        }

        private static void ValidateRules(
            RoomLogicData logic, HashSet<string> objectIds,
            HashSet<string> dialogueIds, RoomValidationContext context,
            RoomValidationReport report)
        {
            if (logic.rules == null) return;

            // A room may have at most 24 rules; above that it is an error, but every rule is still
            // checked.
            if (logic.rules.Count > 24)
                report.AddError(RoomValidationCode.LimitExceeded, "logic.rules",
                    "tooManyRules",
                    ("count", logic.rules.Count), ("max", 24));

            var seenRuleIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < logic.rules.Count; i++)
            {
                var rule = logic.rules[i];
                var path = $"logic.rules[{i}]";
                if (rule == null) continue;

                // Duplicate detection runs only for well-formed ids, so a missing id gives one
                // missingId error and never a duplicate.
                if (CheckIdFormat(report, path + ".id", "rule", rule.id) &&
                    !seenRuleIds.Add(rule.id))
                    AddDuplicateId(report, path + ".id", "rule", rule.id);

                ValidateTrigger(rule.when, path + ".when", objectIds, dialogueIds, report);
                ValidateConditions(rule.conditions, path, report);
                ValidateRuleActions(rule.actions, path, objectIds, context, report);
            }
        }

        private static void ValidateTrigger(
            RoomRuleTrigger when, string path, HashSet<string> objectIds,
            HashSet<string> dialogueIds, RoomValidationReport report)
        {
            // A rule without a trigger gets only this error for its when block.
            if (when == null)
            {
                report.AddError(RoomValidationCode.MissingRuleField, path,
                    "ruleNoTrigger");
                return;
            }

            // Triggers may only refer to objects declared in the room.
            if (!string.IsNullOrEmpty(when.objectId) && !objectIds.Contains(when.objectId))
                report.AddError(RoomValidationCode.UnknownObjectRef,
                    path + ".objectId", "unknownObject",
                    ("id", when.objectId));

            // Dialogue ids in triggers are checked against the keys collected in ValidateLogic.
            if (!string.IsNullOrEmpty(when.dialogueId) && !dialogueIds.Contains(when.dialogueId))
                report.AddError(RoomValidationCode.BadDialogueRef,
                    path + ".dialogueId", "unknownDialogue",
                    ("id", when.dialogueId));

            // consume is accepted only on Interact triggers.
            if (when.consume && when.kind != RoomTriggerKind.Interact)
                report.AddError(RoomValidationCode.FieldNotAllowed,
                    path + ".consume", "consumeNeedsInteract");
        }

        private static void ValidateConditions(
            List<RoomRuleCondition> conditions, string rulePath,
            RoomValidationReport report)
        {
            if (conditions == null) return;

            if (conditions.Count > 4)
                report.AddError(RoomValidationCode.LimitExceeded, rulePath + ".conditions",
                    "tooManyConditions",
                    ("count", conditions.Count), ("max", 4));

            for (int i = 0; i < conditions.Count; i++)
            {
                var condition = conditions[i];
                var path = $"{rulePath}.conditions[{i}]";
                if (condition == null) continue;

                // Condition names follow IdPattern; condition values may be any int.
                if (string.IsNullOrEmpty(condition.name) ||
                    !IdPattern.IsMatch(condition.name))
                    report.AddError(RoomValidationCode.MissingRuleField, path + ".name",
                        "needsVarName");
            }
        }

        private static void ValidateRuleActions(
            List<RoomRuleAction> actions, string rulePath, HashSet<string> objectIds,
            RoomValidationContext context, RoomValidationReport report)
        {
            // A rule without actions would do nothing; require at least one.
            if (actions == null || actions.Count == 0)
            {
                report.AddError(RoomValidationCode.MissingRuleField, rulePath + ".actions",
                    "ruleNoActions");
                return;
            }

            // More than six actions is an error, but every action is still checked.
            if (actions.Count > 6)
                report.AddError(RoomValidationCode.LimitExceeded, rulePath + ".actions",
                    "tooManyActions",
                    ("count", actions.Count), ("max", 6));

            for (int i = 0; i < actions.Count; i++)
            {
                var action = actions[i];
                var path = $"{rulePath}.actions[{i}]";
                if (action == null) continue;

                // These local helpers capture this iteration's path and action, so each error
                // lands on the right entry.
                void RequireText(string field, string value,
                    string missingKey, string tooLongKey)
                {
                    // Whitespace-only text counts as missing, and more than 200 characters is too
                    // long.
                    if (string.IsNullOrWhiteSpace(value))
                        report.AddError(RoomValidationCode.MissingRuleField,
                            path + "." + field, missingKey);
                    else if (value.Length > 200)
                        report.AddError(RoomValidationCode.StringTooLong,
                            path + "." + field, tooLongKey,
                            ("count", value.Length), ("max", 200));
                }

                void RequireName()
                {
                    if (string.IsNullOrEmpty(action.name) ||
                        !IdPattern.IsMatch(action.name))
                        report.AddError(RoomValidationCode.MissingRuleField,
                            path + ".name", "needsVarName");
                }

                void RequireObject()
                {
                    if (string.IsNullOrEmpty(action.objectId) ||
                        !objectIds.Contains(action.objectId))
                        report.AddError(RoomValidationCode.UnknownObjectRef,
                            path + ".objectId", "needsObject");
                }

                // Kinds without a case here get no kind-specific checks.
                switch (action.kind)
                {
                    case RoomActionKind.SayLine:
                        RequireText(nameof(action.text), action.text,
                            "needsText", "textTooLong");
                        // A speaker is optional, but when set it must be an object id in this
                        // room.
                        if (!string.IsNullOrEmpty(action.speakerObjectId) &&
                            !objectIds.Contains(action.speakerObjectId))
                            report.AddError(RoomValidationCode.UnknownObjectRef,
                                path + ".speakerObjectId", "unknownObject",
                                ("id", action.speakerObjectId));
                        break;
                    case RoomActionKind.ShowPrompt:
                        RequireText(nameof(action.text), action.text,
                            "needsText", "textTooLong");
                        break;
                    case RoomActionKind.SetVar:
                    case RoomActionKind.AddVar:
                    case RoomActionKind.MarkMemory:
                    case RoomActionKind.UnmarkMemory:
                        RequireName();
                        break;
                    case RoomActionKind.RevealObject:
                    case RoomActionKind.OpenObject:
                    case RoomActionKind.UnlockObject:
                    case RoomActionKind.RemoveObject:
                    case RoomActionKind.StartCombat:
                        RequireObject();
                        break;
                    case RoomActionKind.GrantItem:
                        // itemId may be null. The default ItemAllowed rejects null and empty keys,
                        // so a missing id shows up as itemNotAllowed.
                        if (context.ItemAllowed != null && !context.ItemAllowed(action.itemId))
                            report.AddError(RoomValidationCode.ItemNotAllowed,
                                path + ".itemId", "itemNotAllowed",
                                ("item", action.itemId));
                        if (action.amount < 1 || action.amount > 5)
                            report.AddError(RoomValidationCode.LimitExceeded,
                                path + ".amount", "amountOutOfRange",
                                ("min", 1), ("max", 5));
                        break;
                    case RoomActionKind.GiveGold:
                        // Gold allows 1 to 50, a wider range than GrantItem's 1 to 5.
                        if (action.amount < 1 || action.amount > 50)
                            report.AddError(RoomValidationCode.LimitExceeded,
                                path + ".amount", "amountOutOfRange",
                                ("min", 1), ("max", 50));
                        break;
                    case RoomActionKind.ApplyEffects:
                        // An empty effect list is its own error; otherwise the onStep effect rules
                        // apply.
                        if (action.effects == null || action.effects.Count == 0)
                        {
                            report.AddError(RoomValidationCode.MissingRuleField,
                                path + ".effects", "applyEffectsNeedsEffect");
                            break;
                        }

                        ValidateEffectList(action.effects, path + ".effects", report);
                        break;
                    case RoomActionKind.StartChoiceRound:
                        RequireText(nameof(action.prompt), action.prompt,
                            "needsPrompt", "promptTooLong");
                        ValidateChoiceOptions(action.choices, path, report);
                        break;
                }
            }
        }

        private static void ValidateChoiceOptions(
            List<RoomChoiceOption> choices, string path, RoomValidationReport report)
        {
            // A choice round needs 2 to 4 options. Fewer than two skips the per-option checks.
            if (choices == null || choices.Count < 2)
            {
                report.AddError(RoomValidationCode.MissingRuleField, path + ".choices",
                    "choiceRoundNeedsChoices");
                return;
            }

            if (choices.Count > 4)
                report.AddError(RoomValidationCode.LimitExceeded, path + ".choices",
                    "tooManyChoices",
                    ("count", choices.Count), ("max", 4));

            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < choices.Count; i++)
            {
                var choice = choices[i];
                var choicePath = $"{path}.choices[{i}]";
                if (choice == null) continue;

                // Choice ids need to be unique only within this one action.
                if (CheckIdFormat(report, choicePath + ".id",
                        "ballotChoice", choice.id) &&
                    !seenIds.Add(choice.id))
                    AddDuplicateId(
                        report, choicePath + ".id", "ballotChoice", choice.id);

                if (string.IsNullOrWhiteSpace(choice.text))
                    report.AddError(RoomValidationCode.MissingRuleField,
                        choicePath + ".text", "choiceNeedsText");
                else if (choice.text.Length > 200)
                    report.AddError(RoomValidationCode.StringTooLong,
                        choicePath + ".text", "choiceTextTooLong",
                        ("count", choice.text.Length), ("max", 200));
            }
        }

        private static void ValidateDialogues(
            RoomLogicData logic, RoomValidationReport report)
        {
            if (logic.dialogues == null) return;

            // More than eight dialogues is an error, but every dialogue is still checked.
            if (logic.dialogues.Count > 8)
                report.AddError(RoomValidationCode.LimitExceeded, "logic.dialogues",
                    "tooManyDialogues",
                    ("count", logic.dialogues.Count), ("max", 8));

            foreach (var pair in logic.dialogues)
            {
                var id = pair.Key;
                var data = pair.Value;
                // The raw key is put into the path before its format is checked.
                var path = $"logic.dialogues.{id}";

                void Forbid(string field, string messageKey) =>
                    report.AddError(RoomValidationCode.FieldNotAllowed,
                        path + "." + field, messageKey);

                // A bad key format does not stop the rest of this dialogue's checks.
                CheckIdFormat(report, path, "dialogue", id);

                if (data == null)
                {
                    report.AddError(RoomValidationCode.MissingRuleField, path,
                        "dialogueEmpty");
                    continue;
                }

                // User text is plain text, so localization keys are rejected.
                if (!string.IsNullOrEmpty(data.npcNameKey)) Forbid("npcNameKey", "localizationKeyNotAllowed");
                if (!string.IsNullOrEmpty(data.initialLineKey)) Forbid("initialLineKey", "initialLineNotAllowed");

                // Personality, custom responses and preset responses all report the same message
                // key.
                if (!string.IsNullOrEmpty(data.personality))
                    Forbid("personality", "aiDialogueNotAllowed");
                if (data.allowCustomResponse)
                    Forbid("allowCustomResponse", "aiDialogueNotAllowed");
                if (data.presetResponses?.Count > 0)
                    Forbid("presetResponses", "aiDialogueNotAllowed");
                if (!string.IsNullOrEmpty(data.tongue)) Forbid("tongue", "tongueNotAllowed");

                // Setting focused and isPrivate together is refused; either one alone is fine.
                if (data.focused && data.isPrivate) Forbid("isPrivate", "focusedPrivateConflict");

                // npcName is required and may be at most 40 characters.
                if (string.IsNullOrWhiteSpace(data.npcName))
                    report.AddError(RoomValidationCode.MissingRuleField,
                        path + ".npcName", "npcNameMissing");
                else if (data.npcName.Length > MaxNpcNameLength)
                    report.AddError(RoomValidationCode.StringTooLong,
                        path + ".npcName", "npcNameTooLong",
                        ("count", data.npcName.Length), ("max", MaxNpcNameLength));

                ValidateDialogueNodes(data, path, report);
            }
        }

        private static void ValidateDialogueNodes(
            DialogueData data, string path, RoomValidationReport report)
        {
            // A dialogue needs 1 to 20 nodes, and an empty list stops the node checks.
            if (data.nodes == null || data.nodes.Count == 0)
            {
                report.AddError(RoomValidationCode.MissingRuleField, path + ".nodes",
                    "dialogueNeedsNode");
                return;
            }

            if (data.nodes.Count > 20)
                report.AddError(RoomValidationCode.LimitExceeded, path + ".nodes",
                    "tooManyNodes",
                    ("count", data.nodes.Count), ("max", 20));

            // All ids are collected before the per-node loop, so a choice may point to a node
            // listed later.
            var allNodeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in data.nodes)
                if (node != null && !string.IsNullOrEmpty(node.id))
                    allNodeIds.Add(node.id);

            // An empty initialNodeId passes this check; only a set but unknown id is an error.
            if (!string.IsNullOrEmpty(data.initialNodeId) &&
                !allNodeIds.Contains(data.initialNodeId))
                report.AddError(RoomValidationCode.BadDialogueRef,
                    path + ".initialNodeId", "unknownNode",
                    ("id", data.initialNodeId));

            var seenNodeIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < data.nodes.Count; i++)
            {
                var node = data.nodes[i];
                var nodePath = $"{path}.nodes[{i}]";
                if (node == null) continue;

                // Node ids must be unique within one dialogue. Each call builds its own set, so
                // two dialogues may reuse an id.
                if (CheckIdFormat(report, nodePath + ".id", "dialogueNode", node.id) &&
                    !seenNodeIds.Add(node.id))
                    AddDuplicateId(report, nodePath + ".id", "dialogueNode", node.id);

                // The same plain-text rule that applies to dialogueNpc names.
                if (!string.IsNullOrEmpty(node.lineKey))
                    report.AddError(RoomValidationCode.FieldNotAllowed, nodePath + ".lineKey", "localizationKeyNotAllowed");

                if (string.IsNullOrWhiteSpace(node.line))
                    report.AddError(RoomValidationCode.MissingRuleField,
                        nodePath + ".line", "nodeNeedsLine");
                else if (node.line.Length > 200)
                    report.AddError(RoomValidationCode.StringTooLong,
                        nodePath + ".line", "dialogueLineTooLong",
                        ("count", node.line.Length), ("max", 200));

                // Reply targets are checked against allNodeIds, where a repeated node id appears
                // only once.
                ValidateDialogueChoices(node, nodePath, allNodeIds, report);
            }

            // Unreachable nodes are non-fatal because authors may stage a graph
            // before a trigger is wired; still surface them deterministically.
            ValidateDialogueReachability(data, path, allNodeIds, report);
        }

        private static void ValidateDialogueChoices(
            DialogueNode node, string nodePath, HashSet<string> nodeIds,
            RoomValidationReport report)
        {
            if (node.choices == null) return;

            // A node may have at most four replies.
            if (node.choices.Count > 4)
                report.AddError(RoomValidationCode.LimitExceeded, nodePath + ".choices",
                    "tooManyChoices",
                    ("count", node.choices.Count), ("max", 4));

            var seenChoiceIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < node.choices.Count; i++)
            {
                var reply = node.choices[i];
                var choicePath = $"{nodePath}.choices[{i}]";
                if (reply == null) continue;

                if (CheckIdFormat(report, choicePath + ".id", "dialogueReply", reply.id) &&
                    !seenChoiceIds.Add(reply.id))
                    AddDuplicateId(
                        report, choicePath + ".id", "dialogueReply", reply.id);

                if (!string.IsNullOrEmpty(reply.textKey))
                    report.AddError(RoomValidationCode.FieldNotAllowed, choicePath + ".textKey", "localizationKeyNotAllowed");

                if (string.IsNullOrWhiteSpace(reply.text))
                    report.AddError(RoomValidationCode.MissingRuleField,
                        choicePath + ".text", "choiceNeedsText");
                else if (reply.text.Length > 200)
                    report.AddError(RoomValidationCode.StringTooLong,
                        choicePath + ".text", "choiceTextTooLong",
                        ("count", reply.text.Length), ("max", 200));

                // Each of the three targets is optional, but when set it must be a node id in the
                // same dialogue.
                void CheckNodeRef(string field, string value)
                {
                    if (!string.IsNullOrEmpty(value) && !nodeIds.Contains(value))
                        report.AddError(RoomValidationCode.BadDialogueRef,
                            choicePath + "." + field, "unknownNode",
                            ("id", value));
                }

                CheckNodeRef("nextNodeId", reply.nextNodeId);
                CheckNodeRef("successNodeId", reply.successNodeId);
                CheckNodeRef("failNodeId", reply.failNodeId);

                // goldCost must be from 0 to 50, and 0 is allowed.
                if (reply.goldCost < 0 || reply.goldCost > 50)
                    report.AddError(RoomValidationCode.LimitExceeded,
                        choicePath + ".goldCost", "goldCostOutOfRange", ("max", 50));

                if (reply.skillCheck != null)
                {
                    if (!IsKnownSkill(reply.skillCheck.skill))
                        report.AddError(RoomValidationCode.BadSkill,
                            choicePath + ".skillCheck.skill", "badSkill",
                            ("skill", reply.skillCheck.skill));
                    WarnDifficulty(reply.skillCheck.difficultyClass,
                        choicePath + ".skillCheck.difficultyClass", report);
                    if (reply.skillCheck.rawRoll)
                        report.AddError(RoomValidationCode.FieldNotAllowed,
                            choicePath + ".skillCheck.rawRoll", "dialogueRawRollNotAllowed");
                }
                // Shop and item-give replies are refused. Setting any of the three outcome fields
                // gives one error under the outcome path.
                if (reply.opensShop) report.AddError(RoomValidationCode.FieldNotAllowed, choicePath + ".opensShop", "shopNotAllowed");
                if (reply.opensItemGive) report.AddError(RoomValidationCode.FieldNotAllowed, choicePath + ".opensItemGive", "itemGiveNotAllowed");
                if (reply.outcome != null || reply.successOutcome != null || reply.failOutcome != null)
                    report.AddError(RoomValidationCode.FieldNotAllowed, choicePath + ".outcome", "outcomeNotAllowed");
            }
        }

        private static void ValidateDialogueReachability(
            DialogueData data, string path, HashSet<string> nodeIds,
            RoomValidationReport report)
        {
            // Without a starting node nothing is walked, so no unreachable warnings are raised.
            var initial = data.GetInitialNode();
            if (initial == null || string.IsNullOrEmpty(initial.id)) return;

            var reachable = new HashSet<string>(StringComparer.Ordinal) { initial.id };
            var queue = new Queue<DialogueNode>();
            queue.Enqueue(initial);

            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (node?.choices == null) continue;

                foreach (var reply in node.choices)
                {
                    // All three targets of a reply count as edges: next, success and fail.
                    var candidates = new[] { reply?.nextNodeId, reply?.successNodeId, reply?.failNodeId };
                    foreach (var next in candidates)
                    {
                        // An id is marked before its node is looked up, so each id is visited
                        // once. If FindNode yields null for an id, that entry is skipped at the
                        // top of the loop.
                        if (string.IsNullOrEmpty(next) || !reachable.Add(next)) continue;
                        var nextNode = data.FindNode(next);
                        queue.Enqueue(nextNode);
                    }
                }
            }

            // Each node id that was not reached gets its own warning. For example, with nodes
            // start, a and b, where start leads only to a, there is one warning for b.
            foreach (var id in nodeIds)
            {
                if (!reachable.Contains(id))
                    report.AddWarning(RoomValidationCode.DialogueNodeUnreachable,
                        path + ".nodes", "unreachableNode",
                        ("id", id));
            }
        }

        private static void ValidateSerializedSize(
            UserRoomDocument document, RoomValidationReport report)
        {
            try
            {
                // An exception here is an authored value that cannot be serialized.
                var json = RoomJson.SerializeDocument(document);
                // 262144 is 256 × 1024. Larger output is an error that reports its length as
                // count.
                if (json.Length > 262144L)
                    report.AddError(RoomValidationCode.RoomTooLarge, "room", "tooLarge",
                        ("count", json.Length), ("max", 262144L));
            }
            catch (Exception ex)
            {
                // A serialization failure reuses the RoomTooLarge code, with its own message key
                // and the exception message as detail.
                report.AddError(RoomValidationCode.RoomTooLarge, "room", "notSerializable",
                    ("detail", ex.Message));
            }
        }

        private static bool CheckIdFormat(
            RoomValidationReport report, string path, string kind, string id)
        {
            // Returns true only for a well-formed id; callers use this to decide whether to run
            // their duplicate check.
            if (string.IsNullOrEmpty(id))
            {
                report.AddError(RoomValidationCode.BadIdFormat, path, "missingId",
                    ("kind", kind));
                return false;
            }

            if (!IdPattern.IsMatch(id))
            {
                // The max parameter matches the 64-character limit in IdPattern.
                report.AddError(RoomValidationCode.BadIdFormat, path, "badId",
                    ("kind", kind), ("id", id), ("max", 64));
                return false;
            }

            return true;
        }

        private static void AddDuplicateId(
            RoomValidationReport report, string path, string kind, string id) =>
            report.AddError(RoomValidationCode.DuplicateId, path, "duplicateId",
                ("kind", kind), ("id", id));

        /// <summary>
        /// Only the capital letters N, E, S and W are accepted, so "n" or "North" is rejected.
        /// </summary>
        private static bool IsFacing(string facing) =>
            facing == "N" || facing == "E" || facing == "S" || facing == "W";

        private static bool IsKnownSkill(string skill)
        {
            // Numeric Enum.TryParse would also accept a raw skill index. A
            // role-action/check payload should be semantic data instead.
            if (string.IsNullOrWhiteSpace(skill) || char.IsDigit(skill[0])) return false;
            // After the digit guard, a name matches the Skill enum ignoring case.
            return Enum.TryParse(skill, ignoreCase: true, out Skill _);
        }

        private static void WarnDifficulty(int difficultyClass, string path,
            RoomValidationReport report)
        {
            // An out-of-range difficulty is only a warning, so a DC of 0 or 35 never makes a
            // report invalid.
            if (difficultyClass < 1 ||
                difficultyClass > 30)
                report.AddWarning(RoomValidationCode.SuspiciousDifficultyClass, path,
                    "suspiciousDifficultyClass",
                    ("dc", difficultyClass), ("min", 1), ("max", 30));
        }
    }
}
