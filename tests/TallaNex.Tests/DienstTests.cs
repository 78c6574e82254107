/*
 * Tests for Dienst as the page reaches it. Each request is a JSON line {id, m, p} passed to
 * Dienst.Aufruf. Each reply is parsed and must echo the id, carrying ok, fehler on failure and d
 * with the result. Events raised through Dienst.Ereignis are parsed into a shared list that tests
 * poll for progress and vorgang messages. TestHost stands in for the window: it answers every
 * dialog with the preset Auswahl and records opened paths. Each instance builds a Dienst over its
 * own temporary data folder and calls Aufraeumen before deleting it.
 */
using System.Text;
using System.Text.Json.Nodes;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>Die Aufträge der Seite, wie sie Dienst.Aufruf erreichen.</summary>
[Collection("Medienserver")]
public sealed class DienstTests : IDisposable
{
    /// <summary>Das Fenster, wie es die Tests brauchen: Dialoge liefern, was vorgegeben ist.</summary>
    private sealed class TestHost : IHost
    {
        /// <summary>
        /// Every path passed to Oeffnen, so a test can see what Dienst asked the window to open.
        /// </summary>
        public readonly List<string> Geoeffnet = new();
        /// <summary>
        /// The preset answer for all dialogs. Single-path dialogs return its first entry, and null
        /// stands for a cancelled dialog.
        /// </summary>
        public string[]? Auswahl;
        public bool AutostartAn { get; private set; }
        public void Kontextmenue() { }
        public void Oeffnen(string ziel) => Geoeffnet.Add(ziel);
        public void Autostart(bool an) => AutostartAn = an;
        public string[]? DateienWaehlen(string filter, bool mehrere) => Auswahl;
        public string? Speichern(string filter, string vorschlag) => Auswahl?.FirstOrDefault();
        public string[]? InhaltWaehlen(string filter, string vorschlag) => Auswahl;
        public string[]? OrdnerWaehlenMehrere(string vorschlag) => Auswahl;
        public string? OrdnerWaehlen(string vorschlag) => Auswahl?.FirstOrDefault();
    }

    private readonly string ordner = Path.Combine(Path.GetTempPath(), "tn-dienst-" + Guid.NewGuid().ToString("N"));
    private readonly TestHost host = new();
    private readonly Dienst dienst;
    private readonly List<JsonObject> ereignisse = new();
    /// <summary>
    /// Request id counter, raised atomically so overlapping Senden calls get distinct ids.
    /// </summary>
    private int id;

    public DienstTests()
    {
        Directory.CreateDirectory(ordner);
        dienst = new Dienst(Path.Combine(ordner, "daten"), host);
        // Events can arrive on other threads, so the handler adds under a lock; readers take a
        // snapshot with ToArray.
        dienst.Ereignis += e => { lock (ereignisse) ereignisse.Add(JsonNode.Parse(e)!.AsObject()); };
    }

    public void Dispose()
    {
        // Aufraeumen runs before the folder is deleted.
        dienst.Aufraeumen();
        try { Directory.Delete(ordner, true); } catch { }
    }

    private string Pfad(string name) => Path.Combine(ordner, name);

    /// <summary>Eine Nachricht wie von der Seite; die Antwortzeile zerlegt.</summary>
    private async Task<JsonObject> Senden(string m, JsonObject? p = null)
    {
        int nr = Interlocked.Increment(ref id);
        var roh = new JsonObject { ["id"] = nr, ["m"] = m, ["p"] = p ?? new JsonObject() }.ToJsonString();
        // The reply must carry the same id as the request.
        var antwort = JsonNode.Parse(await dienst.Aufruf(roh))!.AsObject();
        Assert.Equal(nr, (int)antwort["id"]!);
        return antwort;
    }

    private async Task<JsonNode?> Ok(string m, JsonObject? p = null)
    {
        var a = await Senden(m, p);
        // On failure the fehler text becomes the assertion message. The returned d may be null.
        Assert.True((bool)a["ok"]!, (string?)a["fehler"]);
        return a["d"];
    }

    private string Ton(string name, int sekunden = 2)
    {
        var f = Pfad(name);
        // ffmpeg's lavfi sine source gives a 440 Hz tone with title Ton and artist Test; the
        // container follows the file extension.
        MedienDateien.Ff("-f", "lavfi", "-i", $"sine=frequency=440:duration={sekunden}", "-metadata", "title=Ton", "-metadata", "artist=Test", f);
        return f;
    }

