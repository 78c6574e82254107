// Ersatz für WebView2: die Antwort auf eine abgefangene Anfrage (Status, Kopfzeilen, Inhalt).
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? inhalt, int status, string grund, string kopf)
    {
        Inhalt = inhalt;
        Status = status;
        Grund = grund;
        Kopf = kopf;
    }

    internal Stream? Inhalt { get; }
    internal int Status { get; }
    internal string Grund { get; }
    /// <summary>Kopfzeilen wie bei WebView2: «Name: Wert», durch Zeilenumbrüche getrennt.</summary>
    internal string Kopf { get; }
}
