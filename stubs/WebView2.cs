// Stands in for the Microsoft.Web.WebView2 package (the WebView2 browser control; its runtime is
// Windows-only). The mapped folder is served on 127.0.0.1 and the page is shown by Chromium (the
// setting LORNENIX_BROWSER); each HTML page gets window.chrome.webview, a small HTTP channel:
// the page POSTs its messages, and a long poll brings it the host's messages and scripts.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    // Never thrown here: with no browser the page's address is still printed for any browser.
    public class WebView2RuntimeNotFoundException : Exception { }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    // A file dropped on the page: the page uploads its bytes and this is where the host saved them.
    public sealed class CoreWebView2File { public string Path { get; internal set; } }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
        public IReadOnlyList<object> AdditionalObjects { get; internal set; }
    }

    // Kept only: the page is in a browser of its own, with that browser's menus and keys.
    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsReputationCheckingRequired { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public string BrowserVersionString { get; private set; } = "";
        internal string UserDataFolder { get; private set; }

        // The browser's own version from "<browser> --version"; empty when there is none.
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder) => Task.Run(() =>
        {
            var env = new CoreWebView2Environment { UserDataFolder = userDataFolder };
            var command = CoreWebView2.Command(userDataFolder);
            if (command == "none") return env;
            try
            {
                using var p = Process.Start(new ProcessStartInfo(CoreWebView2.Split(command).File, "--version")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                var output = p.StandardOutput.ReadToEndAsync();
                _ = p.StandardError.ReadToEndAsync();
                if (output.Wait(10000)) env.BrowserVersionString = Regex.Match(output.Result, @"\d+(\.\d+)+").Value;
                else p.Kill();
            }
            catch (Exception) { }
            return env;
        });
    }

    public sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        private readonly Control _control;
        private HttpListener _http;
        private readonly string _origin;                 // http://127.0.0.1:PORT
        private string _host, _folder;
        private readonly List<string> _scripts = new();
        private readonly object _gate = new();
        // Messages and scripts for the page, numbered, kept until a poll says it has them.
        private readonly List<(long N, string Item)> _out = new();
        private long _last;
        private TaskCompletionSource<bool> _more = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Dictionary<long, TaskCompletionSource<string>> _results = new();
        private readonly Dictionary<string, string> _drops = new();
        private readonly string _dropFolder = Path.Combine(Path.GetTempPath(), "lorneNix.drops." + System.Environment.ProcessId);
        private Process _browser;

        internal CoreWebView2(Control control, CoreWebView2Environment environment)
        {
            _control = control;
            Environment = environment;
            // HttpListener takes no port 0: a free port is found first, and taken again if lost meanwhile.
            for (int i = 0; ; i++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                _origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _http = new HttpListener();
                _http.Prefixes.Add(_origin + "/");
                try { _http.Start(); break; }
                catch (HttpListenerException) when (i < 5) { }
            }
            _ = ServeAsync();
        }

        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind)
        {
            _host = host;
            _folder = Path.GetFullPath(folder);
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            lock (_gate) { _scripts.Add(script); return Task.FromResult("script" + _scripts.Count); }
        }

        public void Navigate(string url)
        {
            if (_host != null && url.StartsWith("https://" + _host + "/", StringComparison.OrdinalIgnoreCase))
                url = _origin + url.Substring(8 + _host.Length);
            Console.WriteLine("page: " + url);
            var command = Command(Environment.UserDataFolder);
            if (command == "none") return;
            try
            {
                var (file, args) = Split(command.Replace("{url}", url));
                _browser = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            }
            catch (Exception ex) { Console.Error.WriteLine("page: the browser did not start: " + ex.Message); }
        }

        public void PostWebMessageAsJson(string json)
        {
            using (JsonDocument.Parse(json)) { }         // only JSON may go into the poll's answer
            Send(n => "{\"n\":" + n + ",\"m\":" + json + "}");
        }

        // The page evaluates the script and posts back JSON.stringify of its value ("null" for
        // undefined or a throw). With no page attached it never answers.
        public Task<string> ExecuteScriptAsync(string script)
        {
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Send(n => { _results[n] = done; return "{\"n\":" + n + ",\"s\":" + JsonSerializer.Serialize(script) + "}"; });
            return done.Task;
        }

        internal static string Command(string userData)
        {
            var set = System.Environment.GetEnvironmentVariable("LORNENIX_BROWSER");
            if (!string.IsNullOrWhiteSpace(set)) return set.Trim();
            return "chromium --app={url} \"--user-data-dir=" + userData + "\" --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --disable-quic" + (System.Environment.UserName == "root" ? " --no-sandbox" : "");
        }

        // The program, then its arguments as one string (Mono splits it as a shell does).
        internal static (string File, string Args) Split(string command)
        {
            var m = Regex.Match(command.Trim(), "^(?:\"([^\"]*)\"|(\\S+))\\s*(.*)$", RegexOptions.Singleline);
            return (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, m.Groups[3].Value);
        }

        private void Send(Func<long, string> item)
        {
            lock (_gate)
            {
                var n = ++_last;
                _out.Add((n, item(n)));
                _more.TrySetResult(true);
                _more = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        internal void Close()
        {
            try { _http.Close(); } catch (Exception) { }
            lock (_gate) _more.TrySetResult(true);
            // TERM, not KILL: the browser closes its profile cleanly.
            try { if (!_browser.HasExited) Process.Start("kill", _browser.Id.ToString()).WaitForExit(5000); } catch (Exception) { }
            try { Directory.Delete(_dropFolder, true); } catch (Exception) { }
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _http.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => AnswerAsync(c));
            }
        }

        private async Task AnswerAsync(HttpListenerContext c)
        {
            var q = c.Request;
            var r = c.Response;
            try
            {
                var path = Uri.UnescapeDataString(q.Url.AbsolutePath);
                if (!path.StartsWith("/__webview/")) await FileAsync(path, r);
                // A header other sites' pages cannot send without asking first: only the page talks here.
                else if (q.Headers["X-WebView"] != "1") r.StatusCode = 403;
                else switch (path.Substring(11))
                {
                    case "poll": await PollAsync(long.TryParse(q.QueryString["after"], out var after) ? after : 0, r); break;
                    case "message": Received(await TextAsync(q), q.QueryString["files"]); r.StatusCode = 204; break;
                    case "result": Answered(long.TryParse(q.QueryString["id"], out var id) ? id : 0, await TextAsync(q)); r.StatusCode = 204; break;
                    case "drop": await WriteAsync(r, "text/plain", Encoding.UTF8.GetBytes(await DroppedAsync(q))); break;
                    default: r.StatusCode = 404; break;
                }
            }
            catch (Exception) { try { r.StatusCode = 500; } catch (Exception) { } }
            try { r.Close(); } catch (Exception) { }
        }

        private async Task FileAsync(string path, HttpListenerResponse r)
        {
            var file = _folder == null ? null : Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
            if (file == null || !file.StartsWith(_folder + Path.DirectorySeparatorChar) || !File.Exists(file)) { r.StatusCode = 404; return; }
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var type = ext switch
            {
                ".html" or ".htm" => "text/html; charset=utf-8", ".js" or ".mjs" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8", ".json" => "application/json", ".svg" => "image/svg+xml",
                ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".ico" => "image/x-icon",
                ".woff2" => "font/woff2", ".woff" => "font/woff", ".ttf" => "font/ttf", ".wasm" => "application/wasm",
                ".txt" => "text/plain; charset=utf-8", _ => "application/octet-stream",
            };
            byte[] bytes;
            if (type.StartsWith("text/html"))
            {
                // The channel, then the added scripts, at the top (after a doctype), before the page's own.
                var text = File.ReadAllText(file);
                string top;
                lock (_gate) top = "<script>" + Bridge + "</script>"
                    + string.Concat(_scripts.Select(s => "<script>" + Regex.Replace(s, "</(script)", "<\\/$1", RegexOptions.IgnoreCase) + "</script>"));
                bytes = Encoding.UTF8.GetBytes(text.Insert(Regex.Match(text, @"^\s*(<!doctype[^>]*>)?", RegexOptions.IgnoreCase).Length, top));
            }
            else bytes = File.ReadAllBytes(file);
            r.Headers["Cache-Control"] = "no-store";
            await WriteAsync(r, type, bytes);
        }

        // Answers at once with what waits for the page, else when something comes, else empty after 25 s.
        private async Task PollAsync(long after, HttpListenerResponse r)
        {
            var until = DateTime.UtcNow.AddSeconds(25);
            string[] items;
            while (true)
            {
                Task more;
                lock (_gate)
                {
                    _out.RemoveAll(i => i.N <= after);   // the page has these
                    items = _out.Select(i => i.Item).ToArray();
                    more = _more.Task;
                }
                var left = until - DateTime.UtcNow;
                if (items.Length > 0 || left <= TimeSpan.Zero || !_http.IsListening || await Task.WhenAny(more, Task.Delay(left)) != more) break;
            }
            await WriteAsync(r, "application/json", Encoding.UTF8.GetBytes("[" + string.Join(",", items) + "]"));
        }

        // Raised on the UI thread, in the order the page sent them (it sends one at a time).
        private void Received(string json, string files)
        {
            var objects = new List<object>();
            lock (_gate)
                foreach (var token in (files ?? "").Split(','))
                    if (_drops.TryGetValue(token, out var path)) { _drops.Remove(token); objects.Add(new CoreWebView2File { Path = path }); }
            var e = new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json, AdditionalObjects = objects };
            _control.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, e)));
        }

        private void Answered(long id, string json)
        {
            TaskCompletionSource<string> done;
            lock (_gate) if (_results.TryGetValue(id, out done)) _results.Remove(id);
            done?.TrySetResult(json);
        }

        // A dropped file's bytes, kept under its own name in a folder of its own; the page gets a token for it.
        private async Task<string> DroppedAsync(HttpListenerRequest q)
        {
            var name = Path.GetFileName(q.QueryString["name"] ?? "");
            if (name is "" or "." or "..") throw new ArgumentException("no name");
            var token = Guid.NewGuid().ToString("N");
            var file = Path.Combine(_dropFolder, token, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var f = File.Create(file)) await q.InputStream.CopyToAsync(f);
            lock (_gate) _drops[token] = file;
            return token;
        }

        private static async Task<string> TextAsync(HttpListenerRequest q)
        {
            using var reader = new StreamReader(q.InputStream, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        private static async Task WriteAsync(HttpListenerResponse r, string type, byte[] bytes)
        {
            r.ContentType = type;
            r.ContentLength64 = bytes.Length;
            await r.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        // window.chrome.webview for the page. Posts go one at a time, so they arrive in order.
        private const string Bridge = """
            (function () {
              var at = '/__webview/', head = { 'X-WebView': '1' }, listeners = [], queue = Promise.resolve();
              function post(path, body) { return fetch(at + path, { method: 'POST', headers: head, body: body }); }
              function then(f) { queue = queue.then(f).catch(function (e) { console.error(e); }); }
              function send(json, uploads) {
                then(function () {
                  return Promise.all(uploads).then(function (ids) { return post('message?files=' + ids.filter(Boolean).join(','), json); });
                });
              }
              window.chrome = window.chrome || {};
              window.chrome.webview = {
                postMessage: function (o) { send(JSON.stringify(o), []); },
                postMessageWithAdditionalObjects: function (o, files) {
                  send(JSON.stringify(o), Array.prototype.map.call(files || [], function (f) {
                    return post('drop?name=' + encodeURIComponent(f.name), f)
                      .then(function (r) { return r.ok ? r.text() : null; }, function () { return null; });
                  }));
                },
                addEventListener: function (type, f) { if (type === 'message') listeners.push(f); },
                removeEventListener: function (type, f) { var i = listeners.indexOf(f); if (type === 'message' && i >= 0) listeners.splice(i, 1); }
              };
              function poll(after) {
                fetch(at + 'poll?after=' + after, { headers: head })
                  .then(function (r) { if (!r.ok) throw new Error(r.status); return r.json(); })
                  .then(function (items) {
                    items.forEach(function (it) {
                      after = it.n;
                      if ('s' in it) {
                        var v;
                        try { v = JSON.stringify((0, eval)(it.s)); } catch (e) { }
                        then(function () { return post('result?id=' + it.n, v === undefined ? 'null' : v); });
                      } else listeners.slice().forEach(function (f) {
                        try { f.call(window.chrome.webview, { data: it.m }); } catch (e) { console.error(e); }
                      });
                    });
                    poll(after);
                  })
                  .catch(function () { setTimeout(function () { poll(after); }, 1000); });
              }
              // Once the page's own scripts have run, so their listeners hear the first messages.
              if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', function () { poll(0); });
              else poll(0);
            })();
            """;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        // The colour of the window where the page would be; the page itself shows in the browser.
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
