using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace lorneNix;

/// <summary>One tool of the window's MCP server: its name, what it does, its input schema and who answers it.</summary>
public sealed class McpTool
{
    public string Name { get; set; }
    public string Description { get; set; }
    public JsonObject Properties { get; set; }
    public JsonArray Required { get; set; }
    public Func<JsonObject, Task<JsonObject>> Handler { get; set; }
}

/// <summary>
/// The window's own MCP server: streamable HTTP (JSON answers only) with JSON-RPC 2.0, on 127.0.0.1
/// only, at a free port, and only for a client that shows the bearer token.
/// </summary>
public sealed class McpHost
{
    private readonly List<McpTool> _tools;
    // A plain socket, since http.sys would want a URL reservation for 127.0.0.1 on Windows.
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private volatile bool _stopped;

    public McpHost(IEnumerable<McpTool> tools)
    {
        _tools = tools.ToList();
        var random = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
        Token = string.Concat(random.Select(b => b.ToString("x2")));
    }

    /// <summary>Raised with the bare tool name before a tool runs, on any thread.</summary>
    public event Action<string> ToolCalled;
    public string Endpoint { get; private set; }
    public string Token { get; }
    public IEnumerable<string> Names => _tools.Select(t => t.Name);

    public Task StartAsync()
    {
        _listener.Start();
        Endpoint = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/mcp";
        // On the pool, so no caller's synchronization context carries the connections.
        _ = Task.Run(AcceptAsync);
        return Task.CompletedTask;
    }

    // Never awaited by its callers, so it must not throw; a second stop does nothing more.
    public Task StopAsync()
    {
        _stopped = true;
        try { _listener.Stop(); } catch (Exception) { }
        return Task.CompletedTask;
    }

    /// <summary>Writes claude's --mcp-config for this server (UTF-8, no BOM).</summary>
    public void WriteConfig(string path, string serverName)
    {
        var server = new JsonObject
        {
            ["type"] = "http", ["url"] = Endpoint,
            ["headers"] = new JsonObject { ["Authorization"] = "Bearer " + Token },
        };
        File.WriteAllText(path, new JsonObject { ["mcpServers"] = new JsonObject { [serverName] = server } }.ToJsonString(),
            new UTF8Encoding(false));
    }

    private async Task AcceptAsync()
    {
        try
        {
            // Each connection is served on its own, so calls may run at once.
            while (!_stopped) { var client = await _listener.AcceptTcpClientAsync(); _ = Task.Run(() => ServeAsync(client)); }
        }
        catch (Exception) { } // stopped
    }

