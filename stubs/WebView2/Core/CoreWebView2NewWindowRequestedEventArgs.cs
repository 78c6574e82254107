// Ersatz für WebView2: die Seite will ein neues Fenster (window.open, Verweis in ein neues Fenster).
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
}
