using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using UnityEngine;
using LLMUnity;
using Syretec;

namespace Syretec
{
    /// <summary>
    /// Local LLM implementation backed by an LLMCharacter.
    /// </summary>
    public class LocalAIInteractor : MonoBehaviour, IAIInteractor
    {
        [SerializeField]
        private LLMManager llmManager;

        [SerializeField]
        private LLMCharacter llmCharacter;

        [Header("LLM Reference")]
        /// <summary>
        /// LLM GameObject.
        /// </summary>
        [SerializeField]
        public LLM llm;

        /// <summary>Whether dice rolls are recorded in the history.</summary>
        private bool useDiceRolls;

        /// <summary>The quest context line currently in the history, or null.</summary>
        private string questLine;

        /// <inheritdoc />
        public AIChatMessage currentMessage { get; set; }

        /// <inheritdoc />
        public event Action<bool> OnQuestEnded;

        /// <inheritdoc />
        public event Action OnAICallFailed;

        /// <inheritdoc />
        public event Action<AIChatMessage> OnNarratorMessageReceived;

        /// <inheritdoc />
        public Action<string, InworldVoiceSettings> NotifyTTSToPrepareAudio { get; set; }

        /// <inheritdoc />
        public RandomEventNarratorNotes RandomEventNotes { get; set; }

        /// <inheritdoc />
        public void OnRetryPressed()
        {
            // Local provider has nothing durable to retry.
        }

        private void Awake()
        {
            if (llmCharacter == null)
            {
                llmCharacter = GetComponent<LLMCharacter>();

                if (llmCharacter == null)
                {
                    Debug.LogError("LLMCharacter component not found! Please add it to the same GameObject.");
                }
            }
        }

        /// <inheritdoc />
        public void SetUpLLM()
        {
            Debug.Log("[Local AI] Setting up LLM");
            // Clear any existing state
            currentMessage = null;
            questLine = null;
            // The quest line is dropped with the history so SetQuestContext does not try to remove
            // a line that is no longer there.
            history.Clear();
        }

        /// <inheritdoc />
        public async Task SetPrompt(string prompt)
        {
            if (llmCharacter == null)
            {
                return;
            }

            UnityEngine.Debug.Log("[Local AI] Setting Prompt");

            string promptWithTools = prompt;
            // lets cache the prompt, so we don't have to re-run
            llmCharacter.cachePrompt = true;
            // Set the prompt
            llmCharacter.SetPrompt(promptWithTools, true);
            // Add to history so PromptManager.SaveState captures it
            history.Add(new AIChatMessage(AIRole.System, promptWithTools));

            // Warmup is awaited so callers that await SetPrompt only proceed once the model has
            // processed the prompt.
            await llmCharacter.Warmup();
        }

        /// <inheritdoc />
        public void SetQuestContext(NarratorQuestContext quest)
        {
            if (quest == null || llmCharacter == null)
            {
                return;
            }

            // The local shadows the field; the field still holds the previous line until it is
            // replaced below.
            string questLine = $"The player is {quest.PlayerName}. Their quest: {quest.Title}, {quest.Description}.";
            if (!string.IsNullOrEmpty(quest.Brief))
            {
                questLine += "\n" + quest.Brief;
            }
            // Re-defining the quest drops the outdated line first.
            var replaced = this.questLine;
            if (replaced != null)
            {
                // The old line is removed both from the saved history and from the model's own
                // chat, so neither keeps two quest contexts.
                history.RemoveAll(m => m.role == AIRole.System && m.narrative == replaced);
                llmCharacter.chat.RemoveAll(m => m.content == replaced);
            }

            this.questLine = questLine;
            AddMessageToHistory(questLine, AIRole.System);
        }

        /// <inheritdoc />
        public void AddMessageToHistory(string message, AIRole role = AIRole.System)
        {
            if (llmCharacter == null)
            {
                return;
            }

            // Every role goes to the model as an AI message, while the history keeps the role
            // passed in.
            llmCharacter.AddAIMessage(message); // Some models treat AddPlayerMessage as a System message.
            history.Add(new AIChatMessage(role, message));
        }

        /// <inheritdoc />
        public bool TryRemoveLastMessageFromHistory(AIRole role, out string removedContent)
        {
            removedContent = null;

            if (history == null || history.Count == 0)
            {
                return false;
            }

            // Scans from the newest entry and removes only the most recent message of that role;
            // the model's own chat is left as it is.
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
            if (history == null)
            {
                return Array.Empty<AIChatMessage>();
            }

            // A copy, so callers can iterate while turns keep adding to the history.
            return new List<AIChatMessage>(history);
        }

        /// <inheritdoc />
        public void SetCurrentMessage(AIChatMessage message, bool shouldPrepareTTSAudio = true)
        {
            currentMessage = message;
            // Without dialogue lines or a listener nothing is prepared, but the message is still
            // set as current.
            if (!shouldPrepareTTSAudio || message?.DialogueLines == null || NotifyTTSToPrepareAudio == null)
            {
                return;
            }

            foreach (var line in message.DialogueLines)
            {
                if (!string.IsNullOrEmpty(line?.text))
                {
                    NotifyTTSToPrepareAudio(line.text, null);
                }
            }
        }

