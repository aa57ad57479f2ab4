using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Makes a rolled event real: publishes the outcome's prompt and writes the event notice to
    /// the room so every machine settles on one outcome.
    /// </summary>
    public sealed class RandomEventPublisher
    {
        public RandomEventPublisher(RoomService roomService, System.Action<string> publishPrompt)
        {
            this.roomService = roomService;
            this.publishPrompt = publishPrompt;
        }

        private readonly RoomService roomService;
        private readonly System.Action<string> publishPrompt;

        public void Publish(RandomEventOutcome outcome)
        {
            // With no room there is nothing to share, so the prompt is not published either, which
            // keeps this machine in step with the others.
            if (roomService == null) return;

            publishPrompt?.Invoke(outcome.Prompt);
            // BestEffort delivery means a dropped write leaves other machines without the notice;
            // nothing here retries it.
            roomService.ApplyPatch(
                new Dictionary<string, object> { { "randomEvent", BuildNotice(outcome.Roll) } },
                MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        }

        public void Clear()
        {
            if (roomService == null) return;
            // Writing null under the key removes the notice from the room rather than storing an
            // empty value.
            roomService.ApplyPatch(
                new Dictionary<string, object> { { "randomEvent", null } },
                MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        }

        public static Dictionary<string, object> BuildNotice(RandomEventRoll roll)
        {
            RandomEventDefinition instance = roll.Definition;
            Dictionary<string, object> notice = new Dictionary<string, object>
            {
                { "number", roll.Number },
                { "id", instance.Id },
                { "title", roll.Title },
                { "description", roll.Description },
                { "rule", instance.IsRule },
            };
            // Enum-typed keys (lifetime), spelled exactly as the instance format names them.
            if (instance.RuleLifetime is { } lifetime)
                notice["scope"] = RandomEventJson.Spelling(lifetime);
            // Omitted when there is nothing to fill.
            if (roll.Params.Count > 0)
                notice["params"] =
                    roll.Params.ToDictionary(param => param.Key, param => (object)param.Value);
            // The number, title and description are sent already filled in the host's language, so
            // other machines show the host's wording.
            return notice;
        }
    }
}
