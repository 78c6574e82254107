using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>Die Nutzlast des Ereignisses «cover»: die Datei, zu der ein Cover gefunden wurde.</summary>
internal sealed class CoverTreffer<T>(T pfad)
{
    public T pfad { get; } = pfad;
}

public sealed partial class Dienst
{
    /// <summary>Was alle Fälle des Verteilers teilen: die Anfrage und der Dienst.</summary>
    private sealed class Anfrage
    {
        public JsonObject p = new();
        public Dienst dienst = null!;
    }

    /// <summary>Datei-Info für den Browser: die Datei und der Verteiler-Fall.</summary>
    private sealed partial class AbspielenAuftrag
    {
        public string pf = "";
        public Anfrage anfrage = null!;
    }

    /// <summary>Größen einer Auswahl.</summary>
    private sealed partial class EinlesenAuftrag
    {
        public Anfrage anfrage = null!;

        internal List<JsonObject> Lesen() => anfrage.dienst.Einlesen(l);
    }

    /// <summary>Ein Titel beim Film rippen: sein Fortschritt, hinter den früheren Titeln.</summary>
    private sealed class DiscRippenTitel
    {
        public DiscRippenStand stand = null!;
        public string ziel = "";
        public int index;
        public double vorher;

        internal void Fortschritt(double s, double g)
        {
            var auftrag = stand.auftrag;
            auftrag.anfrage.dienst.Fortschritt("rippen", (long)((vorher + s) * 1000), (long)(stand.summe * 1000), new JsonObject
            {
                ["datei"] = Path.GetFileName(ziel), ["titel"] = index + 1, ["titelGesamt"] = auftrag.auftraege.Count,
            });
        }
    }
}
