using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>
/// Daten-Disc aus Dateien und Ordnern: Das Dateisystem baut IMAPI2FS (MsftFileSystemImage),
/// geschrieben wird es wie ein Abbild über Format2Data.
/// </summary>
public static partial class Brenner
{
    private const int FsIso9660 = 1, FsJoliet = 2, FsUdf = 4;

    /// <summary>
    /// Brennt die Teile als Daten-Disc. Was schon auf der Disc steht, bleibt (die alte Sitzung
    /// kommt ins neue Inhaltsverzeichnis); «offen» lässt die Disc für weitere Sitzungen offen.
    /// </summary>
    public static JsonObject Daten(string id, string name, List<Teil> teile, string art, bool offen, bool anhaengen,
        int tempo, bool auswerfen, Melder melden, CancellationToken abbruch, Func<string, IStream>? fremd)
    {
        if (teile.Count == 0)
            throw new Exception("Es wurde nichts zum Brennen gewählt.");
        dynamic rekorder, fmt, bild;
        try
        {
            rekorder = Rekorder(id);
            fmt = Neu("IMAPI2.MsftDiscFormat2Data");
            bild = Neu("IMAPI2FS.MsftFileSystemImage");
        }
        catch (COMException e) { throw new Exception(Text(e)); }
        catch (Exception e) { throw new Exception("Brennen geht nur über Windows (IMAPI2), und das lässt sich hier nicht anlegen.", e); }

        if (!(bool)fmt.IsCurrentMediaSupported(rekorder))
            throw new Exception(NichtBeschreibbar(rekorder));
        fmt.Recorder = rekorder;
        fmt.ClientName = "TallaNex";
        int typ = 0;
        try { typ = (int)fmt.CurrentPhysicalMediaType; } catch { }

        int gewaehlt = 0;
        try
        {
            bild.ChooseImageDefaults(rekorder);
            var (systeme, udf) = Dateisysteme(art);
            bild.FileSystemsToCreate = systeme;
            if (udf > 0) bild.UDFRevision = udf;
            if (Bezeichnung(name) is { } bez) bild.VolumeName = bez;
            if (Uebernehmen((bool)fmt.MediaHeuristicallyBlank, typ, anhaengen))
            {
                // Ohne die alte Sitzung im neuen Inhaltsverzeichnis wären die Dateien, die schon
                // auf der Disc sind, nach dem Brennen unsichtbar.
                bild.MultisessionInterfaces = fmt.MultisessionInterfaces;
                bild.ImportFileSystem();
            }

            var abbild = new Abbild { ordner = new HashSet<string>(StringComparer.OrdinalIgnoreCase), root = bild.Root };
            foreach (var teil in teile)
            {
                abbruch.ThrowIfCancellationRequested();
                melden("vorbereiten", gewaehlt++, teile.Count, new JsonObject { ["datei"] = teil.Ziel });
                string ziel = teil.Ziel.Replace('/', '\\').Trim('\\');
                string ober = ziel.Contains('\\') ? ziel[..ziel.LastIndexOf('\\')] : "";
                if (teil.Quelle.StartsWith("abbild:"))
                {
                    // Eine Datei aus dem geöffneten Abbild kommt als Strom von dort.
                    var holen = fremd ?? throw new Exception("Das bearbeitete Abbild ist nicht mehr geöffnet.");
                    IStream s = holen(teil.Quelle["abbild:".Length..]);
                    OrdnerAnlegen(ober, ref abbild);
                    dynamic root = abbild.root;
                    try { root.AddFile(ziel, s); }
                    catch (COMException ex) when (ex.HResult == unchecked((int)0xC0AAB112)) { root.RemoveTree(ziel); root.AddFile(ziel, s); }
                }
                else if (teil.Quelle == "")
                    OrdnerAnlegen(ziel, ref abbild);   // ein leerer Ordner
                else if (Directory.Exists(teil.Quelle))
                    OrdnerDazu(teil.Quelle, ziel, ref abbild, abbruch);
                else if (File.Exists(teil.Quelle))
                {
                    OrdnerAnlegen(ober, ref abbild);
                    DateiDazu(abbild.root, ziel, teil.Quelle);
                }
                else
                    throw new Exception("Die Datei gibt es nicht mehr: " + teil.Quelle);
            }
            melden("vorbereiten", teile.Count, teile.Count, null!);

            dynamic ergebnis = bild.CreateResultImage();
            return Schreiben(rekorder, fmt, ergebnis.ImageStream, Convert.ToInt64(ergebnis.TotalBlocks),
                offen, tempo, auswerfen, melden, abbruch);
        }
        catch (COMException e) when (unchecked((uint)e.HResult) == 0xC0AAB120)
        {
            long frei = 0;
            try { frei = Convert.ToInt64(fmt.FreeSectorsOnMedia) * 2048; } catch { }
            throw new Exception($"Die Dateien passen nicht auf die Disc ({Hilfen.Groesse(frei)} frei).");
        }
        catch (COMException e) when (unchecked((uint)e.HResult) is 0xC0AAB133 or 0xC0AAB15C)
        {
            throw new Exception("Die Sitzung, die schon auf der Disc ist, lässt sich nicht übernehmen. "
                + "Bitte eine leere Disc einlegen.");
        }
        catch (COMException e) when (!abbruch.IsCancellationRequested)
        {
            throw new Exception(Text(e));
        }
    }

