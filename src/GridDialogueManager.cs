/*
 * Runs NPC conversations on the exploration grid, with at most one session per player, in two
 * modes. Choice-tree dialogues step through authored nodes and take player picks that arrive as
 * room submissions. Free-form dialogues send each typed reply to the remote "npcDialogue" function
 * and act on the next state it returns. Dialogue data comes from runtime registrations or from
 * JSON under the streaming assets folder, and TryAdmit gates every start. Exclusive sessions
 * (focused or free-text) pause movement and frame the NPC until EndDialogue, EndChoiceDialogue or
 * CancelSessionCore releases that hold, while shown nodes are published to the room under a
 * per-player or shared route.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Manages interactive NPC dialogues during grid exploration.
/// Handles loading dialogue data, conversation flow, Functions communication, and response validation.
/// </summary>
public class GridDialogueManager
{
	/// <summary>
	/// Submission type under which players' picks arrive; each player's entry is cleared right
	/// after it is read so the same pick is never processed twice.
	/// </summary>
	private const string DialogueChoiceSubmissionType = "dialogueChoice";
	/// <summary>
	/// Root of published dialogue nodes in room state: unfocused sessions write under
	/// root/playerKey, focused ones under root/all, and ClearAllPublishedDialogues nulls the whole
	/// root.
	/// </summary>
	private const string GridDialoguesRootKey = "grid/dialogues";
	// Route used by focused dialogues, which are shared with the whole room.
	private const string BroadcastDialogueKey = "all";
	/// <summary>
	/// Id of the synthetic leave option offered when a node has no visible choices and the dialogue
	/// does not auto-end; a pick with this id ends the choice dialogue only when the node has no
	/// authored choice of the same id.
	/// </summary>
	public const string LeaveChoiceId = "__leave";

	// Synthetic node a reaction line shows through the standard conversation path, so tongue
	// handling behaves exactly like a dialogue node.
	private const string ReactionNodeId = "__reaction";

	private readonly IGridGameContext game;
	private readonly GameUIManager uiManager;
	private readonly RoomService roomService;
	/// <summary>
	/// Set through SetFunctionsCommunicator; while it is null, a free-form reply ends the dialogue
	/// instead of calling the remote function.
	/// </summary>
	private IFunctionsCommunicator functionsCommunicator;
	/// <summary>
	/// Invoked by ReleaseRoomHold only for a session whose PausedMovement flag is set, so each
	/// pause is matched by one resume.
	/// </summary>
	private Action resumeMovement;
	private GridManager gridManager;
	/// <summary>
	/// Test override; when set it replaces GridSkillCheckManager for every automatic choice roll.
	/// </summary>
	private Func<string, SkillCheckData, SkillCheckResult> skillCheckResolver;
	/// <summary>
	/// When null, choices with a manual skill check fall through to the automatic roll in
	/// OnDialogueChoiceSubmissions.
	/// </summary>
	private ManualSkillCheckStarter manualSkillCheckStarter;
	private IGridDialogueBubblePresenter dialogueBubbles;
	private IGridDialogueMenuPresenter dialogueMenu;
	private IGridDialogueSpeakerAnimator speakerAnimator;
	/// <summary>
	/// Receives choice effects, combat starts and despawns; without it, declared outcomes are
	/// logged and skipped.
	/// </summary>
	private IDialogueChoiceOutcomeApplier outcomeApplier;
	/// <summary>
	/// Shown in bubbles for private dialogues, so nearby players see that someone talks but not
	/// what is said, and while bubbles are seeded.
	/// </summary>
	private const string DialoguePlaceholderText = "...";

	/// <summary>
	/// Keeps EnsureChoiceSubscription from registering the submission listener more than once until
	/// StopChoiceSubscription resets it.
	/// </summary>
	private bool choiceSubscriptionActive;

	// Reading time of a system line: per character, clamped between the two delays.
	private const float SystemLineSecondsPerCharacter = 0.05f;
	private const float SystemLineMinDelay = 2.5f;
	private const float SystemLineMaxDelay = 5f;
	/// <summary>
	/// Bumped by each system line and by each exclusive admission; a pending system-line routine
	/// hides the prompt only while this still equals the value it captured.
	/// </summary>
	private int systemLineGeneration;

	private Action pauseMovement;
	public const GridCameraController.FocusProfile SpeakerFocusProfile = GridCameraController.FocusProfile.Dialogue;
	/// <summary>
	/// Camera hooks set together by SetCameraFramer; frameNpc takes the NPC's room object id,
	/// releaseCamera undoes it.
	/// </summary>
	private Action<string> frameNpc;
	private Action releaseCamera;
	/// <summary>
	/// Occluder hooks set together by SetOcclusionFader; a session fades at most once and releases
	/// once through ReleaseOccluderFade.
	/// </summary>
	private Action<string> fadeOccluders;
	private Action releaseOccluderFade;

	// After this many screened-out replies in a row the dialogue ends.
	private const int MaxConsecutiveBlockedReplies = 2;
	/// <summary>
	/// Localization key formatted with "speaker" and "line" arguments by SpeakerLine for every
	/// prompt pushed to the room.
	/// </summary>
	private const string SpeakerLineKey = "dialogues.common.speakerLine";

	/// <summary>
	/// Raised once per accepted choice, after gold and the roll are settled but before outcomes
	/// apply and the next node shows.
	/// </summary>
	public event Action<DialogueChoiceSelection> ChoiceSelected;
	/// <summary>
	/// Raised by EndDialogue, EndChoiceDialogue and CancelSessionCore; the Combat branch of
	/// ProcessPlayerResponse removes its session without raising it.
	/// </summary>
	public event Action DialogueEnded;

	/// <summary>
	/// Conversation memory keyed by NPC id, shared by every player talking to that NPC id; entries
	/// leave only one at a time through RemoveLastNpcHistoryEntry, so history outlives sessions.
	/// </summary>
	private readonly Dictionary<string, List<DialogueHistoryEntry>> npcHistories = new Dictionary<string, List<DialogueHistoryEntry>>();
	/// <summary>
	/// Dialogues registered in code; StartDialogue checks these before loading a file, and a later
	/// registration under the same id replaces the earlier one.
	/// </summary>
	private readonly Dictionary<string, DialogueData> runtimeDialogues = new Dictionary<string, DialogueData>();
	/// <summary>
	/// Per-dialogue functions mapping the interacting player id to an entry node id, consulted
	/// first by ResolveEntryNode.
	/// </summary>
	private readonly Dictionary<string, Func<string, string>> entryNodeSelectors = new Dictionary<string, Func<string, string>>();
	// One session per player, keyed by playerId.
	private readonly Dictionary<string, DialogueSession> sessions = new Dictionary<string, DialogueSession>();

	public GridDialogueManager(IGridGameContext game, GameUIManager uiManager, RoomService roomService)
	{
		this.game = game;
		this.uiManager = uiManager;
		this.roomService = roomService;
	}

	/// <summary>
	/// Example: an unfocused session for player "p1" writes to "grid/dialogues/p1", a focused one
	/// to "grid/dialogues/all"; a session without data counts as unfocused.
	/// </summary>
	private static string RouteFor(DialogueSession session)
	{
		if (session.Data == null || !session.Data.focused)
		{
			return GridDialoguesRootKey + "/" + SessionKey(session.PlayerId);
		}
		return GridDialoguesRootKey + "/" + BroadcastDialogueKey;
	}

	public void SetManualSkillCheckStarter(ManualSkillCheckStarter starter)
	{
		manualSkillCheckStarter = starter;
	}

	// True while any dialogue session is open.
	public bool IsDialogueActive {
		get { return sessions.Count > 0; }
	}

	/// <summary>
	/// Maps a null player id to the empty string, because Dictionary throws on null keys; every
	/// sessions lookup except the two Is...Dialogue checks goes through this.
	/// </summary>
	private static string SessionKey(string playerId)
	{
		return playerId ?? string.Empty;
	}

	/// <summary>
	/// The reference check matters: a coroutine that resumes after its session ended and a new
	/// session opened for the same player must not act on the newer one.
	/// </summary>
	private bool IsSessionLive(DialogueSession session)
	{
		DialogueSession current;
		return session != null && sessions.TryGetValue(SessionKey(session.PlayerId), out current) && ReferenceEquals(current, session);
	}

	/// <summary>
	/// Returns whichever session the dictionary enumerates first, or null when none is open; no
	/// particular order is implied.
	/// </summary>
	private DialogueSession FirstSessionOrNull()
	{
		foreach (DialogueSession session in sessions.Values)
		{
			return session;
		}
		return null;
	}

	/// <summary>
	/// Matches a session by room object id, or, for sessions without one, by NPC id; a null
	/// npcRoomObjectId with npcId "guard" matches only object-less sessions whose NpcId is "guard".
	/// </summary>
	public bool IsNpcObjectInDialogue(string npcRoomObjectId, string npcId = null)
	{
		foreach (DialogueSession session in sessions.Values)
		{
			if (!string.IsNullOrEmpty(npcRoomObjectId) && session.NpcRoomObjectId == npcRoomObjectId)
			{
				return true;
			}
			if (string.IsNullOrEmpty(session.NpcRoomObjectId) && !string.IsNullOrEmpty(npcId) && session.NpcId == npcId)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Same checks, in the same order, as TryAdmit but without side effects, so callers can test
	/// before starting; the order of the checks decides which rule rejects first.
	/// </summary>
	public bool CanStartDialogueWith(string playerId, string npcRoomObjectId, bool allowsMultiple = false, string npcId = null, bool exclusive = false)
	{
		if (sessions.ContainsKey(SessionKey(playerId)))
		{
			return false;
		}
		if (HasExclusiveSession)
		{
			return false;
		}
		if (exclusive && sessions.Count > 0)
		{
			return false;
		}
		if (!allowsMultiple && IsNpcObjectInDialogue(npcRoomObjectId, npcId))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Sole gate for opening a session; on success the session is already stored and, for exclusive
	/// data, the room hold is taken before the caller presents anything.
	/// </summary>
	private bool TryAdmit(DialogueData data, string interactingPlayerId, string npcRoomObjectId, out DialogueSession session)
	{
		session = null;
		if (data != null && data.focused && data.isPrivate)
		{
			Debug.LogWarning("[GridDialogueManager] Dialogue '" + data.dialogueId + "' authors focused + isPrivate; clearing isPrivate — focused dialogues are public broadcasts");
			// This mutates the passed data, so a runtime-registered dialogue stays corrected for
			// later starts.
			data.isPrivate = false;
		}
		if (sessions.ContainsKey(SessionKey(interactingPlayerId)))
		{
			Debug.Log("[GridDialogueManager] Dropped dialogue start — '" + interactingPlayerId + "' is already in a conversation");
			return false;
		}
		if (HasExclusiveSession)
		{
			Debug.Log("[GridDialogueManager] Dropped dialogue start for '" + interactingPlayerId + "' — an exclusive session owns the room");
			return false;
		}
		if (IsExclusive(data) && sessions.Count > 0)
		{
			Debug.Log("[GridDialogueManager] Dropped exclusive dialogue start for '" + interactingPlayerId + "' — sessions are active");
			return false;
		}
		// Null data skips the per-NPC check, so such a session is only limited by the per-player
		// and exclusivity rules.
		if (data != null && !data.allowsMultiple && IsNpcObjectInDialogue(npcRoomObjectId, data.npcId))
		{
			Debug.Log("[GridDialogueManager] Dropped dialogue start for '" + interactingPlayerId + "' — NPC '" + (npcRoomObjectId ?? data.npcId) + "' is already in a conversation");
			return false;
		}
		session = new DialogueSession
		{
			PlayerId = interactingPlayerId,
			NpcId = data != null ? data.npcId : null,
			NpcRoomObjectId = npcRoomObjectId,
			Data = data,
			IsFreeForm = data != null && !data.HasChoiceTree
		};
		sessions[SessionKey(interactingPlayerId)] = session;
		// The generation bump stops any pending system line from later hiding the prompt that this
		// dialogue now uses.
		if (IsExclusive(data))
		{
			systemLineGeneration++;
			TakeRoomHold(session, npcRoomObjectId);
		}
		return true;
	}

	/// <summary>
	/// PausedMovement is flagged even when no pauser is wired, so ReleaseRoomHold still calls the
	/// resumer; framing needs both an NPC room object id and a framer.
	/// </summary>
	private void TakeRoomHold(DialogueSession session, string npcRoomObjectId)
	{
		pauseMovement?.Invoke();
		session.PausedMovement = true;
		if (string.IsNullOrEmpty(npcRoomObjectId) || frameNpc == null)
		{
			return;
		}
		FrameSpeaker(session);
	}

	/// <summary>
	/// Also used by PresentChoiceNode to take back a close-up lent to a manual roll; occluders fade
	/// only if they are not faded already, so reframing never fades twice.
	/// </summary>
	private void FrameSpeaker(DialogueSession session)
	{
		frameNpc(session.NpcRoomObjectId);
		session.FramedCamera = true;
		if (fadeOccluders != null && !session.FadedOccluders)
		{
			fadeOccluders(session.NpcRoomObjectId);
			session.FadedOccluders = true;
		}
	}

	/// <summary>
	/// Each flag is cleared before its hook runs, so calling this twice for one session releases
	/// movement, occluders and camera only once; null sessions are ignored.
	/// </summary>
	private void ReleaseRoomHold(DialogueSession session)
	{
		if (session == null)
		{
			return;
		}
		session.CloseUpLentToRoll = false;
		if (session.PausedMovement)
		{
			session.PausedMovement = false;
			resumeMovement?.Invoke();
		}
		ReleaseOccluderFade(session);
		if (session.FramedCamera)
		{
			session.FramedCamera = false;
			releaseCamera?.Invoke();
		}
	}

	/// <summary>
	/// Skips the hook when this session never faded, keeping fade and release paired per session.
	/// </summary>
	private void ReleaseOccluderFade(DialogueSession session)
	{
		if (!session.FadedOccluders)
		{
			return;
		}
		session.FadedOccluders = false;
		releaseOccluderFade?.Invoke();
	}

	public void SetFunctionsCommunicator(IFunctionsCommunicator communicator)
	{
		functionsCommunicator = communicator;
	}

	public void SetGridManager(GridManager manager)
	{
		gridManager = manager;
	}

	internal void SetSkillCheckResolverForTest(Func<string, SkillCheckData, SkillCheckResult> resolver)
	{
		skillCheckResolver = resolver;
	}

	public void SetMovementResumer(Action resumeMovement)
	{
		this.resumeMovement = resumeMovement;
	}

	public void SetMovementPauser(Action pauseMovement)
	{
		this.pauseMovement = pauseMovement;
	}

	public void SetCameraFramer(Action<string> frameNpc, Action releaseCamera)
	{
		this.frameNpc = frameNpc;
		this.releaseCamera = releaseCamera;
	}

	public void SetOcclusionFader(Action<string> fadeOccluders, Action releaseOccluderFade)
	{
		this.fadeOccluders = fadeOccluders;
		this.releaseOccluderFade = releaseOccluderFade;
	}

	/// <summary>
	/// Scans every open session; one focused or free-text session blocks all new starts and all
	/// system lines.
	/// </summary>
	public bool HasExclusiveSession {
		get
		{
			foreach (DialogueSession session in sessions.Values)
			{
				if (IsExclusive(session.Data))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Focused dialogues take over the room view and free-text ones wait on typed replies, so both
	/// count as exclusive; null data never does.
	/// </summary>
	private static bool IsExclusive(DialogueData data)
	{
		return data != null && (data.focused || data.allowCustomResponse);
	}

	/// <summary>
	/// Data without a dialogueId is rejected with a warning because it could never be looked up.
	/// </summary>
	public void RegisterRuntimeDialogue(DialogueData data)
	{
		if (data == null || string.IsNullOrEmpty(data.dialogueId))
		{
			Debug.LogWarning("[GridDialogueManager] RegisterRuntimeDialogue with no dialogueId; ignored");
			return;
		}
		runtimeDialogues[data.dialogueId] = data;
		Debug.Log("[GridDialogueManager] Registered runtime dialogue '" + data.dialogueId + "'");
	}

	/// <summary>
	/// Null or empty arguments are ignored silently; a second selector for the same dialogue
	/// replaces the first.
	/// </summary>
	public void SetEntryNodeSelector(string dialogueId, Func<string, string> selector)
	{
		if (string.IsNullOrEmpty(dialogueId) || selector == null)
		{
			return;
		}
		entryNodeSelectors[dialogueId] = selector;
	}

	public void ClearEntryNodeSelector(string dialogueId)
	{
		if (string.IsNullOrEmpty(dialogueId))
		{
			return;
		}
		entryNodeSelectors.Remove(dialogueId);
	}

	/// <summary>
	/// Order: a registered selector's node if it names an existing node, then the tongue-gated
	/// entry for whether the player knows the dialogue's tongue, then the initial node; null data
	/// yields null and PresentChoiceNode ends the dialogue.
	/// </summary>
	private DialogueNode ResolveEntryNode(DialogueData data, string interactingPlayerId)
	{
		Func<string, string> selector;
		if (data != null && !string.IsNullOrEmpty(data.dialogueId) && entryNodeSelectors.TryGetValue(data.dialogueId, out selector))
		{
			DialogueNode selected = data.FindNode(selector(interactingPlayerId));
			if (selected != null)
			{
				return selected;
			}
		}
		if (data == null)
		{
			return null;
		}
		return DialogueTongueGate.SelectEntryNode(data, PlayerKnowsTongue(interactingPlayerId, data.tongue)) ?? data.GetInitialNode();
	}

	public void SetDialogueBubblePresenter(IGridDialogueBubblePresenter presenter)
	{
		dialogueBubbles = presenter;
	}

	public void SetDialogueMenuPresenter(IGridDialogueMenuPresenter presenter)
	{
		dialogueMenu = presenter;
	}

	public void SetSpeakerAnimator(IGridDialogueSpeakerAnimator animator)
	{
		speakerAnimator = animator;
	}

	public void SetOutcomeApplier(IDialogueChoiceOutcomeApplier applier)
	{
		outcomeApplier = applier;
	}

	/// <summary>
	/// No tongue means everyone understands; with a tongue set, an unknown player, a missing player
	/// map or a null tongue list counts as not knowing it.
	/// </summary>
	private bool PlayerKnowsTongue(string playerId, string tongueId)
	{
		if (string.IsNullOrEmpty(tongueId))
		{
			return true;
		}
		if (string.IsNullOrEmpty(playerId) || game?.Players == null)
		{
			return false;
		}
		Player player;
		if (game.Players.TryGetValue(playerId, out player) && player?.Tongues != null)
		{
			return player.Tongues.Contains(tongueId);
		}
		return false;
	}

	/// <summary>
	/// Looks up the raw id rather than SessionKey, so a null or empty id returns false even when a
	/// session is keyed by the empty string.
	/// </summary>
	public bool IsPlayerInDialogue(string playerId)
	{
		return !string.IsNullOrEmpty(playerId) && sessions.ContainsKey(playerId);
	}

	/// <summary>
	/// Coroutine entry for starting a dialogue by id; choice trees finish synchronously, while
	/// free-form dialogues show the opening line, wait, then either open a reply round or end.
	/// </summary>
	public IEnumerator StartDialogue(string dialogueId, string interactingPlayerId, string npcRoomObjectId = null)
	{
		DialogueData registered;
		// A null id looks up the empty key among runtime dialogues before falling back to the file
		// loader.
		DialogueData data = runtimeDialogues.TryGetValue(dialogueId ?? string.Empty, out registered) ? registered : LoadDialogueData(dialogueId);
		if (data == null)
		{
			Debug.LogWarning("[GridDialogueManager] Dialogue file not found for '" + dialogueId + "', skipping dialogue");
			yield break;
		}
		DialogueSession session;
		if (!TryAdmit(data, interactingPlayerId, npcRoomObjectId, out session))
		{
			yield break;
		}
		// Choice trees need no waiting here; picks arrive later through the submission listener.
		if (data.HasChoiceTree)
		{
			SeedDialogueBubbles(session);
			PresentChoiceNode(session, ResolveEntryNode(data, interactingPlayerId), false);
			yield break;
		}
		string npcName = data.ResolveNpcName();
		string initialLine = Localization.T(data.initialLineKey);
		Debug.Log("[GridDialogueManager] Starting dialogue with " + npcName + ": " + initialLine);
		AddToTranscript(npcName, initialLine);
		AddToNpcHistory(session.NpcId, "assistant", initialLine);
		DisplayNpcLine(session, npcName, initialLine);
		yield return new WaitForSeconds(2f);
		// The two-second wait lets the session be cancelled or ended meanwhile; without this check
		// the coroutine would reopen a dead conversation.
		if (!IsSessionLive(session))
		{
			yield break;
		}
		if (data.allowCustomResponse)
		{
			// Only the interacting player may submit, and the patch is awaited before the reply
			// round so the room accepts that player's answer.
			List<string> allowed = new List<string> { interactingPlayerId };
			yield return SetAllowedSubmitters(allowed);
			StartReplyRound(session, npcName, initialLine);
		}
		else
		{
			EndDialogue(session.PlayerId);
		}
	}

	/// <summary>
	/// Handles one free-form reply: records it, calls "npcDialogue", then shows the NPC's narration
	/// and follows its nextState, or shows a fallback line when screening blocks the reply.
	/// </summary>
	public IEnumerator ProcessPlayerResponse(string playerId, string playerMessage)
	{
		DialogueSession session;
		if (!sessions.TryGetValue(SessionKey(playerId), out session))
		{
			yield break;
		}
		string npcName = session.Data.ResolveNpcName();
		// Added before the request is built, so conversationHistory already ends with this player
		// line as well as carrying it in playerMessage.
		AddToNpcHistory(session.NpcId, "user", playerMessage);
		AddToTranscript(game.GetPlayerName(playerId), playerMessage);
		if (functionsCommunicator == null)
		{
			Debug.LogWarning("[GridDialogueManager] No IFunctionsCommunicator set, ending dialogue");
			EndDialogue(session.PlayerId);
			yield break;
		}

		List<Dictionary<string, object>> conversationHistory = new List<Dictionary<string, object>>();
		foreach (DialogueHistoryEntry entry in GetNpcHistory(session.NpcId))
		{
			conversationHistory.Add(new Dictionary<string, object> { { "role", entry.role }, { "content", entry.content } });
		}
		Dictionary<string, object> request = new Dictionary<string, object>
		{
			{ "roomCode", game.GameCode },
			{ "npcId", session.Data.npcId },
			{ "npcName", npcName },
			{ "personality", session.Data.personality },
			{ "playerMessage", playerMessage },
			{ "conversationHistory", conversationHistory },
			{ "adventureContext", "" }
		};
		Debug.Log("[GridDialogueManager] Calling npcDialogue for " + session.NpcId);

		Task<DialogueAIResponse> callTask = null;
		ContentBlockedException blocked = null;
		// ContentBlockedException can surface either synchronously here or as the task's fault;
		// both paths end up in blocked so they share the fallback handling.
		try
		{
			callTask = functionsCommunicator.CallFunction<DialogueAIResponse>("npcDialogue", request);
		}
		catch (ContentBlockedException exception)
		{
			blocked = exception;
		}
		catch (Exception exception)
		{
			Debug.LogError($"[GridDialogueManager] Failed to start npcDialogue call: {exception}");
			EndDialogue(session.PlayerId);
			yield break;
		}

		if (blocked == null)
		{
			// The coroutine polls once per frame rather than awaiting, keeping the rest of the
			// flow on Unity's main loop.
			while (!callTask.IsCompleted)
			{
				yield return null;
			}
			if (callTask.IsFaulted && !ContentBlockedException.TryUnwrap(callTask.Exception, out blocked))
			{
				Debug.LogError($"[GridDialogueManager] npcDialogue call failed: {callTask.Exception}");
				EndDialogue(session.PlayerId);
				yield break;
			}
		}

		// With MaxConsecutiveBlockedReplies at 2: a first block shows the fallback and opens a new
		// reply round, a second block in a row ends the dialogue.
		if (blocked != null)
		{
			string fallbackLine = PrepareBlockedNpcReply(session, npcName, blocked);
			DisplayNpcLine(session, npcName, fallbackLine);
			yield return new WaitForSeconds(2f);
			if (!IsSessionLive(session))
			{
				yield break;
			}
			if (RegisterBlockedReply(session))
			{
				EndDialogue(session.PlayerId);
			}
			else
			{
				StartReplyRound(session, npcName, fallbackLine);
			}
			yield break;
		}

		// Any reply that gets through resets the streak, so only blocks in a row count.
		session.ConsecutiveBlockedReplies = 0;
		DialogueAIResponse response = callTask.Result;
		// A deflected reply still shows the NPC's narration but drops the player's line from
		// history so it is not sent again as context.
		if (response.screening != null && response.screening.deflected)
		{
			Debug.LogWarning("[GridDialogueManager] npcDialogue reply was deflected by the content screening; withdrawing the player line");
			RemoveLastNpcHistoryEntry(session.NpcId, "user");
		}
		string narration = StripSpeakerPrefix(npcName, response.narration);
		AddToNpcHistory(session.NpcId, "assistant", narration);
		AddToTranscript(npcName, narration);
		Debug.Log("[GridDialogueManager] NPC response: " + narration + " (nextState: " + response.nextState + ")");

		// Each branch shows the narration and waits two seconds first; SkillCheck leaves the
		// session open without a new reply round, and Combat removes the session directly rather
		// than through EndDialogue, so no state change or DialogueEnded happens here.
		switch (response.nextState)
		{
			case "ContinueDialogue":
				DisplayNpcLine(session, npcName, narration);
				yield return new WaitForSeconds(2f);
				StartReplyRound(session, npcName, narration);
				break;
			case "EndDialogue":
				DisplayNpcLine(session, npcName, narration);
				yield return new WaitForSeconds(2f);
				EndDialogue(session.PlayerId);
				break;
			case "Combat":
				DisplayNpcLine(session, npcName, narration);
				yield return new WaitForSeconds(2f);
				ClearAllowedSubmitters();
				DismissDialogueBubbles(session);
				sessions.Remove(SessionKey(session.PlayerId));
				Debug.Log("[GridDialogueManager] Dialogue ended with combat trigger");
				break;
			case "SkillCheck":
				DisplayNpcLine(session, npcName, narration);
				yield return new WaitForSeconds(2f);
				Debug.Log("[GridDialogueManager] Dialogue triggered a skill check");
				break;
			default:
				Debug.LogWarning("[GridDialogueManager] Unknown nextState '" + response.nextState + "', ending dialogue");
				EndDialogue(session.PlayerId);
				break;
		}
	}

	// The player's free-text reply is collected by the grid's answer round, which returns to the
	// grid; the reply then goes to the NPC. No reply ends the dialogue.
	private void StartReplyRound(DialogueSession session, string npcName, string line)
	{
		// The callback picks this session's player out of all answers; no answer from that player
		// ends the dialogue, otherwise a new ProcessPlayerResponse coroutine runs.
		game.GridAnswerRound.StartCollectRound(game, SpeakerLine(npcName, line), answers =>
		{
			Answer reply = answers.Find(answer => answer.PlayerId == session.PlayerId);
			if (reply == null)
			{
				EndDialogue(session.PlayerId);
				return;
			}
			game.StartCoroutine(ProcessPlayerResponse(session.PlayerId, reply.Content));
		});
	}

	/// <summary>
	/// Swaps the blocked exchange in history: the player's last line is removed and the localized
	/// fallback is recorded as the NPC's reply, so the next call never sees the screened text.
	/// </summary>
	private string PrepareBlockedNpcReply(DialogueSession session, string npcName, ContentBlockedException blocked)
	{
		Debug.LogWarning("[GridDialogueManager] npcDialogue reply blocked by content screening (categories: " + string.Join(", ", blocked.Categories) + ", tier: " + blocked.Tier + "); showing the fallback line");
		RemoveLastNpcHistoryEntry(session.NpcId, "user");
		string fallbackLine = Localization.T("gridExploration.dialogueContentBlockedLine", ("npcName", (object)npcName));
		AddToNpcHistory(session.NpcId, "assistant", fallbackLine);
		AddToTranscript(npcName, fallbackLine);
		return fallbackLine;
	}

	// Returns true once too many replies in a row were blocked.
	private bool RegisterBlockedReply(DialogueSession session)
	{
		session.ConsecutiveBlockedReplies++;
		return session.ConsecutiveBlockedReplies >= MaxConsecutiveBlockedReplies;
	}

	/// <summary>
	/// Removes only the most recent entry with the given role, scanning from the end; a missing
	/// history or no such role changes nothing.
	/// </summary>
	private void RemoveLastNpcHistoryEntry(string npcId, string role)
	{
		List<DialogueHistoryEntry> history;
		if (!npcHistories.TryGetValue(npcId, out history))
		{
			return;
		}
		for (int i = history.Count - 1; i >= 0; i--)
		{
			if (history[i].role == role)
			{
				history.RemoveAt(i);
				return;
			}
		}
	}

	/// <summary>
	/// Without a tongue line the plain text goes to the room and screen with the reveal-loop sound;
	/// with one, the room gets the garbled text plus the original and the screen shows the tongue's
	/// display text without the loop.
	/// </summary>
	private void DisplayNpcLine(DialogueSession session, string npcName, string line)
	{
		line = StripSpeakerPrefix(npcName, line);
		TongueLine tongueLine = TongueLineComposer.Compose(line, session != null ? session.Data?.tongue : null, null);
		string anchorId = session != null ? session.NpcRoomObjectId : null;
		if (tongueLine == null)
		{
			game.UpdateFirebasePrompt(SpeakerLine(npcName, line));
			uiManager.ShowPrompt(line, true, null, ReadingPrompt.PromptHeightPolicy.Compact, npcName, DialogueRevealLoopKey, anchorId);
			return;
		}
		game.UpdateFirebasePromptInTongue(SpeakerLine(npcName, tongueLine.GarbledText), tongueLine.TongueId, SpeakerLine(npcName, line));
		uiManager.ShowPrompt(tongueLine.DisplayText, true, null, ReadingPrompt.PromptHeightPolicy.Compact, npcName, null, anchorId);
		if (!string.IsNullOrEmpty(tongueLine.SfxKey))
		{
			SoundEffectManager.Instance?.PlaySound(tongueLine.SfxKey, 1f, 1f);
		}
	}

	public static string SpeakerLine(string speakerName, string line)
	{
		return Localization.T(SpeakerLineKey, ("speaker", (object)speakerName), ("line", (object)line));
	}

	// Removes a leading "Name:" (ASCII or full-width colon) that repeats the speaker's name.
	internal static string StripSpeakerPrefix(string npcName, string line)
	{
		if (string.IsNullOrEmpty(npcName) || string.IsNullOrEmpty(line))
		{
			return line;
		}
		string trimmed = line.TrimStart();
		if (!trimmed.StartsWith(npcName, StringComparison.OrdinalIgnoreCase))
		{
			return line;
		}
		string rest = trimmed.Substring(npcName.Length).TrimStart();
		if (rest.Length == 0 || (rest[0] != ':' && rest[0] != '\uFF1A'))
		{
			return line;
		}
		string stripped = rest.Substring(1).TrimStart();
		if (stripped.Length <= 0)
		{
			return line;
		}
		return stripped;
	}

	/// <summary>
	/// True only for a choice dialogue, since free-form sessions never set ActiveNode; uses the raw
	/// id like IsPlayerInDialogue.
	/// </summary>
	public bool IsPlayerEngagedInChoiceDialogue(string playerId)
	{
		DialogueSession session;
		return !string.IsNullOrEmpty(playerId) && sessions.TryGetValue(playerId, out session) && session.ActiveNode != null;
	}

	/// <summary>
	/// Central node display for choice dialogues: records the line unless replaying, publishes the
	/// node to the room, shows it by dialogue box or bubble, animates the speaker and, for terminal
	/// nodes of auto-ending dialogues, schedules the end.
	/// </summary>
	private void PresentChoiceNode(DialogueSession session, DialogueNode node, bool replay = false)
	{
		if (node == null || !node.HasLine)
		{
			Debug.LogWarning("[GridDialogueManager] Choice dialogue '" + session.Data?.dialogueId + "' has no usable node, ending");
			EndChoiceDialogue(session);
			return;
		}
		EnsureChoiceSubscription();
		// ActiveNode is set before any delayed work so RunOnNodeAfter and submission checks
		// compare against this node.
		session.ActiveNode = node;
		// A close-up lent to a manual roll is taken back here when the next node appears.
		if (session.CloseUpLentToRoll)
		{
			session.CloseUpLentToRoll = false;
			FrameSpeaker(session);
		}
		string npcName = session.Data.ResolveNpcName();
		string line = StripSpeakerPrefix(npcName, node.ResolveLine());
		// Replay re-shows a node after a shop, an item give or an aborted roll without logging its
		// line a second time.
		if (!replay)
		{
			AddToTranscript(npcName, line);
			AddToNpcHistory(session.NpcId, "assistant", line);
		}
		TongueLine tongueLine = TongueLineComposer.Compose(line, session.Data.tongue, null);
		string displayLine = tongueLine?.DisplayText ?? line;
		List<DialogueChoice> visibleChoices = VisibleChoices(session, node);
		// Example: a node whose two choices are both consumed has no visible choices, so a Leave
		// option is added unless the dialogue auto-ends terminal nodes.
		bool syntheticLeave = visibleChoices.Count == 0 && !session.Data.autoEndTerminalNodes;
		PublishDialogueNode(session, npcName, tongueLine?.GarbledText ?? line, node, visibleChoices, syntheticLeave, tongueLine);
		// Focused public sessions use the shared dialogue box; other public ones show the line in
		// a bubble; private ones show only the placeholder bubble.
		if (session.ShowsOnDialogueBox)
		{
			dialogueMenu?.ShowNode(session.NpcRoomObjectId, npcName, displayLine, BuildMenuOptions(visibleChoices, syntheticLeave), tongueLine == null ? DialogueRevealLoopKey : null);
		}
		else if (!session.Data.isPrivate)
		{
			PresentDialogueLine(session.NpcRoomObjectId, displayLine, false, tongueLine != null);
		}
		else
		{
			PresentDialogueLine(session.NpcRoomObjectId, DialoguePlaceholderText, false, false);
		}
		if (tongueLine != null && !string.IsNullOrEmpty(tongueLine.SfxKey))
		{
			SoundEffectManager.Instance?.PlaySound(tongueLine.SfxKey, 1f, 1f);
		}
		PlaySpeakerTalkAnimation(session, displayLine.Length);
		// Uses the authored choices, not the visible ones; the end fires after the reading beat
		// only if the session is still on this node.
		if (!node.HasChoices && session.Data.autoEndTerminalNodes)
		{
			game.StartCoroutine(RunOnNodeAfter(session, node, ReadingBeatSeconds(line.Length), () => EndChoiceDialogue(session)));
		}
	}

	// Runs onNode after the delay if the session is still on the same node, otherwise onMovedOn.
	private IEnumerator RunOnNodeAfter(DialogueSession session, DialogueNode node, float seconds, Action onNode, Action onMovedOn = null)
	{
		yield return new WaitForSeconds(seconds);
		if (IsSessionLive(session) && ReferenceEquals(session.ActiveNode, node))
		{
			onNode();
		}
		else
		{
			onMovedOn?.Invoke();
		}
	}

	/// <summary>
	/// Example: 20 characters give 20 × 0.05 + 1.5 = 2.5 s; 40 give 3.5 s; 100 give 6.5, clamped to
	/// 5 s; anything up to 20 characters gets the 2.5 s minimum.
	/// </summary>
	public static float ReadingBeatSeconds(int lineLength)
	{
		return Mathf.Clamp(lineLength * SystemLineSecondsPerCharacter + 1.5f, SystemLineMinDelay, SystemLineMaxDelay);
	}

	/// <summary>
	/// The talk animation lasts as long as the reading beat of the shown line; sessions without an
	/// NPC room object id are skipped.
	/// </summary>
	private void PlaySpeakerTalkAnimation(DialogueSession session, int lineLength)
	{
		if (speakerAnimator == null || string.IsNullOrEmpty(session != null ? session.NpcRoomObjectId : null))
		{
			return;
		}
		speakerAnimator.PlayTalking(session.NpcRoomObjectId, ReadingBeatSeconds(lineLength));
	}

	private void StopSpeakerTalkAnimation(DialogueSession session)
	{
		if (speakerAnimator == null || string.IsNullOrEmpty(session != null ? session.NpcRoomObjectId : null))
		{
			return;
		}
		speakerAnimator.StopTalking(session.NpcRoomObjectId);
	}

	/// <summary>
	/// Closes a choice session: bubbles, standing pick, session entry, published node and menu go
	/// first, then the room hold is released, so pending combat or despawn starts with movement and
	/// camera already restored.
	/// </summary>
	private void EndChoiceDialogue(DialogueSession session)
	{
		Debug.Log("[GridDialogueManager] Ending choice dialogue with " + session.NpcId);
		DismissDialogueBubbles(session);
		ClearStandingChoice(session.PlayerId);
		sessions.Remove(SessionKey(session.PlayerId));
		ClearPublishedDialogue(session);
		if (session.ShowsOnDialogueBox)
		{
			dialogueMenu?.Hide();
		}
		ReleaseRoomHold(session);
		FlushPendingNpcOutcome(session);
		DialogueEnded?.Invoke();
	}

	/// <summary>
	/// On the first subscription, stale picks and published nodes from earlier play are cleared
	/// before listening, so old submissions cannot drive the new dialogue.
	/// </summary>
	private void EnsureChoiceSubscription()
	{
		if (choiceSubscriptionActive || roomService == null)
		{
			return;
		}
		choiceSubscriptionActive = true;
		roomService.ClearSubmissionType(DialogueChoiceSubmissionType);
		ClearAllPublishedDialogues();
		roomService.SubscribeSubmissions(DialogueChoiceSubmissionType, OnDialogueChoiceSubmissions);
		Debug.Log("[GridDialogueManager] Subscribed to dialogueChoice submissions");
	}

	/// <summary>
	/// Resets the flag so the next presented node subscribes again.
	/// </summary>
	public void StopChoiceSubscription()
	{
		if (!choiceSubscriptionActive)
		{
			return;
		}
		choiceSubscriptionActive = false;
		roomService?.UnsubscribeSubmissions(DialogueChoiceSubmissionType, OnDialogueChoiceSubmissions);
	}

	private void ClearStandingChoice(string playerId)
	{
		if (string.IsNullOrEmpty(playerId) || roomService == null)
		{
			return;
		}
		roomService.ClearSubmission(DialogueChoiceSubmissionType, playerId);
	}

	/// <summary>
	/// Lets tests feed submissions without the room subscription.
	/// </summary>
	internal void ProcessDialogueChoiceSubmissions(Dictionary<string, object> submissions)
	{
		OnDialogueChoiceSubmissions(submissions);
	}

	internal void BeginChoiceDialogueForTest(DialogueData data, string interactingPlayerId, string npcRoomObjectId = null)
	{
		BeginChoiceDialogue(data, interactingPlayerId, npcRoomObjectId);
	}

	/// <summary>
	/// Synchronous start for choice dialogues; the data is not checked for a choice tree, and a
	/// node without a line ends the session at once.
	/// </summary>
	internal void BeginChoiceDialogue(DialogueData data, string interactingPlayerId, string npcRoomObjectId = null)
	{
		DialogueSession session;
		if (!TryAdmit(data, interactingPlayerId, npcRoomObjectId, out session))
		{
			return;
		}
		SeedDialogueBubbles(session);
		PresentChoiceNode(session, ResolveEntryNode(data, interactingPlayerId), false);
	}

	/// <summary>
	/// Processes each player's pick against that player's session; picks are dropped while a manual
	/// roll or a selection animation runs, or when they name another dialogue or node.
	/// </summary>
	private void OnDialogueChoiceSubmissions(Dictionary<string, object> submissions)
	{
		if (submissions == null || submissions.Count == 0)
		{
			return;
		}
		foreach (KeyValuePair<string, object> kvp in submissions)
		{
			string playerId = kvp.Key;
			if (string.IsNullOrEmpty(playerId) || kvp.Value == null)
			{
				continue;
			}
			// Cleared before any validation, so even rejected or stale picks are removed from the
			// room and not read again.
			ClearStandingChoice(playerId);

			var data = kvp.Value as Dictionary<string, object>;
			DialogueSession session;
			if (data == null || !sessions.TryGetValue(playerId, out session))
			{
				continue;
			}
			DialogueNode node = session.ActiveNode;
			if (node == null || session.Data == null || session.AwaitingManualChoiceCheck)
			{
				continue;
			}
			// Only a submission addressed to the node currently shown is accepted.
			if (ExtractString(data, "dialogueId") != session.Data.dialogueId || ExtractString(data, "nodeId") != node.id)
			{
				continue;
			}
			if (session.AwaitingSelectionHold)
			{
				continue;
			}

			string choiceId = ExtractString(data, "choiceId");
			DialogueChoice choice = node.FindChoice(choiceId);
			// Unknown choice ids are ignored except the synthetic leave id, which ends the session
			// after the selection animation.
			if (choice == null)
			{
				if (choiceId == LeaveChoiceId)
				{
					HoldSelectionThenContinue(session, node, LeaveChoiceId, () => EndChoiceDialogue(session));
				}
			}
			else if (IsChoiceConsumed(session, node, choice, playerId))
			{
				Debug.Log("[GridDialogueManager] " + playerId + " picked already-consumed choice '" + choice.id + "'; ignored");
			}
			else if (choice.goldCost > 0 && !TrySpendGold(playerId, choice.goldCost))
			{
				Debug.Log($"[GridDialogueManager] {playerId} can't afford choice '{choice.id}' ({choice.goldCost}g)");
			}
			else if (choice.skillCheck != null && choice.skillCheck.manual && manualSkillCheckStarter != null && !IsInvisibleStealthWaiver(playerId, choice.skillCheck))
			{
				HoldSelectionThenContinue(session, node, choice.id,
					() => BeginManualChoiceCheck(session, node, choice, playerId),
					() => RefundChoiceCost(choice, playerId));
			}
			else
			{
				SkillCheckResult? checkResult = null;
				if (choice.skillCheck != null)
				{
					checkResult = ResolveChoiceSkillCheck(playerId, choice.skillCheck);
				}
				CompleteAcceptedChoice(session, node, choice, playerId, checkResult);
			}
		}
	}

	/// <summary>
	/// Marks the choice consumed first so a repeated pick is rejected, then logs it, shows the
	/// player's bubble, raises ChoiceSelected, applies outcomes and finally advances to the next
	/// node.
	/// </summary>
	private void CompleteAcceptedChoice(DialogueSession session, DialogueNode node, DialogueChoice choice, string playerId, SkillCheckResult? checkResult)
	{
		MarkChoiceConsumed(session, node, choice, playerId);
		string choiceText = choice.ResolveText();
		AddToTranscript(game.GetPlayerName(playerId), choiceText);
		AddToNpcHistory(session.NpcId, "user", choiceText);
		// Private dialogues show the placeholder; focused public ones show the pick in the
		// dialogue box instead, so they get no player bubble.
		if (session.Data.isPrivate)
		{
			PresentDialogueLine(playerId, DialoguePlaceholderText, true, false);
		}
		else if (!session.Data.focused)
		{
			PresentDialogueLine(playerId, choiceText, true, false);
		}
		ChoiceSelected?.Invoke(new DialogueChoiceSelection
		{
			DialogueId = session.Data.dialogueId,
			NodeId = node.id,
			ChoiceId = choice.id,
			PlayerId = playerId,
			GoldPaid = choice.goldCost > 0,
			SkillCheckResult = checkResult
		});
		ApplyChoiceOutcomes(session, choice, checkResult, playerId);
		// Shop and item-give choices advance without the selection hold so the client view opens
		// at once.
		if (OpensClientView(choice))
		{
			AdvanceAfterChoice(session, node, choice, checkResult);
			return;
		}
		HoldSelectionThenContinue(session, node, choice.id, () => AdvanceAfterChoice(session, node, choice, checkResult));
	}

	/// <summary>
	/// Without a skill check the choice's nextNodeId is used; with one, success picks successNodeId
	/// and a missing or failed result picks failNodeId.
	/// </summary>
	private void AdvanceAfterChoice(DialogueSession session, DialogueNode node, DialogueChoice choice, SkillCheckResult? checkResult)
	{
		string nextNodeId;
		if (choice.skillCheck == null)
		{
			nextNodeId = choice.nextNodeId;
		}
		else if (!checkResult.HasValue || !checkResult.Value.Success)
		{
			nextNodeId = choice.failNodeId;
		}
		else
		{
			nextNodeId = choice.successNodeId;
		}
		DialogueNode nextNode = session.Data.FindNode(nextNodeId);
		if (nextNode != null)
		{
			PresentChoiceNode(session, nextNode, false);
			return;
		}
		// A shop or item-give choice without a follow-up returns to the same node.
		if (OpensClientView(choice))
		{
			PresentChoiceNode(session, node, true);
			return;
		}
		EndChoiceDialogue(session);
	}

	// Lets the dialogue box play its selection animation before moving on.
	private void HoldSelectionThenContinue(DialogueSession session, DialogueNode node, string choiceId, Action continuation, Action onAbandoned = null)
	{
		float holdSeconds;
		if (!session.ShowsOnDialogueBox || dialogueMenu == null)
		{
			holdSeconds = 0f;
		}
		else
		{
			holdSeconds = dialogueMenu.PlaySelection(choiceId);
		}
		if (holdSeconds <= 0f)
		{
			continuation();
			return;
		}
		session.AwaitingSelectionHold = true;
		game.StartCoroutine(RunOnNodeAfter(session, node, holdSeconds, () =>
		{
			session.AwaitingSelectionHold = false;
			continuation();
		}, () =>
		{
			session.AwaitingSelectionHold = false;
			onAbandoned?.Invoke();
		}));
	}

	private static bool OpensClientView(DialogueChoice choice)
	{
		return choice != null && (choice.opensShop || choice.opensItemGive);
	}

	/// <summary>
	/// Hands the pick to an external manual roll: the published node and menu are hidden and
	/// AwaitingManualChoiceCheck blocks other picks until one callback clears it.
	/// </summary>
	private void BeginManualChoiceCheck(DialogueSession session, DialogueNode node, DialogueChoice choice, string playerId)
	{
		DialogueData data = session.Data;
		bool focus = data.focused;
		session.AwaitingManualChoiceCheck = true;
		ClearPublishedDialogue(session);
		if (session.ShowsOnDialogueBox)
		{
			dialogueMenu?.Hide();
		}
		// A focused, framed session lends its close-up to the roll; the occluder fade is released
		// now and PresentChoiceNode reframes the speaker later.
		if (focus && session.FramedCamera)
		{
			ReleaseOccluderFade(session);
			session.CloseUpLentToRoll = true;
		}
		// Example: dialogue "d", node "n", choice "c", player "p" give "dialogueChoice_d_n_c_p".
		string actionId = "dialogueChoice_" + data.dialogueId + "_" + node.id + "_" + choice.id + "_" + playerId;
		manualSkillCheckStarter(playerId, session.NpcRoomObjectId ?? data.npcId, actionId, choice.skillCheck, focus, (result) =>
		{
			// Both callbacks drop out if the session ended or moved to another node while the roll
			// ran; an abort still refunds gold first and then replays the node.
			session.AwaitingManualChoiceCheck = false;
			if (!IsSessionLive(session) || !ReferenceEquals(session.ActiveNode, node))
			{
				return;
			}
			CompleteAcceptedChoice(session, node, choice, playerId, result);
		}, () =>
		{
			session.AwaitingManualChoiceCheck = false;
			RefundChoiceCost(choice, playerId);
			if (!IsSessionLive(session) || !ReferenceEquals(session.ActiveNode, node))
			{
				return;
			}
			PresentChoiceNode(session, node, true);
		});
	}

	/// <summary>
	/// Returns gold through the inventory only for choices that cost any.
	/// </summary>
	private void RefundChoiceCost(DialogueChoice choice, string playerId)
	{
		if (choice == null || choice.goldCost <= 0)
		{
			return;
		}
		game.PlayerInventory?.Add(playerId, "Gold", choice.goldCost, true);
	}

	// An invisible player passes a stealth check without rolling.
	private bool IsInvisibleStealthWaiver(string playerId, SkillCheckData check)
	{
		if (check == null)
		{
			return false;
		}
		Skill? skill = check.GetSkillEnum();
		if (skill != Skill.Stealth)
		{
			return false;
		}
		Player player;
		return game?.Players != null && game.Players.TryGetValue(playerId, out player) && GridInvisibilityRules.IsInvisible(player);
	}

	/// <summary>
	/// Unknown skill names produce a failing result built with Strength and zero rolls, so
	/// AdvanceAfterChoice takes the fail branch.
	/// </summary>
	private SkillCheckResult ResolveChoiceSkillCheck(string playerId, SkillCheckData check)
	{
		if (skillCheckResolver != null)
		{
			return skillCheckResolver(playerId, check);
		}
		Skill? skill = check.GetSkillEnum();
		if (!skill.HasValue)
		{
			Debug.LogWarning("[GridDialogueManager] Unknown skill '" + check.skill + "' on dialogue choice; failing the check");
			return new SkillCheckResult(Skill.Strength, check.difficultyClass, 0, 0, 0, false, false);
		}
		return GridSkillCheckManager.ResolveAndPresentForPlayer(playerId, game, gridManager, skill.Value, check.difficultyClass, true,
			WorldSpaceSkillCheckBanner.DisplayStyle.Normal, WorldSpaceSkillCheckBanner.ResultMode.PassFail, null, null, check.faces);
	}

	/// <summary>
	/// Zero or negative costs always pass; otherwise the player must exist and hold at least the
	/// amount, and gold is removed only after both checks pass.
	/// </summary>
	private bool TrySpendGold(string playerId, int amount)
	{
		if (amount <= 0)
		{
			return true;
		}
		Player player;
		if (game.Players == null || !game.Players.TryGetValue(playerId, out player) || player == null || game.PlayerInventory.GetCount(playerId, "Gold") < amount)
		{
			return false;
		}
		game.PlayerInventory.Remove(playerId, "Gold", amount, true);
		return true;
	}

	/// <summary>
	/// Party-wide use is checked before per-player use; choices with neither flag, or without
	/// skill-check memory, are never consumed.
	/// </summary>
	private bool IsChoiceConsumed(DialogueSession session, DialogueNode node, DialogueChoice choice, string playerId)
	{
		if (node == null || choice == null || (session != null ? session.Data : null) == null)
		{
			return false;
		}
		if (!choice.oncePerParty && !choice.oncePerPlayer)
		{
			return false;
		}
		GridSkillCheckMemory memory = game?.SkillCheckMemory;
		if (memory == null)
		{
			return false;
		}
		string dialogueId = session.Data.dialogueId;
		if (choice.oncePerParty && memory.HasResolved(GridSkillCheckMemory.DialogueChoicePartyKey(dialogueId, node.id, choice.id)))
		{
			return true;
		}
		return choice.oncePerPlayer && !string.IsNullOrEmpty(playerId) && memory.HasResolved(GridSkillCheckMemory.DialogueChoicePlayerKey(dialogueId, node.id, choice.id, playerId));
	}

	/// <summary>
	/// A choice flagged both ways marks both keys, so it disappears for everyone.
	/// </summary>
	private void MarkChoiceConsumed(DialogueSession session, DialogueNode node, DialogueChoice choice, string playerId)
	{
		if (node == null || choice == null || (session != null ? session.Data : null) == null)
		{
			return;
		}
		if (!choice.oncePerParty && !choice.oncePerPlayer)
		{
			return;
		}
		GridSkillCheckMemory memory = game?.SkillCheckMemory;
		if (memory == null)
		{
			return;
		}
		string dialogueId = session.Data.dialogueId;
		if (choice.oncePerParty)
		{
			memory.MarkResolved(GridSkillCheckMemory.DialogueChoicePartyKey(dialogueId, node.id, choice.id));
		}
		if (choice.oncePerPlayer)
		{
			memory.MarkResolved(GridSkillCheckMemory.DialogueChoicePlayerKey(dialogueId, node.id, choice.id, playerId));
		}
	}

	/// <summary>
	/// The base outcome applies first, then the success or fail outcome when a roll happened;
	/// effects gathered here are reported with the next published node.
	/// </summary>
	private void ApplyChoiceOutcomes(DialogueSession session, DialogueChoice choice, SkillCheckResult? checkResult, string playerId)
	{
		session.AppliedEffects = null;
		ApplyOneOutcome(session, choice.outcome, playerId);
		if (checkResult.HasValue)
		{
			ApplyOneOutcome(session, checkResult.Value.Success ? choice.successOutcome : choice.failOutcome, playerId);
		}
	}

	/// <summary>
	/// Effects apply at once, while combat and despawn are only flagged for FlushPendingNpcOutcome.
	/// </summary>
	private void ApplyOneOutcome(DialogueSession session, DialogueChoiceOutcome outcome, string playerId)
	{
		if (outcome == null)
		{
			return;
		}
		if (outcomeApplier == null)
		{
			Debug.LogWarning("[GridDialogueManager] Choice outcome declared but no outcome applier wired; skipping");
			return;
		}
		if (outcome.effects != null && outcome.effects.Count > 0)
		{
			outcomeApplier.ApplyEffects(outcome.effects, session.NpcRoomObjectId, playerId);
			if (session.AppliedEffects == null)
			{
				session.AppliedEffects = new List<EventEffect>();
			}
			session.AppliedEffects.AddRange(outcome.effects);
		}
		// Combat and despawn wait until the dialogue ends.
		if (outcome.startsCombat)
		{
			session.PendingCombatOnEnd = true;
		}
		if (outcome.despawnsNpc)
		{
			session.PendingDespawnOnEnd = true;
		}
	}

	/// <summary>
	/// Flags are cleared before acting so a second flush does nothing; combat takes precedence over
	/// despawn, and neither happens without an NPC room object id.
	/// </summary>
	private void FlushPendingNpcOutcome(DialogueSession session)
	{
		bool startCombat = session.PendingCombatOnEnd;
		bool despawn = session.PendingDespawnOnEnd;
		session.PendingCombatOnEnd = false;
		session.PendingDespawnOnEnd = false;
		if ((!startCombat && !despawn) || string.IsNullOrEmpty(session.NpcRoomObjectId))
		{
			return;
		}
		if (startCombat)
		{
			outcomeApplier?.StartCombat(session.PlayerId, session.NpcRoomObjectId);
			return;
		}
		outcomeApplier?.DespawnNpc(session.NpcRoomObjectId);
	}

	/// <summary>
	/// Skips null choices, choices without ids and consumed ones, judged for the session's player.
	/// </summary>
	private List<DialogueChoice> VisibleChoices(DialogueSession session, DialogueNode node)
	{
		List<DialogueChoice> visible = new List<DialogueChoice>();
		if (node.choices == null)
		{
			return visible;
		}
		foreach (DialogueChoice choice in node.choices)
		{
			if (choice != null && !string.IsNullOrEmpty(choice.id) && !IsChoiceConsumed(session, node, choice, session.PlayerId))
			{
				visible.Add(choice);
			}
		}
		return visible;
	}

	/// <summary>
	/// Order follows the authored choices, with Leave appended last when requested.
	/// </summary>
	private static List<DialogueUIMenuOption> BuildMenuOptions(List<DialogueChoice> visibleChoices, bool syntheticLeave)
	{
		List<DialogueUIMenuOption> options = new List<DialogueUIMenuOption>();
		foreach (DialogueChoice choice in visibleChoices)
		{
			options.Add(new DialogueUIMenuOption
			{
				Id = choice.id,
				Text = choice.ResolveText(),
				SkillTag = SkillCheckUtils.DisplayName(choice.skillCheck?.skill),
				Skill = choice.skillCheck?.GetSkillEnum()
			});
		}
		if (syntheticLeave)
		{
			options.Add(new DialogueUIMenuOption { Id = LeaveChoiceId, Text = Localization.T("dialogues.common.leave") });
		}
		return options;
	}

	/// <summary>
	/// Writes the node, its visible choices and their optional flags to the session's route; keys
	/// such as goldCost or skillCheck appear only when set.
	/// </summary>
	private void PublishDialogueNode(DialogueSession session, string npcName, string line, DialogueNode node, List<DialogueChoice> visibleChoices, bool syntheticLeave, TongueLine tongueLine = null)
	{
		List<Dictionary<string, object>> choices = new List<Dictionary<string, object>>();
		foreach (DialogueChoice choice in visibleChoices)
		{
			Dictionary<string, object> entry = new Dictionary<string, object> { { "id", choice.id }, { "text", choice.ResolveText() } };
			if (choice.goldCost > 0)
			{
				entry["goldCost"] = choice.goldCost;
			}
			if (choice.opensShop)
			{
				entry["opensShop"] = true;
			}
			if (choice.opensItemGive)
			{
				entry["opensItemGive"] = true;
			}
			if (choice.opensItemGive && !string.IsNullOrEmpty(choice.giveItemId))
			{
				entry["giveItemId"] = choice.giveItemId;
			}
			if (choice.skillCheck != null)
			{
				entry["skillCheck"] = new Dictionary<string, object> { { "skill", choice.skillCheck.skill }, { "dc", choice.skillCheck.difficultyClass } };
			}
			choices.Add(entry);
		}
		if (syntheticLeave)
		{
			choices.Add(new Dictionary<string, object> { { "id", LeaveChoiceId }, { "text", Localization.T("dialogues.common.leave") } });
		}
		Dictionary<string, object> payload = new Dictionary<string, object>
		{
			{ "dialogueId", session.Data.dialogueId },
			{ "nodeId", node.id },
			{ "npcName", npcName },
			{ "line", line },
			{ "playerId", session.PlayerId },
			{ "isPrivate", session.Data.isPrivate },
			{ "focused", session.Data.focused },
			{ "choices", choices }
		};
		if (!string.IsNullOrEmpty(session.NpcRoomObjectId))
		{
			payload["npcObjectId"] = session.NpcRoomObjectId;
		}
		List<Dictionary<string, object>> effects = GridEffectFeedback.Summarize(session.AppliedEffects);
		// Effects are cleared once summarized so each batch is reported to the room only once.
		session.AppliedEffects = null;
		if (effects != null)
		{
			payload["effects"] = effects;
		}
		if (tongueLine != null)
		{
			payload["tongue"] = new Dictionary<string, object> { { "tongueId", tongueLine.TongueId }, { "originalText", tongueLine.OriginalText } };
		}
		roomService.ApplyPatch(new Dictionary<string, object> { { RouteFor(session), payload } }, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
	}

	/// <summary>
	/// Nulls the session's route, removing its node from room state.
	/// </summary>
	private void ClearPublishedDialogue(DialogueSession session)
	{
		roomService.ApplyPatch(new Dictionary<string, object> { { RouteFor(session), null } }, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
	}

	private void ClearAllPublishedDialogues()
	{
		roomService.ApplyPatch(new Dictionary<string, object> { { GridDialoguesRootKey, null } }, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
	}

	// Shows placeholder bubbles over the NPC and the player until real lines replace them.
	private void SeedDialogueBubbles(DialogueSession session)
	{
		if ((session != null ? session.Data : null) == null || session.ShowsOnDialogueBox)
		{
			return;
		}
		PresentDialogueLine(session.NpcRoomObjectId, DialoguePlaceholderText, false, false);
		PresentDialogueLine(session.PlayerId, DialoguePlaceholderText, true, false);
	}

	/// <summary>
	/// Missing ids or blank text show nothing.
	/// </summary>
	private void PresentDialogueLine(string entityId, string text, bool byPlayer, bool richText = false)
	{
		if (string.IsNullOrEmpty(entityId) || string.IsNullOrWhiteSpace(text))
		{
			return;
		}
		dialogueBubbles?.ShowOrReplace(entityId, text, richText, byPlayer);
	}

	private void DismissDialogueBubbles(DialogueSession session)
	{
		if (session == null)
		{
			return;
		}
		if (!string.IsNullOrEmpty(session.NpcRoomObjectId))
		{
			// The NPC's bubble stays while another session still talks to it.
			bool npcStillTalking = false;
			foreach (DialogueSession other in sessions.Values)
			{
				if (!ReferenceEquals(other, session) && other.NpcRoomObjectId == session.NpcRoomObjectId)
				{
					npcStillTalking = true;
					break;
				}
			}
			if (!npcStillTalking)
			{
				StopSpeakerTalkAnimation(session);
				dialogueBubbles?.Dismiss(session.NpcRoomObjectId);
			}
		}
		if (!string.IsNullOrEmpty(session.PlayerId))
		{
			dialogueBubbles?.Dismiss(session.PlayerId);
		}
	}

	/// <summary>
	/// Missing keys and non-string values both return null, which never equals a real id in the
	/// submission checks.
	/// </summary>
	private static string ExtractString(Dictionary<string, object> dict, string key)
	{
		object value;
		if (!dict.TryGetValue(key, out value))
		{
			return null;
		}
		return value as string;
	}

	/// <summary>
	/// Inside a live choice session with the same NPC the reaction is spoken there; otherwise a
	/// one-node dialogue is built and admitted like any other, so it is dropped if the player
	/// already talks elsewhere.
	/// </summary>
	public void ShowNpcReactionLine(string dialogueId, string npcRoomObjectId, string npcNameKey, string lineKey, string playerId, string tongue = null, bool isPrivate = true)
	{
		DialogueSession live;
		if (TryGetLiveSessionWith(playerId, npcRoomObjectId, out live))
		{
			SpeakReactionInSession(live, lineKey);
			return;
		}
		BeginChoiceDialogue(new DialogueData
		{
			dialogueId = dialogueId,
			npcId = dialogueId,
			npcNameKey = npcNameKey,
			isPrivate = isPrivate,
			allowsMultiple = true,
			tongue = tongue,
			autoEndTerminalNodes = true,
			initialNodeId = "line",
			nodes = new List<DialogueNode> { new DialogueNode { id = "line", lineKey = lineKey } }
		}, playerId, npcRoomObjectId);
	}

	/// <summary>
	/// The reaction node has no choices; after its reading beat the whole session ends if it is
	/// still showing the reaction.
	/// </summary>
	private void SpeakReactionInSession(DialogueSession session, string lineKey)
	{
		DialogueNode reactionNode = new DialogueNode { id = ReactionNodeId, lineKey = lineKey };
		PresentChoiceNode(session, reactionNode, false);
		game.StartCoroutine(RunOnNodeAfter(session, reactionNode, ReadingBeatSeconds(reactionNode.ResolveLine()?.Length ?? 0), () => EndChoiceDialogue(session)));
	}

	/// <summary>
	/// Jumps a live session with this NPC to a named node; returns false when no such session
	/// exists or the node is unknown.
	/// </summary>
	public bool TryContinueAtNode(string playerId, string npcRoomObjectId, string nodeId)
	{
		DialogueSession live;
		if (!TryGetLiveSessionWith(playerId, npcRoomObjectId, out live))
		{
			return false;
		}
		DialogueNode node = live.Data?.FindNode(nodeId);
		if (node == null)
		{
			return false;
		}
		PresentChoiceNode(live, node, false);
		return true;
	}

	/// <summary>
	/// Live here means a choice session for this player, with this NPC, showing a node, and not
	/// waiting on a manual roll.
	/// </summary>
	private bool TryGetLiveSessionWith(string playerId, string npcRoomObjectId, out DialogueSession live)
	{
		live = null;
		return !string.IsNullOrEmpty(npcRoomObjectId) && sessions.TryGetValue(SessionKey(playerId), out live) && live.ActiveNode != null && !live.AwaitingManualChoiceCheck && live.NpcRoomObjectId == npcRoomObjectId;
	}

	/// <summary>
	/// Ignored while an exclusive dialogue is open; each call takes a new generation so only the
	/// newest line may hide the prompt.
	/// </summary>
	public void ShowSystemLine(string message)
	{
		if (string.IsNullOrEmpty(message) || HasExclusiveSession)
		{
			return;
		}
		int generation = ++systemLineGeneration;
		game.StartCoroutine(ShowSystemLineRoutine(message, generation));
	}

	private IEnumerator ShowSystemLineRoutine(string message, int generation)
	{
		uiManager.ShowPrompt(message, true, null, ReadingPrompt.PromptHeightPolicy.Compact, null, null, null);
		yield return new WaitForSeconds(ReadingBeatSeconds(message.Length));
		// A newer line or an exclusive dialogue owns the prompt now.
		if (generation != systemLineGeneration || HasExclusiveSession)
		{
			yield break;
		}
		uiManager.HidePrompt();
	}

	/// <summary>
	/// Works even when the player has no session, still clearing allowed submitters, returning to
	/// grid exploration and raising DialogueEnded.
	/// </summary>
	public void EndDialogue(string playerId)
	{
		// Ends only this player's session; other open sessions keep running.
		DialogueSession session;
		sessions.TryGetValue(SessionKey(playerId), out session);
		Debug.Log("[GridDialogueManager] Ending dialogue with " + (session != null ? session.NpcId : null));
		if (session != null)
		{
			DismissDialogueBubbles(session);
			sessions.Remove(SessionKey(session.PlayerId));
			ReleaseRoomHold(session);
		}
		ClearAllowedSubmitters();
		game.SetGameState(GameState.GridExploration);
		DialogueEnded?.Invoke();
	}

	/// <summary>
	/// Iterates over a copy because CancelSessionCore removes entries, and changing a Dictionary
	/// during enumeration throws.
	/// </summary>
	public void CancelDialogue()
	{
		if (sessions.Count == 0)
		{
			return;
		}
		foreach (DialogueSession session in new List<DialogueSession>(sessions.Values))
		{
			CancelSessionCore(session);
		}
	}

	internal void CancelSession(string playerId)
	{
		DialogueSession session;
		if (sessions.TryGetValue(SessionKey(playerId), out session))
		{
			CancelSessionCore(session);
		}
	}

	/// <summary>
	/// Unlike EndChoiceDialogue, pending combat and despawn are discarded; choice-specific cleanup
	/// runs only when a node was active.
	/// </summary>
	private void CancelSessionCore(DialogueSession session)
	{
		Debug.Log("[GridDialogueManager] Cancelling dialogue with " + session.NpcId);
		bool wasChoiceDialogue = session.ActiveNode != null;
		session.PendingCombatOnEnd = false;
		session.PendingDespawnOnEnd = false;
		DismissDialogueBubbles(session);
		if (wasChoiceDialogue)
		{
			ClearStandingChoice(session.PlayerId);
			if (session.ShowsOnDialogueBox)
			{
				dialogueMenu?.Hide();
			}
		}
		// Cleared so callbacks still holding this session see it as off its node and do nothing.
		session.ActiveNode = null;
		session.AwaitingManualChoiceCheck = false;
		sessions.Remove(SessionKey(session.PlayerId));
		ReleaseRoomHold(session);
		ClearAllowedSubmitters();
		if (wasChoiceDialogue)
		{
			ClearPublishedDialogue(session);
		}
		DialogueEnded?.Invoke();
	}

	private void AddToNpcHistory(string npcId, string role, string content)
	{
		if (!npcHistories.ContainsKey(npcId))
		{
			npcHistories[npcId] = new List<DialogueHistoryEntry>();
		}
		npcHistories[npcId].Add(new DialogueHistoryEntry { role = role, content = content });
	}

	/// <summary>
	/// Returns the stored list itself, so changes by the caller affect the history; an unknown NPC
	/// gets a fresh empty list that is not stored.
	/// </summary>
	public List<DialogueHistoryEntry> GetNpcHistory(string npcId)
	{
		List<DialogueHistoryEntry> history;
		if (!npcHistories.TryGetValue(npcId, out history))
		{
			return new List<DialogueHistoryEntry>();
		}
		return history;
	}

	/// <summary>
	/// The transcript is only logged.
	/// </summary>
	private void AddToTranscript(string speaker, string content)
	{
		Debug.Log("[GridDialogueManager] [" + speaker + "]: " + content);
	}

	/// <summary>
	/// Room-wide setting naming who may answer; EndDialogue and cancellation reset it to null.
	/// </summary>
	private async Task SetAllowedSubmitters(List<string> playerIds)
	{
		Dictionary<string, object> patch = new Dictionary<string, object> { { "allowedSubmitters", playerIds } };
		await roomService.ApplyPatch(patch, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
	}

	private async Task ClearAllowedSubmitters()
	{
		Dictionary<string, object> patch = new Dictionary<string, object> { { "allowedSubmitters", null } };
		await roomService.ApplyPatch(patch, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
	}

	// Looks for <dialogueId>.json in each subfolder of StreamingAssets/grid/dialogues.
	private static DialogueData LoadDialogueData(string dialogueId)
	{
		string dialoguesRoot = Path.Combine(Application.streamingAssetsPath, "grid", "dialogues");
		if (!Directory.Exists(dialoguesRoot))
		{
			Debug.LogError("[GridDialogueManager] Dialogues directory not found: " + dialoguesRoot);
			return null;
		}
		foreach (string folder in Directory.GetDirectories(dialoguesRoot))
		{
			string filePath = Path.Combine(folder, dialogueId + ".json");
			if (File.Exists(filePath))
			{
				string json = File.ReadAllText(filePath);
				JsonSerializerSettings settings = new JsonSerializerSettings();
				settings.Converters.Add(new StringEnumConverter());
				settings.MissingMemberHandling = MissingMemberHandling.Ignore;
				return JsonConvert.DeserializeObject<DialogueData>(json, settings);
			}
		}
		Debug.LogWarning("[GridDialogueManager] Dialogue file not found: " + dialogueId + ".json");
		return null;
	}

	private static readonly string DialogueRevealLoopKey = SoundEffectDungeon.TextLoop.ToSoundEffectKey();

	/// <summary>
	/// State of one player's conversation; the flags pair each room-hold action with its release
	/// and gate which picks are accepted.
	/// </summary>
	private sealed class DialogueSession
	{
		public string PlayerId;
		public string NpcId;
		public string NpcRoomObjectId;
		public DialogueData Data;
		/// <summary>
		/// Set only by choice dialogues; null marks a free-form or cancelled session.
		/// </summary>
		public DialogueNode ActiveNode;
		public bool AwaitingManualChoiceCheck;
		public bool AwaitingSelectionHold;
		public bool PendingCombatOnEnd;
		public bool PendingDespawnOnEnd;
		public List<EventEffect> AppliedEffects;
		public bool IsFreeForm;
		public int ConsecutiveBlockedReplies;
		public bool PausedMovement;
		public bool FramedCamera;
		public bool FadedOccluders;
		/// <summary>
		/// Set while a focused session's close-up is lent to a manual roll, telling
		/// PresentChoiceNode to reframe.
		/// </summary>
		public bool CloseUpLentToRoll;

		// Focused public dialogues use the shared dialogue box instead of bubbles.
		public bool ShowsOnDialogueBox {
			get { return Data != null && Data.focused && !Data.isPrivate; }
		}
	}

	/// <summary>
	/// The manager expects one of onResolved or onAborted to be called; either one clears the
	/// session's wait on the manual check.
	/// </summary>
	public delegate void ManualSkillCheckStarter(string playerId, string objectId, string actionId, SkillCheckData skillCheck, bool focus, Action<SkillCheckResult> onResolved, Action onAborted);
}
