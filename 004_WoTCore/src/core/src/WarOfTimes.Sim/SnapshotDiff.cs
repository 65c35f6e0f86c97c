using System;
using System.Collections.Generic;
using WarOfTimes.Data;
using WarOfTimes.Math;

namespace WarOfTimes.Sim
{
    /// <summary>
    /// Explains WHY two snapshots differ.
    /// <para>
    /// The world hash says "these two games have diverged" and nothing else.  When it fires, this
    /// class is what tells you which part of the world differs, and names the exact fields.
    /// </para>
    /// <para>
    /// It works in two stages.  First, every section's own hash is compared, so an unchanged section
    /// costs one comparison.  Then, for the sections that differ, BOTH snapshots are restored and their
    /// fields compared one by one.
    /// </para>
    /// </summary>
    public static class SnapshotDiff
    {
        /// <summary>
        /// One line of the diff.
        /// </summary>
        public sealed class Difference
        {
            public string Section;
            public string Path;     // 'section.name#id.field' - with '[i]' appended for an element of a column
            public string A;
            public string B;

            public override string ToString()
            {
                return Path + ": " + A + " | " + B;
            }
        }

        public sealed class Report
        {
            public List<(string Name, ulong A, ulong B)> Sections = new List<(string, ulong, ulong)>();
            public List<Difference> Differences = new List<Difference>();
            public string Note;     // set when only the section hashes could be compared

            public bool Identical
            {
                get
                {
                    foreach (var s in Sections)
                        if (s.A != s.B) return false;
                    return true;
                }
            }
        }

        /// <summary>
        /// Compares two snapshots.  Walks are capped per section so a snapshot of the wrong game yields a
        /// useful report instead of millions of lines.
        /// </summary>
        /// <param name="a">Snapshot of the game you expected (normally the live one).</param>
        /// <param name="b">Snapshot of the game you have (normally the imported one).</param>
        public static Report Compare(byte[] a, byte[] b, GameData data, int maxPerSection = 20)
        {
            Report report = new Report();

            // Any section one side lacks is compared against a hash of zero, so it counts as a difference.
            List<KeyValuePair<string, ulong>> sa = Snapshot.SectionHashes(a);
            List<KeyValuePair<string, ulong>> sb = Snapshot.SectionHashes(b);

            HashSet<string> differing = new HashSet<string>();
            List<string> orderList = new List<string>();
            foreach (KeyValuePair<string, ulong> kv in sa) orderList.Add(kv.Key);
            foreach (KeyValuePair<string, ulong> kv in sb) if (!orderList.Contains(kv.Key)) orderList.Add(kv.Key);

            foreach (string name in orderList)
            {
                ulong ha = Find(sa, name), hb = Find(sb, name);
                report.Sections.Add((name, ha, hb));
                if (ha != hb) differing.Add(name);
            }

            if (differing.Count == 0) return report;

            // ---- restore both and walk the differing sections --------------------------------

            GameSimulation live, other;
            try
            {
                live = GameSimulation.FromSnapshot(a, data);
                other = GameSimulation.FromSnapshot(b, data);
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException)
            {
                report.Note = "Could not restore both snapshots, so only section hashes are compared: " + e.Message;
                return report;
            }

            // Trace entries are 'section.name#id.field'; a FIELD whose row IDs disagree would otherwise
            // pair weapon #4 with weapon #7's value.  Keying on the FULL path makes that case report as
            // two plain differences instead - which is exactly what is wrong.
            List<SnapshotEntry> ta = live.TraceSnapshot();
            List<SnapshotEntry> tb = other.TraceSnapshot();
            Dictionary<string, SnapshotEntry> byPath = new Dictionary<string, SnapshotEntry>();
            foreach (SnapshotEntry e in tb) byPath[e.Path] = e;

            HashSet<string> compared = new HashSet<string>();
            Dictionary<string, int> perSection = new Dictionary<string, int>();

            foreach (SnapshotEntry e in ta)
            {
                compared.Add(e.Path);
                string section = SectionOf(e.Path);
                if (!differing.Contains(section)) continue;
                SnapshotEntry o;
                byPath.TryGetValue(e.Path, out o);
                AddDifferences(report, section, e, o, perSection, maxPerSection);
            }

            // entries only one side has (an extra row) are differences too
            foreach (SnapshotEntry e in tb)
            {
                string section = SectionOf(e.Path);
                if (!compared.Contains(e.Path) && differing.Contains(section))
                    AddDifferences(report, section, null, e, perSection, maxPerSection);
            }

            return report;
        }

        private static ulong Find(List<KeyValuePair<string, ulong>> list, string name)
        {
            foreach (KeyValuePair<string, ulong> kv in list) if (kv.Key == name) return kv.Value;
            return 0;
        }

        private static string SectionOf(string path)
        {
            int dot = path.IndexOf('.');
            return path.Substring(0, dot);
        }

        /// <summary>
        /// One column's worth of differences, formatted the way its values are meant to be read.
        /// </summary>
        private static void AddDifferences(Report report, string section, SnapshotEntry a,
                                           SnapshotEntry b, Dictionary<string, int> perSection, int max)
        {
            int have; perSection.TryGetValue(section, out have);
            if (have >= max) return;

            SnapshotEntry any = a != null ? a : b;
            if (!any.IsArray)
            {
                if (a != null && b != null && a.Kind == b.Kind && a.SameElement(b, 0)) return;
                report.Differences.Add(new Difference
                {
                    Section = section,
                    Path = any.Path,
                    A = a != null ? a.Format(0) : "-",
                    B = b != null ? b.Format(0) : "-"
                });
                perSection[section] = have + 1; 
                return;
            }

            int na = a != null ? a.Count : 0, nb = b != null ? b.Count : 0;
            int count = System.Math.Max(na, nb);
            for (int i = 0; i < count && have < max; i++)
            {
                bool inA = i < na, inB = i < nb;
                if (inA && inB && a.Kind == b.Kind && a.SameElement(b, i)) continue;
                report.Differences.Add(new Difference
                {
                    Section = section,
                    Path = string.Format("{0}[{1}]", any.Path, i),
                    A = inA ? a.Format(i) : "-",
                    B = inB ? b.Format(i) : "-"
                });
                have++;
            }

            perSection[section] = have;
        }
    }
}
