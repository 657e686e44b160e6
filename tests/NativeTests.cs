/*
 * Runs the window's file jobs and native lookups through its private methods, called by name,
 * against files in a fresh temporary folder for each test. The constructor points XDG_DATA_HOME
 * into that folder so deleted items land in a trash there, and Dispose puts the old value back and
 * removes the folder. Because the variable is process-wide, the collection runs these tests one at
 * a time. Jobs finish in the background, so Until polls for their results.
 */
using System.Reflection;

namespace lorneNix.Tests;

// The trash is found through XDG_DATA_HOME, which these tests point at their own folder.
[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection;

/// <summary>The Windows calls stood in by stubs/native/win32.c, through the program's own code.</summary>
[Collection("environment")]
public class NativeTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "native-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// The previous value, possibly null, is kept so Dispose can put it back.
    /// </summary>
    readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public NativeTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Directory.Delete(_dir, true);
    }

    static T Call<T>(object? on, string name, params object[] args) => (T)Core.Call(on, name, args);

    /// <summary>
    /// Creates any missing parent folders, so a nested name such as src/tree/deep/b.txt is written
    /// in one call.
    /// </summary>
    string Make(string name, string text = "x")
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    string Folder(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    /// <summary>
    /// Calls ShellTransfer with a zero window handle. The tests read null as success and a string
    /// as the reason it refused.
    /// </summary>
    static string? Transfer(bool move, string[] paths, string to, bool fresh) =>
        Call<string?>(null, "ShellTransfer", IntPtr.Zero, move, paths.ToList(), to, fresh);

    static void Until(Func<bool> done)
    {
        // Checks up to 100 times, 100 ms apart, then asserts once more, so a job that never
        // finishes fails the test.
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void Copy_move_and_delete_jobs_do_the_work()
    {
        using var w = new MainWindow(_dir, null);
        _ = w.Handle;
        var a = Make("src/a.txt", "alpha");
        Make("src/tree/deep/b.txt", "beta");
        var to = Folder("to");
        JsonNode Job(string op, object args) => Call<JsonNode>(w, op, args);

        // One job copies a file and a whole folder, and the folder arrives with its nested
        // contents.
        Job("Transfer", new JsonObject { ["op"] = "copy", ["to"] = to, ["paths"] = new JsonArray(a, Path.Combine(_dir, "src", "tree")) });
        Until(() => File.Exists(Path.Combine(to, "tree/deep/b.txt")) && File.ReadAllText(Path.Combine(to, "tree/deep/b.txt")) == "beta");
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(to, "a.txt")));

        // With fresh set, copying onto an existing name keeps the copy beside the original as a -
        // Copy.txt.
        Job("Transfer", new JsonObject { ["op"] = "copy", ["to"] = to, ["paths"] = new JsonArray(a), ["fresh"] = true });
        Until(() => File.Exists(Path.Combine(to, "a - Copy.txt")));

        // A move leaves nothing behind at the source.
        Job("Transfer", new JsonObject { ["op"] = "move", ["to"] = Folder("moved"), ["paths"] = new JsonArray(Path.Combine(to, "tree")) });
        Until(() => File.Exists(Path.Combine(_dir, "moved/tree/deep/b.txt")));
        Assert.False(Directory.Exists(Path.Combine(to, "tree")));

        // Two items of one name go to the trash side by side, each with its .trashinfo.
        Job("Delete", new JsonArray(Path.Combine(_dir, "moved/tree"), Path.Combine(_dir, "src/tree")));
        var trash = Path.Combine(_dir, "data/Trash");
        Until(() => !Directory.Exists(Path.Combine(_dir, "src/tree")));
        // The second tree is stored as tree.2. Its info file records the original path and a
        // deletion time with no zone.
        Assert.True(File.Exists(Path.Combine(trash, "files/tree/deep/b.txt")) && Directory.Exists(Path.Combine(trash, "files/tree.2")));
        var info = File.ReadAllLines(Path.Combine(trash, "info/tree.2.trashinfo"));
        Assert.Equal(["[Trash Info]", "Path=" + Path.Combine(_dir, "src/tree")], info.Take(2));
        Assert.Matches(@"^DeletionDate=\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d$", info[2]);
    }

    [Fact]
    public void A_clash_makes_copies_side_by_side_or_replaces()
    {
        var a = Make("a.txt", "new");
        Make("d/inner.txt");
        var to = Folder("to");
        File.WriteAllText(Path.Combine(to, "a.txt"), "old");
        // Without fresh, the clash replaces the old a.txt with the new text.
        Assert.Null(Transfer(false, [a], to, false));
        Assert.Equal("new", File.ReadAllText(Path.Combine(to, "a.txt")));

        // Fresh copies from several threads at once each take a name of their own.
        var done = Enumerable.Range(0, 3).AsParallel().Select(_ => Transfer(false, [a], to, true)).ToList();
        Assert.All(done, Assert.Null);
        Assert.Null(Transfer(false, [Path.Combine(_dir, "d")], _dir, true));
        // Ordinal order puts a - Copy (2).txt before a - Copy.txt because a space sorts before a
        // dot, and puts a.txt last for the same reason. A folder copied into its own parent
        // becomes d - Copy.
        Assert.Equal(["a - Copy (2).txt", "a - Copy (3).txt", "a - Copy.txt", "a.txt"],
            Directory.GetFiles(to).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(_dir, "d - Copy/inner.txt")));
    }

    [Theory]
    [InlineData("missing", "not found")]
    [InlineData("same", "the source and the destination are the same file")]
    [InlineData("into itself", "the destination is a subfolder of the source")]
    [InlineData("file over folder", "already there")]
    public void A_refusal_says_why(string how, string why)
    {
        var a = Make("d/a.txt");
        // The same case copies a into the folder it is already in. The last case makes a folder
        // named a.txt inside o, so copying the file a.txt into o meets a folder of that name.
        var (from, to) = how switch
        {
            "missing" => (Path.Combine(_dir, "nothing"), _dir),
            "same" => (a, Path.Combine(_dir, "d")),
            "into itself" => (Path.Combine(_dir, "d"), Folder("d/sub")),
            _ => (a, Path.GetDirectoryName(Folder("o/a.txt"))!),
        };
        Assert.Equal(why, Transfer(false, [from], to, false));
    }

    [Fact]
    public void Locale_code_page_and_network_answer_from_this_machine()
    {
        // GetACP is public and static, so it is called directly rather than by name.
        Assert.Equal(1252u, MainWindow.GetACP());
        var book = Path.Combine(_dir, "b.xlsx");
        File.WriteAllBytes(book, Xlsx.Blank(false));
        Assert.NotNull(Xlsx.Read(book));                // the static init asks GetLocaleInfoEx

        using var w = new MainWindow(_dir, null);
        _ = w.Handle;
        // With nothing found on the network, both the scan and the listing of NetworkPath come
        // back empty.
        Assert.Empty(Call<List<string>>(null, "ScanNetwork"));
        Assert.Empty(Call<JsonNode>(w, "Dispatch", "list", new JsonObject { ["path"] = MainWindow.NetworkPath })["entries"]!.AsArray());
        // The listing starts a scan in the background, which reports back on the window's thread.
        var scanning = typeof(MainWindow).GetField("_netScanning", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // DoEvents runs the posted report on this thread. Without it the flag would stay set and
        // Until would fail.
        Until(() => { System.Windows.Forms.Application.DoEvents(); return !(bool)scanning.GetValue(w)!; });
        // A host that gives no answer is reported as a missing folder, with its name in the
        // message.
        var no = Assert.Throws<DirectoryNotFoundException>(() => Call<JsonNode>(w, "Dispatch", "list", new JsonObject { ["path"] = @"\\pc" }));
        Assert.Equal(@"No answer from \\pc", no.Message);
    }
}
