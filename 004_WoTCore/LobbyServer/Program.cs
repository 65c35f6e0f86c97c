/*
 * Reads argument pairs into LobbyServerOptions fields by reflection, starts a LobbyServer, then
 * calls Update every 5 ms with the milliseconds elapsed since start. Once a minute it logs
 * capacity counts. Ctrl+C or SIGTERM sets one event, which ends the loop; the using declarations
 * then dispose the server.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace WarOfTimes.Net.Lobby
{
    /// <summary>
    /// Runs the lobby server until Ctrl+C or SIGTERM. Each option is given as <c>--Field value</c>, named as
    /// <see cref="LobbyServerOptions"/> names it (for instance <c>--port 7780 --punch false</c>).
    /// </summary>
    public static class Program
    {
        /// <summary>How often the capacity line (<see cref="LobbyServer.Stats"/>, relayed bytes) is logged.</summary>
        const int CapacityLogMs = 60_000;

        public static int Main(string[] args)
        {
            var options = new LobbyServerOptions { Log = line => Console.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss ") + line) };
            // Arguments are read two at a time. A lone trailing argument is checked after the
            // loop, so an unknown option before it is reported first.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                FieldInfo field = args[i].StartsWith("--")
                    ? typeof(LobbyServerOptions).GetField(args[i].Substring(2), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    : null;
                // Field names match case-insensitively. The Log delegate is refused because a
                // string can't become an Action.
                if (field == null || field.FieldType == typeof(Action<string>))
                {
                    Console.Error.WriteLine("unknown option " + args[i]);
                    return 2;
                }
                // For example, "7780" becomes an int and "false" a bool. A value that can't
                // convert throws instead of returning 2.
                field.SetValue(options, Convert.ChangeType(args[i + 1], field.FieldType, CultureInfo.InvariantCulture));
            }
            if (args.Length % 2 != 0)
            {
                Console.Error.WriteLine("option " + args[^1] + " has no value");
                return 2;
            }

            using var stop = new ManualResetEventSlim();
            // Cancelling keeps the process alive, so the loop can end and the server gets
            // disposed.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            using var server = new LobbyServer(options);
            var clock = Stopwatch.StartNew();
            long nextCapacityLog = CapacityLogMs;
            while (!stop.Wait(5))
            {
                long now = clock.ElapsedMilliseconds;
                server.Update(now);
                if (now < nextCapacityLog) continue;
                // The next log is timed from now, so a late tick pushes later logs back instead of
                // bunching them.
                nextCapacityLog = now + CapacityLogMs;
                LobbyStats s = server.Stats();
                options.Log($"{s.Matches} matches ({s.OpenMatches} open, {server.OrphanCount} orphaned), {s.Connections} connections, "
                    + $"{s.Players} players, {s.Spectators} spectators, {server.RelayedBytes} bytes relayed, {server.Introductions} introductions");
            }
            options.Log("lobby stopping");
            return 0;
        }
    }
}
