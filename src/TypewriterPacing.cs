using UnityEngine;
using Febucci.UI;

/// <summary>
/// Paces a <see cref="TypewriterByCharacter"/> reveal. <see cref="TypewriterByCharacter.waitForNormalChars"/>
/// is set once per message to the uniform per-glyph wait that spreads the speech clip's length
/// across the text; the caller supplies the audio length.
/// </summary>
public static class TypewriterPacing
{
	/// <summary>Default wait (23 glyphs/sec) used when no audio length is available.</summary>
	public const float DefaultCharacterWait = 1f / 23f;

	/// <summary>Floor for the per-character wait.</summary>
	public const float MinCharacterWait = 0.001f;

	/// <summary>
	/// Configures the character wait so the reveal spans <paramref name="audioSeconds"/>: the
	/// typewriter's own punctuation pauses are subtracted first and the rest is spread evenly over
	/// the other characters. Scales pace only, never text content.
	/// When <paramref name="audioSeconds"/> is absent or non-positive, falls back to
	/// <see cref="DefaultCharacterWait"/>. Call immediately before showing the text.
	/// </summary>
	public static void Pace(TypewriterByCharacter typewriter, string text, float? audioSeconds)
	{
		// Nothing is changed on a null typewriter, so its previous wait stays in force.
		if (typewriter == null)
		{
			return;
		}

		if (!audioSeconds.HasValue || audioSeconds.Value <= 0f)
		{
			typewriter.waitForNormalChars = DefaultCharacterWait;
			return;
		}

		if (text == null)
		{
			text = string.Empty;
		}

		(int middleCount, int longCount) = Tally(text, typewriter.avoidMultiplePunctuationWait);
		// Length counts UTF-16 units, so characters outside the BMP count as two glyphs here.
		int normalCount = text.Length - longCount - middleCount;
		// Punctuation keeps the typewriter's own pauses; what remains of the audio is spread
		// evenly across the other characters.
		float availableSustainedSeconds = audioSeconds.Value - (longCount * typewriter.waitLong) - (middleCount * typewriter.waitMiddle);
		// When punctuation alone uses up the audio, or there are no normal chars, the fastest wait
		// is used, so the reveal can run past the audio.
		typewriter.waitForNormalChars = normalCount > 0 && availableSustainedSeconds > 0f
			? Mathf.Clamp(availableSustainedSeconds / normalCount, MinCharacterWait, 1f)
			: MinCharacterWait;
	}

	/// <summary>
	/// Total reveal duration the typewriter would take for <paramref name="text"/> under its
	/// CURRENT <see cref="TypewriterByCharacter.waitForNormalChars"/> (normal glyphs at that wait,
	/// punctuation at <c>waitMiddle</c> / <c>waitLong</c>). Pure, does not mutate the typewriter.
	/// </summary>
	public static float Duration(TypewriterByCharacter typewriter, string text)
	{
		// Unlike Pace, a null typewriter is not checked here and throws.
		if (text == null)
		{
			text = string.Empty;
		}

		(int middleCount, int longCount) = Tally(text, typewriter.avoidMultiplePunctuationWait);
		int sustainedCount = text.Length - middleCount - longCount;
		return (sustainedCount * typewriter.waitForNormalChars)
			+ (middleCount * typewriter.waitMiddle)
			+ (longCount * typewriter.waitLong);
	}

	/// <summary>
	/// One pass over the text, classifying each character with
	/// <see cref="TypewriterPunctuationTiming.GetPunctuationWait(char, char?, bool)"/>: counts the
	/// middle-pause characters and the long-pause characters; everything else (spaces included)
	/// is a normal glyph.
	/// </summary>
	private static (int middleCount, int longCount) Tally(string text, bool avoidMultiplePunctuationWait)
	{
		int middleCount = 0;
		int longCount = 0;
		for (int index = 0; index < text.Length; index++)
		{
			// The last character has no next, so it always keeps its own pause tier.
			char? next = index < text.Length - 1 ? text[index + 1] : (char?)null;
			switch (TypewriterPunctuationTiming.GetPunctuationWait(text[index], next, avoidMultiplePunctuationWait))
			{
				case TypewriterPunctuationTiming.PunctuationWait.Middle:
					middleCount += 1;
					break;
				case TypewriterPunctuationTiming.PunctuationWait.Long:
					longCount += 1;
					break;
			}
		}

		return (middleCount, longCount);
	}
}
