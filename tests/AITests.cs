/*
 * Each test starts the AI programs from stubs/ai against a live McpHost and reads what they do
 * from one queue. Every session event and every tool call the host hears goes into _heard as a
 * prefixed string. Until drains that queue up to the event a step waits for. Start wires the
 * handlers before the session starts, Job runs an echo, a tool call and an interrupted answer, and
 * the constructor and Dispose set and restore PATH around each test.
 */
using System.Collections.Concurrent;

namespace lorneNix.Tests;

// The AI sessions as the window joins them: made by AIs.Of(kind).Create, given a real McpHost, the
// programs being the stand-ins in stubs/ai, found on PATH the way the code looks (parted by ';').
public sealed class AITests : IDisposable
{
    readonly string _path = Environment.GetEnvironmentVariable("PATH");
    readonly string _work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ai-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly BlockingCollection<string> _heard = new();
    /// <summary>
    /// One tool whose handler answers at once with fixed text, so the tool turn in Job can check
    /// that this text comes back unchanged through the session.
    /// </summary>
    readonly McpHost _mcp = new([new McpTool { Name = "get_panels", Description = "The panels.", Properties = new JsonObject(),
        Handler = _ => Task.FromResult(new JsonObject { ["text"] = "left: C:\\work" }) }]);

