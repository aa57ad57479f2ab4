using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec.VoteCombat.Data;

namespace Syretec
{
	/// <summary>
	/// The player holding the Game Master seat: owns the Up Next queue, decides when a queued entry
	/// becomes the next turn, and publishes the queue, waiting and winner documents.
	/// </summary>
	/// <remarks>
	/// Commands count only from the current Game Master. An unknown kind is dropped and logged,
	/// not thrown.
	/// </remarks>
	public sealed class PlayerGmController
	{
		/// <summary>
		/// How long a playable entry waits for a busy stage to settle before it is consumed anyway.
		/// </summary>
		public const float StageWaitSeconds = 5f;

		public const string SeatFlagPath = "shared/playerGm";
		public const string QueuePath = "gm/queue";
		public const string WinnerPath = "gm/winner";
		public const string WaitingPath = "gm/waiting";

		readonly Func<string> gameMasterId;
		readonly Func<bool> seatOffered;
		readonly Action<Dictionary<string, object>> publish;
		readonly IPlayerGmStage stage;
		readonly Action<Entry> prewarmFight;
		readonly Func<float> now;

		readonly List<Entry> queue = new List<Entry>();
		int lastEntryId;
		bool runStarted;
		bool publishedSeatFlag;

		public PlayerGmController(
			Func<string> gameMasterId,
			Func<bool> seatOffered,
			Action<Dictionary<string, object>> publish,
			IPlayerGmStage stage,
			Action<Entry> prewarmFight,
			Func<float> now)
		{
			this.gameMasterId = gameMasterId ?? throw new ArgumentNullException(nameof(gameMasterId));
			this.seatOffered = seatOffered ?? throw new ArgumentNullException(nameof(seatOffered));
			this.publish = publish ?? throw new ArgumentNullException(nameof(publish));
			this.stage = stage ?? throw new ArgumentNullException(nameof(stage));
			this.prewarmFight = prewarmFight ?? throw new ArgumentNullException(nameof(prewarmFight));
			this.now = now ?? throw new ArgumentNullException(nameof(now));
		}

		/// <summary>True once BeginRun settled that this run has a Game Master. Resolved exactly once.</summary>
		public bool IsActive { get; private set; }

		/// <summary>
		/// Whether the seat is open. Before the run starts this is the flag last published.
		/// </summary>
		public bool SeatOpen => runStarted ? IsActive : publishedSeatFlag;

		/// <summary>True while AwaitOwedLine waits for an entry, until one is consumed or StandDown runs.</summary>
		public bool StagingOpen { get; private set; }

		/// <summary>True while no entry has played and the GM is off crafting the next one.</summary>
		public bool Waiting { get; private set; }

		/// <summary>
		/// Expansion packs offer no Game Master seat.
		/// </summary>
		public static bool PackOffersSeat(string gamePackId) =>
			!GameManager.IsExpansionGamePack(gamePackId);

		public void SyncSeatFlag()
		{
			bool active = runStarted ? IsActive : seatOffered();
			// Before the run starts, a player who was offered the seat and no longer is has their
			// lobby submissions withdrawn; once the run starts nothing is withdrawn.
			string yielding = runStarted || active || !publishedSeatFlag ? null : gameMasterId();
			// Nothing to publish when the flag is unchanged and no release is owed, which keeps
			// repeated calls from flooding the room document.
			if (active == publishedSeatFlag && yielding == null) return;

			// False is published as null so the path is removed rather than left set to false.
			Dictionary<string, object> patch = new Dictionary<string, object> { [SeatFlagPath] = active ? true : (object)null };
			if (yielding != null) AppendSeatRelease(patch, yielding);
			publishedSeatFlag = active;
			publish(patch);
		}

		/// <summary>
		/// Withdraws the lobby submissions the player could have made while the seat was offered.
		/// </summary>
		internal static void AppendSeatRelease(Dictionary<string, object> patch, string playerId)
		{
			patch[$"submissions/lobby/{playerId}/startGame"] = false;
			patch[$"submissions/statCustomization/{playerId}"] = null;
			patch[$"statCustomization/{playerId}/accepted"] = false;
			patch[$"submissions/characterSelection/{playerId}"] = null;
		}

		public void BeginRun()
		{
			if (runStarted) return;
			// Settled once: runStarted blocks a second call, so a seat offered or a Game Master
			// who appears later does not activate this run.
			IsActive = seatOffered() && gameMasterId() != null;
			runStarted = true;
			SyncSeatFlag();
			// The stage subscribes to backdrop cast changes only for a run that has a Game Master.
			if (IsActive) stage.Begin();
		}

