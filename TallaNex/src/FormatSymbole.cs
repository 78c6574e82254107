using System.IO;

namespace TallaNex;

// Dateiendungs-Symbole des Datenträger-Formatsatzes (Formate/*.ico).
// Liegt ein Formatsatz neben der Anwendung (Ordner Formate), werden diese Dateien
// genommen, sonst der eingebaute Satz (eingebettete Ressource "formate/*.ico").
internal static class FormatSymbole
{
    static string Neben(string name) => Path.Combine(AppContext.BaseDirectory, "Formate", name);
    // Ablage im Benutzerprofil: dorthin werden eingebaute Symbole entpackt, damit Windows eine wirkliche Symboldatei bekommt.
    public static string Ablage => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "TallaNex", "Formate");

    // Eingebautes Symbol aus der Assembly (eingebettete Ressource), null = nicht da.
    static byte[] Eingebaut(string name)
    {
        using var s = typeof(FormatSymbole).Assembly
            .GetManifestResourceStream("formate/" + name.ToLowerInvariant());
        if (s == null) return null;
        using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
    }

    // Inhalt: Formatsatz neben der Anwendung vorgezogen.
    public static byte[] Bytes(string name)
    {
        // Only the file name is kept, so a name with folder parts cannot reach outside the Formate
        // folder.
        name = Path.GetFileName(name);
        var neben = Neben(name);
        // If the file exists but cannot be read, the built-in icon is used instead.
        if (File.Exists(neben)) try { return File.ReadAllBytes(neben); } catch { }
        return Eingebaut(name);
    }
    /// <summary>
    /// Set to true whenever a file is written; this class never resets it.
    /// </summary>
    public static bool Neu;
    // Symboldatei für eine Dateiendung; null = Standardsymbol.
    public static string Pfad(string endung)
    {
        // For example ".ISO" becomes "iso.ico"; the lower case matches the lower-case resource
        // lookup.
        var name = endung.TrimStart('.').ToLowerInvariant() + ".ico";
        var neben = Neben(name);
        // A file beside the application is returned as it is, without copying it into Ablage.
        if (File.Exists(neben)) return neben;
        var bytes = Eingebaut(name); if (bytes == null) return null;     // nicht im Satz → Standardsymbol
        try
        {
            Directory.CreateDirectory(Ablage);
            var p = Path.Combine(Ablage, name);
            // Only the length is compared, so a changed icon of the same size is not written
            // again.
            if (!File.Exists(p) || new FileInfo(p).Length != bytes.Length)
            {
                File.WriteAllBytes(p, bytes);                            // fehlt oder veraltet → neu entpacken
                Neu = true;                                              // Formatsatz kam auf die Platte
            }
            return p;
        }
        catch { return null; }                                           // Fehler → Standardsymbol
    }
}