    public AITests()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "ai"));
        // Split on ';', the stubs folder comes first; the ':' after it keeps the old entries apart
        // for a split on ':'.
        Environment.SetEnvironmentVariable("PATH", stubs + ";:" + _path);
        _mcp.ToolCalled += name => _heard.Add("called:" + name);
        // The host must start before WriteConfig, since the config's url is Endpoint, which only
        // StartAsync sets.
        _mcp.StartAsync().Wait(20_000);
        _mcp.WriteConfig(Path.Combine(_work, "mcp.json"), "explorer");
    }

    public void Dispose()
    {
        // Not awaited, as StopAsync only flags and stops the listener; the old PATH goes back for
        // the next test.
        _mcp.StopAsync();
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_work, true);
    }

    IAI Start(string kind)
    {
        var ai = AIs.Of(kind).Create(new AIStart(_work, "explorer", _mcp.Endpoint, _mcp.Token,
            Path.Combine(_work, "mcp.json"), _mcp.Names.ToList(), "prompt"));
        // Handlers go on before Start, so an event raised as the program starts is not missed; all
        // of them feed the one queue in the order they arrive, from any thread.
        ai.Started += s => _heard.Add("start:" + string.Join(",", s.Select(p => p.Key + "=" + p.Value)));
        ai.TextDelta += t => _heard.Add("text:" + t);
        ai.ToolUse += n => _heard.Add("tool:" + n);
        ai.TurnFinished += why => _heard.Add("finished:" + why);
        ((ILogin)ai).NeedsLogin += () => _heard.Add("login");
        ai.Start();
        return ai;
    }

    // What is heard up to the first event that starts with `end`: the answer's pieces joined, and the other events.
    (string Text, List<string> Events) Until(string end)
    {
        var (text, events) = ("", new List<string>());
        while (true)
        {
            // Twenty seconds with no event fails the test and names what was awaited. Hearing
            // start:explorer=connected, text:hello, text: there, finished: with end finished:
            // gives ("hello there", [start:explorer=connected, finished:]).
            Assert.True(_heard.TryTake(out var e, 20_000), "Not heard: " + end);
            if (e.StartsWith("text:")) text += e.Substring(5); else events.Add(e);
            if (e.StartsWith(end)) return (text, events);
        }
    }

    // Said words come back; a /tool line reaches the host's tool and answers with its text; a stop ends a long answer.
    void Job(IAI ai, string tool)
    {
        ai.Send("<window>unchanged</window>\n<said>hello there</said>");
        var (text, events) = Until("finished:");
        Assert.Equal("hello there", text);
        Assert.Equal(["start:explorer=connected", "finished:"], events);

        ai.Send("<window>unchanged</window>\n<said>/tool get_panels {}</said>");
        (text, events) = Until("finished:");
        Assert.Equal("left: C:\\work", text);
        // Sorted, because the host's call, the session's tool event and the end of the turn come
        // from different threads in no fixed order.
        Assert.Equal(["called:get_panels", "finished:", "tool:" + tool], events.OrderBy(e => e));

        ai.Send(string.Join(" ", Enumerable.Repeat("word", 300)));
        Until("text:");
        // Three hundred words echoed whole would be 300 × 4 + 299 = 1499 characters, so an
        // interrupt after the first piece must leave under 1000. The session must still answer the
        // next message.
        ai.Interrupt();
        (text, _) = Until("finished:");
        Assert.True(text.Length < 1000, text);
        ai.Send("<said>again</said>");
        Assert.Equal("again", Until("finished:").Text);
    }

    // Found as a script, claude runs through cmd, whose command line ends at a line break: the prompt goes in a file.
    [Fact]
    public void Claude_as_a_script_takes_its_prompt_from_a_file()
    {
        var bin = Directory.CreateDirectory(Path.Combine(_work, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "claude.cmd"), "");
        Environment.SetEnvironmentVariable("PATH", bin + ";" + _path);
        using var ai = (ClaudeSession)AIs.Of("claude").Create(new AIStart(_work, "explorer", _mcp.Endpoint, _mcp.Token,
            Path.Combine(_work, "mcp.json"), _mcp.Names.ToList(), "two\n\"lines\" <said>"));
        var line = ((System.Diagnostics.ProcessStartInfo)typeof(ClaudeSession).GetField("_psi", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(ai)!).Arguments;
        Assert.DoesNotContain("\n", line);
        // Each argument is single-quoted on its own, so the prompt file's path is the quoted value
        // right after the flag.
        var file = System.Text.RegularExpressions.Regex.Match(line, "'--append-system-prompt-file' '([^']+)'").Groups[1].Value;
        Assert.Equal("two\n\"lines\" <said>", File.ReadAllText(file));
        Assert.EndsWith("'--allowedTools' 'mcp__explorer__get_panels'", line);
    }

    [Fact]
    public async Task Claude_logs_in_answers_calls_a_tool_and_stops()
    {
        Assert.Equal("Claude Code 0.1.0-stand-in", AIs.Of("claude").Version());
        // The login file is removed so the session has to ask for a login; finally restores or
        // deletes it, so the user's own login survives the test.
        var login = Path.Combine(Directory.CreateDirectory(ClaudeSession.Home).FullName, "stand-in-login.json");
        var had = File.Exists(login) ? File.ReadAllText(login) : null;
        File.Delete(login);
        try
        {
            using var ai = Start("claude");
            Until("login");
            Assert.Null(await ((ILogin)ai).LoginAsync());
            // Claude reports the tool by its mcp__explorer__ name, and codex by the bare name.
            Job(ai, "mcp__explorer__get_panels");
        }
        finally { if (had is null) File.Delete(login); else File.WriteAllText(login, had); }
    }

    [Fact]
    public void Codex_asks_for_a_login_answers_calls_a_tool_and_stops()
    {
        Assert.Equal("Codex CLI 0.1.0-stand-in", AIs.Of("codex").Version());
        var login = Path.Combine(Directory.CreateDirectory(CodexSession.Home).FullName, "stand-in-login.json");
        var had = File.Exists(login) ? File.ReadAllText(login) : null;
        File.Delete(login);
        try
        {
            // The first session only has to raise NeedsLogin; once the login file exists, a new
            // session goes straight to work.
            using (Start("codex")) Until("login");
            File.WriteAllText(login, """{"type":"chatgpt"}""");
            using var ai = Start("codex");
            Job(ai, "get_panels");
        }
        finally { if (had is null) File.Delete(login); else File.WriteAllText(login, had); }
    }
}
