/*
 * Tests the PowerShell session class and the window's shell, tool-listing and launch functions,
 * calling private MainWindow members by reflection through Core.Call. Each test instance runs with
 * the working directory set to the stubs/powershell folder and gets a fresh temporary folder, both
 * undone in Dispose. Events gathers a session's output, finish and failure events into one queue,
 * and Until drains it up to a given block's finish. Shell-related tests therefore read results as
 * ordered lines such as "out text" or "done 2 0 folder".
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace lorneNix.Tests;

// These tests change the working directory and the environment, so they run alone.
[CollectionDefinition("shell alone", DisableParallelization = true)]
public class ShellAloneCollection { }

// Mono names no System or Program Files folder, so the code's PowerShell paths are relative: the
// working directory is the stand-in folder, as the start sets it.
[Collection("shell alone")]
public sealed class ShellTests : IDisposable
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Four levels up from the test output folder, where the stubs folder sits beside the test
    /// project.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));
    readonly string _cwd = Environment.CurrentDirectory;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own uniquely named folder.
    /// </summary>
    readonly string _tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"))).FullName;

    public ShellTests() => Environment.CurrentDirectory = Path.Combine(Stubs, "powershell");
    public void Dispose() { Environment.CurrentDirectory = _cwd; Directory.Delete(_tmp, true); }

    // The session's events, as ShellSay turns them into `shell` pushes.
    sealed class Events
    {
        /// <summary>
        /// Events are raised off the test thread; the blocking queue lets Until wait for them in
        /// arrival order.
        /// </summary>
        readonly BlockingCollection<string> _got = new();
        public ShellSession Wire(ShellSession s)
        {
            s.Wrote += (text, error) => _got.Add((error ? "err " : "out ") + text);
            s.Finished += (n, code, folder) => _got.Add($"done {n} {code} {folder}");
            s.Failed += text => _got.Add("error " + text);
            return s;
        }
        public List<string> Until(int block)
        {
            var got = new List<string>();
            while (true)
            {
                // Each event is waited for up to 30 s; on timeout the message lists what came so
                // far.
                Assert.True(_got.TryTake(out var e, 30000), $"no done for block {block}: {string.Join(" | ", got)}");
                got.Add(e);
                // The trailing space keeps block 1 from matching "done 10 …"; events after this
                // one stay queued for the next call.
                if (e.StartsWith($"done {block} ")) return got;
            }
        }
    }

    /// <summary>
    /// Core.Call rethrows a function's own exception, so Assert.Throws sees it rather than
    /// TargetInvocationException.
    /// </summary>
    static object? Call(object? on, string name, params object?[] args) => Core.Call(on, name, args);

    [Fact]
    public void Shell_runs_commands_in_a_folder_lists_tools_and_stops()
    {
        var odd = Directory.CreateDirectory(Path.Combine(_tmp, "a b'c")).FullName;
        File.WriteAllText(Path.Combine(_tmp, "ü.txt"), "");
        var tools = (string)typeof(MainWindow).GetProperty("ToolsFolder", Any)!.GetValue(null)!;
        // Recorded so the finally block deletes the tools folder's parent only when this test
        // created it.
        var made = !Directory.Exists(Path.GetDirectoryName(tools));
        var tool = Path.Combine(Directory.CreateDirectory(tools).FullName, "t" + Guid.NewGuid().ToString("N") + ".ps1");
        // Comment-based help gives the synopsis the listing reports as "about", and the param
        // block gives one default-valued and one switch parameter.
        File.WriteAllText(tool, "<#\n.SYNOPSIS\nSays hello.\n#>\nparam([string]$Name = 'you', [switch]$Loud)\n\"hello $Name\"\n");
        using var w = new MainWindow(_tmp, null);
        var field = typeof(MainWindow).GetField("_shell", Any)!;
        var ev = new Events();
        // ShellSay's reply carries the block number that the matching "done" event repeats.
        int Say(string text, string folder, bool seven = false) => (int)((JsonNode)Call(w, "ShellSay", text, folder, seven, false)!)["block"]!;
        try
        {
            var listed = ((JsonNode)Call(null, "Tools")!)["tools"]!.AsArray().Single(t => (string)t!["path"]! == tool)!;
            Assert.Equal("Says hello.", (string)listed["about"]!);
            Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""[{"name":"Name","value":"'you'","switch":false},{"name":"Loud","value":"","switch":true}]"""), listed["params"]));

            // Made and wired as ShellSay makes it, and started in a folder with a space and a quote.
            var s = ev.Wire(new ShellSession(odd, tools, false, false));
            s.Start();
            field.SetValue(w, s);
            // The "done" event reports the folder after the command, so Set-Location .. from "a
            // b'c" ends in _tmp.
            Assert.Equal($"done 1 0 {_tmp}", ev.Until(Say("Set-Location ..", odd)).Last());
            Assert.Equal(new[] { "out a b'c", "out ü.txt", $"done 2 0 {_tmp}" }, ev.Until(Say("Get-ChildItem -Name", _tmp)));
            // A command spanning several lines runs as one block, its two outputs sharing block 3.
            Assert.Equal(new[] { "out hello Ann ✓", "out two", $"done 3 0 {_tmp}" },
                ev.Until(Say("(& (Join-Path $tools '" + Path.GetFileName(tool) + "') -Name Ann) + ' ✓'\nif ($true) {\n  'two' }", _tmp)));

            // Stopped, the next command starts a new shell, here PowerShell 7.
            Call(w, "ShellStop");
            Assert.True(SpinWait.SpinUntil(() => !s.IsRunning, 10000));
            // The empty command with seven set makes the new session, taking block 1, so the next
            // command is block 2.
            Say("", _tmp, seven: true);
            var seven = (ShellSession)field.GetValue(w)!;
            Assert.NotSame(s, seven);
            Assert.Equal(Path.Combine("PowerShell", "7", "pwsh.exe"), ((System.Diagnostics.ProcessStartInfo)typeof(ShellSession).GetField("_psi", Any)!.GetValue(seven)!).FileName);
            ev.Wire(seven);
            var after = ev.Until(Say("$PSVersionTable.PSVersion.Major", _tmp));
            // Anything the new shell prints before the version is skipped.
            Assert.Equal(new[] { "out 7", $"done 2 0 {_tmp}" }, after.SkipWhile(e => e != "out 7"));
            Assert.DoesNotContain(after, e => e.StartsWith("error")); // a stop is no failure
        }
        finally
        {
            ((ShellSession?)field.GetValue(w))?.Dispose();
            File.Delete(tool);
            if (made) Directory.Delete(Path.GetDirectoryName(tools)!, true);
        }
    }

    [Fact]
    public void A_block_reports_its_own_exit_code()
    {
        var ev = new Events();
        using var s = ev.Wire(new ShellSession(_tmp, _tmp, false, false));
        s.Start();
        // A native failure's code, then 0 for a good cmdlet after it, 1 for a failed cmdlet.
        foreach (var (command, code) in new[] { ("sh -c 'exit 3'", 3), ("Get-ChildItem", 0), ("Get-Item -LiteralPath nothing", 1), ("sh -c 'exit 0'", 0) })
        {
            var n = s.Send(command);
            Assert.Equal($"done {n} {code} {_tmp}", ev.Until(n).Last());
        }
    }

    [Fact]
    public void Launch_and_site_go_to_the_default_program()
    {
        var log = Path.Combine(_tmp, "opened.log");
        var file = Path.Combine(_tmp, "a b'c.txt");
        File.WriteAllText(file, "x");
        // Saved so the finally block restores all three, including ones that were unset.
        var saved = new[] { "PATH", "LORNENIX_DESKTOP", "LORNENIX_OPENED" }.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        // The recording xdg-open first on PATH, and no desktop to hand on to.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "desktop") + ":" + saved["PATH"]);
        Environment.SetEnvironmentVariable("LORNENIX_DESKTOP", null);
        Environment.SetEnvironmentVariable("LORNENIX_OPENED", log);
        // Polls up to 10 s for n logged lines, then returns whatever the log holds.
        string[] Opened(int n) { SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllLines(log).Length >= n, 10000); return File.ReadAllLines(log); }
        try
        {
            Assert.Equal(file, (string)((JsonNode)Call(null, "Launch", file)!)["path"]!);
            Assert.Equal(new[] { file }, Opened(1));
            Call(null, "OpenSite");
            Assert.Equal(new[] { file, "https://homepage.example" }, Opened(2));
            var missing = Path.Combine(_tmp, "none.txt");
            // A missing path throws FileNotFoundException with this message.
            Assert.Equal("No such file: " + missing, Assert.Throws<FileNotFoundException>(() => Call(null, "Launch", missing)).Message);
        }
        finally { foreach (var v in saved) Environment.SetEnvironmentVariable(v.Key, v.Value); }
    }
}
