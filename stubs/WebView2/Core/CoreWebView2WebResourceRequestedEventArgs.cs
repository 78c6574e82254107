// Ersatz für WebView2: eine Anfrage an eine gefilterte Adresse; wer Response setzt, beantwortet sie.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest anfrage) => Request = anfrage;

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}
