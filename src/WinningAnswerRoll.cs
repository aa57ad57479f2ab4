/*
 * Timing and decision helpers for the flat DC 10 check rolled for a winning answer: when to nudge
 * the roll, who rolls, and which settle sting plays.
 */
using System;
using Syretec;

// The voting round's flat answer check.
public static class WinningAnswerRoll
{
	public const float NudgeAfterSeconds = 2.5f;
	public const float FigureBeatSeconds = 0.5f;
	public const float NudgeSeconds = 10f;
	public const float NudgeTalkSeconds = 1.4f;
	public const string NudgeKey = "voting.rollYourDie";
	public const string OutcomeContext = "answerOutcome";

	static readonly SkillCheck FlatCheck = new SkillCheck
	{
		difficultyClass = 10,
	};

	/// <summary>
	/// Uses whichever is later; landed at 1 s and figure at 3 s gives 3.5 s.
	/// </summary>
	public static float NudgeAt(float cardLandedAt, float figureShownAt)
	{
		return Math.Max(cardLandedAt + NudgeAfterSeconds, figureShownAt + FigureBeatSeconds);
	}

	public static bool Rolls(Answer winner, bool heroNameSet)
	{
		return heroNameSet && winner != null && !winner.ContainsDrawing;
	}

	public static string RollerContext(bool gridRound) => gridRound ? null : OutcomeContext;

	/// <summary>
	/// Null means no sting, as on grid rounds and critical rolls; otherwise the value is the
	/// check's success.
	/// </summary>
	public static bool? SettleSting(int roll, bool gridRound)
	{
		if (gridRound || FlatCheck.IsCritical(roll)) return null;
		return FlatCheck.IsSuccess(roll);
	}

	public static void PlaySettleSting(int face, bool gridRound)
	{
		if (SettleSting(face, gridRound) is bool success)
		{
			SkillCheckResultSound.Play(success);
		}
	}
}
