/*
 * Converts commands and turn packets to and from bytes. ByteWriter appends varints, zigzag signed
 * values, fixed-point raws and length-prefixed blocks. ByteReader reads the same forms and throws
 * FormatException whenever it would run past its window or a value is out of range.
 * CommandCodec.Write checks a command with IsWellFormed, then writes player, type, delta-coded
 * unit ids and a payload chosen by type. Read decodes in exactly the same field order and
 * range-checks each field, so a command it returns would also pass IsWellFormed. WriteBundle and
 * ReadBundle wrap this with a turn number and a command count, and any failing command aborts the
 * whole bundle.
 */
using System;
using System.Collections.Generic;
using WarOfTimes.Math;

namespace WarOfTimes.Sim.Commands
{
    /// <summary>
    /// Append only byte buffer for the command codec. Small values take one byte
    /// (variable-length integers, ZigZag for signed values).
    /// </summary>
    public sealed class ByteWriter
    {
        /// <summary>
        /// Grows as values are appended; ToArray returns a copy, and Clear lets the writer be
        /// reused.
        /// </summary>
        readonly List<byte> _bytes;

        public ByteWriter(int capacity = 64) { _bytes = new List<byte>(capacity); }

        public int Length => _bytes.Count;

        public byte[] ToArray() => _bytes.ToArray();

        public void Clear() => _bytes.Clear();

        public void Byte(byte v) => _bytes.Add(v);

        /// <summary>7 bits per byte with a continuation bit (little endian).</summary>
        public void VarUInt(ulong v)
        {
            // Low seven bits go first. For example, 300 (0x12C) becomes 0xAC then 0x02, while any
            // value below 128 takes a single byte.
            while (v >= 0x80)
            {
                _bytes.Add((byte)(v | 0x80));
                v >>= 7;
            }
            _bytes.Add((byte)v);
        }

        /// <summary>ZigZag encoded VarUInt.</summary>
        public void VarInt(long v) => VarUInt(unchecked((ulong)((v << 1) ^ (v >> 63))));

        /// <summary>A Fix64 as its raw Q47.16 value.</summary>
        public void Fix(Fix64 v) => VarInt(v.Raw);

        public void Vec(FixVec2 v)
        {
            // X is written before Z; ByteReader.Vec reads them in the same order.
            Fix(v.X);
            Fix(v.Z);
        }

        /// <summary>Eight bytes, little endian.</summary>
        public void UInt64(ulong v)
        {
            // Always exactly eight bytes, least significant first, unlike the varints.
            for (int i = 0; i < 8; i++)
            {
                _bytes.Add((byte)v);
                v >>= 8;
            }
        }

        public void Bytes(byte[] data)
        {
            // The length prefix is what ByteReader.Bytes checks against the bytes remaining before
            // it allocates.
            VarUInt((ulong)data.Length);
            _bytes.AddRange(data);
        }

        /// <summary>A string as UTF-16LE with a byte count prefix.</summary>
        public void String(string s)
        {
            // Each char becomes two bytes, low byte first; surrogate pairs pass through as their
            // two code units, and the prefix counts bytes, not characters.
            var utf16 = new byte[s.Length * 2];
            for (int i = 0; i < s.Length; i++)
            {
                utf16[2 * i] = (byte)s[i];
                utf16[2 * i + 1] = (byte)(s[i] >> 8);
            }
            Bytes(utf16);
        }
    }

    /// <summary>Bounds checked reader over a byte array.</summary>
    public sealed class ByteReader
    {
        readonly byte[] _data;
        int _pos;
        readonly int _end;

        public ByteReader(byte[] data) : this(data, 0, data.Length) { }

        /// <summary>
        /// The reader sees only the window from offset to offset + count; AtEnd and every bounds
        /// check use _end, not the array length.
        /// </summary>
        public ByteReader(byte[] data, int offset, int count)
        {
            _data = data;
            _pos = offset;
            _end = offset + count;
        }

        public bool AtEnd => _pos >= _end;

