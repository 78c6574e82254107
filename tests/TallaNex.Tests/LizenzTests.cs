/*
 * Checks Lizenz's trial period and the state it keeps in lizenz.json, then its signature check,
 * then Aktualisierung's refusal when it has no signed version note. Every test gets an empty
 * temporary data folder, and Stand writes lizenz.json there before a Lizenz is constructed to read
 * it. No license server can be reached, so activation, recheck and requests must all end in a
 * refusal, never a grant.
 */
using System.Text.Json.Nodes;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>Lizenz, Testzeit und die unterschriebene Versionsangabe. Der Lizenzserver
/// (hersteller.example) ist hier nicht erreichbar; das muss als Ablehnung enden.</summary>
public sealed class LizenzTests : IDisposable
{
    /// <summary>
    /// The folder is unique per test instance, so tests never share a lizenz.json.
    /// </summary>
    private readonly string ordner = Path.Combine(Path.GetTempPath(), "TallaNexLizenz-" + Guid.NewGuid().ToString("N"));

    public LizenzTests() => Directory.CreateDirectory(ordner);

    public void Dispose()
    {
        // Errors on deletion are swallowed so cleanup cannot fail a test that has already run.
        try { Directory.Delete(ordner, true); } catch { }
    }

    /// <summary>
    /// Gives a round-trip ("o") UTC timestamp shifted from now by a number of days; Zeit(-30), for
    /// example, is thirty days ago.
    /// </summary>
    private static string Zeit(double tage) => DateTime.UtcNow.AddDays(tage).ToString("o");

    /// <summary>Schreibt lizenz.json so, wie Lizenz sie ablegt.</summary>
    private void Stand(JsonObject j) => File.WriteAllText(Path.Combine(ordner, "lizenz.json"), j.ToJsonString());

    /// <summary>
    /// Used wherever a signature must be rejected; the InlineData rows set it against text that is
    /// not Base64 and against a value that is too short.
    /// </summary>
    private const string Falsch = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8gISIjJCUmJygpKissLS4vMDEyMzQ1Njc4OTo7PD0+Pw==";

    [Fact]
    public void NeuerDatenordnerStartetDieTestzeit()
    {
        // An empty folder starts a trial that is allowed, shows the full day count and is written
        // to disk at once.
        var l = new Lizenz(ordner);
        Assert.True(l.Darf());
        Assert.Equal(Lizenz.TestTageGesamt, (int)l.Status()["testTage"]!);
        Assert.True(File.Exists(Path.Combine(ordner, "lizenz.json")));
        // Ein zweiter Start liest denselben Beginn und lässt die Testzeit laufen.
        var wieder = new Lizenz(ordner);
        Assert.True(wieder.Darf());
        Assert.Equal(Lizenz.TestTageGesamt, (int)wieder.Status()["testTage"]!);
        // No update parameters are offered during the trial.
        Assert.Null(wieder.UpdateParameter());
    }

    [Theory]
    [InlineData("abgelaufen")]
    [InlineData("zukunft")]
    [InlineData("uhrZurueck")]
    [InlineData("kaputt")]
    public void TestzeitVerlaengertSichNicht(string fall)
    {
        string pfad = Path.Combine(ordner, "lizenz.json");
        // Each case must not grant a new trial: a start one day past the trial length, a start two
        // days ahead, a last-seen time ten days ahead, and JSON cut off in mid-string.
        switch (fall)
        {
            case "abgelaufen": Stand(new JsonObject { ["testBeginn"] = Zeit(-Lizenz.TestTageGesamt - 1) }); break;
            case "zukunft": Stand(new JsonObject { ["testBeginn"] = Zeit(2) }); break;
            // Zuletzt schon 10 Tage weiter gesehen: die Uhr wurde zurückgestellt.
            case "uhrZurueck": Stand(new JsonObject { ["testBeginn"] = Zeit(-5), ["zuletzt"] = Zeit(10) }); break;
            case "kaputt": File.WriteAllText(pfad, "{\"testBeginn\": \"20"); break;
        }
        var l = new Lizenz(ordner);
        Assert.False(l.Darf());
        var s = l.Status();
        // Status reports zero days and darf false in every case.
        Assert.Equal(0, (int)s["testTage"]!);
        Assert.False((bool)s["darf"]!);
        // Auch ein neuer Start auf demselben Stand beginnt keine neue Testzeit.
        Assert.False(new Lizenz(ordner).Darf());
    }