        /// <inheritdoc />
        public async void SendMessageToLLM(string message, AIRole role = AIRole.User, int? diceRoll = null,
            string authoritativeNote = null, bool forceNarrative = false, bool deferEnvironmentAI = false)
        {
            if (llmCharacter == null)
            {
                return;
            }

            // Cleared before the await so nothing reads the previous reply as the answer to this
            // turn.
            currentMessage = null;

            // Add message to history for context persistence
            history.Add(new AIChatMessage(role, message));

            // Record the dice roll so reloading replays the context the AI saw.
            if (useDiceRolls && diceRoll != null)
            {
                // Dice rolls are recorded only when useDiceRolls is set, and nothing in this class
                // sets it.
                history.Add(new AIChatMessage(AIRole.Developer, $"Dice Roll: {diceRoll}"));
            }

            // The note is stored as its own developer entry and also appended to the turn, e.g.
            // "Attack\nThe goblin is asleep".
            bool hasAuthority = !string.IsNullOrEmpty(authoritativeNote);
            if (hasAuthority)
            {
                history.Add(new AIChatMessage(AIRole.Developer, authoritativeNote));
            }

            // The authoritative note goes along with the turn.
            string turn = hasAuthority ? $"{message}\n{authoritativeNote}" : message;
            // A due rare-event note rides along on this turn only.
            string note = RandomEventNotes?.Note();
            // When a note is due the exchange isn't added to the model's chat by Chat; it is
            // re-added below without the note.
            string response = await llmCharacter.Chat(WithRandomEventNote(turn, note), null, null, note == null);
            // A failed request adds nothing, so the turn is lost from the model's memory when a
            // note was sent.
            if (note != null && response != null)
            {
                // The note is operating instructions, never shown, so it must not linger in the
                // LLM's own memory; the player's narrated turn stays.
                llmCharacter.AddPlayerMessage(turn);
                llmCharacter.AddAIMessage(response);
            }

            // Check for tool call first
            bool wasToolCall = TryHandleToolCall(response);
            // A tool call ends the quest before the reply is shown, stored, or the note marked
            // delivered, so the note stays due.
            if (wasToolCall)
            {
                return; // Quest ended, no need to process further
            }

            // Process only real responses (null means the request failed - don't label it as silence)
            if (!string.IsNullOrEmpty(response))
            {
                SetCurrentMessage(new NarrativeMessage(response));
                // Add AI response to history for context persistence
                history.Add(new AIChatMessage(AIRole.Assistant, response));
                // The note counts as delivered only after a non-empty reply; a null note is also
                // passed on here.
                RandomEventNotes?.Delivered(note);
                Debug.Log($"[LocalLLM] Received response: {response}");
                OnNarratorMessageReceived?.Invoke(currentMessage);
            }
            else if (response == null)
            {
                OnAICallFailed?.Invoke();
            }
        }

        /// <inheritdoc />
        public void RequestNarration(NarratorTurn turn)
        {
            string instruction;
            // Unknown or null kinds and unknown combat results all fall back to a plain "what
            // happens next" instruction.
            switch (turn?.Kind)
            {
                case "questStart":
                    instruction = "The party has defined their quest. Open the scene and begin playing in character.";
                    break;
                case "combatAftermath":
                    switch (turn.Result)
                    {
                        case "win":
                            instruction = "The players won the fight. Narrate the immediate aftermath and the next scene. Don't ask questions.";
                            break;
                        case "loss":
                            instruction = "The players have been defeated in combat, but the adventure continues: they wake up beaten but alive, in the same place. Narrate the humiliating aftermath, then the next scene. The quest is NOT over: do not end it, do not declare their failure final. Don't ask questions.";
                            break;
                        case "flee":
                            instruction = "The players fled from combat. Their opponents are still alive and still out there. Narrate the escape and where the party catches its breath, then the next scene. Don't ask questions.";
                            break;
                        default:
                            instruction = "Narrate what happens next.";
                            break;
                    }
                    break;
                default:
                    instruction = "Narrate what happens next.";
                    break;
            }

            // Sent as a developer turn, so the instruction goes into the history with that role.
            SendMessageToLLM(instruction, AIRole.Developer);
        }

        /// <inheritdoc />
        public async Task<PreparedNarration> RequestFollowUpNarrationAsync(
            string developerDirective,
            CancellationToken cancellationToken = default)
        {
            if (llmCharacter == null || string.IsNullOrWhiteSpace(developerDirective))
            {
                return null;
            }

            // Checked before and after the model call; the call itself isn't cancelled, so a late
            // cancel discards a finished reply.
            cancellationToken.ThrowIfCancellationRequested();

            // The exchange isn't kept here: the prepared narration delivered later adds directive and
            // reply, and the note must not land inside it.
            string note = RandomEventNotes?.Note();
            // The false flag keeps this exchange out of the model's chat; InstallFollowUpMessage
            // adds it later without the note.
            string response = await llmCharacter.Chat(WithRandomEventNote(developerDirective, note), null, null, false);
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            NotifyTTSToPrepareAudio?.Invoke(response, null);
            return PreparedNarration.FromText(response, developerDirective, note);
        }

