// Ersatz für WebView2: die Startoptionen; die zusätzlichen Schalter gehen an chromium.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        AdditionalBrowserArguments = additionalBrowserArguments ?? "";
    }

    public string AdditionalBrowserArguments { get; set; }
}
