/*
 * Drives McpHost over loopback HTTP with JSON-RPC 2.0 requests: once with the main window's own
 * tools, whose pending page requests are watched and answered through private members, and once
 * with a single throwing tool. The helpers build on each other. PostAsync sends raw JSON, RpcAsync
 * wraps a method in an envelope and requires HTTP 200, and CallAsync issues tools/call.
 */
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace lorneNix.Tests;

[Collection("Window")]
public class McpHostTests
{
    /// <summary>
    /// Returns the status and the body text together, so the response can be disposed here.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body)> PostAsync(HttpClient http, string url, string body)
    {
        using var answer = await http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
        return (answer.StatusCode, await answer.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Every request uses id 1, and a null p is sent as a JSON null params member. The 200 check
    /// holds for JSON-RPC errors too, which the second test reads from the error member of such
    /// replies.
    /// </summary>
    private static async Task<JsonNode> RpcAsync(HttpClient http, string url, string method, JsonObject p = null)
    {
        var (status, body) = await PostAsync(http, url, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = p }.ToJsonString());
        Assert.Equal(HttpStatusCode.OK, status);
        return JsonNode.Parse(body);
    }

    private static Task<JsonNode> CallAsync(HttpClient http, string url, string tool, JsonObject arguments = null)
        => RpcAsync(http, url, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments });

    /// <summary>
    /// Only the first content item's text is checked, along with the isError flag that separates a
    /// tool's refusal from its answer.
    /// </summary>
    private static void AssertResult(JsonNode answer, string text, bool isError)
    {
        Assert.Equal(text, (string)answer["result"]["content"][0]["text"]);
        Assert.Equal(isError, (bool)answer["result"]["isError"]);
    }

