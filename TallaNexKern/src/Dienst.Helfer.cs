using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Dynamic;
using System.Net.Sockets;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DiscUtils;
using DiscUtils.Iso9660;
using DiscUtils.Udf;

namespace TallaNex.Kern;

public sealed partial class Dienst
{
    // Eine Datei in eine CD-PCM-Datei machen — egal ob wav, flac, ogg, opus oder aac.
    // Sonst greift der bisherige Decoder
    static long ZuPcm(string datei, string ziel, Action<long, long> melden, CancellationToken t)
        => Medien.Da ? Medien.ZuCdPcm(datei, ziel, melden, t) : Audio.ZuCdPcm(datei, ziel, melden, t);

    // ---------- kleine Helfer ----------
    static string Sicher(string s)
    {
        // kein Dateiname darf Zeichen enthalten, die das Dateisystem nicht verträgt
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Trailing dots are removed after trimming, because Windows drops them from file names.
        return s.Trim().TrimEnd('.');
    }

    // Die Mediatheks-Liste als M3U
    static void M3u(string ziel, JsonArray? eintraege)
    {
        var m = new StringBuilder("#EXTM3U\r\n");
        foreach (var e in eintraege?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            // Entries without a path are skipped, as an M3U line without a file is useless.
            string pf = (string?)e["pfad"] ?? ""; if (pf == "") continue;
            double sek = (double?)e["sekunden"] ?? -1;
            string titel = (string?)e["titel"] ?? Path.GetFileNameWithoutExtension(pf);
            string kue = (string?)e["kuenstler"] ?? "";
            // A duration of zero or below, or a missing one, is written as -1; otherwise it is
            // truncated to whole seconds, so 215.9 becomes 215.
            m.Append("#EXTINF:").Append(sek > 0 ? ((long)sek).ToString() : "-1").Append(',')
             .Append(kue != "" ? kue + " - " + titel : titel).Append("\r\n")
             .Append(pf).Append("\r\n");
        }
        File.WriteAllText(ziel, m.ToString(), new UTF8Encoding(false));
    }

