using System;
using System.Collections.Generic;
using System.IO;
using Syretec;
using UnityEngine;
using Xunit;

namespace Tests.Jobs
{
    public class LabyrinthDataTests
    {
        // Job 70: a phone creates a room from each starter template the editor offers; each draft is a copy of the
        // shipped room, listed as valid.
        [Fact]
        public void RoomEditorCreatesAValidDraftFromEachStarterTemplate()
        {
            string persistent = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "lab70-" + Guid.NewGuid().ToString("N")));
            EngineLoop.Reset();
            RoomAuthoringService.ResetInstance();
            Dictionary<string, object> state = null;
            var created = new List<string>();
            var bridge = new RoomEditorHostBridge(RoomAuthoringService.Instance,
                (path, value) => { state = (Dictionary<string, object>)value; return System.Threading.Tasks.Task.CompletedTask; });
            try
            {
                bridge.Refresh(true);
                foreach (var template in UserRoomTemplates.Starters)
                {
                    bridge.HandleCommand("phone1", new Dictionary<string, object>
                    {
                        ["action"] = "create", ["nonce"] = template.TemplateRoomId, ["templateRoomId"] = template.TemplateRoomId,
                    });
                    var result = (Dictionary<string, object>)state["lastResult"];
                    Assert.Equal(true, result["ok"]);
                    created.Add((string)result["roomId"]);
                }

                var drafts = ((List<object>)state["drafts"]).ConvertAll(d => (Dictionary<string, object>)d)
                    .FindAll(d => created.Contains((string)d["roomId"]));
                Assert.Equal(UserRoomTemplates.Starters.Count, drafts.Count);
                Assert.All(drafts, d => Assert.Equal(true, d["valid"]));
            }
            finally
            {
                bridge.Dispose();
                created.ForEach(RoomAuthoringService.Instance.DeleteDraft);
                RoomAuthoringService.ResetInstance();
                EngineLoop.Reset();
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistent);
            }
        }

        // A room's rule book: the first interact rule's action changes the var that the second rule's condition
        // reads; both matched when the player interacted, so the second one still runs and asks to consume.
        [Fact]
        public void InteractRulesAreMatchedBeforeAnyOfTheirActionsRun()
        {
            var logic = new RoomLogicData
            {
                rules = new List<RoomRule>
                {
                    new RoomRule
                    {
                        id = "pull", when = new RoomRuleTrigger { kind = RoomTriggerKind.Interact, objectId = "lever" },
                        actions = new List<RoomRuleAction> { new RoomRuleAction { kind = RoomActionKind.SetVar, name = "pulled", amount = 1 } },
                    },
                    new RoomRule
                    {
                        id = "firstPull", when = new RoomRuleTrigger { kind = RoomTriggerKind.Interact, objectId = "lever", consume = true },
                        conditions = new List<RoomRuleCondition> { new RoomRuleCondition { kind = RoomConditionKind.VarEquals, name = "pulled", value = 0 } },
                    },
                },
            };
            var behavior = new ScriptedRoomBehavior(new UserRoomDocument { room = new RoomData { roomId = "lab-rules" }, logic = logic });

            Assert.True(behavior.TryInterceptInteraction("p1", "lever", "use", null));
            Assert.False(behavior.TryInterceptInteraction("p1", "lever", "use", null));
        }
    }
}
