// Ersatz für WebView2: die abgefangene Anfrage.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;

    public string Uri { get; }
}
