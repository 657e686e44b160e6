using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace lorneNix.Tests;

/// <summary>
/// Test classes that show a window join this collection: Mono's WinForms (libgdiplus, pango) crashes
/// the test host when windows are made on two threads at once, so these run alone.
/// </summary>
[CollectionDefinition("Window", DisableParallelization = true)]
public class WindowCollection { }

/// <summary>
/// Acts as the page: shows a MainWindow on a UI thread of its own (LORNENIX_BROWSER=none), takes
/// the page's address from the "page: URL" line the WebView2 stand-in prints, and talks to the
/// core over the stand-in's channel as the page's script does. Every wait gives up after
/// <see cref="Wait"/>. A test class using it joins [Collection("Window")].
/// </summary>
sealed class PageClient : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    public MainWindow Window { get; private set; }
    /// <summary>The served page, e.g. http://127.0.0.1:PORT/index.html.</summary>
    public Uri Page { get; private set; }
    /// <summary>Answers the core's ExecuteScriptAsync: script → its value as JSON; null leaves it unanswered.</summary>
    public Func<string, string> Evaluate { get; set; } = _ => "null";

    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(40) };
    readonly SemaphoreSlim _one = new(1, 1);
    readonly CancellationTokenSource _stop = new();
    readonly List<JsonNode> _heard = new();
    TaskCompletionSource<bool> _news = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Thread _ui;
    int _ids;

    public static PageClient Open(string home, string given = null)
    {
        var page = new PageClient();
        // In the Window collection no other window starts meanwhile, so the "page:" line read is its own.
        Environment.SetEnvironmentVariable("LORNENIX_BROWSER", "none");
        // As Program.Main does: the legacy code pages (the page server's HttpListener meets them too).
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var was = Console.Out;
        var seen = new Watch(was);
        Console.SetOut(seen);
        try
        {
            var made = new TaskCompletionSource<MainWindow>();
            page._ui = new Thread(() =>
            {
                try
                {
                    var w = new MainWindow(home, given);
                    SynchronizationContext.SetSynchronizationContext(new OnWindow(w));
                    made.SetResult(w);
                    Application.Run(w);
                }
                catch (Exception e) { made.TrySetException(e); }
            }) { IsBackground = true };
            page._ui.SetApartmentState(ApartmentState.STA);
            page._ui.Start();
            if (!made.Task.Wait(Wait)) throw new TimeoutException("The window was not made.");
            page.Window = made.Task.Result;
            if (!seen.Page.Task.Wait(Wait)) { page.Close(); throw new TimeoutException("The window printed no page address."); }
            page.Page = new Uri(seen.Page.Task.Result);
        }
        finally { Console.SetOut(was); }
        _ = page.PollAsync();
        return page;
    }

    /// <summary>Sends {id, op, args} and returns the core's reply {id, ok, data | error}.</summary>
    public async Task<JsonObject> RequestAsync(string op, JsonObject args = null)
    {
        var id = Interlocked.Increment(ref _ids).ToString();
        await PostAsync(new JsonObject { ["id"] = id, ["op"] = op, ["args"] = args ?? new JsonObject() });
        return (JsonObject)await WaitAsync(m => m is JsonObject o && (string)o["id"] == id && o["ok"] is not null);
    }

    /// <summary>As chrome.webview.postMessage, or postMessageWithAdditionalObjects when files (local paths) are given.</summary>
    public async Task PostAsync(JsonNode message, params string[] files)
    {
        var tokens = new List<string>();
        foreach (var f in files)
            tokens.Add(await SendAsync("drop?name=" + Uri.EscapeDataString(Path.GetFileName(f)), new ByteArrayContent(File.ReadAllBytes(f))));
        await SendAsync("message?files=" + string.Join(",", tokens), new StringContent(message.ToJsonString()));
    }

    /// <summary>The first message from the core (reply, push, tool call) that matches, taken out of those heard.</summary>
    public async Task<JsonNode> WaitAsync(Func<JsonNode, bool> match)
    {
        var until = DateTime.UtcNow + Wait;
        while (true)
        {
            Task news;
            lock (_heard)
            {
                var i = _heard.FindIndex(m => match(m));
                if (i >= 0) { var m = _heard[i]; _heard.RemoveAt(i); return m; }
                news = _news.Task;
            }
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || await Task.WhenAny(news, Task.Delay(left)) != news)
                throw new TimeoutException("The core did not send it.");
        }
    }

    /// <summary>A file served from the page's folder (path relative to the page).</summary>
    public Task<HttpResponseMessage> GetAsync(string path) => _http.GetAsync(new Uri(Page, path));

    /// <summary>Closes the window as its close box does; true once it has closed.</summary>
    public bool Close()
    {
        if (!_ui.IsAlive) return true;
        try { Window.BeginInvoke(new Action(Window.Close)); } catch (Exception) { }
        return _ui.Join(Wait);
    }

    public void Dispose()
    {
        Close();
        _stop.Cancel();
        _http.Dispose();
    }

    async Task<string> SendAsync(string path, HttpContent body)
    {
        await _one.WaitAsync();         // one at a time, as the page's script sends
        try
        {
            var q = new HttpRequestMessage(HttpMethod.Post, new Uri(Page, "/__webview/" + path)) { Content = body };
            q.Headers.Add("X-WebView", "1");
            var r = await _http.SendAsync(q);
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsStringAsync();
        }
        finally { _one.Release(); }
    }

    async Task PollAsync()
    {
        long after = 0;
        while (!_stop.IsCancellationRequested)
        {
            JsonArray items;
            try
            {
                var q = new HttpRequestMessage(HttpMethod.Get, new Uri(Page, "/__webview/poll?after=" + after));
                q.Headers.Add("X-WebView", "1");
                var r = await _http.SendAsync(q, _stop.Token);
                items = (JsonArray)JsonNode.Parse(await r.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
            }
            catch (Exception) { await Task.Delay(200); continue; }
            foreach (var it in items)
            {
                after = (long)it["n"];
                if (it["s"] is JsonNode s)
                {
                    var value = Evaluate((string)s);
                    if (value != null) try { await SendAsync("result?id=" + after, new StringContent(value)); } catch (Exception) { }
                }
                else lock (_heard)
                {
                    _heard.Add(it["m"]?.DeepClone());
                    _news.TrySetResult(true);
                    _news = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
        }
    }

    /// <summary>
    /// Continuations go to the window's own thread. Mono's WindowsFormsSynchronizationContext sends
    /// every process's posts to the thread that first made one, which in a test run need not pump.
    /// </summary>
    sealed class OnWindow(Control window) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => window.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object state) => window.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Console output passed on, watched for the stand-in's "page: URL" line.</summary>
    sealed class Watch(TextWriter to) : TextWriter
    {
        public readonly TaskCompletionSource<string> Page = new();
        readonly System.Text.StringBuilder _line = new();
        public override System.Text.Encoding Encoding => to.Encoding;
        public override void Write(char c)
        {
            to.Write(c);
            if (c != '\n') { _line.Append(c); return; }
            var line = _line.ToString().TrimEnd('\r');
            _line.Clear();
            if (line.StartsWith("page: ")) Page.TrySetResult(line.Substring(6));
        }
    }
}

/// <summary>The window's own functions, private ones too, called as its dispatch calls them: a
/// failure comes out as the function's own exception.</summary>
static class Core
{
    public static object Call(object on, string name, params object[] args)
    {
        const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        try { return typeof(MainWindow).GetMethod(name, any)!.Invoke(on, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); throw; }
    }
}