        public int Position => _pos;

        public byte Byte()
        {
            // Every reader method goes through this, so truncated input always surfaces as
            // FormatException.
            if (_pos >= _end) throw new FormatException("Unexpected end of data");
            return _data[_pos++];
        }

        public ulong VarUInt()
        {
            ulong value = 0;
            // Shifts 0, 7, …, 63 allow at most ten bytes. For example, 0xAC 0x02 decodes to 0x2C |
            // 2 << 7 = 300. An eleventh continuation byte is never read; the loop throws instead.
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = Byte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new FormatException("Variable-length integer too long");
        }

        public long VarInt()
        {
            ulong z = VarUInt();
            // Undoes ZigZag: 1 gives 0 ^ -1 = -1, and 2 gives 1 ^ 0 = 1.
            return unchecked((long)(z >> 1) ^ -(long)(z & 1));
        }

        public int Int32Checked(int min, int max)
        {
            // Range-checks while the value is still a long, so nothing outside min..max can wrap
            // when cast to int.
            long v = VarInt();
            if (v < min || v > max) throw new FormatException($"Value {v} out of range {min}..{max}");
            return (int)v;
        }

        public Fix64 Fix() => Fix64.FromRaw(VarInt());

        /// <summary>
        /// C# evaluates arguments left to right, so X is read before Z, matching ByteWriter.Vec.
        /// </summary>
        public FixVec2 Vec() => new FixVec2(Fix(), Fix());

        public ulong UInt64()
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v |= (ulong)Byte() << (8 * i);
            return v;
        }

        public byte[] Bytes()
        {
            ulong len = VarUInt();
            // Compares as ulong before any cast or allocation, so a huge prefix is rejected
            // without allocating memory.
            if (len > (ulong)(_end - _pos)) throw new FormatException("Byte block longer than the data");
            var result = new byte[len];
            Array.Copy(_data, _pos, result, 0, (int)len);
            _pos += (int)len;
            return result;
        }

