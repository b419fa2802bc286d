using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using L2Launcher.Bridge;
using L2Launcher.Ui;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace L2Launcher;

/// <summary>
/// The launcher window. It is borderless: the custom title bar in the page drags and
/// closes it, and the resize borders are answered from <see cref="WndProc"/>. The
/// page's CSS was laid out against a 1440x810 canvas; the window opens at that size,
/// capped to the work area, and WebView2 zooms the page to the client area.
/// </summary>
public sealed class LauncherForm : Form, ILauncherShell
{
    // The design canvas the page was laid out against.
    private static readonly Size DesignSize = new Size(1440, 810);
    private static readonly Size MinViewport = new Size(1280, 720);
    private static readonly Size MinWindow = new Size(960, 540);
    private const string RuntimeDownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
    private const int ResizeBorder = 6;   // DIPs of grab area around a borderless window's edge
    private const double MaxZoom = 1.75;
    private const int WmNcHitTest = 0x84;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;

    private readonly WebView2 _web;
    private readonly System.Windows.Forms.Timer _statusTimer;
    private readonly System.Windows.Forms.Timer _contentTimer;
    private readonly string _userDataFolder;
    private BridgeController? _controller;
    /// <summary>
    /// Starting ten seconds in the past lets the first failure reload at once even right after
    /// boot, when the millisecond count is small.
    /// </summary>
    private long _lastReloadTick = -10_000;     // throttle for the one recovery reload

    public LauncherForm(string userDataFolder)
    {
        _userDataFolder = userDataFolder;
        Text = "Welratra";
        FormBorderStyle = FormBorderStyle.None;   // the page's custom title bar stands in for the frame
        StartPosition = FormStartPosition.CenterScreen;

        // The window opens at the design's 1440x810, capped to the primary screen's work
        // area; the minimum size is capped the same way.
        var workArea = Screen.PrimaryScreen?.WorkingArea.Size ?? LogicalToDeviceUnits(DesignSize);
        MinimumSize = Capped(LogicalToDeviceUnits(MinWindow), workArea);
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath) ?? Icon;
        ClientSize = Capped(LogicalToDeviceUnits(DesignSize), workArea);
        Resize += (_, _) =>
        {
            // Maximized, the borderless window fills the work area exactly; the restored
            // state keeps a 6-DIP grab band for the borders Windows no longer draws.
            Padding = WindowState == FormWindowState.Maximized ? Padding.Empty : new(LogicalToDeviceUnits(ResizeBorder));
            ApplyZoom();
        };
        Padding = new(LogicalToDeviceUnits(ResizeBorder));  // the grab band for the borderless window's edges
        BackColor = Color.FromArgb(42, 34, 22);              // the band reads as the window's edge

