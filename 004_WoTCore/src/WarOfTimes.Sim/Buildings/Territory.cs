using WarOfTimes.Math;
using WarOfTimes.Sim.Map;

namespace WarOfTimes.Sim.Buildings {
  /// <summary>
  /// Per-tile territory ownership. Each completed, living building with a territory radius
  /// claims the tiles whose centers lie within that radius (plus its owner's bonus) of the
  /// building's center, measured on a half-tile grid. A tile goes to the nearest claimant,
  /// and on a tie to the earlier building. Unowned is 255.
  /// </summary>
  public sealed class Territory {
    /// <summary>Owner value of an unowned tile.</summary>
    public const byte None = 255;

    private readonly GameMap _map;
    private readonly byte[] _owner;
    private readonly int[] _bestD2;
    /// <summary>
    /// One slot per possible owner byte, so every owner value a building can hold has a bonus
    /// entry.
    /// </summary>
    private readonly int[] _bonus = new int[256];

    public int Version { get; private set; }
    public bool Dirty { get; private set; } = true;

    public Territory(GameMap map) {
      _map = map;
      _owner = new byte[map.TileCount];
      // Squared half-unit distance from each tile to its current owner's center; only meaningful
      // during Recompute.
      _bestD2 = new int[map.TileCount];
      // Tiles stay unowned until the first Recompute; Dirty starts true to ask for it.
      for (var i = 0; i < _owner.Length; i++) _owner[i] = None;
    }

    public byte OwnerAt(int tile) => _owner[tile];

    public bool IsOwnedBy(int tile, int player) => _owner[tile] == player;

    public void MarkDirty() => Dirty = true;

    internal void SetBonus(int player, int tiles) => _bonus[player] = tiles;

    public void CopyView(byte[] dest) => System.Array.Copy(_owner, dest, System.Math.Min(dest.Length, _owner.Length));

    public int CountOwned(int player) {
      var n = 0;
      foreach (var o in _owner) if (o == player) n++;
      return n;
    }

    public void Recompute(BuildingWorld buildings) {
      for (var i = 0; i < _owner.Length; i++) {
        _owner[i] = None;
        // int.MaxValue lets the first in-range claimant of a tile always win it.
        _bestD2[i] = int.MaxValue;
      }
      for (var b = 0; b < buildings.Count; b++) {
        var self = buildings[b];
        var radius = self.TerritoryRadius;
        if (!self.Alive || !self.Complete || radius <= 0) continue;
        // The owner's bonus adds whole tiles; the scan widens to match.
        radius += _bonus[self.Owner];
        // Fractional (half-tile) center; scan radius radius*2 in the same half-unit grid.
        var cx2 = 2 * self.X + self.Size;
        var cy2 = 2 * self.Y + self.Size;
        // Radius squared in half units: radius 3 gives r2 = 36.
        var r2 = 4 * radius * radius;
        // Bounding box of the circle plus one tile of margin, clamped to the map; the exact test
        // is d2 <= r2 below.
        var x0 = System.Math.Max(0, (cx2 - 2 * radius) / 2 - 1);
        var x1 = System.Math.Min(_map.Width - 1, (cx2 + 2 * radius) / 2 + 1);
        var y0 = System.Math.Max(0, (cy2 - 2 * radius) / 2 - 1);
        var y1 = System.Math.Min(_map.Height - 1, (cy2 + 2 * radius) / 2 + 1);
        for (var y = y0; y <= y1; y++)
        for (var x = x0; x <= x1; x++) {
          var dx = 2 * x + 1 - cx2;
          var dy = 2 * y + 1 - cy2;
          var d2 = dx * dx + dy * dy;
          if (d2 > r2) continue;
          var t = _map.Index(x, y);
          // Strict < keeps the earlier building on ties (iteration ascends by building index).
          if (d2 < _bestD2[t]) {
            _bestD2[t] = d2;
            _owner[t] = self.Owner;
          }
        }
      }
      Dirty = false;
      // Version is hashed and saved, so every recompute changes the state hash even when no tile
      // changes hands.
      Version++;
    }

    public ulong ComputeHash() {
      var h = new StateHasher();
      h.Add(Version);
      // Pack 8 tiles per word (one byte per owner, 255 unowned).
      for (var i = 0; i < _owner.Length; i += 8) {
        ulong w = 0;
        // The last word may hold fewer than 8 tiles; its unused high bytes stay zero.
        for (var j = 0; j < 8 && i + j < _owner.Length; j++) w |= (ulong)_owner[i + j] << (8 * j);
        h.Add(w);
      }
      return h.Value;
    }

    internal void Save(SnapshotWriter s) {
      s.Bool("Dirty", Dirty);
      s.Int("Version", Version);
      s.Bytes("Owner", _owner, _owner.Length);
    }

    internal void Load(SnapshotReader r) {
      Dirty = r.Bool();
      Version = r.Int(int.MinValue, int.MaxValue);
      r.Bytes(_owner, _owner.Length);
    }
  }
}
