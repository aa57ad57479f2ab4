using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One stone as this machine last knew it: where it sits and whose drawing is beside it.
    /// </summary>
    [Serializable]
    public sealed class HallOfHeroesLocalStone
    {
        public int number;
        public string file;
        public long createdAt;
        /// <summary>
        /// Blank names are already dropped by Add; the list defaults to empty for entries
        /// deserialized without it.
        /// </summary>
        public List<string> names = new List<string>();
        /// <summary>
        /// Zero means the stone has no Guild number.
        /// </summary>
        public long globalStone;
    }

    /// <summary>
    /// The wall on this machine's own disk: every finale's drawing, in order, so there is a
    /// wall to show when the Guild's wall is not used or not reachable.
    /// </summary>
    public sealed class HallOfHeroesLocalWall
    {
        public const string FolderName = "HallOfHeroes";
        public const string IndexFileName = "wall.json";

        const int FileVersion = 1;

        [Serializable]
        sealed class WallFile
        {
            public int version = FileVersion;
            public List<HallOfHeroesLocalStone> stones = new List<HallOfHeroesLocalStone>();
        }

        readonly string folder;
        /// <summary>
        /// Null until the first Load; after that, the one in-memory list every change is saved
        /// from.
        /// </summary>
        List<HallOfHeroesLocalStone> stones;

        public HallOfHeroesLocalWall(string folder)
        {
            this.folder = folder;
        }

        public static HallOfHeroesLocalWall CreateDefault()
        {
            return new HallOfHeroesLocalWall(Path.Combine(PersistentStorage.RootPath, FolderName));
        }

        public IReadOnlyList<HallOfHeroesLocalStone> Stones
        {
            get { return Load(); }
        }

        /// <summary>The stone number this machine will give the next drawing.</summary>
        public int NextNumber
        {
            get
            {
                var current = Load();
                // Takes the highest number plus one, not the count, so gaps left by deleted files
                // are never filled again.
                return current.Count == 0 ? 1 : current.Max(stone => stone.number) + 1;
            }
        }

        /// <summary>
        /// Files a drawing the party just made on the next stone this machine has. The file is
        /// written first: an index that names a stone whose drawing is missing is the bad case.
        /// </summary>
        public HallOfHeroesLocalStone Add(byte[] png, IEnumerable<string> names, DateTimeOffset when)
        {
            // Throws ArgumentException, which the finale does not catch; only disk errors are
            // turned into a null stone.
            if (png == null || png.Length == 0)
            {
                throw new ArgumentException("A stone needs its drawing.", nameof(png));
            }
            var entry = new HallOfHeroesLocalStone
            {
                number = NextNumber,
                createdAt = when.ToUnixTimeMilliseconds(),
                names = names == null
                    ? new List<string>()
                    : names.Where(name => !string.IsNullOrWhiteSpace(name)).ToList()
            };
            entry.file = FileNameFor(entry.number);

            Directory.CreateDirectory(folder);
            // The drawing is written before the index, so a crash between the two leaves an
            // unlisted file and never a listed stone with no file.
            AtomicFile.WriteAllBytes(Path.Combine(folder, entry.file), png);
            Load().Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Remembers that this stone sits on the Guild's wall too, and under which number.
        /// </summary>
        public void SetGlobalStone(int number, long globalStone)
        {
            var entry = Load().FirstOrDefault(existing => existing.number == number);
            // An unknown number is ignored, leaving the index untouched.
            if (entry == null)
            {
                return;
            }
            entry.globalStone = globalStone;
            Save();
        }

        public byte[] ReadPng(HallOfHeroesLocalStone stone)
        {
            var path = PngPath(stone);
            return path == null ? null : File.ReadAllBytes(path);
        }

        /// <summary>
        /// Where a stone's drawing sits on disk, or null when the file is missing. The path comes
        /// from the file's base name alone, so a hand-edited index can't reach outside the folder.
        /// </summary>
        public string PngPath(HallOfHeroesLocalStone stone)
        {
            if (stone == null || string.IsNullOrEmpty(stone.file))
            {
                return null;
            }
            var path = Path.Combine(folder, Path.GetFileName(stone.file));
            return File.Exists(path) ? path : null;
        }

        internal static string FileNameFor(int number)
        {
            // Four digits keep names sorting in order up to stone 9999, e.g. 7 becomes
            // "stone-0007.png".
            return "stone-" + number.ToString("D4") + ".png";
        }

        List<HallOfHeroesLocalStone> Load()
        {
            if (stones != null)
            {
                return stones;
            }

            var path = Path.Combine(folder, IndexFileName);
            try
            {
                // An index that parses to null, or has no stones list, is rebuilt from the
                // drawings the same way as a missing one.
                stones = File.Exists(path)
                    ? JsonConvert.DeserializeObject<WallFile>(File.ReadAllText(path))?.stones
                    : null;
            }
            catch (Exception error) when (error is JsonException || error is IOException)
            {
                Debug.LogWarning("[" + nameof(HallOfHeroesLocalWall) + "] " + path
                    + " is unreadable (" + error.Message + "); rebuilding it from the drawings");
                stones = null;
            }
            if (stones == null)
            {
                stones = RebuildFromFiles();
            }

            // Null and non-positive entries are dropped and the rest sorted, so NextNumber and the
            // wall never see them.
            stones = stones.Where(stone => stone != null && stone.number > 0)
                .OrderBy(stone => stone.number)
                .ToList();
            return stones;
        }

        /// <summary>
        /// For when the index is missing or unreadable: the drawings are what was made, and their
        /// file names carry the stone's number.
        /// </summary>
        List<HallOfHeroesLocalStone> RebuildFromFiles()
        {
            var rebuilt = new List<HallOfHeroesLocalStone>();
            if (!Directory.Exists(folder))
            {
                return rebuilt;
            }
            foreach (var file in Directory.GetFiles(folder, "stone-*.png"))
            {
                var digits = Path.GetFileNameWithoutExtension(file).Substring("stone-".Length);
                // Files whose name after "stone-" is not a positive number are skipped.
                if (!int.TryParse(digits, out var number) || number <= 0)
                {
                    continue;
                }
                // Names and the Guild number are not in the file name, so rebuilt stones come back
                // without them.
                rebuilt.Add(new HallOfHeroesLocalStone
                {
                    number = number,
                    file = Path.GetFileName(file),
                    createdAt = new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeMilliseconds()
                });
            }
            return rebuilt;
        }

        void Save()
        {
            Directory.CreateDirectory(folder);
            // Rewrites the whole index from the loaded list each time; there is no partial update.
            var file = new WallFile { stones = Load() };
            AtomicFile.WriteAllText(Path.Combine(folder, IndexFileName),
                JsonConvert.SerializeObject(file, Formatting.Indented));
        }
    }
}