    [Fact]
    public async Task EineVonHandEingetrageneLizenzGiltNicht()
    {
        // This license is written by hand, and its confirmation carries the signature Falsch.
        Stand(new JsonObject
        {
            ["testBeginn"] = Zeit(-30),
            ["lizenz"] = "ABCD-EFGH", ["instanz"] = "1",
            ["bestaetigung"] = "{\"lizenz\":\"ABCD-EFGH\",\"instanz\":\"1\",\"produkt\":\"tallanex\"}",
            ["bestaetigungSignatur"] = Falsch,
        });
        var l = new Lizenz(ordner);
        Assert.False(l.Darf());
        Assert.Null(l.UpdateParameter());
        // Die Nachprüfung erreicht den Server nicht: der Stand bleibt, und er bleibt gesperrt.
        var s = await l.Nachpruefen();
        Assert.False((bool)s["darf"]!);
        Assert.Contains("nicht erreichbar", (string)s["meldung"]!);
    }

    [Fact]
    public async Task OhneServerKeineAktivierungUndKeineFreigabe()
    {
        Stand(new JsonObject { ["testBeginn"] = Zeit(-30) });
        var l = new Lizenz(ordner);
        // A failed activation must not store the key: the file afterwards contains no part of it.
        var (ok, meldung) = await l.Aktivieren("ABCD-EFGH-IJKL");
        Assert.False(ok);
        Assert.Contains("nicht erreichbar", meldung);
        Assert.False(l.Darf());
        Assert.Null(l.UpdateParameter());
        Assert.DoesNotContain("ABCD", File.ReadAllText(Path.Combine(ordner, "lizenz.json")));

        // Releasing needs a license, so it fails for that reason rather than for reachability.
        var (frei, grund) = await l.Freigeben();
        Assert.False(frei);
        Assert.Contains("keine Lizenz", grund);

        // A transport failure comes back as status code 0, no JSON and an error text, not as an
        // exception.
        var (code, j, fehler) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/validate", new { lizenz = "x" });
        Assert.Equal(0, code);
        Assert.Null(j);
        Assert.NotNull(fehler);
    }

    [Theory]
    [InlineData("{\"version\":\"9.9.9\"}", Falsch)]          // erfundene Unterschrift
    [InlineData("{\"version\":\"9.9.9\"} ", Falsch)]         // veränderter Inhalt
    [InlineData("{\"version\":\"9.9.9\"}", "kein Base64!")]
    [InlineData("{\"version\":\"9.9.9\"}", "AAEC")]           // falsche Länge
    [InlineData("", "")]
    public void SignaturPruefenLehntAb(string inhalt, string signatur)
        => Assert.False(Lizenz.SignaturPruefen(inhalt, signatur));

    [Fact]
    public async Task PlanungUndHolenOhneUnterschriebeneAngabe()
    {
        // A Lizenz with no stored signed version note cannot plan an update.
        var a = new Aktualisierung(new Lizenz(ordner));
        var p = a.Planung();
        Assert.False(p.Ok);
        Assert.Contains("keine beglaubigte Angabe", p.Grund);
        // Holen fragt erst den Server (nicht erreichbar) und endet dann bei derselben Ablehnung.
        var h = await a.Holen();
        Assert.False(h.Ok);
        Assert.Equal(p.Grund, h.Grund);
        // Starting must not succeed in this state either.
        Assert.False(a.Starten(Path.Combine(ordner, "setup.exe")).Ok);

        // Eine gespeicherte Angabe mit erfundener Unterschrift wird nicht angenommen.
        string sha = new string('a', 64);
        Stand(new JsonObject
        {
            ["testBeginn"] = Zeit(0),
            ["versionInhalt"] = $"{{\"produkt\":\"tallanex\",\"version\":\"9.9.9\",\"sha256\":\"{sha}\",\"downloadUrl\":\"https://hersteller.example/setup.exe\"}}",
            ["versionSignatur"] = Falsch,
        });
        // The content is well formed, so the refusal must come from the signature, and the reason
        // says so.
        var falsch = new Aktualisierung(new Lizenz(ordner)).Planung();
        Assert.False(falsch.Ok);
        Assert.Contains("keine g\u00fcltige Unterschrift", falsch.Grund);
    }

    /// <summary>
    /// Components compare as numbers, so 1.10 is newer than 1.9 and 2 is newer than 1.9.9; 1.2 is
    /// not newer than 1.2.0, and the rows with letters fix the outcome for non-numeric parts.
    /// </summary>
    [Theory]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.10", "1.9", true)]
    [InlineData("2", "1.9.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2rc3", "1.2", false)]
    [InlineData("0.3.7", "0.3.8", false)]
    [InlineData("x.1", "0.0.9", true)]
    public void NeuerVergleichtStellenweise(string a, string b, bool neuer)
        => Assert.Equal(neuer, Aktualisierung.Neuer(a, b));
}
