using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// The signed-in account's loadout: one dice style and a list of account item keys.
    /// <para><c>DiceStyle</c> null leaves the die as it is.</para>
    /// </summary>
    public sealed class AccountLoadout
    {
        public static readonly AccountLoadout Empty = new AccountLoadout(null, Array.Empty<string>());

        public AccountLoadout(string diceStyle, IReadOnlyList<string> accountItems)
        {
            // An empty string is stored as null, so ToWire never writes an empty "diceStyle".
            DiceStyle = string.IsNullOrEmpty(diceStyle) ? null : diceStyle;
            // A null list becomes empty, so callers can read Count without a null check.
            AccountItems = accountItems ?? Array.Empty<string>();
        }

        /// <summary>The die's look (an account dice-style id); null = default.</summary>
        public string DiceStyle { get; }

        /// <summary>Account item keys whose starting items AccountStartingItems grants once per session.</summary>
        public IReadOnlyList<string> AccountItems { get; }

        /// <summary>
        /// Wire form: <c>{ "diceStyle": "...", "accountItems": [ ... ] }</c> —
        /// each key omitted when it has no value, so a default Loadout is just <c>{ }</c>.
        /// </summary>
        public Dictionary<string, object> ToWire()
        {
            var wire = new Dictionary<string, object>();
            if (DiceStyle != null) wire["diceStyle"] = DiceStyle;
            // Copies the keys into a List<object> so the wire value is a plain list, detached from
            // the loadout.
            if (AccountItems.Count > 0) wire["accountItems"] = new List<object>(AccountItems);
            return wire;
        }
    }

    /// <summary>
    /// Every player's declared <see cref="AccountLoadout"/>, keyed by player id.
    /// <see cref="Of"/> reports <c>Empty</c> for unknown ids rather than null.
    /// </summary>
    public sealed class AccountLoadouts
    {
        /// <summary>
        /// Ordinal comparison, so ids differing only in case are different players.
        /// </summary>
        private readonly Dictionary<string, AccountLoadout> byPlayer =
            new Dictionary<string, AccountLoadout>(StringComparer.Ordinal);

        /// <summary>Fires (with the player id) when a loadout is stored under that id.</summary>
        public event Action<string> Declared;

        /// <summary>Stores (or replaces) a player's declared loadout; null/empty id is ignored, null loadout means none.</summary>
        public void Set(string playerId, AccountLoadout loadout)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            byPlayer[playerId] = loadout ?? AccountLoadout.Empty;
            // Fires on every Set, including a replacement with the same loadout.
            // AccountStartingItems relies on this to pay late declarations.
            Declared?.Invoke(playerId);
        }

        /// <summary>A player's loadout, or <see cref="AccountLoadout.Empty"/> when none (or unknown id).</summary>
        public AccountLoadout Of(string playerId)
        {
            return playerId != null && byPlayer.TryGetValue(playerId, out AccountLoadout loadout) ? loadout : AccountLoadout.Empty;
        }

        /// <summary>
        /// The wire forms of the given players' loadouts, keyed by player id. Ids that never
        /// declared a loadout are absent.
        /// </summary>
        /// <param name="playerIds">The players whose loadouts to include.</param>
        /// <returns>A fresh dictionary, or null when none of those ids has a declared loadout.</returns>
        public Dictionary<string, object> ToWire(IEnumerable<string> playerIds)
        {
            Dictionary<string, object> result = null;
            // A null sequence gives null, the same as no declared ids, never an empty dictionary.
            if (playerIds == null) return null;
            foreach (string playerId in playerIds)
            {
                if (playerId != null && byPlayer.TryGetValue(playerId, out AccountLoadout loadout))
                {
                    result ??= new Dictionary<string, object>();
                    result[playerId] = loadout.ToWire();
                }
            }
            return result;
        }
    }
}
