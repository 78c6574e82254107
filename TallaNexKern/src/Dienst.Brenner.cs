/*
 * Turns request objects from the interface into calls on the burner, image, ripping and media
 * helpers. Parameters come out of a JsonObject, and a missing required one throws an Exception
 * whose text is shown to the user. Long operations take a CancellationToken and pass progress to
 * Fortschritt through the melder delegate each helper expects. Opening an image stores shared
 * state in aFs, aStrom, aPfad, aIso and aCache, so AbbildEntpacken works only after AbbildOeffnen
 * has succeeded. Archives and images that cannot be read directly are first turned into an iso in
 * a new work folder, and burning, audio and ripping delete their work folders in finally blocks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace TallaNex.Kern;

/// <summary>
/// Die Funktionen, die die Oberfläche den Brenner tun lässt: Abbilder
/// öffnen und entpacken, brennen, löschen, Titel lesen und rippen.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class Dienst
{
    /// <summary>Eine gewählte Disc als Abbild speichern.</summary>
    public JsonObject Laden(JsonObject p, CancellationToken t)
    {
        // Both "disc" and "iso" are required, and the progress delegate passes all four values,
        // including the extra object, to Fortschritt unchanged.
        var b = (string?)p["disc"]
            ?? throw new Exception("Es wurde nichts gewählt.");
        var z = (string?)p["iso"]
            ?? throw new Exception("Es wurde kein Ziel genannt.");
        return Rippen.ZuIso(b, z, new Rippen.Melder(
            (ph, a, g, x) => Fortschritt(ph, a, g, x)), t);
    }

    /// <summary>abbildOeffnen {pfad} – öffnet ein Abbild und liefert seinen
    /// Inhalt: erst die Ordner, dann die Dateien mit Pfad und Größe. Ein
    /// Archiv oder ein nicht direkt lesbares Abbild wird vorher zu einem
    /// eigenen iso umgesetzt.</summary>
    public JsonObject AbbildOeffnen(JsonObject p, CancellationToken t)
    {
        var q = (string?)p["pfad"]
            ?? throw new Exception("Es wurde nichts gewählt.");
        // Any image that is already open is closed first, so only one image is held at a time and
        // a failure below leaves no stream from the previous one behind.
        AbbildSchliessen();

        // The detected Art picks the path: "archiv" is converted, "daten" that is not Direkt is
        // reassembled, directly readable "daten" is opened in place, and anything else is
        // rejected.
        var erkannt = Abbild.Erkennen(q);
        var iso = q;
        var cache = false;
        if (erkannt.Art == "archiv")
        {
            iso = Path.Combine(Hilfen.NeuerArbeitsordner("bearbeiten"), "abbild.iso");
            // Gleich vermerkt, so räumt AbbildSchliessen den Ordner auch nach Fehler oder Abbruch weg.
            aIso = iso; aCache = cache = true;
            Abbild.ArchivZuIso(q, iso, new Abbild.Melder(
                (ph, a, g) => Fortschritt(ph, a, g, null)), t);
        }
        else if (erkannt.Art == "daten" && !erkannt.Direkt)
        {
            // Ein Abbild, das sich nicht direkt lesen lässt, wird erst zu
            // einem eigenen iso zusammengesetzt.
            iso = Path.Combine(Hilfen.NeuerArbeitsordner("bearbeiten"), "abbild.iso");
            aIso = iso; aCache = cache = true;
            Abbild.ZuIso(erkannt, iso, new Abbild.Melder(
                (ph, a, g) => Fortschritt(ph, a, g, null)), t);
        }
        else if (erkannt.Art != "daten")
        {
            // If Hinweis is empty, a fixed message is used instead, so the caller always gets some
            // text.
            throw new Exception(erkannt.Hinweis != ""
                ? erkannt.Hinweis : "Das ist kein Abbild einer Daten-Disc.");
        }

        // The stream has a 1 MiB buffer, and FileShare.Read lets other readers open the same file
        // while it stays open here.
        var strom = new FileStream(iso, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1 << 20);
        // The stream is stored before the file system is read, so the AbbildSchliessen call in the
        // catch below can close it.
        aStrom = strom;
        DiscUtils.DiscFileSystem fs;
        // Lässt sich das Dateisystem nicht lesen, gehen Strom und umgesetztes iso gleich wieder weg.
        try { fs = Platten.Lesen(strom); } catch { AbbildSchliessen(); throw; }
        // The remaining fields are set after the conversion and opening have succeeded. A failure
        // before this point leaves no image open.
        aFs = fs; aPfad = q; aIso = iso; aCache = cache;

        // Folder paths are listed from the root "" with forward slashes and ordner set to true;
        // the Concat below puts them all before the files in eintraege.
        var ordner = Platten.Ordner(fs, "").Select(o => (JsonNode)new JsonObject
        {
            ["pfad"] = o.Replace('\\', '/'), ["ordner"] = true,
        }).ToList();
        var dateien = Platten.Alle(fs, "").Select(d => (JsonNode)new JsonObject
        {
            ["pfad"] = d.pfad.Replace('\\', '/'), ["groesse"] = d.bytes,
        }).ToList();

        // Name, format and file system come from detecting the original path q, not from any
        // converted iso.
        return new JsonObject
        {
            ["name"] = erkannt.Bezeichnung,
            ["format"] = erkannt.Format,
            ["dateisystem"] = erkannt.Dateisystem,
            ["eintraege"] = new JsonArray(ordner.Concat(dateien).ToArray()),
        };
    }

    /// <summary>abbildEntpacken {nur?, ziel} – die Dateien des geöffneten
    /// Abbilds mit ihrem Pfad nach <c>ziel</c> auspacken. Ohne <c>nur</c>
    /// alle, sonst nur die gewählten Dateien und Ordner (mit allem darunter).</summary>
    public JsonObject AbbildEntpacken(JsonObject p, CancellationToken t)
    {
        // Both the file system and the stream must come from a successful AbbildOeffnen.
        if (aFs == null || aStrom == null)
            throw new Exception("Es ist kein Abbild geöffnet.");
        var z = (string?)p["ziel"]
            ?? throw new Exception("Es wurde kein Ziel genannt.");
        // When "nur" is missing, the array is empty and every file is taken. Otherwise entries are
        // matched case-insensitively after their slashes are trimmed. For example, "Video/"
        // matches "VIDEO\a.vob" by the prefix "Video/", but it does not match "Videos/x".
        var nur = p["nur"]?.AsArray().Select(x => (string)x!).ToArray() ?? [];

        // Was mitkommt: alles, was auf der Platte liegt, oder bloß die
        // gewählten Einträge (Ordner → alles unter ihm, Datei → sie selbst).
        var dateien = Platten.Alle(aFs, "").Where(d =>
            nur.Length == 0 ||
            nur.Any(x => d.pfad.Replace('\\', '/').Equals(x.Trim('/'), StringComparison.OrdinalIgnoreCase) ||
                         d.pfad.Replace('\\', '/').StartsWith(x.Trim('/') + "/", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // The total counts only the selected files, so progress runs from zero to the size of the
        // chosen selection.
        long gesamt = dateien.Sum(d => d.bytes);
        long geleistet = 0;
        // One 4 MiB buffer is reused for every file.
        var puffer = new byte[4 << 20];
        foreach (var d in dateien)
        {
            // ZielPfad throws for an entry that would leave the target, and files copied earlier
            // in the list stay on disk.
            var zielDatei = ZielPfad(z, d.pfad);
            Directory.CreateDirectory(Path.GetDirectoryName(zielDatei)!);
            using var von = aFs.OpenFile(d.pfad, FileMode.Open, FileAccess.Read);
            // File.Create overwrites a file that already exists at the target.
            using var nach = File.Create(zielDatei);
            int n;
            while ((n = von.Read(puffer, 0, puffer.Length)) > 0)
            {
                // Cancellation is checked once per chunk, so a cancel leaves the current target
                // file partly written.
                t.ThrowIfCancellationRequested();
                nach.Write(puffer, 0, n);
                geleistet += n;
                // Progress counts bytes over all files. With files of 3 MB and 5 MB, it stands at
                // 3 MB of 8 MB after the first one. Empty files send no progress report.
                Fortschritt("entpacken", geleistet, gesamt, new JsonObject { ["datei"] = d.pfad });
            }
        }
        return new JsonObject
        {
            ["dateien"] = dateien.Count,
            ["bytes"] = gesamt,
            ["ziel"] = z,
        };
    }

    /// <summary>Der volle Pfad eines Eintrags unter <c>basis</c>; ein
    /// Eintrag, der aus dem Ordner hinausführt, wird abgelehnt.</summary>
    private static string ZielPfad(string basis, string rel)
    {
        // An empty basis means the current directory.
        var b = Path.GetFullPath(basis == "" ? "." : basis);
        // Leading separators are trimmed so that Path.Combine does not treat rel as rooted and
        // drop b. GetFullPath then resolves any ".." parts.
        var v = Path.GetFullPath(Path.Combine(b, rel.TrimStart('\\', '/')));
        // The trailing separator stops a sibling such as C:\ziel2 from passing as inside C:\ziel.
        // For example, basis C:\ziel with rel "..\x" resolves to C:\x, which does not start with
        // C:\ziel\, so it throws.
        var bt = Path.EndsInDirectorySeparator(b) ? b : b + Path.DirectorySeparatorChar;
        if (!v.StartsWith(bt, StringComparison.OrdinalIgnoreCase))
            throw new Exception($"Der Eintrag „{rel}\" liegt außerhalb des Ziels.");
        return v;
    }

    /// <summary>
    /// The eject runs through Warten under the name "auswerfen"; the action returns true and the
    /// second delegate does nothing.
    /// </summary>
    public Dictionary<string, object?> Auswerfen(JsonObject p)
    {
        var id = (string?)p["id"]
            ?? throw new Exception("Es wurde nichts gewählt.");
        return Warten("auswerfen", () => { Brenner.Auswerfen(id); return true; }, _ => { });
    }

    /// <summary>
    /// This works like Auswerfen, but runs Brenner.Schliessen under the name "schliessen".
    /// </summary>
    public Dictionary<string, object?> Schliessen(JsonObject p)
    {
        var id = (string?)p["id"]
            ?? throw new Exception("Es wurde nichts gewählt.");
        return Warten("schliessen", () => { Brenner.Schliessen(id); return true; }, _ => { });
    }

    public JsonObject Einlegen(JsonObject p, CancellationToken t)
    {
        // A missing drive number becomes -1 and is rejected, while a missing "datei" is passed on
        // as an empty string.
        int nr = (int?)p["laufwerk"] ?? -1;
        if (nr < 0)
            throw new Exception("Es wurde kein Laufwerk gewählt.");
        string pf = (string?)p["datei"] ?? "";
        return Laufwerke.Einlegen(nr, pf,
            new Abbild.Melder((ph, a, g) => Fortschritt(ph, a, g, null)), t);
    }

    public JsonObject Enthalten(JsonObject p, CancellationToken t)
    {
        string id = (string?)p["id"]
            ?? throw new Exception("Es wurde nichts gewählt.");
        string name = (string?)p["name"] ?? "disc.iso";
        var teile = Teile(p);
        string art = (string?)p["art"] ?? "daten";
        // These flags are true only when the JSON value is literally true, so a missing or null
        // value gives false. A missing tempo gives 0.
        bool offen = p["offen"]?.GetValue<bool?>() == true;
        bool anhaengen = p["anhaengen"]?.GetValue<bool?>() == true;
        int tempo = (int?)p["tempo"] ?? 0;
        bool aus = p["auswerfen"]?.GetValue<bool?>() == true;

        // Teile builds the parts from the request, and Fremd is passed on to Brenner.Daten
        // unchanged.
        return Brenner.Daten(id, name, teile, art, offen, anhaengen, tempo, aus,
            new Brenner.Melder((ph, a, g, x) => Fortschritt(ph, a, g, x)), t, Fremd);
    }

    public JsonObject Einbrennen(JsonObject p, CancellationToken t)
    {
        var q = (string?)p["iso"] ?? throw new Exception("Es wurde kein Abbild gewählt.");
        string id = (string?)p["id"] ?? throw new Exception("Es wurde noch kein Laufwerk gewählt.");
        bool aus = p["auswerfen"]?.GetValue<bool?>() == true;
        bool offen = p["offen"]?.GetValue<bool?>() == true;
        int tempo = (int?)p["tempo"] ?? 0;
        var erkannt = Abbild.Erkennen(q);
        // arb is set only when a work folder was created; the finally block deletes it after
        // burning, on failure or on cancellation.
        string? arb = null;
        try
        {
            // Ein Audio-Abbild wird als Audio-CD gebrannt.
            if (erkannt.Art == "audio")
                return AudioAusAbbild(id, erkannt, aus, t);
            // A directly readable data image is burned from its original path without being
            // copied.
            string datei = q;
            if (erkannt.Art == "archiv")
            {
                arb = Hilfen.NeuerArbeitsordner("brennen");
                datei = Path.Combine(arb, "abbild.iso");
                Abbild.ArchivZuIso(q, datei, new Abbild.Melder(
                    (ph, a, g) => Fortschritt(ph, a, g, null)), t);
            }
            else if (erkannt.Art == "daten" && !erkannt.Direkt)
            {
                // Ein nicht direkt lesbares Abbild wird erst zu einem eigenen
                // iso zusammengesetzt, das dann gebrannt wird.
                arb = Hilfen.NeuerArbeitsordner("brennen");
                datei = Path.Combine(arb, "abbild.iso");
                Abbild.ZuIso(erkannt, datei, new Abbild.Melder(
                    (ph, a, g) => Fortschritt(ph, a, g, null)), t);
            }
            else if (erkannt.Art != "daten")
                throw new Exception(erkannt.Hinweis);
            // A non-empty Hinweis from detection is passed on to the caller in the burn result.
            var ergebnis = Brenner.Iso(id, datei, offen, tempo, aus,
                new Brenner.Melder((ph, a, g, x) => Fortschritt(ph, a, g, x)), t);
            if (erkannt.Hinweis != "")
                ergebnis["hinweis"] = erkannt.Hinweis;
            return ergebnis;
        }
        finally
        {
            if (arb != null) Hilfen.Weg(arb);
        }
    }

    public Dictionary<string, object?> Titel(JsonObject p)
    {
        // Each entry may be a plain path string or an object with "pfad". Parallelism is the
        // processor count clamped to 2 to 8: 16 cores give 8, and 1 core gives 2. AsOrdered keeps
        // the results in input order.
        var l = (JsonArray?)p["dateien"]
            ?? throw new Exception("Es wurden keine Dateien gewählt.");
        // Lesen dauert bei jeder Datei spürbar – jede für sich ist
        // unabhängig, also lese sie parallel. Ergebnisse bleiben in der
        // Reihenfolge der Liste.
        var titel = l.Select(x => (string?)((x as JsonObject)?["pfad"] ?? x))
            .ToArray()
            .AsParallel().AsOrdered().WithDegreeOfParallelism(Math.Clamp(Environment.ProcessorCount, 2, 8))
            .Select(x =>
            {
                // Any exception for one file becomes an entry with "fehler" and the file name as
                // title, so one bad file does not fail the whole list.
                try
                {
                    // Disc-Abbild – der Haupttitel, den es selbst mitbringt.
                    if (Disc.Ist(x!))
                    {
                        // A protected disc gets an error entry without seconds. Otherwise the
                        // length is that of the title whose Nr equals Haupt; if there is none,
                        // First throws, and the catch turns that into an error entry.
                        var di = Disc.Lesen(x!);
                        if (di.Geschuetzt)
                            return new JsonObject
                            {
                                ["pfad"] = x, ["fehler"] = Disc.Schutzmeldung(di.Schutz),
                                ["titel"] = di.Name, ["video"] = true, ["disc"] = true,
                            };
                        return new JsonObject
                        {
                            ["pfad"] = x, ["sekunden"] = di.Titel.First(t => t.Nr == di.Haupt).Sekunden,
                            ["titel"] = di.Name, ["video"] = true, ["disc"] = true,
                        };
                    }
                    // Tag data is used only when it reports a positive length; otherwise the file
                    // falls through to Medien or Audio. "video" is true only for .mp4 files when
                    // Medien is available and reports video.
                    if (Tags.Kennt(x!))
                    {
                        var ts = Tags.Lesen(x!);
                        if (ts != null && ts.Sekunden > 0)
                            return new JsonObject
                            {
                                ["pfad"] = x, ["sekunden"] = ts.Sekunden,
                                ["titel"] = ts.Titel != "" ? ts.Titel : Path.GetFileNameWithoutExtension(x!),
                                ["kuenstler"] = ts.Kuenstler, ["album"] = ts.Album,
                                ["video"] = Path.GetExtension(x!).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
                                            && Medien.Da && Medien.Lesen(x!).Video,
                            };
                    }
                    if (Medien.Da)
                    {
                        var i = Medien.Lesen(x!);
                        return new JsonObject
                        {
                            ["pfad"] = x, ["sekunden"] = i.Sekunden,
                            ["titel"] = i.Titel, ["kuenstler"] = i.Kuenstler, ["album"] = i.Album,
                            ["video"] = i.Video,
                        };
                    }
                    // When neither tags nor Medien apply, Audio.Info supplies the length and the
                    // name.
                    var (sek, name) = Audio.Info(x!);
                    return new JsonObject { ["pfad"] = x, ["sekunden"] = sek,
                                            ["titel"] = name };
                }
                catch (Exception e)
                {
                    return new JsonObject { ["pfad"] = x, ["fehler"] = e.Message,
                                            ["titel"] = Path.GetFileNameWithoutExtension(x!) };
                }
            }).ToList();
        return new() { ["titel"] = titel };
    }

    public JsonObject AudioBrennen(JsonObject p, CancellationToken t)
    {
        var id = (string?)p["id"]
            ?? throw new Exception("Es wurde nichts gewählt.");
        var liste = (JsonArray?)p["dateien"]
            ?? throw new Exception("Es wurden keine Titel gewählt.");
        // As in Titel, each entry is either a path string or an object with "pfad".
        var titel = liste.Select(x => (string?)((x as JsonObject)?["pfad"] ?? x)!).ToArray();
        bool aus = p["auswerfen"]?.GetValue<bool?>() == true;
        string arbeitsordner = Hilfen.NeuerArbeitsordner("audio");
        try
        {
            var pcms = new List<string>();
            for (int i = 0; i < titel.Length; i++)
            {
                // The PCM files are numbered from 1 with two digits, for example titel01.pcm.
                string pcm = Path.Combine(arbeitsordner, $"titel{i + 1:00}.pcm");
                // nr copies i, because a for loop variable is shared across iterations and the
                // lambda would otherwise capture a later value.
                int nr = i;
                // Each title takes 1000 progress units. With 3 titles, the second one half done
                // (a=50, g=100) reports 1000+500 = 1500 of 3000. A g of 0 adds nothing, which
                // avoids a division by zero.
                ZuPcm(titel[i], pcm, (a, g) => Fortschritt("umwandeln", nr * 1000
                    + (g > 0 ? a * 1000 / g : 0), titel.Length * 1000,
                    new JsonObject { ["titel"] = nr + 1, ["titelGesamt"] = titel.Length }), t);
                pcms.Add(pcm);
            }
            // Every title is converted before the burn starts, and the PCM files are passed in
            // list order.
            return Brenner.Audio(id, pcms, aus, new Brenner.Melder(
                (ph, a, g, x) => Fortschritt(ph, a, g, x)), t);
        }
        finally
        {
            // The PCM files are deleted whether burning succeeds, fails or is cancelled.
            Hilfen.Weg(arbeitsordner);
        }
    }

    public JsonObject Loeschen(JsonObject p, CancellationToken t)
    {
        string id = (string?)p["id"]
            ?? throw new Exception("Es wurde nichts gewählt.");
        // A full erase happens only when "voll" is literally true; otherwise the false flag is
        // passed on.
        bool voll = p["voll"]?.GetValue<bool?>() == true;
        Brenner.Loeschen(id, voll, new Brenner.Melder(
            (ph, a, g, x) => Fortschritt(ph, a, g, x)), t);
        return new JsonObject();
    }

    /// <summary>rippenLaden {b} – die Titel der CD: Nummer, Länge in
    /// Sekunden und ob es eine Datenspur ist.</summary>
    public Dictionary<string, object?> RippenLaden(JsonObject p)
    {
        var b = (string?)p["b"] ?? throw new Exception("Es wurde nichts angegeben.");
        return new()
        {
            ["titel"] = Rippen.Inhalt(b).Select(x => new { nr = x.Nr, sekunden = x.Laenge / 75.0, daten = x.Daten }).ToList(),
        };
    }

    /// <summary>Das Rippen: jede gewählte Musikspur der CD lesen und als
    /// Datei mit Titel, Album und Künstler im Ordner speichern.</summary>
    public JsonObject Ripp(JsonObject p, CancellationToken t)
    {
        var b = (string?)p["b"]
            ?? throw new Exception("Es wurde nichts angegeben.");
        var gewaehlt = (JsonArray?)p["titel"];
        // A missing or empty "titel" list selects every music track, and data tracks are always
        // left out.
        var nur = gewaehlt == null
            ? new HashSet<int>()
            : new HashSet<int>(gewaehlt.Select(x => (int)x!));
        var titel = Rippen.Inhalt(b).Where(x => !x.Daten && (nur.Count == 0 || nur.Contains(x.Nr))).ToList();
        if (titel.Count == 0)
            throw new Exception("Auf der CD sind keine Musiktitel.");

        var ordner = (string?)p["plaetze"] ?? "";
        string name = (string?)p["name"] ?? "";
        string format = Einst.Format;
        int kbit = Einst.Kbit;
        Directory.CreateDirectory(ordner);
        string pcmOrdner = Hilfen.NeuerArbeitsordner("rippen");
        // fehler adds up the values returned by TitelLesen for all tracks that were read.
        long fehler = 0;
        int nr = 0;
        var namen = p["namen"] as JsonObject ?? new JsonObject();
        string kuenstler = ((string?)p["kuenstler"] ?? "").Trim();

        // Das Lesen von der Disc geschieht nacheinander; das Speichern der
        // Dateien (der teure Teil) parallel, höchstens Prozessoren/2 zugleich.
        var sperre = new SemaphoreSlim(Math.Max(1, Environment.ProcessorCount / 2));
        // The semaphore allows ProcessorCount/2 conversions at once, but at least one: 8 cores
        // give 4, and 1 core gives 1.
        var aufgaben = new List<Task>();
        Exception? umwandelFehler = null;
        try
        {
            foreach (var ti in titel)
            {
                // The PCM file is named by track number, for example titel05.pcm.
                string pcm = Path.Combine(pcmOrdner, $"titel{ti.Nr:00}.pcm");
                int stelle = nr;
                // Progress uses the same 1000-units-per-title scale as AudioBrennen, and
                // Math.Max(1, g) prevents a division by zero.
                fehler += Rippen.TitelLesen(b, ti, pcm, (a, g) => Fortschritt("lesen",
                    stelle * 1000 + a * 1000 / Math.Max(1, g), titel.Count * 1000,
                    new JsonObject { ["titel"] = ti.Nr, ["titelGesamt"] = titel.Count }), t);

                // Names are looked up by the track number as a string, for example "3".
                string titelName = ((string?)namen[ti.Nr.ToString()] ?? "").Trim();
                // For album "Album" and track 3 named "Intro", the name is "Album - 03 Intro" plus
                // the extension. Without a name it becomes "03 Titel 03", or "03 Track 03" when En
                // is set. Sicher is applied only to the part before the extension.
                string dateiname = Sicher((name != "" ? $"{name} - " : "")
                    + $"{ti.Nr:00} {(titelName != "" ? titelName : (En ? "Track " : "Titel ") + ti.Nr.ToString("00"))}")
                    + (Medien.Da ? Medien.Endung(format) : $".{format}");
                // The title tag has no zero padding, for example "Titel 3", and track is "3/12",
                // where 12 is the number of chosen tracks.
                var tags = new Dictionary<string, string>
                {
                    ["title"] = titelName != "" ? titelName : (En ? "Track " : "Titel ") + ti.Nr,
                    ["album"] = name, ["artist"] = kuenstler,
                    ["track"] = $"{ti.Nr}/{titel.Count}",
                };
                if (Medien.Da)
                {
                    // Waiting here before starting a task means the next track is not read while
                    // the maximum number of conversions is running. The task's finally releases
                    // the slot.
                    sperre.Wait(t);
                    aufgaben.Add(Task.Run(() =>
                    {
                        try
                        {
                            // An error inside the task is stored instead of thrown, and it is
                            // rethrown after all tasks have finished.
                            Medien.PcmSpeichern(pcm, Path.Combine(ordner, dateiname),
                                format, kbit, tags, t);
                        }
                        catch (Exception e) { umwandelFehler ??= e; }
                        finally { Hilfen.Weg(pcm); sperre.Release(); }
                    }));
                }
                else
                {
                    // Without Medien, each track is saved right away on this thread and its PCM is
                    // deleted at once.
                    Audio.Speichern(pcm, Path.Combine(ordner, dateiname), format, kbit);
                    Hilfen.Weg(pcm);
                }
                nr++;
            }
            // The save phase is reported complete before the wait below, which still blocks until
            // every conversion has finished.
            Fortschritt("speichern", titel.Count * 1000, titel.Count * 1000, null);
            // Wirklich fertig muss jede Datei sein, bevor wir „fertig" melden
            // oder aufräumen.
            Task.WaitAll(aufgaben.ToArray());
            if (umwandelFehler != null) throw umwandelFehler;
        }
        finally
        {
            // After a read error or cancellation, running conversions are awaited before the PCM
            // folder is deleted. Their exceptions are swallowed so the original exception is the
            // one that propagates.
            try { Task.WaitAll(aufgaben.ToArray()); } catch {}
            Hilfen.Weg(pcmOrdner);
        }
        return new JsonObject
        {
            ["titel"] = titel.Count,
            ["fehler"] = fehler,
            ["ordner"] = ordner,
        };
    }
}