    private string Video(string name, int sekunden = 2)
    {
        var f = Pfad(name);
        // A test-pattern video with a sine track, encoded as H.264 in yuv420p plus AAC. -shortest
        // ends the file with the shorter stream.
        MedienDateien.Ff("-f", "lavfi", "-i", $"testsrc=size=320x240:rate=25:duration={sekunden}", "-f", "lavfi", "-i", $"sine=duration={sekunden}",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", f);
        return f;
    }

    /// <summary>
    /// The cast to JsonNode? selects the implicit string conversion, so each string becomes a JSON
    /// value.
    /// </summary>
    private static JsonArray Arr(params string[] s) => new(s.Select(x => (JsonNode?)x).ToArray());

    // ---------- die Regeln des Verteilers ----------

    [Fact]
    public async Task UnbekannterAuftragUndKeinJson()
    {
        var a = await Senden("gibtEsNicht");
        Assert.False((bool)a["ok"]!);
        // An unknown command still gets a reply, with ok false and the command name in fehler.
        Assert.Contains("gibtEsNicht", (string)a["fehler"]!);

        var b = JsonNode.Parse(await dienst.Aufruf("kein json"))!;
        // Input that is not JSON has no id to echo, so the reply uses id 0.
        Assert.Equal(0, (int)b["id"]!);
        Assert.False((bool)b["ok"]!);
    }

    [Fact]
    public async Task ZweiterVorgangWirdAbgelehntUndAbbrechenBeendetDenErsten()
    {
        // Ein Ordner mit viel Inhalt, damit das Packen lange genug läuft.
        var quelle = Directory.CreateDirectory(Pfad("viel")).FullName;
        // The seed is fixed. Random bytes do not compress, so packing 40 files of 2 MiB each (2 <<
        // 20 = 2,097,152 bytes), about 80 MiB in all, runs long enough to be interrupted.
        var zufall = new Random(1);
        for (int i = 0; i < 40; i++)
        {
            var b = new byte[2 << 20];
            zufall.NextBytes(b);
            File.WriteAllBytes(Path.Combine(quelle, $"d{i}.bin"), b);
        }
        // This call is not awaited, so the first packing job keeps running while the test
        // continues.
        var erster = Senden("packen", new() { ["ziel"] = Pfad("viel.zip"), ["format"] = "zip", ["stufe"] = 3, ["dateien"] = Arr(quelle) });
        // warten, bis der Vorgang gemeldet ist
        for (int i = 0; i < 200 && !ereignisse.ToArray().Any(e => (string?)e["e"] == "vorgang"); i++) await Task.Delay(10);

        var zweiter = await Senden("packen", new() { ["ziel"] = Pfad("zwei.zip"), ["format"] = "zip", ["dateien"] = Arr(quelle) });
        Assert.False((bool)zweiter["ok"]!);
        // While a job runs, a second one is refused with an error containing schon ein Vorgang.
        Assert.Contains("schon ein Vorgang", (string)zweiter["fehler"]!);

        await Ok("abbrechen");
        // Only after abbrechen does the first reply arrive, failing with Abgebrochen.; a vorgang
        // event then reports läuft false.
        var a = await erster;
        Assert.False((bool)a["ok"]!);
        Assert.Equal("Abgebrochen.", (string)a["fehler"]!);
        Assert.Contains(ereignisse.ToArray(), e => (string?)e["e"] == "vorgang" && (bool?)e["d"]!["läuft"] == false);
    }

    // ---------- Einstellungen ----------

    [Fact]
    public async Task EinstellungenSetzenUndLesen()
    {
        // einstSetzen stores one key and value, sprache sets the language, and startEinst returns
        // both.
        await Ok("einstSetzen", new() { ["k"] = "design", ["v"] = "hell" });
        await Ok("sprache", new() { ["sprache"] = "en" });
        var e = (await Ok("startEinst"))!;
        Assert.Equal("hell", (string)e["design"]!);
        Assert.Equal("en", (string)e["sprache"]!);
        // Schalter returns the given default for a key that was never set.
        Assert.True(dienst.Schalter("gibtEsNicht", true));
    }

    // ---------- Abbilder, ISO, Ordner ----------

    [Fact]
    public async Task IsoSchreibenOeffnenEntpackenUndKopieren()
    {
        var quelle = Directory.CreateDirectory(Pfad("inhalt")).FullName;
        File.WriteAllText(Path.Combine(quelle, "a.txt"), "Hallo");
        Directory.CreateDirectory(Path.Combine(quelle, "unter"));
        File.WriteAllText(Path.Combine(quelle, "unter", "b.txt"), "Welt");
        // One part: the source folder, placed as inhalt in the target. DeepClone is needed below
        // because a JsonNode that already has a parent cannot be added to another object.
        var teile = new JsonArray(new JsonObject { ["ziel"] = "inhalt", ["quelle"] = quelle });

        var iso = Pfad("neu.iso");
        var d = (await Ok("isoSchreiben", new() { ["teile"] = teile.DeepClone(), ["ziel"] = iso, ["name"] = "TEST" }))!;
        Assert.True((long)d["bytes"]! > 0);

        var art = (await Ok("abbildErkennen", new() { ["pfad"] = iso }))!;
        Assert.Equal("daten", (string)art["art"]!);

        var inhalt = (await Ok("abbildOeffnen", new() { ["pfad"] = iso }))!;
        // Entries are listed with forward slashes, and the part's target name is the first
        // segment.
        Assert.Contains(inhalt["eintraege"]!.AsArray(), x => (string)x!["pfad"]! == "inhalt/unter/b.txt");

        var raus = Pfad("raus");
        // No pfad is sent, so the call works on the image opened just before. nur limits it to the
        // inhalt/unter subtree, which holds one file.
        var e = (await Ok("abbildEntpacken", new() { ["ziel"] = raus, ["nur"] = Arr("inhalt/unter") }))!;
        Assert.Equal(1, (int)e["dateien"]!);
        // Die Pfade im Abbild tragen Windows-Trenner; hier zählt nur, was ankommt.
        Assert.Equal("Welt", File.ReadAllText(Assert.Single(Directory.GetFiles(raus, "*", SearchOption.AllDirectories))));

        var kopie = Pfad("kopie");
        var k = (await Ok("kopieren", new() { ["teile"] = teile.DeepClone(), ["ziel"] = kopie }))!;
        // kopieren copies the same part into a folder: a.txt and unter/b.txt.
        Assert.Equal(2, (int)k["dateien"]!);
        Assert.Contains("Hallo", Directory.GetFiles(kopie, "*", SearchOption.AllDirectories).Select(File.ReadAllText));

        var z = (await Ok("abbildZuIso", new() { ["quelle"] = iso, ["ziel"] = Pfad("kopie.iso") }))!;
        // Converting a plain ISO gives a file of the same length.
        Assert.Equal(new FileInfo(iso).Length, (long)z["bytes"]!);

        var groessen = (await Ok("einlesen", new() { ["dateien"] = Arr(quelle) }))!.AsArray();
        // einlesen totals the folder: Hallo (5 bytes) plus Welt (4 bytes) gives 9 bytes in 2
        // files.
        Assert.Equal(9, (long)groessen[0]!["groesse"]!);
        Assert.Equal(2, (int)groessen[0]!["anzahl"]!);
    }

    [Fact]
    public async Task AuflistenFindetDiscOrdnerNurEinmal()
    {
        var dvd = Directory.CreateDirectory(Pfad("film")).FullName;
        // A DVD folder layout: VIDEO_TS with an IFO and a VOB of one zero sector each.
        Directory.CreateDirectory(Path.Combine(dvd, "VIDEO_TS"));
        File.WriteAllBytes(Path.Combine(dvd, "VIDEO_TS", "VIDEO_TS.IFO"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(dvd, "VIDEO_TS", "VTS_01_1.VOB"), new byte[2048]);
        Ton("lied.mp3", 1);
        // Deep listing of the whole test folder, for .mp3 and .vob endings.
        var liste = (await Ok("auflisten", new() { ["pfad"] = ordner, ["endungen"] = Arr(".mp3", ".vob"), ["tief"] = true }))!.AsArray();
        Assert.Contains(liste, x => (string)x!["pfad"]! == Pfad("lied.mp3"));
        // The VOB inside VIDEO_TS must not appear as a single file, while the mp3 beside it does.
        Assert.DoesNotContain(liste, x => ((string)x!["pfad"]!).EndsWith(".VOB"));
    }

    // ---------- Archive ----------

    [Fact]
    public async Task ArchivPackenLesenEntpackenHinzufuegenEntfernen()
    {
        var quelle = Directory.CreateDirectory(Pfad("pack")).FullName;
        File.WriteAllText(Path.Combine(quelle, "eins.txt"), "1");
        var zip = Pfad("a.zip");
        Assert.Contains("zip", (await Ok("archivFormate"))!.AsArray().Select(x => (string)x!));
        // Compression level 2. The archive keeps the packed folder's name pack as a path prefix.
        await Ok("packen", new() { ["ziel"] = zip, ["format"] = "zip", ["stufe"] = 2, ["dateien"] = Arr(quelle) });
        File.WriteAllText(Pfad("zwei.txt"), "2");
        // zwei.txt is added at the archive root.
        await Ok("hinzufuegen", new() { ["pfad"] = zip, ["dateien"] = Arr(Pfad("zwei.txt")), ["stufe"] = 2 });
        // Entry paths start with the packed folder's name, so eins.txt is addressed as
        // pack/eins.txt.
        await Ok("entfernen", new() { ["pfad"] = zip, ["auswahl"] = Arr("pack/eins.txt") });
        var inhalt = (await Ok("archivInhalt", new() { ["pfad"] = zip }))!;
        var pfade = inhalt["eintraege"]!.AsArray().Select(x => (string)x!["pfad"]!).ToList();
        Assert.Contains("zwei.txt", pfade);
        Assert.DoesNotContain("pack/eins.txt", pfade);

        await Ok("entpacken", new() { ["pfad"] = zip, ["ziel"] = Pfad("aus") });
        Assert.Equal("2", File.ReadAllText(Path.Combine(Pfad("aus"), "zwei.txt")));

        var offen = (await Ok("eintragOeffnen", new() { ["pfad"] = zip, ["eintrag"] = "zwei.txt" }))!;
        // eintragOeffnen hands exactly one path to the window: the file it returns as datei.
        Assert.Equal((string)offen["datei"]!, Assert.Single(host.Geoeffnet));
        // a.zip exists, so the first free name is a (2).zip.
        Assert.Equal(Pfad("a (2).zip"), (string)(await Ok("freierName", new() { ["pfad"] = zip }))!["pfad"]!);
    }

    // ---------- Medien: Titel, Umwandeln, Player, Playlisten, Tags ----------

    [Fact]
    public async Task UmwandelnUndTitel()
    {
        var wav = Ton("ton.wav");
        // One existing input and one missing input: the call still succeeds, with one finished
        // file and one error naming fehlt.wav.
        var d = (await Ok("umwandeln", new() { ["dateien"] = Arr(wav, Pfad("fehlt.wav")), ["format"] = "mp3", ["ordner"] = Pfad("mp3"), ["kbit"] = 128 }))!;
        Assert.Equal(1, (int)d["fertig"]!);
        Assert.Contains("fehlt.wav", (string)d["fehler"]!.AsArray()[0]!);
        // The output keeps the input name, gets the new extension and goes to the chosen folder.
        var mp3 = Path.Combine(Pfad("mp3"), "ton.mp3");
        Assert.Equal("mp3", Medien.Lesen(mp3).ACodec);

        var t = (await Ok("titel", new() { ["dateien"] = Arr(mp3) }))!["titel"]!.AsArray();
        Assert.InRange((double)t[0]!["sekunden"]!, 1.5, 2.5);
        // The title comes from the metadata set when the tone was made.
        Assert.Equal("Ton", (string)t[0]!["titel"]!);
    }

    [Fact]
    public async Task AbspielenUndPlaylisten()
    {
        var mp4 = Video("clip.mp4");
        // abspielen reports whether the file has video, and a URL that the test fetches over HTTP.
        var d = (await Ok("abspielen", new() { ["pfad"] = mp4 }))!;
        Assert.True((bool)d["video"]!);
        using var http = new HttpClient();
        // ResponseHeadersRead returns once the headers are in, so only the status is checked
        // without loading the video.
        var antwort = await http.GetAsync((string)d["url"]!, HttpCompletionOption.ResponseHeadersRead);
        Assert.True(antwort.IsSuccessStatusCode);

        var m3u = Pfad("liste.m3u8");
        await Ok("m3uSpeichern", new() { ["ziel"] = m3u, ["eintraege"] = new JsonArray(new JsonObject { ["pfad"] = mp4, ["sekunden"] = 2, ["titel"] = "Clip" }) });
        // m3uLesen gives back the saved entry path.
        Assert.Equal(mp4, (string)(await Ok("m3uLesen", new() { ["pfad"] = m3u }))!.AsArray()[0]!);
        // Eine .m3u in UTF-8 ohne BOM mit Umlauten im Weg, und eine in Latin-1
        var umlaut = Path.Combine(Path.GetDirectoryName(mp4)!, "Lieder ä ö.mp4");
        File.Copy(mp4, umlaut);
        foreach (var kodierung in new[] { new UTF8Encoding(false), Encoding.Latin1 })
        {
            // The same CRLF playlist is written first as UTF-8 without BOM, then as Latin-1; both
            // must yield the path with ä and ö.
            File.WriteAllText(Pfad("liste.m3u"), "#EXTM3U\r\n" + umlaut + "\r\n", kodierung);
            Assert.Equal(umlaut, (string)(await Ok("m3uLesen", new() { ["pfad"] = Pfad("liste.m3u") }))!.AsArray()[0]!);
        }
    }

    [Fact]
    public async Task TagsSchreibenUndDateiInfo()
    {
        var mp3 = Ton("lied.mp3");
        // text is true, and title, artist, album and year are set.
        await Ok("tagsSchreiben", new() { ["pfad"] = mp3, ["text"] = true, ["titel"] = "Neu", ["kuenstler"] = "Band", ["album"] = "Platte", ["jahr"] = "2020", ["bild"] = "" });
        var info = (await Ok("dateiInfo", new() { ["pfad"] = mp3 }))!;
        Assert.Equal("Neu", (string)info["titel"]!);
        Assert.Equal("2020", (string)info["jahr"]!);
        // coverDaten reports the artist written above.
        var c = (await Ok("coverDaten", new() { ["pfad"] = mp3 }))!;
        Assert.Equal("Band", (string)c["kuenstler"]!);
    }

    [Fact]
    public async Task CoverSucheOhneNetz()
    {
        // The test expects the online search to fail, giving netzfehler true and no hits, while
        // the call itself succeeds.
        var d = (await Ok("coverSuchen", new() { ["kuenstler"] = "Band", ["album"] = "Platte" }))!;
        Assert.True((bool)d["netzfehler"]!);
        Assert.Empty(d["treffer"]!.AsArray());
    }

    // ---------- Video-DVD, Blu-ray, Film rippen ----------

    [Fact]
    public async Task DvdAlsIsoErstellenLesenUndRippen()
    {
        var mp4 = Video("film.mp4", 3);
        var iso = Pfad("dvd.iso");
        // The target is iso, with PAL and disc name FILM; the reply names the written file.
        var d = (await Ok("dvdErstellen", new() { ["ziel"] = "iso", ["pfad"] = iso, ["dateien"] = Arr(mp4), ["pal"] = true, ["name"] = "FILM" }))!;
        Assert.Equal(iso, (string)d["datei"]!);
        var disc = (await Ok("discLesen", new() { ["pfad"] = iso }))!;
        // The authored disc must not be reported as protected. haupt is the number of its main
        // title.
        Assert.False((bool)disc["geschuetzt"]!);

        // Rips the main title to mkv at quality original.
        var r = (await Ok("discRippen", new() { ["pfad"] = iso, ["ordner"] = Pfad("rip"), ["format"] = "mkv", ["qual"] = "original",
            ["auftraege"] = new JsonArray(new JsonObject { ["nr"] = (int)disc["haupt"]! }) }))!;
        var datei = (string)r["dateien"]!.AsArray()[0]!;
        // The output takes the disc name FILM.
        Assert.Equal("FILM.mkv", Path.GetFileName(datei));
        Assert.InRange(Medien.Lesen(datei).Sekunden, 2, 4);
        var letzte = ereignisse.ToArray().Last(e => (string?)e["e"] == "fortschritt")["d"]!;
        // The last progress event must show erledigt equal to gesamt.
        Assert.Equal((long)letzte["gesamt"]!, (long)letzte["erledigt"]!);
    }

    [Fact]
    public async Task BlurayOrdnerErstellenUndTitelSpielen()
    {
        var mp4 = Video("bd.mp4", 2);
        var bd = Pfad("bd");
        // Authors the clip as a Blu-ray folder, then asks for title 1 of that folder.
        await Ok("bdErstellen", new() { ["ziel"] = "ordner", ["pfad"] = bd, ["dateien"] = Arr(mp4) });
        var t = (await Ok("discTitel", new() { ["pfad"] = bd, ["nr"] = 1 }))!;
        Assert.True((bool)t["video"]!);
        Assert.InRange((double)t["sekunden"]!, 1.5, 2.5);
    }

    // ---------- Lizenz und Aktualisierung ----------

    [Fact]
    public async Task LizenzUndUpdateOhneServer()
    {
        // A made-up key: the reply need not be ok, but it must not report an active license.
        var a = await Senden("lizenzAktivieren", new() { ["schluessel"] = "ABCD-EFGH" });
        Assert.False((bool?)a["d"]?["aktiv"] ?? false);
        var u = (await Ok("updatePruefen"))!;
        // updatePruefen itself succeeds, but its result reports ok false.
        Assert.False((bool)u["ok"]!);
        // wasIstNeu returns a text containing NEU.
        Assert.Contains("NEU", (string)(await Ok("wasIstNeu"))!["text"]!);
    }

    [Fact]
    public async Task NachDerTestzeitBleibenNurDieLaufwerkeFrei()
    {
        var daten = Directory.CreateDirectory(Pfad("abgelaufen")).FullName;
        var alt = DateTime.UtcNow.AddDays(-30).ToString("o");
        // A license file whose test start and last use lie 30 days back, written before Dienst
        // reads the folder.
        File.WriteAllText(Path.Combine(daten, "lizenz.json"), new JsonObject { ["testBeginn"] = alt, ["zuletzt"] = alt }.ToJsonString());
        var gesperrt = new Dienst(daten, host);
        try
        {
            // Raw request lines: isoSchreiben is refused once the test period has run out.
            var a = JsonNode.Parse(await gesperrt.Aufruf("""{"id":1,"m":"isoSchreiben","p":{"teile":[],"ziel":"/tmp/x.iso"}}"""))!;
            Assert.False((bool)a["ok"]!);
            Assert.Contains("Testzeit ist abgelaufen", (string)a["fehler"]!);
            // laufwerke still works after the test period ends.
            var b = JsonNode.Parse(await gesperrt.Aufruf("""{"id":2,"m":"laufwerke","p":{}}"""))!;
            Assert.True((bool)b["ok"]!);
        }
        finally { gesperrt.Aufraeumen(); }
    }

    // ---------- Dialoge ----------

    [Fact]
    public async Task DialogeGehenAnsFenster()
    {
        // dateienWaehlen returns the preset choice as an array.
        host.Auswahl = [Pfad("x.iso")];
        Assert.Equal(Pfad("x.iso"), (string)(await Ok("dateienWaehlen", new() { ["mehrere"] = false }))!.AsArray()[0]!);
        host.Auswahl = null;
        // With Auswahl null, ordnerWaehlen gives a null result while ok stays true.
        Assert.Null(await Ok("ordnerWaehlen"));
    }

    // ---------- Aufträge, deren Wirt Windows ist ----------

    [Theory]
    [InlineData("einlegen", """{"laufwerk":1,"datei":"/tmp/x.iso"}""")]
    [InlineData("enthalten", """{"id":"x","teile":[]}""")]
    [InlineData("einbrennen", """{"id":"x","datei":"/tmp/x.iso"}""")]
    [InlineData("audioBrennen", """{"id":"x","dateien":[]}""")]
    [InlineData("loeschen", """{"id":"x"}""")]
    [InlineData("auswerfen", """{"id":"x"}""")]
    [InlineData("laden", """{"disc":"D:","iso":"/tmp/x.iso"}""")]
    [InlineData("rippenLaden", """{"b":"D:"}""")]
    [InlineData("ripp", """{"b":"D:","plaetze":"/tmp"}""")]
    [InlineData("platten", """{}""")]
    [InlineData("platteRoh", """{"nr":1,"quelle":"/tmp/x.iso"}""")]
    [InlineData("platteSetup", """{"nr":1,"quelle":"/tmp/x.iso"}""")]
    [InlineData("partitionen", """{"nr":1}""")]
    public async Task WindowsAuftraegeMeldenIhrenFehler(string m, string p)
    {
        // Each command in the data needs a Windows host. The test expects a reply with ok false
        // and a non-blank fehler for each.
        var a = await Senden(m, JsonNode.Parse(p)!.AsObject());
        Assert.False((bool)a["ok"]!);
        Assert.False(string.IsNullOrWhiteSpace((string?)a["fehler"]));
    }
}
