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

/// <summary>SKELETON: the window's own MCP server (issue 3).</summary>
public sealed class McpHost
{
    public McpHost(IEnumerable<McpTool> tools) { }
    public event Action<string> ToolCalled;
    public string Endpoint { get; private set; }
    public string Token { get; private set; }
    public IEnumerable<string> Names => Array.Empty<string>();
    public Task StartAsync() => throw new NotImplementedException();
    public Task StopAsync() => Task.CompletedTask;
    public void WriteConfig(string path, string serverName) => throw new NotImplementedException();
}
