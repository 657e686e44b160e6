/*
 * Runs Codex as a child process that trades one JSON message per line over its standard input and
 * output, and turns what it hears into events. Start launches the process and three background
 * tasks: one keeps stderr lines, one reads stdout and settles waiting calls, and one does the
 * handshake, checks the account and opens a thread. Send waits for the account check and the
 * thread before it starts a turn. Interrupt stops the running turn, or marks a stop for a turn
 * that has no id yet. When the process ends, every waiting call fails and Exited reports the last
 * lines Codex wrote.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;

namespace lorneNix;

// Codex is started once and stays open. The conversation is kept by it
// and is answered one note at a time.
public sealed class CodexSession : IAI, IDisposable, ILogin
{
    /// <summary>
    /// The prompt passes through PromptFrom first, so tool names lose their server prefix.
    /// </summary>
    public static IAI Create(AIStart s) => new CodexSession(
        s.WorkFolder, s.ServerName, s.McpEndpoint, s.McpToken,
        PromptFrom(s.Prompt, s.ServerName));

    // --- Which program is in use ---------------------------------------

    /// <summary>The program, if it is there: one to start.</summary>
    public static string? Where()
    {
        // Candidates from all sources are gathered, and the one written most recently wins.
        var found = new List<string>();
        // PATH is split on semicolons. An unset PATH gives one empty entry, and that entry is
        // skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            // A quoted entry such as "C:\tools" loses its quotes before it is joined.
            var d = dir.Trim().Trim('"');
            if (d.Length == 0) continue;
            foreach (var n in new[] { "codex.exe", "codex.cmd" })
            {
                // A path that cannot be checked is skipped, and the search goes on.
                try { if (File.Exists(Path.Combine(d, n))) found.Add(Path.Combine(d, n)); }
                catch (Exception) { }
            }
        }
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var installed = Path.Combine(local, "Programs", "OpenAI", "Codex", "bin", "codex.exe");
        if (File.Exists(installed)) found.Add(installed);
        try
        {
            // Each subfolder here is taken as one build holding its own codex.exe. Subfolders
            // without one are dropped.
            var made = Path.Combine(local, "OpenAI", "Codex", "bin");
            if (Directory.Exists(made))
                found.AddRange(Directory.GetDirectories(made)
                    .Select(d => Path.Combine(d, "codex.exe")).Where(File.Exists));
        }
        catch (Exception) { }
        // With no candidate at all, null is returned.
        return found.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    /// <summary>Its settings folder.</summary>
    public static readonly string Home = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorneNix", "codex");

    /// <summary>
    /// Each name is passed as "--disable name" when the server is launched.
    /// </summary>
    static readonly string[] Off = ["plugins", "apps", "computer_use", "browser_use", "browser_use_external",
        "in_app_browser", "image_generation", "multi_agent", "hooks", "goals", "shell_tool", "unified_exec",
        "skill_search", "tool_suggest", "memories", "realtime_conversation"];

    readonly string _instructions;
    readonly string _serverName, _workFolder;
    /// <summary>
    /// For example, with serverName "srv", "mcp__srv__find" becomes "find".
    /// </summary>
    public static string PromptFrom(string prompt, string serverName) =>
        prompt.Replace($"mcp__{serverName}__", "");
    /// <summary>
    /// Lock so that two messages written at the same time do not interleave on stdin.
    /// </summary>
    readonly object _writing = new();
    /// <summary>
    /// Calls still waiting for an answer, keyed by request id. The reader removes and settles each
    /// one.
    /// </summary>
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _waiting = new();
    /// <summary>
    /// Set once the account has been read and _needsLogin is known. Send waits on it.
    /// </summary>
    readonly TaskCompletionSource _account = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the thread id once a thread opens, or the error that kept one from opening.
    /// </summary>
    readonly TaskCompletionSource<string> _thread = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards _turnId, _stopWanted and _endedTurn, which Send, Interrupt and the reader share.
    /// </summary>
    readonly object _turn = new();
    /// <summary>
    /// The last few lines from stderr or non-JSON stdout, used in the exit message.
    /// </summary>
    readonly Queue<string> _said = new();

    public CodexSession(string workFolder, string serverName,
        string mcpEndpoint, string mcpToken, string instructions)
    {
        // Only the start info is prepared here. Start launches the process.
        var exe = Where() ?? throw new InvalidOperationException("Codex is not on this machine.");
        _workFolder = workFolder; _serverName = serverName;
        _instructions = instructions;
        var args = new List<string> { "app-server", "--stdio" };
        foreach (var f in Off) { args.Add("--disable"); args.Add(f); }
        // These -c settings point Codex at the MCP server, name the environment variable that
        // holds its bearer token, approve its tools, and turn web search off.
        args.AddRange(new[] {
            "-c", $"mcp_servers.{serverName}.url=\"{mcpEndpoint}\"",
            "-c", $"mcp_servers.{serverName}.bearer_token_env_var=\"{TokenVariable}\"",
            "-c", $"mcp_servers.{serverName}.default_tools_approval_mode=\"approve\"",
            "-c", "web_search=\"disabled\""
        });
        _psi = Launch(exe, args); _psi.WorkingDirectory = workFolder;
        _psi.RedirectStandardInput = true; _psi.RedirectStandardOutput = true; _psi.RedirectStandardError = true;
        // UTF-8 without a byte order mark.
        _psi.StandardOutputEncoding = _psi.StandardErrorEncoding = new UTF8Encoding(false);
        // the token is passed in the environment, not on the command line
        _psi.Environment[TokenVariable] = mcpToken;
    }
    /// <summary>
    /// The same name is used in the -c setting and in the environment entry.
    /// </summary>
    const string TokenVariable = "LORNENIX_MCP_TOKEN";
    readonly ProcessStartInfo _psi;
    Process? _proc;
    /// <summary>
    /// Set by Dispose, so the reader does not report an exit that was asked for.
    /// </summary>
    volatile bool _closing;
    /// <summary>
    /// The last request id used. The first request gets 1.
    /// </summary>
    int _nextId;
    /// <summary>
    /// Made anew by each LoginAsync. The reader settles it when login completes or Codex stops.
    /// </summary>
    TaskCompletionSource<bool>? _login;
    volatile bool _needsLogin;
    string? _threadId, _lastError, _loginError;
    /// <summary>
    /// _endedTurn keeps the id of the last completed turn. A turn/start answer that arrives after
    /// its own turn has ended therefore leaves no stale _turnId.
    /// </summary>
    string? _turnId, _endedTurn;
    /// <summary>
    /// _startedSaid makes Started fire once. _saidThisTurn tells whether text has come in this
    /// turn.
    /// </summary>
    bool _stopWanted, _startedSaid, _saidThisTurn;

    static ProcessStartInfo Launch(string exe, IEnumerable<string> args)
    {
        // A .cmd file is run through the interpreter named by ComSpec, or cmd.exe, as "/c path
        // args".
        var batch = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo(batch
            ? Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe" : exe);
        if (batch) { psi.ArgumentList.Add("/c"); psi.ArgumentList.Add(exe); }
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        // Both the server and --version use Home for their settings.
        psi.Environment["CODEX_HOME"] = Home;
        return psi;
    }

    /// <summary>
    /// Returns "" when no program is found, and null when it cannot be run or its output cannot be
    /// read.
    /// </summary>
    public static string? Version()
    {
        var exe = Where();
        if (exe is null) return "";
        try
        {
            Directory.CreateDirectory(Home);
            var psi = Launch(exe, new[] { "--version" });
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            var read = proc.StandardOutput.ReadToEndAsync();
            // Stderr is drained as well, so a full pipe cannot hold the process up.
            _ = proc.StandardError.ReadToEndAsync();
            // If either wait goes past ten seconds, the process tree is killed and null is
            // returned.
            if (!read.Wait(10000) || !proc.WaitForExit(10000))
            { try { proc.Kill(true); } catch (Exception) { } return null; }
            var line = read.Result.Split('\n')[0].Trim();
            // "codex-cli X" becomes "Codex CLI X", and any other first line is returned as it is.
            // A nonzero exit or an empty first line gives null.
            return proc.ExitCode == 0 && line.Length > 0
                ? line.StartsWith("codex-cli ", StringComparison.Ordinal) ? "Codex CLI " + line["codex-cli ".Length..] : line
                : null;
        }
        catch (Exception) { return null; }
    }

    // --- Starting it -------------------------------------------------------

    public event Action<IReadOnlyDictionary<string, string>>? Started;
    public event Action<string>? TextDelta, ToolUse;
    public event Action<string?>? TurnFinished;
    public event Action? Compacted;
    public event Action<string>? Exited;
    public event Action? NeedsLogin;

    /// <summary>
    /// The process is copied to a local, so the null check and HasExited look at the same object.
    /// </summary>
    public bool IsRunning { get { var p = _proc; return p is not null && !p.HasExited; } }

    /// <summary>
    /// The three tasks run in the background. Their failures reach callers through the account and
    /// thread waits, not through Start.
    /// </summary>
    public void Start()
    {
        Directory.CreateDirectory(Home);
        _proc = Process.Start(_psi)
            ?? throw new InvalidOperationException("Cannot start Codex.");
        _ = Task.Run(ReadErrorsAsync);
        _ = Task.Run(ReadLoopAsync);
        _ = Task.Run(OpenAsync);
    }

    async Task OpenAsync()
    {
        // Any failure fails both the account wait and the thread wait, so a Send waiting on them
        // ends with the error instead of hanging.
        try
        {
            // initialize is awaited first. Then initialized is sent without an id, so no answer is
            // awaited for it.
            await Ask("initialize", new() { ["clientInfo"] = new JsonObject { ["name"] = "lornenix", ["version"] = "1" } });
            Write(new JsonObject { ["method"] = "initialized" });
            var account = await Ask("account/read", new());
            // Login is needed only when no account is present and requiresOpenaiAuth is not false.
            // A missing flag counts as needed.
            _needsLogin = account["account"] is null && (bool?)account["requiresOpenaiAuth"] != false;
            // Released only after _needsLogin is set, so a waiting Send reads the right value.
            _account.TrySetResult();
            // Without a login no thread is opened here. LoginAsync opens it after sign-in.
            if (_needsLogin) { NeedsLogin?.Invoke(); return; }
            await OpenThreadAsync();
        }
        catch (Exception e) { _account.TrySetException(e); _thread.TrySetException(e); }
    }

    async Task OpenThreadAsync()
    {
        // A failure sets _thread and is thrown again, so LoginAsync's caller sees it too.
        try
        {
            // The thread is read-only, never asks for approval, is ephemeral, and carries the
            // instructions.
            var thread = await Ask("thread/start", new()
            {
                ["cwd"] = _workFolder, ["sandbox"] = "read-only", ["approvalPolicy"] = "never", ["ephemeral"] = true,
                ["developerInstructions"] = _instructions
            });
            _threadId = (string?)thread["thread"]?["id"] ?? throw new InvalidOperationException("Codex opened no thread.");
            _thread.TrySetResult(_threadId);
        }
        catch (Exception e) { _thread.TrySetException(e); throw; }
    }

    // A person signs in in the browser; Codex tells when it is done.
    public async Task<string?> LoginAsync()
    {
        // Returns null on success or when no login is needed. Otherwise it returns an error
        // message.
        if (!_needsLogin) return null;
        // Created before the login call, so the completion notice finds it.
        _login = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var start = await Ask("account/login/start", new() { ["type"] = "chatgpt" });
        // The login page that Codex gives is opened with xdg-open.
        Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { (string?)start["authUrl"] ?? throw new InvalidOperationException("Codex gave no login page.") } });
        // False comes from a failed completion notice or from Codex stopping.
        if (!await _login.Task)
            return _loginError ?? "The login did not go through.";
        _needsLogin = false;
        await OpenThreadAsync();
        return null;
    }

    // --- Sending a turn and listening -------------------------------------

    public void Send(string text)
    {
        // Only the process is checked here. The turn runs in the background, and its results come
        // as events.
        if (_proc is null || _proc.HasExited) throw new InvalidOperationException("The AI is not running.");
        _ = SendAsync(text);
    }

    async Task SendAsync(string text)
    {
        try
        {
            // Clearing the old id means an Interrupt made before this turn has an id is kept in
            // _stopWanted.
            lock (_turn) { _turnId = null; _stopWanted = false; }
            await _account.Task;
            if (_needsLogin) { NeedsLogin?.Invoke(); return; }
            var thread = await _thread.Task;
            // Reset at the start of each turn, so the blank-line separator and the fallback error
            // belong to this turn only.
            _saidThisTurn = false; _lastError = null;
            var turn = await Ask("turn/start", new()
            {
                ["threadId"] = thread,
                ["input"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } }
            });
            bool stop;
            lock (_turn)
            {
                var id = (string?)turn["turn"]?["id"];
                // A turn that already completed, whose id equals _endedTurn, is not recorded as
                // running.
                if (id is null || id == _endedTurn) return;
                _turnId = id; stop = _stopWanted;
            }
            // A stop asked for while turn/start was pending is sent now that the id is known.
            if (stop) Interrupt();
        }
        catch (Exception e) { TurnFinished?.Invoke(e.Message); }
    }

    public void Interrupt()
    {
        if (_proc is null || _proc.HasExited) return;
        string? id;
        lock (_turn)
        {
            // With no turn id yet, the stop is only remembered, and SendAsync acts on it.
            id = _turnId; if (id is null) { _stopWanted = true; return; }
        }
        // A failed interrupt call is observed and dropped. The turn's end still comes through
        // turn/completed.
        _ = Ask("turn/interrupt", new() { ["threadId"] = _threadId, ["turnId"] = id })
            .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    // --- The wire -----------------------------------------------------------

    Task<JsonObject> Ask(string method, JsonObject args)
    {
        // Interlocked gives unique ids across threads.
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so an answer read at once finds its caller.
        _waiting[id] = tcs;
        Write(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args });
        // Once Codex has stopped, the reader has failed the callers it knew and no answer comes.
        if (_proc is { HasExited: true }) tcs.TrySetException(new InvalidOperationException("Codex stopped."));
        return tcs.Task;
    }

    void Write(JsonObject message)
    {
        try
        {
            // One JSON object per line, flushed at once. A write to a closed pipe is ignored, and
            // the caller then fails through the reader or the exit check in Ask.
            lock (_writing) { _proc!.StandardInput.WriteLine(message.ToJsonString()); _proc.StandardInput.Flush(); }
        }
        catch (IOException) { }
    }

    async Task ReadLoopAsync()
    {
        var reader = _proc!.StandardOutput;
        while (true)
        {
            var line = await reader.ReadLineAsync();
            if (line is null) break;
            if (line.Length == 0) continue;
            JsonObject? message;
            try { message = JsonNode.Parse(line) as JsonObject; } catch { message = null; }
            // Output that is not a JSON object is kept for the exit message.
            if (message is null) { Keep(line); continue; }
            var method = (string?)message["method"];
            var id = message["id"] as JsonValue;
            // An answer has an id and no method.
            if (method is null && id is not null)
            {
                // Only numeric ids are matched. An answer for an unknown id is dropped.
                if (id.GetValueKind() == System.Text.Json.JsonValueKind.Number && _waiting.TryRemove(id.GetValue<int>(), out var tcs))
                {
                    if (message["error"] is JsonObject e) tcs.TrySetException(new InvalidOperationException((string?)e["message"] ?? "Codex refused."));
                    else tcs.TrySetResult(message["result"] as JsonObject ?? new());
                }
            }
            else if (method is not null && id is not null)
                // a request from the program: none is answered but with an error
                Write(new JsonObject { ["id"] = id.DeepClone(),
                    ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "lorneNix answers no requests." } });
            else if (method is not null) Heard(method, message["params"] as JsonObject ?? new());
        }
        // After stdout ends, the loop waits for the exit, so ExitCode can be read.
        var proc = _proc!;
        proc.WaitForExit();
        foreach (var tcs in _waiting.Values) tcs.TrySetException(new InvalidOperationException("Codex stopped."));
        _thread.TrySetException(new InvalidOperationException("Codex stopped."));
        // A waiting LoginAsync then returns its failure message.
        _login?.TrySetResult(false);
        if (_closing) return;
        // With kept lines "a" and "b" and code 1, this gives "codex said: a b (it stopped with
        // code 1)".
        string? said; lock (_said) said = string.Join(' ', _said).Trim();
        Exited?.Invoke(said.Length > 0
            ? $"codex said: {said} (it stopped with code {proc.ExitCode})"
            : $"codex stopped with code {proc.ExitCode}");
    }

    void Heard(string method, JsonObject p)
    {
        switch (method)
        {
            case "mcpServer/startupStatus/updated":
                var status = (string?)p["status"];
                // Only the first status for this server other than "starting" is reported.
                if (_startedSaid || (string?)p["name"] != _serverName || status == "starting") break;
                _startedSaid = true;
                // "ready" is shown as "connected". Other statuses pass through, and null becomes
                // "unknown".
                var statuses = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [_serverName] = status switch { "ready" => "connected", _ => status ?? "unknown" }
                };
                Started?.Invoke(statuses); break;
            case "item/started":
                var item = p["item"];
                // A new agent message after text already given this turn is preceded by a blank
                // line.
                var kind = (string?)item?["type"];
                if (kind == "mcpToolCall") ToolUse?.Invoke((string?)item!["tool"] ?? "?");
                else if (kind == "agentMessage" && _saidThisTurn) TextDelta?.Invoke("\n\n");
                break;
            case "item/agentMessage/delta":
                var delta = (string?)p["delta"];
                if (string.IsNullOrEmpty(delta)) break;
                _saidThisTurn = true; TextDelta?.Invoke(delta); break;
            // The latest error notice is kept as the fallback message for a failed turn.
            case "error": _lastError = (string?)p["error"]?["message"] ?? _lastError; break;
            case "thread/compacted": Compacted?.Invoke(); break;
            case "account/login/completed":
                if (!((bool?)p["success"] ?? false)) _loginError = (string?)p["error"];
                _login?.TrySetResult((bool?)p["success"] ?? false); break;
            case "turn/completed":
                var turn = p["turn"];
                var state = (string?)turn?["status"];
                lock (_turn)
                {
                    // _turnId is cleared only when it names the turn that ended.
                    _endedTurn = (string?)turn?["id"];
                    if (_turnId == _endedTurn) _turnId = null;
                }
                // Null means the turn succeeded, and "interrupted" gives "Stopped.". Any other
                // state uses the turn's error message, then the last error notice, then a general
                // message.
                TurnFinished?.Invoke(state switch
                {
                    "completed" => null,
                    "interrupted" => "Stopped.",
                    _ => (string?)turn?["error"]?["message"] ?? _lastError ?? "The turn did not end well."
                });
                break;
        }
    }

    // What the program had to say about itself, kept a little.
    async Task ReadErrorsAsync()
    {
        try
        {
            var reader = _proc!.StandardError;
            // Blank lines are skipped, and other lines are kept trimmed.
            while (true) { var l = await reader.ReadLineAsync(); if (l is null) break; if (l.Trim().Length > 0) Keep(l.Trim()); }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only the four latest lines are kept.
    /// </summary>
    void Keep(string line) { lock (_said) { _said.Enqueue(line); while (_said.Count > 4) _said.Dequeue(); } }

    public void Dispose()
    {
        // Set first, so the reader does not raise Exited.
        _closing = true;
        try
        {
            // Stdin is closed first. If the process has not exited within two seconds, it is
            // killed with its child processes.
            if (_proc is { HasExited: false })
            { _proc.StandardInput.Close(); if (!_proc.WaitForExit(2000)) _proc.Kill(true); }
        }
        catch { }
        _proc?.Dispose();
    }
}
