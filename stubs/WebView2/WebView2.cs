// Stand-in for the WebView2 package: the Edge renderer can't run here (the real control calls
// user32 and WebView2Loader.dll). It draws only its background colour. Navigate raises
// NavigationStarting and, for a URI under an added filter, WebResourceRequested; PostWebMessageAsJson
// writes the JSON as one line to standard output; each line read from standard input is raised on
// the UI thread as WebMessageReceived, as if the page had posted it.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public sealed class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Never throws WebView2RuntimeNotFoundException in this stub, while the real CreateAsync
        /// does when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebResourceRequest(string uri) { public string Uri { get; } = uri; }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; } = "";
        public string Headers { get; set; } = "";
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = request;
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs;

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2
    {
        readonly Control _host;
        readonly List<string> _filters = [];
        string _source = "";
        bool _reading;

        internal CoreWebView2(Control host, CoreWebView2Environment environment) { _host = host; Environment = environment; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        /// <summary>
        /// The context is ignored here, while WebView2 also filters by resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => _filters.Add(uri);

        public void Navigate(string uri)
        {
            var nav = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, nav);
            if (nav.Cancel) return;
            _source = uri;
            // Only a trailing * acts as a wildcard here, and the event fires just for the
            // navigated URI before Navigate returns; WebView2 raises it for each matching resource
            // the page loads.
            if (_filters.Any(f => f.EndsWith("*") ? uri.StartsWith(f.TrimEnd('*'), StringComparison.Ordinal) : uri == f))
            {
                var req = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
                WebResourceRequested?.Invoke(this, req);
                var length = req.Response?.Content?.Length ?? 0;
                Console.Error.WriteLine($"[webview2] {uri} -> {req.Response?.StatusCode} ({length} bytes)");
            }
            if (_reading) return;
            _reading = true;
            new Thread(ReadInput) { IsBackground = true }.Start();
        }

        // Mỗi dòng đọc từ đầu vào chuẩn là một tin trang gửi lên.
        void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var json = line.Trim();
                if (json.Length == 0) continue;
                _host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(_source, json))));
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_filters) Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}
