using System.IO;

namespace Syretec
{
    /// <summary>
    /// Whole-file writes that are all-or-nothing. A crash mid-write can no longer leave a half-written
    /// file behind: save data read back as garbage is indistinguishable from save data that never existed.
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>
        /// Writes to a side file and moves it over the old one: File.Replace when the target already
        /// exists, File.Move otherwise.
        /// </summary>
        public static void WriteAllText(string path, string contents)
        {
            // The side file sits next to the target, so both are on the same volume for Replace or
            // Move; a ".tmp" file left by an earlier run is overwritten.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);
            MoveOver(tmp, path);
        }

        public static void WriteAllBytes(string path, byte[] contents)
        {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, contents);
            MoveOver(tmp, path);
        }

        static void MoveOver(string tmpPath, string path)
        {
            // Replace is used only when the target exists, because it throws when the destination
            // is missing.
            if (File.Exists(path))
            {
                // A null backup path keeps no copy of the previous file.
                File.Replace(tmpPath, path, null);
            }
            else
            {
                File.Move(tmpPath, path);
            }
        }
    }
}
