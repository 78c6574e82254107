using System.Text.Json.Nodes;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>Einstellungen: die geteilten Einträge einer Datei mit eigenem Namen und das Speichern.</summary>
public sealed class EinstellungenTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tnx-einst-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void EigenerName_UebernimmtGeteilteEintraegeEinmalig()
    {
        var haupt = new Einstellungen(dir);
        foreach (var (k, v) in new[] { ("design", "dunkel"), ("sprache", "en"), ("hgFarbe", "#102030"), ("player", "p"), ("viz", "v"), ("letzterOrdner", "C:\\x") })
            haupt.Setzen(k, v);

        // Wie Dienst mit nurArchiv: archiv.json entsteht mit den geteilten Einträgen, ohne die übrigen
        var archiv = new Einstellungen(dir, "archiv.json");
        Assert.Equal(["design", "hgFarbe", "player", "sprache", "viz"], archiv.Alle().Select(p => p.Key).Order(StringComparer.Ordinal));
        Assert.Equal("en", archiv.Text("sprache", "de"));
        Assert.Equal("", archiv.Text("letzterOrdner", ""));
        Assert.True(File.Exists(Path.Combine(dir, "archiv.json")));

        // Ab dann lebt jede Datei für sich
        haupt.Setzen("sprache", "de");
        archiv.Setzen("design", "hell");
        var wieder = new Einstellungen(dir, "archiv.json");
        Assert.Equal(("en", "hell"), (wieder.Text("sprache", ""), wieder.Text("design", "")));
        Assert.Equal("dunkel", new Einstellungen(dir).Text("design", ""));

        // Ohne einstellungen.json beginnt eine neue Datei leer
        var leer = Directory.CreateDirectory(Path.Combine(dir, "leer")).FullName;
        Assert.Empty(new Einstellungen(leer, "player.json").Alle());
    }

    [Fact]
    public void Setzen_HaeltFestUndNeuLadenSiehtEs()
    {
        var e = new Einstellungen(dir);
        e.Setzen("playlistOrdner", "/musik");
        e.Setzen("zahl", 5);
        e.Setzen("liste", new JsonArray(1, 2));
        e.Setzen("weg", null);

        var neu = new Einstellungen(dir);
        Assert.Equal("/musik", neu.Text("playlistOrdner", ""));
        Assert.Equal("vorgabe", neu.Text("zahl", "vorgabe"));   // keine Zeichenkette: die Vorgabe gilt
        var alle = neu.Alle();
        Assert.Equal(5, (int)alle["zahl"]!);
        Assert.Equal("[1,2]", alle["liste"]!.ToJsonString());
        Assert.True(alle.ContainsKey("weg") && alle["weg"] is null);
        Assert.Equal(["einstellungen.json"], Directory.GetFiles(dir).Select(Path.GetFileName));

        // Alle liefert eine Kopie: Änderungen daran erreichen die Einstellungen nicht
        alle["zahl"] = 9;
        Assert.Equal(5, (int)neu.Alle()["zahl"]!);

        // Eine kaputte Datei gibt leere Einstellungen statt eines Fehlers
        File.WriteAllText(Path.Combine(dir, "einstellungen.json"), "{kaputt");
        var kaputt = new Einstellungen(dir);
        Assert.Empty(kaputt.Alle());
        // und das nächste Setzen überschreibt sie, ohne dass ihr Inhalt verloren ist
        kaputt.Setzen("sprache", "de");
        Assert.Equal("{kaputt", File.ReadAllText(Path.Combine(dir, "einstellungen.json.defekt")));
    }
}
