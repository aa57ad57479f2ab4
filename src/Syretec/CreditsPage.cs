using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec {
	/// <summary>
	/// The credits roll's pages, and when they turn.
	///
	/// Name strings, not measured text: measuring needs the real font
	/// metrics and therefore lives in the Unity layer; the measurement is
	/// handed in as an ordinary delegate, which keeps the <c>TMP_Text</c>
	/// out of the schedule and the fitting.
	/// </summary>
	public static class CreditsPages {
		/// <summary>One name per row, and the height of that row.</summary>
		public const float RowPitch = 34f;
		/// <summary>The height each further line of a wrapped name adds to its row.</summary>
		public const float WrapLeading = 24f;
		/// <summary>
		/// A column's measure: the widest name that still shares a row
		/// with a second one.
		/// </summary>
		public const float ColumnMeasure = 162f;
		/// <summary>
		/// The widest a name may run on one line across a whole row; a
		/// wider one is wrapped onto two lines.
		/// </summary>
		public const float RowMeasure = 332f;
		/// <summary>The pairing look-ahead setting.</summary>
		public const int PairAhead = 2;
		/// <summary>How long a page holds per name it carries.</summary>
		public const float HoldPerName = 0.105f;
		/// <summary>A page this short is hard to read: the shortest hold.</summary>
		public const float MinHold = 2f;
		/// <summary>How long the set pieces hold.</summary>
		public const float TitleHold = 4f;
		public const string CreditsTitleKey = "credits.title";
		public const string BackersTitleKey = "credits.backers.title";

		/// <summary>How long a page holds, for this many names.</summary>
		public static float HoldFor(int names) =>
			Mathf.Max(MinHold, names * HoldPerName);

		/// <summary>
		/// The roll's visible pace, in names a second, for a page of this
		/// many names.
		/// </summary>
		public static float NamesPerSecond(int names) =>
			names / (HoldFor(names) + 0.35f);


		/// <summary>
		/// Fills a page of the given height with rows, taking the names it
		/// places off the front of <paramref name="pending"/>.
		/// </summary>
		/// <remarks>
		/// Greedy: take the next name; if it fits a column, look up to three
		/// names ahead for one that will sit with it. The odd name out takes
		/// a row of its own. A name too wide for a column is wrapped across
		/// the whole row instead.
		/// </remarks>
		public static List<CreditsRow> Fill(List<string> pending, float height,
				Func<string, float> width) {
			var rows = new List<CreditsRow>();
			float used = 0f;
			while (pending.Count > 0) {
				string name = pending[0];
				// The width check comes before the height check because a wrapped name needs its
				// own taller row height, not RowPitch.
				if (width(name) > ColumnMeasure) {
					// Wider than a column: wrap it across the row instead of
					// stealing the neighbor column.
					(string wrapped, int lines) = Across(name, width);
					var across = CreditsRow.Across(wrapped, lines);
					// The 0.01 slack lets rows that sum to exactly the height fit despite float
					// rounding.
					if (used + across.Height > height + 0.01f)
						break;
					rows.Add(across);
					used += across.Height;
					pending.RemoveAt(0);
					continue;
				}
				if (used + RowPitch > height + 0.01f)
					break;
				pending.RemoveAt(0);
				string second = null;
				// Looks at most three names ahead, so a partner can move forward by no more than
				// three places.
				for (int i = 0; i < Math.Min(3, pending.Count); i++) {
					// A wide name is never paired; it stays in pending for its own wrapped row
					// later.
					if (width(pending[i]) > ColumnMeasure) continue;
					second = pending[i];
					pending.RemoveAt(i);
					break;
				}
				// With no partner found, second stays null and the row centers its one name.
				rows.Add(CreditsRow.Pair(name, second));
				used += RowPitch;
			}
			return rows;
		}

		/// <summary>
		/// A name as a whole row sets it: within <see cref="RowMeasure"/> it
		/// comes back untouched; wider, it is broken onto two lines at a
		/// space (<see cref="Balanced"/>), never after a <see cref="Glue"/>
		/// word.
		/// </summary>
		/// <returns>The text to set, and how many lines it takes.</returns>
		public static (string text, int lines) Across(string name, Func<string, float> width) {
			if (width(name) <= RowMeasure) return (name, 1);
			(string first, string second) = Balanced(name, width);
			// With no allowed break, the name stays on one line even though it is wider than
			// RowMeasure.
			return second != null ? (first + "\n" + second, 2) : (name, 1);
		}

		/// <summary>
		/// Breaks a name at whichever of its spaces keeps the wider line
		/// narrowest. A name with no allowed break keeps its one line.
		/// </summary>
		public static (string, string) Balanced(string name, Func<string, float> width) {
			// Splitting on single spaces means a double space yields an empty word, which still
			// counts as a break point.
			string[] words = name.Split(' ');
			(string, string)? best = null;
			float worst = float.MaxValue;
			for (int i = 1; i < words.Length; i++) {
				// Skips breaks that would leave a glue word ending the first line, such as "of" or
				// "von".
				if (Glue.Contains(words[i - 1])) continue; // a line may not end on it
				string first = string.Join(" ", words, 0, i);
				string second = string.Join(" ", words, i, words.Length - i);
				float widest = Mathf.Max(width(first), width(second));
				// Strict less-than keeps the earliest break among ties.
				if (widest < worst) {
					worst = widest;
					best = (first, second);
				}
			}
			return best ?? (name, null);
		}

		/// <summary>Words a line may not end on: they belong with the word
		/// that follows them.</summary>
		static readonly HashSet<string> Glue = new HashSet<string>(
			StringComparer.OrdinalIgnoreCase) {
			"of", "and", "&", "the", "a", "an", "aka", "y", "und", "et", "de",
			"von", "van", "der", "die", "la", "le"
		};
	}

	/// <summary>
	/// One line (or two, a name too wide for a column) of a page. Names
	/// pass through untouched, never localized. Null right name: the row
	/// centers its one name.
	/// </summary>
	public readonly struct CreditsRow {
		public readonly string Left, Right;   // null right: the row centers its name
		public readonly bool Wide;     // name too wide for a column: the row spans both
		public readonly int Lines;     // how many the name sits on (two, if wrapped)

		CreditsRow(string left, string right, bool wide, int lines) {
			Left = left; Right = right; Wide = wide; Lines = lines;
		}
		public static CreditsRow Pair(string left, string right) =>
			new CreditsRow(left, right, false, 1);

		/// <summary>A name across the page's whole width on <paramref name="lines"/>
		/// lines.</summary>
		public static CreditsRow Across(string text, int lines) => new CreditsRow(text, null, true, lines);

		public int Names => Wide || Right == null ? 1 : 2;
		/// <summary>
		/// A two-line name is RowPitch plus one WrapLeading: 34 + 24 = 58.
		/// </summary>
		public float Height => CreditsPages.RowPitch + (Lines - 1) * CreditsPages.WrapLeading;
	}

	/// <summary>
	/// One page of the credits roll: a set piece (the team, or the top
	/// backers) or a page of names.
	/// </summary>
	public sealed class CreditsPage {
		public CreditsPage(CreditsPageKind kind, string title,
				IReadOnlyList<CreditsRow> rows, string footer = null) {
			Kind = kind; Title = title;
			// A null row list becomes empty, so Names and the view's loops never see null.
			Rows = rows ?? Array.Empty<CreditsRow>(); Footer = footer;
		}

		public CreditsPageKind Kind { get; }
		public string Title { get; }
		public IReadOnlyList<CreditsRow> Rows { get; }
		public string Footer { get; }

		/// <summary>How many names this page carries.</summary>
		public int Names {
			get {
				var n = 0;
				foreach (CreditsRow row in Rows) n += row.Names;
				return n;
			}
		}
		/// <summary>The banner's key: team, or backers.</summary>
		public string BannerKey => Kind == CreditsPageKind.Team
			? CreditsPages.CreditsTitleKey : CreditsPages.BackersTitleKey;
		/// <summary>How long the page holds once it has come to a rest: a
		/// page of names by its names' pace (<see cref="CreditsPages.HoldFor"/>),
		/// the set pieces by <see cref="CreditsPages.TitleHold"/>.</summary>
		public float Hold => Kind != CreditsPageKind.Team && Kind != CreditsPageKind.TopBackers
			? CreditsPages.HoldFor(Names) : CreditsPages.TitleHold;
	}
}