		public void Handle(string playerId, string kind, Dictionary<string, object> data)
		{
			// A null or empty sender never matches, even when gameMasterId returns null.
			if (!IsActive || string.IsNullOrEmpty(playerId) || playerId != gameMasterId())
			{
				UnityEngine.Debug.Log($"[PlayerGmController] Dropping {kind} from {playerId}: not the Game Master of a GM run");
				return;
			}

			switch (kind)
			{
				case "gmSetPrompt": Upsert(data.GetString("id"), Clean(data.GetString("text"), 500), null); break;
				case "gmSetCombat": Upsert(data.GetString("id"), null, ReadEnemies(data)); break;
				// Unqueueing what already played is dropped quietly: the game may consume an entry
				// between the GM's last look and this command's arrival, and that race is expected.
				case "gmUnqueue":
					string toDrop = data.GetString("id");
					if (queue.RemoveAll(entry => entry.Id == toDrop) > 0) PublishQueue();
					break;
				case "gmReorder": Reorder(ReadIds(data, "ids")); break;
				case "gmSetScene":
				case "gmSetCharacter":
				case "gmRemoveCharacter":
					stage.Handle(kind, data);
					break;
				default: UnityEngine.Debug.LogWarning($"[PlayerGmController] Unknown kind '{kind}' from {playerId}"); break;
			}
		}

		public void ShowWinner(string text, string name, int roll)
		{
			if (!IsActive) return;
			publish(new Dictionary<string, object>
			{
				[WinnerPath] = new Dictionary<string, object> { ["text"] = text ?? "", ["name"] = name ?? "", ["roll"] = roll },
			});
		}

		/// <summary>
		/// Holds while a fight continues, publishes that the table is waiting once there is nothing
		/// to play, and consumes the entry that becomes the next line.
		/// Returns with startCombat or playPrompt already invoked.
		/// </summary>
		public IEnumerator AwaitOwedLine(Func<bool> lineOwed, Func<bool> encounterActive,
			bool finalTurn, Action<string> playPrompt, Action<Entry> startCombat, Action showWaiting)
		{
			if (!IsActive || !lineOwed()) yield break;

			// One frame passes before staging opens, so the line is checked again on the next loop
			// before anything is consumed.
			yield return null;
			StagingOpen = true;

			bool waitingShown = false;
			float? stageDeadline = null;
			// If the line stops being owed without an entry played, the loop ends and StandDown
			// closes staging and clears the waiting flag.
			while (lineOwed())
			{
				// While a fight is still running nothing is consumed and the waiting flag is not
				// raised.
				if (encounterActive())
				{
					yield return null;
					continue;
				}

				Entry entry = NextPlayable(finalTurn);
				if (entry == null)
				{
					stageDeadline = null;
					// Waiting is raised and showWaiting invoked once per call, however many empty
					// passes follow.
					if (!waitingShown)
					{
						waitingShown = true;
						SetWaiting(true);
						showWaiting();
					}
					yield return null;
					continue;
				}

				if (stage.Busy)
				{
					// The deadline is fixed on the first busy pass and kept across passes, so a
					// stage that stays busy holds the entry for at most StageWaitSeconds in total;
					// it resets whenever the queue runs empty.
					float deadline = stageDeadline ?? now() + StageWaitSeconds;
					stageDeadline = deadline;
					if (now() < deadline)
					{
						yield return null;
						continue;
					}
				}

				// Consume runs before the callback so the queue and waiting state are already
				// published when the prompt or fight starts.
				Consume(entry);
				if (entry.Enemies == null) playPrompt(entry.Text);
				else startCombat(entry);
				yield break;
			}

			StandDown();
		}

		// On the final turn only a prompt entry is playable.
		Entry NextPlayable(bool finalTurn)
		{
			foreach (Entry entry in queue)
				if (!finalTurn || entry.Text != null) return entry;
			return null;
		}

		/// <summary>Closes staging and clears the waiting flag without consuming a queued entry.</summary>
		public void StandDown()
		{
			StagingOpen = false;
			SetWaiting(false);
		}

		internal static string Clean(string raw, int maxLength)
		{
			string sanitized = SpeechText.Sanitize(raw);
			return sanitized == null ? null : sanitized.ClipAt(maxLength);
		}

