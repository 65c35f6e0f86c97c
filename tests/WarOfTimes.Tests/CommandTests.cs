/*
 * Round-trips command bundles through the byte codec and whole replays through Encode and Decode.
 * Commands are compared by their ToString text, one element at a time. Sample builds one bundle
 * holding seven commands of different kinds, and its turn number is its only input, so two calls
 * give equal bundles.
 */
using System;
using WarOfTimes.Math;
using WarOfTimes.Sim;
using WarOfTimes.Sim.Commands;
using WarOfTimes.Sim.Map;
using Xunit;

namespace WarOfTimes.Tests
{
    /// <summary>Turn bundles and replays as they cross the wire and the disk.</summary>
    public class CommandTests
    {
        static TurnBundle Sample(int turn)
        {
            var b = new TurnBundle(turn);
            b.Commands.Add(Command.Move(1, new[] { 3, 7 }, new FixVec2(Fix64.FromInt(12), Fix64.FromInt(40)), true));
            b.Commands.Add(Command.Gather(0, new[] { 2 }, 55));
            b.Commands.Add(Command.WorkAt(0, new[] { 4 }, 9));
            b.Commands.Add(Command.BuildWall(0, new[] { 5 }, 3, 10, 10, 20, 14, 2));
            b.Commands.Add(Command.SetRallyNode(1, 8, 77));
            b.Commands.Add(Command.Train(1, 8, 2, 5));
            b.Commands.Add(Command.Research(0, 1, 6, 1));
            return b;
        }

        [Fact]
        public void BundleRoundTripsThroughTheCodec()
        {
            var w = new ByteWriter();
            CommandCodec.WriteBundle(w, Sample(42));
            var back = CommandCodec.ReadBundle(new ByteReader(w.ToArray()));
            Assert.Equal(42, back.Turn);
            // Sample is called again so the decoded commands are checked against freshly built
            // ones.
            Assert.Equal(Sample(42).Commands.ConvertAll(c => c.ToString()), back.Commands.ConvertAll(c => c.ToString()));
        }

        [Fact]
        public void MalformedCommandsAreRefused()
        {
            Assert.True(CommandCodec.IsWellFormed(Command.Gather(0, new[] { 1 }, 3)));
            Assert.False(CommandCodec.IsWellFormed(Command.Move(0, new int[0], default)));             // nobody to move
            Assert.False(CommandCodec.IsWellFormed(Command.Train(0, 1, 2, 0)));                        // zero count
            Assert.False(CommandCodec.IsWellFormed(Command.Gather(0, new[] { -1 }, 3)));               // bad unit id
            var truncated = new ByteWriter();
            CommandCodec.WriteBundle(truncated, Sample(1));
            // Dropping the last 3 bytes cuts a command short. Reading must throw FormatException
            // rather than return a partial bundle.
            byte[] cut = truncated.ToArray()[..^3];
            Assert.Throws<FormatException>(() => CommandCodec.ReadBundle(new ByteReader(cut)));
        }

        [Fact]
        public void ReplayEncodesAndDecodes()
        {
            var settings = new MatchSettings { Map = new MapSettings(7, MapSize.Small, 2) };
            var rep = new Replay(settings, 0xABCDUL, 0x1234UL);
            // Turns are recorded in order from 0. Recording turn 5 right after turn 1 skips ahead,
            // which throws below.
            rep.Record(new TurnBundle(0));
            rep.Record(Sample(1));
            rep.FinalHash = 99;
            var back = Replay.Decode(rep.Encode());
            Assert.Equal(2, back.TurnCount);
            Assert.Equal(rep.CommandCount, back.CommandCount);
            Assert.Equal(settings.ToString(), back.Settings.ToString());
            Assert.Equal(Sample(1).Commands.ConvertAll(c => c.ToString()), back.BundleFor(1).Commands.ConvertAll(c => c.ToString()));
            Assert.Throws<InvalidOperationException>(() => rep.Record(new TurnBundle(5)));
            byte[] bytes = rep.Encode();
            // Flipping every bit of the first byte corrupts the encoding, and Decode must reject
            // it.
            bytes[0] ^= 0xFF;
            Assert.Throws<FormatException>(() => Replay.Decode(bytes));
        }
    }
}
