/*
 * Holds one player order as a flat record whose fields mean different things for each CommandType.
 * Static factories fill the fields each type uses. Normalise puts the unit list into the
 * ascending, duplicate free form that CommandCodec.Write requires. ToString renders the order for
 * logs and for Write's error message. IsBuildingCommand splits the types into those that name a
 * building in Id and carry no units and those that need units, and CommandCodec enforces that
 * split both when writing and when reading.
 */
using System;
using WarOfTimes.Math;

namespace WarOfTimes.Sim.Commands
{
    /// <summary>
    /// Everything a player asks an army (or a town) to do, carried in a
    /// <see cref="TurnBundle"/> (§4.11). Units are named by id, sorted and
    /// unique, so every machine applies the same order. A tagged union rather than a class
    /// hierarchy, so it stays small and serialisable. Limits: 2048 units per command,
    /// 4096 commands per turn; malformed or out of range payloads are rejected.
    /// </summary>
    public sealed class Command
    {
        /// <summary>
        /// CommandCodec.IsWellFormed and CommandCodec.Read reject any Type that falls outside
        /// FirstType..LastType, so every type the codec should accept must lie within this range.
        /// </summary>
        public const CommandType FirstType = CommandType.Move;
        public const CommandType LastType = CommandType.PlaceGate;

        /// <summary>
        /// TurnBundle.Order groups commands by this byte, so it decides when a command is applied
        /// within its turn.
        /// </summary>
        public byte Player;
        public CommandType Type;
        /// <summary>
        /// World position, used by Move and AttackMove and by SetRally in mode 1; the codec sends
        /// it for no other type.
        /// </summary>
        public FixVec2 Target;
        /// <summary>Stance, formation, gather or attack target kind, building, wall, tech or unit kind, or rally mode, depending on the type.</summary>
        public byte Arg;
        /// <summary>
        /// X, Y, X2 and Y2 are tile coordinates for Build, PlaceGate and BuildWall; the codec
        /// accepts only values from 0 to MaxTile (4095).
        /// </summary>
        public int X;
        public int Y;
        public int X2;
        public int Y2;
        /// <summary>Building, producer, fort or unit the order names (-1 none).</summary>
        public int Id = -1;
        /// <summary>Count, slot, civilisation, gate position or rally node (-1 when unused).</summary>
        public int Extra = -1;
        /// <summary>The units this order is given to (empty for building commands, §4.11).</summary>
        public int[] Units = Array.Empty<int>();

        /// <summary>Building commands name their building in <see cref="Id"/> and carry no units.</summary>
        public static bool IsBuildingCommand(CommandType t) => t == CommandType.Train || t == CommandType.CancelTrain
            || t == CommandType.SetRally || t == CommandType.Delete || t == CommandType.Ungarrison || t == CommandType.RelocateCapital
            || t == CommandType.ReviveGeneral || t == CommandType.Research || t == CommandType.CancelResearch;

        /// <summary>
        /// The attack flag only picks AttackMove over Move; the payload is the same. The units
        /// array is stored as given, so call Normalise before writing.
        /// </summary>
        public static Command Move(byte player, int[] units, FixVec2 target, bool attack = false) => new Command
        { Player = player, Type = attack ? CommandType.AttackMove : CommandType.Move, Units = units, Target = target };

        /// <summary>
        /// Fills only Player, Type, Units and Arg. The codec sends Arg only for SetStance and
        /// SetFormation, so any Arg given for another type is dropped when the command is encoded.
        /// </summary>
        public static Command Simple(byte player, CommandType type, int[] units, byte arg = 0) =>
            new Command { Player = player, Type = type, Units = units, Arg = arg };

        /// <summary>
        /// Gather and WorkAt share CommandType.Gather and differ only in Arg; Id is a resource node
        /// here and a building in WorkAt.
        /// </summary>
        public static Command Gather(byte player, int[] units, int node) => new Command
        { Player = player, Type = CommandType.Gather, Units = units, Arg = (byte)GatherAction.Gather, Id = node };

        /// <summary>
        /// Arg set to WorkAt makes Id a building id; IsWellFormed and Read accept only Arg 0 or 1
        /// for Gather.
        /// </summary>
        public static Command WorkAt(byte player, int[] units, int building) => new Command
        { Player = player, Type = CommandType.Gather, Units = units, Arg = (byte)GatherAction.WorkAt, Id = building };

