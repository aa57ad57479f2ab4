/*
 * Quest-wide enums for language and priority preference, plus one highlight color held as a hex
 * string.
 */
namespace Syretec
{
	public enum LanguageCode
	{
		En, ZhCn, Ru, Es, PtBr, De, Ko, Fr, Ja, Tr, Pl, It
	}

	public enum QuestPriorityPreference
	{
		Default,
		Favorited,
		Blocked
	}

	public static class RichTextColors
	{
		public const string HighlightedAnswer = "#2EA3FF";
	}
}
