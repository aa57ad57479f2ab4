using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Syretec {
	/// <summary>
	/// Loads backer name chunks from StreamingAssets/credits/.
	/// 27 segments: backers_a.txt through backers_z.txt, then
	/// backers_other.txt holding every name that does not begin with a
	/// letter, so no backer is dropped.
	/// </summary>
	public static class BackerChunkLoader {
		/// <summary>27 segments: 26 letters plus "other".</summary>
		public const int SegmentCount = 27;

		const string OtherFileName = "backers_other.txt";
		const string OtherLetter = "#";   // the letter the "other" segment is filed under

		/// <summary>
		/// A random starting segment (0 to 26).
		/// </summary>
		public static int RandomStart() => UnityEngine.Random.Range(0, SegmentCount);

		/// <summary>
		/// The letter a segment is filed under, and its names.
		/// </summary>
		public static (string letter, IReadOnlyList<string> names) Load(int segment) {
			// Any segment past the 26 letters reads the "other" file, so segment 26 is the "#"
			// segment.
			bool rest = segment >= Letters.Length;
			return (rest ? OtherLetter : char.ToUpperInvariant(Letters[segment]).ToString(),
				Read(rest ? OtherFileName : $"backers_{Letters[segment]}.txt"));
		}

		/// <summary>
		/// How many names all segments hold (memoized: the file system need
		/// not be walked twice).
		/// </summary>
		public static int CountAll() {
			// The count is cached for the process, so files changed later are not recounted.
			if (total.HasValue) return total.Value;
			int count = 0;
			for (int i = 0; i < SegmentCount; i++)
				count += Load(i).names.Count;
			total = count;
			return count;
		}

		static int? total;

		/// <summary>
		/// Reads the non-empty, trimmed lines of one name file. Missing file:
		/// an empty list (the roll must never fail over a name list's
		/// absence).
		/// </summary>
		public static List<string> Read(string fileName) {
			var lines = new List<string>();
			string path = Path.Combine(Application.streamingAssetsPath, "credits", fileName);
			if (!File.Exists(path)) {
				Debug.Log($"[BackerChunkLoader] No file found: '{fileName}' — skipping.");
				return lines;
			}
			// Lines are trimmed, and blank or whitespace-only lines are dropped.
			foreach (string raw in File.ReadAllLines(path)) {
				string line = raw.Trim();
				if (!string.IsNullOrEmpty(line)) lines.Add(line);
			}
			return lines;
		}

		/// <summary>
		/// Index 0 is 'a', so segment n reads backers_ plus that letter.
		/// </summary>
		static readonly char[] Letters = "abcdefghijklmnopqrstuvwxyz".ToCharArray();
	}
}
