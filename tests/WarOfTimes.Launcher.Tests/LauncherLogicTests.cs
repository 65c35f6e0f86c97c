/*
 * Tests the launcher's logic without its window. It covers settings saved to and read back from
 * disk, patch notes parsed from Markdown, links and banner choice, the order of feed addresses,
 * finding the game executable, and the feed and lobby calls over real loopback sockets. Tests that
 * touch disk make their own folder with TempDir, so they see none of one another's files. The
 * network tests take a port from FreePort. The lobby-online test also starts the built lobby
 * server as a child process and kills it when it is done.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WoT.Launcher.Logic;
using WoT.Settings;
using Xunit;

namespace WarOfTimes.Launcher.Tests;

public class LauncherLogicTests
{
    /// <summary>
    /// Makes a new folder under the system temp path, named with a GUID so that no two tests share
    /// one.
    /// </summary>
    private static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wot-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
        // The 'sub' folder does not exist yet, so the Save below only succeeds if it can write
        // into a folder that isn't there.
        string path = Path.Combine(TempDir(), "sub", "launcher.json");
        Assert.Equal("stable", LauncherSettings.Load(path).Channel); // nothing saved yet: the defaults

        // Save reports success as a bool, and the test requires true.
        Assert.True(new LauncherSettings { Channel = "beta", LastBanner = 1, Lobby = "127.0.0.1:7781" }.Save(path));
        LauncherSettings loaded = LauncherSettings.Load(path);

        Assert.Equal(("beta", 1, "127.0.0.1:7781"), (loaded.Channel, loaded.LastBanner, loaded.Lobby));
    }

    [Fact]
    public void PatchNotesAreParsed()
    {
        // The input mixes an HTML comment, a level-2 and a level-1 heading, bold text, a Markdown
        // link and a CRLF line end. Only the two headings become notes, in order.
        IReadOnlyList<PatchNote> notes = PatchNotes.Parse("<!-- stand-in -->\n## 1.1: Fords\n- **Fords** and [bridges](http://x/)\r\n\n# 1.0\nFirst.");

        Assert.Equal(["1.1: Fords", "1.0"], notes.Select(n => n.Heading));
        // ToPlainText turns the list dash into a bullet and drops the bold markers and the link
        // target, keeping the link text.
        Assert.Equal("• Fords and bridges", PatchNotes.ToPlainText(notes[0].Body));
        // Null input gives an empty list rather than an exception.
        Assert.Empty(PatchNotes.Parse(null));
    }

    [Fact]
    public void LinksAreRead()
    {
        // The bugs entry is a file URL, so Parse keeps only the web address.
        Links links = Links.Parse("{\"discord\": \"https://discord.example/wot\", \"bugs\": \"file:///etc/passwd\"}");

        Assert.Equal("https://discord.example/wot", links.Discord);
        Assert.Null(links.Bugs); // only web pages are handed to the shell
        // Malformed JSON yields a Links whose fields are null, with no exception.
        Assert.Null(Links.Parse("{ not json").Discord);
    }

    [Fact]
    public void NextBannerNeverRepeats()
    {
        // Covers last = -1 as well as each of the 3 banners. 200 draws apiece catch a random pick
        // landing on the previous banner.
        for (int last = -1; last < 3; last++)
        {
            for (int i = 0; i < 200; i++)
            {
                int next = Banners.Next(last, 3);
                Assert.InRange(next, 0, 2);
                Assert.NotEqual(last, next);
            }
        }
    }

    [Fact]
    public void FeedCandidatesPutTheOverrideAlone()
    {
        var settings = new LauncherSettings { Feed = "http://127.0.0.1:9000" };

        // An explicit feed argument replaces everything, including the saved Feed, and gains a
        // trailing slash.
        Assert.Equal(["http://127.0.0.1:8765/"], Feeds.Candidates(settings, "http://127.0.0.1:8765"));
        // Without that argument, the saved feed comes first and Feeds.Default follows as a
        // fallback.
        Assert.Equal(["http://127.0.0.1:9000/", Feeds.Default], Feeds.Candidates(settings, null));
    }

    [Fact]
    public void GameIsLocatedBesideItsDataFolder()
    {
        string dir = TempDir();
        string game = Path.Combine(dir, "Game");
        // The executable sits one folder down, beside WarOfTimes_Data, next to a crash handler
        // exe.
        Directory.CreateDirectory(Path.Combine(game, "WarOfTimes_Data"));
        File.WriteAllText(Path.Combine(game, "UnityCrashHandler64.exe"), "");
        File.WriteAllText(Path.Combine(game, "WarOfTimes.exe"), "");

        // The given path does not exist, so Find searches dir and returns the game exe rather than
        // the crash handler beside it.
        Assert.Equal(Path.Combine(game, "WarOfTimes.exe"), GameLocator.Find(dir, Path.Combine(dir, "missing.exe")));
        // A given path that exists is returned as it is, even when it is the crash handler.
        Assert.Equal(Path.Combine(game, "UnityCrashHandler64.exe"), GameLocator.Find(dir, Path.Combine(game, "UnityCrashHandler64.exe")));
        // An empty folder and no given path give null.
        Assert.Null(GameLocator.Find(TempDir(), null));
    }

    [Fact]
    public async Task MissingFeedIsAnsweredFromTheCache()
    {
        // A unique name keeps this run's cached copy apart from other runs. The finally block
        // deletes it from the feed folder beside the default settings path.
        string name = $"test-{Guid.NewGuid():N}.md";
        int port = FreePort();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Answers exactly one request, so the second fetch can only be served from what the first
        // one cached.
        _ = Task.Run(async () =>
        {
            HttpListenerContext context = await http.GetContextAsync();
            byte[] body = Encoding.UTF8.GetBytes("## 1.0\nNotes");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });

        try
        {
            Assert.Equal("## 1.0\nNotes", await FeedFile.FetchAsync($"http://127.0.0.1:{port}/", name));
            http.Stop();
            // The listener is stopped and the port is a new one, so the network fetch fails and
            // the cached text must come back.
            Assert.Equal("## 1.0\nNotes", await FeedFile.FetchAsync($"http://127.0.0.1:{FreePort()}/", name));
        }
        finally
        {
            File.Delete(Path.Combine(Path.GetDirectoryName(LauncherSettings.DefaultPath)!, "feed", name));
        }
    }

    [Fact]
    public async Task LobbyIsOfflineWhenNothingAnswers()
    {
        // Nothing listens on a port freed just now, so the query must report Offline within the
        // 2-second timeout.
        ServerStatus status = await LobbyStatus.QueryAsync($"127.0.0.1:{FreePort()}", null, TimeSpan.FromSeconds(2));

        Assert.Equal(LobbyState.Offline, status.State);
    }

    [Fact]
    public async Task LobbyIsOnlineAgainstTheLobbyServer()
    {
        int port = FreePort();
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "004_WoTCore"))) root = Path.GetDirectoryName(root)!;
        string dll = Path.Combine(root, "004_WoTCore/LobbyServer/bin/Debug/net10.0/WarOfTimes.LobbyServer.dll");
        // Standard output is redirected so the test can wait for the server's startup line before
        // querying it.
        var info = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{dll}\" --port {port}") { UseShellExecute = false, RedirectStandardOutput = true };
        using var lobby = System.Diagnostics.Process.Start(info)!;
        try
        {
            // Reading the first line blocks until the server says it is listening, so the query
            // does not race the server's startup.
            Assert.Contains("lobby listening", await lobby.StandardOutput.ReadLineAsync());
            // LobbyOf has to skip the earlier -wotLobby pair and the trailing -wotBot flag.
            string lobbyArg = Program.LobbyOf(["-wotLobby", "127.0.0.1:1", "-wotLobby", $"127.0.0.1:{port}", "-wotBot"])!; // the last one, as the game reads them
            Assert.Equal(LobbyState.Online, (await LobbyStatus.QueryAsync(lobbyArg, null, TimeSpan.FromSeconds(6))).State);
        }
        finally
        {
            // Runs even when an assertion fails, so no server outlives the test.
            lobby.Kill();
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port. The port is read, then released for the
    /// caller to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