		void Upsert(string id, string text, IReadOnlyList<string> enemies)
		{
			// A foe-less combat entry is as much an empty line as a blank one: the combat handoff
			// would dead-end on it with nothing to fight, so it drops like prompt text does.
			if (string.IsNullOrEmpty(text) && (enemies == null || enemies.Count == 0))
			{
				UnityEngine.Debug.Log("[PlayerGmController] Dropping an empty Up Next entry");
				return;
			}

			if (string.IsNullOrEmpty(id))
			{
				// New entries are capped at eight; edits of existing ids are still accepted when
				// full.
				if (queue.Count >= 8)
				{
					UnityEngine.Debug.Log("[PlayerGmController] Dropping an entry: Up Next is full");
					return;
				}
				// Ids are local counters, e.g. e1, e2, e3, never reused while this controller
				// lives, so an unqueued id cannot match a later entry.
				queue.Add(new Entry($"e{++lastEntryId}", text, enemies));
				if (enemies != null) prewarmFight(queue[queue.Count - 1]);
			}
			else
			{
				// An edit must keep the entry's kind: a prompt id sent with enemies, or a fight id
				// sent with text, finds no match and is dropped.
				int index = queue.FindIndex(entry => entry.Id == id && (entry.Enemies != null) == (enemies != null));
				if (index < 0)
				{
					UnityEngine.Debug.Log($"[PlayerGmController] Dropping an edit of '{id}': no such unplayed entry");
					return;
				}
				// The entry is replaced, not mutated, keeping its queue position.
				queue[index] = new Entry(id, text, enemies);
				if (enemies != null) prewarmFight(queue[index]);
			}

			PublishQueue();
		}

		// Entries the GM's list does not name keep their order at the end.
		void Reorder(List<string> ids)
		{
			// OrderBy is stable, so entries outside the list share the key ids.Count and stay in
			// their current relative order. With queue e1,e2,e3 and ids [e3], the result is
			// e3,e1,e2.
			List<Entry> reordered = queue.OrderBy(entry =>
			{
				int position = ids.IndexOf(entry.Id);
				return position < 0 ? ids.Count : position;
			}).ToList();

			// An order that does not change publishes nothing.
			if (reordered.SequenceEqual(queue)) return;
			queue.Clear();
			queue.AddRange(reordered);
			PublishQueue();
		}

		static List<string> ReadIds(Dictionary<string, object> data, string key)
		{
			List<string> ids = new List<string>();
			// Anything that is not a list yields an empty result, and blank or null items are
			// skipped.
			if (data != null && data.TryGetValue(key, out object raw) && raw is System.Collections.Generic.IEnumerable<object> list)
				foreach (object item in list)
				{
					string id = item?.ToString().Trim();
					if (!string.IsNullOrEmpty(id)) ids.Add(id);
				}
			return ids;
		}

		static IReadOnlyList<string> ReadEnemies(Dictionary<string, object> data)
		{
			List<string> enemies = ReadIds(data, "enemies");
			int cap = Syretec.VoteCombat.Core.VoteCombatEncounterPlanner.MaxExactRoster(VoteCardCatalog.BalanceTable);
			// Rosters longer than the planner's exact-roster limit are cut to the first cap names.
			if (enemies.Count > cap) enemies.RemoveRange(cap, enemies.Count - cap);
			return enemies;
		}

		void Consume(Entry entry)
		{
			queue.Remove(entry);
			StagingOpen = false;
			Waiting = false;
			Dictionary<string, object> patch = new Dictionary<string, object>
			{
				[QueuePath] = QueueWire(),
				[WaitingPath] = null,
			};
			// A combat entry leaves the winner in place; a prompt clears it.
			if (entry.Text != null) patch[WinnerPath] = null;
			publish(patch);
		}

		void SetWaiting(bool waiting)
		{
			if (Waiting == waiting) return;
			Waiting = waiting;
			publish(new Dictionary<string, object> { [WaitingPath] = waiting ? true : (object)null });
		}

		void PublishQueue() =>
			publish(new Dictionary<string, object> { [QueuePath] = QueueWire() });

		object QueueWire()
		{
			// An empty queue publishes null so the path is removed.
			if (queue.Count == 0) return null;
			List<object> entries = new List<object>(queue.Count);
			foreach (Entry entry in queue)
			{
				Dictionary<string, object> wire = new Dictionary<string, object> { ["id"] = entry.Id };
				if (entry.Enemies != null) wire["enemies"] = new List<object>(entry.Enemies);
				else wire["text"] = entry.Text;
				entries.Add(wire);
			}
			return entries;
		}

