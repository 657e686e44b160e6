using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace lorneNix;

/// <summary>
/// One <c>claude</c> session: a long-lived process that
/// receives one JSON user message per turn on stdin and streams a part of
/// its answer for each one on stdout, so an answer shows up while claude
/// still writes it instead of after the program has let go of it.
/// </summary>
/// <remarks>
/// One session is one conversation: nothing is carried between the turns a
/// report needs, and only the data the report is about goes into a message
/// - what claude was asked is always the prompt, never a message.
/// </remarks>
public sealed class ClaudeSession : IAI, IDisposable, ILogin
{
    /// <summary>The own profile and history claude is kept in.</summary>
    public static readonly string Home = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "lorneNix", "claude");

    /// <summary>
    /// Continuations run asynchronously so that Sends waiting on the account do not run inside the
    /// thread that reads the account.
    /// </summary>
    private readonly TaskCompletionSource _account = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ProcessStartInfo _psi;
    private Process? _proc;
    private Process? _loginProc;
    private volatile bool _closing;
    private volatile bool _needsLogin;
    private int _logins;
    private Task _sending = Task.CompletedTask;

    /// <summary>
    /// Where claude is installed: its own installer, then the
    /// npm one, then the user's PATH. Resolved from this process as much as
    /// from Explorer: PATH entries made after the Explorer was started are
    /// not visible in its Process.Environment, so claude installed into a
    /// folder renamed and put back on PATH while the Explorer ran went
    /// unfound. The name alone when none of that finds a program.
    /// </summary>
    public static string Where()
    {
        // The first match wins: folders in the order Places gives them, and within a folder .exe
        // before .cmd before .bat.
        foreach (var folder in Places())
            foreach (var name in new[] { "claude.exe", "claude.cmd", "claude.bat" })
                try
                {
                    var file = Path.Combine(folder, name);
                    if (File.Exists(file)) return file;
                }
                catch (Exception) { } // a bad PATH entry is skipped
        return "claude";
    }

    private static IEnumerable<string> Places()
    {
        // the installer's own folder, and the npm one
        yield return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), ".local", "bin");
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (roaming.Length > 0) yield return Path.Combine(roaming, "npm");
        // A missing PATH variable is treated as empty; quotes and blanks around entries are
        // stripped and empty entries are skipped.
        foreach (var part in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            var folder = part.Trim().Trim('"');
            if (folder.Length > 0) yield return folder;
        }
    }

    /// <summary>
    /// The start description of claude with the own settings: environment,
    /// form and work folder. Installations under Windows are command files
    /// (.cmd), which CreateProcess cannot run on its own any more than PATH
    /// finds them - it ran cmd for the file.
    /// </summary>
    /// <param name="args">Arguments appended after the fixed ones.</param>
    public static ProcessStartInfo Launch(params string[] args)
    {
        var where = Where();
        var batch = where.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
                    where.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo(batch
            ? Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe" : where);
        // cmd gets "/c" and the script path as separate arguments, followed by claude's own
        // arguments.
        if (batch) { psi.ArgumentList.Add("/c"); psi.ArgumentList.Add(where); }
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Every process started from here, including version, status and login, uses the same
        // profile folder, so a login is seen by the later session.
        psi.Environment["CLAUDE_CONFIG_DIR"] = Home;
        psi.Environment["CLAUDE_CODE_DISABLE_CLAUDE_MDS"] = "1";
        return psi;
    }

    /// <summary>What claude says about itself (claude --version), as far as
    /// it says: version and build date, or no matter what it is - the
    /// overview says which installation the program would start.</summary>
    public static string? Version()
    {
        // An empty string means no installation was found, while null means one was found but
        // could not be asked, timed out or failed.
        if (Where() == "claude") return ""; // not installed
        try
        {
            var psi = Launch("--version");
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            using var p = Process.Start(psi);
            if (p is null) return null;
            var read = p.StandardOutput.ReadToEndAsync();
            // Both the read and the exit get ten seconds each; if either runs out, the tree is
            // killed and null is returned.
            if (!read.Wait(10_000) || !p.WaitForExit(10_000))
            {
                try { p.Kill(entireProcessTree: true); } catch (Exception) { }
                return null;
            }
            // The first line of output, e.g. "2.1.160 (Claude Code)", is turned into "Claude Code
            // 2.1.160"; a line without a closing bracket after an opening one is returned as it
            // stands.
            var line = read.Result.Split('\n')[0].Trim(); // 2.1.160 (Claude Code)
            if (p.ExitCode != 0 || line.Length == 0) return null;
            var open = line.IndexOf('(');
            var close = line.EndsWith(")", StringComparison.Ordinal) ? line.Length - 1 : -1;
            return open > 0 && close > open
                ? line.Substring(open + 1, close - open - 1).Trim() + " " + line.Substring(0, open).Trim()
                : line;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Builds the session the Explorer should use: claude,
    /// empty tool list, answer via --append-system-prompt.</summary>
    public static IAI Create(AIStart s) => new ClaudeSession(
        s.WorkFolder, s.McpConfigPath, s.Prompt,
        s.ToolNames.Select(n => "mcp__" + s.ServerName + "__" + n));

    public ClaudeSession(string aiFolder, string mcpConfigPath,
        string systemPromptAppendix, IEnumerable<string> allowedTools)
    {
        _psi = Launch();
        _psi.WorkingDirectory = aiFolder;
        _psi.RedirectStandardInput = true;
        _psi.RedirectStandardOutput = true;
        _psi.RedirectStandardError = true;
        _psi.UseShellExecute = false;
        _psi.CreateNoWindow = true;
        _psi.StandardOutputEncoding = new UTF8Encoding(false);
        _psi.StandardErrorEncoding = new UTF8Encoding(false);
        // cmd ends its command line at a line break and reads quotes and <, >, & its own way, so a
        // script launch (Launch has put "/c" and the script first) takes the prompt from a file.
        var promptFile = _psi.ArgumentList.Count > 0 ? Path.ChangeExtension(mcpConfigPath, ".prompt.txt") : null;
        if (promptFile != null) File.WriteAllText(promptFile, systemPromptAppendix, new UTF8Encoding(false));

        foreach (var a in new[] {
            "-p", "--input-format", "stream-json", "--output-format", "stream-json",
            "--include-partial-messages", "--verbose",
            "--mcp-config", mcpConfigPath, "--strict-mcp-config",
            // the basic instruction set is an appendix, not CLAUDE.md
            promptFile == null ? "--append-system-prompt" : "--append-system-prompt-file", promptFile ?? systemPromptAppendix,
            "--permission-mode", "default", "--permission-prompts", "none",
            "--tools", "",          // no shell and no file tools
            "--no-session-persistence"})
            _psi.ArgumentList.Add(a);
        _psi.ArgumentList.Add("--allowedTools");
        // Each tool name goes into its own argument after --allowedTools.
        foreach (var t in allowedTools) _psi.ArgumentList.Add(t); // one per argument
    }

    public event Action<IReadOnlyDictionary<string, string>>? Started;
    public event Action<string>? TextDelta;
    public event Action<string>? ToolUse;
    public event Action<string?>? TurnFinished;
    public event Action? Compacted;
    public event Action<string>? Exited;
    public event Action? NeedsLogin;

    public bool IsRunning => _proc is { HasExited: false };

    /// <summary>
    /// Begins: directory, process and start-up read-back. The account is read
    /// in the background, off the way - the answer streams in and a Send
    /// waits for whatever the account turns out to be.
    /// </summary>
    public void Start()
    {
        Directory.CreateDirectory(Home);
        Open();
        _ = Task.Run(ReadAccountAsync);
    }

    /// <summary>
    /// Starts claude and its reader. Called at the start and
    /// again after a login: claude reads its account at the start, so a
    /// process started before the login answers "not logged in" until it is
    /// started again.
    /// </summary>
    private void Open()
    {
        // The error output is drained from the start, so a full buffer cannot
        // stop claude, and is looked at only once the process has ended -
        // stderr is not announced the way stdout is.
        var p = Process.Start(_psi) ?? throw new InvalidOperationException("Cannot start the AI.");
        // Draining starts before the reader is started, so claude never blocks on a full error
        // pipe, even during start-up.
        var errors = p.StandardError.ReadToEndAsync();
        _proc = p;
        _ = Task.Run(() => ReadLoopAsync(p, errors));
    }

    private async Task ReadAccountAsync()
    {
        var account = await LoggedInAsync();
        // Only an explicit false asks for a login; an unreadable status (null) lets the session go
        // on.
        _needsLogin = account == false;
        _account.TrySetResult();
        if (_needsLogin) NeedsLogin?.Invoke();
    }

    /// <summary>
    /// What claude says this installation is logged in as. Null when the
    /// status cannot be read at all: an account read fault never looks
    /// like a finding. One timeout, shared with the version read.
    /// </summary>
    private static async Task<bool?> LoggedInAsync()
    {
        try
        {
            var psi = Launch("auth", "status");
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            using var p = Process.Start(psi);
            if (p is null) return null;
            var read = p.StandardOutput.ReadToEndAsync();
            // The error output of the status call is read and dropped so that it cannot fill and
            // stall the process.
            _ = p.StandardError.ReadToEndAsync(); // read even if discarded
            // The status call gets ten seconds; on timeout the process tree is killed and the
            // status counts as unknown (null), not as logged out.
            if (await Task.WhenAny(read, Task.Delay(10_000)) != read)
            {
                try { p.Kill(entireProcessTree: true); } catch (Exception) { }
                return null;
            }
            // A missing "loggedIn" gives null; a value that is not a boolean makes the cast throw,
            // which also ends in null.
            return (bool?)JsonNode.Parse(read.Result)?["loggedIn"];
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// claude auth login --claudeai -> navigate to the sign-in page -> the
    /// OAuth callback writes the token into the own profile.
    /// The browser opens with the sign-in link inside claude; claude's own
    /// receiver accepts the callback. The error output is read too: one
    /// that stays with claude would fill the buffer and stop it. The outcome
    /// is the account's own reading, not the exit code. A concurrent login
    /// kills the one still running, which otherwise ends the wait at once.
    /// </summary>
    public async Task<string?> LoginAsync()
    {
        if (!_needsLogin) return null;
        // Each login takes a new generation number; a login whose number is no longer the latest,
        // once its process ends, throws OperationCanceledException instead of reading the account.
        int generation = Interlocked.Increment(ref _logins);
        try { _loginProc?.Kill(entireProcessTree: true); } catch (Exception) { }
        var psi = Launch("auth", "login", "--claudeai");
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.StandardOutputEncoding = new UTF8Encoding(false);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Cannot start the login.");
        _loginProc = p;
        // Closing stdin at once means the login process never waits for typed input from this
        // program.
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync();
        var fault = p.StandardError.ReadToEndAsync();
        // The output of both streams is collected while waiting, so neither pipe can block the
        // login process.
        await p.WaitForExitAsync();
        // A wait the program gave up on is looking at a window that is no
        // longer shown: it reaches the account's own reading no more.
        if (_closing || generation != Volatile.Read(ref _logins))
            throw new OperationCanceledException();
        // claude reads the account once, at its start: the dialogue process
        // knows nothing of the finalised account, so a Send into it answered
        // "not logged in" until the Explorer was started again. The account
        // is read first, then the dialogue process is replaced
        if (await LoggedInAsync() != true)
        {
            // What the dialogue itself said beats the bare fault: the
            // callback and token problems are the ones asked about
            var detail = $"{await output}\n{await fault}".Split('\n')
                .Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
            return detail ?? "The login did not go through.";
        }
        // The old process is kept so it can be ended after the new one has started.
        var old = _proc; // the not logged in session: replaced before it first speaks
        Open();
        _needsLogin = false;
        try
        {
            // Closing stdin ends the old session; if it has not exited within two seconds, its
            // tree is killed.
            old?.StandardInput.Close(); // the old session end
            if (old is { } o && !o.WaitForExit(2000)) o.Kill(entireProcessTree: true);
        }
        catch (Exception) { }
        return null;
    }

    public void Send(string text)
    {
        // Throws at once if no process is running; writing the message then happens in the
        // background.
        if (_proc is null || _proc.HasExited) throw new InvalidOperationException("The AI is not running.");
        // Each message waits for the one before it, so lines never mix or change places.
        _sending = _sending.ContinueWith(_ => SendAsync(text), TaskScheduler.Default).Unwrap();
    }

    private async Task SendAsync(string text)
    {
        // Every Send waits here until the background account read has finished once, so no message
        // reaches a process that is not logged in.
        await _account.Task; // read once, in the background
        // While a login is needed, the message is dropped rather than queued, and the caller is
        // told again through NeedsLogin.
        if (_needsLogin) { NeedsLogin?.Invoke(); return; }
        var msg = new JsonObject {
            ["type"] = "user",
            ["message"] = new JsonObject {
                ["role"] = "user",
                ["content"] = new JsonArray {
                    new JsonObject { ["type"] = "text", ["text"] = text } } } };
        try
        {
            // The stream-json input reads one JSON object per line, so the message must not
            // contain a raw newline; ToJsonString escapes newlines inside the text.
            _proc!.StandardInput.WriteLine(msg.ToJsonString()); // one message per line
            _proc.StandardInput.Flush();
        }
        catch (IOException) { } // the process left: the exit event reports it
    }

    public void Interrupt()
    {
        if (_proc is null || _proc.HasExited) return;
        var msg = new JsonObject {
            ["type"] = "control_request",
            ["request_id"] = "interrupt-" + Guid.NewGuid().ToString("N"),
            ["request"] = new JsonObject { ["subtype"] = "interrupt", ["cancel_queued"] = true } };
        try
        {
            _proc.StandardInput.WriteLine(msg.ToJsonString());
            _proc.StandardInput.Flush();
        }
        catch (IOException) { }
    }

    // message kinds of the session: compaction, stream event, assistant message, result,
    // start-up read-back
    private async Task ReadLoopAsync(Process p, Task<string> stderr)
    {
        var r = p.StandardOutput;
        bool sawDelta = false;
        var tail = new Queue<string>();
        while (await r.ReadLineAsync() is { } line)
        {
            if (line.Length == 0) continue;
            JsonObject? m;
            // A line that is not a JSON object is not an error; it counts as plain output for the
            // exit message.
            try { m = JsonNode.Parse(line) as JsonObject; }
            catch { m = null; }
            if (m is null)
            {
                // Only the last four lines that are not JSON are kept, because only the ones just
                // before an exit explain it.
                tail.Enqueue(line.Trim()); // its messages are what an exit needs to say
                while (tail.Count > 4) tail.Dequeue();
                continue;
            }

            switch ((string?)m["type"])
            {
                case "system" when (string?)m["subtype"] == "compact_boundary":
                    Compacted?.Invoke();
                    break;
                case "stream_event" when m["event"]?.AsObject() is { } ev &&
                                         (string?)ev["type"] == "content_block_delta":
                    if (ev["delta"]?.AsObject() is { } d && (string?)d["type"] == "text_delta" &&
                        (string?)d["text"] is { Length: > 0 } t)
                    {
                        sawDelta = true;
                        TextDelta?.Invoke(t);
                    }
                    break;
                case "assistant" when (m["message"]?["content"]?.AsArray() is { } content):
                    foreach (var b in content)
                    {
                        if ((string?)b?["type"] == "tool_use")
                            ToolUse?.Invoke((string?)b!["name"] ?? "?");
                        else if ((string?)b?["type"] == "text" && !sawDelta && (string?)b!["text"] is { Length: > 0 } t2)
                            TextDelta?.Invoke(t2); // fallback when deltas are missing
                    }
                    break;
                case "result":
                    var isError = ((bool?)m["is_error"]).GetValueOrDefault();
                    // Reset per turn, so the text fallback of the next turn's assistant message
                    // works again if that turn streams no deltas.
                    sawDelta = false;
                    // An error result passes its text on; a successful turn passes null.
                    TurnFinished?.Invoke(isError ? (string?)m["result"] : null);
                    break;
                case "system" when (string?)m["subtype"] == "init":
                    var statuses = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var s in m["mcp_servers"]?.AsArray() ?? new JsonArray())
                        if ((string?)s?["name"] is { } name)
                            statuses[name] = (string?)s!["status"] ?? "unknown";
                    Started?.Invoke(statuses);
                    break;
            }
        }
        var fault = (await stderr).Trim(); // the process ended
        // Waiting without a timeout makes sure ExitCode can be read once the streams have closed.
        p.WaitForExit(); // the full exit code, not only the end of the reads
        // After a login the old process is replaced, so its reader ends here without reporting an
        // exit and lets it go; only the current process, and only while not closing, raises Exited.
        if (p != _proc) { p.Dispose(); return; }
        if (_closing) return;
        if (fault.Length > 0) tail.Enqueue(fault); // what claude printed as its error
        var said = string.Join(' ', tail).Trim();
        Exited?.Invoke(said.Length > 0
            ? $"claude said: {said} (it stopped with code {p.ExitCode})"
            : $"claude stopped with code {p.ExitCode}");
    }

    public void Dispose()
    {
        _closing = true;
        // A login still running is killed first, so it cannot reopen a session while this one is
        // closing.
        try { _loginProc?.Kill(entireProcessTree: true); } catch (Exception) { }
        try
        {
            if (_proc is { HasExited: false })
            {
                _proc.StandardInput.Close();
                // Closing stdin asks claude to end; after two seconds the whole tree is killed.
                if (!_proc.WaitForExit(2000)) _proc.Kill(entireProcessTree: true);
            }
        }
        catch { }
        _proc?.Dispose();
    }
}
