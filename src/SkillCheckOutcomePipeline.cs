using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;

/// <summary>
/// Outcome of a single roll attempt. Inputs are the reported value + optional
/// special effect — no roll generators required.
/// </summary>
public readonly struct SkillCheckAttemptResult
{
    public int ReportedValue { get; }
    public SkillGameSpecialEffect SpecialEffect { get; }

    public SkillCheckAttemptResult(int reportedValue, SkillGameSpecialEffect specialEffect)
    {
        ReportedValue = reportedValue;
        SpecialEffect = specialEffect;
    }

    public bool IsNatural20()
    {
        // A roll counts as natural 20 only when no special effect applied; a 20 reached through an
        // effect does not qualify.
        return SpecialEffect == SkillGameSpecialEffect.Normal && ReportedValue == 20;
    }

    public int GetSuccessContribution(SkillCheck skillCheck)
    {
        // A null check contributes nothing, so every attempt scores zero.
        if (skillCheck == null || !skillCheck.IsSuccess(ReportedValue))
        {
            return 0;
        }

        // Natural 20 and a dart bullseye count double; e.g. one bullseye pass alone meets the two
        // passes needed for three or four players.
        if (IsNatural20() || SpecialEffect == SkillGameSpecialEffect.DartBullseye)
        {
            return 2;
        }

        return 1;
    }

    public SkillCheckResultSlot.SlotState GetSlotState(SkillCheck skillCheck)
    {
        return SkillCheckResultSlot.GetStateForResult(
            skillCheck != null && skillCheck.IsSuccess(ReportedValue),
            IsNatural20());
    }
}

public static class SkillCheckOutcomePipeline
{
    public static int GetRequiredPassesForSuccess(int playerCount)
    {
        if (playerCount <= 0) return 0;
        // Half the players rounded up: 3 players need 2, 4 need 2, 5 need 3.
        return (int)Math.Ceiling(playerCount / 2.0);
    }

    public static bool CalculateOverallSuccess(IEnumerable<SkillCheckAttemptResult> allResults, int playerCount, SkillCheck check)
    {
        // Only exactly zero is rejected; a negative count needs zero passes and so succeeds.
        if (playerCount == 0) return false;

        var results = allResults != null ? allResults.ToList() : new List<SkillCheckAttemptResult>();
        int totalSuccessValue = results.Sum(r => r.GetSuccessContribution(check));
        return totalSuccessValue >= GetRequiredPassesForSuccess(playerCount);
    }

    /// <summary>
    /// Representative value for the overall outcome: the highest passing roll on
    /// success, the lowest failing roll otherwise.
    /// </summary>
    public static int GetRepresentativeRoll(
        IReadOnlyList<SkillCheckAttemptResult> allResults,
        int playerCount,
        SkillCheck check)
    {
        if (allResults == null || allResults.Count == 0)
        {
            // With no results a fixed 10 is returned instead of a roll.
            return 10;
        }

        if (allResults.Count == 1)
        {
            // A single result is returned as is, without checking pass or fail.
            return allResults[0].ReportedValue;
        }

        if (CalculateOverallSuccess(allResults, playerCount, check))
        {
            // Max throws if no result passes the check, e.g. when overall success came from
            // contributions but check is null; success implies at least one passing value
            // otherwise.
            return allResults.Where(r => check != null && check.IsSuccess(r.ReportedValue)).Max(r => r.ReportedValue);
        }

        // If every result passes yet overall success was false (too few passes for the player
        // count), the lowest roll overall is used instead.
        return allResults.Where(r => check == null || !check.IsSuccess(r.ReportedValue)).Select(r => r.ReportedValue).DefaultIfEmpty(allResults.Min(r => r.ReportedValue)).Min();
    }
}
