using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WoT.Launcher.Logic;

internal enum LobbyState
{
    Checking,
    Online,
    Offline,

    /// <summary>The lobby answered but runs another lobby protocol: online play won't work.</summary>
    Mismatch,
}

internal sealed class ServerStatus(LobbyState state, string title, string detail)
{
    public static readonly ServerStatus Checking = new(LobbyState.Checking, "Checking the lobby…", "");

    public LobbyState State { get; } = state;
    public string Title { get; } = title;
    public string Detail { get; } = detail;
}

/// <summary>
/// Asks the project's lobby server (004's <c>LobbyServer</c>) whether it is up, as the game does:
/// connect with the key <c>WarOfTimesLobby/3</c> plus the game's version, and read the
/// <c>ServerInfo</c> the lobby sends every new connection. The lobby speaks LiteNetLib 2.1.5,
/// which has no .NET Framework build, so the few packets this needs are written by hand here.
/// </summary>
internal static class LobbyStatus
{
    private const int DefaultPort = 7780;
    private const string ConnectionKey = "WarOfTimesLobby/3";
    private const byte ServerInfo = 27;

    // LiteNetLib 2.1.5: protocol id, and the packet kinds in the low five bits of the first byte.
    private const int LiteNetLibProtocol = 13;
    private const int Channeled = 1, ReliableMerged = 2, ConnectRequest = 6, ConnectAccept = 7, Disconnect = 8, Merged = 13, InvalidProtocol = 16;

    /// <summary>The lobby's status; Offline when it doesn't answer within <paramref name="timeout"/>. Never throws.</summary>
    public static Task<ServerStatus> QueryAsync(string lobby, string? gameExe, TimeSpan timeout) => Task.Run(() =>
    {
        try
        {
            return Query(lobby, GameVersion(gameExe), timeout);
        }
        catch (Exception)
        {
            return Offline("No answer from " + lobby); // e.g. nothing listens there
        }
    });

    private static ServerStatus Query(string lobby, string version, TimeSpan timeout)
    {
        int colon = lobby.LastIndexOf(':');
        using var udp = new UdpClient();
        udp.Connect(colon < 0 ? lobby : lobby.Substring(0, colon), colon < 0 ? DefaultPort : int.Parse(lobby.Substring(colon + 1)));

        long time = DateTime.UtcNow.Ticks;
        byte[] request = Request(time, (IPEndPoint)udp.Client.RemoteEndPoint, version);
        var clock = Stopwatch.StartNew();
        bool accepted = false;
        int connection = 0;

        while (clock.Elapsed < timeout)
        {
            // LiteNetLib's own client also repeats the request until the server accepts.
            if (!accepted)
            {
                udp.Send(request, request.Length);
            }

            if (!udp.Client.Poll(500_000, SelectMode.SelectRead))
            {
                continue;
            }

            IPEndPoint? from = null;
            byte[] packet = udp.Receive(ref from); // throws when nothing listens on the port
            switch (packet[0] & 0x1F)
            {
                case ConnectAccept:
                    accepted = true;
                    connection = packet[9];
                    break;
                case Disconnect:
                case InvalidProtocol:
                    return Offline(lobby + " turned the connection away");
                default:
                    int info = FindServerInfo(packet, 0, packet.Length);
                    if (info >= 0)
                    {
                        // Leave at once rather than time out on the lobby's side.
                        byte[] bye = [(byte)(Disconnect | connection << 5), .. BitConverter.GetBytes(time)];
                        udp.Send(bye, bye.Length);
                        return Read(lobby, packet, info);
                    }

                    break;
            }
        }

        return Offline("No answer from " + lobby);
    }

    /// <summary>LiteNetLib's ConnectRequest: protocol id, connection time, peer id, the address dialled, then the key.</summary>
    private static byte[] Request(long time, IPEndPoint lobby, string version)
    {
        SocketAddress address = lobby.Serialize();
        var packet = new List<byte> { ConnectRequest };
        packet.AddRange(BitConverter.GetBytes(LiteNetLibProtocol));
        packet.AddRange(BitConverter.GetBytes(time));
        packet.AddRange(BitConverter.GetBytes(0));
        packet.Add((byte)address.Size);
        for (int i = 0; i < address.Size; i++)
        {
            packet.Add(address[i]);
        }

        foreach (string text in new[] { ConnectionKey, version })
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(text);
            packet.AddRange(BitConverter.GetBytes((ushort)(utf8.Length + 1)));
            packet.AddRange(utf8);
        }

        return packet.ToArray();
    }

    /// <summary>Where the ServerInfo message starts in a reliable packet (as sent, or merged), or -1.</summary>
    private static int FindServerInfo(byte[] p, int start, int end)
    {
        switch (p[start] & 0x1F)
        {
            case Channeled: // [kind][ushort sequence][channel][message]
                return p[start + 4] == ServerInfo ? start + 4 : -1;
            case ReliableMerged: // the same header, then [ushort size][message]…
                for (int i = start + 4; i + 2 < end; i += 2 + BitConverter.ToUInt16(p, i))
                {
                    if (p[i + 2] == ServerInfo)
                    {
                        return i + 2;
                    }
                }

                return -1;
            case Merged: // [kind], then [ushort size][packet]…
                for (int i = start + 1; i + 2 < end; i += 2 + BitConverter.ToUInt16(p, i))
                {
                    int found = FindServerInfo(p, i + 2, i + 2 + BitConverter.ToUInt16(p, i));
                    if (found >= 0)
                    {
                        return found;
                    }
                }

                return -1;
            default:
                return -1;
        }
    }

    /// <summary>ServerInfo: VarInt protocol, String game version, Byte compatible, String why not.</summary>
    private static ServerStatus Read(string lobby, byte[] p, int at)
    {
        int pos = at + 1;
        VarUInt(p, ref pos);
        string version = Utf16(p, ref pos);
        bool compatible = p[pos++] != 0;
        string mismatch = Utf16(p, ref pos);

        return compatible
            ? new ServerStatus(LobbyState.Online, "Online", lobby + (version.Length > 0 ? " · version " + version : ""))
            : new ServerStatus(LobbyState.Mismatch, "The lobby runs another version", mismatch);
    }

    private static ulong VarUInt(byte[] p, ref int pos)
    {
        ulong value = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte b = p[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80)
            {
                return value;
            }
        }
    }

    private static string Utf16(byte[] p, ref int pos)
    {
        int length = (int)VarUInt(p, ref pos);
        string text = Encoding.Unicode.GetString(p, pos, length);
        pos += length;
        return text;
    }

    /// <summary>The version the game's exe carries (a Unity player carries Application.version), at most 32 characters as the lobby reads it.</summary>
    private static string GameVersion(string? gameExe)
    {
        string version = gameExe is null ? "" : FileVersionInfo.GetVersionInfo(gameExe).ProductVersion ?? "";
        return version.Length > 32 ? version.Substring(0, 32) : version;
    }

    private static ServerStatus Offline(string detail) => new(LobbyState.Offline, "Offline", detail);
}
