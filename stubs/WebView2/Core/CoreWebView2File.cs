// Ersatz für WebView2: eine Datei, die die Seite mit ihrer Nachricht mitgibt (hereingezogen).
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2File
{
    internal CoreWebView2File(string pfad) => Path = pfad;

    public string Path { get; }
}
