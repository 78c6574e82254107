/*
 * Manages up to four virtual drive slots. Each slot keeps its state as a JSON object in the
 * settings. Image files are attached read-only through the Windows virtual disk API, the new
 * volume is located by its device number, and a drive letter is given to it. Explorer labels and
 * icons for that letter are written to the registry. A slot with no real image gets a small empty
 * ISO attached, so it keeps its letter. Public operations change one slot at a time and mark it in
 * beschaeftigt so that background reconciliation skips it meanwhile. Every read goes through Fach,
 * which returns a copy, so a change counts only once FachSetzen writes the slot back.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace TallaNex.Kern;

/// <summary>
/// Bindet LANVEDOR-Laufwerke (Abbilder, VHDX oder leere Laufwerke) in die Systemsteuerung ein,
/// als ob sie von Windows selbst vergeben wären.
///
///  1. Die virtuelle Datei mit OpenVirtualDisk öffnen,
///  2. sie mit AttachVirtualDisk anhängen,
///  3. den physischen Gerätepfad mit GetVirtualDiskPhysicalPath holen,
///  4. von dort das Volume und seinen Laufwerksbuchstaben suchen.
///
/// Das alles geht ohne Gerätetreiber.
/// </summary>
public sealed class Laufwerke
{
    /// <summary>
    /// Settings store. The slot objects are kept in the "laufwerke" array, and the number of active
    /// slots is kept under "laufwerkeAnzahl".
    /// </summary>
    private readonly Einstellungen einst;
    /// <summary>Nur der verwaltende Prozess stellt wieder her, räumt auf und gleicht ab.</summary>
    public static bool Verwalter;
    /// <summary>Symboldatei für die Laufwerke im Explorer.</summary>
    public static string? Symbol;

    /// <summary>
    /// Machine-wide key under which Benennen creates one subkey per drive letter, holding a label
    /// and an icon.
    /// </summary>
    private const string DriveIcons = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons";
    /// <summary>
    /// Per-user counterpart of DriveIcons. Benennen and Entnennen always handle both locations
    /// together through NamenOrte.
    /// </summary>
    private const string DriveIconsBenutzer = "Software\\Classes\\Applications\\Explorer.exe\\Drives";

    public Laufwerke(Einstellungen e) => einst = e;

    /// <summary>
    /// Active slot count. A missing or non-number setting counts as 1, and the value is clamped to
    /// 1..4. For example, 7 becomes 4 and 0 becomes 1.
    /// </summary>
    public int Anzahl => Math.Clamp(einst.Alle()["laufwerkeAnzahl"] is JsonValue v ? v.GetValue<int>() : 1, 1, 4);

    private JsonObject Fach(int nr)
    {
        // A missing array acts as empty, so every slot then reads as an empty object.
        var d = einst.Alle()["laufwerke"] as JsonArray ?? new JsonArray();
        // Returns a deep copy, so callers can change it freely without touching the stored
        // settings. A slot past the end of the array, for example nr 3 when only two entries
        // exist, yields a fresh empty object.
        return d.Count >= nr && d[nr - 1] is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();
    }

    /// <summary>Nur dieses eine Laufwerk verändern, die anderen bleiben unangetastet.</summary>
    private void FachSetzen(int nr, JsonObject o)
    {
        // The lock makes the read, change and write of the shared array one step, so two slots
        // updated at the same time cannot overwrite each other's entries.
        lock (sperre)
        {
            var d = einst.Alle()["laufwerke"] as JsonArray ?? new JsonArray();
            while (d.Count < 4) d.Add(new JsonObject());
            // Stores a clone so the caller's object stays detached and can be passed to FachSetzen
            // again, as BuchstabeSetzen does twice with the same object.
            d[nr - 1] = o.DeepClone();
            einst.Setzen("laufwerke", d);
        }
    }

    /// <summary>
    /// Raised after a slot's state or the slot count changes.
    /// </summary>
    public event Action? Geaendert;
    private readonly object sperre = new();
    /// <summary>Laufwerke, die gerade bearbeitet werden. Der Hintergrundabgleich führt sie nicht nach.</summary>
    private readonly HashSet<int> beschaeftigt = [];
    /// <summary>Der Abgleich läuft nie doppelt und liegt niemandem im Weg.</summary>
    private static readonly SemaphoreSlim abgleichSperre = new(1, 1);

    /// <summary>
    /// Unloads real images in slots above the new count before saving it. LeerAbgleichen then
    /// attaches empty images to the remaining slots and removes those above. Failures in either
    /// step are ignored.
    /// </summary>
    public void AnzahlSetzen(int n)
    {
        n = Math.Clamp(n, 1, 4);
        // Nicht mehr geführte Laufwerke aushängen.
        for (int i = n + 1; i <= 4; i++)
            if ((string?)Fach(i)["iso"] is { Length: > 0 })
                try { Entladen(i); } catch { }
        einst.Setzen("laufwerkeAnzahl", n);
        try { LeerAbgleichen(); } catch { }
        Geaendert?.Invoke();
    }

    public void BuchstabeSetzen(int nr, string b)
    {
        // An empty string means automatic letter choice. Any other value must be a single letter
        // from D to Z after trimming and upper-casing, so "e " becomes "E".
        b = (b ?? "").Trim().ToUpperInvariant();
        if (b != "" && (b.Length != 1 || b[0] < 'D' || b[0] > 'Z'))
            throw new Exception("Bitte einen Buchstaben von D bis Z wählen.");
        // A letter may be wished by only one slot. Wishes of the other three slots are checked,
        // whether or not they are active.
        for (int i = 1; i <= 4; i++)
            if (i != nr && b != "" && (string?)Fach(i)["wunsch"] == b)
                throw new Exception($"Den Buchstaben {b} hat schon LANVEDOR-Laufwerk {i}.");
        // The wish is saved before any attach work. If a later step throws, the wish still applies
        // at the next insert.
        var f = Fach(nr);
        f["wunsch"] = b;
        FachSetzen(nr, f);

        // Ist das Laufwerk schon da, gilt der neue Buchstabe sofort: den alten
        // Eintrag abgeben und am gewünschten Buchstaben neu ansetzen.
        if (b != "" &&
            (string?)f["vol"] is { Length: > 0 } aktuelleVol &&
            (string?)f["iso"] is { Length: > 0 } &&
            Eingebunden(f))
        {
            // Nothing to move if the volume already carries the wished letter.
            var aktuelleBuchstaben = Hilfen.Buchstaben(aktuelleVol);
            if (!aktuelleBuchstaben.Contains(b))
            {
                // Fails while the letter is taken by another volume. The saved wish is kept, as
                // the message says.
                if (Hilfen.BelegteBuchstaben().Contains(b[0]))
                    throw new Exception($"Der Buchstabe {b} ist gerade belegt. Er gilt ab dem nächsten Einlegen.");
                // The old letter's label is removed first. Zuweisen then drops every current
                // letter of the volume before mounting the new one.
                Entnennen((string?)f["buchstabe"]);
                Zuweisen(aktuelleVol, b[0]);
                f["buchstabe"] = b;
                FachSetzen(nr, f);
                Benennen(b, nr, (string?)f["name"]);
            }
        }
        // Leer liegt noch ein Laufwerk mit alter Belegung: sofort neu einlegen.
        if (b != "" && (string?)f["iso"] is not { Length: > 0 } &&
            (string?)f["leer"] is { Length: 1 } alt && alt != b)
        {
            if (Hilfen.BelegteBuchstaben().Contains(b[0]))
                throw new Exception($"Der Buchstabe {b} ist gerade belegt.");
            // Marks the slot as busy so that a concurrent Abgleichen does not act on it between
            // the detach and the new attach.
            lock (beschaeftigt) beschaeftigt.Add(nr);
            try { LeerEntladen(nr); LeerEinlegen(nr); } finally { lock (beschaeftigt) beschaeftigt.Remove(nr); }
        }
        Geaendert?.Invoke();
    }

    public JsonArray Liste()
    {
        var a = new JsonArray();
        // Lists only active slots.
        for (int nr = 1; nr <= Anzahl; nr++)
        {
            var f = Fach(nr);
            // A slot counts as inserted only if it has an image record and Windows still reports
            // that image as attached. A record left after an eject outside the program shows as
            // empty.
            bool drin = (string?)f["iso"] is { Length: > 0 } && Eingebunden(f);
            a.Add(new JsonObject
            {
                ["nr"] = nr,
                ["wunsch"] = (string?)f["wunsch"] ?? "",
                ["buchstabe"] = drin ? (string?)f["buchstabe"] ?? "" : Vorschau(nr),
                ["eingelegt"] = drin,
                ["quelle"] = drin ? (string?)f["quelle"] ?? "" : "",
                ["name"] = drin ? (string?)f["name"] ?? "" : "",
                ["format"] = drin ? (string?)f["format"] ?? "" : "",
                ["groesse"] = drin ? (long?)f["groesse"] ?? 0 : 0,
                ["art"] = drin ? (string?)f["art"] ?? "" : "",
                ["umgewandelt"] = drin && ((bool?)f["cache"] ?? false)
            });
        }
        return a;
    }

    /// <summary>Welchen Buchstaben ein noch nicht eingelegtes Laufwerk bekommt (Auto: erst einlegen).</summary>
    private string Vorschau(int nr)
    {
        var f = Fach(nr);
        // Ein leer liegendes Laufwerk behält seinen Buchstaben.
        if ((string?)f["leer"] is { Length: 1 } alt && LeerDrin(nr))
            return alt;
        if ((string?)f["wunsch"] is { Length: 1 } w) return w;
        try { return Freier(nr, (string?)f["zuletzt"])?.ToString() ?? ""; }
        catch { return ""; }
    }

    /// <summary>Der nächste freie Buchstabe, bevorzugt der zuletzt benutzte.</summary>
    private char? Freier(int nr, string? zuletzt)
    {
        // Letters in use by any volume, plus letters wished by the other slots, are not offered.
        var belegt = Hilfen.BelegteBuchstaben();
        var wuensche = Enumerable.Range(1, 4).Where(i => i != nr)
            .Select(i => (string?)Fach(i)["wunsch"] ?? "").Where(x => x.Length == 1)
            .Select(x => x[0]).ToHashSet();
        // The last used letter wins if it is still free. For example, zuletzt "F" is returned if F
        // is not mounted and no other slot wishes F.
        if (zuletzt is { Length: 1 } z && z[0] is char c && !belegt.Contains(c) && !wuensche.Contains(c))
            return c;
        // Otherwise the first free letter from D upward is used. If D to Z are all in use or
        // wished, the result is null.
        for (char b = 'D'; b <= 'Z'; b++)
            if (!belegt.Contains(b) && !wuensche.Contains(b))
                return b;
        return null;
    }

    public JsonObject Einlegen(int nr, string quelle, Abbild.Melder melden, CancellationToken abbruch)
    {
        // nr 0 means automatic: take the first active slot that has no image or whose image is no
        // longer attached. If all are occupied, FirstOrDefault gives 0 and slot 1 is used, which
        // replaces its image.
        if (nr == 0)
        {
            // bei "Automatisch" das erste freie Laufwerk nehmen
            nr = Enumerable.Range(1, Anzahl).FirstOrDefault(i =>
                (string?)Fach(i)["iso"] is not { Length: > 0 } || !Eingebunden(Fach(i)));
        }
        if (nr == 0) nr = 1;
        // The busy mark is held for the whole insert, including a long conversion, and the finally
        // block always removes it.
        lock (beschaeftigt) beschaeftigt.Add(nr);
        try { return EinlegenIntern(nr, quelle, melden, abbruch); }
        finally { lock (beschaeftigt) beschaeftigt.Remove(nr); }
    }

    private JsonObject EinlegenIntern(int nr, string quelle, Abbild.Melder melden, CancellationToken abbruch)
    {
        if (nr == 0)
        {
            // bei "Automatisch" das erste freie Laufwerk nehmen
            nr = Enumerable.Range(1, Anzahl).FirstOrDefault(i =>
                (string?)Fach(i)["iso"] is not { Length: > 0 } || !Eingebunden(Fach(i)));
        }
        if (nr == 0) nr = 1;
        // Only active slots can be loaded. For example, with Anzahl 2 a request for slot 3 throws.
        if (nr < 1 || nr > Anzahl) throw new Exception($"LANVEDOR-Laufwerk {nr} ist nicht eingeschaltet.");
        // The full path keeps the stored source stable and makes the cache name independent of the
        // working directory.
        quelle = Path.GetFullPath(quelle);

        var info = Abbild.Erkennen(quelle);
        melden("pruefen", 0, 1);

        switch (info.Art)
        {
            // Types that cannot become a drive are rejected with the explanation that Erkennen
            // supplied.
            case "audio" or "unbekannt" or "nichtunterstuetzt":
                throw new Exception(info.Hinweis);
        }
        // Ein schon eingelegtes Abbild erst entladen.
        if ((string?)Fach(nr)["iso"] is { Length: > 0 }) Entladen(nr);
        var f = Fach(nr);
        string iso;
        bool cache = false;

        // Three paths: VHD files are attached as they are, directly usable data images are
        // attached as they are, and everything else is converted once into an ISO in the cache.
        if (info.Art == "vhd")
        {
            iso = quelle; // VHDX wird direkt eingebunden, nicht kopiert
        }
        else if (info.Art == "daten" && info.Direkt)
        {
            iso = quelle; // .iso/.img: die Datei selbst ist das Laufwerk, kein Kopieren nötig
        }
        else
        {
            // Alles andere wird einmal zu einem ISO gemacht.
            iso = CacheDatei(quelle, nr);
            cache = true;
            if (!File.Exists(iso))
            {
                if (info.Art == "archiv")
                {
                    // Archive conversion also supplies the label that is shown for the drive.
                    info.Bezeichnung = Abbild.ArchivZuIso(quelle, iso, melden, abbruch);
                }
                else
                    Abbild.ZuIso(info, iso, melden, abbruch);
            }
        }

        melden("einbinden", 0, 1);
        // Ein leer liegendes Laufwerk weicht dem echten.
        try { LeerEntladen(nr); } catch { }
        // Re-read, because LeerEntladen has just removed "leer" from the stored slot.
        f = Fach(nr);
        char? wunsch = (string?)f["wunsch"] is { Length: 1 } w ? w[0] : null;
        // A wished letter that is taken counts as a conflict only if it does not belong to an
        // image recorded by one of the slots.
        if (wunsch is char wc && Hilfen.BelegteBuchstaben().Contains(wc) && !LanvedorBuchstabe(wc))
            throw new Exception($"Der Buchstabe {wunsch} für LANVEDOR-Laufwerk {nr} ist belegt. " +
                "Bitte in den Einstellungen einen anderen wählen oder \"Automatisch\".");
        string vol, buchstabe;
        try
        {
            (vol, buchstabe) = Anhaengen(iso, info.Art == "vhd", nr,
                wunsch ?? Freier(nr, (string?)f["zuletzt"]));
        }
        catch when (!cache && info.Art == "daten" && !iso.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
        {
            // Fremdes Datenabbild, das Windows nicht direkt einbindet: doch zu einem ISO machen
            iso = CacheDatei(quelle, nr);
            cache = true;
            if (!File.Exists(iso))
                Abbild.ZuIso(info, iso, melden, abbruch);
            (vol, buchstabe) = Anhaengen(iso, false, nr,
                wunsch ?? Freier(nr, (string?)f["zuletzt"]));
        }
        // The record is saved only after a successful attach. If anything above throws, the slot
        // keeps just its wish, last letter and the like.
        f["quelle"] = quelle;
        f["iso"] = iso;
        f["cache"] = cache;
        f["vol"] = vol;
        f["buchstabe"] = buchstabe;
        // zuletzt remembers this letter, so the next automatic choice prefers it again.
        f["zuletzt"] = buchstabe;
        f["name"] = info.Bezeichnung;
        f["format"] = info.Format;
        f["art"] = info.Art;
        // VHD sizes come in bytes. Other images are counted in 2048-byte sectors, so 1000 sectors
        // give 2,048,000.
        f["groesse"] = info.Art == "vhd" ? info.Bytes : info.Sektoren * 2048;
        f["vhd"] = info.Art == "vhd";
        FachSetzen(nr, f);
        // Labels and icons are written only for optical images, not for VHD disks.
        if (info.Art != "vhd")
            Benennen(buchstabe, nr, info.Bezeichnung);

        Geaendert?.Invoke();
        return new JsonObject { ["nr"] = nr, ["buchstabe"] = buchstabe, ["name"] = info.Bezeichnung, ["umgewandelt"] = cache };
    }

    /// <summary>
    /// True if any of the four slots records an image at this letter.
    /// </summary>
    private bool LanvedorBuchstabe(char c) =>
        Enumerable.Range(1, 4).Any(i => (string?)Fach(i)["buchstabe"] == c.ToString() &&
            (string?)Fach(i)["iso"] is { Length: > 0 });

    public void Entladen(int nr)
    {
        // Hat schon Einlegen das Laufwerk markiert, bleibt die Markierung bis zu dessen Ende.
        bool selbst;
        // HashSet.Add returns false if Einlegen already marked the slot. In that case selbst stays
        // false, and this call leaves the mark in place for Einlegen to remove.
        lock (beschaeftigt) selbst = beschaeftigt.Add(nr);
        try
        {
            EntladenIntern(nr);
            // After unloading, an active slot gets its empty image back, so its letter stays
            // reserved.
            if (nr <= Anzahl) try { LeerEinlegen(nr); } catch { }
        }
        finally { if (selbst) lock (beschaeftigt) beschaeftigt.Remove(nr); }
        Geaendert?.Invoke();
    }

    /// <summary>Ein Laufwerk aushängen und seine Kopie wegräumen.</summary>
    private void EntladenIntern(int nr)
    {
        var f = Fach(nr);
        string iso = (string?)f["iso"] ?? "";
        // The label is removed first, even if detaching later fails.
        Entnennen((string?)f["buchstabe"]);
        if (iso != "")
        {
            // A detach failure is reported only if the image is still attached. If it is already
            // gone, the record is cleaned up anyway.
            try { Abhaengen(iso, (bool?)f["vhd"] ?? false); }
            catch (Exception ex) when (Eingebunden(f))
            {
                throw new Exception("Das Laufwerk ließ sich nicht entladen: " + ex.Message +
                    " Bitte Programme schließen, die gerade darauf zugreifen.");
            }
            catch { }
            // Only a converted copy is deleted. A source attached directly is never removed.
            if ((bool?)f["cache"] == true)
            {
                Thread.Sleep(300);
                Hilfen.Weg(iso);
            }
        }
        // Den Inhalt ablegen, die Nummer und der Wunschbuchstabe bleiben.
        foreach (var k in new[] { "quelle", "iso", "cache", "vol", "buchstabe", "name", "format", "art", "groesse", "vhd" })
            f.Remove(k);
        FachSetzen(nr, f);
    }

    /// <summary>Die Nummer des Laufwerks, auf dem dieser Buchstabe liegt: eingelegt, oder leer für das Zuspielen.</summary>
    public int NrVonBuchstabe(string b)
    {
        // Accepts input such as "e:\" or a quoted "E:\". The quotes and the trailing backslash and
        // colon are stripped, and the letter is upper-cased, giving "E".
        b = (b ?? "").Trim().Trim('"').TrimEnd('\\', ':', '"').ToUpperInvariant();
        // The visible list is checked first, so a previewed letter of an empty slot also finds its
        // number.
        foreach (var o in Liste().OfType<JsonObject>())
            if (string.Equals((string?)o["buchstabe"], b, StringComparison.OrdinalIgnoreCase))
                return (int?)o["nr"] ?? 0;
        // Falls back to the records: an empty image's letter, or a recorded letter that has an
        // image.
        for (int i = 1; i <= Anzahl; i++)
        {
            var f = Fach(i);
            if ((string?)f["leer"] == b || ((string?)f["buchstabe"] == b && (string?)f["iso"] is { Length: > 0 }))
                return i;
        }
        return 0;
    }

    /// <summary>
    /// Hängt das Laufwerk auf diesem Buchstaben aus und legt an seiner Stelle das leere Laufwerk ein.
    /// </summary>
    public bool EntladenBuchstabe(string b)
    {
        // Same normalisation as in NrVonBuchstabe. Only letters that have an image record match,
        // so empty slots give false.
        b = (b ?? "").Trim().Trim('"').TrimEnd('\\', ':', '"').ToUpperInvariant();
        for (int i = 1; i <= 4; i++)
            if ((string?)Fach(i)["buchstabe"] == b && (string?)Fach(i)["iso"] is { Length: > 0 })
            { Entladen(i); return true; }
        return false;
    }

    public void AlleEntladen()
    {
        // Scans all four slots, not just the active ones. A slot that fails to unload does not
        // stop the others.
        for (int nr = 1; nr <= 4; nr++)
            if ((string?)Fach(nr)["iso"] is { Length: > 0 })
                try { Entladen(nr); } catch { }
    }

    /// <summary>Nach dem Anmelden: eingelegte Laufwerke wieder da, wo sie vorher waren.</summary>
    public void Wiederherstellen(Abbild.Melder melden, CancellationToken abbruch)
    {
        // Only the managing process restores. Wait() blocks until a running reconciliation is
        // done, unlike Abgleichen, which gives up at once.
        if (!Verwalter) return;
        abgleichSperre.Wait();
        try { WiederherstellenIntern(melden, abbruch); }
        finally { abgleichSperre.Release(); }
    }

    /// <summary>Was noch eingebunden liegt, aber nirgends mehr geführt wird, aushängen; leere Laufwerke vergessen.</summary>
    public void Aufraeumen()
    {
        if (!Verwalter) return;
        abgleichSperre.Wait();
        try
        {
            // Image paths that are still recorded are compared without regard to case.
            var gefuehrt = Enumerable.Range(1, 4).Select(i => (string?)Fach(i)["iso"] ?? "").Where(x => x != "")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var dateien = new List<string>();
            try
            {
                var alt = Path.Combine(Hilfen.Lokal, "laufwerke");
                // Collects ISOs from the local drives folder, which also holds the empty images,
                // and every file in the cache.
                if (Directory.Exists(alt)) dateien.AddRange(Directory.GetFiles(alt, "*.iso"));
            }
            catch { }
            try { if (Directory.Exists(Hilfen.Cache)) dateien.AddRange(Directory.GetFiles(Hilfen.Cache)); } catch { }
            int weg = 0;
            foreach (var d in dateien)
            {
                if (gefuehrt.Contains(d)) continue;
                // An unrecorded file is detached again and again while it still reports as
                // attached. The loop stops at the first failure or after 200 rounds.
                for (int i = 0; i < 200 && IstEingebunden(d); i++)
                {
                    try { Abhaengen(d, false); weg++; } catch { break; }
                }
            }
            // After that the empty images are detached, so their letter labels and "leer" entries
            // are cleared in all slots.
            for (int nr = 1; nr <= 4; nr++)
            {
                var f = Fach(nr);
                if (!f.ContainsKey("leer")) continue;
                Entnennen((string?)f["leer"]);
                f.Remove("leer");
                FachSetzen(nr, f);
            }
            try
            {
                // Appends one line with the number of successful detach calls. A failed write is
                // ignored.
                File.AppendAllText(Path.Combine(Hilfen.Lokal, "laufwerke.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Aufräumen: {weg} virtuelle Laufwerke entfernt\r\n");
            }
            catch { }
        }
        catch { }
        finally { abgleichSperre.Release(); }
    }

    private void WiederherstellenIntern(Abbild.Melder melden, CancellationToken abbruch)
    {
        for (int nr = 1; nr <= 4; nr++)
        {
            var f = Fach(nr);
            string quelle = (string?)f["quelle"] ?? "";
            // Only active slots with a source that are not attached are handled.
            if (quelle == "" || nr > Anzahl || Eingebunden(f)) continue;
            try
            {
                // A source that has vanished clears the slot through Entladen, which also sets up
                // the empty image.
                if (!File.Exists(quelle)) { Entladen(nr); continue; }
                // das ISO darf liegen bleiben, es wird nur wieder eingebunden
                string iso = (string?)f["iso"] ?? "";
                char? wunsch = (string?)f["wunsch"] is { Length: 1 } w ? w[0] : null;
                // The wished letter takes priority, otherwise a free letter that prefers the last
                // one used.
                char? gewuenscht = wunsch ?? Freier(nr, (string?)f["zuletzt"]);
                if (iso != "" && File.Exists(iso))
                {
                    var (vol, buchstabe) = Anhaengen(iso, (bool?)f["vhd"] ?? false, nr, gewuenscht);
                    f["vol"] = vol;
                    f["buchstabe"] = buchstabe;
                    f["zuletzt"] = buchstabe;
                    FachSetzen(nr, f);
                    if (!((bool?)f["vhd"] ?? false)) Benennen(buchstabe, nr, (string?)f["name"]);
                    continue;
                }
                // ISO-Kopie weg: aus der Quelle neu machen und einbinden
                f.Remove("iso");
                FachSetzen(nr, f);
                Einlegen(nr, quelle, melden, abbruch);
            }
            catch { }
        }
        // Once all slots are done, the empty images are brought in line with the slot count.
        try { LeerAbgleichen(); } catch { }
        Geaendert?.Invoke();
    }

    /// <summary>
    /// Gleicht die Akten der Laufwerke mit der Wirklichkeit ab.
    /// Außerhalb ausgeworfene Laufwerke fallen zurück in die Leerliste.
    /// </summary>
    public bool Abgleichen()
    {
        if (!Verwalter) return false;
        // Wait(0) returns false at once if restore, cleanup or another reconciliation holds the
        // semaphore.
        if (!abgleichSperre.Wait(0)) return false;
        try { return AbgleichenIntern(); }
        finally { abgleichSperre.Release(); }
    }

    private bool AbgleichenIntern()
    {
        bool geaendert = false;
        for (int nr = 1; nr <= 4; nr++)
        {
            // Slots being changed right now are skipped, so an attach in progress is not mistaken
            // for an eject.
            lock (beschaeftigt) { if (beschaeftigt.Contains(nr)) continue; }
            var f = Fach(nr);
            if ((string?)f["iso"] is not { Length: > 0 }) continue;
            // A recorded image that is no longer attached was ejected outside the program. Its
            // letter label is removed, any cache copy is deleted, and its image fields are
            // cleared.
            if (Eingebunden(f)) continue;
            Entnennen((string?)f["buchstabe"]);
            if ((bool?)f["cache"] == true) Hilfen.Weg((string?)f["iso"] ?? "");
            foreach (var k in new[] { "quelle", "iso", "cache", "vol", "buchstabe", "name", "format", "art", "groesse", "vhd" })
                f.Remove(k);
            FachSetzen(nr, f);
            geaendert = true;
        }
        // Kopien im Cache, die kein Laufwerk mehr führt, wegräumen
        try
        {
            var geführt = Enumerable.Range(1, 4).Select(i => (string?)Fach(i)["iso"] ?? "").Where(x => x != "")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Cache files not recorded by any slot are deleted. Files ending in ".teil" are left
            // alone.
            foreach (var f in Directory.GetFiles(Hilfen.Cache))
                if (!geführt.Contains(f) && !f.EndsWith(".teil"))
                    Hilfen.Weg(f);
        }
        catch { }
        // LeerAbgleichen then gives the freed slots their empty image. A change there also counts
        // as a change.
        try { if (LeerAbgleichen()) geaendert = true; } catch { }
        if (geaendert) Geaendert?.Invoke();
        return geaendert;
    }

    /// <summary>Ein leeres ISO je Laufwerk, damit es auch ohne Abbild seinen Buchstaben hat.</summary>
    private static string LeerIso(int nr)
    {
        var ordner = Path.Combine(Hilfen.Lokal, "laufwerke");
        Directory.CreateDirectory(ordner);
        var iso = Path.Combine(ordner, $"lanvedor-laufwerk-{nr}.iso");
        if (!File.Exists(iso))
        {
            // The image is written under a temporary name and then moved, so a failed write never
            // leaves a broken lanvedor-laufwerk ISO behind.
            var t = iso + ".neu";
            // Writes an image with no file entries to the temporary name.
            Iso.Schreiben(t, $"LANVEDOR-Laufwerk {nr}", Array.Empty<Iso.Eintrag>(), null, null, null, default);
            File.Move(t, iso, true);
        }
        return iso;
    }

    private static bool LeerDrin(int nr)
    {
        // Checks the same fixed path that LeerIso uses, but never creates the file.
        var iso = Path.Combine(Hilfen.Lokal, "laufwerke", $"lanvedor-laufwerk-{nr}.iso");
        return File.Exists(iso) && IstEingebunden(iso);
    }

    /// <summary>
    /// Returns true only when an empty image was attached. It returns false for slots that hold a
    /// real image, and for an empty image that is already attached and whose letter is still
    /// mounted.
    /// </summary>
    private bool LeerEinlegen(int nr)
    {
        var f = Fach(nr);
        if ((string?)f["iso"] is { Length: > 0 }) return false;
        string iso = LeerIso(nr);
        // If the image is attached but its recorded letter is gone, it is detached here and
        // attached again below.
        if (IstEingebunden(iso))
        {
            // schon da: nur den Namen auffrischen
            if ((string?)f["leer"] is { Length: 1 } alt && Hilfen.BelegteBuchstaben().Contains(alt[0]))
            { Benennen(alt, nr, null); return false; }
            try { Abhaengen(iso, false); } catch { }
        }
        char? wunsch = (string?)f["wunsch"] is { Length: 1 } w ? w[0] : null;
        // Ist der Wunschbuchstabe belegt, einen freien nehmen.
        if (wunsch is char wc && Hilfen.BelegteBuchstaben().Contains(wc)) wunsch = null;
        // The letter can be "" if none could be given. In that case zuletzt keeps its earlier
        // value.
        string buchstabe = Anhaengen(iso, false, nr, wunsch ?? Freier(nr, (string?)f["zuletzt"])).Item2;
        // Re-read so that changes to the slot made during the attach are not overwritten.
        f = Fach(nr);
        f["leer"] = buchstabe;
        if (buchstabe != "") f["zuletzt"] = buchstabe;
        FachSetzen(nr, f);
        Benennen(buchstabe, nr, null);
        return true;
    }

    private void LeerEntladen(int nr)
    {
        var f = Fach(nr);
        // Removes the label, detaches the empty image if it is attached, and clears "leer". A
        // detach failure throws before "leer" is cleared.
        Entnennen((string?)f["leer"]);
        string iso = Path.Combine(Hilfen.Lokal, "laufwerke", $"lanvedor-laufwerk-{nr}.iso");
        if (File.Exists(iso) && IstEingebunden(iso)) Abhaengen(iso, false);
        if (f.ContainsKey("leer")) { f.Remove("leer"); FachSetzen(nr, f); }
    }

    /// <summary>Einlegen, nachziehen, aushängen: aus Belegung und Anzahl.</summary>
    private bool LeerAbgleichen()
    {
        bool geaendert = false;
        for (int nr = 1; nr <= 4; nr++)
        {
            lock (beschaeftigt) { if (beschaeftigt.Contains(nr)) continue; }
            try
            {
                // Active slots get an empty image. Inactive slots have theirs removed. For
                // example, lowering Anzahl from 3 to 2 detaches slot 3's empty image.
                if (nr <= Anzahl)
                {
                    if (LeerEinlegen(nr)) geaendert = true;
                }
                else if ((string?)Fach(nr)["leer"] is { Length: > 0 } || LeerDrin(nr))
                {
                    LeerEntladen(nr);
                    geaendert = true;
                }
            }
            catch { }
        }
        // Namen von Buchstaben, die kein Laufwerk mehr führt, entfernen.
        var belegt = new HashSet<string>();
        for (int nr = 1; nr <= 4; nr++)
        {
            var f = Fach(nr);
            if ((string?)f["iso"] is { Length: > 0 } && (string?)f["buchstabe"] is { Length: 1 } b) belegt.Add(b);
            if ((string?)f["leer"] is { Length: 1 } l) belegt.Add(l);
        }
        foreach (var b in NamenBuchstaben())
            if (!belegt.Contains(b)) Entnennen(b);
        return geaendert;
    }

    /// <summary>Abmelden: alle Laufwerke loslösen, Namen wegräumen.</summary>
    public void Abmelden()
    {
        // Entladen puts empty images back, so they are detached in a second pass.
        AlleEntladen();
        for (int nr = 1; nr <= 4; nr++)
        {
            // Marks all slots as busy so that a reconciliation running at the same time does not
            // attach empty images again.
            lock (beschaeftigt) beschaeftigt.Add(nr);
            try { LeerEntladen(nr); } catch { }
        }
        // Finally, every label this program wrote is removed, whichever slot wrote it.
        foreach (var b in NamenBuchstaben()) Entnennen(b);
    }

    private static IEnumerable<(RegistryKey, string)> NamenOrte()
    {
        // Both the machine-wide and the per-user location are handled.
        yield return (Registry.LocalMachine, DriveIcons);
        yield return (Registry.CurrentUser, DriveIconsBenutzer);
    }

    private void Benennen(string? buchstabe, int nr, string? medium)
    {
        // Only single-character letters are labelled. Null or "" does nothing.
        if (buchstabe is not { Length: 1 }) return;
        // When TALLANEX_DATEN is set, no registry entries are written.
        if (Environment.GetEnvironmentVariable("TALLANEX_DATEN") is { Length: > 0 }) return;
        // The label follows the "sprache" setting, and the medium name is added after a dash. For
        // slot 2 and medium "Backup", the German label ends in "Laufwerk 2 – Backup".
        string name = (einst.Text("sprache", "de") == "en" ? $"LANVEDOR Drive {nr}" : $"LANVEDOR-Laufwerk {nr}") +
            (string.IsNullOrWhiteSpace(medium) ? "" : " – " + medium.Trim());
        // The icon comes from the Symbol file if it exists. Otherwise the process executable is
        // used with icon index 0. If neither is available, no icon is written.
        string? symbol = (Symbol is { Length: > 0 } z && File.Exists(z))
            ? $"\"{z}\""
            : Environment.ProcessPath is { Length: > 0 } e ? $"\"{e}\",0" : null;

        bool gesetzt = false;
        foreach (var (hive, sub) in NamenOrte())
        {
            try
            {
                using var k = hive.CreateSubKey(sub + "\\" + buchstabe);
                if (k == null) continue;
                // The "TallaNex" marker lets Entnennen and NamenBuchstaben tell these entries apart
                // from entries made by others.
                k.SetValue("TallaNex", "1");
                using (var n = k.CreateSubKey("DefaultLabel"))
                    n.SetValue("", name);
                if (symbol != null)
                {
                    using var ik = k.CreateSubKey("DefaultIcon");
                    ik.SetValue("", symbol);
                }
                gesetzt = true;
            }
            catch { }
        }
        // Explorer is told about the change only if at least one location was written. UPDATEITEM
        // refreshes the drive root, and ASSOCCHANGED refreshes icons.
        if (gesetzt)
        {
            SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, buchstabe + ":\\", IntPtr.Zero);
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
        }
    }

    private static void Entnennen(string? buchstabe)
    {
        if (buchstabe is not { Length: 1 }) return;
        bool weg = false;
        foreach (var (hive, sub) in NamenOrte())
        {
            try
            {
                // nur eigene Einträge entfernen
                using (var k = hive.OpenSubKey(sub + "\\" + buchstabe))
                    if (k?.GetValue("TallaNex") as string != "1") continue;
                hive.DeleteSubKeyTree(sub + "\\" + buchstabe, false);
                weg = true;
            }
            catch { }
        }
        if (weg)
        {
            SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, buchstabe + ":\\", IntPtr.Zero);
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, null, IntPtr.Zero);
        }
    }

    /// <summary>Buchstaben, für die TallaNex selbst Namen und Symbole eingetragen hat.</summary>
    private static List<string> NamenBuchstaben()
    {
        var a = new List<string>();
        // Collects one-letter subkeys that carry the marker from both locations, upper-cased and
        // without duplicates.
        foreach (var (hive, sub) in NamenOrte())
        {
            try
            {
                using var d = hive.OpenSubKey(sub);
                if (d is null) continue;
                foreach (var n in d.GetSubKeyNames())
                {
                    using var k = d.OpenSubKey(n);
                    if (n.Length == 1 && k?.GetValue("TallaNex") as string == "1" &&
                        !a.Contains(n.ToUpperInvariant()))
                        a.Add(n.ToUpperInvariant());
                }
            }
            catch { }
        }
        return a;
    }

    private static string CacheDatei(string quelle, int nr)
    {
        // Name der Kopie aus Laufwerk, Pfad, Größe und Änderungszeit der Quelle.
        var fi = new FileInfo(quelle);
        // The first 10 hex characters of a SHA-1 hash over the lower-cased path, size and
        // modification ticks. Any change to the source gives a new name.
        string pruefsumme = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
            quelle.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks))).Substring(0, 10);
        // Every character that is not a letter, digit, '-' or '_' becomes '_'. For example, "Mein
        // Film (1).bin" gives "Mein_Film__1_", and the name is then cut to 40 characters.
        string kurz = new string(Path.GetFileNameWithoutExtension(quelle)
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        if (kurz.Length > 40) kurz = kurz[..40];
        // The slot number is part of the name, so the same source in two slots gets two separate
        // copies.
        return Path.Combine(Hilfen.Cache, $"laufwerk{nr}-{kurz}-{pruefsumme}.iso");
    }

    // ====== Windows-Schnittstelle ======

    private const uint VIRTUAL_STORAGE_TYPE_DEVICE_ISO = 1;
    private const uint VIRTUAL_STORAGE_TYPE_DEVICE_VHD = 2;
    private const uint VIRTUAL_STORAGE_TYPE_DEVICE_VHDX = 3;

    private const uint VIRTUAL_DISK_ACCESS_ATTACH_RO = 0x00010000;
    private const uint VIRTUAL_DISK_ACCESS_DETACH = 0x00040000;
    private const uint VIRTUAL_DISK_ACCESS_GET_INFO = 0x00080000;

    private const uint ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY = 1;
    private const uint ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER = 2;
    private const uint ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME = 4;

    private const uint ERROR_FILE_NOT_FOUND = 2;
    private const uint ERROR_PATH_NOT_FOUND = 3;
    private const uint ERROR_ACCESS_DENIED = 5;
    private const uint ERROR_SHARING_VIOLATION = 32;
    private const uint ERROR_PRIVILEGE_NOT_HELD = 1314;
    private const uint E_INVALIDARG = 0x80070057;
    private const uint FehlerKeinAbbild = 0xC03A0005;
    private const uint FehlerKomprimiert = 0xC03A001A;
    private const uint FehlerSchonAngehaengt = 0xC03A0011;
    private const uint FehlerNichtAngehaengt = 0xC03A0014;

    private const uint FILE_DEVICE_CD_ROM = 2;
    private const uint FILE_DEVICE_CD_ROM_FILE_SYSTEM = 3;
    private const uint FILE_DEVICE_DISK = 7;
    private const uint FILE_DEVICE_DVD = 0x33;

    private const int SHCNE_DRIVEADD = 0x00000100;
    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;
    private const uint SHCNF_PATHW = 5;

    /// <summary>
    /// Vendor identifier passed in every OpenVirtualDisk call.
    /// </summary>
    private static readonly Guid Microsoft = new("EC984AEC-A0F9-47E9-901F-71415A66345B");

    /// <summary>
    /// Layout matches the Win32 VIRTUAL_STORAGE_TYPE structure: a device type followed by a vendor
    /// GUID.
    /// </summary>
    private struct Speichertyp
    {
        public uint Geraet;
        public Guid Hersteller;
    }

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint OpenVirtualDisk(ref Speichertyp typ, string pfad, uint zugriff, uint flags, nint param, out SafeFileHandle h);

    [DllImport("virtdisk.dll")]
    private static extern uint AttachVirtualDisk(SafeFileHandle h, nint sd, uint flags, uint anbieter, nint param, nint ov);

    [DllImport("virtdisk.dll")]
    private static extern uint DetachVirtualDisk(SafeFileHandle h, uint flags, uint anbieter);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetVirtualDiskPhysicalPath(SafeFileHandle h, ref uint groesse, StringBuilder pfad);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int ereignis, uint flags, string? a, nint b);

    private static uint Art(string pfad, bool vhd)
    {
        // Anything that is not a VHD is opened as an ISO. The extension decides between VHDX and
        // VHD.
        if (!vhd) return VIRTUAL_STORAGE_TYPE_DEVICE_ISO;
        return pfad.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ? VIRTUAL_STORAGE_TYPE_DEVICE_VHDX : VIRTUAL_STORAGE_TYPE_DEVICE_VHD;
    }

    private static SafeFileHandle Oeffnen(string pfad, bool vhd)
    {
        var typ = new Speichertyp
        {
            Geraet = Art(pfad, vhd),
            Hersteller = Microsoft
        };
        // Opens with the rights to attach read-only, detach and query information, which are all
        // the rights that Anhaengen, Abhaengen and Physisch need. The caller disposes of the
        // handle.
        uint code = OpenVirtualDisk(ref typ, pfad,
            VIRTUAL_DISK_ACCESS_ATTACH_RO | VIRTUAL_DISK_ACCESS_DETACH | VIRTUAL_DISK_ACCESS_GET_INFO, 0, IntPtr.Zero, out var h);
        if (code != 0) throw new Exception(Fehler(code, pfad));
        return h;
    }

    /// <summary>
    /// Turns an API result code into a message for the user. Unknown codes are shown in decimal and
    /// hex.
    /// </summary>
    private static string Fehler(uint code, string pfad) => code switch
    {
        ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND => "Die Datei wurde nicht gefunden: " + pfad,
        ERROR_ACCESS_DENIED => "Windows verweigert den Zugriff. TallaNex braucht dafür Administratorrechte.",
        ERROR_SHARING_VIOLATION => "Die Datei wird gerade von einem anderen Programm benutzt.",
        ERROR_PRIVILEGE_NOT_HELD => "Für virtuelle Laufwerke braucht TallaNex Administratorrechte.",
        E_INVALIDARG or FehlerKeinAbbild => "Windows kann diese Datei nicht als Laufwerk einbinden. Sie ist vermutlich kein gültiges ISO.",
        FehlerKomprimiert => "Die Datei ist komprimiert oder verschlüsselt (Explorer-Eigenschaft). Windows bindet so etwas nicht ein.",
        _ => $"Windows meldet Fehler {code} (0x{code:X8}) beim Einbinden."
    };

    /// <summary>
    /// Ein Abbild einbinden, bis das Laufwerk da ist. Rückgabe: (Volume, Laufwerksbuchstabe).
    /// Ist es schon angehängt, zählt das als Erfolg.
    /// </summary>
    private static (string Vol, string Buchstabe) Anhaengen(string pfad, bool vhd, int nr, char? buchstabe)
    {
        using var h = Oeffnen(pfad, vhd);
        bool selbstAngehaengt = false;
        // Attach parameters, 8 bytes: version and a reserved field. The memory is freed right
        // after the call.
        var vorgabe = Marshal.AllocHGlobal(8);
        try
        {
            Marshal.WriteInt32(vorgabe, 0, 1); // Version 1
            Marshal.WriteInt32(vorgabe, 4, 0); // reserviert
            // Permanent lifetime keeps the disk attached after the handle is closed. Optical
            // images are attached without an automatic letter, so the letter is chosen later in
            // AnhaengenRest.
            uint flags = ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY | ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME
                | (vhd ? 0 : ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER);
            uint code = AttachVirtualDisk(h, IntPtr.Zero,
                flags, 0, vorgabe, IntPtr.Zero);
            // An image that is already attached counts as success. In that case selbstAngehaengt
            // stays false, so a later failure does not detach a drive this call never attached.
            if (code != 0 && code != FehlerSchonAngehaengt) throw new Exception(Fehler(code, pfad));
            selbstAngehaengt = code == 0;
        }
        finally { Marshal.FreeHGlobal(vorgabe); }
        // If finding the volume or giving a letter fails, the disk is detached again, but only if
        // this call attached it.
        try { return AnhaengenRest(h, vhd, buchstabe); }
        catch
        {
            if (selbstAngehaengt) try { DetachVirtualDisk(h, 0, 0); } catch { }
            throw;
        }
    }

    private static (string Vol, string Buchstabe) AnhaengenRest(SafeFileHandle h, bool vhd, char? buchstabe)
    {
        string geraet = Physisch(h) ?? throw new Exception("Windows hat das Laufwerk nicht bereitgestellt.");
        // "\\.\PhysicalDrive12" -> Nummer 12
        uint disk = uint.TryParse(new string(geraet.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()), out var n) ? n : UInt32.MaxValue;

        string? vol = null;
        // Polls the volumes up to 60 times with 250 ms pauses, about 15 seconds, until one has the
        // disk's number and a matching device type.
        for (int i = 0; i < 60 && vol == null; i++)
        {
            foreach (var v in Hilfen.Volumes())
            {
                var nummer = Hilfen.Geraetenummer(v);
                if (nummer is not { } s || s.Item2 != disk) continue;
                // Optical images must appear as CD or DVD devices, and VHDs as disk devices.
                if (!vhd && s.Item1 is FILE_DEVICE_CD_ROM or FILE_DEVICE_CD_ROM_FILE_SYSTEM or FILE_DEVICE_DVD)
                { vol = v; break; }
                if (vhd && s.Item1 == FILE_DEVICE_DISK) { vol = v; break; }
            }
            if (vol == null) Thread.Sleep(250);
        }
        if (vol == null) throw new Exception("Windows hat das Abbild eingebunden, aber kein Laufwerk dafür angelegt. Bitte noch einmal versuchen.");

        var liste = Hilfen.Buchstaben(vol);
        // If the wished letter is not yet on the volume, it is mounted there if free. A taken
        // letter throws, and the caller's catch then detaches the disk.
        if (buchstabe is char w && !liste.Contains(w.ToString()))
        {
            // Der gewünschte Buchstabe fehlt noch: zuweisen, wenn er frei ist.
            if (Hilfen.BelegteBuchstaben().Contains(w))
                throw new Exception($"Der Buchstabe {buchstabe} ist belegt.");
            Zuweisen(vol, w); liste = Hilfen.Buchstaben(vol);
        }
        if (liste.Count == 0)
        {
            // kein Buchstabe: den ersten freien nehmen
            char frei = Enumerable.Range(68, 23).Select(x => (char)x).FirstOrDefault(c => !Hilfen.BelegteBuchstaben().Contains(c));
            if (frei != default) { Zuweisen(vol, frei); liste = Hilfen.Buchstaben(vol); }
        }
        // Returns the volume's first letter, or "" if none could be given.
        string zugewiesen = liste.FirstOrDefault() ?? "";
        if (zugewiesen != "")
            SHChangeNotify(SHCNE_DRIVEADD, SHCNF_PATHW, zugewiesen + ":\\", IntPtr.Zero);
        return (vol, zugewiesen);
    }

    /// <summary>Dem Volume einen Buchstaben zuweisen; seine bisherigen Buchstaben werden vorher entfernt.</summary>
    private static void Zuweisen(string vol, char buchstabe)
    {
        // Every current letter of the volume is removed first, so the volume ends up with only the
        // new letter.
        foreach (var a in Hilfen.Buchstaben(vol))
            Hilfen.DeleteVolumeMountPoint(a + ":\\");

        // The volume name is passed with a trailing backslash, as SetVolumeMountPoint expects.
        if (!Hilfen.SetVolumeMountPoint(buchstabe + ":\\",
                vol.EndsWith("\\") ? vol : vol + "\\"))
            throw new Exception($"Windows hat den Buchstaben {buchstabe} nicht vergeben " +
                $"(Fehler {Marshal.GetLastWin32Error()}).");
    }

    private static string? Physisch(SafeFileHandle h)
    {
        // The size is given in bytes: 1024 bytes fit the 512 UTF-16 characters of the buffer.
        uint groesse = 1024;
        var sb = new StringBuilder(512);
        // Any nonzero result gives null. Eingebunden and IstEingebunden use this as the sign that
        // a disk is not attached.
        return GetVirtualDiskPhysicalPath(h, ref groesse, sb) == 0 ? sb.ToString() : null;
    }

    private static void Abhaengen(string pfad, bool vhd)
    {
        // A missing file counts as already detached.
        if (!File.Exists(pfad)) return;
        using var h = Oeffnen(pfad, vhd);
        uint code = DetachVirtualDisk(h, 0, 0);
        // The "not attached" code also counts as success.
        if (code != 0 && code != FehlerNichtAngehaengt)
            throw new Exception(Fehler(code, pfad));
    }

    /// <summary>Ist das Abbild gerade in Windows eingebunden? Angehängt ist, wessen physischer Pfad sich abfragen lässt.</summary>
    private static bool Eingebunden(JsonObject f)
    {
        // A record without an image, or whose file is gone, counts as not attached. So does any
        // failure to open the file.
        string iso = (string?)f["iso"] ?? "";
        if (iso == "" || !File.Exists(iso)) return false;
        try
        {
            using var h = Oeffnen(iso, (bool?)f["vhd"] ?? false);
            return Physisch(h) != null;
        }
        catch { return false; }
    }

    public static bool IstEingebunden(string pfad, bool vhd = false)
    {
        // Same test for a bare path. Without the flag the file is opened as an ISO.
        try { using var h = Oeffnen(pfad, vhd); return Physisch(h) != null; }
        catch { return false; }
    }
}