    // HTTP/1.1 with keep-alive: one request after another on a connection until the client closes it.
    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using (client)
            {
                var net = client.GetStream();
                var input = new BufferedStream(net);
                while (await LineAsync(input) is { Length: > 0 } start && !_stopped)
                {
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line; (line = await LineAsync(input)) is { Length: > 0 };)
                        if (line.IndexOf(':') is int colon and > 0)
                            headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        await SendAsync(net, 100, null);
                    byte[] body = await BodyAsync(input, headers);
                    string[] parts = start.Split(' ');
                    if (parts.Length < 2 || parts[1].Split('?')[0] != "/mcp") await SendAsync(net, 404, null);
                    else if (parts[0] != "POST") await SendAsync(net, 405, null);
                    else if (!headers.TryGetValue("Authorization", out var auth) || auth != "Bearer " + Token) await SendAsync(net, 401, null);
                    else if (await AnswerAsync(body) is JsonObject answer) await SendAsync(net, 200, answer.ToJsonString());
                    else await SendAsync(net, 202, null);
                }
            }
        }
        catch (Exception) { } // the client went away, or spoke no HTTP
    }

    // One JSON-RPC message; null for a notification (or a response), which gets no answer.
    private async Task<JsonObject> AnswerAsync(byte[] body)
    {
        JsonObject message;
        try { message = JsonNode.Parse(body) as JsonObject ?? throw new JsonException(); }
        catch (Exception) { return Error(null, -32700, "Parse error"); }
        string method = Text(message["method"]);
        if (method == null || !message.ContainsKey("id")) return null;
        JsonNode id = message["id"]?.DeepClone();
        var p = message["params"] as JsonObject ?? new JsonObject();
        try
        {
            JsonObject result = method switch
            {
                "initialize" => new JsonObject
                {
                    ["protocolVersion"] = p["protocolVersion"]?.DeepClone() ?? "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "lorneNix", ["version"] = typeof(McpHost).Assembly.GetName().Version.ToString() },
                },
                "ping" => new JsonObject(),
                "tools/list" => new JsonObject { ["tools"] = new JsonArray(_tools.Select(Describe).ToArray()) },
                "tools/call" => await CallAsync(p),
                _ => null,
            };
            return result == null ? Error(id, -32601, "Method not found: " + method)
                : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        }
        catch (ArgumentException ex) { return Error(id, -32602, ex.Message); }
        catch (Exception ex) { return Error(id, -32603, ex.Message); }
    }

    // The schema's nodes are cloned: a JsonNode cannot have two parents.
    private static JsonNode Describe(McpTool tool)
    {
        var schema = new JsonObject { ["type"] = "object", ["properties"] = tool.Properties?.DeepClone() ?? new JsonObject() };
        if (tool.Required != null) schema["required"] = tool.Required.DeepClone();
        return new JsonObject { ["name"] = tool.Name, ["description"] = tool.Description, ["inputSchema"] = schema };
    }

    // The handler answers with the page's reply, {uiReply, text} or {uiReply, error}; an error, or
    // the handler's own exception (the window did not answer, say), is a tool error the AI sees.
    private async Task<JsonObject> CallAsync(JsonObject p)
    {
        string name = Text(p["name"]);
        McpTool tool = _tools.FirstOrDefault(t => t.Name == name) ?? throw new ArgumentException("Unknown tool: " + name);
        ToolCalled?.Invoke(name);
        string text;
        bool failed;
        try
        {
            JsonObject reply = await tool.Handler(p["arguments"] as JsonObject ?? new JsonObject());
            failed = reply?["error"] != null;
            text = (failed ? reply["error"] : reply?["text"])?.ToString() ?? "";
        }
        catch (Exception ex) { (text, failed) = (ex.Message, true); }
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["isError"] = failed,
        };
    }

    private static JsonObject Error(JsonNode id, int code, string why) => new()
    {
        ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = why },
    };

    private static string Text(JsonNode node) => node is JsonValue v && v.TryGetValue(out string s) ? s : null;

    private static async Task SendAsync(Stream net, int status, string json)
    {
        string reason = status switch
        {
            100 => "Continue", 200 => "OK", 202 => "Accepted", 401 => "Unauthorized", 404 => "Not Found", _ => "Method Not Allowed",
        };
        byte[] body = Encoding.UTF8.GetBytes(json ?? "");
        var head = new StringBuilder($"HTTP/1.1 {status} {reason}\r\n");
        if (status == 405) head.Append("Allow: POST\r\n");
        if (json != null) head.Append("Content-Type: application/json\r\n");
        if (status != 100) head.Append($"Content-Length: {body.Length}\r\n");
        byte[] bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()).Concat(body).ToArray();
        await net.WriteAsync(bytes, 0, bytes.Length);
    }

    // The body by Content-Length or in chunks; none for a request that has neither.
    private static async Task<byte[]> BodyAsync(Stream input, Dictionary<string, string> headers)
    {
        var body = new MemoryStream();
        if (headers.TryGetValue("Transfer-Encoding", out var coding) && coding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            for (int size; (size = Convert.ToInt32((await LineAsync(input)).Split(';')[0].Trim(), 16)) > 0; await LineAsync(input))
                await CopyAsync(input, body, size);
            while (await LineAsync(input) is { Length: > 0 }) { } // trailers
        }
        else if (headers.TryGetValue("Content-Length", out var length)) await CopyAsync(input, body, int.Parse(length));
        return body.ToArray();
    }

    private static async Task CopyAsync(Stream from, Stream to, int count)
    {
        var buffer = new byte[8192];
        for (int n; count > 0; count -= n)
        {
            if ((n = await from.ReadAsync(buffer, 0, Math.Min(count, buffer.Length))) == 0) throw new EndOfStreamException();
            to.Write(buffer, 0, n);
        }
    }

    // A header line without its CR LF; null at the end of the stream.
    private static async Task<string> LineAsync(Stream input)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (await input.ReadAsync(one, 0, 1) == 1)
        {
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)one[0]);
        }
        return null;
    }
}
