// Ersatz für WebView2: die Seite will zu einer Adresse wechseln; Cancel hält sie auf.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Cancel { get; set; }
}
