using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Syretec
{
    /// <summary>Server judgement on a hall-of-heroes drawing submission.</summary>
    public sealed class HallOfHeroesSubmitResult
    {
        public const string StatusOk = "ok";
        public const string StatusRateLimited = "rateLimited";

        [JsonProperty("status")]
        public string Status;

        /// <summary>The player's stone after the submission.</summary>
        [JsonProperty("stone")]
        public long Stone;

        [JsonProperty("neighbors")]
        public List<HallOfHeroesNeighbor> Neighbors = new List<HallOfHeroesNeighbor>();

        // Status "ok" plus a stone on the books is success.
        public bool Succeeded => Status == StatusOk && Stone > 0;
    }

    /// <summary>
    /// A neighbouring entry returned with a hall-of-heroes submission.
    /// </summary>
    public sealed class HallOfHeroesNeighbor
    {
        [JsonProperty("stone")]
        public long Stone;

        [JsonProperty("url")]
        public string Url;
    }

    /// <summary>
    /// Thin client for the hall-of-heroes submit cloud function. The PNG rides
    /// as base64 because the callable JSON contract has no binary type.
    /// </summary>
    public sealed class HallOfHeroesClient
    {
        /// <summary>The cloud function name.</summary>
        public const string SubmitFunction = "submitHallOfHeroesDrawing";

        private readonly IFunctionsCommunicator functions;

        public HallOfHeroesClient(IFunctionsCommunicator functions)
        {
            // Fails at construction rather than on the first submit.
            this.functions = functions
                             ?? throw new ArgumentNullException(nameof(functions));
        }

        /// <summary>
        /// Idempotency key the caller binds to one drawing. Generate it ONCE
        /// per drawing and reuse it across every submit retry.
        /// </summary>
        public static string NewSubmissionId()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        public Task<HallOfHeroesSubmitResult> SubmitAsync(string submissionId, byte[] png)
        {
            if (string.IsNullOrEmpty(submissionId))
            {
                // Checked before any encoding so an invalid call never reaches the network.
                throw new ArgumentException("a submission id", nameof(submissionId));
            }
            if (png == null || png.Length == 0)
            {
                throw new ArgumentException("a drawing", nameof(png));
            }
            // Keys must match the cloud function's parameter names. The base64 encoding grows the
            // payload by about a third; for example, a 3000-byte PNG becomes 4000 characters.
            var data = new Dictionary<string, object>
            {
                {"submissionId", submissionId},
                {"png", Convert.ToBase64String(png)},
            };
            return functions.CallFunction<HallOfHeroesSubmitResult>(SubmitFunction, data);
        }
    }
}
