using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The credits' endless stream of pages: the TEAM, the TOP BACKERS with
    /// their footer, the backer TIERS, then the member credits letter by
    /// letter. The letters load one segment at a time through a loader that
    /// keeps only the last segment. The roll starts in the chosen letter at the
    /// chosen share of its names, runs through the other letters in full and
    /// ends with the starting letter's head, then wraps around.
    /// </summary>
    public sealed class CreditsRoll
    {
        /// <summary>
        /// Index into sections of the section that serves the next page; it only moves on once that
        /// section reports Done, wrapping to zero after the last.
        /// </summary>
        int current;
        readonly List<Section> sections = new List<Section>();

        /// <param name="tiers">The backer tiers, each a title and its names; empty tiers get no page.</param>
        /// <param name="load">A segment's letter title and names.</param>
        /// <param name="startLetter">The segment the roll starts in (wrapped into 0..letters-1).</param>
        /// <param name="startShare">The share of that letter's names the roll starts at.</param>
        /// <param name="letters">The number of letter segments.</param>
        public CreditsRoll(string topTitle, IReadOnlyList<string> topBackers, string moreBackers,
                           IReadOnlyList<(string Title, IReadOnlyList<string> Names)> tiers,
                           int letters, Func<int, (string Title, IReadOnlyList<string> Names)> load,
                           int startLetter, float startShare)
        {
            sections.Add(new Section(CreditsPageKind.Team, null, () => Array.Empty<string>()));
            sections.Add(new Section(CreditsPageKind.TopBackers, topTitle, () => topBackers ?? Array.Empty<string>())
            {
                Footer = moreBackers         // the line under the top backers
            });
            foreach (var (title, names) in tiers ?? Array.Empty<(string, IReadOnlyList<string>)>())
            {
                // An empty tier must not become an empty page.
                if (names != null && names.Count > 0)
                    sections.Add(new Section(CreditsPageKind.Tier, title, () => names));
            }

            // The member credits: the starting segment's run at the selected
            // share first, then the loop's other letters in full — and the
            // first letter's head LAST.
            if (letters <= 0 || load == null) return;
            // Double modulo keeps the start in 0..letters-1 even for negative input: startLetter
            // -1 with 5 letters gives ((-1 % 5) + 5) % 5 = 4.
            int start = ((startLetter % letters) + letters) % letters;
            float share = Mathf.Clamp01(startShare);
            // All letter sections share this one-entry cache, so moving to another letter drops
            // the previous segment's names.
            var segments = Cached(load);
            for (int i = 0; i < letters; i++)
            {
                int segment = (start + i) % letters;
                // Copied into a local so each lambda captures its own value rather than the shared
                // loop variable.
                bool first = i == 0;
                sections.Add(new Section(CreditsPageKind.Letter, null, () =>
                    first ? Tail(segments(segment).Names, share) : segments(segment).Names)
                { Letter = () => segments(segment).Title });   // the letter's name
            }
            // With a zero share the first section already holds the whole starting letter, so a
            // head page would be empty and is left out.
            if (share > 0f)
                sections.Add(new Section(CreditsPageKind.Letter, null, () => Head(segments(start).Names, share))
                { Letter = () => segments(start).Title });
        }

        // Remembers the last segment loaded, so a page's names and its letter
        // load it only once.
        static Func<int, (string Title, IReadOnlyList<string> Names)> Cached(
            Func<int, (string, IReadOnlyList<string>)> load)
        {
            // -1 never matches a wrapped segment index, so the first call always loads.
            int kept = -1;
            (string Title, IReadOnlyList<string> Names) value = default;
            return segment =>
            {
                // Only a change of segment reloads; repeated calls for the same segment return the
                // stored tuple.
                if (segment != kept) { value = load(segment); kept = segment; }
                return value;
            };
        }

        // One section: the TEAM / TOP BACKERS pages, or a list split across
        // however many member pages each reel's rows allow.
        sealed class Section
        {
            readonly CreditsPageKind kind;
            readonly string title;
            readonly Func<IReadOnlyList<string>> names;
            List<string> pending;

            public Section(CreditsPageKind kind, string title, Func<IReadOnlyList<string>> names)
            {
                this.kind = kind;
                this.title = title;
                this.names = names;
            }

            /// <summary>A whole-page footer line (the top backers' page).</summary>
            public string Footer { get; set; }

            /// <summary>The title a member page is billed under; unset, the
            /// page takes the section's title.</summary>
            public Func<string> Letter { get; set; }

            public bool Done { get; private set; }

            /// <summary>
            /// Returns null when this call produces no rows; the caller then asks the next section.
            /// </summary>
            public CreditsPage Next(float rowsHeight, Func<string, float> width)
            {
                // Team and top-backers sections are single pages and finish on their first call.
                if (kind == CreditsPageKind.Team || kind == CreditsPageKind.TopBackers)
                {
                    Done = true;
                    if (kind == CreditsPageKind.Team)
                        return new CreditsPage(kind, null, null, null);

                    // One whole screen, one name per row.
                    var rows = new List<CreditsRow>();
                    foreach (string name in names())
                        rows.Add(CreditsRow.Across(name, 1));
                    // An empty or null backer list yields no page, so the roll skips it.
                    return rows.Count > 0 ? new CreditsPage(kind, title, rows, Footer) : null;
                }

                // A finished list starts over from a fresh copy, which is how letters repeat on
                // every wrap of the roll.
                if (pending == null || Done)
                {
                    pending = new List<string>(names());  // a fresh pass of the loop
                    Done = false;
                }

                // Fill is expected to remove the names it places from pending; the Done check
                // below relies on that.
                var crowd = CreditsPages.Fill(pending, rowsHeight, width);
                // One name wider than a whole page still advances — otherwise
                // the section would never finish.
                if (crowd.Count == 0 && pending.Count > 0)
                {
                    crowd.Add(CreditsRow.Pair(pending[0], null));
                    pending.RemoveAt(0);
                }
                // Done is set only when the list is exhausted, so the roll stays on this section
                // across its pages.
                Done = pending.Count == 0;
                return crowd.Count > 0
                    ? new CreditsPage(kind, Letter != null ? Letter() : title, crowd, null) : null;
            }
        }

        /// <summary>The next page of the unending stream — always a page, the
        /// sections wrap, and a page that would come out empty is filled by the
        /// section that comes next instead.</summary>
        public CreditsPage Next(float rowsHeight, Func<string, float> width)
        {
            // One pass more than the sections, in case a page comes out empty.
            for (int tries = 0; tries <= sections.Count; tries++)
            {
                var section = sections[current];
                var page = section.Next(rowsHeight, width);
                // Advance before checking the page, so a section that finished without a page
                // still passes control on.
                if (section.Done) current = (current + 1) % sections.Count;
                if (page != null) return page;
            }
            // Reached only if every section returned null across a full cycle; a bare team page
            // keeps the stream from ending.
            return new CreditsPage(CreditsPageKind.Team, null, null, null);
        }

        // A letter's tail: from the start share through the end.
        static IReadOnlyList<string> Tail(IReadOnlyList<string> names, float share)
        {
            // Floor of count times share: 10 names at 0.35 start at index 3, so the tail is names
            // 3 to 9.
            int start = Mathf.FloorToInt(names.Count * share);
            var rest = new List<string>(names.Count - start);
            for (int i = start; i < names.Count; i++) rest.Add(names[i]);
            return rest;
        }

        // The other direction: a letter's head, the names before the start share.
        static IReadOnlyList<string> Head(IReadOnlyList<string> names, float share)
        {
            // Uses the same floor as Tail, so head and tail split the letter with no gap or
            // overlap: 10 names at 0.35 give 0 to 2.
            int keep = Mathf.FloorToInt(names.Count * share);
            var head = new List<string>(keep);
            for (int i = 0; i < keep; i++) head.Add(names[i]);
            return head;
        }
    }
}
