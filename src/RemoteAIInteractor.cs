using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;
using Syretec;

/// <summary>
/// The remote narrator: the chat history is sent with the quest context to the
/// structuredAICompletion cloud function, which answers with a StructuredAIResponse (dialogue
/// lines and a response type). Each reply becomes the current message, is kept in the history,
/// has its lines' speech prepared, and is handed to the quest's environment AI.
/// Awaitable — uses HTTP function calls.
/// </summary>
public class RemoteAIInteractor : MonoBehaviour, IAIInteractor
{
    public const string FunctionName = "structuredAICompletion";

    /// <summary>Sampling temperature of narrator turns.</summary>
    private const double Temperature = 0.8;

    /// <summary>The communicator every narrator call goes through; null until Awake builds the production one.</summary>
    public IFunctionsCommunicator FunctionsCommunicator { get; set; }

    /// <summary>The quest manager whose environment AI reads each narrator turn and whose cast voices the lines.</summary>
    public QuestManager QuestManager { get; set; }

    /// <summary>Tells the speech layer to drop audio prepared for a turn that will not be shown.</summary>
    public Action NotifyTTSToDiscardPreparedAudio { get; set; }

    /// <inheritdoc />
    public Action<string, InworldVoiceSettings> NotifyTTSToPrepareAudio { get; set; }

    /// <summary>Rare-event notes that ride along on the next narrator turn.</summary>
    public RandomEventNarratorNotes RandomEventNotes { get; set; }

    /// <summary>The quest the narrator is running, sent with every request; null before SetQuestContext.</summary>
    public NarratorQuestContext QuestContext { get; private set; }

    /// <summary>The structured reply of the last installed narrator turn; null when none.</summary>
    public StructuredAIResponse LastStructuredResponse { get; private set; }

    /// <inheritdoc />
    public AIChatMessage currentMessage { get; set; }

    /// <inheritdoc />
    public event Action<bool> OnQuestEnded;

    /// <inheritdoc />
    public event Action OnAICallFailed;

    /// <inheritdoc />
    public event Action<AIChatMessage> OnNarratorMessageReceived;

    /// <summary>Messages exchanged with the narrator, oldest first.</summary>
    private readonly List<AIChatMessage> history = new List<AIChatMessage>();

    /// <summary>The turn that failed last, resent by OnRetryPressed; null when nothing failed.</summary>
    private Action pendingRetry;

    /// <summary>
    /// Bumped by SetUpLLM and by each new turn, so a reply to a superseded request is dropped.
    /// </summary>
    private int turnGeneration;

