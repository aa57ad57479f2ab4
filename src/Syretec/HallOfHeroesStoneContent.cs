using UnityEngine;

namespace Syretec
{
	/// <summary>What a stone on the hall's wall shows: its number and, once cleared, a drawing and its caption.</summary>
	public readonly struct HallOfHeroesStoneContent
	{
		public readonly long Number;
		public readonly Texture Drawing;
		public readonly string Caption;
		public HallOfHeroesStoneContent(long number, Texture drawing = null, string caption = null)
		{
			Number = number;
			Drawing = drawing;
			Caption = caption;
		}
	}
}