		/// <summary>A queued entry: either the typed words, or a fight's enemy roster.</summary>
		public sealed class Entry
		{
			public Entry(string id, string text, IReadOnlyList<string> enemies)
			{
				Id = id;
				Text = text;
				Enemies = enemies;
			}

			public string Id { get; }
			public string Text { get; }
			public IReadOnlyList<string> Enemies { get; }

			/// <summary>A StartCombat result the game's existing check-combat handoff accepts unchanged.</summary>
			public CheckCombatResult ToCheck() =>
				new CheckCombatResult { StartCombat = true, ExactRoster = true, EnemyCombatants = Enemies.Select(id => new EnemyCombatant { Id = id }).ToArray() };
		}
	}

	/// <summary>
	/// The stage the GM's scene and character commands land on. Commands are queued and applied
	/// only when the game is in a state that can take them.
	/// </summary>
	public sealed class PlayerGmStage : IPlayerGmStage
	{
		/// <summary>The paths the stage publishes the cast and the scene under.</summary>
		public const string CastPath = "gm/cast";
		public const string ScenePath = "gm/scene";

		/// <summary>
		/// Prefix of the ids of characters the GM staged itself, keeping them distinct from the
		/// quest's own ids.
		/// </summary>
		public const string IdPrefix = "gm:";

		readonly GameManager game;
		readonly Action<Dictionary<string, object>> publish;

		// A scene command waits here until the game can stage it.
		string pendingSceneId;

		int lastCharacterId;

		readonly List<CastOp> ops = new List<CastOp>();

		// The cast order last published, so surviving characters keep their positions.
		readonly List<string> castOrder = new List<string>();

		bool castDirty;
		bool pumping;
		string lastPublished;

		public PlayerGmStage(GameManager game, Action<Dictionary<string, object>> publish)
		{
			this.game = game;
			this.publish = publish;
		}

		EnvironmentManager2D Backdrop => game.uiManager.backgroundManager;

		/// <summary>
		/// Busy counts a scene not yet placed, cast operations not yet applied, and a backdrop
		/// transition in progress.
		/// </summary>
		public bool Busy => pendingSceneId != null || ops.Count > 0 || Backdrop.IsTransitioning;

		public void Begin()
		{
			Backdrop.CastChanged += MarkCastDirty;
			MarkCastDirty();
		}

		public void Handle(string kind, Dictionary<string, object> data)
		{
			switch (kind)
			{
				case "gmSetScene":
					if (!TryResolveEnvironment(data.GetString("environmentId"), out string environmentId))
					{
						UnityEngine.Debug.Log($"[PlayerGmStage] Dropping gmSetScene: '{data.GetString("environmentId")}' is not a catalog scene");
						return;
					}
					// Only the latest scene request is kept; an earlier one not yet placed is
					// overwritten.
					pendingSceneId = environmentId;
					break;
				case "gmSetCharacter":
				{
					string stagedId = data.GetString("id");
					if (stagedId == null)
					{
						if (!TryResolveRig(data.GetString("characterId"), out CharacterId rig))
						{
							UnityEngine.Debug.Log($"[PlayerGmStage] Dropping gmSetCharacter: '{data.GetString("characterId")}' is not a placeable character");
							return;
						}
						QuestCharacter staged = new QuestCharacter(
							IdPrefix + (++lastCharacterId),
							rig,
							NormalizeName(data.GetString("name")),
							null,
							SceneCharacterType.Canvas,
							null)
						{
							ShowsNameplate = true,
						};
						// The preload starts now; ApplyCastOps waits for it before adding the
						// character.
						ops.Add(new CastOp { Character = staged, Preload = CharacterPrefabAddressableService.Instance.PreloadCharactersAsync(new[] { rig }) });
					}
					else if (stagedId.StartsWith(IdPrefix, System.StringComparison.Ordinal))
					{
						// A rename of a character the GM staged itself.
						ops.Add(new CastOp { Id = stagedId, Name = NormalizeName(data.GetString("name")) });
					}
					else
					{
						// Quest characters keep their authored names; only GM-staged ones are renamed.
						UnityEngine.Debug.Log($"[PlayerGmStage] Dropping a rename of '{stagedId}': quest characters keep their authored names");
						return;
					}
					break;
				}
				case "gmRemoveCharacter":
					ops.Add(new CastOp { Id = data.GetString("id") });
					break;
				// Unknown kinds return before marking the cast dirty, so they trigger no publish.
				default: return;
			}
			MarkCastDirty();
		}

