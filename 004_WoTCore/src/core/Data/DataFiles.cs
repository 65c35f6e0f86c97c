using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WarOfTimes.Data
{
    /// <summary>
    /// Reads the content folder: every .json directly inside it, nothing hardcoded about
    /// how many there are (add a tenth file and it is just read).
    ///
    /// The files are read in ordinal name order so that the result does not depend on
    /// the order in which the file system happens to list them.
    /// </summary>
    public static class DataFiles
    {
        public static Dictionary<string, string> ReadDirectory(string directory)
        {
            var files = new Dictionary<string, string>();
            foreach (string path in Directory.GetFiles(directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
                files[Path.GetFileName(path)] = File.ReadAllText(path);
            return files;
        }

        public static GameData Load(string directory) => GameDataLoader.Load(ReadDirectory(directory));

        /// <summary>
        /// Finds the data/ folder whether the game runs from the source checkout or from a
        /// built bundle: walk up from both the working directory and the executable until
        /// a units.json turns up.
        /// </summary>
        public static string FindDataDirectory()
        {
            var bases = new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory };
            foreach (string b in bases)
            {
                DirectoryInfo dir = new DirectoryInfo(b);
                for (int i = 0; dir != null && i < 10; i++, dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "data");
                    if (File.Exists(Path.Combine(candidate, "units.json"))) return candidate;
                }
            }
            throw new DirectoryNotFoundException("Could not find the data/ folder (looked upwards from " + Directory.GetCurrentDirectory() + ")");
        }

        public static GameData LoadDefault() => Load(FindDataDirectory());

    }
}
