/*
 * Turns a generated room into a library and runs its rules while players are inside. ConfigureRoom
 * adds bookcases along the back wall, an altar, a lever and hallway spawn points. OnRoomEnter then
 * clears stale book placers and subscribes to item and combat events, and OnRoomExit unsubscribes
 * and resets the session's combat bookkeeping. Per-book records (placer, owner, destroyed, reward
 * claimed) go through LibraryBookState into the game's skill-check memory, so the chat, lever,
 * take and defeat handlers all share them. Chat resolves the word ritual first and then the
 * silence rule, which summons ghosts and then the librarian until the librarian's defeat is marked
 * in party memory.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One instance carries the session fields below and a single subscribedContext, so it follows
    /// one active context at a time; a second Subscribe drops the first.
    /// </summary>
    public class LibraryRoomBehavior : IRoomBehavior, IChatObservingRoomBehavior
    {
        public const string AltarId = "library_altar";
        public const string LeverId = "library_lever";
        public const string LibrarianId = "library_librarian";
        internal const string ShelfIdPrefix = "library_shelf_";
        internal const string MinionIdPrefix = "library_ghost_";
        public const string LeverActionId = "pull_lever";
        /// <summary>
        /// Cap on ghosts counted in aliveMinionIds; once it is reached, the next chat summons the
        /// librarian instead.
        /// </summary>
        public const int MaxChatMinionsAlive = 5;
        /// <summary>
        /// Party-memory key; once marked, chat summons nothing more and the entry line switches to
        /// the quiet variant.
        /// </summary>
        public const string LibrarianDefeatedKey = "library:librarianDefeated";
        internal const string AltarPrefab = "Shared/Altar";
        internal const string LeverPrefab = "Shared/Lever";
        /// <summary>
        /// Upper bound only; SelectShelfAnchors places fewer bookcases when the back wall is narrow
        /// or crowded.
        /// </summary>
        private const int ShelfCount = 4;
        /// <summary>
        /// Columns each bookcase covers along the back wall; also the run length that Fits checks.
        /// </summary>
        internal const int ShelfWidth = 3;

        /// <summary>
        /// Every bookcase receives this whole list as visualVariants rather than a single prefab.
        /// </summary>
        internal static readonly string[] ShelfPrefabVariants =
            { "Shared/Bookcase/0", "Shared/Bookcase/1", "Shared/Bookcase/2", "Shared/Bookcase/3" };

        /// <summary>Held as loose items, cycled across the bookshelves.</summary>
        internal static readonly string[] ShelfBooks =
            { "BookDarkSorcery", "BookTimeOfGreenery", "BookAncientRunes",
              "BookGoldenLions", "BookLabyrinthHistory", "BookShelvingManual" };

        /// <summary>
        /// Books resolved by a spoken word once placed on the altar; both also appear in
        /// ShelfBooks, so they start out on the shelves.
        /// </summary>
        internal static readonly string[] RitualBooks = { "BookTimeOfGreenery", "BookAncientRunes" };

        /// <summary>The closed pool of ritual words.</summary>
        internal static readonly string[] WordBank =
            { "moonlight", "thistle", "ember", "riverstone", "owlfeather", "honeycomb", "fernshade", "lionheart" };
        /// <summary>
        /// The Dark Sorcery placer gains DarkSorceryGoldReward and the lever puller takes
        /// DarkSorceryDamage; RitualGoldReward goes to the chatter who completes a word ritual.
        /// </summary>
        public const int DarkSorceryGoldReward = 10;
        public const int DarkSorceryDamage = 5;
        public const int RitualGoldReward = 10;

        /// <summary>
        /// Backs IsMarked and Mark; the librarian-defeated flag goes through it rather than the
        /// session fields, so OnRoomExit's resets do not touch it.
        /// </summary>
        private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();

        // Session-local combat bookkeeping, deliberately not persisted.
        private readonly HashSet<string> aliveMinionIds = new HashSet<string>();
        /// <summary>
        /// Set only after a librarian spawn has started, and cleared on its defeat or on room exit;
        /// it blocks a second librarian while the first is up.
        /// </summary>
        private bool librarianAlive;
        /// <summary>
        /// Not reset on exit, so ghost ids keep increasing across visits.
        /// </summary>
        private int minionCounter;

        /// <summary>
        /// Read-only views; the set and the flag change only through the summon, defeat and exit
        /// paths.
        /// </summary>
        internal IReadOnlyCollection<string> AliveMinionIds => aliveMinionIds;
        internal bool LibrarianAlive => librarianAlive;

        /// <summary>
        /// When set, this replaces the whole spawn path, and its return value alone decides whether
        /// the summon is counted.
        /// </summary>
        internal System.Func<RoomObject, string, GridExplorationContext, bool> SpawnHostileOverride;
        /// <summary>
        /// Captured by Subscribe because the event delegates carry no context; the handlers and
        /// InterceptTake read it. It is null outside a room visit.
        /// </summary>
        private GridExplorationContext subscribedContext;

        public void ConfigureRoom(RoomData roomData)
        {
            // A null roomData or a missing grid aborts before any object is added.
            if (roomData?.grid == null)
            {
                Debug.LogWarning("[LibraryRoomBehavior] RoomData has no grid; cannot build the library");
                return;
            }

            // Makes sure the list exists, so the footprint scan and the Adds below never see null.
            roomData.objects ??= new List<RoomObject>();
            // The altar's presence marks the library as built, so repeat calls add no duplicate
            // bookcases, altar or lever.
            if (roomData.GetObject(AltarId) != null)
            {
                return; // the authored/inherited layout already includes the library
            }

            // The back wall is at the far end of the room.
            int width = roomData.grid.width;
            int height = roomData.grid.height;
            int centerX = width / 2;
            int centerY = height / 2;
            // Bookcases sit one row in from the top edge; for height 10 that is row 8, the cell in
            // front of any exit on row 9, which BuildNavigationReservedCells reserves.
            int backWallY = height - 2;

            // Reserved cells are collected before the altar and lever are added, so only earlier
            // objects, spawn points and exit approaches can block a bookcase.
            var anchors = SelectShelfAnchors(width, backWallY, BuildNavigationReservedCells(roomData));
            if (anchors.Count == 0)
            {
                // Only logged; execution continues and the altar, lever and spawns are still
                // built.
                Debug.LogError("[LibraryRoomBehavior] No back-wall run fits a bookcase; the run's books cannot spawn");
            }

            // Distribute the book pool across however many bookcases actually fit.
            var booksPerShelf = new List<ItemEntry>[anchors.Count];
            for (int i = 0; i < anchors.Count; i++) booksPerShelf[i] = new List<ItemEntry>();
            // Round-robin over the bookcases. With 4 anchors, shelf 0 gets books 0 and 4, shelf 1
            // gets books 1 and 5, and shelves 2 and 3 get one each; with 2 anchors each gets
            // three. The anchors.Count > 0 guard keeps the modulo from dividing by zero.
            for (int i = 0; i < ShelfBooks.Length && anchors.Count > 0; i++)
                booksPerShelf[i % anchors.Count].Add(new ItemEntry { itemKey = ShelfBooks[i] });

            for (int shelf = 0; shelf < anchors.Count; shelf++)
            {
                // Shelf ids follow the index into anchors, which is slot order.
                roomData.objects.Add(new RoomObject
                {
                    id = ShelfIdPrefix + shelf,
                    type = "furniture",
                    visualVariants = new List<string>(ShelfPrefabVariants),
                    pos = new[] { anchors[shelf], backWallY },
                    // One 3-cell bookshelf per anchor, resting on the back wall.
                    size = new[] { ShelfWidth, 1 },
                    facing = "S",
                    container = true,
                    containerKind = "bookshelf",
                    hasInventory = true,
                    items = booksPerShelf[shelf],
                    actions = new List<RoomObjectAction> { new RoomObjectAction { id = "search", repeatable = true } },
                });
            }

            var library = roomData.objects;
            // The altar sits one cell left of center and starts empty; players fill it, and its
            // Items are what the ritual and the lever read.
            library.Add(new RoomObject
            {
                id = AltarId,
                type = "furniture",
                prefab = AltarPrefab,
                pos = new[] { centerX - 1, centerY },
                facing = "S",
                container = true,
                containerKind = "altar",
                hasInventory = true,
                items = new List<ItemEntry>(),
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = "search", repeatable = true } },
            });
            // The lever sits one cell right of center; its repeatable pull_lever action is what
            // OnInteractionResolved watches for.
            library.Add(new RoomObject
            {
                id = LeverId,
                type = "furniture",
                prefab = LeverPrefab,
                pos = new[] { centerX + 1, centerY },
                facing = "S",
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = LeverActionId, repeatable = true } },
            });

            // Eight spawn points, four columns by two rows below the altar row. For a 10x10 grid
            // that is x 3..6 and y 2..3, all facing north toward the altar.
            var hallwaySpawns = new List<SpawnPoint>();
            for (int x = centerX - 2; x < centerX + 2; x++)
            {
                for (int y = centerY - 3; y <= centerY - 2; y++)
                {
                    hallwaySpawns.Add(new SpawnPoint { x = x, y = y, facing = "N", group = "Center" });
                }
            }
            Labyrinth.HallwayCenterSpawns.Replace(roomData, hallwaySpawns);

            Debug.Log("[LibraryRoomBehavior] Built the labyrinth library into the generated room");
        }

        /// <summary>
        /// Every cell an item label needs to stay walkable and clear: explicit spawn points,
        /// object footprints (multi-cell aware), and the tile in front of an exit door so the
        /// player can still walk through it.
        /// </summary>
        private static HashSet<(int, int)> BuildNavigationReservedCells(RoomData roomData)
        {
            var reserved = new HashSet<(int, int)>();

            if (roomData.spawnPoints != null)
            {
                foreach (var spawnPoint in roomData.spawnPoints)
                {
                    if (spawnPoint != null)
                    {
                        // Spawn points keep their cell clear; null entries are skipped.
                        reserved.Add((spawnPoint.x, spawnPoint.y));
                    }
                }
            }

            foreach (var roomObject in roomData.objects)
            {
                // Objects without a full x,y position cannot be expanded and are ignored.
                if (roomObject?.pos == null || roomObject.pos.Length < 2)
                {
                    continue;
                }

                // Multi-cell objects add every cell of their footprint, not just their anchor.
                foreach (var cell in GridLogic.ExpandMultiCellPositions(roomObject.pos, roomObject.size))
                {
                    int cellX = cell.Item1;
                    int cellY = cell.Item2;
                    reserved.Add((cellX, cellY));
                    // An exit on the top row also reserves the cell just below it, which is the
                    // bookcase row, so no bookcase blocks the doorway.
                    if (roomObject.type == "exit" && cellY == roomData.grid.height - 1)
                    {
                        reserved.Add((cellX, cellY - 1));
                    }
                }
            }

            return reserved;
        }

        /// <summary>
        /// Start cells (<see cref="ShelfWidth"/> wide) for up to <see cref="ShelfCount"/>
        /// bookcases along the back wall, between the corners. Greedy: each bookcase takes the
        /// free slot nearest its even "ideal" spot, so a reserved cell slides the bookcase over
        /// and two bookcases can never overlap. On a crowded wall fewer than four (or none) fit.
        /// </summary>
        internal static List<int> SelectShelfAnchors(
            int width, int shelfY, HashSet<(int, int)> reserved)
        {
            const int Len = ShelfWidth;
            var anchors = new List<int>();
            var usedColumns = new HashSet<int>();

            // Every column of the run must be free of earlier bookcases and of reserved cells on
            // the shelf row.
            bool Fits(int anchor)
            {
                for (int x = anchor; x < anchor + Len; x++)
                {
                    if (usedColumns.Contains(x) || reserved.Contains((x, shelfY)))
                    {
                        return false;
                    }
                }

                return true;
            }

            // Corner walls stay as framing; the run's bookcases tile what is left between them.
            int minStart = 1;
            // Leaves column 0 and the last column as framing; for width 20, starts range over
            // 1..16, so the last bookcase ends at column 18.
            int maxStart = width - 1 - Len;

            // One bookcase per slot: slot i starts where an even tiling of the whole run would.
            for (int slot = 0; slot < ShelfCount; slot++)
            {
                // For width 20 the ideal starts are 1, 6, 11 and 16 (1 + round(15 × slot/3)),
                // giving runs 1–3, 6–8, 11–13 and 16–18.
                int ideal = minStart + Mathf.RoundToInt((maxStart - minStart) * (slot / (float)(ShelfCount - 1)));
                int chosen = -1;
                // The search widens one step at a time across the full start range. Below width 5,
                // maxStart falls under minStart, the loop never runs and no bookcase is placed.
                for (int offset = 0; offset <= maxStart - minStart && chosen < 0; offset++)
                {
                    // Alternate left/right of the ideal spot, increasing the distance.
                    int left = ideal - offset;
                    int right = ideal + offset;
                    // Left wins ties at each distance. Example: with (7, shelfY) reserved and
                    // ideal 6, starts 6, 5 and 7 all cover column 7, so offset 2 picks 4.
                    if (left >= minStart && Fits(left))
                    {
                        chosen = left;
                    }
                    else if (right <= maxStart && Fits(right))
                    {
                        chosen = right;
                    }
                }

                if (chosen < 0)
                {
                    // Only this slot is skipped; later slots still try their own ideal spots.
                    continue; // no room left for this bookcase on this wall
                }

                anchors.Add(chosen);
                // Recording the columns makes later Fits calls reject any overlap with this
                // bookcase.
                for (int x = chosen; x < chosen + Len; x++)
                {
                    usedColumns.Add(x);
                }
            }

            return anchors;
        }

        public IEnumerator OnRoomEnter(GridExplorationContext context)
        {
            // Runs before Subscribe, so placers left over from an earlier visit are cleared
            // without reaching any handler.
            ReconcileStalePlacers(context);
            Subscribe(context);

            // The entry line depends on whether the party has already defeated the librarian.
            string line = IsMarked(context, LibrarianDefeatedKey)
                ? "lions-labyrinth.library.quietNow"
                : "lions-labyrinth.library.noTalking";
            // The dialogue focuses on the altar's world position.
            yield return ScriptedDialogueSequence.Play(
                new List<string> { line }, context, focusWorldPosition: context.ObjectWorldPosition(AltarId));
        }

        public void OnRoomExit(GridExplorationContext context)
        {
            // Unsubscribe comes first, so no handler can touch the state being cleared;
            // minionCounter is kept.
            Unsubscribe();
            aliveMinionIds.Clear();
            librarianAlive = false;
            Debug.Log("[LibraryRoomBehavior] Room exit");
        }

        public void OnPlayerChat(string playerId, string text, GridExplorationContext context)
        {
            // Every chat from a known player counts, whatever its text; a null context or an empty
            // id is ignored.
            if (context == null || string.IsNullOrEmpty(playerId))
            {
                return;
            }

            // The safe interaction first — a word that also trips the rule still counts toward the ritual.
            TryResolveWordRitual(playerId, text, context);
            // Runs for every message, including one that has just completed a ritual.
            HandleSilenceViolation(playerId, context);
        }

        private void TryResolveWordRitual(string playerId, string text, GridExplorationContext context)
        {
            var memory = context.Game?.SkillCheckMemory;
            var logic = context.GridManager?.Logic;
            if (memory == null || logic == null)
            {
                return;
            }

            // Without an altar or its item list, no ritual can resolve.
            if (!logic.TryGetObject(AltarId, out var altar) || altar.Items == null)
            {
                return;
            }

            // Each ritual book is checked on its own, so one message can finish both if both
            // expected words accept it.
            foreach (string bookId in RitualBooks)
            {
                // The book must be on the altar and not yet rewarded; the claim flag keeps a book
                // from paying out twice.
                if (!altar.Items.ContainsKey(bookId) || LibraryBookState.IsRewardClaimed(memory, bookId))
                {
                    continue;
                }

                // Only the player recorded as the book's placer can speak its word.
                if (LibraryBookState.GetPlacer(memory, bookId) != playerId)
                {
                    continue;
                }

                // The same game code and book always give the same word, so every peer can compute
                // it without storing it.
                string expected = SelectWordId(context.Game.GameCode, bookId);
                if (!LocalizedAnswerMatcher.Matches(text, AcceptedWordAliases(expected)))
                {
                    continue; // matched against the alias list, never a single hardcoded literal
                }

                // Claim, destroy and placer-clear happen before the altar update is sent, so the
                // book cannot be taken back or rewarded again.
                LibraryBookState.MarkRewardClaimed(memory, bookId);
                LibraryBookState.MarkDestroyed(memory, bookId);
                LibraryBookState.ClearPlacer(memory, bookId);
                altar.Items.Remove(bookId);
                // Sends the altar's serialized state so other clients see the book gone.
                context.GridCommunicator?.UpdateObject(
                    AltarId, RoomObjectState.ToFirebaseDict(altar), System.Threading.CancellationToken.None);

                // Rewards: one RoaringSeal for the party (recorded in the ledger), a HealthPotion
                // for the speaker and RitualGoldReward gold.
                context.Game.PartyInventory?.Add("RoaringSeal", 1);
                RoaringSealLedger.RecordGranted(context);
                context.Game.PlayerInventory?.Add(playerId, "HealthPotion", 1);
                context.SessionControllers?.WorldEffects?.GiveGold(new[] { playerId }, RitualGoldReward);
                Announce(context, Localization.T("lions-labyrinth.library.ritualComplete",
                    ("player", context.Game.GetPlayerName(playerId)),
                    ("book", Localization.TItemName(bookId))));
                Debug.Log($"[LibraryRoomBehavior] {playerId} completed the '{bookId}' ritual with word '{expected}'");
            }
        }

        private void HandleSilenceViolation(string playerId, GridExplorationContext context)
        {
            if (context.Game?.SkillCheckMemory == null)
            {
                return;
            }

            // Once the librarian has fallen, chat carries no penalty for the rest of the run.
            if (IsMarked(context, LibrarianDefeatedKey))
            {
                return; // silence already earned
            }

            // While fewer than five ghosts are alive, each chat adds one. At five, the next chat
            // summons the librarian, and later chats do nothing until a ghost or the librarian is
            // defeated.
            if (aliveMinionIds.Count < MaxChatMinionsAlive)
            {
                SummonMinion(playerId, context);
                return;
            }

            if (!librarianAlive)
            {
                SummonLibrarian(playerId, context);
            }
        }

        private void SummonMinion(string playerId, GridExplorationContext context)
        {
            // The id is drawn before spawning, so a failed spawn still uses up that counter value.
            string minionId = NextMinionId(context);
            var minion = new RoomObject
            {
                id = minionId,
                type = "npc",
                characterId = CharacterId.Ghost.ToString(),
                hostile = true,
                facing = "S",
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = "attack" } },
            };

            // The ghost counts as alive once spawning has started, because SpawnHostile reports
            // success before the object exists.
            if (TrySpawnHostileNear(minion, playerId, context))
            {
                aliveMinionIds.Add(minionId);
                Announce(context, Localization.T("lions-labyrinth.library.shhh"));
                Debug.Log($"[LibraryRoomBehavior] Chat from {playerId} summoned {minionId} ({aliveMinionIds.Count}/{MaxChatMinionsAlive} alive)");
            }
        }

        private void SummonLibrarian(string playerId, GridExplorationContext context)
        {
            // The librarian is a hostile Witch with fixed base stats (26 health, 4 strength, 4
            // wisdom, 3 speed) and the fixed LibrarianId that HandleEnemyDefeated matches; ghosts
            // get no baseStats here.
            var librarian = new RoomObject
            {
                id = LibrarianId,
                type = "npc",
                characterId = CharacterId.Witch.ToString(),
                hostile = true,
                facing = "S",
                baseStats = new Dictionary<CharacterStat, int>
                {
                    [CharacterStat.Health] = 26,
                    [CharacterStat.Strength] = 4,
                    [CharacterStat.Wisdom] = 4,
                    [CharacterStat.Speed] = 3,
                },
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = "attack" } },
            };

            // The flag is set only when a spawn has started, so a failed placement lets the next
            // chat try again.
            if (TrySpawnHostileNear(librarian, playerId, context))
            {
                librarianAlive = true;
                Announce(context, Localization.T("lions-labyrinth.library.librarianArrives"));
                Debug.Log($"[LibraryRoomBehavior] Chat from {playerId} summoned the Labyrinth Librarian");
            }
        }

        private string NextMinionId(GridExplorationContext context)
        {
            var logic = context.GridManager?.Logic;
            string candidate;
            do
            {
                // Post-increment: starting at 0 it tries library_ghost_0, and if that id still
                // exists in the grid, library_ghost_1, and so on. Without grid logic the first
                // candidate is taken.
                candidate = MinionIdPrefix + minionCounter++;
            } while (logic != null && logic.TryGetObject(candidate, out _));
            return candidate;
        }

        private bool TrySpawnHostileNear(RoomObject npc, string playerId, GridExplorationContext context)
        {
            // The override takes the whole decision; the real spawner is not called.
            if (SpawnHostileOverride != null)
            {
                return SpawnHostileOverride(npc, playerId, context);
            }

            return SpawnHostile(npc, playerId, context);
        }

        private bool SpawnHostile(RoomObject npc, string playerId, GridExplorationContext context)
        {
            var logic = context.GridManager?.Logic;
            var spawner = context.GridManager?.RoomObjects;
            // Both grid logic and the spawner are needed; if either is missing, failure is
            // reported and nothing is counted.
            if (logic == null || spawner == null)
            {
                return false;
            }

            (int x, int y)? cell = FindOpenCellNear(logic, playerId);
            if (cell == null)
            {
                Debug.LogWarning($"[LibraryRoomBehavior] No open cell near {playerId} to summon {npc.id}");
                return false;
            }

            // The position is fixed now, but the spawn runs in a coroutine, so true means the
            // spawn has started, not finished.
            npc.pos = new[] { cell.Value.x, cell.Value.y };
            context.Game.StartCoroutine(SpawnAndProvoke(npc, playerId, context, spawner));
            return true;
        }

        private IEnumerator SpawnAndProvoke(
            RoomObject npc, string playerId, GridExplorationContext context, GridRoomObjectSpawner spawner)
        {
            var spawnTask = spawner.SpawnAuthoredObjectAsync(npc);
            // Polls the task once per frame instead of awaiting it, keeping the work on Unity's
            // coroutine loop.
            while (!spawnTask.IsCompleted)
            {
                yield return null;
            }

            // A null spawn result skips starting combat.
            if (spawnTask.Result == null)
            {
                yield break;
            }

            // Combat starts between the chatter and the new npc, by its id.
            context.CombatCoordinator?.HandleStartCombatOutcome(playerId, npc.id, "gridCombat.combatStarted");
        }

        /// <summary>Nearest walkable, unoccupied cell to the chatter, searching outward ring by ring.</summary>
        internal static (int, int)? FindOpenCellNear(GridLogic logic, string playerId)
        {
            // No known position for the chatter means there is nowhere to spawn.
            var pos = logic.GetPlayerPosition(playerId);
            if (pos == null)
            {
                return null;
            }

            // Rings of Chebyshev radius 1 to 3 hold 8, 16 and 24 cells, 48 at most; the player's
            // own cell is never a candidate.
            for (int radius = 1; radius <= 3; radius++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        // Keeps only the ring's border. Cells are tried from the lowest y and then
                        // the lowest x, so for a player at (5,5) the order starts (4,4), (5,4),
                        // (6,4).
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != radius)
                        {
                            continue;
                        }

                        int x = pos.Value.Item1 + dx;
                        int y = pos.Value.Item2 + dy;
                        // A cell must be in bounds, walkable and free of both objects and players.
                        if (logic.IsInBounds(x, y)
                            && logic.IsWalkable(x, y)
                            && !logic.IsOccupiedByObject(x, y)
                            && !logic.IsOccupiedByPlayer(x, y))
                        {
                            return (x, y);
                        }
                    }
                }
            }

            return null;
        }

        public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context)
        {
            // Failed or missing results are ignored.
            if (result == null || !result.Success)
            {
                return;
            }

            // Only a consumed action on the lever counts as a pull; other objects and outcomes
            // pass through.
            if (result.Outcome != InteractionOutcome.ActionConsumed || result.ObjectId != LeverId)
            {
                return;
            }

            ResolveLeverPull(playerId, context);
        }

        private void ResolveLeverPull(string pullerId, GridExplorationContext context)
        {
            var memory = context.Game?.SkillCheckMemory;
            var logic = context.GridManager?.Logic;
            if (memory == null || logic == null)
            {
                return;
            }

            // Without an altar, the lever only announces that nothing happens.
            if (!logic.TryGetObject(AltarId, out var altar) || altar.Items == null)
            {
                Announce(context, Localization.T("lions-labyrinth.library.leverNothing"));
                return;
            }

            // Both books are checked on one pull, so one pull can fire both; leverNothing is shown
            // only if neither fired.
            bool fired = false;

            if (altar.Items.ContainsKey("BookDarkSorcery"))
            {
                string placer = LibraryBookState.GetPlacer(memory, "BookDarkSorcery");
                // Fires only when someone else placed the book. Pulling over your own placement,
                // or over a book with no recorded placer, does nothing.
                if (!string.IsNullOrEmpty(placer) && placer != pullerId)
                {
                    // The placer gains gold; the puller suffers misfortune for meddling.
                    context.SessionControllers?.WorldEffects?.GiveGold(new[] { placer }, DarkSorceryGoldReward);
                    context.Game.Stats?.ApplyDamage(pullerId, DarkSorceryDamage);
                    ConsumeAltarBook("BookDarkSorcery", altar, memory, context);
                    Announce(context, Localization.T("lions-labyrinth.library.darkSorceryTriggered",
                        ("placer", context.Game.GetPlayerName(placer)),
                        ("puller", context.Game.GetPlayerName(pullerId))));
                    fired = true;
                }
            }

            // Golden Lions pays one RoaringSeal to the party, not to the placer, under the same
            // other-player rule.
            if (altar.Items.ContainsKey("BookGoldenLions"))
            {
                string placer = LibraryBookState.GetPlacer(memory, "BookGoldenLions");
                if (!string.IsNullOrEmpty(placer) && placer != pullerId)
                {
                    context.Game.PartyInventory?.Add("RoaringSeal", 1);
                    RoaringSealLedger.RecordGranted(context);
                    ConsumeAltarBook("BookGoldenLions", altar, memory, context);
                    Announce(context, Localization.T("lions-labyrinth.library.goldenLionsTriggered",
                        ("placer", context.Game.GetPlayerName(placer))));
                    fired = true;
                }
            }

            if (!fired)
            {
                Announce(context, Localization.T("lions-labyrinth.library.leverNothing"));
            }
        }

        private void ConsumeAltarBook(
            string bookId, RoomObjectState altar, GridSkillCheckMemory memory, GridExplorationContext context)
        {
            // The same teardown as the ritual, minus the claim flag: mark destroyed, forget the
            // placer, remove the book and send the altar state.
            LibraryBookState.MarkDestroyed(memory, bookId);
            LibraryBookState.ClearPlacer(memory, bookId);
            altar.Items.Remove(bookId);
            context.GridCommunicator?.UpdateObject(
                AltarId, RoomObjectState.ToFirebaseDict(altar), System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Triggers and skill checks have no effect in this room.
        /// </summary>
        public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }

        public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context)
        {
        }

        internal static string SelectWordId(string gameCode, string bookId)
        {
            // The ':' separator keeps the game code and the book id from running together.
            int hash = StableStringHash.Hash(gameCode + ":" + bookId);
            // Masking clears the sign bit, so the remainder is never negative; a masked hash of 21
            // gives 21 % 8 = 5, which is honeycomb.
            return WordBank[(hash & 0x7fffffff) % WordBank.Length];
        }

        internal static IEnumerable<string> AcceptedWordAliases(string wordId)
        {
            // The raw word id comes first, so it matches even when no localization exists.
            var aliases = new List<string> { wordId };

            string label = "lions-labyrinth.library.words." + wordId + ".word";
            string localizedLabel = Localization.T(label);
            // Localization.T returning the key itself counts as missing, and so does an empty
            // result.
            if (!string.IsNullOrEmpty(localizedLabel) && localizedLabel != label)
            {
                aliases.Add(localizedLabel);
            }

            string aliasKey = "lions-labyrinth.library.words." + wordId + ".aliases";
            string localizedAliases = Localization.T(aliasKey);
            if (!string.IsNullOrEmpty(localizedAliases) && localizedAliases != aliasKey)
            {
                // Aliases arrive as one pipe-separated string, so 'a|b' adds two entries.
                aliases.AddRange(localizedAliases.Split(new[] { '|' }));
            }

            return aliases;
        }

        // --- subscriptions -------------------------------------------------

        private void Subscribe(GridExplorationContext context)
        {
            // Drops any earlier subscription first, so re-entering never doubles the handlers.
            Unsubscribe();
            subscribedContext = context;

            if (context.PileCoordinator != null)
            {
                context.PileCoordinator.OnItemPlacedIntoObject += HandleItemPlaced;
                context.PileCoordinator.OnItemTakenFromObject += HandleItemTaken;
                // This is an assignment, not +=, so it replaces any interceptor already on the
                // coordinator.
                context.PileCoordinator.TakeInterceptor = InterceptTake;
            }

            if (context.CombatCoordinator != null)
            {
                context.CombatCoordinator.OnEnemyDefeated += HandleEnemyDefeated;
            }
        }

        private void Unsubscribe()
        {
            var context = subscribedContext;
            subscribedContext = null;
            if (context == null)
            {
                return;
            }

            if (context.PileCoordinator != null)
            {
                context.PileCoordinator.OnItemPlacedIntoObject -= HandleItemPlaced;
                context.PileCoordinator.OnItemTakenFromObject -= HandleItemTaken;
                // Clears the interceptor only if it is still this instance's method, so one
                // installed by other code after Subscribe stays in place.
                if (context.PileCoordinator.TakeInterceptor == InterceptTake)
                {
                    context.PileCoordinator.TakeInterceptor = null;
                }
            }

            if (context.CombatCoordinator != null)
            {
                context.CombatCoordinator.OnEnemyDefeated -= HandleEnemyDefeated;
            }
        }

        internal bool InterceptTake(string playerId, string itemId)
        {
            // Only Dark Sorcery and Golden Lions are guarded; every other take goes through.
            if (itemId != "BookDarkSorcery" && itemId != "BookGoldenLions")
            {
                return false;
            }

            var memory = subscribedContext?.Game?.SkillCheckMemory;
            if (memory == null)
            {
                return false;
            }

            // A destroyed book can never be taken again.
            if (LibraryBookState.IsDestroyed(memory, itemId))
            {
                return true;
            }

            // The first player to take the book becomes its owner, and the owner may take it again
            // freely.
            string owner = LibraryBookState.GetOwner(memory, itemId);
            if (owner == null)
            {
                LibraryBookState.MarkOwner(memory, itemId, playerId);
                return false;
            }

            if (owner == playerId)
            {
                return false;
            }

            // A pickup by anyone but the owner crumbles the book; it stays consumed and awards nothing.
            LibraryBookState.MarkDestroyed(memory, itemId);
            Announce(subscribedContext, Localization.T("lions-labyrinth.library.bookCrumblesPickup",
                ("book", Localization.TItemName(itemId))));
            Debug.Log($"[LibraryRoomBehavior] {itemId} crumbled — {playerId} is not its owner ({owner})");
            return true;
        }

        private void HandleJealousy(string takerId, string takenItemId, GridExplorationContext context)
        {
            const string GoldenLions = "BookGoldenLions";
            // Taking Golden Lions itself never sets off its jealousy.
            if (takenItemId == GoldenLions)
            {
                return;
            }

            var memory = context?.Game?.SkillCheckMemory;
            if (memory == null)
            {
                return;
            }

            if (LibraryBookState.IsDestroyed(memory, GoldenLions))
            {
                return;
            }

            // Only pickups by the Golden Lions owner matter.
            if (LibraryBookState.GetOwner(memory, GoldenLions) != takerId)
            {
                return;
            }

            // Books already destroyed do not count.
            if (LibraryBookState.IsDestroyed(memory, takenItemId))
            {
                return;
            }

            // Only a Book item destroys the trap; a non-book pickup leaves it unchanged.
            if (!ItemCatalog.Get(takenItemId)?.book ?? true)
            {
                // The test reads (!book) ?? true. An unknown item gives null, then true, and
                // returns here; a book gives false and goes on; a non-book gives true and returns.
                return;
            }

            // Marking it destroyed also makes InterceptTake refuse any later take of Golden Lions.
            LibraryBookState.MarkDestroyed(memory, GoldenLions);
            LibraryBookState.ClearPlacer(memory, GoldenLions);

            // Remove Golden Lions from the taker's own inventory, and from every player's as a safety net.
            context.Game.PlayerInventory?.Remove(takerId, GoldenLions, int.MaxValue);
            if (context.Game.Players != null)
            {
                foreach (var player in context.Game.Players.Keys)
                {
                    context.Game.PlayerInventory?.Remove(player, GoldenLions, int.MaxValue);
                }
            }

            // Then strips it from every container, such as the altar, in case it was placed rather
            // than carried.
            RemoveFromContainers(GoldenLions, context);

            Announce(context, Localization.T("lions-labyrinth.library.goldenLionsJealousy",
                ("book", Localization.TItemName(GoldenLions))));
            Debug.Log($"[LibraryRoomBehavior] {GoldenLions} destroyed itself — its owner {takerId} picked up {takenItemId}");
        }

        /// <summary>Safety net: strips an item from every container state in the room.</summary>
        private void RemoveFromContainers(string itemId, GridExplorationContext context)
        {
            var logic = context.GridManager?.Logic;
            if (logic?.AllObjects == null)
            {
                return;
            }

            foreach (var state in logic.AllObjects.Values)
            {
                // Only containers that actually held the item are sent again.
                if (state?.Items != null && state.Items.Remove(itemId))
                {
                    context.GridCommunicator?.UpdateObject(
                        state.Id, RoomObjectState.ToFirebaseDict(state), System.Threading.CancellationToken.None);
                }
            }
        }

        private void HandleItemPlaced(string playerId, string objectId, string itemId, int qty)
        {
            // Only placements into the altar record a placer; a later placement of the same item
            // overwrites it.
            if (objectId != AltarId)
            {
                return;
            }

            var memory = subscribedContext?.Game?.SkillCheckMemory;
            if (memory == null)
            {
                return;
            }

            // Keyed per itemId so each altar slot authors its own placer.
            LibraryBookState.SetPlacer(memory, itemId, playerId);
        }

        private void HandleItemTaken(string playerId, string objectId, string itemId, int qty)
        {
            var context = subscribedContext;
            var memory = context?.Game?.SkillCheckMemory;
            if (memory == null)
            {
                return;
            }

            // Taking a book off the altar forgets its placer, so the lever and the ritual no
            // longer credit that player.
            if (objectId == AltarId)
            {
                LibraryBookState.ClearPlacer(memory, itemId);
            }

            // Jealousy runs for takes from any container, not only from the altar.
            HandleJealousy(playerId, itemId, context);
        }

        internal void HandleEnemyDefeated(string enemyId, string sourceObjectId, int xpValue)
        {
            // Defeats without a source object id cannot be matched.
            if (string.IsNullOrEmpty(sourceObjectId))
            {
                return;
            }

            if (sourceObjectId == LibrarianId)
            {
                // The flag drops even without a subscribed context; the party mark and the
                // announcement need one.
                librarianAlive = false;
                var context = subscribedContext;
                if (context != null)
                {
                    Mark(context, LibrarianDefeatedKey);
                    Announce(context, Localization.T("lions-labyrinth.library.librarianDefeated"));
                }

                Debug.Log("[LibraryRoomBehavior] The Labyrinth Librarian is defeated — the silence rule is lifted for this run");
            }
            else
            {
                // HashSet.Remove is a no-op for ids this coordinator never tracked.
                aliveMinionIds.Remove(sourceObjectId);
            }
        }

        private void ReconcileStalePlacers(GridExplorationContext context)
        {
            var memory = context.Game?.SkillCheckMemory;
            var logic = context.GridManager?.Logic;
            if (memory == null || logic == null)
            {
                return;
            }

            // The result is ignored: a missing altar leaves altar null, so every recorded placer
            // is cleared.
            logic.TryGetObject(AltarId, out var altar);
            // Covers all six shelf books, not only the ritual and lever books.
            foreach (string bookId in ShelfBooks)
            {
                if (LibraryBookState.GetPlacer(memory, bookId) == null)
                {
                    continue;
                }

                bool onAltar = altar?.Items != null && altar.Items.ContainsKey(bookId);
                // A placer for a book that is no longer on the altar is stale. Per book, not room-wide.
                if (!onAltar)
                {
                    LibraryBookState.ClearPlacer(memory, bookId);
                }
            }
        }

        // --- announcements -------------------------------------------------

        private void Announce(GridExplorationContext context, string message)
        {
            // With no dialogue manager, announcements are dropped.
            context.DialogueManager?.ShowSystemLine(message);
        }

        private bool IsMarked(GridExplorationContext context, string key)
        {
            return partyMemory.IsMarked(context, key);
        }

        private void Mark(GridExplorationContext context, string key)
        {
            partyMemory.Mark(context, key);
        }
    }
}
