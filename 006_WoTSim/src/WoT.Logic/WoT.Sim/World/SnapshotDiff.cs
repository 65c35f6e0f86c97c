using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Compares two snapshots section by section. Section hashes are compared first. For the sections that
    /// differ, each snapshot is restored and turned into a path-indexed trace
    /// (<see cref="GameSimulation.TraceSnapshot"/>). The traced values of those sections are then compared path by path.
    /// </summary>
    public static class SnapshotDiff
    {
        /// <summary>One differing leaf: <see cref="Path"/> is the full path of a single field, or
        /// <c>Path[i]</c> for one element of an array.</summary>
        public sealed class Difference
        {
            public string Section;
            public string Path;
            public string A;
            public string B;
            public override string ToString() => Path + ": " + A + " | " + B;
        }

        /// <summary>The outcome of a comparison.</summary>
        public sealed class Report
        {
            /// <summary>Set when one side could not be restored; <see cref="Differences"/> then stays empty.</summary>
            public string Note;

            /// <summary>
            /// Compares only the section hashes, not Differences, so it stays true when Differences
            /// is empty because of a Note. It is also true when neither snapshot has any section.
            /// </summary>
            public bool Identical
            {
                get
                {
                    foreach (var (_, left, right) in Sections)
                    {
                        if (left != right) return false;
                    }
                    return true;
                }
            }

            /// <summary>Every section of either snapshot with its hash on each side, 0 when absent. Sections appear
            /// in the order the first snapshot lists them, then any only the second has.</summary>
            public List<(string Section, ulong A, ulong B)> Sections = new List<(string, ulong, ulong)>();

            /// <summary>The differing leaves inside the differing sections, per section capped at <c>maxPerSection</c>;
            /// further differences in that section are left out.</summary>
            public List<Difference> Differences = new List<Difference>();
        }

        /// <summary>
        /// When every section hash matches, neither snapshot is restored. maxPerSection caps how
        /// many Differences each section adds; a value of 0 or less adds none.
        /// </summary>
        public static Report Compare(byte[] a, byte[] b, GameData data, int maxPerSection = 20)
        {
            Report report = new Report();
            var aSections = Snapshot.SectionHashes(a);
            var bSections = Snapshot.SectionHashes(b);
            HashSet<string> differing = new HashSet<string>();
            var names = new List<string>();
            foreach (var pair in aSections) names.Add(pair.Key);
            foreach (var pair in bSections)
            {
                if (!names.Contains(pair.Key)) names.Add(pair.Key);
            }
            foreach (string name in names)
            {
                // A section missing on one side is recorded with hash 0 on that side.
                ulong left = Find(aSections, name);
                ulong right = Find(bSections, name);
                report.Sections.Add((name, left, right));
                if (left != right) differing.Add(name);
            }
            if (differing.Count == 0) return report;

            List<SnapshotEntry> aTrace, bTrace;
            try
            {
                // Both sides are restored before any leaf is compared, so a failure on either side
                // leaves only the hash report. Exceptions other than the two caught here propagate
                // to the caller.
                aTrace = GameSimulation.FromSnapshot(a, data).TraceSnapshot();
                bTrace = GameSimulation.FromSnapshot(b, data).TraceSnapshot();
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException)
            {
                report.Note = "Could not restore both snapshots, so only section hashes are compared: " + ex.Message;
                return report;
            }
            var bByPath = new Dictionary<string, SnapshotEntry>(bTrace.Count);
            // If two entries share a path, the last one wins.
            foreach (SnapshotEntry entry in bTrace) bByPath[entry.Path] = entry;
            var seen = new HashSet<string>();
            var counts = new Dictionary<string, int>();
            foreach (SnapshotEntry left in aTrace)
            {
                // Paths are marked as seen before the section filter, so the second pass skips
                // every path the first snapshot traced.
                seen.Add(left.Path);
                string section = SectionOf(left.Path);
                if (!differing.Contains(section)) continue;
                // right stays null when the path is absent from the second snapshot;
                // AddDifferences shows that side as "-".
                bByPath.TryGetValue(left.Path, out SnapshotEntry right);
                AddDifferences(report, section, left, right, counts, maxPerSection);
            }
            foreach (SnapshotEntry right in bTrace)
            {
                if (seen.Contains(right.Path)) continue;
                string section = SectionOf(right.Path);
                if (!differing.Contains(section)) continue;
                // On this side only, so the lengths differ and every element listed is too.
                AddDifferences(report, section, null, right, counts, maxPerSection);
            }
            return report;
        }

        private static ulong Find(List<KeyValuePair<string, ulong>> list, string name)
        {
            foreach (var pair in list)
            {
                if (pair.Key == name) return pair.Value;
            }
            return 0;
        }

        /// <summary>
        /// Every traced path starts with "section.", so the part before the first dot is the
        /// section. For example, "units.unit#4.hp" gives "units".
        /// </summary>
        private static string SectionOf(string path) => path.Substring(0, path.IndexOf('.'));

        private static void AddDifferences(Report report, string section, SnapshotEntry a, SnapshotEntry b,
            Dictionary<string, int> perSection, int max)
        {
            perSection.TryGetValue(section, out int count);
            if (count >= max) return;
            // Both call sites pass at least one non-null entry. The shape comes from whichever
            // side exists.
            SnapshotEntry entry = a ?? b;
            if (!entry.IsArray)
            {
                // Scalars have no ragged shape, so equal values mean equal bytes.
                if (a != null && b != null && a.Kind == b.Kind && a.SameElement(b, 0)) return;
                report.Differences.Add(new Difference
                {
                    Section = section,
                    Path = entry.Path,
                    A = a != null ? a.Format(0) : "-",
                    B = b != null ? b.Format(0) : "-",
                });
                perSection[section] = count + 1;
                return;
            }
            int countA = a?.Count ?? 0;
            int countB = b?.Count ?? 0;
            // Walks the longer side and stops once the cap is reached. With 3 elements against 5,
            // indices 3 and 4 show "-" for A.
            for (int i = 0; i < System.Math.Max(countA, countB) && count < max; i += 1)
            {
                bool inA = i < countA;
                bool inB = i < countB;
                // The Kind check also guarantees equal strides before SameElement indexes both
                // sides.
                if (inA && inB && a.Kind == b.Kind && a.SameElement(b, i)) continue;
                report.Differences.Add(new Difference
                {
                    Section = section,
                    Path = string.Format("{0}[{1}]", entry.Path, i),
                    A = inA ? a.Format(i) : "-",
                    B = inB ? b.Format(i) : "-",
                });
                count += 1;
            }
            perSection[section] = count;
        }
    }

    /// <summary>One recorded value: a path of named components, the kind of number it is and, for arrays,
    /// one raw value (two per <see cref="SnapshotValueKind.Vec"/> element) in writing order.</summary>
    public sealed class SnapshotEntry
    {
        public string Path;
        public SnapshotValueKind Kind;
        public bool IsArray;
        /// <summary>The raw values the snapshot wrote, in writing order; 2 per element for Vec.</summary>
        public long[] Values;

        public int Stride => Kind == SnapshotValueKind.Vec ? 2 : 1;
        /// <summary>
        /// Vec uses two raw values per element, so 6 values make 3 elements.
        /// </summary>
        public int Count => Values.Length / Stride;

        /// <summary>True when element k of both is the same.</summary>
        public bool SameElement(SnapshotEntry other, int k)
        {
            int stride = Stride;
            for (int v = 0; v < stride; v += 1)
            {
                // Stride comes from this entry, so both entries must share Kind, and k must be in
                // range for both.
                if (Values[k * stride + v] != other.Values[k * stride + v]) return false;
            }
            return true;
        }

        public string Format(int k) => Kind switch
        {
            SnapshotValueKind.Fix => Fix64.FromRaw(Values[k]).ToString(),
            SnapshotValueKind.Vec => string.Format("({0}, {1})", Fix64.FromRaw(Values[2 * k]), Fix64.FromRaw(Values[2 * k + 1])),
            SnapshotValueKind.Hash => ((ulong)Values[k]).ToString("X16"),
            _ => Values[k].ToString(),
        };
    }
}
