using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec {
	/// <summary>
	/// Assembles a <see cref="CreditsRoll"/>: the top pledge level with a
	/// "+X MORE" footer, the next two pledge levels, and the lettered
	/// backer segments from <see cref="BackerChunkLoader"/>, starting at a
	/// random segment.
	/// </summary>
	public static class CreditsContentBuilder {
		public const string MoreBackersKey = "credits.moreBackers";

		/// <summary>
		/// Builds a new roll. The footer counts the lettered backers beyond
		/// the top level's own names.
		/// </summary>
		public static CreditsRoll NewRoll() {
			var level = BackerChunkLoader.Read("backers_level7.txt");
			// Clamped at zero, so a top level larger than the lettered lists never gives a
			// negative footer.
			int more = Mathf.Max(0, BackerChunkLoader.CountAll() - level.Count);
			// Narrow no-break spaces in the culture's digit groups become
			// ordinary no-break spaces.
			string shown = more.ToString("N0", Localization.CurrentCulture)
				.Replace('\u202F', '\u00A0');
			string footer = Localization.TPlural(MoreBackersKey, more, ("number", shown));
			var tiers = new List<(string label, IReadOnlyList<string> names)> {
				(Localization.T("credits.kickstarter.level6"), BackerChunkLoader.Read("backers_level6.txt")),
				(Localization.T("credits.kickstarter.level5"), BackerChunkLoader.Read("backers_level5.txt")),
			};
			return new CreditsRoll(
				Localization.T("credits.kickstarter.level7"), level, footer, tiers,
				BackerChunkLoader.SegmentCount, BackerChunkLoader.Load,
				BackerChunkLoader.RandomStart(), UnityEngine.Random.value);
		}

		/// <summary>
		/// The team, as the team page lists it.
		/// </summary>
		public static readonly TeamMember[] DefaultTeam = {
			new TeamMember { name = "Mara Quillfeather", roleKey = "credits.role.leadProgrammer" },
			new TeamMember { name = "Tobin Ashgrove", roleKey = "credits.role.programmer" },
			new TeamMember { name = "Edda Brightwell", roleKey = "credits.role.musician" },
			new TeamMember { name = "Wren", roleKey = "credits.role.artist" },
		};

	}
}
