using System.Collections.Generic;
using System.IO;
using System.Text;
using WarOfTimes.Sim;

namespace WarOfTimes.Net {
  /// <summary>
  /// A desync dump, written where it can be handed over. <see cref="Summary"/> is the text
  /// you paste into a bug report: section hashes side by side, the differing sections, and
  /// the command to run for the field diff. <see cref="WriteTo"/> writes the fuller set: the
  /// local snapshot, the host's when this client has one, and the summary. The files are
  /// matched by the seed, turn and player in their names.
  /// </summary>
  public sealed class DesyncDump {
    public int DesyncTurn;      // first turn noticed to differ
    public int SnapshotTurn;    // the lockstep state both snapshots are of
    public int Player;
    public bool IsHost;
    public ulong Seed;

    public byte[] LocalSnapshot;
    public byte[] HostSnapshot;   // only when this client stored one

    public readonly List<string> DifferingSections = new List<string>();

    /// <summary>
    /// DesyncDump's summary diff command names the files WriteTo writes, so both read this one
    /// name, and seat numbers are 1-based. Seed 0x2A, SnapshotTurn 40, Player 0 gives
    /// "desync-2A-t40-p1".
    /// </summary>
    string BaseName => $"desync-{Seed:X}-t{SnapshotTurn}-p{Player + 1}";

    public string Summary() {
      var s = new StringBuilder();
      s.Append($"War of Times desync dump: player {Player + 1}{(IsHost ? " (host)" : "")}, seed {Seed}\n");
      s.Append($"first differing turn {DesyncTurn}, snapshots taken at turn {SnapshotTurn}\n");
      s.Append($"local snapshot {LocalSnapshot?.Length ?? 0} bytes");
      if (HostSnapshot != null) s.Append($", host snapshot {HostSnapshot.Length} bytes");
      s.Append("\n\n");
      // Without a local snapshot no table is printed, even if a host snapshot exists.
      if (LocalSnapshot != null) {
        var local = Snapshot.SectionHashes(LocalSnapshot);
        var host = HostSnapshot != null ? Snapshot.SectionHashes(HostSnapshot) : null;
        s.Append(host != null
          ? $"  {"section",-10} {"local",-16} {"host",-16}\n"
          : $"  {"section",-10} {"hash",-16}\n");
        for (var i = 0; i < local.Count; i++) {
          s.Append($"  {local[i].Key,-10} {local[i].Value:X16}");
          // Sections are paired by position, not by key. Local rows beyond the host's count get no
          // host column.
          if (host != null && i < host.Count)
            s.Append($" {host[i].Value:X16}{(host[i].Value != local[i].Value ? "  DIFFERS" : "")}");
          s.Append('\n');
        }
      }
      s.Append("\ndiffering sections: ").Append(DifferingSections.Count == 0
        ? "none reported" : string.Join(", ", DifferingSections)).Append('\n');
      // The diff command is offered only when both snapshot files will exist.
      if (HostSnapshot != null)
        s.Append($"\nfield-level diff: dotnet run --project dotnet/WoT.Spike -c Release -- " +
          $"snapshot-diff {BaseName}.wotsnap {BaseName}-host.wotsnap\n");
      return s.ToString();
    }

    public List<string> WriteTo(string directory) {
      Directory.CreateDirectory(directory);
      var paths = new List<string>();
      string Write(string name, byte[] bytes) {
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, bytes);
        paths.Add(path);
        return path;
      }
      if (LocalSnapshot != null) Write(BaseName + ".wotsnap", LocalSnapshot);
      if (HostSnapshot != null) Write(BaseName + "-host.wotsnap", HostSnapshot);
      // The summary is always written, even with no snapshots, and the returned paths keep the
      // order local, host, summary, skipping absent ones.
      Write(BaseName + ".txt", Encoding.UTF8.GetBytes(Summary()));
      return paths;
    }
  }
}
