/// <summary>
/// Classifies characters by the pause a typewriter makes after them: middle pauses for
/// phrase punctuation, long pauses for terminal punctuation. Kept as a pure helper so the
/// per-line pacer can reason about punctuation cost when computing the uniform
/// normal-character wait.
/// </summary>
public static class TypewriterPunctuationTiming
{
	/// <summary>
	/// Pause tier that follows a character.
	/// </summary>
	public enum PunctuationWait
	{
		Default,
		Middle,
		Long
	}

	/// <summary>
	/// Middle for phrase punctuation; Long for terminal punctuation and ellipsis.
	/// Everything else is Default.
	/// </summary>
	public static PunctuationWait GetPunctuationWait(char character)
	{
		// Only these literal characters pause; other punctuation such as quotes or '(' counts as a
		// normal glyph.
		switch (character)
		{
			case ')':
			case ',':
			case '-':
			case ':':
			case ';':
				return PunctuationWait.Middle;
			case '!':
			case '.':
			case '?':
			case '…':
				return PunctuationWait.Long;
			default:
				return PunctuationWait.Default;
		}
	}

	/// <summary>
	/// When the caller opts into collapsing consecutive punctuation (<paramref name="avoidMultiplePunctuationWait"/>),
	/// a punctuation character immediately followed by another punctuation character is treated as
	/// <see cref="PunctuationWait.Default"/> so the reveal does not stack two pauses back-to-back.
	/// For any other character (or when the option is off), defers to <see cref="GetPunctuationWait(char)"/>.
	/// </summary>
	public static PunctuationWait GetPunctuationWait(char character, char? next, bool avoidMultiplePunctuationWait)
	{
		// This check uses char.IsPunctuation, which is broader than the list above, so a pause
		// before a closing quote is also dropped.
		if (avoidMultiplePunctuationWait
			&& char.IsPunctuation(character)
			&& next.HasValue
			&& char.IsPunctuation(next.Value))
		{
			return PunctuationWait.Default;
		}

		return GetPunctuationWait(character);
	}
}
