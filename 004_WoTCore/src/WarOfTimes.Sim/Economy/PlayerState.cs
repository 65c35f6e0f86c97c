using System;
using WarOfTimes.Data;
using WarOfTimes.Math;

namespace WarOfTimes.Sim.Economy;

/// <summary>
/// One player's resources and accounting.
/// </summary>
public sealed class PlayerState
{
    private const int ResourceCount = 6;
    private const int HashTagIron = 5127;
    private const int HashTagCoal = 49313;

    public readonly int Player;

    private readonly int[] _stock = new int[ResourceCount];
    // Cumulative deliveries, for the stats screen.
    private readonly int[] _gathered = new int[ResourceCount];
    private readonly int _maxPopulation;

    public PlayerState(int player, int maxPopulation)
    {
        Player = player;
        _maxPopulation = maxPopulation;
    }

    /// <summary>
    /// Indexes by the enum's byte value, so only values 0 to 5 are valid.
    /// </summary>
    public int Stock(ResourceType r) => _stock[(byte)r];
    public int Food => _stock[0];
    public int Wood => _stock[1];
    public int Stone => _stock[2];
    public int Gold => _stock[3];
    public int Iron => _stock[4];
    public int Coal => _stock[5];

    public int Gathered(ResourceType r) => _gathered[(byte)r];
    public int GatheredTotal => _gathered[0] + _gathered[1] + _gathered[2] + _gathered[3] + _gathered[4] + _gathered[5];

    public int PopUsed { get; internal set; }
    public int PopHousing { get; internal set; }
    /// <summary>
    /// Housing above the population limit does not raise the cap. For example, 220 housing with a
    /// limit of 200 gives a cap of 200.
    /// </summary>
    public int PopCap => System.Math.Min(PopHousing, _maxPopulation);
    /// <summary>
    /// With pop 0 this reports whether the player is already at or under the cap.
    /// </summary>
    public bool HasRoomFor(int pop) => PopUsed + pop <= PopCap;

    /// <summary>Building id of the capital, or -1 before one exists.</summary>
    public int Capital { get; internal set; } = -1;

    /// <summary>
    /// Ticks left before losing the capital is final, or -1 when it stands (or was
    /// never placed).
    /// </summary>
    public int GraceTicksLeft { get; internal set; } = -1;

    /// <summary>
    /// Whether the capital has been lost and its grace period is running.
    /// </summary>
    public bool CapitalLost => GraceTicksLeft >= 0;

    /// <summary>Set once the player is defeated.</summary>
    public bool Defeated { get; internal set; }

    /// <summary>
    /// The turn the player was defeated on, or -1.
    /// </summary>
    public int DefeatedTurn { get; internal set; } = -1;

    /// <summary>The player who defeated this player, or -1.</summary>
    public int DefeatedBy { get; internal set; } = -1;

    // Accounting, surfaced by the stats screen.
    public int UnitsKilled { get; internal set; }
    public int UnitsLost { get; internal set; }
    public int BuildingsDestroyed { get; internal set; }
    public int BuildingsLost { get; internal set; }
    public int BuildingsCaptured { get; internal set; }

    /// <summary>Can the stock cover the cost? Pure query; pairs with <see cref="TryPay"/>.</summary>
    public bool CanAfford(Cost c)
    {
        for (int i = 0; i < ResourceCount; i++)
            if (_stock[i] < c[i]) return false;
        return true;
    }

    internal bool TryPay(Cost c)
    {
        // Checks every resource before subtracting any, so a failed payment leaves the stock
        // untouched.
        if (!CanAfford(c)) return false;
        for (int i = 0; i < ResourceCount; i++) _stock[i] -= c[i];
        return true;
    }

    internal void Refund(Cost c)
    {
        for (int i = 0; i < ResourceCount; i++) _stock[i] += c[i];
    }

    /// <summary>
    /// Only deliveries count toward the gathered totals. Refund and SetStock change the stock but
    /// never the gathered totals.
    /// </summary>
    internal void Deliver(ResourceType r, int amount)
    {
        _stock[(byte)r] += amount;
        _gathered[(byte)r] += amount;
    }