    // Was steht in einer Playlist? M3U und PLS; relative Wege gelten ab dem Ordner der Playlist
    static List<string> M3uLesen(string pf)
    {
        if (!File.Exists(pf)) throw new Exception("Die Playlist gibt es nicht: " + pf);
        string ordner = Path.GetDirectoryName(pf)!;
        var r = new List<string>();
        bool pls = pf.EndsWith(".pls", StringComparison.OrdinalIgnoreCase);
        string txt = pf.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase)
            ? File.ReadAllText(pf, Encoding.Latin1) : File.ReadAllText(pf);
        // M3U8 und PLS (und jede M3U, die als UTF-8 ohne Ersatzzeichen lesbar ist) werden als UTF-8 gelesen
        if ((!File.ReadAllText(pf).Contains('�') || pf.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)) || pls)
            txt = File.ReadAllText(pf);
        foreach (var zeile in txt.Split('\n'))
        {
            string z = zeile.Trim();
            if (pls)
            {
                // In PLS only FileN= lines carry paths; every other line, including Title and
                // Length, is dropped here.
                var m = Regex.Match(z, @"^File\d+=(.+)$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                z = m.Groups[1].Value.Trim();
            }
            if (z == "" || z.StartsWith('#')) continue;
            if (z.StartsWith("file:///"))
            {
                // Die file-URI entschlüsseln, sonst bleiben %-Folgen im Dateinamen
                z = Uri.UnescapeDataString(z[8..]).Replace('/', '\\');
            }
            string voll = Path.IsPathFullyQualified(z) ? z : Path.GetFullPath(Path.Combine(ordner, z));
            // Entries whose file does not exist are dropped silently, so the result can be empty.
            if (File.Exists(voll)) r.Add(voll);
        }
        return r;
    }

    // Eine Berechnung im Hintergrund
    static Task<T> ImHintergrund<T>(Func<T> f) => Task.Run(f);

    // Aus den Brennteilen werden die Einträge des Abbilds: Ordner ohne, Dateien mit Öffner
    IEnumerable<Iso.Eintrag> Eintraege(List<Brenner.Teil> teile, CancellationToken t)
    {
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System };  // alles Versteckte wird drauf HINEINGELEGT, nur Systemdateien nicht
        foreach (var x in teile)
        {
            t.ThrowIfCancellationRequested();
            string ziel = x.Ziel.Replace('\\', '/').Trim('/');
            if (x.Quelle.StartsWith("abbild:"))
            {
                string innen = x.Quelle["abbild:".Length..].Replace('/', '\\');
                // The open file system is captured when the entry is made, so the opener keeps
                // using it; if the image is closed before the data is read, the open fails.
                var fs = aFs ?? throw new Exception("Das bearbeitete Abbild ist nicht mehr geöffnet.");
                yield return new Iso.Eintrag(ziel, fs.GetFileLength(innen), () => fs.OpenFile(innen, FileMode.Open, FileAccess.Read));
            }
            else if (x.Quelle == "") yield return new Iso.Eintrag(ziel, 0, null);   // ein LEERORDNER
            else if (Directory.Exists(x.Quelle))
            {
                // The folder itself is yielded first, then all subfolders, so empty folders also
                // appear in the image.
                yield return new Iso.Eintrag(ziel, 0, null);
                foreach (var d in Directory.EnumerateDirectories(x.Quelle, "*", opt))
                    yield return new Iso.Eintrag(ziel + "/" + Path.GetRelativePath(x.Quelle, d).Replace('\\', '/'), 0, null);
                foreach (var f in new DirectoryInfo(x.Quelle).EnumerateFiles("*", opt))
                {
                    string fp = f.FullName;
                    yield return new Iso.Eintrag(ziel + "/" + Path.GetRelativePath(x.Quelle, fp).Replace('\\', '/'),
                        f.Length, () => new FileStream(fp, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20));
                }
            }
            else
            {
                // Checked when the entry is produced, so a file removed while the list is being
                // consumed stops the enumeration with this message.
                if (!File.Exists(x.Quelle)) throw new Exception("Die Datei gibt es nicht mehr: " + x.Quelle);
                string q = x.Quelle;
                yield return new Iso.Eintrag(ziel, new FileInfo(q).Length, () => new FileStream(q, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20));
            }
        }
    }

    // Eine Datei aus dem offenen Abbild als COM-Strom, damit ein anderes Programm sie bekommt
    IStream Fremd(string innen)
    {
        var fs = aFs ?? throw new Exception("Das bearbeitete Abbild ist nicht mehr geöffnet.");
        string pf = innen.Replace('/', '\\');
        return new StromHuelle(() => fs.OpenFile(pf, FileMode.Open, FileAccess.Read),
            fs.GetFileLength(pf), Path.GetFileName(pf));
    }

    // Die Audiospuren eines Abbilds als PCM herausschreiben und als Audio-CD brennen
    JsonObject AudioAusAbbild(string id, Abbild.Info i, bool aus, CancellationToken t)
    {
        string temp = Hilfen.NeuerArbeitsordner("audio");
        try
        {
            var stuecke = new List<string>(); int n = 0;
            foreach (var spur in i.Spuren.Where(x => x.Art == "audio"))
            {
                // Numbered titel01, titel02 and so on in track order, so the burn keeps the order
                // of the audio tracks; data tracks are skipped and do not use up a number.
                string ziel = Path.Combine(temp, $"titel{++n:00}.pcm");
                using (var q = new FileStream(spur.Datei, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (var z = File.Create(ziel))
                {
                    // The read starts at sector Start times the raw sector size of the image, so
                    // Start counts sectors of the image file, not CD frames of 2352 bytes.
                    q.Position = spur.Start * spur.Sektor;
                    var puffer = new byte[spur.Sektor * 64]; long rest = spur.Laenge;
                    while (rest > 0)
                    {
                        t.ThrowIfCancellationRequested();
                        // At most 64 sectors per pass to fit the buffer; the last pass takes
                        // whatever is left, so Laenge need not be a multiple of 64.
                        int k = (int)Math.Min(64, rest);
                        q.ReadExactly(puffer, 0, k * spur.Sektor);
                        // auf 2352 Byte je Sektor stutzen
                        for (int a = 0; a < k; a++) z.Write(puffer, a * spur.Sektor, 2352);
                        rest -= k;
                    }
                }
                stuecke.Add(ziel);
            }
            return Brenner.Audio(id, stuecke, aus, (ph, a, g, x) => Fortschritt(ph, a, g, x), t);
        }
        finally { Hilfen.Weg(temp); }
    }

    void AbbildSchliessen()
    {
        try { aFs?.Dispose(); } catch { }
        try { aStrom?.Dispose(); } catch { }
        aFs = null; aStrom = null;
        // den entpackten Cache mit aufräumen
        if (aCache && aIso != "") Hilfen.Weg(Path.GetDirectoryName(aIso)!);
        aIso = ""; aPfad = ""; aCache = false;
    }

    // Der Temp-Ordner des Archiv-Browsers liegt unter Hilfen.Lokal.
    // Ordner je LEBENSDAUER: je Prozess.
    static string ArchivTempWurzel => Path.Combine(Hilfen.Lokal, "archiv-temp");
    /// <summary>
    /// The process id in the path keeps several running instances from sharing or deleting each
    /// other's files.
    /// </summary>
    string ArchivTempOrdner => Path.Combine(ArchivTempWurzel, Environment.ProcessId.ToString());

    // Den eigenen Temp-Ordner weg — vom Programm selbst (Aufräumen) und bevor ein NEUES
    // Archiv geöffnet wird (sonst sammelt er den ALTEN Temp bis zum Programmende)
    public void ArchivTempWeg()
    {
        try { if (Directory.Exists(ArchivTempOrdner)) Directory.Delete(ArchivTempOrdner, true); } catch { }
    }

    // Beim Start: verwaiste Temp-Ordner LEBLOSER Prozesse weg — der Pid ist wiederverwendbar,
    // darum muss der Prozessname (TallaNex*) stimmen, und der eigene bleibt ohnehin
    static void ArchivTempAlt()
    {
        try
        {
            if (!Directory.Exists(ArchivTempWurzel)) return;
            foreach (var d in Directory.GetDirectories(ArchivTempWurzel))
            {
                // A folder counts as alive only if its name is a process id other than our own and
                // a process with that id and a name starting with TallaNex runs; folders with
                // non-numeric names are deleted too.
                bool lebt = int.TryParse(Path.GetFileName(d), out int pid) && pid != Environment.ProcessId
                    && Process.GetProcesses().Any(x => x.Id == pid
                        && x.ProcessName.StartsWith("TallaNex", StringComparison.OrdinalIgnoreCase));
                // The own folder is kept even though lebt is false for it.
                if (!lebt && pid != Environment.ProcessId) try { Directory.Delete(d, true); } catch { }
            }
        }
        catch { }
    }

    // Die Oberfläche bekommt ALLE Einstellungen auf einmal. Im Archiv-Browser gelten
    // Design und Sprache aus der gemeinsamen Einstellungsdatei
    JsonObject StartEinst()
    {
        var r = Einstellungen.Alle();
        if (NurArchiv)
            try
            {
                // A failure reading the shared file leaves the program's own design and language
                // values in place.
                var gemeinsam = new Einstellungen(datenOrdner, "einstellungen.json");
                r["design"] = gemeinsam.Text("design", "lanvedor");
                r["sprache"] = gemeinsam.Text("sprache", "de");
            }
            catch { }
        return r;
    }

    public void Aufraeumen()
    {
        // Running work is cancelled before the image is closed, so it does not go on reading from
        // a disposed file system.
        vAbbruch?.Cancel();
        AbbildSchliessen();
        server?.Dispose();
    }

    // Aufträge, die die Oberfläche im Hintergrund gibt (einlegen, entladen);
    // zurückgeliefert wird ein Hinweistext
    public async Task<string?> Hintergrund(string aktion, string datei, int nr)
    {
        try
        {
            switch (aktion)
            {
                case "einlegen":
                {
                    var laufwerk = await Lauf("einlegen", t => Laufwerke.Einlegen(nr, datei,
                        (ph, a, g) => Fortschritt(ph, a, g, null), t));
                    return (En ? "Inserted into LANVEDOR drive " : "Eingelegt in LANVEDOR-Laufwerk ") + laufwerk["nr"] + " (" + laufwerk["buchstabe"] + ":)";
                }
                case "entladen":
                    // When unloading fails, the message tells an empty LANVEDOR drive apart from a
                    // letter that is not a LANVEDOR drive.
                    return await Task.Run(() => Laufwerke.EntladenBuchstabe(datei))
                        ? (En ? "LANVEDOR drive unloaded." : "LANVEDOR-Laufwerk entladen.")
                        : (Laufwerke.NrVonBuchstabe(datei) > 0
                            ? (En ? "LANVEDOR drive " + datei.Trim().Trim('"').TrimEnd('\\', ':', '"').ToUpperInvariant() + ": is already empty."
                               : "LANVEDOR-Laufwerk " + datei.Trim().Trim('"').TrimEnd('\\', ':', '"').ToUpperInvariant() + ": ist schon leer.")
                            : (En ? "This is not a LANVEDOR drive." : "Das ist kein LANVEDOR-Laufwerk."));
                default:
                    // Unknown actions give no message.
                    return null;
            }
        }
        catch (Exception e) { return e.Message; }
    }
}
