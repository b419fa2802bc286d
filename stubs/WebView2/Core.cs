// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core) and its Edge runtime, which cannot
// run here. It holds only the members the launcher uses and hands the page to Debian's Chromium:
// the navigated origin is served from a loopback HttpListener, every request answered by raising
// WebResourceRequested, and chrome.webview is a same-origin script talking back over POST and
// server-sent events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);

public enum CoreWebView2WebResourceContext
{
    All,
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string browser, string userDataFolder)
    {
        Browser = browser;
        UserDataFolder = userDataFolder;
    }

    internal string Browser { get; }

    internal string UserDataFolder { get; }

    /// <summary>Finds <c>chromium</c> on PATH; without it there is no runtime.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.Run(() => new CoreWebView2Environment(
            (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator)
                .Where(folder => folder.Length > 0)
                .Select(folder => Path.Combine(folder, "chromium"))
                .FirstOrDefault(File.Exists)
                ?? throw new WebView2RuntimeNotFoundException("No chromium on PATH."),
            userDataFolder ?? Path.GetTempPath()));

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
{
    internal Stream? Content { get; } = content;

    internal int StatusCode { get; } = statusCode;

    internal string ReasonPhrase { get; } = reasonPhrase;

    internal string Headers { get; } = headers;
}

public sealed class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; } = uri;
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

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    public string Source { get; } = source;

    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs;

/// <summary>
/// The stub never reads these properties, so unlike the SDK, setting them has no effect on the
/// browser.
/// </summary>
public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsNonClientRegionSupportEnabled { get; set; }
}

public sealed class CoreWebView2 : IDisposable
{
    private const string Bridge = "/__webview/";

    // Defines window.chrome.webview for the page: postMessage is a POST, in order, once the
    // event stream that carries the host's messages is open.
    private const string BridgeScript = """
        (() => {
          const target = new EventTarget();
          const events = new EventSource('/__webview/events');
          let chain = new Promise(resolve => events.addEventListener('open', resolve, { once: true }));
          events.onmessage = e => target.dispatchEvent(new MessageEvent('message', { data: JSON.parse(e.data) }));
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: message => { chain = chain.then(() => fetch('/__webview/post', { method: 'POST', body: JSON.stringify(message) })); },
            addEventListener: (type, listener) => target.addEventListener(type, listener),
            removeEventListener: (type, listener) => target.removeEventListener(type, listener),
          };
        })();
        """;

    private readonly SynchronizationContext _ui;
    private readonly Func<Rectangle> _bounds;
    private readonly List<Regex> _filters = [];
    private readonly List<Stream> _streams = [];
    private HttpListener? _listener;
    private Process? _browser;
    private string _page = string.Empty;
    private bool _disposed;

    internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui, Func<Rectangle> bounds)
    {
        Environment = environment;
        _ui = ui;
        _bounds = bounds;
    }

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
#pragma warning disable CS0067 // Chromium keeps its new windows and downloads to itself: never raised.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public CoreWebView2Environment Environment { get; }

    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>
    /// The context argument is ignored; every filter applies to all requests.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));

    /// <summary>Serves the uri's origin on loopback and opens Chromium on the page.</summary>
    public void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            return;
        }

        _page = uri;
        if (_listener is null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        // Each call launches another Chromium process, unlike the SDK, which navigates the
        // existing view in place.
        OpenBrowser();
    }

    /// <summary>Reaches the page's message listeners through the event stream.</summary>
    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        var data = Encoding.UTF8.GetBytes($"data: {webMessageAsJson}\n\n");
        lock (_streams)
        {
            foreach (var stream in _streams.ToList())
            {
                try
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException or HttpListenerException)
                {
                    _streams.Remove(stream);
                }
            }
        }
    }

    /// <summary>Opens Chromium again when it has gone.</summary>
    internal void Reload()
    {
        if (_browser?.HasExited != false && _page.Length > 0)
        {
            OpenBrowser();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        try
        {
            if (_browser is { HasExited: false })
            {
                _browser.Kill();
            }
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }

        _listener?.Close();
    }

    private void OpenBrowser()
    {
        var bounds = _bounds();
        var local = _listener!.Prefixes.First() + new Uri(_page).PathAndQuery.TrimStart('/');
        _browser = Process.Start(new ProcessStartInfo(
            Environment.Browser,
            $"--app={local} --user-data-dir=\"{Path.Combine(Environment.UserDataFolder, "Chromium")}\" " +
            "--no-first-run --no-default-browser-check --no-sandbox --test-type --log-level=3 --disable-gpu --disable-background-networking " +
            "--disable-component-update --disable-sync " +
            $"--window-position={bounds.X},{bounds.Y} --window-size={bounds.Width},{bounds.Height}")
        { UseShellExecute = false });
        _browser!.EnableRaisingEvents = true;
        // Any exit of Chromium, including the user closing its window, raises ProcessFailed with
        // empty arguments. The SDK raises it only for failures, with details of the failure kind.
        _browser.Exited += (_, _) =>
        {
            if (!_disposed)
            {
                _ui.Post(_ => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()), null);
            }
        };
    }

    private async Task ServeAsync()
    {
        while (_listener is { IsListening: true } listener)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            switch (context.Request.Url.AbsolutePath)
            {
                case Bridge + "bridge.js":
                    Write(response, 200, "text/javascript", Encoding.UTF8.GetBytes(BridgeScript));
                    return;

                case Bridge + "events":
                    response.ContentType = "text/event-stream";
                    response.SendChunked = true;
                    response.OutputStream.Write([(byte)'\n'], 0, 1);
                    response.OutputStream.Flush();
                    lock (_streams)
                    {
                        _streams.Add(response.OutputStream);
                    }

                    return;

                case Bridge + "post":
                    var json = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // Source is always the last navigated address, not the address of the page
                    // that posted, as the SDK would give.
                    _ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(_page, json)), null);
                    Write(response, 204, null, []);
                    return;
            }

            var origin = new Uri(_page).GetLeftPart(UriPartial.Authority);
            var requested = new CoreWebView2WebResourceRequestedEventArgs(
                new CoreWebView2WebResourceRequest(origin + context.Request.Url.PathAndQuery));
            if (_filters.Any(filter => filter.IsMatch(requested.Request.Uri)))
            {
                _ui.Send(_ => WebResourceRequested?.Invoke(this, requested), null);
            }

            // Unlike the SDK, where a request left without a Response goes on to the network, the
            // stub answers 404.
            var answer = requested.Response ?? new CoreWebView2WebResourceResponse(null, 404, "Not Found", string.Empty);
            string? type = null;
            foreach (var line in answer.Headers.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = line.IndexOf(':');
                var (name, value) = (line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    type = value;
                }
                else
                {
                    response.AddHeader(name, value);
                }
            }

            var body = new MemoryStream();
            answer.Content?.CopyTo(body);
            var bytes = body.ToArray();
            if (type?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true)
            {
                // The page's own scripts find chrome.webview defined before they run.
                var html = new Regex("<head[^>]*>", RegexOptions.IgnoreCase)
                    .Replace(Encoding.UTF8.GetString(bytes), m => m.Value + $"<script src=\"{Bridge}bridge.js\"></script>", 1);
                bytes = Encoding.UTF8.GetBytes(html);
            }

            response.StatusDescription = answer.ReasonPhrase;
            Write(response, answer.StatusCode, type, bytes);
        }
        catch (Exception exception)
        {
            Trace.WriteLine($"WebView2 stand-in: {context.Request.Url}: {exception.Message}");
            response.Abort();
        }
    }

    private static void Write(HttpListenerResponse response, int status, string? type, byte[] body)
    {
        response.StatusCode = status;
        if (type is not null)
        {
            response.ContentType = type;
        }

        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }
}
