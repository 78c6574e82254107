/*
 * Turns requests from the interface into calls on the media, disc, image, burner, disk and archive
 * helpers, and hands each result back as a JsonObject. Long jobs report progress through
 * Fortschritt, which takes a kind, a done value, a total and a detail object. Conversion spreads
 * files over Parallel.For and measures progress in milliseconds of media time. DVD and Blu-ray
 * jobs build in a work folder, then write an image or burn, and delete that folder in finally.
 * Copying and ISO writing both start from the entry list that Eintraege builds from the parts.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>
/// Führt die Aufträge der Oberfläche aus und meldet dabei ihren Fortschritt.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class Dienst
{
    /// <summary>
    /// Gibt die Dateien und Ordner einer Auswahl an, Ordner mit Größe und Anzahl aller Dateien darin, auch in Unterordnern.
    /// </summary>
    public List<JsonObject> Einlesen(string[] l) => l.Select(x =>
    {
        // A folder's size and count are summed over its whole tree. Any other path is treated as a
        // file, even if it does not exist.
        if (Directory.Exists(x))
        {
            long groesse = 0;
            int anzahl = 0;
            try
            {
                // System files are skipped and unreadable entries ignored. If enumeration still
                // throws, the totals gathered so far are kept.
                foreach (FileInfo f in new DirectoryInfo(x).EnumerateFiles("*",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System }))
                {
                    groesse += f.Length;
                    anzahl++;
                }
            }
            catch
            {
                // Was nicht gelesen werden kann, bleibt draußen. Der Ordner selbst bleibt in der Liste.
            }
            // Trailing backslashes are trimmed, so "D:\Musik\" gives "Musik". A drive root such as
            // "D:\" gives an empty name, so the name falls back to its first character, "D".
            return new JsonObject { ["pfad"] = x, ["name"] = Path.GetFileName(x.TrimEnd('\\')) is { Length: > 0 } n ? n : x[..1],
                ["ordner"] = true, ["groesse"] = groesse, ["anzahl"] = anzahl };
        }
        // For a missing file the size is 0, but the count is still 1.
        FileInfo? d = new(x);
        return new JsonObject
        {
            ["pfad"] = x, ["name"] = d.Name, ["ordner"] = false,
            ["groesse"] = d.Exists ? d.Length : 0, ["anzahl"] = 1
        };
    }).ToList();

    /// <summary>
    /// Meldet den Fortschritt einer Umwandlung, bei der die Dateien nacheinander laufen.
    /// </summary>
    Action<double, double> UmwandelnMelder(string datei, double vorher, int nr, double summe, int gesamt) =>
        (s, g) => Fortschritt("umwandeln", (long)((vorher + s) * 1000), (long)(summe * 1000), new JsonObject
        {
            ["datei"] = Path.GetFileName(datei), ["titel"] = nr + 1, ["titelGesamt"] = gesamt
        });

    /// <summary>
    /// Wandelt die Dateien um. Musik läuft mit halb so vielen Strömen wie Kernen, anderes eins nach dem anderen.
    /// </summary>
    public JsonObject? Umwandeln(string[] l, string fmt, bool nurTon, string ordner, string qual, int kbit, CancellationToken t)
    {
        // Each duration is at least one second, and unreadable files count as one second. So the
        // sum is never zero and every file moves the bar. Example: 120 s, 0.4 s and unreadable
        // give 120, 1 and 1, a sum of 122.
        double[] dauer = l.Select(x => { try { return Math.Max(1, Medien.Lesen(x).Sekunden); } catch { return 1d; } }).ToArray();
        double summe = dauer.Sum();
        // Holds the seconds done for each file. A worker writes only its own index, while every
        // progress report sums the whole array.
        double[] erledigt = new double[l.Length];
        var fehlerListe = new JsonArray();
        int fertig = 0;

        bool istMusik = Medien.MusikFormate.Contains(fmt) || nurTon;
        // Music runs in parallel with half the cores, but at least one. For example, 8 cores give
        // 4 streams and 1 core gives 1.
        int zugleich = istMusik ? Math.Max(1, Environment.ProcessorCount / 2) : 1;

        // A cancelled token stops new iterations and makes Parallel.For throw, so cancellation
        // reaches the caller. Other per-file errors are collected instead.
        Parallel.For(0, l.Length, new ParallelOptions { MaxDegreeOfParallelism = zugleich, CancellationToken = t }, k =>
        {
            string q = l[k];

            // An empty target folder means each result is written next to its own source.
            string zielOrdner = ordner != "" ? ordner : Path.GetDirectoryName(q)!;
            Directory.CreateDirectory(zielOrdner);
            // Music formats get their extension from Medien.Endung. Other formats simply use "."
            // plus the format name.
            string endung = istMusik ? Medien.Endung(fmt) : "." + fmt;
            string ziel = Path.Combine(zielOrdner, Path.GetFileNameWithoutExtension(q) + endung);

            // Wäre das Ziel die Quelle selbst, bekommt der Name einen Zusatz.
            if (string.Equals(ziel, q, StringComparison.OrdinalIgnoreCase))
                ziel = Path.Combine(zielOrdner, Path.GetFileNameWithoutExtension(q) + " (LANVEDOR)" + endung);
            try
            {
                Medien.Umwandeln(q, ziel, qual, kbit, nurTon,
                    (s, g) =>
                    {
                        // Clamping stops a report beyond the measured duration from pushing the
                        // total past summe.
                        erledigt[k] = Math.Min(s, dauer[k]);
                        // Progress is in milliseconds. The title number is finished files plus one
                        // rather than k, because files finish in any order.
                        Fortschritt("umwandeln", (long)(erledigt.Sum() * 1000), (long)(summe * 1000), new JsonObject {
                            ["datei"] = Path.GetFileName(q), ["titel"] = Volatile.Read(in fertig) + 1, ["titelGesamt"] = l.Length });
                    }, t);
                // Setting the full duration makes a finished file count completely, even if its
                // last report fell short.
                erledigt[k] = dauer[k];
                // Several workers finish at once, so the counter is incremented atomically.
                Interlocked.Increment(ref fertig);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // JsonArray is not thread-safe, so additions go through a lock.
                lock (fehlerListe) fehlerListe.Add($"{Path.GetFileName(q)}: {e.Message}");
            }
        });

        // "fertig" counts successful files only. Without a target folder, the folder of the first
        // file is reported.
        return new JsonObject { ["fertig"] = fertig, ["fehler"] = fehlerListe,
            ["ordner"] = ordner != "" ? ordner : Path.GetDirectoryName(l[0]) };
    }

    /// <summary>
    /// Erstellt eine DVD als Ordner, als Abbild oder brennt sie gleich.
    /// </summary>
    JsonObject DvdErstellen(string ziel, string pfad, string[] l, bool pal, long platz, string name, int tempo, bool aus,
        DvdAutor.Melder dvdMelder, Iso.Melder isoMelder, Brenner.Melder brennMelder, CancellationToken t)
    {
        // "ordner" authors straight into pfad. Every other target works in a fresh temporary
        // folder.
        string arbeit = ziel == "ordner" ? pfad : Hilfen.NeuerArbeitsordner("dvdfertig");
        try
        {
            // The menu language follows En.
            JsonObject ergebnis = DvdAutor.Erstellen(l, arbeit, pal, platz, En ? "en" : "de", dvdMelder, t);
            if (ziel == "ordner")
                return ergebnis;

            // For "iso", pfad is the image file itself. When burning, the image lives inside the
            // work folder.
            string abbild = ziel == "iso" ? pfad : Path.Combine(arbeit, "dvd.iso");
            // Null boot files mean the image is written without boot support.
            Iso.Schreiben(abbild, name, DvdAutor.Eintraege(arbeit), null, null, isoMelder, t);
            if (ziel == "iso")
            {
                ergebnis["datei"] = abbild;
                return ergebnis;
            }

            // The authored folders are deleted once the image exists. The image stays until
            // finally removes the work folder.
            foreach (string unter in new[] { "VIDEO_TS", "AUDIO_TS" })
                Hilfen.Weg(Path.Combine(arbeit, unter));
            JsonObject gebrannt = Brenner.Iso(ziel, abbild, false, tempo, aus, brennMelder, t);
            // Authoring results are merged into the burn result. They are deep-cloned because a
            // JsonNode can belong to only one parent.
            foreach (var (n, o) in ergebnis)
                gebrannt[n] = o?.DeepClone();
            return gebrannt;
        }
        finally
        {
            // Runs on success, error and cancellation alike. For "ordner" the result in pfad is
            // kept.
            if (ziel != "ordner")
                Hilfen.Weg(arbeit);
        }
    }

    /// <summary>
    /// Erstellt eine Blu-ray als Ordner oder brennt sie gleich.
    /// </summary>
    JsonObject BdErstellen(string ziel, string pfad, string[] l, long platz, string name, int tempo, bool aus,
        BdAutor.Melder bdMelder, Brenner.Melder brennMelder, CancellationToken t)
    {
        // Same pattern as the DVD job, but any target other than "ordner" goes straight to
        // burning, with no image step.
        string arbeit = ziel == "ordner" ? pfad : Hilfen.NeuerArbeitsordner("bdfertig");
        try
        {
            JsonObject ergebnis = BdAutor.Erstellen(l, arbeit, platz, En ? "en" : "de", bdMelder, t);
            if (ziel == "ordner")
                return ergebnis;

            // The BDMV and CERTIFICATE folders are burned as separate top-level parts.
            List<Brenner.Teil> teile = new()
            {
                new Brenner.Teil("BDMV", Path.Combine(arbeit, "BDMV")),
                new Brenner.Teil("CERTIFICATE", Path.Combine(arbeit, "CERTIFICATE"))
            };
            JsonObject gebrannt = Brenner.Daten(ziel, name, teile, "bluray", false, false, tempo, aus, brennMelder, t, null);
            foreach (var (n, o) in ergebnis)
                gebrannt[n] = o?.DeepClone();
            return gebrannt;
        }
        finally
        {
            if (ziel != "ordner")
                Hilfen.Weg(arbeit);
        }
    }

    /// <summary>
    /// These three members forward unchanged to Platten.
    /// </summary>
    static JsonArray Datentraeger(bool intern) => Platten.AlsJson(intern);

    static JsonObject PlatteRoh(uint nr, string q, bool intern, bool pruefen, Platten.Melder melder, CancellationToken t) =>
        Platten.Roh(nr, q, intern, pruefen, melder, t);

    static JsonObject PlatteSetup(uint nr, string q, string name, bool intern, Platten.Melder melder, CancellationToken t) =>
        Platten.Setup(nr, q, name, intern, melder, t);

    /// <summary>
    /// Sagt, ob zwei Pfade auf dieselbe Stelle zeigen.
    /// </summary>
    static bool GleicherPfad(string x, string y) =>
        string.Equals(Path.GetFullPath(x), Path.GetFullPath(y), StringComparison.OrdinalIgnoreCase);

    static JsonObject Packen(string ziel, string fmt, int stufe, string[] l, Action<long, long> melder, CancellationToken t)
    {
        // Times the whole pack job. The duration is rounded to one decimal, so 12.345 s becomes
        // 12.3.
        Stopwatch uhr = Stopwatch.StartNew();
        var (roh, gepackt, fehler) = Packer.Packen(ziel, fmt, stufe, l, melder, t);
        return new JsonObject
        {
            ["datei"] = ziel, ["roh"] = roh, ["gepackt"] = gepackt,
            ["sekunden"] = Math.Round(uhr.Elapsed.TotalSeconds, 1),
            ["fehler"] = new JsonArray(fehler.Select(x => (JsonNode?)x).ToArray())
        };
    }

    /// <summary>
    /// Listet einen Ordner auf. Mit Endungen nur passende Dateien und gefundene Discs, ohne Endungen auch die Ordner.
    /// </summary>
    static List<JsonObject> Auflisten(string pf, HashSet<string>? endungen, bool tief)
    {
        // Hidden and system entries are skipped, and tief makes every enumeration below recursive.
        EnumerationOptions opt = new() { RecurseSubdirectories = tief, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        List<JsonObject> liste = new();
        List<string> discs = new();
        // Asking for ".vob" switches on the search for disc folders.
        if (endungen != null && endungen.Contains(".vob"))
        {
            if (Disc.Ist(pf))
                discs.Add(OhneEnde(pf));
            else if (tief)
            {
                // In deep mode, the parent of each VIDEO_TS or BDMV folder is tested as a disc.
                // The case-insensitive check keeps a parent from being added twice.
                foreach (string o in Directory.EnumerateDirectories(pf, "*", opt))
                {
                    string n = Path.GetFileName(o);
                    if (n.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase) || n.Equals("BDMV", StringComparison.OrdinalIgnoreCase))
                    {
                        string d = Path.GetDirectoryName(o)!;
                        if (!discs.Contains(d, StringComparer.OrdinalIgnoreCase) && Disc.Ist(d))
                            discs.Add(d);
                    }
                }
            }
            foreach (string d in discs)
                liste.Add(new JsonObject { ["pfad"] = d, ["ordner"] = false, ["disc"] = true });
        }
        // Plain folders are listed only when there is no extension filter.
        if (endungen == null)
        {
            foreach (string o in Directory.EnumerateDirectories(pf, "*", opt))
                liste.Add(new JsonObject { ["pfad"] = o, ["ordner"] = true });
        }
        // If the only disc found is pf itself, its files belong to that disc and are not listed
        // one by one.
        if (discs.Count != 1 || !discs[0].Equals(OhneEnde(pf), StringComparison.OrdinalIgnoreCase))
        {
            foreach (string f in Directory.EnumerateFiles(pf, "*", opt))
            {
                // && binds tighter than ||. So a file passes if there is no filter, if its
                // extension matches, or if ".mpg" is wanted and Disc.VcdTeil accepts it.
                if (endungen == null || endungen.Contains(Path.GetExtension(f).ToLowerInvariant()) || endungen.Contains(".mpg") && Disc.VcdTeil(f))
                {
                    // Files inside a found disc and VCD menu files are left out.
                    if (!InDisc(f, discs) && !VcdMenue(f))
                        liste.Add(new JsonObject { ["pfad"] = f, ["ordner"] = false });
                }
            }
        }
        // The list is sorted by path, ignoring case, under the current culture.
        return liste.OrderBy(x => (string)x["pfad"]!, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    static JsonObject Entpacken(string pf, string ziel, string[] auswahl, string basis, Action<long, long> melder, CancellationToken t)
    {
        // Returns the target folder together with the names Packer.Entpacken returns.
        List<string> oben = Packer.Entpacken(pf, ziel, auswahl, basis, melder, t);
        return new JsonObject { ["ziel"] = ziel, ["oben"] = new JsonArray(oben.Select(x => (JsonNode?)x).ToArray()) };
    }

    static JsonObject Hinzufuegen(string pf, string[] l, string ordner, int stufe, Action<long, long> melder, CancellationToken t)
    {
        // Only the error list from Packer.Hinzu is passed on.
        List<string> fehler = Packer.Hinzu(pf, l, ordner, stufe, melder, t);
        return new JsonObject { ["fehler"] = new JsonArray(fehler.Select(x => (JsonNode?)x).ToArray()) };
    }

    static JsonObject Entfernen(string pf, string[] auswahl, CancellationToken t)
    {
        Packer.Entfernen(pf, auswahl, t);
        return new JsonObject();
    }

    /// <summary>
    /// Runs without progress reports and cannot be cancelled.
    /// </summary>
    static List<string> EntpackenStill(string pf, string ziel, string[] auswahl, string basis) =>
        Packer.Entpacken(pf, ziel, auswahl, basis, null, CancellationToken.None);

    /// <summary>
    /// Extracts a single entry, also without progress or cancellation.
    /// </summary>
    static List<string> EintragEntpacken(string pf, string ziel, string eintrag, string basis) =>
        Packer.Entpacken(pf, ziel, new[] { eintrag }, basis, null, CancellationToken.None);

    /// <summary>
    /// Kopiert die Einträge der Teile in einen Ordner.
    /// </summary>
    JsonObject Kopieren(List<Brenner.Teil> teile, string z, CancellationToken t)
    {
        // The entries are collected once, so their lengths can be summed before copying begins.
        List<Iso.Eintrag> eintraege = Eintraege(teile, t).ToList();
        long gesamt = eintraege.Sum(x => x.Laenge);
        long kopiert = 0;
        // One 4 MiB buffer is reused for every file.
        byte[] puffer = new byte[4 * 1024 * 1024];
        foreach (Iso.Eintrag e in eintraege)
        {
            // Entry paths use '/', which is turned into the Windows separator.
            string ziel = Path.Combine(z, e.Pfad.Replace('/', '\\'));
            // An entry with no Oeffnen is a folder and is only created.
            if (e.Oeffnen == null)
            {
                Directory.CreateDirectory(ziel);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            using Stream quelle = e.Oeffnen();
            using FileStream datei = File.Create(ziel);
            int n;
            while ((n = quelle.Read(puffer, 0, puffer.Length)) > 0)
            {
                // Cancellation is checked once per chunk.
                t.ThrowIfCancellationRequested();
                datei.Write(puffer, 0, n);
                kopiert += n;
                // Progress is reported in bytes after every chunk, against the total of all
                // entries.
                Fortschritt("kopieren", kopiert, gesamt, new JsonObject { ["datei"] = e.Pfad });
            }
        }
        // Only file entries are counted. "bytes" is the summed entry length.
        return new JsonObject { ["dateien"] = eintraege.Count(x => x.Oeffnen != null), ["bytes"] = gesamt };
    }

    /// <summary>
    /// Macht aus einem Abbild oder Archiv ein ISO. Reine Datenabbilder werden nur kopiert.
    /// </summary>
    JsonObject AbbildZuIso(string q, string z, Abbild.Melder archivMelder, Abbild.Melder abbildMelder, CancellationToken t)
    {
        // An archive, a data image that can be read directly, and any other image each take their
        // own path.
        Abbild.Info info = Abbild.Erkennen(q);
        if (info.Art == "archiv")
            Abbild.ArchivZuIso(q, z, archivMelder, t);
        else if (info.Art == "daten" && info.Direkt)
        {
            using FileStream quelle = File.OpenRead(q);
            using FileStream ziel = File.Create(z);
            byte[] puffer = new byte[4 * 1024 * 1024];
            int n;
            long geschrieben = 0;
            // A direct data image is copied byte for byte, with progress measured against the
            // source length.
            while ((n = quelle.Read(puffer)) > 0)
            {
                t.ThrowIfCancellationRequested();
                ziel.Write(puffer, 0, n);
                geschrieben += n;
                Fortschritt("umwandeln", geschrieben, quelle.Length, null);
            }
        }
        else
            Abbild.ZuIso(info, z, abbildMelder, t);
        // The size is read back from the written file.
        return new JsonObject { ["datei"] = z, ["bytes"] = new FileInfo(z).Length };
    }

    /// <summary>
    /// Schreibt die Teile als ISO, auf Wunsch startfähig.
    /// </summary>
    JsonObject IsoSchreiben(List<Brenner.Teil> teile, bool start, string z, string name, Iso.Melder melder, CancellationToken t)
    {
        List<Iso.Eintrag> eintraege = Eintraege(teile, t).ToList();
        string? bios = null, efi = null;
        // Boot files are looked for only when requested, and only among file entries.
        if (start)
            (bios, efi) = Abbild.StartDateien(eintraege.Where(e => e.Oeffnen != null).Select(e => e.Pfad));
        Iso.Schreiben(z, name, eintraege, bios, efi, melder, t);
        // The image is reported as bootable if either a BIOS or an EFI file was found.
        return new JsonObject
        {
            ["datei"] = z, ["bytes"] = new FileInfo(z).Length, ["startfaehig"] = bios != null || efi != null
        };
    }
}