        public string String()
        {
            var utf16 = Bytes();
            var chars = new char[utf16.Length / 2];
            // An odd trailing byte is dropped by the halving above.
            for (int i = 0; i < chars.Length; i++) chars[i] = (char)(utf16[2 * i] | (utf16[2 * i + 1] << 8));
            return new string(chars);
        }
    }

    /// <summary>
    /// Binary codec for <see cref="Command"/> and the per turn packet
    /// (turn, command count, commands). Unit ids are
    /// delta encoded (the lists are sorted and unique), every value is bounds checked on
    /// read and a payload that fails is rejected whole. A reader cannot crash the host:
    /// the worst a malformed payload can do is be thrown away.
    /// </summary>
    public static class CommandCodec
    {
        /// <summary>
        /// MaxUnitsPerCommand is checked on both write and read; MaxCommandsPerBundle only in
        /// ReadBundle. MaxId is 2^24, so ids run from 0 to 16,777,215, and MaxExtra caps counts and
        /// slots at 255.
        /// </summary>
        public const int MaxUnitsPerCommand = 2048;     // (§4.11)
        const int MaxCommandsPerBundle = 4096;
        public const int MaxTile = 4095;
        const int MaxId = 1 << 24;
        const int MaxExtra = 255;                       // counts, slots, tech ranks

        /// <summary>
        /// Research's Extra runs from -1 to MaxCiv and goes on the wire shifted to 0..16.
        /// </summary>
        public const int MaxCiv = 15;

        /// <summary>A command a well behaved player could have sent: known type, ids in range.</summary>
        public static bool IsWellFormed(Command c)
        {
            // An unknown type fails before any field is inspected.
            if (c.Type < Command.FirstType || c.Type > Command.LastType) return false;
            bool building = Command.IsBuildingCommand(c.Type);
            // The ternary binds looser than ||: building commands need zero units, and all others
            // need 1 to MaxUnitsPerCommand.
            if (building ? c.Units.Length != 0 : c.Units.Length == 0 || c.Units.Length > MaxUnitsPerCommand) return false;
            // Only negative ids are caught here; ascending order is enforced by Write.
            foreach (int id in c.Units) if (id < 0) return false;
            switch (c.Type)
            {
                // Arg 0 is a resource node and Arg 1 a building; either way Id must be in range.
                case CommandType.Gather: return c.Arg <= 1 && IdOk(c.Id);
                case CommandType.Build:
                case CommandType.PlaceGate: return TileOk(c.X) && TileOk(c.Y);
                case CommandType.BuildWall:
                    // Extra is the gate position: -1 for none, otherwise at most MaxExtra.
                    return TileOk(c.X) && TileOk(c.Y) && TileOk(c.X2) && TileOk(c.Y2) && c.Extra >= -1 && c.Extra <= MaxExtra;
                case CommandType.Repair:
                case CommandType.Delete:
                case CommandType.Garrison:
                case CommandType.Ungarrison:
                case CommandType.RelocateCapital:
                case CommandType.ReviveGeneral:
                case CommandType.CancelResearch: return IdOk(c.Id);
                // Extra -1 means the player's own civilisation; anything up to MaxCiv names
                // another.
                case CommandType.Research: return IdOk(c.Id) && c.Extra >= -1 && c.Extra <= MaxCiv;
                case CommandType.Attack: return c.Arg <= 1 && IdOk(c.Id);
                case CommandType.Train: return IdOk(c.Id) && c.Extra >= 1 && c.Extra <= MaxExtra;
                case CommandType.CancelTrain: return IdOk(c.Id) && c.Extra >= 0 && c.Extra <= MaxExtra;
                // Extra needs to be a valid id only in mode 2; modes 0 and 1 ignore it.
                case CommandType.SetRally: return IdOk(c.Id) && c.Arg <= 2 && (c.Arg != 2 || IdOk(c.Extra));
                // Types not listed here, such as Move or SetStance, need only the unit-count check
                // above.
                default: return true;
            }
        }

        static bool IdOk(int id) => id >= 0 && id < MaxId;
        static bool TileOk(int t) => t >= 0 && t <= MaxTile;

        public static void Write(ByteWriter w, Command c)
        {
            // Encoding a bad command is a caller error, so it throws ArgumentException; Read
            // throws FormatException for bad input instead.
            if (!IsWellFormed(c)) throw new ArgumentException("Malformed command: " + c);
            w.Byte(c.Player);
            w.Byte((byte)c.Type);
            w.VarUInt((ulong)c.Units.Length);
            // Starting at -1 makes every delta at least 1. For example, ids 3, 7, 8 are written as
            // 4, 4, 1, and Read rejects a zero delta as a duplicate.
            int previous = -1;
            foreach (int id in c.Units)
            {
                if (id <= previous) throw new ArgumentException("Command units must be ascending and unique: call Normalise() first");
                w.VarUInt((ulong)(id - previous));
                previous = id;
            }
            // Payload layout by type; each case must list fields in the same order as the matching
            // case in Read.
            switch (c.Type)
            {
                case CommandType.Move:
                case CommandType.AttackMove:
                    w.Vec(c.Target);
                    break;
                case CommandType.SetStance:
                case CommandType.SetFormation:
                    // Stance and formation bytes are written without a range check, and Read takes
                    // them back the same way.
                    w.Byte(c.Arg);
                    break;
                case CommandType.Gather:
                    w.Byte(c.Arg);
                    WriteId(w, c.Id);
                    break;
                case CommandType.Build:
                case CommandType.PlaceGate:
                    w.Byte(c.Arg);
                    WriteTile(w, c.X);
                    WriteTile(w, c.Y);
                    break;
                case CommandType.BuildWall:
                    w.Byte(c.Arg);
                    WriteTile(w, c.X);
                    WriteTile(w, c.Y);
                    WriteTile(w, c.X2);
                    WriteTile(w, c.Y2);
                    // Zigzag encoding makes the -1 "no gate" value take one byte.
                    w.VarInt(c.Extra);
                    break;
                case CommandType.Repair:
                case CommandType.Delete:
                case CommandType.Garrison:
                case CommandType.Ungarrison:
                case CommandType.RelocateCapital:
                case CommandType.ReviveGeneral:
                case CommandType.CancelResearch:
                    WriteId(w, c.Id);
                    break;
                case CommandType.Research:
                    WriteId(w, c.Id);
                    // The tech index travels as one byte.
                    w.Byte(c.Arg);
                    // civilisation shifted by one so -1 (own civilisation) fits a byte
                    w.Byte((byte)(c.Extra + 1));
                    break;
                case CommandType.Attack:
                    w.Byte(c.Arg);
                    WriteId(w, c.Id);
                    break;
                // Train writes Id before Arg, while Attack writes Arg before Id; Read follows each
                // order exactly.
                case CommandType.Train:
                    WriteId(w, c.Id);
                    w.Byte(c.Arg);
                    w.VarInt(c.Extra);
                    break;
                case CommandType.CancelTrain:
                    WriteId(w, c.Id);
                    w.VarInt(c.Extra);
                    break;
                case CommandType.SetRally:
                    WriteId(w, c.Id);
                    w.Byte(c.Arg);
                    // Mode 0 adds nothing after Arg.
                    if (c.Arg == 1) w.Vec(c.Target);
                    else if (c.Arg == 2) WriteId(w, c.Extra);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Checked again here so that an id can never be encoded outside what ReadId accepts.
        /// </summary>
        static void WriteId(ByteWriter w, int id)
        {
            if (id < 0 || id >= MaxId) throw new ArgumentException("Command id out of range: " + id);
            w.VarUInt((ulong)id);
        }

        static void WriteTile(ByteWriter w, int t)
        {
            if (t < 0 || t > MaxTile) throw new ArgumentException("Command tile out of range: " + t);
            w.VarUInt((ulong)t);
        }

        static int ReadId(ByteReader r)
        {
            // Compared as ulong before the cast, so an oversize value cannot wrap to a negative
            // int.
            ulong v = r.VarUInt();
            if (v >= MaxId) throw new FormatException("Id out of range");
            return (int)v;
        }

        static int ReadTile(ByteReader r)
        {
            ulong v = r.VarUInt();
            if (v > MaxTile) throw new FormatException("Tile out of range");
            return (int)v;
        }

        /// <summary>
        /// Used for selector bytes whose allowed values are 0..max, such as the Gather and Attack
        /// kind and the SetRally mode.
        /// </summary>
        static byte ReadArg(ByteReader r, int max)
        {
            byte v = r.Byte();
            if (v > max) throw new FormatException($"Argument {v} out of range 0..{max}");
            return v;
        }

        public static Command Read(ByteReader r)
        {
            // The player byte is taken as is; the type byte is cast first and then range-checked
            // on the next line.
            var c = new Command { Player = r.Byte(), Type = (CommandType)r.Byte() };
            if (c.Type < Command.FirstType || c.Type > Command.LastType) throw new FormatException("Unknown command type " + (byte)c.Type);
            // huge counts are made from attacker controlled bytes: check before allocating
            ulong count = r.VarUInt();
            // With at most 2048 units, the array below stays small whatever the input claims.
            if (count > MaxUnitsPerCommand) throw new FormatException("Too many units in one command");
            bool building = Command.IsBuildingCommand(c.Type);
            // The same building and unit split as IsWellFormed, applied to received data.
            if (building && count != 0) throw new FormatException(c.Type + " carries no units");
            if (!building && count == 0) throw new FormatException(c.Type + " needs units");
            c.Units = new int[count];
            // Held as a long, with each delta capped at int.MaxValue, so the running sum cannot
            // overflow before it is compared with int.MaxValue.
            long previous = -1;
            for (ulong i = 0; i < count; i++)
            {
                ulong delta = r.VarUInt();
                // A zero delta would repeat the previous id.
                if (delta == 0 || delta > int.MaxValue) throw new FormatException("Unit ids must be ascending");
                previous += (long)delta;
                if (previous > int.MaxValue) throw new FormatException("Unit id out of range");
                c.Units[i] = (int)previous;
            }
            switch (c.Type)
            {
                case CommandType.Move:
                case CommandType.AttackMove:
                    c.Target = r.Vec();
                    break;
                case CommandType.SetStance:
                case CommandType.SetFormation:
                    // Stance and formation bytes are accepted unchecked, as Write sends them.
                    c.Arg = r.Byte();
                    break;
                case CommandType.Gather:
                    c.Arg = ReadArg(r, 1);
                    c.Id = ReadId(r);
                    break;
                case CommandType.Build:
                case CommandType.PlaceGate:
                    c.Arg = r.Byte();
                    c.X = ReadTile(r);
                    c.Y = ReadTile(r);
                    break;
                case CommandType.BuildWall:
                    c.Arg = r.Byte();
                    c.X = ReadTile(r);
                    c.Y = ReadTile(r);
                    c.X2 = ReadTile(r);
                    c.Y2 = ReadTile(r);
                    // Accepts the gate position from -1 to MaxExtra, as IsWellFormed does.
                    c.Extra = r.Int32Checked(-1, MaxExtra);
                    break;
                case CommandType.Repair:
                case CommandType.Delete:
                case CommandType.Garrison:
                case CommandType.Ungarrison:
                case CommandType.RelocateCapital:
                case CommandType.ReviveGeneral:
                case CommandType.CancelResearch:
                    c.Id = ReadId(r);
                    break;
                case CommandType.Research:
                    c.Id = ReadId(r);
                    c.Arg = r.Byte();
                    // Undoes Write's shift: byte 0 becomes -1, the player's own civilisation, and
                    // 16 becomes MaxCiv.
                    c.Extra = ReadArg(r, MaxCiv + 1) - 1;
                    break;
                case CommandType.Attack:
                    c.Arg = ReadArg(r, 1);
                    c.Id = ReadId(r);
                    break;
                case CommandType.Train:
                    c.Id = ReadId(r);
                    c.Arg = r.Byte();
                    // A batch count of 0 is rejected, matching IsWellFormed.
                    c.Extra = r.Int32Checked(1, MaxExtra);
                    break;
                case CommandType.CancelTrain:
                    c.Id = ReadId(r);
                    c.Extra = r.Int32Checked(0, MaxExtra);
                    break;
                case CommandType.SetRally:
                    c.Id = ReadId(r);
                    c.Arg = ReadArg(r, 2);
                    // Only the field that belongs to the mode is read; the other keeps its
                    // default, so Target stays zero and Extra stays -1.
                    if (c.Arg == 1) c.Target = r.Vec();
                    else if (c.Arg == 2) c.Extra = ReadId(r);
                    break;
                default:
                    break;
            }
            // Every check IsWellFormed makes has been applied while decoding, so Write can
            // re-encode this command.
            return c;
        }

        /// <summary>A turn packet: turn, command count, then every command.</summary>
        public static void WriteBundle(ByteWriter w, TurnBundle b)
        {
            // The turn is zigzag encoded, but ReadBundle accepts only 0 to int.MaxValue.
            w.VarInt(b.Turn);
            w.VarUInt((ulong)b.Commands.Count);
            // Commands go out in list order; this method does not call TurnBundle.Order.
            foreach (var c in b.Commands) Write(w, c);
        }

        public static TurnBundle ReadBundle(ByteReader r)
        {
            var bundle = new TurnBundle(r.Int32Checked(0, int.MaxValue));
            ulong count = r.VarUInt();
            // The count is checked before the loop, so a huge count is rejected before any command
            // is decoded.
            if (count > MaxCommandsPerBundle) throw new FormatException("Too many commands in one turn");
            // Any failing command throws out of the loop, so no partial bundle is ever returned.
            for (ulong i = 0; i < count; i++) bundle.Commands.Add(Read(r));
            return bundle;
        }
    }
}
