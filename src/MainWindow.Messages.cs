using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace lorneNix;

public sealed partial class MainWindow : Form
{
    // Ask the browser about unsaved work; on no answer, assume there is none.
    private async Task<string> PageClosesAsync()
    {
        try
        {
            if (_web.IsDisposed || _web.CoreWebView2 == null) return "";
            var ask = _web.CoreWebView2.ExecuteScriptAsync("closeGuard()");
            // The page script may never answer; after 1.5 s closing goes on as if nothing were
            // unsaved, so a hung page cannot hold the window open.
            if (await Task.WhenAny(ask, Task.Delay(1500)) != ask) return "";
            // ExecuteScriptAsync hands back the result as JSON, so a string arrives quoted and
            // must be parsed once; anything but a string, including null or undefined, counts as
            // no answer.
            return JsonNode.Parse(await ask) is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
        }
        catch (Exception) { return ""; }
    }

    // Once the page agrees, save, stop the jobs and close for real.
    private JsonNode CloseAsked()
    {
        // Until the page has agreed, the window stays open; the page calls this again once it has
        // no more objections.
        if (!_closeAsked) return new JsonObject { ["closing"] = false };
        // Fire and forget: the reply must reach the page now, before the window goes away.
        _ = CloseForGoodAsync();
        return new JsonObject { ["closing"] = true };
    }

    private async Task CloseForGoodAsync()
    {
        // Set before the flush so that the close started below does not save the state a second
        // time, while the flush is still running.
        _stateSaved = true;
        await FlushStateAsync();
        await StopJobsAsync();
        // The window may have gone while the jobs stopped; BeginInvoke on a disposed form or one
        // without a handle would throw.
        if (IsDisposed || !IsHandleCreated) return;
        // Close is posted rather than called because this continuation may not run on the UI
        // thread.
        try { BeginInvoke(Close); } catch (Exception) { }
    }

    // ------------------------------------------------------------- Save all

    // Edits of open documents live in the page until saved; the core has no copy.
    private async Task<int> UnsavedCountAsync()
    {
        try
        {
            if (_web.IsDisposed || _web.CoreWebView2 == null) return 0;
            var ask = _web.CoreWebView2.ExecuteScriptAsync("unsavedCount()");
            if (await Task.WhenAny(ask, Task.Delay(1500)) != ask) return 0;
            // A page that does not answer, or answers with something other than a number, counts
            // as having nothing unsaved.
            return JsonNode.Parse(await ask) is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
        }
        catch (Exception) { return 0; }
    }

    private async Task<bool> SaveAllAsync()
    {
        try
        {
            if (_web.IsDisposed || _web.CoreWebView2 == null) return false;
            await _web.CoreWebView2.ExecuteScriptAsync("saveAll()");
            // Polls for up to 30 × 100 ms = 3 s; the writes finish asynchronously, so saveAll
            // returning does not mean they are done.
            for (int i = 0; i < 30; i++)               // the writes await IPC
            {
                await Task.Delay(100);
                if (await UnsavedCountAsync() == 0) return true;
            }
            // Some edits are still unsaved after 3 s; the caller decides what to do.
            return false;
        }
        catch (Exception) { return false; }
    }

    private async Task FlushStateAsync()
    {
        try
        {
            if (_web.IsDisposed || _web.CoreWebView2 == null) return;
            // The state is stringified in the page, so it arrives as a JSON string holding JSON
            // and is parsed twice below.
            var ask = _web.CoreWebView2.ExecuteScriptAsync("JSON.stringify(savedState())");
            if (await Task.WhenAny(ask, Task.Delay(1500)) != ask) return;
            var raw = JsonNode.Parse(await ask) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            // Only an object is written; a state that is null, an array or unparsable leaves the
            // saved file as it was.
            if (raw != null && JsonNode.Parse(raw) is JsonObject o) WriteState(o);
        }
        catch (Exception) { }
    }

