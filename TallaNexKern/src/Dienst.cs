using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TallaNex.Kern;

/// <summary>Der Rechenkern: alle Aufrufe der Oberfläche enden hier.
/// Wir schicken JSON hinein und bekommen JSON zurück.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class Dienst
{
    /// <summary>Was während eines laufenden Vorgangs die Leiste anzeigen soll.</summary>
    private string vArt = "";
    private string? vPhase;
    private DateTime vMeldung = DateTime.MinValue;

    /// <summary>Der gerade laufende Vorgang, damit die Oberfläche ihn abbrechen kann.</summary>
    private CancellationTokenSource? vAbbruch;

    private readonly IHost host;

    private string? updateDatei;
    public Einstellungen Einstellungen { get; }
    public Lizenz Lizenz { get; }
    public Aktualisierung Update { get; }
    public Laufwerke Laufwerke { get; }

    /// <summary>Der Medienserver, erst bei Bedarf angelegt.</summary>
    private MedienServer? server;
    private MedienServer Server => server ??= new MedienServer();

    /// <summary>Der Ordner der eigenen Playlisten bei den Einstellungen.</summary>
    private string Playlisten => Path.Combine(Einstellungen.Ordner, "Playlisten");

    /// <summary>Der Playlisten-Ordner: aus den Einstellungen, sonst unter «Musik»,
    /// sonst bei den Einstellungen.</summary>
    private string PlOrdner
    {
        get
        {
            var eigen = Einstellungen.Text("playlistOrdner", "");
            if (eigen != "") return eigen;
            var musik = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            return musik != "" ? Path.Combine(musik, "Playlisten") : Playlisten;
        }
    }

    /// <summary>Alle Playlisten (.m3u8 und .m3u) aus beiden Ordnern, jede nur einmal.</summary>
    private IEnumerable<string> PlDateien()
    {
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Distinct avoids scanning the same folder twice when PlOrdner falls back to Playlisten.
        // The case-insensitive set then drops files reached through two different spellings of one
        // path.
        foreach (var ordner in new[] { PlOrdner, Playlisten }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string[] dateien;
            try
            {
                // The filter "*.m3u" on Windows may also return .m3u8 files. The set below keeps
                // each full path only once.
                dateien = Directory.Exists(ordner)
                    ? Directory.GetFiles(ordner, "*.m3u8").Concat(Directory.GetFiles(ordner, "*.m3u")).ToArray()
                    : [];
            }
            catch
            {
                // A folder that cannot be read is skipped, so one bad folder does not hide the
                // lists in the other.
                continue;
            }
            foreach (var f in dateien)
                if (gesehen.Add(Path.GetFullPath(f))) yield return f;
        }
    }

    /// <summary>Der offene Strom und das Dateisystem eines geöffneten Bildes.</summary>
    private FileStream? aStrom;
    private DiscUtils.DiscFileSystem? aFs;
    private bool aCache;

    private string aPfad = "", aIso = "";

    /// <summary>Die Temps aus dem Archiv: Ordner → Hilfsdateien.</summary>
    private readonly Dictionary<string, List<string>> archivTemps = new();
    private readonly string datenOrdner;
    public bool NurPlayer { get; }
    public bool NurArchiv { get; }

    private CancellationTokenSource? coverAnzeige;

    private CancellationTokenSource? coverVorlauf;

    /// <summary>Cover und Namen zu einer Datei: steckt ein Bild drin, kommt nur «true» zurück,
    /// sonst Künstler, Album und Titel aus den Tags, notfalls aus dem Dateinamen.</summary>
    private static (bool, string, string, string) CoverDaten(string pf, string k, string al, string ti, bool nurNamen = false)
    {
        // Tags are read only for known formats. Other files go to Medien below, and only if
        // Medien.Da is true.
        var info = pf != "" && Tags.Kennt(pf) ? Tags.Lesen(pf) : null;
        if (info != null)
        {
            // When the file holds a picture, only «true» is returned and the names are left empty.
            // nurNamen skips this check so the names are always filled in.
            if (info.Cover && !nurNamen) return (true, "", "", "");
            if (info.Kuenstler != "") k = info.Kuenstler;
            if (info.Album != "") al = info.Album;
            if (info.Titel != "") ti = info.Titel;
        }
        else if (!nurNamen && pf != "" && Medien.Da && !Tags.Kennt(pf))
        {
            try
            {
                // A failure while reading counts as "no picture", so the code falls back to the
                // names.
                if (Medien.Lesen(pf).Bild) return (true, "", "", "");
            }
            catch { }
        }
        // The file name is used only when no artist was found. Its title fills only an empty
        // title.
        if (k.Trim() == "" && pf != "")
        {
            var (kuenstler, titel) = CoverOnline.AusDateiname(pf);
            if (kuenstler != "")
            {
                k = kuenstler;
                if (ti.Trim() == "") ti = titel;
            }
        }
        return (false, k, al, ti);
    }

    public Dienst(string daten, IHost host, bool nurPlayer = false, bool nurArchiv = false)
    {
        this.host = host;
        NurPlayer = nurPlayer;
        NurArchiv = nurArchiv;
        datenOrdner = daten;
        Einstellungen = new Einstellungen(daten,
            nurPlayer ? "player.json" : nurArchiv ? "archiv.json" : "einstellungen.json");
        Einst.Quelle = Einstellungen;
        // Die alten Temps vom letzten Start wegräumen
        if (nurArchiv) Task.Run(ArchivTempAlt);
        Lizenz = new Lizenz(daten);
        Update = new Aktualisierung(Lizenz);
        Laufwerke = new Laufwerke(Einstellungen);
        Laufwerke.Geaendert += () => { Melden("laufwerke", null); host.Kontextmenue(); };
        // alte Cover-Dateien wegräumen
        Task.Run(CoverOnline.Aufraeumen);
        if (!nurArchiv)
        {
            // Any failure here is swallowed, so a missing media component never stops the service
            // from starting.
            Task.Run(() => { try { if (Medien.Da) Medien.H264(); } catch { } });
        }
    }

    public bool Schalter(string s, bool vorgabe)
    {
        // A missing key or a non-boolean value falls back to vorgabe.
        return Einstellungen.Alle()[s] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : vorgabe;
    }

    /// <summary>Ereignisse an die Oberfläche: Fortschritt, Laufwerkbild geändert …</summary>
    public event Action<string>? Ereignis;
    public void Melden(string e, object? d) => Ereignis?.Invoke(JsonSerializer.Serialize(new { e, d }));

    /// <summary>Englisch, wenn die Sprache auf English steht.</summary>
    private bool En => Einstellungen.Text("sprache", "de") == "en";

    /// <summary>Brennen, Auslesen und Erstellen nur mit fertiger Lizenz oder laufender Testzeit.</summary>
    private void SperreVoll()
    {
        if (!Lizenz.Darf())
            throw new Exception(
                "Die Testzeit ist abgelaufen. Ohne Lizenz bleibt nur das Einbinden in die virtuellen Laufwerke frei. " +
                "Brennen, Auslesen und Erstellen gehören zur Vollversion.");
    }

    /// <summary>Immer nur ein Vorgang zur Zeit; Beginn und Ende werden gemeldet.</summary>
    private async Task<JsonObject> Lauf(string art, Func<CancellationToken, JsonObject> arbeit)
    {
        // Only one job at a time: a second call fails here while vAbbruch is set, and finally
        // clears it even when the work throws or is cancelled.
        if (vAbbruch != null) throw new Exception("Es läuft schon ein Vorgang. Bitte erst warten oder abbrechen.");
        vAbbruch = new CancellationTokenSource();
        vArt = art;
        Melden("vorgang", new { art, läuft = true });
        try
        {
            // The token is read inside the closure, but the finally block clears vAbbruch only
            // after the awaited task ends, so the work always sees this call's source.
            return await Task.Run(() => arbeit(vAbbruch.Token));
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a plain exception so that Aufruf answers with ok = false and
            // the message "Abgebrochen.".
            throw new Exception("Abgebrochen.");
        }
        finally
        {
            vAbbruch.Dispose();
            vAbbruch = null;
            // The end message is sent on success, on failure and on cancellation alike, so the
            // interface can always clear its progress bar.
            Melden("vorgang", new { art, läuft = false });
        }
    }

    /// <summary>Der Fortschritt während eines Vorgangs. Innerhalb derselben Phase höchstens
    /// alle 150 ms, außer am Ende oder mit Zusatzdaten außerhalb von «packen».</summary>
    private void Fortschritt(string phase, long erledigt, long gesamt,
        JsonObject? extra = null)
    {
        var jetzt = DateTime.UtcNow;
        // Reports within 150 ms of the last one in the same phase are dropped, unless the job is
        // finished (erledigt >= gesamt) or extra data comes outside «packen». For example, calls
        // at 0, 100 and 160 ms in one phase send only the first and the third.
        if ((jetzt - vMeldung).TotalMilliseconds < 150 && phase == vPhase && erledigt < gesamt
            && (extra == null || phase == "packen"))
            return;
        // The time and phase are updated only when a report is really sent, so a phase change
        // always goes out at once.
        vMeldung = jetzt; vPhase = phase;
        Melden("fortschritt", new JsonObject {
            ["art"] = vArt, ["phase"] = phase,
            ["erledigt"] = erledigt, ["gesamt"] = gesamt,
            ["extra"] = extra?.DeepClone() });
    }

    private static string[] Liste(JsonObject p, string k) =>
        p[k] is JsonArray a ? a.Select(x => (string?)x ?? "").Where(x => x != "").ToArray() : [];

    /// <summary>Ein reines Laufwerk «D:» wird zu «D:\», sonst fallen Schrägstriche am Ende weg.</summary>
    private static string OhneEnde(string s)
    {
        var t = s.TrimEnd('\\', '/');
        // A bare drive such as "D:" keeps its backslash, because without it the path would mean
        // the current folder on drive D.
        return t.Length == 2 && t[1] == ':' ? t + "\\" : t;
    }

    /// <summary>VCD hat die Menü-Dateien im Ordner SEGMENT bzw. CDI, die wirklichen Daten
    /// (MPEGAV, MPEG2) im Geschwisterordner. Liegt die Datei also in SEGMENT oder CDI und
    /// daneben gibt es MPEGAV oder MPEG2, ist das ein VCD-Menü.</summary>
    private static bool VcdMenue(string f)
    {
        var ordner = Path.GetDirectoryName(f);
        var name = Path.GetFileName(ordner ?? "");
        if (!name.Equals("SEGMENT", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("CDI", StringComparison.OrdinalIgnoreCase))
            return false;
        var eltern = Path.GetDirectoryName(ordner);
        return eltern != null
            && (Directory.Exists(Path.Combine(eltern, "MPEGAV")) || Directory.Exists(Path.Combine(eltern, "MPEG2")));
    }

    private static string Pfad(JsonObject p, string k)
    {
        var t = ((string?)p[k] ?? "").Trim();
        // "C:" becomes "C:\" here, because a path without the backslash is not fully qualified and
        // would be refused below.
        if (t.Length == 2 && char.IsLetter(t[0]) && t[1] == ':') t += "\\";
        if (t == "" || !Path.IsPathFullyQualified(t)) throw new Exception("Bitte einen gültigen Pfad angeben.");
        return t;
    }

    /// <summary>Die brennbaren Teile aus «teile»: Ziel und Quelle, Teile ohne Ziel fallen weg.</summary>
    private List<Brenner.Teil> Teile(JsonObject p)
    {
        return p["teile"] is JsonArray a
            ? a.OfType<JsonObject>()
               .Select(o => new Brenner.Teil(((string?)o["ziel"] ?? "").Trim('/'), (string?)o["quelle"] ?? ""))
               .Where(t => t.Ziel != "")
               .ToList() : new List<Brenner.Teil>();
    }

    /// <summary>Aufruf aus der Oberfläche, als Zeile: { "id": 3, "m": "...", "p": {...} }.
    /// Die Antwort ist ebenfalls eine Zeile.</summary>
    public async Task<string> Aufruf(string roh)
    {
        long id = 0;
        try
        {
            var anfrage = JsonNode.Parse(roh)!.AsObject();
            // id starts at 0 so that a request that cannot be parsed still gets an answer, with id
            // 0.
            id = (long?)anfrage["id"] ?? 0;
            var p = anfrage["p"] as JsonObject ?? new JsonObject();
            var d = await Ausfuehren((string?)anfrage["m"] ?? "", p);
            return JsonSerializer.Serialize(new { id, ok = true, d });
        }
        catch (Exception ex)
        {
            // Every failure, including bad JSON, comes back as an answer line with ok = false;
            // nothing is thrown to the caller.
            return JsonSerializer.Serialize(new { id, ok = false, fehler = ex.Message });
        }
    }
}