        /// <param name="buildingIndex">Index into Data.Buildings.</param>
        public static Command Build(byte player, int[] units, int buildingIndex, int x, int y) => new Command
        { Player = player, Type = CommandType.Build, Units = units, Arg = (byte)buildingIndex, X = x, Y = y };

        /// <summary>
        /// Extra holds the gate position, with -1 meaning no gate; IsWellFormed accepts -1 to 255,
        /// and the codec zigzag encodes it so that -1 takes one byte.
        /// </summary>
        public static Command BuildWall(byte player, int[] units, int wallIndex, int x0, int y0, int x1, int y1, int gateAt = -1) => new Command
        { Player = player, Type = CommandType.BuildWall, Units = units, Arg = (byte)wallIndex, X = x0, Y = y0, X2 = x1, Y2 = y1, Extra = gateAt };

        /// <summary>
        /// Id is the building to repair; it must be in the codec's 0..2^24-1 id range.
        /// </summary>
        public static Command Repair(byte player, int[] units, int building) => new Command
        { Player = player, Type = CommandType.Repair, Units = units, Id = building };

        /// <summary>
        /// Extra holds the batch size, which IsWellFormed and Read limit to 1..255, so a count of 0
        /// cannot be encoded.
        /// </summary>
        public static Command Train(byte player, int building, int unitKind, int count = 1) => new Command
        { Player = player, Type = CommandType.Train, Id = building, Arg = (byte)unitKind, Extra = count };

        /// <summary>
        /// Extra is the queue slot, valid from 0 to 255.
        /// </summary>
        public static Command CancelTrain(byte player, int building, int slot) => new Command
        { Player = player, Type = CommandType.CancelTrain, Id = building, Extra = slot };

        /// <summary>
        /// SetRally has three modes set in Arg: 1 sends Target, 2 sends a node id in Extra, and 0
        /// sends neither, as in ClearRally.
        /// </summary>
        public static Command SetRally(byte player, int building, FixVec2 point) => new Command
        { Player = player, Type = CommandType.SetRally, Id = building, Arg = 1, Target = point };

        /// <summary>
        /// Mode 2 requires Extra to be a valid id, or IsWellFormed rejects the command.
        /// </summary>
        public static Command SetRallyNode(byte player, int building, int node) => new Command
        { Player = player, Type = CommandType.SetRally, Id = building, Arg = 2, Extra = node };

        /// <summary>
        /// Mode 0 carries only the building id on the wire.
        /// </summary>
        public static Command ClearRally(byte player, int building) => new Command
        { Player = player, Type = CommandType.SetRally, Id = building, Arg = 0 };

        /// <summary>
        /// Delete is a building command, so it must carry an empty unit list.
        /// </summary>
        public static Command Delete(byte player, int building) =>
            new Command { Player = player, Type = CommandType.Delete, Id = building };

        /// <summary>
        /// Arg 0 makes Id a unit; Arg 1 in AttackBuilding makes it a building. Any other Arg is
        /// rejected.
        /// </summary>
        public static Command AttackUnit(byte player, int[] units, int target) => new Command
        { Player = player, Type = CommandType.Attack, Units = units, Arg = 0, Id = target };

        public static Command AttackBuilding(byte player, int[] units, int building) => new Command
        { Player = player, Type = CommandType.Attack, Units = units, Arg = 1, Id = building };

        /// <summary>
        /// Garrison is not a building command, so it needs at least one unit, even though Id names
        /// a building.
        /// </summary>
        public static Command Garrison(byte player, int[] units, int building) => new Command
        { Player = player, Type = CommandType.Garrison, Units = units, Id = building };

        public static Command Ungarrison(byte player, int building) =>
            new Command { Player = player, Type = CommandType.Ungarrison, Id = building };

        public static Command RelocateCapital(byte player, int building) =>
            new Command { Player = player, Type = CommandType.RelocateCapital, Id = building };

        /// <summary>
        /// The capital is passed in Id, like every building command.
        /// </summary>
        public static Command ReviveGeneral(byte player, int capital) =>
            new Command { Player = player, Type = CommandType.ReviveGeneral, Id = capital };