    // -------------------------------------------------------------- the Web

    private async Task StartWebAsync()
    {
        // The browser profile lives under the temp folder, so clearing temp loses only browser
        // data, not the application state.
        var userData = Path.Combine(Path.GetTempPath(), "lorneNix.WebView2");
        CoreWebView2Environment env;
        try { env = await CoreWebView2Environment.CreateAsync(null, userData); }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "lorneNix needs the Microsoft Edge WebView2 Runtime, which is not installed on this computer.\n\n" +
                "Install it from https://developer.microsoft.com/microsoft-edge/webview2/ (Evergreen, x64) and start the application again.",
                "lorneNix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Without the runtime there is no interface at all, so the window closes.
            Close();
            return;
        }

        // The settings below need CoreWebView2, which exists only after this completes.
        await _web.EnsureCoreWebView2Async(env);

        var core = _web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;     // the application has its own menus
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsReputationCheckingRequired = false;      // do not look links up online

        var uiPath = Path.Combine(AppContext.BaseDirectory, "ui");
        // The page's files are served from the ui folder beside the program under the virtual host
        // name.
        core.SetVirtualHostNameToFolderMapping(HostName, uiPath, CoreWebView2HostResourceAccessKind.Allow);

        // Subscribed before the first navigation so no early message from the page is lost.
        core.WebMessageReceived += OnWebMessage;

        // How the page should look before it first paints; the name is vetted before it is handed over.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.__look = " + LookFields().ToJsonString() + ";");

