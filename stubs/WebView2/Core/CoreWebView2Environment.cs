// Ersatz für WebView2: die Laufzeitumgebung ist Debians chromium. Sie kennt das Programm, den
// Datenordner und die zusätzlichen Schalter; gestartet wird chromium erst vom Steuerelement.
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private CoreWebView2Environment(string programm, string datenordner, string schalter)
    {
        Programm = programm;
        Datenordner = datenordner;
        Schalter = schalter;
    }

    internal string Programm { get; }
    internal string Datenordner { get; }
    internal string Schalter { get; }

    /// <summary>Die Fassung des installierten chromium, null ohne eines.</summary>
    public static string? GetAvailableBrowserVersionString(string? browserExecutableFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var programm = Finden(browserExecutableFolder);
        if (programm == null) return null;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(programm, "--version")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            var fassung = Regex.Match(text, @"\d+(\.\d+)+");
            return fassung.Success ? fassung.Value : null;
        }
        catch { return null; }
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var programm = Finden(browserExecutableFolder)
            ?? throw new FileNotFoundException("chromium ist nicht installiert (an Stelle der WebView2-Laufzeit).");
        // ohne eigenen Ordner wie WebView2: «<Programm>.WebView2» neben dem Programm
        var ordner = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + ".WebView2");
        Directory.CreateDirectory(ordner);
        // Of the options, only AdditionalBrowserArguments is kept. This stub ignores the rest,
        // such as Language, which WebView2 applies to the browser it starts.
        return Task.FromResult(new CoreWebView2Environment(programm, ordner, options?.AdditionalBrowserArguments ?? ""));
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);

    /// <summary>chromium im angegebenen Ordner, sonst auf dem Suchpfad.</summary>
    private static string? Finden(string? ordner)
    {
        var orte = ordner != null ? [ordner] : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        foreach (var o in orte.Where(x => x != ""))
            foreach (var name in new[] { "chromium", "chromium-browser" })
                if (File.Exists(Path.Combine(o, name))) return Path.Combine(o, name);
        return null;
    }
}
