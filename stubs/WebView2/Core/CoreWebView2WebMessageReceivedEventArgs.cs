// Ersatz für WebView2: eine Nachricht der Seite (window.chrome.webview.postMessage).
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string? text;

    internal CoreWebView2WebMessageReceivedEventArgs(string? text, CoreWebView2ObjectCollectionView? zusatz)
    {
        this.text = text;
        AdditionalObjects = zusatz;
    }

    public CoreWebView2ObjectCollectionView? AdditionalObjects { get; }

    /// <summary>Der Text der Nachricht; wie bei WebView2 ein Fehler, wenn die Seite keinen Text schickte.</summary>
    public string TryGetWebMessageAsString()
        => text ?? throw new ArgumentException("Die Nachricht ist kein Text.");
}