    private void Awake()
    {
        // A test may inject a communicator first; production builds the default one at play time.
        if (FunctionsCommunicator != null || !Application.isPlaying) return;
        try
        {
            FunctionsCommunicator = FirebaseFunctionsCommunicator.CreateDefault();
        }
        catch (Exception ex)
        {
            // Without a config every turn fails and the error menu offers a retry.
            Debug.LogError($"[RemoteAI] No functions communicator: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public void SetUpLLM()
    {
        Debug.Log("[RemoteAI] Setting up LLM");
        turnGeneration++;
        history.Clear();
        currentMessage = null;
        LastStructuredResponse = null;
        QuestContext = null;
        pendingRetry = null;
    }

    /// <inheritdoc />
    public void SetQuestContext(NarratorQuestContext quest)
    {
        if (quest == null) return;
        QuestContext = quest;
    }

    /// <inheritdoc />
    public void OnRetryPressed()
    {
        Action retry = pendingRetry;
        pendingRetry = null;
        retry?.Invoke();
    }

    // ---------------- history ----------------

    /// <inheritdoc />
    public void AddMessageToHistory(string message, AIRole role = AIRole.System)
    {
        history.Add(new AIChatMessage(role, message));
    }

    /// <inheritdoc />
    public bool TryRemoveLastMessageFromHistory(AIRole role, out string removedContent)
    {
        removedContent = null;
        for (int i = history.Count - 1; i >= 0; i--)
        {
            AIChatMessage msg = history[i];
            if (msg != null && msg.role == role)
            {
                removedContent = msg.narrative;
                history.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    /// <inheritdoc />
    public IReadOnlyList<AIChatMessage> GetChatHistorySnapshot()
    {
        // A copy, so callers can iterate while turns keep adding to the history.
        return new List<AIChatMessage>(history);
    }

    /// <summary>
    /// Takes back the last narrator reply (a turn a fight replaced): it leaves the history, the
    /// current message and the structured response, and its prepared audio is dropped.
    /// True when there was one.
    /// </summary>
    public bool DiscardLastNarratorTurn()
    {
        if (!TryRemoveLastMessageFromHistory(AIRole.Assistant, out string removed)) return false;
        Debug.Log($"[RemoteAI] Removing last narrator turn before combat: {removed}");
        currentMessage = null;
        LastStructuredResponse = null;
        NotifyTTSToDiscardPreparedAudio?.Invoke();
        return true;
    }

    // ---------------- current message / speech ----------------

    /// <inheritdoc />
    public void SetCurrentMessage(AIChatMessage message, bool shouldPrepareTTSAudio = true)
    {
        currentMessage = message;
        if (shouldPrepareTTSAudio) PrepareSpeech(message?.DialogueLines, null);
    }

    /// <summary>
    /// Quest characters just got their voices: lines of the current message they speak are
    /// prepared again with those voices.
    /// </summary>
    public void RefetchTTSForSpeakers(IReadOnlyCollection<string> speakerIds)
    {
        if (speakerIds == null || speakerIds.Count == 0) return;
        var speakers = new HashSet<string>(speakerIds, StringComparer.Ordinal);
        PrepareSpeech(currentMessage?.DialogueLines, speakers);
    }

    private void PrepareSpeech(List<DialogueLine> lines, HashSet<string> onlySpeakers)
    {
        if (lines == null || NotifyTTSToPrepareAudio == null) return;
        foreach (DialogueLine line in lines)
        {
            if (string.IsNullOrEmpty(line?.text)) continue;
            if (onlySpeakers != null && (line.speaker == null || !onlySpeakers.Contains(line.speaker))) continue;
            NotifyTTSToPrepareAudio(line.text, QuestManager?.ResolveVoiceSettings(line.speaker));
        }
    }

    // ---------------- turns ----------------

    /// <inheritdoc />
    public void SendMessageToLLM(string message, AIRole role = AIRole.User, int? diceRoll = null,
        string authoritativeNote = null, bool forceNarrative = false, bool deferEnvironmentAI = false)
    {
        history.Add(new AIChatMessage(role, message));
        // The roll and the note are kept in the history as developer entries, so later turns
        // (and a retry) carry the context the narrator judged this one by.
        if (diceRoll != null)
            history.Add(new AIChatMessage(AIRole.Developer, $"Dice Roll: {diceRoll}"));
        if (!string.IsNullOrEmpty(authoritativeNote))
            history.Add(new AIChatMessage(AIRole.Developer, authoritativeNote));
        if (role == AIRole.User)
            QuestManager?.TrackPlayerAction(message);

        RunTurn(null, forceNarrative, deferEnvironmentAI);
    }

    /// <inheritdoc />
    public void RequestNarration(NarratorTurn turn)
    {
        if (turn == null) return;
        history.Add(new AIChatMessage(AIRole.Developer,
            string.IsNullOrEmpty(turn.Result) ? $"[Narrator turn: {turn.Kind}]" : $"[Narrator turn: {turn.Kind}, {turn.Result}]"));
        RunTurn(turn, forceNarrative: true, deferEnvironmentAI: false);
    }

    /// <inheritdoc />
    public Task HandleChoiceSelected(int choiceIndex)
    {
        var choices = (currentMessage as ChoiceMessage)?.choices;
        if (choices == null || choiceIndex < 0 || choiceIndex >= choices.Count)
        {
            Debug.LogWarning($"[RemoteAI] HandleChoiceSelected: no choice {choiceIndex} on the current message");
            return Task.CompletedTask;
        }

        // Completes once the turn is sent: the voting phase then waits for the reply to replace
        // the current message (a choice with a skill check gets its check from that reply).
        SendMessageToLLM("I choose to: " + choices[choiceIndex].text);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ResolveSkillCheck(int roll, SkillCheck skillCheck)
    {
        bool success = skillCheck?.IsSuccess(roll) ?? roll >= SkillCheck.FlatDifficultyClass;
        string outcome = skillCheck?.GetOutcomeLabel(roll) ?? (success ? "Success" : "Failure");
        string skill = skillCheck?.skill ?? "Skill Check";
        int dc = skillCheck?.difficultyClass ?? SkillCheck.FlatDifficultyClass;
        Debug.Log($"[RemoteAI] ResolveSkillCheck: {skill} DC {dc}, rolled {roll} - {outcome}");

        // The outcome is settled here; the narrator only tells it, so it must not ask for
        // another check.
        string result = $"[Skill Check Result: {skill} DC {dc}, Rolled {roll} - {outcome}]";
        return AwaitTurn(() => SendMessageToLLM(result, AIRole.Developer, roll, forceNarrative: true));
    }

    /// <inheritdoc />
    public async Task<PreparedNarration> RequestFollowUpNarrationAsync(string developerDirective,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(developerDirective)) return null;
        cancellationToken.ThrowIfCancellationRequested();

        // The exchange is not kept here: InstallFollowUpMessage adds directive and reply once the
        // narration is shown, and the note must not land inside it.
        string note = RandomEventNotes?.Note();
        var messages = new List<AIChatMessage>(history) { new AIChatMessage(AIRole.Developer, developerDirective) };
        Reply reply = await CallNarrator(messages, note, null, forceNarrative: true);
        cancellationToken.ThrowIfCancellationRequested();

        if (reply.Response == null) return null;
        var narration = new PreparedNarration(reply.Response, reply.ContentBlocked, developerDirective, note);
        PrepareSpeech(narration.Message.DialogueLines, null);
        return narration;
    }

    /// <inheritdoc />
    public async Task<PreparedNarration> RequestEndingNarrationAsync(QuestState ending,
        CancellationToken cancellationToken = default)
    {
        NarratorTurn turn;
        try
        {
            turn = NarratorTurn.QuestEnd(ending);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Only finished quests have an ending to narrate.
            return null;
        }
        cancellationToken.ThrowIfCancellationRequested();

        var messages = new List<AIChatMessage>(history);
        Reply reply = await CallNarrator(messages, null, turn, forceNarrative: true);
        cancellationToken.ThrowIfCancellationRequested();

        if (reply.Response == null) return null;
        var narration = new PreparedNarration(reply.Response, reply.ContentBlocked,
            $"[Narrator turn: {turn.Kind}, {turn.Result}]");
        PrepareSpeech(narration.Message.DialogueLines, null);
        return narration;
    }

    /// <inheritdoc />
    public void InstallFollowUpMessage(PreparedNarration narration)
    {
        if (narration == null) return;

        if (!string.IsNullOrEmpty(narration.Directive))
            history.Add(new AIChatMessage(AIRole.Developer, narration.Directive));
        // Keeping the follow-up in the history makes the narrator remember it on later turns.
        history.Add(new AIChatMessage(AIRole.Assistant, narration.Message.narrative));

        LastStructuredResponse = narration.Response;
        currentMessage = narration.Message;
        // The note counts as delivered only once the narration is installed.
        RandomEventNotes?.Delivered(narration.Note);
    }

    // ---------------- request plumbing ----------------

    private readonly struct Reply
    {
        public readonly StructuredAIResponse Response;
        public readonly bool ContentBlocked;

        public Reply(StructuredAIResponse response, bool contentBlocked)
        {
            Response = response;
            ContentBlocked = contentBlocked;
        }
    }

    /// <summary>Runs one narrator turn on the current history and installs its reply.</summary>
    private async void RunTurn(NarratorTurn turn, bool forceNarrative, bool deferEnvironmentAI)
    {
        int generation = ++turnGeneration;
        pendingRetry = null;
        // Cleared before the await so nothing reads the previous reply as the answer to this turn.
        currentMessage = null;

        string note = RandomEventNotes?.Note();
        Reply reply = await CallNarrator(new List<AIChatMessage>(history), note, turn, forceNarrative);

        // SetUpLLM or a newer turn has superseded this one.
        if (generation != turnGeneration) return;

        if (reply.Response == null)
        {
            pendingRetry = () => RunTurn(turn, forceNarrative, deferEnvironmentAI);
            OnAICallFailed?.Invoke();
            return;
        }

        StructuredAIResponse response = reply.Response;
        if (forceNarrative && response.GetResponseType() != StructuredResponseType.Narrative)
            response.responseType = "Narrative";

        StructuredResponseHandler.Result processed = StructuredResponseHandler.Process(response);
        LastStructuredResponse = response;
        if (processed.NarrativeForHistory != null)
            history.Add(new AIChatMessage(AIRole.Assistant, processed.NarrativeForHistory));
        SetCurrentMessage(processed.Message);
        RandomEventNotes?.Delivered(note);

        // A blocked turn is a deflection, not story: the environment AI does not read it.
        if (!deferEnvironmentAI && !reply.ContentBlocked)
            QuestManager?.FireEnvironmentAI(response, QuestContext);

        Debug.Log($"[RemoteAI] Received response ({response.responseType}): {processed.Message.narrative}");
        OnNarratorMessageReceived?.Invoke(currentMessage);
    }

    /// <summary>
    /// Calls the narrator function. A blocked request comes back as a one-line deflection
    /// marked ContentBlocked; any other failure as a null response.
    /// </summary>
    private async Task<Reply> CallNarrator(List<AIChatMessage> messages, string note, NarratorTurn turn, bool forceNarrative)
    {
        if (FunctionsCommunicator == null)
        {
            Debug.LogError("[RemoteAI] No functions communicator available");
            return default;
        }

        var wireMessages = new List<Dictionary<string, object>>(messages.Count + 1);
        foreach (AIChatMessage message in messages)
        {
            if (message == null) continue;
            wireMessages.Add(new Dictionary<string, object>
            {
                { "role", message.RoleString },
                { "content", message.narrative },
            });
        }
        // The rare-event note rides on this request only; it never enters the history.
        if (!string.IsNullOrEmpty(note))
            wireMessages.Add(new Dictionary<string, object> { { "role", "developer" }, { "content", note } });

        var callData = new Dictionary<string, object>
        {
            { "model", GameSettings.RemoteAIModelId },
            { "temperature", Temperature },
            { "messages", wireMessages },
        };
        if (QuestContext != null) callData["quest"] = QuestContext;
        if (turn != null) callData["turn"] = turn;
        if (forceNarrative) callData["forceNarrative"] = true;

        try
        {
            var result = await FunctionsCommunicator.CallFunction<NarratorFunctionResult>(FunctionName, callData);
            StructuredAIResponse response = result?.Response;
            if (response == null || !response.IsValid())
            {
                Debug.LogWarning("[RemoteAI] Empty response from the narrator");
                return default;
            }
            // A reply the server's screening deflected is shown, but is not story.
            return new Reply(response, result.Screening?.deflected == true);
        }
        catch (Exception ex) when (ContentBlockedException.TryUnwrap(ex, out ContentBlockedException blocked))
        {
            Debug.LogWarning($"[RemoteAI] Request blocked by moderation ({string.Join(",", blocked.Categories)})");
            return new Reply(new StructuredAIResponse
            {
                responseType = "Narrative",
                dialogueLines = new List<DialogueLine>
                {
                    new DialogueLine { text = "The narrator pauses, and the story takes another turn.", speaker = null },
                },
            }, true);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RemoteAI] Call failed: {ex.Message}");
            return default;
        }
    }

    /// <summary>Runs a turn and completes once its reply (or failure) is in.</summary>
    private Task AwaitTurn(Action send)
    {
        var done = new TaskCompletionSource<bool>();
        Action<AIChatMessage> onReply = null;
        Action onFailed = null;
        onReply = _ => Finish();
        onFailed = Finish;
        OnNarratorMessageReceived += onReply;
        OnAICallFailed += onFailed;
        send();
        return done.Task;

        void Finish()
        {
            OnNarratorMessageReceived -= onReply;
            OnAICallFailed -= onFailed;
            done.TrySetResult(true);
        }
    }

    [Serializable]
    private class NarratorFunctionResult
    {
        [JsonProperty("response")]
        public StructuredAIResponse Response { get; set; }

        [JsonProperty("screening")]
        public AIScreeningSummary Screening { get; set; }
    }
}
