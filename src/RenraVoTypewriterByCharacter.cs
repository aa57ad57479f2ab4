/*
 * Returns the wait before each character appears, letting TypewriterPunctuationTiming choose
 * between the middle, long and normal waits from the character and the one after it.
 */
using Febucci.UI;
using UnityEngine;

// Typewriter whose per-character wait comes from TypewriterPunctuationTiming, which looks at the
// next character to decide whether a punctuation wait applies.
[AddComponentMenu("Febucci/TextAnimator/Typewriter - By Character (RenraVo)")]
public class RenraVoTypewriterByCharacter : TypewriterByCharacter
{
    protected override float GetWaitAppearanceTimeOf(int charIndex)
    {
        char character = TextAnimator.Characters[charIndex].info.character;

        // Once every letter is shown, no wait applies unless waiting for the last character is
        // enabled.
        if (!waitForLastCharacter && TextAnimator.allLettersShown)
        {
            return 0f;
        }

        var latestInfo = TextAnimator.latestCharacterShown.info;
        // No wait is added after an unrendered newline when new-line waits are off.
        if (!waitForNewLines && !latestInfo.isRendered && IsNewLine(latestInfo.character))
        {
            return 0f;
        }

        // The last character has no next character, so null is passed.
        char? nextCharacter = charIndex >= TextAnimator.CharactersCount - 1
            ? (char?)null
            : TextAnimator.Characters[charIndex + 1].info.character;

        switch (TypewriterPunctuationTiming.GetPunctuationWait(character, nextCharacter, avoidMultiplePunctuationWait))
        {
            case TypewriterPunctuationTiming.PunctuationWait.Middle:
                return waitMiddle;
            case TypewriterPunctuationTiming.PunctuationWait.Long:
                return waitLong;
            default:
                return waitForNormalChars;
        }
    }

    private static bool IsNewLine(char character)
    {
        return character == '\n' || character == '\r';
    }
}