        /// <param name="tech">Index into Data.Techs.</param>
        /// <param name="civ">Civilisation to research for (-1 the player's own civilisation).</param>
        public static Command Research(byte player, int building, int tech, int civ = -1) => new Command
        { Player = player, Type = CommandType.Research, Id = building, Arg = (byte)tech, Extra = civ };

        /// <summary>
        /// Carries only the building id, with no slot or tech.
        /// </summary>
        public static Command CancelResearch(byte player, int building) =>
            new Command { Player = player, Type = CommandType.CancelResearch, Id = building };

        /// <param name="wallIndex">Index into Data.Buildings.</param>
        public static Command PlaceGate(byte player, int[] units, int wallIndex, int x, int y) => new Command
        { Player = player, Type = CommandType.PlaceGate, Units = units, Arg = (byte)wallIndex, X = x, Y = y };

        /// <summary>
        /// No payload beyond the unit list is written for this type.
        /// </summary>
        public static Command BattleCry(byte player, int[] units) =>
            new Command { Player = player, Type = CommandType.BattleCry, Units = units };

        /// <summary>Sort and de-duplicate the unit list (call once before queueing).</summary>
        public void Normalise()
        {
            // A list of zero or one ids is already sorted and unique.
            if (Units.Length < 2) return;
            // Sorts a copy, so an array the caller still holds is left as it was.
            var sorted = (int[])Units.Clone();
            Array.Sort(sorted);
            int n = 1;
            // In-place compaction: n counts the unique prefix. For example, 5,2,5,9 sorts to
            // 2,5,5,9, the second 5 is skipped, and the prefix becomes 2,5,9 with n = 3.
            for (int i = 1; i < sorted.Length; i++) if (sorted[i] != sorted[n - 1]) sorted[n++] = sorted[i];
            // Trims the tail only when duplicates were removed.
            if (n != sorted.Length) Array.Resize(ref sorted, n);
            Units = sorted;
        }

        /// <summary>
        /// Used in CommandCodec.Write's ArgumentException text, so a rejected command shows its
        /// type and fields.
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case CommandType.Move:
                case CommandType.AttackMove: return $"P{Player} {Type} x{Units.Length} -> {Target}";
                // Arg tells a resource node apart from a building for the Gather type.
                case CommandType.Gather: return $"P{Player} Gather x{Units.Length} {(Arg == (byte)GatherAction.Gather ? "node" : "building")} {Id}";
                case CommandType.Build: return $"P{Player} Build x{Units.Length} #{Arg} at ({X},{Y})";
                case CommandType.PlaceGate: return $"P{Player} PlaceGate x{Units.Length} #{Arg} ({X},{Y})";
                case CommandType.BuildWall: return $"P{Player} BuildWall x{Units.Length} #{Arg} ({X},{Y})-({X2},{Y2}) gate {Extra}";
                case CommandType.Repair: return $"P{Player} Repair x{Units.Length} building {Id}";
                case CommandType.Train: return $"P{Player} Train {Extra}x kind {Arg} at {Id}";
                case CommandType.CancelTrain: return $"P{Player} CancelTrain slot {Extra} at {Id}";
                case CommandType.SetRally: return $"P{Player} SetRally {Id} mode {Arg} {(Arg == (byte)Buildings.RallyKind.Point ? Target.ToString() : Extra.ToString())}";
                case CommandType.Delete: return $"P{Player} Delete {Id}";
                case CommandType.Attack: return $"P{Player} Attack x{Units.Length} {(Arg == 0 ? "unit" : "building")} {Id}";
                case CommandType.Garrison: return $"P{Player} Garrison x{Units.Length} in {Id}";
                case CommandType.Ungarrison:
                case CommandType.RelocateCapital:
                case CommandType.ReviveGeneral:
                case CommandType.CancelResearch: return $"P{Player} {Type} {Id}";
                // The civilisation is shown only when Extra is not -1, the player's own
                // civilisation.
                case CommandType.Research: return $"P{Player} Research tech {Arg} at {Id}" + (Extra >= 0 ? $" civ {Extra}" : "");
                // Covers every type not listed above, such as SetStance or BattleCry, and shows
                // Arg only when it is non-zero.
                default: return $"P{Player} {Type} x{Units.Length}" + (Arg != 0 ? $" ({Arg})" : "");
            }
        }
    }
}
