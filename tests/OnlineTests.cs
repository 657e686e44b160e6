/*
 * Runs the Online account operations against a local account server run by a Node process. Each PC
 * is a folder of its own, whose online.json holds that PC's state. AccountServer is a class
 * fixture shared by the OnlineTests tests: it starts the server, takes its URL from the first line
 * the process prints and sets LORNENIX_SERVER to it. On disposal it stops the server and deletes
 * the key files named in the PCs' states. Each test uses a user name of its own, so tests never
 * share an account.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;

namespace lorneNix.Tests;

/// <summary>The account-server stand-in on a free port; LORNENIX_SERVER points Online at it before Online's first use.</summary>
public sealed class AccountServer : IDisposable
{
    /// <summary>
    /// Empty until Start reads the server's first output line.
    /// </summary>
    public string Url = "";
    public readonly string Root = Path.Combine(Path.GetTempPath(), "lorneNix-online-" + Guid.NewGuid().ToString("N"));
    private Process? _node;

    public AccountServer()
    {
        Directory.CreateDirectory(Root);
        // Port 0 is passed to the script. The URL it prints carries the port in use, which a later
        // Start can reuse.
        Start(0);
        Environment.SetEnvironmentVariable("LORNENIX_SERVER", Url);
    }

    public void Start(int port)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/server/account-server.js"))) dir = Path.GetDirectoryName(dir)!;
        _node = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(dir, "stubs/server/account-server.js")}\" {port}")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The line is read on another task so the wait can give up after 15 s instead of blocking.
        var line = Task.Run(() => _node.StandardOutput.ReadLine());
        Assert.True(line.Wait(15000), "the server did not start");
        Url = line.Result!.Substring("listening on ".Length);
    }

    public void Stop()
    {
        // Kills the process, then waits up to 5 s for it to exit before releasing it.
        _node!.Kill();
        _node.WaitForExit(5000);
        _node.Dispose();
    }

    public void Dispose()
    {
        Stop();
        // The keys these PCs made or left pending, then their state.
        var keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorneNix");
        // Each online.json may name a key and a pending key. Those files are deleted from the
        // local application data folder, and a missing entry is skipped.
        foreach (var state in Directory.GetFiles(Root, "online.json", SearchOption.AllDirectories))
            foreach (var name in new[] { "key", "pending" })
                if ((string?)JsonNode.Parse(File.ReadAllText(state))![name] is { } key) File.Delete(Path.Combine(keys, key));
        Directory.Delete(Root, true);
    }
}

public class OnlineTests(AccountServer server) : IClassFixture<AccountServer>
{
    private readonly string _user = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

    // A PC is a state folder of its own: its key is a key of its own name.
    private string Pc(string name) => Directory.CreateDirectory(Path.Combine(server.Root, _user, name)).FullName;
    private static JsonObject Args(string json) => JsonNode.Parse(json)!.AsObject();
    /// <summary>
    /// Runs one operation as the PC whose state folder is pc, with args given as JSON text.
    /// </summary>
    private static JsonNode Run(string pc, string op, string args = "{}") => Online.Run(op, Args(args), pc);
    private static JsonArray Pcs(string pc) => Run(pc, "online-account")["pcs"]!.AsArray();
    private static JsonObject Kept(string pc) => JsonNode.Parse(File.ReadAllText(Path.Combine(pc, "online.json")))!.AsObject();
    // Right after joining, the only PC this one knows is itself.
    private static string Joined(JsonNode answer, string pc) { Assert.True((bool)answer["joined"]!); return (string)Kept(pc)["known"]![0]!; }

    [Fact]
    public void Connect_add_pcs_new_code_share_and_offline()
    {
        // Online reads its server from the variable the fixture set.
        Assert.Equal(server.Url, Online.Server);
        string a = Pc("a"), b = Pc("b"), c = Pc("c");
        // The first connect creates the account and returns a recovery code for adding PCs.
        var made = Run(a, "online-connect", $"{{\"username\":\"{_user}\"}}");
        var code = (string)made["recovery_code"]!;
        Assert.True((bool)made["joined"]! && code.Length > 0);
        var state = Run(a, "online-state");
        Assert.True((bool)state["connected"]!);
        Assert.Equal(_user, (string?)state["username"]);
        // Every PC folder runs on this machine, so the PC is listed under the machine name.
        Assert.Equal(Environment.MachineName, (string?)Pcs(a).Single()["pc_name"]);

        // After b joins with the code, a sees two PCs, one of them in the added list.
        var bId = Joined(Run(b, "online-add-pc", $"{{\"username\":\"{_user}\",\"code\":\"{code}\"}}"), b);
        var account = Run(a, "online-account");
        Assert.Equal(2, account["pcs"]!.AsArray().Count);
        Assert.Single(account["added"]!.AsArray());

        // A new code replaces the old one.
        var code2 = (string)Run(a, "online-new-code")["recovery_code"]!;
        // c's attempt with the first code is refused as bad_code; its attempt with the new code
        // succeeds.
        Assert.Equal("bad_code", (string?)Run(c, "online-add-pc", $"{{\"username\":\"{_user}\",\"code\":\"{code}\"}}")["error"]);
        var cId = Joined(Run(c, "online-add-pc", $"{{\"username\":\"{_user}\",\"code\":\"{code2}\"}}"), c);
        // The folder is written through JsonValue so its backslashes are escaped. The saved file
        // must hold the new code.
        var saved = (string)Run(a, "online-save-code", $"{{\"folder\":{JsonValue.Create(a).ToJsonString()},\"username\":\"{_user}\",\"code\":\"{code2}\"}}")["path"]!;
        Assert.Contains(code2, File.ReadAllText(saved));

        // Removing another PC, then this one: it forgets its key.
        var cKey = (string)Kept(c)["key"]!;
        // Removing b from a reports self false. When c removes its own id it reports self true,
        // disconnects and deletes its key file, leaving a alone in the list.
        Assert.False((bool)Run(a, "online-remove-pc", $"{{\"keyId\":\"{bId}\"}}")["self"]!);
        Assert.True((bool)Run(c, "online-remove-pc", $"{{\"keyId\":\"{cId}\"}}")["self"]!);
        Assert.False((bool)Run(c, "online-state")["connected"]!);
        Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorneNix", cKey)));
        Assert.Single(Pcs(a));

        // One file as itself with a QR, two files zipped; each link gives the file back.
        File.WriteAllText(Path.Combine(a, "one.txt"), new string('x', 300000));
        File.WriteAllText(Path.Combine(a, "two.txt"), "two");
        var told = new List<int>();
        // The 300000-character file is shared on its own with a QR. The progress callback ends at
        // 100, and the QR comes back as SVG markup.
        var one = Online.Share(Args($"{{\"name\":\"one.txt\",\"pack\":false,\"qr\":true,\"paths\":[{JsonValue.Create(Path.Combine(a, "one.txt")).ToJsonString()}]}}"), a, told.Add);
        Assert.Equal(100, told.Last());
        Assert.StartsWith("<svg", (string)one["qr"]!);
        // Without pack set to false, the two files come back as one zip holding both names.
        var both = Online.Share(Args($"{{\"name\":\"both.zip\",\"paths\":[{JsonValue.Create(Path.Combine(a, "one.txt")).ToJsonString()},{JsonValue.Create(Path.Combine(a, "two.txt")).ToJsonString()}]}}"), a, _ => { });
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
        {
            Assert.Equal(300000, http.GetByteArrayAsync((string)one["link"]!).Result.Length);
            using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(new MemoryStream(http.GetByteArrayAsync((string)both["link"]!).Result));
            Assert.Equal(new[] { "one.txt", "two.txt" }, zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>().Select(e => e.Name).OrderBy(n => n));
        }
        var shares = Run(a, "online-shares")["shares"]!.AsArray();
        // The share list shows the same link under the share's id. After that share is removed,
        // only the zip share remains.
        Assert.Equal((string?)one["link"], (string?)shares.Single(s => (long)s!["id"]! == (long)one["id"]!)!["link"]);
        Assert.True((bool)Run(a, "online-share-remove", $"{{\"id\":\"{one["id"]}\"}}")["removed"]!);
        Assert.Equal((long)both["id"]!, (long)Run(a, "online-shares")["shares"]!.AsArray().Single()!["id"]!);

        // The server down: every op that asks it answers offline.
        var port = new Uri(server.Url).Port;
        server.Stop();
        try
        {
            foreach (var (op, args) in new[] { ("online-account", "{}"), ("online-connect", "{\"username\":\"x\"}"),
                ("online-add-pc", "{\"username\":\"x\",\"code\":\"y\"}"), ("online-remove-pc", "{\"keyId\":\"z\"}"),
                ("online-new-code", "{}"), ("online-shares", "{}"), ("online-share-remove", "{\"id\":\"1\"}") })
                Assert.Equal("offline", (string?)Run(op.Contains("add") || op.Contains("connect") ? b : a, op, args)["error"]);
            Assert.Equal("offline", (string?)Online.Share(Args($"{{\"name\":\"t\",\"paths\":[{JsonValue.Create(Path.Combine(a, "two.txt")).ToJsonString()}]}}"), a, _ => { })["error"]);
        }
        finally { server.Start(port); }
    }

    [Fact]
    public void Refusals_exists_full_unknown_key_and_replayed()
    {
        string a = Pc("a"), b = Pc("b"), c = Pc("c"), d = Pc("d");
        // A second connect with a user name already in use answers exists and creates no account.
        var code = (string)Run(a, "online-connect", $"{{\"username\":\"{_user}\"}}")["recovery_code"]!;
        Assert.True((bool)Run(b, "online-connect", $"{{\"username\":\"{_user}\"}}")["exists"]!);
        var add = $"{{\"username\":\"{_user}\",\"code\":\"{code}\"";
        var bId = Joined(Run(b, "online-add-pc", add + "}"), b);
        Joined(Run(c, "online-add-pc", add + "}"), c);

        // Full: the PCs are offered; naming one to remove makes room.
        var full = Run(d, "online-add-pc", add + "}");
        Assert.True((bool)full["full"]!);
        Assert.Equal(3, full["pcs"]!.AsArray().Count);
        Joined(Run(d, "online-add-pc", add + $",\"remove\":\"{bId}\"}}"), d);

        // The removed PC's key is unknown now: it leaves the account and deletes the key.
        var removed = Run(b, "online-account");
        Assert.True((bool)removed["removed"]! && !(bool)removed["connected"]!);
        Assert.False((bool)Run(b, "online-state")["connected"]!);
        Assert.Equal(3, Pcs(a).Count);

        // Another process took this timestamp: one retry with the next.
        var last = typeof(Online).GetField("_lastTs", BindingFlags.NonPublic | BindingFlags.Static)!;
        // _lastTs is private and static. Setting it a minute ahead of the clock makes the next
        // request's stamp the value read back as taken.
        last.SetValue(null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000);
        Run(a, "online-account");
        var taken = (long)last.GetValue(null)!;
        // Setting it to taken − 1 makes the next stamp equal taken, which the server has already
        // seen. Ending at taken + 1 shows a single retry with the next value, and the call still
        // connects.
        last.SetValue(null, taken - 1);
        Assert.True((bool)Run(a, "online-account")["connected"]!);
        Assert.Equal(taken + 1, (long)last.GetValue(null)!);
    }
}
