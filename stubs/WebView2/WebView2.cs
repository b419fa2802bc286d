// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): see Core.cs.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>Null until <see cref="EnsureCoreWebView2Async"/> has run.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    /// <summary>Kept for the host; Chromium's window draws at its own scale.</summary>
    public double ZoomFactor { get; set; } = 1.0;

    /// <summary>Makes the core on the calling (UI) thread, which its events are raised on.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(
            environment ?? throw new ArgumentNullException(nameof(environment)),
            SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(),
            () => RectangleToScreen(ClientRectangle));
        return Task.CompletedTask;
    }

    public void Reload() => CoreWebView2?.Reload();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Dispose();
        }

        base.Dispose(disposing);
    }
}
