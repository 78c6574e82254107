using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>Die Nutzlast des Ereignisses «cover»: die Datei, zu der ein Cover gefunden wurde.</summary>
internal sealed class aj<T>(T pfad)
{
    public T pfad { get; } = pfad;
}

public sealed partial class Dienst
{
    /// <summary>Was alle Fälle des Verteilers teilen: die Anfrage und der Dienst.</summary>
    private sealed class cx
    {
        public JsonObject p = new();
        public Dienst ahc = null!;
    }

    /// <summary>Datei-Info für den Browser: die Datei und der Verteiler-Fall.</summary>
    private sealed partial class du
    {
        public string pf = "";
        public Dienst.cx akk = null!;
    }

    /// <summary>Größen einer Auswahl.</summary>
    private sealed partial class ei
    {
        public Dienst.cx alk = null!;

        internal List<JsonObject> all() => alk.ahc.Einlesen(l);
    }

    /// <summary>Ein Titel beim Film rippen: sein Fortschritt, hinter den früheren Titeln.</summary>
    private sealed class ej
    {
        public Dienst.eg alm = null!;
        public string z = "";
        public int kk;
        public double vv;

        internal void aln(double s, double g)
        {
            var ef = alm.ali;
            ef.alg.ahc.Fortschritt("rippen", (long)((vv + s) * 1000), (long)(alm.summe * 1000), new JsonObject
            {
                ["datei"] = Path.GetFileName(z), ["titel"] = kk + 1, ["titelGesamt"] = ef.auftraege.Count,
            });
        }
    }
}