        // Navigates only after the look script is registered, so it runs before the page's own
        // scripts.
        core.Navigate($"https://{HostName}/index.html");
    }

    // The page applies these before it first paints.
    private static JsonObject LookFields()
    {
        // Only lower-case letters and hyphens pass; anything else could break out of the
        // attribute.
        bool IsPlain(char e) => e is (>= 'a' and <= 'z') or '-';     // theme name reaches a class attribute, so vet it

        var fields = new JsonObject();
        // With no saved state, the page gets an empty object and uses its defaults.
        if (ReadState() is not JsonObject saved) return fields;
        // Names over 32 characters, not strings, or with any other character are dropped, and the
        // page falls back to its default theme.
        if (saved["theme"] is JsonValue v && v.TryGetValue<string>(out var theme) && theme is { Length: <= 32 } && theme.All(IsPlain))
            fields["theme"] = theme;
        return fields;
    }

    // ------------------------------------------------------------- Messages

    private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject msg;
        // A message that is not JSON or not an object is ignored; no reply goes back.
        try { msg = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
        catch { return; }
        if (msg == null) return;

        // A reply from the page to one of our own questions.
        if ((string)msg["uiReply"] is string rid)
        {
            TaskCompletionSource<JsonObject> waiting;
            // Only the lookup is locked; the result is set outside the lock so continuations do
            // not run under it.
            lock (_uiPending) _uiPending.TryGetValue(rid, out waiting);
            // A reply whose id no longer waits, for example after a timeout, is dropped.
            waiting?.TrySetResult(msg);
            return;
        }

        // Missing id or op become empty strings; an empty op reaches Dispatch and fails as
        // unknown, with the error sent back.
        var id = (string)msg["id"] ?? "";
        var op = (string)msg["op"] ?? "";
        var args = msg["args"]?.AsObject() ?? new JsonObject();

        // Find is the one operation allowed to outlive this message: it keeps
        // walking and posts its own results. find-stop interrupts it.
        if (op == "find") { _ = FindAsync(id, args); return; }

        // The tools folder scans every .ps1 in it: many small file reads on a share.
        if (op == "tools") { _ = OffThreadAsync(id, Tools); return; }

        // Sharing reports how it goes.
        if (op == "online-share")
        {
            var tag = (string)args["tag"] ?? "";
            // Progress comes from a worker thread and is marshalled to the UI thread before it is
            // pushed.
            _ = OffThreadAsync(id, () => Online.Share(args, StateDir, p => BeginInvoke(() => Push(
                new JsonObject { ["event"] = "share", ["tag"] = tag, ["percent"] = p }))));
            return;
        }

        // The online account (connect, PCs, recovery codes, shares): web round trips, each signed.
        if (op.StartsWith("online-", StringComparison.Ordinal)) { _ = OffThreadAsync(id, () => Online.Run(op, args, StateDir)); return; }

        // The page sends the sheet's text; the core recalculates it and sends back the figures.
        if (op == "xlsx-calc")
        {
            // Delimited text files are formatted here; only real workbooks are recalculated.
            _ = OffThreadAsync(id, () => Csv.Named(Require(args, "path"))
                ? Csv.Formatting(Require(args, "text"), (string)args["sep"])
                : Xlsx.Calculate(Require(args, "path"), Require(args, "text")));
            return;
        }

        JsonObject answer;
        try
        {
            // Dropped files come with the message itself as additional objects, so they cannot go
            // through Dispatch.
            JsonNode data = op == "dropped"
                ? DroppedPaths(e.AdditionalObjects)
                : Dispatch(op, args);           // everything else is a short local call
            answer = new JsonObject { ["id"] = id, ["ok"] = true, ["data"] = data };
        }
        catch (Exception ex) { answer = new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = ex.Message }; }
        // Every dispatched message gets exactly one reply, success or error, carrying its id.
        _web.CoreWebView2.PostWebMessageAsJson(answer.ToJsonString());
    }

    private async Task FindAsync(string id, JsonObject args)
    {
        var stop = new CancellationTokenSource();
        // Registered before the search starts so find-stop can reach it at once.
        _finds.Add(stop);
        await OffThreadAsync(id, () => Find(args, stop.Token));
        // Removed before disposal so StopFinds never cancels a disposed source.
        _finds.Remove(stop);
        stop.Dispose();
    }

    private async Task OffThreadAsync(string id, Func<JsonNode> work)
    {
        JsonObject answer;
        // Work runs on the thread pool; its failure becomes an error reply rather than an
        // unobserved exception.
        try { answer = new JsonObject { ["id"] = id, ["ok"] = true, ["data"] = await Task.Run(work) }; }
        catch (Exception ex) { answer = new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = ex.Message }; }
        _web.CoreWebView2.PostWebMessageAsJson(answer.ToJsonString());
    }

    private JsonNode StopFinds()
    {
        // Only cancels; each find removes its own source when it ends.
        foreach (var f in _finds) f.Cancel();
        return new JsonObject { ["stopped"] = _finds.Count };
    }

    private JsonNode Dispatch(string op, JsonObject args) => op switch
    {
        // --------------------------------------------------------------- files
        "start" => new JsonObject
        {
            ["home"] = _home,
            ["given"] = _given,
            ["listing"] = ListFolder(_startFolder, false),
            ["savedState"] = ReadState(),
            ["clip"] = ClipPeek(),           // Paste is only offered when files wait on the clipboard.
            ["seven"] = ShellSession.HasSeven(),
            ["app"] = AppFacts(),
        },
        "save-state" => WriteState(args["state"]),
        "list" => ListFolder(Require(args, "path"), (bool?)args["hidden"] ?? false),
        "read" => ReadFile(Require(args, "path")),
        "write" => WriteByFormat(Require(args, "path"), args),

        // Names come by the page; shape and moves belong to the core program.
        "xlsx-move" => Xlsx.MovedText(
            Csv.Named(Require(args, "path")) ? null : Require(args, "path"),
            Require(args, "text"),
            Require(args, "sheet"), (bool?)args["rows"] ?? true,
            (int?)args["from"] ?? 1, (int?)args["to"] ?? 1, (bool?)args["insert"] ?? true),
        "xlsx-sheet" => Xlsx.SheetText(
            Require(args, "path"), Require(args, "text"),
            Require(args, "command"), Require(args, "sheet"), (string)args["name"]),

        // Closing asks the page first; the page says when the window may close.
        "close" => CloseAsked(),

        "about" => About(Require(args, "path")),
        "watch" => Watch(args["paths"]?.AsArray()),

        "resolve" => Resolve(Require(args, "base"), Require(args, "input")),
        "reach" => Reach(Require(args, "path")),
        "launch" => Launch(Require(args, "path")),
        "site" => OpenSite(),

        // Clipboard.
        "clip" => Clip(Require(args, "text")),
        "clip-image" => ClipImage(Require(args, "data")),
        "clip-text" => ClipText(),
        "mkdir" => MakeFolder(Require(args, "path"), Require(args, "name")),
        "new-file" => NewFile(Require(args, "path"), Require(args, "name"),
            args["from"] is { } fv ? CopyOf((string)fv, Require(args, "name")) : null,
            (string)args["text"] ?? "", (bool?)args["bom"] ?? false, (string)args["sep"]),
        "rename" => Rename(Require(args, "path"), Require(args, "name")),
        "delete" => Delete(args["paths"]?.AsArray()),
        "exists" => Exists(args["paths"]?.AsArray()),

        // One copy or move of the whole selection, with a live progress report.
        "transfer" => Transfer(args),

        "compress" => Compress(args),

        // Opening an archive: read the table, or hand over the one password it asks for.
        "zip-peek" => ZipPeek(Require(args, "path")),
        "zip-unlock" => ZipUnlock(Require(args, "path"), (string)args["password"] ?? ""),

        // Find runs asynchronously (see OnWebMessage) and find-stop reaches into it; job-stop into a job.
        "find-stop" => StopFinds(),
        "job-stop" => StopJob(Require(args, "id")),

        "compare" => Compare(args),
        "extract" => Extract(args),

        "clip-files" => ClipFiles(args["paths"]?.AsArray(), Require(args, "effect")),
        "clip-clear" => ClipClear(),

        "drag-out" => DragOut(args["paths"]?.AsArray()),

        // ----------------------------------------------------------- AI
        "ready" => StartAI(AIOf(args), (string)args["instructions"]),
        "new-chat" => NewChat(AIOf(args), (string)args["instructions"]),
        "ai-off" => AIOff(),
        "ais" => AskAIs(),
        "ai-login" => AILogin(),
        "say" => Say(Require(args, "text")),
        "stop" => Stop(),

        // ----------------------------------------------------------- Shell
        "shell" => ShellSay(Require(args, "text"), (string)args["folder"], (bool?)args["seven"] ?? false, (bool?)args["profile"] ?? false),
        "shell-stop" => ShellStop(),

        _ => throw new InvalidOperationException($"Unknown operation: {op}"),
    };

    // ------------------------------------------------------- About and the tools

    private void AskAIVersion()
    {
        // Only one probe at a time; a second call while probing returns at once.
        if (Interlocked.Exchange(ref _probingVersions, 1) == 1) return;    // already looking
        Task.Run(() =>
        {
            try
            {
                // At once, not one after the other: each may take a while.
                var probes = AIs.All.Select(e => (e.Id, Task: Task.Run(e.Version))).ToList();
                var ais = new JsonObject();
                // Result blocks until each probe finishes; as they all started above, the wait is
                // as long as the slowest.
                foreach (var (id, t) in probes) ais[id] = t.Result;
                _ais = ais;

                // The window may close during the probe; the versions are then dropped.
                if (IsDisposed) return;
                // A clone goes to the page, so the node stays owned by _ais and can be cloned
                // again for AppFacts.
                BeginInvoke(() => Push(new JsonObject { ["event"] = "ai-version", ["ais"] = ais.DeepClone() }));
            }
            catch (Exception) { }
            finally { _probingVersions = 0; }
        });
    }

    // Every fact about the application in one message, for the About box.
    private JsonObject AppFacts()
    {
        var assembly = typeof(MainWindow).Assembly;
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "";
        var subtitle = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

        // "0.1.0+<commit hash>": only the part before the plus is shown.
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        // With no plus the whole string is the version; "0.1.0+abc" gives "0.1.0".
        var plus = info.IndexOf('+');
        var version = plus < 0 ? info : info[..plus];

        // When the program file was last written, in local time.
        string built = "";
        // The program's own file (the process may be a runtime that hosts it); unreadable, the date stays empty.
        try { built = File.GetLastWriteTime(Application.ExecutablePath).ToString("d MMMM yyyy"); }
        catch (Exception) { }

        string webview2 = "";
        // Throws if the browser is not ready yet; the field is then left empty.
        try { webview2 = _web.CoreWebView2.Environment.BrowserVersionString; }
        catch (Exception) { }

        return new JsonObject
        {
            ["name"] = product,
            ["subtitle"] = subtitle,
            ["version"] = version,
            ["built"] = built,
            ["dotnet"] = RuntimeInformation.FrameworkDescription,
            ["webview2"] = webview2,
            ["ais"] = _ais?.DeepClone(),
        };
    }

    // The portable copy keeps its state with it; otherwise LocalApplicationData.
    private static string StateDir => Portable
        ? DataDir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorneNix");

    // Documents\lorneNix\Tools. The portable copy keeps it on the stick.
    private static string ToolsFolder => Portable
        ? Path.Combine(DataDir, "Tools")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "lorneNix", "Tools");

    // Made on first use, seeded with the tools that come beside the program.
    private static string ToolsFolderMade()
    {
        // One lock so that two callers cannot both find the folder missing and copy the seed
        // twice.
        lock (ToolsLock)
        {
            var folder = ToolsFolder;
            // An existing folder is never re-seeded, so the person's changes and deletions stay.
            if (Directory.Exists(folder)) return folder;
            Directory.CreateDirectory(folder);

            var seed = Path.Combine(AppContext.BaseDirectory, "Tools");
            if (Directory.Exists(seed))
                foreach (var file in Directory.GetFiles(seed, "*.ps1"))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }
    }

    // --------------------------------------------------------------- the AI

    // The AI program the page chose, by its id.
    private static string AIOf(JsonObject args) => AIs.Of((string)args["ai"]).Id;

    // The built-in prompt, then the person's own instructions, if any.
    private string PromptWithInstructions()
        => _instructions.Trim().Length == 0 ? SystemPrompt
           : $"{SystemPrompt}\n\n{InstructionsHead}\n<instructions>\n{_instructions.Trim()}\n</instructions>";

    // Starts the AI once the page is ready; again for another program, or once it stops answering.
    private JsonNode StartAI(string kind, string instructions = null)
    {
        _instructions = instructions ?? "";   // the user's own instructions, from Settings
        // Compared before the session starts, so choosing another program replaces a running
        // session.
        var switching = kind != _aiKind;

        // The tool server starts once; after that only the session is started again.
        if (_mcp == null) _ = StartAIAsync(kind);
        else if (switching || _session is not { IsRunning: true }) StartSession(kind);

        return new JsonObject { ["started"] = true };
    }

    // Back to a blank chat, on this or another program.
    private JsonNode NewChat(string kind, string instructions)
    {
        // With no tool server yet, a new chat is the same as a first start.
        if (_mcp == null) return StartAI(kind, instructions);

        _instructions = instructions ?? "";
        StartSession(kind);
        return new JsonObject { ["started"] = true };
    }

    // Turn the AI off from the menu. Ready starts it again.
    private JsonNode AIOff()
    {
        _session?.Dispose();
        _session = null;
        // Not awaited: the page gets its answer at once while the server stops.
        _mcp?.StopAsync();
        _mcp = null;
        // The config file points other programs at the server; with the server gone it is removed,
        // if present.
        try { File.Delete(_mcpConfig); } catch (Exception) { }
        return new JsonObject { ["stopped"] = true };
    }

    // Ask every program for its version, now.
    private JsonNode AskAIs()
    {
        AskAIVersion();
        return new JsonObject { ["asked"] = true };
    }

    // A program may say how to log in from outside the window.
    // PushAI reports when it is done.
    private JsonNode AILogin()
    {
        if (_session is not ILogin login) throw new InvalidOperationException("This AI logs in on its own, outside the window.");
        // Kept so the result can be tied to the session that asked, even if a new one has started
        // since.
        var asking = _session;
        Task.Run(async () =>
        {
            string error;
            try { error = await login.LoginAsync(); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { error = ex.Message; }
            PushAI(error == null ? "logged-in" : "error", error ?? "", asking);
        });
        return new JsonObject { ["started"] = true };
    }

    private JsonNode Say(string text)
    {
        if (_session == null || !_session.IsRunning) throw new InvalidOperationException("The AI is not running.");
        _session.Send(text);
        return new JsonObject { ["sent"] = true };
    }

    private JsonNode Stop()
    {
        if (_session is { IsRunning: true }) _session.Interrupt();
        return new JsonObject { ["stopped"] = true };
    }

    // ------------------------------------------------------------- the Shell

    private JsonNode ShellSay(string text, string folder, bool seven, bool profile)
    {
        // A shell that has exited is replaced by a new one with fresh handlers.
        if (_shell == null || !_shell.IsRunning)
        {
            _shell?.Dispose();
            // The tools folder reaches the shell as $tools.
            _shell = new ShellSession(folder ?? _startFolder, ToolsFolderMade(), seven, profile);
            _shell.Wrote += (line, error) => PushShell(new JsonObject
            {
                ["kind"] = error ? "err" : "out",
                ["text"] = line,
            });
            _shell.Finished += (n, code, where) => PushShell(new JsonObject
            {
                ["kind"] = "done",
                ["block"] = n,
                ["code"] = code,
                ["folder"] = where,
            });
            _shell.Failed += message => PushShell(new JsonObject { ["kind"] = "error", ["text"] = message });
            _shell.Blocked += policy => PushShell(new JsonObject { ["kind"] = "blocked", ["policy"] = policy });
            _shell.Start();
        }

        // The page decides where commands run, and may have changed that since the shell woke.
        if (!string.IsNullOrEmpty(folder) && !string.Equals(folder, _shell.Folder, StringComparison.OrdinalIgnoreCase))
            _shell.Goto(folder);

        // The block number ties later output and the done event to this command.
        return new JsonObject { ["block"] = _shell.Send(text), ["folder"] = _shell.Folder };
    }

    private JsonNode ShellStop()
    {
        _shell?.Stop();
        return new JsonObject { ["stopped"] = true };
    }

    // The shell answers when it feels like it, and never on this thread.
    private void PushShell(JsonObject message)
    {
        try
        {
            if (IsDisposed) return;
            message["event"] = "shell";
            BeginInvoke(() => Push(message));
        }
        catch (Exception) { }
    }

    private async Task StartAIAsync(string kind)
    {
        try
        {
            // The server is assigned before it starts, so a second ready in the meantime does not
            // start another.
            _mcp = new McpHost(BuildTools());
            _mcp.ToolCalled += name => PushAI("tool", name, null);
            await _mcp.StartAsync();
            _mcp.WriteConfig(_mcpConfig, ServerName);
            StartSession(kind);
        }
        catch (Exception ex)
        {
            // A failed start leaves no server behind, so a later ready or new chat tries it all again.
            _mcp?.StopAsync();
            _mcp = null;
            PushAI("error", "Cannot start the AI: " + ex.Message, null);
        }
    }
}
