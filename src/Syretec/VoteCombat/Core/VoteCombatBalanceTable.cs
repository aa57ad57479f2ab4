/*
 * Lookup and validation for the per-party-size balance rows. For returns the exact row for a party
 * size, falls back to the nearest row below it, and clamps to the smallest or largest row when the
 * size lies outside the table. For only skips null rows and does not validate. TryValidate
 * requires exactly one row for each size 1..8, with in-range values that never decrease as the
 * party grows; Validate throws TryValidate's message as an ArgumentException.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
/// <summary>Validated lookup table for encounter scale rows.</summary>
    public static class VoteCombatBalanceTable
    {
        public const int MinPartySize = 1;
        public const int MaxPartySize = 8;

        public static BalanceRow For(IReadOnlyList<BalanceRow> rows, int partySize)
        {
            if (rows == null || rows.Count == 0)
            {
                throw new ArgumentException("Balance table has no rows.", nameof(rows));
            }

            // The first pass returns any exact match; otherwise it remembers the rows with the
            // smallest and largest party size.
            BalanceRow lower = null;
            BalanceRow upper = null;
            foreach (var row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                if (row.PartySize == partySize)
                {
                    return row;
                }

                if (lower == null || row.PartySize < lower.PartySize)
                {
                    lower = row;
                }

                if (upper == null || row.PartySize > upper.PartySize)
                {
                    upper = row;
                }
            }

            // Reached only when every row is null.
            if (lower == null)
            {
                throw new ArgumentException("Balance table has only null rows.", nameof(rows));
            }

            // A size below the table clamps to the smallest row, and a size above it clamps to the
            // largest.
            if (partySize < lower.PartySize)
            {
                return lower;
            }

            if (partySize > upper.PartySize)
            {
                return upper;
            }

            // Between rows, this picks the largest party size below the request. With rows 2, 4
            // and 6, a request of 5 returns the row for 4, and a request of 3 returns the row for
            // 2.
            var previous = lower;
            foreach (var row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                if (row.PartySize < partySize && row.PartySize > previous.PartySize)
                {
                    previous = row;
                }
            }

            return previous;
        }

        public static void Validate(IReadOnlyList<BalanceRow> rows)
        {
            if (!TryValidate(rows, out string error))
            {
                throw new ArgumentException(error, nameof(rows));
            }
        }

        public static bool TryValidate(IReadOnlyList<BalanceRow> rows, out string error)
        {
            if (rows == null || rows.Count == 0)
            {
                error = "Balance table has no rows.";
                return false;
            }

            var byParty = new Dictionary<int, BalanceRow>();
            foreach (var row in rows)
            {
                if (row == null)
                {
                    error = "Balance table contains a null row.";
                    return false;
                }

                // Duplicate party sizes are rejected before any range check runs.
                if (byParty.ContainsKey(row.PartySize))
                {
                    error = $"Balance table has two rows for party size {row.PartySize}.";
                    return false;
                }

                byParty[row.PartySize] = row;
            }

            BalanceRow previous = null;
            // Sizes are walked in ascending order so each row can be compared with the row for the
            // next smaller size.
            for (int partySize = MinPartySize; partySize <= MaxPartySize; partySize++)
            {
                if (!byParty.TryGetValue(partySize, out var row))
                {
                    error = $"Balance table is missing party size {partySize}.";
                    return false;
                }

                // For example, party 3 allows 1 to 3 enemies.
                if (row.EnemyCount < 1 || row.EnemyCount > partySize)
                {
                    error = $"Party {partySize}: enemy count {row.EnemyCount} must be within 1..{partySize}.";
                    return false;
                }

                if (row.TierSlots.Count != row.EnemyCount)
                {
                    error = $"Party {partySize}: {row.TierSlots.Count} tier slots for {row.EnemyCount} enemies.";
                    return false;
                }

                if (row.HpMult <= 0f)
                {
                    error = $"Party {partySize}: hpMult must be positive.";
                    return false;
                }

                if (row.DamageBonus < 0)
                {
                    error = $"Party {partySize}: damage bonus must not be negative.";
                    return false;
                }

                // Per the message, hands cap at 3 because the display shows at most three cards
                // per column.
                if (row.PlayerHand > 3 || row.EnemyHand > 3)
                {
                    error = $"Party {partySize}: a hand past {3} cards (the TV shows at most {3} a column).";
                    return false;
                }

                if (row.PlayerHand < 1 || row.EnemyHand < 1)
                {
                    error = $"Party {partySize}: hands must hold at least one card.";
                    return false;
                }

                // For example, 1 enemy allows an enemy hand of at most 2. From 2 enemies up, the
                // 3-card cap is the tighter limit.
                if (row.EnemyHand > 2 * row.EnemyCount)
                {
                    error = $"Party {partySize}: enemy hand {row.EnemyHand} exceeds 2 × {row.EnemyCount} enemies.";
                    return false;
                }

                if (row.MatchupChance < 0 || row.MatchupChance > 100)
                {
                    error = $"Party {partySize}: matchup chance must be a percentage.";
                    return false;
                }

                // Each scale value may stay level or grow from one party size to the next, but
                // never drop.
                if (previous != null)
                {
                    if (row.EnemyCount < previous.EnemyCount)
                    {
                        error = $"Party {partySize}: enemy count decreases.";
                        return false;
                    }

                    if (row.HpMult < previous.HpMult)
                    {
                        error = $"Party {partySize}: hpMult decreases.";
                        return false;
                    }

                    if (row.DamageBonus < previous.DamageBonus)
                    {
                        error = $"Party {partySize}: damage bonus decreases.";
                        return false;
                    }

                    if (row.PlayerHand < previous.PlayerHand)
                    {
                        error = $"Party {partySize}: player hand shrinks.";
                        return false;
                    }

                    if (row.EnemyHand < previous.EnemyHand)
                    {
                        error = $"Party {partySize}: enemy hand shrinks.";
                        return false;
                    }

                    if (row.MatchupChance < previous.MatchupChance)
                    {
                        error = $"Party {partySize}: matchup chance decreases.";
                        return false;
                    }
                }

                previous = row;
            }

            // All of 1..8 were found by this point, so any extra key must lie outside that range;
            // a row for size 9 makes 9 keys.
            if (byParty.Count != MaxPartySize)
            {
                error = $"Balance table has rows outside party sizes {MinPartySize}..{MaxPartySize}.";
                return false;
            }

            // On success, error is set to null.
            error = null;
            return true;
        }
    }
}
