// Stand-in for the WebView2 runtime and SDK (Microsoft.Web.WebView2: a renderer this machine lacks):
// the namespaces the launcher uses, with only the members it calls and the package's signatures.
// No page loads and no script runs (ExecuteScriptAsync answers "null"). The core keeps its Source,
// settings and cookies in memory and raises the events that follow from its own calls: Navigate
// raises NavigationStarting, then NavigationCompleted. Two members exist only here, for tests:
// ReceiveFromPage (a web message posted by the page) and PostedToPage (what the host posted).
using System.IO;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All = 0 }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) =>
            AdditionalBrowserArguments = additionalBrowserArguments;

        public string? AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal readonly CoreWebView2CookieManager Cookies = new();

        public string? UserDataFolder { get; private set; }

        /// <summary>
        /// Only userDataFolder is used here; the browser folder and options are ignored, and a null
        /// folder stays null in UserDataFolder. WebView2 uses the browser folder and options, and
        /// reports the default folder it picks.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });

        /// <summary>
        /// Returns an empty response that keeps none of the content, status, reason or headers
        /// given. WebView2 builds the response from them.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers) => new();
    }

    public class CoreWebView2
    {
        private readonly System.Windows.Forms.Control owner;
        private readonly Dictionary<string, string> scripts = [];
        private int nextScript;

        internal CoreWebView2(CoreWebView2Environment environment, System.Windows.Forms.Control owner) =>
            (Environment, this.owner) = (environment, owner);

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager => Environment.Cookies;
        public string Source { get; private set; } = "about:blank";

        /// <summary>Stand-in only: every message the host posted, as JSON, oldest first.</summary>
        public List<string> PostedToPage { get; } = [];

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067 // Only a page or a renderer raises these.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object>? WindowCloseRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

        public void Navigate(string uri) => Later(() =>
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            Later(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
        });

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public void PostWebMessageAsJson(string webMessageAsJson) => PostedToPage.Add(webMessageAsJson);

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var id = (++nextScript).ToString();
            scripts[id] = javaScript;
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) => scripts.Remove(id);

        /// <summary>
        /// Does nothing in this stub. In WebView2, a filter is what makes WebResourceRequested fire
        /// for matching requests.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext,
            CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
        }

        /// <summary>Stand-in only: the page at Source posts <paramref name="webMessageAsJson"/>.</summary>
        public void ReceiveFromPage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));

        // Events follow the call through the control's own window, as the runtime raises them.
        private void Later(Action raise)
        {
            if (owner.IsHandleCreated) owner.BeginInvoke(raise);
            else raise();
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path) =>
            (Name, Value, Domain, Path) = (name, value, domain, path);

        public string Name { get; }
        public string Value { get; set; }
        public string Domain { get; }
        public string Path { get; }
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> jar = [];

        public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path) =>
            new(name, value, Domain, Path);

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            DeleteCookie(cookie);
            jar.Add(cookie);
        }

        public void DeleteCookie(CoreWebView2Cookie cookie) => DeleteCookiesWithDomainAndPath(cookie.Name, cookie.Domain, cookie.Path);

        public void DeleteCookiesWithDomainAndPath(string name, string Domain, string Path) =>
            jar.RemoveAll(c => c.Name == name && c.Domain == Domain && c.Path == Path);

        /// <summary>Every cookie for an empty <paramref name="uri"/>, else those sent to its host.</summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var host = string.IsNullOrEmpty(uri) ? null : new Uri(uri).Host;
            return Task.FromResult(jar.Where(c => host is null || host == c.Domain.TrimStart('.')
                || host.EndsWith("." + c.Domain.TrimStart('.'), StringComparison.Ordinal)).ToList());
        }
    }

    public class CoreWebView2Deferral
    {
        /// <summary>
        /// Empty here. In WebView2 it resumes the event whose deferral was taken.
        /// </summary>
        public void Complete()
        {
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Always true here, unlike WebView2, where it reports whether the navigation succeeded.
        /// </summary>
        public bool IsSuccess => true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) =>
            (Source, WebMessageAsJson) = (source, json);
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs()
        {
        }
        public string Uri { get; } = "";
        public string Name { get; } = "";
        public bool Handled { get; set; }
        public CoreWebView2? NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs()
        {
        }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        /// <summary>
        /// Always false in this stub, whereas WebView2 checks the request's headers for the name.
        /// </summary>
        public bool Contains(string name) => false;
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest()
        {
        }
        public string Uri { get; } = "";
        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse()
        {
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs()
        {
        }
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>A plain control; its core is made on the first EnsureCoreWebView2Async.</summary>
    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync(), this);
        }
    }
}
