// Ersatz für WebView2: die Art der Anfragen eines Filters; der Ersatz kennt nur «alle».
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext
{
    All = 0,
}