		internal static bool CanStage(GameState state, bool stagingOpen, bool questLive)
		{
			// Staging needs a live quest; in the listed states it also runs while the controller's
			// staging is closed.
			return questLive && (stagingOpen || state == GameState.SubmittingAnswers
				|| state == GameState.Voting || state == GameState.FinishedVoting
				|| state == GameState.RevealingTopAnswer);
		}

		internal static bool IsQuestLive(bool heroNameSet, bool questCommitted, bool scriptedLineToCome)
		{
			// A scripted line still to come holds staging until the scripted sequence is done.
			return heroNameSet && questCommitted && !scriptedLineToCome;
		}

		internal static bool TryResolveEnvironment(string requested, out string environmentId)
		{
			environmentId = EnvironmentCatalog.TryGet(requested, out EnvironmentCatalogEntry entry) ? entry.Id : null;
			return environmentId != null;
		}

		internal static bool TryResolveRig(string requested, out CharacterId rig)
		{
			rig = CharacterId.None;
			// The enum parse is attempted only for ids the room rules allow as combatants.
			return RoomValidationContext.DefaultCombatantAllowed(requested)
				&& Enum.TryParse(requested, out rig);
		}

		internal static string NormalizeName(string raw) => PlayerGmController.Clean(raw, 40) ?? "";

		internal static List<QuestCharacter> StableOrder(List<string> previous, IReadOnlyList<QuestCharacter> visible)
		{
			// Survivors keep last frame's positions; newcomers follow in their own order.
			List<QuestCharacter> ordered = visible.Where(c => previous.Contains(c.Id))
				.OrderBy(c => previous.IndexOf(c.Id)).ToList();
			ordered.AddRange(visible.Where(c => !previous.Contains(c.Id)));
			return ordered;
		}

		internal static object CastWire(IReadOnlyList<QuestCharacter> cast, ICollection<string> heldIds, IReadOnlyList<QuestCharacter> heldAdds)
		{
			// An empty cast with no pending adds publishes null so the path is removed.
			if (cast.Count + heldAdds.Count == 0) return null;
			List<object> members = new List<object>(cast.Count + heldAdds.Count);
			foreach (QuestCharacter character in cast) members.Add(CastMember(character, heldIds.Contains(character.Id)));
			foreach (QuestCharacter pending in heldAdds) members.Add(CastMember(pending, true));
			return members;
		}

		static Dictionary<string, object> CastMember(QuestCharacter character, bool pending)
		{
			Dictionary<string, object> wire = new Dictionary<string, object>
			{
				["id"] = character.Id,
				["characterId"] = character.CharacterId.ToString(),
				["name"] = character.DisplayName ?? "",
			};
			if (character.Id.StartsWith(IdPrefix, System.StringComparison.Ordinal)) wire["own"] = true;
			if (pending) wire["pending"] = true;
			return wire;
		}

		void MarkCastDirty()
		{
			castDirty = true;
			EnsurePumping();
		}

		void EnsurePumping()
		{
			// At most one Pump runs at a time; it clears the flag on exit so a later change starts
			// a new one.
			if (pumping) return;
			pumping = true;
			game.StartCoroutine(Pump());
		}

		IEnumerator Pump()
		{
			while (pendingSceneId != null || ops.Count > 0 || castDirty)
			{
				yield return null;
				// Nothing is applied or published mid-transition; the loop waits for the backdrop
				// to settle.
				if (Backdrop.IsTransitioning) continue;

				bool questLive = IsQuestLive(
					game.heroNameSet,
					game.currentQuest != null,
					game.aiInteractor?.currentMessage?.HasNextMessage == true);
				if (CanStage(game.currentState, game.PlayerGm.StagingOpen, questLive))
				{
					// One scene move per pass; everything after it waits for the next one.
					if (pendingSceneId != null)
					{
						string toPlace = pendingSceneId;
						pendingSceneId = null;
						// Requesting the scene already shown consumes the request without a
						// transition.
						if (toPlace != Backdrop.GetCurrentEnvironmentId()) Transition(toPlace);
						// Skipping the rest of the pass lets the transition begin before cast
						// operations are applied to it.
						continue;
					}
					ApplyCastOps();
				}

				if (castDirty) PublishCast();
			}
			pumping = false;
		}

