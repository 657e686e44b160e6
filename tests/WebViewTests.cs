using System.Net;

namespace lorneNix.Tests;

// The window's page talks to the core through the WebView2 stand-in; the test is the page.
[Collection("Window")]
public class WebViewTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "webview-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Page_asks_and_the_core_answers_in_order()
    {
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        using var page = PageClient.Open(_dir);

        Assert.Equal(HttpStatusCode.NotFound, (await page.GetAsync("no-such-file.html")).StatusCode);

        var start = await page.RequestAsync("start");
        Assert.True((bool)start["ok"], start.ToJsonString());
        Assert.Equal(_dir, (string)start["data"]["home"]);
        // About's "Built" dates the program's own file, not the runtime that hosts it.
        Assert.Equal(File.GetLastWriteTime(System.Windows.Forms.Application.ExecutablePath).ToString("d MMMM yyyy"), (string)start["data"]["app"]["built"]);

        var list = await page.RequestAsync("list", new JsonObject { ["path"] = _dir });
        Assert.True((bool)list["ok"], list.ToJsonString());
        Assert.Equal(new[] { "a.txt:file", "sub:dir" },
            list["data"]["entries"].AsArray().Select(e => (string)e["name"] + ":" + (string)e["kind"]).OrderBy(s => s));

        // Sent without waiting: the replies come back in the order asked.
        foreach (var id in new[] { "x1", "x2", "x3" })
            await page.PostAsync(new JsonObject { ["id"] = id, ["op"] = "list", ["args"] = new JsonObject { ["path"] = id == "x2" ? "/no/such" : _dir } });
        var ids = new List<string>();
        for (int i = 0; i < 3; i++) ids.Add((string)(await page.WaitAsync(m => ((string)m["id"])?.StartsWith("x") == true))["id"]);
        Assert.Equal(new[] { "x1", "x2", "x3" }, ids);

        // A dropped file reaches the core as a real file with its name and bytes.
        var dropped = Path.Combine(_dir, "dé jà.bin");
        File.WriteAllBytes(dropped, new byte[] { 0, 1, 2, 255 });
        await page.PostAsync(new JsonObject { ["id"] = "d", ["op"] = "dropped", ["args"] = new JsonObject() }, dropped);
        var paths = (await page.WaitAsync(m => (string)m["id"] == "d"))["data"]["paths"].AsArray();
        Assert.Equal("dé jà.bin", Path.GetFileName((string)Assert.Single(paths)));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes((string)paths[0]));
    }

    // The look goes into the page ahead of its own scripts; on close the page is asked for its
    // state, and a page that does not answer still lets the window close, leaving the state as it was.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Closing_asks_the_page_for_its_state(bool answers)
    {
        var stateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorneNix");
        var stateFile = Path.Combine(stateDir, "ui.json");
        var kept = File.Exists(stateFile) ? File.ReadAllText(stateFile) : null;
        var test = Path.Combine(AppContext.BaseDirectory, "ui", "webview-test-" + Guid.NewGuid().ToString("N") + ".html");
        Directory.CreateDirectory(Path.GetDirectoryName(test));
        File.WriteAllText(test, "<!DOCTYPE html><title>t</title><script>ownScript()</script>");
        try
        {
            Directory.CreateDirectory(stateDir);
            File.WriteAllText(stateFile, "{\"theme\":\"dark\"}");
            using var page = PageClient.Open(_dir);

            var html = await (await page.GetAsync(Path.GetFileName(test))).Content.ReadAsStringAsync();
            Assert.StartsWith("<!DOCTYPE html><script>", html);
            int bridge = html.IndexOf("window.chrome.webview ="), look = html.IndexOf("window.__look = {\"theme\":\"dark\"};"), own = html.IndexOf("ownScript()");
            Assert.True(bridge > 0 && look > bridge && own > look, html);

            var asked = new List<string>();
            page.Evaluate = script =>
            {
                lock (asked) asked.Add(script);
                return !answers ? null : script == "unsavedCount()" ? "0" : script == "JSON.stringify(savedState())"
                    ? JsonValue.Create("{\"theme\":\"light\"}").ToJsonString() : "null";
            };
            Assert.True(page.Close());
            Assert.Equal(new[] { "unsavedCount()", "JSON.stringify(savedState())" }, asked);
            Assert.Equal(answers ? "light" : "dark", (string)JsonNode.Parse(File.ReadAllText(stateFile))["theme"]);
        }
        finally
        {
            File.Delete(test);
            if (kept != null) File.WriteAllText(stateFile, kept); else File.Delete(stateFile);
        }
    }
}
