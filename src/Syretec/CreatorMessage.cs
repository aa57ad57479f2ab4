using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Platform-neutral, token-shaped creator/player error payload for the portable authoring contracts
    /// (<see cref="QuestValidator"/>, Workshop publish).
    ///
    /// Core issues a stable <see cref="Key"/> plus neutral <see cref="Params"/> and never resolves user-facing
    /// language. Each UI/transport layer localizes lazily at render/display time.
    /// </summary>
    public sealed class CreatorMessage
    {
        /// <summary>
        /// Stable translation key (e.g. <c>"ugcTermsRequired"</c>). Resolved lazily by the UI/transport
        /// shell; core never embeds user-facing text.
        /// </summary>
        public readonly string Key;

        private readonly Dictionary<string, object> parameters =
            new Dictionary<string, object>(StringComparer.Ordinal);

        /// <param name="key">Stable translation key.</param>
        /// <param name="parameters">
        /// Named, neutral parameters for <c>{placeholder}</c> substitution. Values should already be
        /// stable/neutral (ids, names, counts); the shell applies locale-specific formatting at render time.
        /// </param>
        public CreatorMessage(string key, params (string name, object value)[] parameters)
        {
            // Null keys are rejected here so that every later wire or log form always has a key to
            // carry.
            Key = key ?? throw new ArgumentNullException(nameof(key));
            foreach ((string name, object value) in parameters)
            {
                // A repeated name overwrites the earlier value, so the last pair given for that
                // name is the one kept.
                this.parameters[name] = WireValue(value);
            }
        }

        /// <summary>Named parameters for <c>{placeholder}</c> substitution at the shell.</summary>
        public IReadOnlyDictionary<string, object> Params => parameters;

        /// <summary>
        /// Transport-agnostic wire shape: <c>{ "key", "params" }</c>, with zero user-facing language.
        /// <c>params</c> is omitted when empty.
        /// </summary>
        public Dictionary<string, object> ToWire()
        {
            var wire = new Dictionary<string, object>
            {
                ["key"] = Key,
            };
            if (parameters.Count > 0)
            {
                // A copy is handed out, so changing the returned wire map never changes this
                // message's parameters.
                wire["params"] = new Dictionary<string, object>(parameters);
            }
            return wire;
        }

        /// <summary>
        /// Debug/test formatting only (key plus parameters) — NOT localized user-facing text. Locale resolution
        /// belongs in the UI/transport shell. Non-string values are formatted with the invariant culture.
        /// </summary>
        public override string ToString()
        {
            // With no parameters the debug form is just the key, for example "draftNotFound".
            if (parameters.Count == 0)
            {
                return Key;
            }
            // For example key "uploadInvalid" with count 3 formats as "uploadInvalid {count=3}".
            return Key + " {" + string.Join(", ", parameters.Select(p =>
                FormattableString.Invariant($"{p.Key}={p.Value}"))) + "}";
        }

        /// <summary>
        /// Null becomes an empty string, and strings and numeric primitives pass through unchanged.
        /// Anything else is flattened to an invariant-culture string, so the wire holds no
        /// locale-dependent values.
        /// </summary>
        private static object WireValue(object value) => value switch
        {
            null => "",
            string or int or long or float or double => value,
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}
