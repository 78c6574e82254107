using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TallaNex.Kern;

/// <summary>
/// Albumcover aus dem Netz, <b>ganz ohne Schlüssel</b>: Deezer, iTunes und das
/// Cover Art Archive (MusicBrainz). Reihenfolge: Merker → Treffer aus den
/// Quellen → im Merker ablegen. Trefferlosigkeit wird 30 Tage gemerkt (.nix),
/// Netzfehler nicht.
/// </summary>
public static class CoverOnline
{
    private static HttpClient Neu()
    {
        var h = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All
        }) { Timeout = TimeSpan.FromSeconds(12) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("TallaNex/0.3.7 ( https://burner.example )");
        return h;
    }

    private static readonly HttpClient http = Neu();

    public static string Ordner => Hilfen.Ordner(Path.Combine(Hilfen.Lokal, "cover"));

    /// <summary>
    /// Vorschläge, die auf eine Entscheidung warten – in einem eigenen
    /// Unterordner, getrennt von den gemerkten Treffern.
    /// </summary>
    public static string KandidatenOrdner => Hilfen.Ordner(Path.Combine(Ordner, "auswahl"));

    private static readonly Regex Klammern = new(@"\s*[\(\[\{][^\)\]\}]*[\)\]\}]", RegexOptions.Compiled);
    private static readonly Regex Zusatz = new(@"\s+-\s+(.*\b(remaster(ed)?|edit|version|mix|live|mono|stereo|explicit|deluxe|bonus|single|demo|acoustic)\b.*)$",
                                               RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Mitwirkende = new(@"\s*(\bfeat\.|\bfeat\b|\bft\.|\bft\b|\bfeaturing\b|\bw/|\s+with\s|\bvs\.|\s+vs\s).*$",
                                                    RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Nummer = new(@"^\s*\d{1,3}\s*[-._)]\s*", RegexOptions.Compiled);

    /// <summary>Hauptkünstler zum Suchen und für den Cache-Schlüssel.</summary>
    public static string Haupt(string kuenstler)
    {
        var s = Klammern.Replace(kuenstler ?? "", " ").Trim();
        var h = Mitwirkende.Replace(s, "").Trim();
        // If stripping the featured artists leaves fewer than two characters, the unstripped name
        // is used so that a name such as "W/..." does not vanish.
        return h.Length >= 2 ? h : s;
    }

    /// <summary>Der Titel ohne Zusätze, die den Suchtreffer verrutschen lassen.</summary>
    public static string Sauber(string s)
    {
        // Alles in Klammern raus, etwa „(Explicit Version)" oder „(Remastered)".
        s = Klammern.Replace(s ?? "", " ");
        // Zusätze nach einem Bindestrich („Song - 2013 Remaster") raus.
        s = Zusatz.Replace(s, "");
        // Alles ab „feat." / „ft." raus.
        s = Regex.Replace(s, @"\s+(feat\.?|ft\.?|featuring)\s.*$", "", RegexOptions.IgnoreCase);
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>Kleingeschrieben ohne Akzente und Sonderzeichen.</summary>
    public static string Norm(string s)
    {
        // "&" becomes "and" so "Simon & Garfunkel" and "Simon and Garfunkel" normalise the same;
        // apostrophes are dropped without a space so "don't" stays one word.
        s = (s ?? "").ToLowerInvariant().Replace("&", " and ").Replace("'", "").Replace("’", "");
        // Decomposition splits accented letters into base letter plus mark; skipping the marks
        // turns "é" into "e".
        var zerlegt = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(zerlegt.Length);
        foreach (var c in zerlegt)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        // „the" zählt nicht, ein einzelnes „ß" wird zu „ss".
        IEnumerable<string> woerter = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x != "the")
            .Select(x => x == "ß" ? "ss" : x);
        return string.Join(' ', woerter);
    }

    /// <summary>Wie nah Gemerktes und Gefundenes sind: 0 bis 1.</summary>
    public static double Aehnlich(string a, string b)
    {
        a = Norm(a);
        b = Norm(b);
        if (a == "" || b == "") return 0;
        if (a == b) return 1;
        // Nur anders gesetzte Leerzeichen: fast gleich.
        if (a.Replace(" ", "") == b.Replace(" ", "")) return 0.97;
        if (a.Contains(b) || b.Contains(a)) return 0.88;
        var mengeA = a.Split(' ').ToHashSet();
        var mengeB = b.Split(' ').ToHashSet();
        var gemeinsam = mengeA.Count(mengeB.Contains);
        // Jaccard index of the word sets. Example: "blue moon" against "blue sky" shares 1 of 3
        // distinct words, giving 0.33.
        double wortAehnlich = (double)gemeinsam / (mengeA.Count + mengeB.Count - gemeinsam);
        // Distance is measured on at most 80 characters each while dividing by the full length, so
        // very long strings score higher than their true edit ratio.
        double zeichenAehnlich = 1.0 - (double)Abstand(a, b) / Math.Max(a.Length, b.Length);
        return Math.Max(wortAehnlich, zeichenAehnlich);
    }

    /// <summary>
    /// Levenshtein distance with a single row; "oben" holds the diagonal value from the previous
    /// row before it is overwritten.
    /// </summary>
    private static int Abstand(string a, string b)
    {
        // Capping at 80 bounds the work to 80 × 80 cells per comparison.
        if (a.Length > 80) a = a[..80];
        if (b.Length > 80) b = b[..80];
        var zeile = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) zeile[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var oben = zeile[0];
            zeile[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var alt = zeile[j];
                zeile[j] = Math.Min(Math.Min(zeile[j] + 1, zeile[j - 1] + 1), oben + (a[i - 1] == b[j - 1] ? 0 : 1));
                oben = alt;
            }
        }
        return zeile[b.Length];
    }

    /// <summary>
    /// „04 - Kano - Mit jedem Herzschlag2.mp3" → (Kano, Mit jedem Herzschlag2).
    /// Ohne Trennzeichen wird der ganze Name zum Titel.
    /// </summary>
    public static (string Kuenstler, string Titel) AusDateiname(string pfad)
    {
        var stamm = Nummer.Replace(Path.GetFileNameWithoutExtension(pfad), "");
        var teile = stamm.Split(" - ", 2);
        // Only the first " - " splits, so a hyphen inside the title stays in the title.
        return teile.Length == 2 ? (teile[0].Trim(), teile[1].Trim()) : ("", stamm.Trim());
    }

    // „v2" trennt die Schlüssel von älteren Einträgen.
    private static string Schluessel(string kuenstler, string album, string titel)
    {
        // The album wins over the title in the key, so all tracks of one album share one cover
        // file; the title only counts when the album normalises to empty. The "a:" and "t:"
        // prefixes keep an album and a title with equal text apart.
        var klartext = "v2|" + Norm(Haupt(kuenstler)) + "|"
                 + (Norm(Sauber(album)) is { Length: > 0 } a ? "a:" + a : "t:" + Norm(Sauber(titel)));
        // Twenty hex characters are the first 80 bits of the SHA-1; the key is only a file name,
        // not a security measure.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(klartext)))[..20].ToLowerInvariant();
    }

    /// <summary>Treffer aus dem Merker, null wenn nichts gemerkt ist.</summary>
    public static string? Gemerkt(string kuenstler, string album, string titel)
    {
        // Returns "" rather than null so Holen treats unsearchable input as a remembered miss and
        // never goes to the network for it.
        if (Haupt(kuenstler) == "" || (album.Trim() == "" && titel.Trim() == "")) return "";
        var schluessel = Schluessel(kuenstler, album, titel);
        var datei = Path.Combine(Ordner, schluessel + ".jpg");
        if (File.Exists(datei)) return datei;
        // Gemerkte Trefferlosigkeit gilt 30 Tage, danach wird erneut gesucht.
        var nix = Path.Combine(Ordner, schluessel + ".nix");
        // A .nix file older than 30 days falls through to null, so the next Holen searches again
        // and overwrites it or stores a .jpg.
        if (File.Exists(nix) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(nix)).TotalDays < 30d) return "";
        return null;
    }

    public static void Aufraeumen()
    {
        try
        {
            // Vorschlagsbilder, die älter als ein Tag sind, gehen weg.
            foreach (var f in Directory.EnumerateFiles(KandidatenOrdner))
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalHours > 24) Hilfen.Weg(f);
            // Tempdateien, die ein abgebrochenes Holen hinterlässt, gehören
            // weggeräumt.
            foreach (var f in Directory.EnumerateFiles(Ordner, "*.neu")) Hilfen.Weg(f);
            // Trefferlosigkeit ohne „v2"-Kennung stammt aus älteren Schlüsseln.
            foreach (var f in Directory.EnumerateFiles(Ordner, "*.nix"))
                if (!File.ReadAllText(f).StartsWith("v2")) Hilfen.Weg(f);
        }
        catch { }
    }

    /// <summary>Bewertet jeden Treffer gegen das, was die Datei meint.</summary>
    private static int Punkte(string k, string al, string ti, string kGefunden, string alGefunden, string tiGefunden)
    {
        // Der gefundene Künstler zählt auch ohne seinen Nachzug.
        var kPunkte = Math.Max(Aehnlich(k, kGefunden), Aehnlich(k, Haupt(kGefunden)));
        // Unter 55 Prozent Künstlerähnlichkeit ist es kein Treffer.
        if (kPunkte < 0.55) return 0;
        // Album and title are passed in already cleaned; only the found side is cleaned here. An
        // empty side counts as 0, so a hit with only a matching artist tops out at 45 points.
        var alPunkte = al != "" && alGefunden != "" ? Aehnlich(al, Sauber(alGefunden)) : 0d;
        var tiPunkte = ti != "" && tiGefunden != "" ? Aehnlich(ti, Sauber(tiGefunden)) : 0d;
        // Ein passender Titel zählt 95 Prozent eines passenden Albums.
        var alTiPunkte = Math.Max(alPunkte, tiPunkte * 0.95);
        // Artist weighs 45 percent and the best of album or title 55 percent. Example: artist 1.0,
        // album 0.88 gives round(100 × (0.45 + 0.484)) = 93.
        return (int)Math.Round(100d * (0.45 * kPunkte + 0.55 * alTiPunkte));
    }

    private static async Task<JsonNode?> Json(string url, CancellationToken abbruch)
    {
        using var anf = new HttpRequestMessage(HttpMethod.Get, url);
        anf.Headers.Accept.ParseAdd("application/json");
        using var antwort = await http.SendAsync(anf, abbruch);
        antwort.EnsureSuccessStatusCode();
        return JsonNode.Parse(await antwort.Content.ReadAsStringAsync(abbruch));
    }

    /// <summary>
    /// Setzt einen Suchbegriff in Anführungszeichen; Backslash und
    /// Anführungszeichen darin werden zu Leerzeichen.
    /// </summary>
    private static string Q(string s) => "\"" + s.Replace("\\", " ").Replace("\"", " ").Trim() + "\"";

    private static async Task<List<Kandidat>> Deezer(string k, string al, string ti, CancellationToken abbruch)
    {
        var kandidaten = new List<Kandidat>();
        void NimmAuf(JsonNode? j)
        {
            if (j?["error"] is not null) throw new HttpRequestException("deezer");
            foreach (var e in j?["data"] as JsonArray ?? [])
            {
                if (e is not JsonObject o) continue;
                // cover_xl ist das größte Bild, sonst cover_big.
                var url = (string?)o["cover_xl"] ?? (string?)o["cover_big"];
                if (string.IsNullOrEmpty(url)) continue;
                // Album search hits are scored without a title, since an album result carries
                // none.
                kandidaten.Add(new Kandidat(url, "Deezer", (string?)o["artist"]?["name"] ?? "",
                    (string?)o["title"] ?? "", Punkte(k, al, "", (string?)o["artist"]?["name"] ?? "", (string?)o["title"] ?? "", "")));
            }
        }
        if (al != "")
        {
            NimmAuf(await Json("https://api.deezer.com/search/album?limit=10&q=" + Uri.EscapeDataString(
                "artist:" + Q(k) + " album:" + Q(al)), abbruch));
            // The free search only runs if the field search found nothing at 75 points or more,
            // saving a request on good hits.
            if (!kandidaten.Any(x => x.Punkte >= 75))
                NimmAuf(await Json("https://api.deezer.com/search/album?limit=10&q=" + Uri.EscapeDataString(k + " " + al), abbruch));
        }
        if (ti != "" && !kandidaten.Any(x => x.Punkte >= 75))
        {
            // Über die Titelsuche zählt das Albumcover des Treffers – erst die
            // Feldsuche, dann die freie Suche.
            void NimmAufTitel(JsonNode? j)
            {
                if (j?["error"] is not null) throw new HttpRequestException("deezer");
                foreach (var e in j?["data"] as JsonArray ?? [])
                {
                    if (e is not JsonObject o) continue;
                    var url = (string?)o["album"]?["cover_xl"] ?? (string?)o["album"]?["cover_big"];
                    if (string.IsNullOrEmpty(url)) continue;
                    var album = (string?)o["album"]?["title"] ?? "";
                    kandidaten.Add(new Kandidat(url, "Deezer", (string?)o["artist"]?["name"] ?? "",
                        album, Punkte(k, al, ti, (string?)o["artist"]?["name"] ?? "", album, (string?)o["title"] ?? "")));
                }
            }
            NimmAufTitel(await Json("https://api.deezer.com/search?limit=10&q=" + Uri.EscapeDataString(
                "artist:" + Q(k) + " track:" + Q(ti)), abbruch));
            if (!kandidaten.Any(x => x.Punkte >= 75))
                NimmAufTitel(await Json("https://api.deezer.com/search?limit=10&q=" + Uri.EscapeDataString(k + " " + ti), abbruch));
        }
        return kandidaten;
    }

    private static async Task<List<Kandidat>> Itunes(string k, string al, string ti, CancellationToken abbruch)
    {
        var kandidaten = new List<Kandidat>();
        async Task SucheUndNimmAuf(string begriff, string art)
        {
            var erg = await Json("https://itunes.apple.com/search?media=music&entity=" + art
                                 + "&limit=10&term=" + Uri.EscapeDataString(begriff), abbruch);
            foreach (var e in erg?["results"] as JsonArray ?? [])
            {
                if (e is not JsonObject o) continue;
                var url = (string?)o["artworkUrl100"];
                if (string.IsNullOrEmpty(url)) continue;
                // The 100x100bb part of the artwork address is rewritten to request a 600 pixel
                // version of the same picture.
                url = url.Replace("100x100bb", "600x600bb");
                var kGef = (string?)o["artistName"] ?? "";
                var alGef = (string?)o["collectionName"] ?? "";
                kandidaten.Add(new Kandidat(url, "iTunes", kGef, alGef,
                    art == "album" ? Punkte(k, al, "", kGef, alGef, "")
                                   : Punkte(k, al, ti, kGef, alGef, (string?)o["trackName"] ?? "")));
            }
        }
        if (al != "")
        {
            await SucheUndNimmAuf(k + " " + al, "album");
        }
        if (ti != "" && !kandidaten.Any(x => x.Punkte >= 75))
        {
            // Über das Lied kommt das Cover des Albums, zu dem es gehört.
            await SucheUndNimmAuf(k + " " + ti, "song");
        }
        return kandidaten;
    }

    /// <summary>
    /// MusicBrainz liefert die Release-Group, das Bild kommt aus dem Cover
    /// Art Archive. Anfragen gehen einzeln und mit gut einer Sekunde Abstand raus.
    /// </summary>
    private static readonly SemaphoreSlim mbReihe = new(1, 1);
    private static DateTime mbLetzte = DateTime.MinValue;

    private static async Task<List<Kandidat>> MusicBrainz(string k, string al, string ti, CancellationToken abbruch)
    {
        var begriff = al != ""
            ? "artist:" + Q(k) + " AND release:" + Q(al)
            : "artist:" + Q(k) + " AND recording:" + Q(ti);
        var art = al != "" ? "release" : "recording";
        var feld = al != "" ? "releases" : "recordings";
        await mbReihe.WaitAsync(abbruch);
        JsonNode? erg;
        try
        {
            // Holding the semaphore across the delay and the request keeps MusicBrainz calls
            // strictly one at a time, and at least 1100 ms apart measured from the end of the
            // previous call. Example: last call ended 400 ms ago, so this one waits 700 ms.
            var rest = 1100 - (DateTime.UtcNow - mbLetzte).TotalMilliseconds;
            if (rest > 0) await Task.Delay((int)rest, abbruch);
            mbLetzte = DateTime.UtcNow;
            erg = await Json($"https://musicbrainz.org/ws/2/{art}/?query={Uri.EscapeDataString(begriff)}&fmt=json&limit=8", abbruch);
            // Set again after the reply so the gap counts from the end of a slow request, not only
            // its start.
            mbLetzte = DateTime.UtcNow;
        }
        finally { mbReihe.Release(); }
        var kandidaten = new List<Kandidat>();
        foreach (var e in erg?[feld] as JsonArray ?? [])
        {
            if (e is not JsonObject o) continue;
            var punkte = (int?)o["score"] ?? 0;
            // MusicBrainz's own score below 80 drops the hit before local scoring; the final value
            // is the lower of both scores.
            if (punkte < 80) continue;
            var kGef = (string?)o["artist-credit"]?[0]?["name"] ?? k;
            if (art == "release")
            {
                var gruppe = (string?)o["release-group"]?["id"];
                if (gruppe is { Length: > 0 })
                    kandidaten.Add(new Kandidat("https://coverartarchive.org/release-group/" + gruppe + "/front-500", "MusicBrainz", kGef, (string?)o["title"] ?? "",
                        Math.Min(punkte, Punkte(k, al, "", kGef, (string?)o["title"] ?? "", "") + 5)));
            }
            else
            {
                // Only the first three releases of a recording are used, and the return below keeps at
                // most four unique picture addresses.
                foreach (var r in (o["releases"] as JsonArray ?? []).OfType<JsonObject>().Take(3))
                {
                    var gruppe = (string?)r["release-group"]?["id"];
                    if (gruppe is { Length: > 0 })
                        kandidaten.Add(new Kandidat("https://coverartarchive.org/release-group/" + gruppe + "/front-500", "MusicBrainz", kGef, (string?)r["title"] ?? "",
                            Math.Min(punkte, Punkte(k, al, ti, kGef, (string?)r["title"] ?? "", (string?)o["title"] ?? ""))));
                }
            }
        }
        return kandidaten.GroupBy(x => x.Url).Select(g => g.First()).Take(4).ToList();
    }

    /// <summary>
    /// Lädt ein Bild. Nur JPEG oder PNG mit mehr als 200 Bytes gilt,
    /// sonst null.
    /// </summary>
    public static async Task<byte[]?> Bild(string url, CancellationToken abbruch)
    {
        using var anf = new HttpRequestMessage(HttpMethod.Get, url);
        anf.Headers.Accept.ParseAdd("image/*");
        using var antwort = await http.SendAsync(anf, abbruch);
        if (!antwort.IsSuccessStatusCode) return null;
        var bytes = await antwort.Content.ReadAsByteArrayAsync(abbruch);
        // Checks the first two bytes for the JPEG and PNG signatures; error pages and tiny
        // placeholders below 201 bytes are refused.
        return bytes.Length > 200 && ((bytes[0] == 0xFF && bytes[1] == 0xD8) || (bytes[0] == 0x89 && bytes[1] == 0x50)) ? bytes : null;
    }

    /// <summary>
    /// Die Vorschaubilder der Alternativen-Wahl: liegen gleich auf der Platte,
    /// damit ein zweiter Aufruf ohne Netzanfrage auskommt.
    /// </summary>
    public static async Task<string?> Vorschau(string url, CancellationToken abbruch)
    {
        var ziel = Path.Combine(KandidatenOrdner, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)))[..20].ToLowerInvariant() + ".jpg");
        // The preview file name is derived from the address, so the same address is fetched only
        // once until Aufraeumen deletes it after 24 hours.
        if (File.Exists(ziel)) return ziel;
        var bytes = await Bild(url, abbruch);
        if (bytes == null) return null;
        // Erst ganz geschrieben kommt das Bild unter seinen Namen, sonst gälte ein halbes als Vorschau.
        await File.WriteAllBytesAsync(ziel + ".neu", bytes, abbruch);
        File.Move(ziel + ".neu", ziel, true);
        return ziel;
    }

    /// <summary>
    /// Liefert den Pfad des Coverbildes oder null. Deezer und iTunes werden
    /// parallel gefragt, MusicBrainz nur, wenn beide keinen Treffer ab 75
    /// Punkten gebracht haben.
    /// </summary>
    public static async Task<string?> Holen(string kuenstler, string album, string titel, CancellationToken abbruch = default, bool mitMusicBrainz = true)
    {
        var gemerkt = Gemerkt(kuenstler, album, titel);
        // An empty string from Gemerkt means "known miss or nothing to search", which callers
        // receive as null, the same as a fresh miss.
        if (gemerkt != null) return gemerkt == "" ? null : gemerkt;
        var schluessel = Schluessel(kuenstler, album, titel);
        var ziel = Path.Combine(Ordner, schluessel + ".jpg");
        try
        {
            var (treffer, netzFehler) = await Suchen(kuenstler, album, titel, mitMusicBrainz, abbruch);
            // Only the four best hits of 62 points or more are tried, in the descending order
            // Suchen returns.
            foreach (var t in treffer.Where(x => x.Punkte >= 62).Take(4))
            {
                byte[]? bytes;
                try { bytes = await Bild(t.Url, abbruch); }
                catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { throw; }
                catch { netzFehler = true; continue; }
                if (bytes != null)
                {
                    // Erst in eine Tempdatei, dann an den endgültigen Platz.
                    var tmp = ziel + ".neu";
                    // Writing to .neu first means a cancelled or failed write never leaves a half
                    // image under the .jpg name that Gemerkt would accept; Aufraeumen removes
                    // leftover .neu files.
                    await File.WriteAllBytesAsync(tmp, bytes, abbruch);
                    File.Move(tmp, ziel, true);
                    return ziel;
                }
            }
            // Only a clean search with every source asked may be remembered as a miss; a network
            // error or a run without MusicBrainz could have missed a real cover, so no .nix is
            // written then.
            if (!netzFehler && mitMusicBrainz)
                File.WriteAllText(Path.Combine(Ordner, schluessel + ".nix"), "v2 " + DateTime.UtcNow.ToString("o"));
            return null;
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Was der Nutzer aus der Vorschau gewählt hat, landet im Merker wie ein
    /// selbst geholtes Cover.
    /// </summary>
    public static void Merken(string kuenstler, string album, string titel, byte[] bild)
    {
        if (Haupt(kuenstler) == "" || (album.Trim() == "" && titel.Trim() == "")) return;
        var schluessel = Schluessel(kuenstler, album, titel);
        File.WriteAllBytes(Path.Combine(Ordner, schluessel + ".jpg"), bild);
        // A chosen cover replaces any remembered miss for the same key, otherwise the .nix file
        // would outlive the decision.
        Hilfen.Weg(Path.Combine(Ordner, schluessel + ".nix"));
    }

    public sealed record Kandidat(string Url, string Quelle, string Kuenstler, string Album, int Punkte);

    /// <summary>
    /// Alle Treffer ab 50 Punkten, ohne doppelte Adressen und nach Wertung
    /// sortiert – als Liste, damit der Nutzer wählen kann.
    /// </summary>
    public static async Task<(List<Kandidat> Treffer, bool Netzfehler)> Suchen(string kuenstler, string album, string titel, bool mitMusicBrainz, CancellationToken abbruch)
    {
        var k = Haupt(kuenstler);
        var al = Sauber(album);
        var ti = Sauber(titel);
        if (k == "" || (al == "" && ti == "")) return ([], false);
        var netzFehler = false;

        async Task<List<Kandidat>> Versuch(Func<Task<List<Kandidat>>> f)
        {
            try { return await f(); }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { throw; }
            catch { netzFehler = true; return []; }
        }

        var deezerTask = Versuch(() => Deezer(k, al, ti, abbruch));
        var itunesTask = Versuch(() => Itunes(k, al, ti, abbruch));
        // Deezer and iTunes run in parallel; reading Result afterwards cannot block because both
        // tasks are finished.
        await Task.WhenAll(deezerTask, itunesTask);
        var alle = deezerTask.Result.Concat(itunesTask.Result).ToList();
        if (mitMusicBrainz && !alle.Any(x => x.Punkte >= 75))
            alle.AddRange(await Versuch(() => MusicBrainz(k, al, ti, abbruch)));
        // Duplicate addresses keep their first entry, Deezer before iTunes before MusicBrainz,
        // before sorting by points.
        return ([.. alle.Where(x => x.Punkte >= 50)
            .GroupBy(x => x.Url).Select(g => g.First())
            .OrderByDescending(x => x.Punkte)], netzFehler);
    }
}
