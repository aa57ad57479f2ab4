/*
 * Deserializes a JSON AI reply holding a response type string and a list of dialogue lines, and
 * maps the string to an enum.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Syretec
{
    /// <summary>
    /// Structured AI response format
    /// </summary>
    [Serializable]
    public class StructuredAIResponse
    {
        [JsonProperty("responseType")]
        public string responseType;

        [JsonProperty("dialogueLines")]
        public List<DialogueLine> dialogueLines;

        [JsonIgnore]
        public StructuredResponseType ResponseType => GetResponseType();

        public StructuredResponseType GetResponseType()
        {
            switch (responseType)
            {
                case "Narrative": return StructuredResponseType.Narrative;
                case "SkillCheck": return StructuredResponseType.SkillCheck;
                // Null or unrecognized type strings map to Narrative, so classification never
                // fails.
                default: return StructuredResponseType.Narrative;
            }
        }

        /// <summary>
        /// Validate response
        /// </summary>
        public bool IsValid()
        {
            // Only the dialogue list is checked; responseType is not validated.
            return dialogueLines != null && dialogueLines.Count > 0;
        }
    }
}
