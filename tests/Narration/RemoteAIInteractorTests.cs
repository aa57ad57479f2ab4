using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;
using Xunit;

namespace Tests.Narration
{
    public class RemoteAIInteractorTests
    {
        [Fact]
        public void FailedTurnIsResentOnRetryAndItsReplyInstalled()
        {
            var ai = new GameObject("GameManager").AddComponent<RemoteAIInteractor>();
            var functions = new MockFunctionsCommunicator();
            ai.FunctionsCommunicator = functions;
            ai.SetUpLLM();
            ai.SetQuestContext(new NarratorQuestContext("Ada", "The lost cat", "Find the cat", null, 10));

            int failures = 0;
            AIChatMessage received = null;
            ai.OnAICallFailed += () => failures++;
            ai.OnNarratorMessageReceived += m => received = m;

            // The next call throws, so this send fails once: one failure and no current message.
            functions.SetNextException(new Exception("offline"));
            ai.SendMessageToLLM("I open the door");
            Assert.Equal(1, failures);
            Assert.Null(ai.currentMessage);

            // Queued for the retried call, which is the second call made.
            functions.EnqueueResponse(new Dictionary<string, object>
            {
                ["response"] = new StructuredAIResponse
                {
                    responseType = "Narrative",
                    dialogueLines = new List<DialogueLine> { new DialogueLine { text = "The door creaks open." } },
                },
            });
            // Retry resends the failed turn rather than asking for new input.
            ai.OnRetryPressed();

            Assert.Equal("The door creaks open.", received?.narrative);
            Assert.Same(received, ai.currentMessage);
            Assert.Equal("Narrative", ai.LastStructuredResponse.responseType);

            // The resent request carried the player's turn and the quest.
            var call = functions.Calls[1];
            Assert.Equal(RemoteAIInteractor.FunctionName, call.FunctionName);
            // The player's turn must be the last message sent.
            var messages = (List<Dictionary<string, object>>)call.CallData["messages"];
            Assert.Equal("I open the door", messages[messages.Count - 1]["content"]);
            Assert.Same(ai.QuestContext, call.CallData["quest"]);

            IReadOnlyList<AIChatMessage> history = ai.GetChatHistorySnapshot();
            Assert.Equal(AIRole.Assistant, history[history.Count - 1].role);
            // Exactly two calls: the failed one and its retry. A successful retry sends nothing
            // more.
            Assert.Equal(2, functions.CallCount);
        }
    }
}