    internal void SetStock(Cost c)
    {
        for (int i = 0; i < ResourceCount; i++) _stock[i] = c[i];
    }

    /// <summary>
    /// The order of the Add calls is part of the hash. Reordering, adding or dropping a field
    /// changes the value for every state.
    /// </summary>
    internal void AddTo(ref StateHasher h)
    {
        // The first four stay unconditional: Food, Wood, Stone and Gold.
        for (int i = 0; i < 4; i++)
        {
            h.Add(_stock[i]);
            h.Add(_gathered[i]);
        }
        // Iron and Coal are folded in only when non-zero, each behind its own tag,
        // so a match that never touches them hashes as it would without them.
        if (_stock[4] != 0 || _gathered[4] != 0) { h.Add(HashTagIron); h.Add(_stock[4]); h.Add(_gathered[4]); }
        if (_stock[5] != 0 || _gathered[5] != 0) { h.Add(HashTagCoal); h.Add(_stock[5]); h.Add(_gathered[5]); }
        h.Add(PopUsed);
        h.Add(PopHousing);
        h.Add(Capital);
        h.Add(GraceTicksLeft);
        // Packs both fields into one int, with DefeatedBy shifted up by one so its -1 sentinel
        // becomes 0. For example, defeated by player 2 gives 1 | (3 << 1) = 7, and not defeated
        // with -1 gives 0.
        h.Add((Defeated ? 1 : 0) | ((DefeatedBy + 1) << 1));
        h.Add(DefeatedTurn);
        h.Add(UnitsKilled);
        h.Add(UnitsLost);
        h.Add(BuildingsDestroyed);
        h.Add(BuildingsLost);
        h.Add(BuildingsCaptured);
    }

    /// <summary>
    /// Shows players numbered from 1 and omits Iron and Coal when they are zero, matching how the
    /// hash treats them.
    /// </summary>
    public override string ToString() =>
        $"P{Player + 1}: {Food}F {Wood}W {Stone}S {Gold}G{(Iron != 0 ? $" {Iron}I" : "")}{(Coal != 0 ? $" {Coal}C" : "")}, pop {PopUsed}/{PopCap}";

    // ---- Snapshot --------------------------------------------------------

    internal void Save(SnapshotWriter s)
    {
        s.Row("player", Player);
        s.Ints("Stock", _stock, ResourceCount);
        s.Ints("Gathered", _gathered, ResourceCount);
        s.Int("PopUsed", PopUsed);
        s.Int("PopHousing", PopHousing);
        s.Int("Capital", Capital);
        s.Int("GraceTicksLeft", GraceTicksLeft);
        s.Bool("Defeated", Defeated);
        s.Int("DefeatedTurn", DefeatedTurn);
        s.Int("DefeatedBy", DefeatedBy);   // -1 sentinel
        s.Int("UnitsKilled", UnitsKilled);
        s.Int("UnitsLost", UnitsLost);
        s.Int("BuildingsDestroyed", BuildingsDestroyed);
        s.Int("BuildingsLost", BuildingsLost);
        s.Int("BuildingsCaptured", BuildingsCaptured);
        s.EndRow();
    }

    internal void Load(SnapshotReader r)
    {
        // Reads fields in the same order Save writes them after the row's player value. Player
        // itself is not read back and keeps the value given to the constructor.
        r.Ints(_stock, ResourceCount);
        r.Ints(_gathered, ResourceCount);
        PopUsed = r.Int(int.MinValue, int.MaxValue);
        PopHousing = r.Int(int.MinValue, int.MaxValue);
        Capital = r.Int(-1, int.MaxValue);
        GraceTicksLeft = r.Int(-1, int.MaxValue);
        Defeated = r.Bool();
        DefeatedTurn = r.Int(-1, int.MaxValue);
        // Accepts the -1 sentinel up to 255 for the defeating player.
        DefeatedBy = r.Int(-1, 255);
        UnitsKilled = r.Int(0, int.MaxValue);
        UnitsLost = r.Int(int.MinValue, int.MaxValue);
        BuildingsDestroyed = r.Int(0, int.MaxValue);
        BuildingsLost = r.Int(0, int.MaxValue);
        BuildingsCaptured = r.Int(0, int.MaxValue);
    }
}
