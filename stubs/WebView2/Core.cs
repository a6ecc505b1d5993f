// Stand-in for Microsoft.Web.WebView2.Core: WebView2's browser runtime exists only on Windows.
// It renders no HTML. It keeps the environment, the virtual host mapping, the resource filters
// and the messages, and has a page side (DeliverWebMessage, Fetch, PostedMessages) through which
// the host stand-in and the tests act as the page.
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; }

        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }

        public CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; }
        public CoreWebView2WebResourceRequest(string uri) => Uri = uri;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new CoreWebView2WebResourceRequest(uri);
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; }
        public CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly CoreWebView2Environment _environment;
        private readonly List<Regex> _filters = new();
        private readonly Dictionary<string, string> _folderMappings = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The page of the newest web view that is still open; the page side acts on it.</summary>
        public static CoreWebView2? Current { get; internal set; }

        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>Page side: every message the host code posted to the page, oldest first.</summary>
        public List<string> PostedMessages { get; } = new();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        internal CoreWebView2(CoreWebView2Environment environment) => _environment = environment;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
            => _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            if (accessKind == CoreWebView2HostResourceAccessKind.Allow) _folderMappings[hostName] = folderPath;
            else _folderMappings.Remove(hostName);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PostedMessages.Add(webMessageAsJson);
            Console.WriteLine("[page] received " + webMessageAsJson);
        }

        /// <summary>Page side: the page posts a message (window.chrome.webview.postMessage).</summary>
        public void DeliverWebMessage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }

        /// <summary>
        /// Page side: fetches a URL as the page would. A request matching a filter goes to the
        /// WebResourceRequested handlers first; one they leave unanswered is served from the mapped
        /// folder, or answered 404.
        /// </summary>
        public CoreWebView2WebResourceResponse Fetch(string url)
        {
            if (_filters.Any(f => f.IsMatch(url)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(url);
                WebResourceRequested?.Invoke(this, args);
                if (args.Response != null) return args.Response;
            }
            var uri = new Uri(url);
            if (_folderMappings.TryGetValue(uri.Host, out var folder))
            {
                var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                if (path.StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal) && File.Exists(path))
                    return _environment.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(path)), 200, "OK", "");
            }
            return _environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
    }
}