    /// <summary>Ein Ordner mit allem darin; versteckte Dateien kommen mit, Systemdateien nicht.</summary>
    private static void OrdnerDazu(string quelle, string ziel, ref Abbild abbild, CancellationToken abbruch)
    {
        OrdnerAnlegen(ziel, ref abbild);
        FileSystemInfo[] inhalt;
        try { inhalt = new DirectoryInfo(quelle).GetFileSystemInfos(); }
        catch (UnauthorizedAccessException) { return; }
        foreach (var e in inhalt)
        {
            abbruch.ThrowIfCancellationRequested();
            if ((e.Attributes & FileAttributes.System) != 0)
                continue;
            string z = ziel + "\\" + e.Name;
            if (e is DirectoryInfo)
                OrdnerDazu(e.FullName, z, ref abbild, abbruch);
            else
                DateiDazu(abbild.root, z, e.FullName);
        }
    }

    /// <summary>
    /// Die Dateisysteme zur Art der Disc und die UDF-Fassung (0: wie IMAPI2 sie zum Medium
    /// wählt). Eine Blu-ray (BDMV) braucht UDF 2.50; eine MP3-Disc ISO 9660 und Joliet, die jedes
    /// Autoradio liest; eine Daten-Disc alle drei, UDF auch für Dateien über 4 GB.
    /// </summary>
    internal static (int systeme, int udf) Dateisysteme(string art) => art switch
    {
        "bluray" => (FsUdf, 0x250),
        "mp3" => (FsIso9660 | FsJoliet, 0),
        _ => (FsIso9660 | FsJoliet | FsUdf, 0),
    };

    /// <summary>
    /// Ob die Sitzung auf der Disc übernommen wird: bei einer nicht leeren Disc, die sich nur
    /// anhängen lässt (CD-R, DVD-R, CD-RW …), immer; bei einer überschreibbaren (DVD-RAM, DVD+RW,
    /// DVD+RW DL, BD-RE) nur mit «Anhängen», sonst wird sie neu beschrieben.
    /// </summary>
    internal static bool Uebernehmen(bool leer, int typ, bool anhaengen) =>
        !leer && (anhaengen || typ is not (5 or 7 or 13 or 19));

    /// <summary>
    /// Der Name der Disc, wie IMAPI2 ihn nimmt: höchstens 15 Zeichen aus A–Z, a–z, 0–9, «.» und
    /// «_» (anderes wird «_»), ohne «.iso» am Ende; null, wenn nichts bleibt (IMAPI2 nimmt dann
    /// Datum und Uhrzeit).
    /// </summary>
    internal static string? Bezeichnung(string name)
    {
        string n = name.Trim();
        if (n.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            n = n[..^4];
        n = new string(n.Select(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' ? c : '_').ToArray());
        if (n.Length > 15)
            n = n[..15];
        return n.Trim('_') == "" ? null : n;
    }
}