    // The window's own path: its tools ask the page through AskUi, and the page's reply (through
    // the window's message handler) is what the AI reads; a call the page leaves is timed out
    // while others are answered. The client connects as claude does, from the written config.
    [Fact]
    public async Task A_tool_call_is_answered_by_the_page_through_the_window()
    {
        string home = Path.Combine(Path.GetTempPath(), "lornenix-mcptest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        McpHost mcp = null;
        try
        {
            // The form installs its own context on this thread, which has no message loop.
            var context = SynchronizationContext.Current;
            using var w = new MainWindow(home, null);
            _ = w.Handle; // AskUi posts to the page through BeginInvoke
            // Restoring the earlier context keeps the test's awaits from resuming through the
            // form's context, which nothing here pumps.
            SynchronizationContext.SetSynchronizationContext(context);
            // Reflection reaches the window's private tool list, its table of page requests
            // awaiting replies, and its page message handler.
            var tools = (List<McpTool>)typeof(MainWindow).GetMethod("BuildTools", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null);
            var pending = (IDictionary)typeof(MainWindow).GetField("_uiPending", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
            var onMessage = typeof(MainWindow).GetMethod("OnWebMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            mcp = new McpHost(tools);
            var called = new List<string>();
            mcp.ToolCalled += name => { lock (called) called.Add(name); };
            await mcp.StartAsync();
            string config = Path.Combine(home, "mcp.json");
            // The config is read back as a client would read it: its type, a loopback URL and the
            // Authorization header the host demands.
            mcp.WriteConfig(config, "lorneNix");
            var server = JsonNode.Parse(File.ReadAllText(config))["mcpServers"]["lorneNix"];
            Assert.Equal("http", (string)server["type"]);
            string url = (string)server["url"];
            Assert.StartsWith("http://127.0.0.1:", url);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.Add("Authorization", (string)server["headers"]["Authorization"]);

            var init = await RpcAsync(http, url, "initialize", new JsonObject { ["protocolVersion"] = "2025-03-26", ["capabilities"] = new JsonObject() });
            Assert.Equal("2025-03-26", (string)init["result"]["protocolVersion"]);
            Assert.NotNull(init["result"]["capabilities"]["tools"]);
            var listed = (await RpcAsync(http, url, "tools/list"))["result"]["tools"].AsArray();
            // The listing must match the host's Names in order and hold all 25 of the window's
            // tools.
            Assert.Equal(mcp.Names.ToList(), listed.Select(t => (string)t["name"]).ToList());
            Assert.Equal(25, listed.Count);
            var mark = listed.Single(t => (string)t["name"] == "mark")["inputSchema"];
            // The mark tool requires only addresses but still declares an optional note. A tool
            // with no arguments, such as get_panels, still gets an object schema with empty
            // properties.
            Assert.Equal("""["addresses"]""", mark["required"].ToJsonString());
            Assert.NotNull(mark["properties"]["note"]);
            var panels = listed.Single(t => (string)t["name"] == "get_panels")["inputSchema"];
            Assert.Equal("""{"type":"object","properties":{}}""", panels.ToJsonString());

            // Each call waits in the window under an id of its own; the page answers by that id.
            async Task<string> AskedAsync(params string[] waiting)
            {
                // Polls every 20 ms for up to 10 s until the table holds more ids than those
                // passed in, then returns the one new id. For example, with leftId already
                // waiting, a count of 2 yields markId.
                for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; await Task.Delay(20))
                    lock (pending) if (pending.Count > waiting.Length) return pending.Keys.Cast<string>().Except(waiting).Single();
                throw new TimeoutException("the window was not asked");
            }
            // Feeds OnWebMessage a page message naming in uiReply the id it answers, with text for
            // a result or error for a refusal.
            void Reply(JsonObject reply) => onMessage.Invoke(w, new object[] { null, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = reply.ToJsonString() } });

            var started = DateTime.UtcNow;
            var left = CallAsync(http, url, "get_panels");
            string leftId = await AskedAsync();
            var marked = CallAsync(http, url, "mark", new JsonObject { ["addresses"] = new JsonArray("file:C:\\f\\a.txt|3") });
            string markId = await AskedAsync(leftId);
            Reply(new JsonObject { ["uiReply"] = markId, ["text"] = "Marked 1 place." });
            AssertResult(await marked, "Marked 1 place.", false);
            var refused = CallAsync(http, url, "delete", new JsonObject { ["addresses"] = new JsonArray("path:C:\\") });
            Reply(new JsonObject { ["uiReply"] = await AskedAsync(leftId), ["error"] = "A drive cannot be deleted." });
            AssertResult(await refused, "A drive cannot be deleted.", true);
            // The two later calls finished while the first still waits, so one pending request
            // does not hold up the others.
            Assert.False(left.IsCompleted);

            // The unanswered call ends with the window's timeout text. The elapsed check expects
            // that to take at least 19 s, within the client's 60 s timeout.
            AssertResult(await left, "The window did not answer.", true);
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(19));
            // The timed-out request has left the table, so the late reply that follows finds no
            // id.
            lock (pending) Assert.Empty(pending);
            Reply(new JsonObject { ["uiReply"] = leftId, ["text"] = "too late" }); // dropped
            // ToolCalled was raised once per call in arrival order, including the refused call and
            // the timed-out one.
            lock (called) Assert.Equal(new[] { "get_panels", "mark", "delete" }, called);
        }
        finally
        {
            mcp?.StopAsync();
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public async Task Wrong_requests_get_their_errors()
    {
        var mcp = new McpHost(new[] { new McpTool { Name = "fails", Description = "Throws.",
            Handler = _ => throw new InvalidOperationException("The window is gone.") } });
        await mcp.StartAsync();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            const string ping = """{"jsonrpc":"2.0","id":7,"method":"ping"}""";
            // A request with no Authorization header, and then one with a token missing its first
            // character, are both refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(http, mcp.Endpoint, ping)).Status);
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + mcp.Token.Substring(1));
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(http, mcp.Endpoint, ping)).Status);
            // Remove comes first because Add appends another value rather than replacing the
            // existing one.
            http.DefaultRequestHeaders.Remove("Authorization");
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + mcp.Token);

            Assert.Equal("""{"jsonrpc":"2.0","id":7,"result":{}}""", (await PostAsync(http, mcp.Endpoint, ping)).Body);
            // A GET is refused with 405, and a notification, which has no id, gets 202 with an
            // empty body.
            using (var get = await http.GetAsync(mcp.Endpoint)) Assert.Equal(HttpStatusCode.MethodNotAllowed, get.StatusCode);
            var note = await PostAsync(http, mcp.Endpoint, """{"jsonrpc":"2.0","method":"notifications/initialized"}""");
            Assert.Equal((HttpStatusCode.Accepted, ""), note);

            // These are the JSON-RPC codes for a body that is not JSON, an unknown method, and a
            // tools/call naming no known tool.
            Assert.Equal(-32700, (int)JsonNode.Parse((await PostAsync(http, mcp.Endpoint, "{not json")).Body)["error"]["code"]);
            Assert.Equal(-32601, (int)(await RpcAsync(http, mcp.Endpoint, "resources/list"))["error"]["code"]);
            Assert.Equal(-32602, (int)(await CallAsync(http, mcp.Endpoint, "nothing"))["error"]["code"]);
            // A handler's exception is not a protocol error: its message comes back as a tool
            // result marked isError.
            AssertResult(await CallAsync(http, mcp.Endpoint, "fails"), "The window is gone.", true);

            // After the unawaited stops, a post is expected to fail with HttpRequestException.
            _ = mcp.StopAsync();
            _ = mcp.StopAsync();
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => PostAsync(http, mcp.Endpoint, ping));
        }
        finally { _ = mcp.StopAsync(); }
    }
}