		// Deactivates every character slot outside the cast and seats the cached drawings into the
		// scene's drawing slots.
		internal static void HideAllButTheCast(UnityEngine.GameObject scene, List<string> cast, System.Func<string, UnityEngine.Sprite> drawingFor)
		{
			if (scene == null) return;
			foreach (CharacterRepresentationSlot slot in scene.GetComponentsInChildren<CharacterRepresentationSlot>(true))
				if (!cast.Contains(slot.gameObject.name)) slot.gameObject.SetActive(false);
			if (!scene.TryGetComponent<QuestEnvironmentDrawingSlots>(out QuestEnvironmentDrawingSlots drawingSlots))
				return;
			drawingSlots.ClearAllSlots();
			foreach (string slotId in drawingSlots.GetSlotIds().ToList())
			{
				UnityEngine.Sprite drawing = drawingFor?.Invoke(slotId);
				if (drawing != null) drawingSlots.TrySetDrawing(slotId, drawing);
			}
		}

		void Transition(string environmentId)
		{
			EnvironmentManager2D backdrop = Backdrop;
			// Ids are captured before the move so the same characters are placed again in the new
			// scene.
			List<string> carried = backdrop.GetVisibleCharacterIds();
			backdrop.TransitionToEnvironment(
				new EnvironmentTransitionSpec { EnvironmentId = environmentId },
				() =>
				{
					backdrop.ApplyVisibleCharacters(carried, null, null);
					HideAllButTheCast(backdrop.GetCurrentCustomBackgroundInstance(),
						backdrop.GetVisibleCharacterIds(), CachedDrawing);
				});
		}

		UnityEngine.Sprite CachedDrawing(string slotId)
		{
			return game.QuestDrawingCache != null && game.QuestDrawingCache.TryGetNamedDrawing(slotId, out UnityEngine.Sprite drawing) ? drawing : null;
		}

		void ApplyCastOps()
		{
			EnvironmentManager2D backdrop = Backdrop;
			while (ops.Count > 0)
			{
				CastOp op = ops[0];
				// A staged character waits until its preload has finished.
				if (op.Preload != null && !op.Preload.IsCompleted) return;

				ops.RemoveAt(0);
				castDirty = true;

				if (op.Character == null && op.Name == null) backdrop.HideCharacter(op.Id);
				else if (op.Character == null) backdrop.RenameCharacter(op.Id, op.Name);
				else if (backdrop.GetVisibleCharacterIds().Count < 4)
					backdrop.AddSceneCharacter(op.Character);
				else
					UnityEngine.Debug.Log(
						$"[PlayerGmStage] Dropping {op.Character.CharacterId}: the scene already shows {4} characters");
			}
		}

		void PublishCast()
		{
			// Cleared first, so a change arriving during publish marks the cast dirty again.
			castDirty = false;

			EnvironmentManager2D backdrop = Backdrop;
			List<QuestCharacter> visible = StableOrder(castOrder, backdrop.GetVisibleCharacters());
			castOrder.Clear();
			castOrder.AddRange(visible.Select(c => c.Id));

			// Operations the game has not applied yet are marked pending on the wire.
			HashSet<string> heldIds = new HashSet<string>(ops.Where(op => op.Character == null && op.Id != null).Select(op => op.Id));
			List<QuestCharacter> heldAdds = ops.Where(op => op.Character != null).Select(op => op.Character).ToList();

			string environmentId = backdrop.GetCurrentEnvironmentId();
			// The signature covers the scene, each visible character's id, rig, name and pending
			// flag, and the pending adds, so identical states are not republished.
			string signature = $"{environmentId}|{string.Join("|", visible.Select(c => $"{c.Id}:{c.CharacterId}:{c.DisplayName}:{heldIds.Contains(c.Id)}"))}|+{string.Join("|", heldAdds.Select(c => c.Id))}";
			if (signature == lastPublished) return;
			lastPublished = signature;

			// One patch so the cast and the scene never arrive apart.
			publish(new Dictionary<string, object>
			{
				[CastPath] = CastWire(visible, heldIds, heldAdds),
				[ScenePath] = environmentId,
			});
		}

		/// <summary>
		/// One staged change: a character to add, a rename by id, or a removal by id.
		/// </summary>
		sealed class CastOp
		{
			/// <summary>
			/// Character set means an add; otherwise Name set means a rename of Id, and neither
			/// means a removal of Id.
			/// </summary>
			public QuestCharacter Character;
			public string Id;
			public string Name;
			public System.Threading.Tasks.Task Preload;
		}
	}
}
