using System.Text.Json;
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>Die Einstellungen liegen als eine einzige JSON-Datei im angegebenen Ordner – lesbar und von Hand
/// bearbeitbar. Die Vorgabe für den Dateinamen ist einstellungen.json; der Dateiname ist aber frei wählbar.</summary>
public sealed class Einstellungen
{
    private readonly string datei;
    private readonly object sperre = new();

    // Die Einträge, die eine Datei mit eigenem Namen bei ihrer Anlage aus einstellungen.json übernimmt:
    // das Design, die Sprache, die Hintergrundfarbe, player und viz.
    private static readonly string[] geteilte = { "design", "sprache", "hgFarbe", "player", "viz" };

    public Einstellungen(string ordner, string name = "einstellungen.json")
    {
        Ordner = ordner;
        datei = Path.Combine(ordner, name);
        // Copying happens only when this file does not exist yet, so later changes to the main
        // file never reach it again.
        if (name != "einstellungen.json" && !File.Exists(datei))
            // Eigener Dateiname, noch keine eigenen Einstellungen: die geteilten Einträge einmalig aus
            // einstellungen.json herauskopieren – ab dann lebt jede Datei für sich.
            try
            {
                // Any failure here (no main file, unreadable JSON) is swallowed, so the new file
                // is simply not created and the instance starts empty.
                if (JsonNode.Parse(File.ReadAllText(Path.Combine(ordner, "einstellungen.json"))) is JsonObject haupt)
                {
                    var sauber = new JsonObject();
                    foreach (var g in geteilte)
                        if (haupt[g] is { } wert) sauber[g] = wert.DeepClone();
                    File.WriteAllText(datei, sauber.ToJsonString());
                }
            }
            catch { }
        try { daten = File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject() : new JsonObject(); }
        catch
        {
            // Eine unlesbare Datei überschriebe das nächste Setzen: sie bleibt daneben als .defekt erhalten.
            daten = new JsonObject();
            try { File.Copy(datei, datei + ".defekt", true); } catch { }
        }
    }

    public string Ordner { get; }

    private JsonObject daten;

    /// <summary>
    /// Returns a deep copy so callers cannot change the stored data outside the lock.
    /// </summary>
    public JsonObject Alle()
    {
        lock (sperre)
            return (JsonObject)daten.DeepClone();
    }

    public string Text(string s, string vorgabe)
    {
        lock (sperre)
            return daten[s] is JsonValue v && v.TryGetValue<string>(out var t) ? t : vorgabe;
    }

    /// <summary>Setzt eine Einstellung und hält sie in der eigenen Datei fest.</summary>
    public void Setzen(string s, JsonNode? wert)
    {
        lock (sperre)
        {
            // The value is cloned because a JsonNode can belong to only one parent; null stores an
            // explicit JSON null.
            daten[s] = wert?.DeepClone();
            var neu = datei + ".neu";
            File.WriteAllText(neu, daten.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Writing to a ".neu" file first and then moving it over the real one means a crash
            // mid-write leaves the old file intact instead of a half-written one.
            File.Move(neu, datei, overwrite: true);
        }
    }
}
