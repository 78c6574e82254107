// Ersatz für WebView2: das Steuerelement, in dessen Fläche chromium die Seite zeigt.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    // wie im Paket ohne Null-Angabe: null, bis EnsureCoreWebView2Async fertig ist
#nullable disable
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

    /// <summary>Der Hintergrund, bis die Seite zeichnet: im Steuerelement und in chromium.</summary>
    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set
        {
            BackColor = value;
            CoreWebView2?.HintergrundSetzen(value);
        }
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = await Core.CoreWebView2.Starten(environment, this, BackColor);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        CoreWebView2?.Anpassen();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Beenden();
            CoreWebView2 = null;
        }
        base.Dispose(disposing);
    }
}