        /// <inheritdoc />
        public Task<PreparedNarration> RequestEndingNarrationAsync(
            QuestState ending,
            CancellationToken cancellationToken = default)
        {
            // Local mode prepares no ending narration.
            return Task.FromResult<PreparedNarration>(null);
        }

        /// <inheritdoc />
        public void InstallFollowUpMessage(PreparedNarration narration)
        {
            if (narration == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(narration.Directive))
            {
                history.Add(new AIChatMessage(AIRole.Developer, narration.Directive));
                // The directive goes to the model as a player message, matching how
                // SendMessageToLLM re-adds turns.
                llmCharacter?.AddPlayerMessage(narration.Directive);
            }

            // Keeping the follow-up in the history here makes the narrator remember it across turns and sessions.
            history.Add(new AIChatMessage(AIRole.Assistant, narration.Message.narrative));
            llmCharacter?.AddAIMessage(narration.Message.narrative);

            currentMessage = narration.Message;
            // The note is marked delivered only once the narration is installed, not when it was
            // prepared.
            RandomEventNotes?.Delivered(narration.Note);
        }

        /// <summary>
        /// Puts the rare-event note on the LLM's turn when one is due.
        /// </summary>
        /// <param name="chat">The player's message or the developer's directive.</param>
        /// <param name="randomEventNote">The chance note from RandomEventNarratorNotes, or null.</param>
        /// <returns>The chat, with the note appended when one is present.</returns>
        private static string WithRandomEventNote(string chat, string randomEventNote)
        {
            return string.IsNullOrEmpty(randomEventNote) ? chat : chat + "\n" + randomEventNote;
        }

        /// <inheritdoc />
        public void Teardown()
        {
            // Stopping any coroutines if needed
            if (llmCharacter != null)
            {
                llmCharacter.StopAllCoroutines();
            }
        }

        /// <summary>
        /// Checks if response contains a tool call (end_quest) and handles it.
        /// </summary>
        /// <param name="text">Model response to inspect.</param>
        /// <returns>True if a quest-ending tool call was handled.</returns>
        private bool TryHandleToolCall(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Check for structured JSON first (more reliable)
            Match jsonMatch = Regex.Match(text, @"""success""\s*:\s*(true|false)", RegexOptions.IgnoreCase);

            if (jsonMatch.Success)
            {
                // The match is case-insensitive, so it is lowercased before comparing; "TRUE" ends
                // the quest as a success.
                bool success = jsonMatch.Groups[1].Value.ToLower() == "true";
                HandleQuestEnd(success);
                return true;
            }

            // Fallback: Check for simple text-based tool call like end_quest(true)
            Match toolMatch = Regex.Match(text, @"end_quest\s*\(\s*(true|false)\s*\)", RegexOptions.IgnoreCase);
            if (toolMatch.Success)
            {
                bool success = toolMatch.Groups[1].Value.ToLower() == "true";
                HandleQuestEnd(success);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles quest end by firing event.
        /// </summary>
        /// <param name="success">Whether the quest completed successfully.</param>
        private void HandleQuestEnd(bool success)
        {
            Debug.Log($"[LocalLLM] Quest ended. Success = {success}");
            OnQuestEnded?.Invoke(success);
        }

        /// <inheritdoc />
        public Task HandleChoiceSelected(int choiceIndex)
        {
            // Local LLM doesn't use choice selection the same way Inworld does
            Debug.Log($"[LocalLLM] HandleChoiceSelected called with index {choiceIndex} - not supported in local mode");
            // Treat as a player message
            SendMessageToLLM($"I choose option {choiceIndex + 1}");
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task ResolveSkillCheck(int roll, SkillCheck skillCheck)
        {
            // Without a skill check the roll is judged against a default difficulty of 10, e.g. 9
            // fails and 10 succeeds.
            bool success = skillCheck?.IsSuccess(roll) ?? roll >= 10;
            string outcomeText = skillCheck?.GetOutcomeLabel(roll) ?? (success ? "Success" : "Failure");
            string skill = skillCheck?.skill ?? "Skill Check";
            int dc = skillCheck?.difficultyClass ?? 10;

            Debug.Log($"[LocalLLM] ResolveSkillCheck: {skill} DC {dc}, rolled {roll} - {outcomeText}");

            // Send the skill check result to the LLM
            SendMessageToLLM($"[Skill Check Result: {skill} DC {dc}, Rolled {roll} - {outcomeText}]", AIRole.Developer);
            return Task.CompletedTask;
        }

        /// <summary>
        /// History of messages exchanged with the LLM.
        /// Public for PromptManager to read/write for save/load functionality.
        /// </summary>
        public List<AIChatMessage> history = new List<AIChatMessage>();

    }
}
