// SKELETON of the WebView2 stand-in (issue 5).
namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public sealed class CoreWebView2File { public string Path { get; set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; set; }
        public IReadOnlyList<object> AdditionalObjects { get; set; }
    }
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
        public string BrowserVersionString { get; set; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder) => throw new NotImplementedException();
    }
    public sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind) { }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) => Task.FromResult("");
        public void Navigate(string url) { }
        public void PostWebMessageAsJson(string json) { }
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) => throw new NotImplementedException();
    }
}