        _web = new WebView2 { Dock = DockStyle.Fill };
        _statusTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
        _contentTimer = new System.Windows.Forms.Timer { Interval = 600_000 };
        Controls.Add(_web);
    }

    /// <summary>
    /// After the default handling, WM_NCHITTEST in the grab band answers the edge and
    /// corner hit codes so the window resizes without a border of its own; a maximized
    /// window is left alone.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // The default handling runs first, so a point outside the grab band keeps whatever hit
        // code Windows returned, including any non-client region the page declares.
        base.WndProc(ref m);
        if (m.Msg != WmNcHitTest || WindowState == FormWindowState.Maximized) return;
        long lp = m.LParam.ToInt64();
        // LParam packs signed screen coordinates; casting each 16-bit half to short keeps negative
        // values on monitors left of or above the primary one.
        var screen = new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF));
        var p = PointToClient(screen);
        int band = LogicalToDeviceUnits(ResizeBorder);
        bool left = p.X < band, right = p.X >= ClientSize.Width - band;
        bool top = p.Y < band, bottom = p.Y >= ClientSize.Height - band;
        // Corners are matched before edges, so a point in both a top and a left band resizes
        // diagonally.
        int? hit = (top, bottom, left, right) switch
        {
            (true, _, true, _) => HtTopLeft, (true, _, _, true) => HtTopRight,
            (_, true, true, _) => HtBottomLeft, (_, true, _, true) => HtBottomRight,
            (true, _, _, _) => HtTop, (_, true, _, _) => HtBottom, (_, _, true, _) => HtLeft, (_, _, _, true) => HtRight,
            _ => null,
        };
        if (hit is int code) m.Result = (nint)code;
    }

    // Mono's WinForms has neither Control.LogicalToDeviceUnits nor Control.DeviceDpi; these
    // stand in for them, scaled from the form's own Graphics DPI, read once (hit tests ask often).
    private int? _deviceDpi;
    private new int DeviceDpi => _deviceDpi ??= GraphicsDpi();
    private int GraphicsDpi() { using var g = CreateGraphics(); return (int)Math.Round(g.DpiX); }
    private new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * DeviceDpi / 96.0);
    private new Size LogicalToDeviceUnits(Size value) => new(LogicalToDeviceUnits(value.Width), LogicalToDeviceUnits(value.Height));

    private static Size Capped(Size size, Size area) => new(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
    private void ApplyZoom()
    {
        if (_web.CoreWebView2 is null)
            return;
        // ZoomFactor is applied on top of the monitor's DPI scaling, so the fit is measured
        // against the canvas in device pixels.
        double monitorScale = DeviceDpi / 96.0;
        var innerClient = _web.ClientSize;
        // A minimized or not yet laid-out control reports a zero size, which would give a zoom of
        // 0.
        if (innerClient.Width <= 0 || innerClient.Height <= 0)
            return;
        double minimumFit = Math.Min(innerClient.Width / (MinViewport.Width * monitorScale),
                                     innerClient.Height / (MinViewport.Height * monitorScale));
        double designFit = Math.Min(innerClient.Width / (DesignSize.Width * monitorScale),
                                    innerClient.Height / (DesignSize.Height * monitorScale));
        // Below the minimum viewport the page shrinks to fit it; otherwise the design canvas is
        // scaled up to fill the client area, never below 1.0 nor above MaxZoom. Example at 96 DPI
        // with a 1920x1080 client: minimumFit is 1.5, designFit is 1.333, so the zoom is 1.333.
        _web.ZoomFactor = minimumFit < 1.0 ? minimumFit
                        : Math.Clamp(designFit, 1.0, MaxZoom);
    }
    void ILauncherShell.Close() => Close();

    public void Attach(BridgeController controller) => _controller = controller;

    /// <summary>Post a JSON document to the one page.</summary>
    public void Post(string json)
    {
        if (IsDisposed) return;
        // The controller may post from a background thread; WebView2 must be called on the UI
        // thread.
        if (InvokeRequired) { BeginInvoke(() => Post(json)); return; }
        // Before the WebView2 core exists the message is dropped.
        try { _web.CoreWebView2?.PostWebMessageAsJson(json); }
        catch (Exception ex) { Trace.WriteLine($"Post failed: {ex.Message}"); }
    }

    // Mono cannot shell-execute an address; on Linux xdg-open opens it in the user's browser.
    public void OpenUrl(string url) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", $"\"{url}\"") { UseShellExecute = false }
        : new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    public void Minimize() => WindowState = FormWindowState.Minimized;

    /// <summary>
    /// Title-bar double-click: toggle between Maximized and Normal.
    /// A borderless window's default maximized bounds span the whole monitor including
    /// the taskbar slot — explicit work-area bounds keep the titlebar above it.
    /// </summary>
    public void ToggleMaximize()
    {
        // Taken from the window's current screen at each toggle, so maximizing on a second monitor
        // uses that monitor's work area. Windows places maximized bounds relative to that
        // monitor's origin, so the work area is given from there.
        var screen = Screen.FromControl(this);
        var workArea = screen.WorkingArea;
        workArea.Offset(-screen.Bounds.X, -screen.Bounds.Y);
        MaximizedBounds = workArea;
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // OnLoad needs the controller for the message handler and the timers, so Attach must be
        // called before Show.
        var controller = _controller ?? throw new InvalidOperationException("Attach a controller before showing the launcher.");
        try
        {
            // WebView2 keeps its profile in the launcher's own user-data folder.
            var environment = await CoreWebView2Environment.CreateAsync(null, _userDataFolder);
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this, $"Welratra needs the Microsoft Edge WebView2 Runtime.\n\nInstall it from {RuntimeDownloadUrl} and start the launcher again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Window start failed: {ex}");
            MessageBox.Show(this, $"Welratra could not start its window: {ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        // Filters, handlers and settings are installed before the first navigation, so the first
        // request is already served from memory.
        Configure(_web.CoreWebView2, controller, this);
        ApplyZoom();
        _web.CoreWebView2.ProcessFailed += (_, _) => ReloadAfterFailure();
        _web.CoreWebView2.Navigate("https://app.elratra/index.html");

        // A timer tick can start while the previous refresh is still awaiting; the controller sees
        // overlapping calls.
        _statusTimer.Tick += async (_, _) => await controller.RefreshStatusAsync();
        _contentTimer.Tick += async (_, _) => await controller.RefreshContentAsync();
        _statusTimer.Start();
        _contentTimer.Start();

        // Preparation is started before the refreshes and awaited last, so it runs alongside them.
        var prepare = controller.PrepareOnStartAsync();
        await controller.RefreshStatusAsync();
        await controller.RefreshContentAsync();
        await prepare;
    }

    /// <summary>
    /// A failed WebView2 process leaves a blank window; reload the page, at most once
    /// every ten seconds.
    /// </summary>
    private void ReloadAfterFailure()
    {
        long now = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        // Within ten seconds of the last reload further failures are ignored, so a renderer that
        // keeps crashing cannot loop reloads.
        if (now - _lastReloadTick < 10_000) return;
        _lastReloadTick = now;
        // Posted rather than reloaded inline from the failure handler.
        BeginInvoke(() => _web.Reload());
    }

    /// <summary>
    /// Renderer hardening: the page loads from a synthetic HTTPS origin served
    /// in-memory; everything else is cancelled at navigation, new-window,
    /// and download.
    /// </summary>
    private static void Configure(CoreWebView2 core, BridgeController controller, Control host)
    {
        var s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.AreHostObjectsAllowed = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        // Lets the page's CSS mark its title bar as a draggable non-client region.
        s.IsNonClientRegionSupportEnabled = true;

        // Every request to the synthetic origin is answered here, with a 404 for any path
        // UiResources does not hold.
        core.AddWebResourceRequestedFilter("https://app.elratra/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            e.Response = UiResources.TryGet(e.Request.Uri, out var body, out var mime)
                ? core.Environment.CreateWebResourceResponse(new MemoryStream(body), 200, "OK",
                    $"Content-Type: {mime}\r\nContent-Security-Policy: default-src 'self'; img-src 'self'; style-src 'self'; script-src 'self'; connect-src 'self'; font-src 'self'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'\r\nX-Content-Type-Options: nosniff")
                : core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        };
        // Ordinal prefix match with the trailing slash, so a host such as app.elratra.example does
        // not pass.
        core.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith("https://app.elratra/", StringComparison.Ordinal);
        // Marking it handled without supplying a window suppresses the popup.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.WebMessageReceived += (_, e) =>
        {
            // Messages from any frame or page outside the app origin are dropped before reaching
            // the controller.
            if (!e.Source.StartsWith("https://app.elratra/", StringComparison.Ordinal)) return;
            var json = e.WebMessageAsJson;
            // The JSON is copied out of the event args before the handler returns, then handled
            // later on the UI thread.
            host.BeginInvoke(async () => await controller.HandleAsync(json));
        };
    }


    protected override void Dispose(bool disposing)
    {
        // Only the timers are owned here; the WebView2 is disposed with the Controls collection by
        // the base class.
        if (disposing) { _statusTimer.Dispose(); _contentTimer.Dispose(); }
        base.Dispose(disposing);
    }
}
