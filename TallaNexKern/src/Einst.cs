namespace TallaNex.Kern;

/// <summary>Die Einstellungen des Musik-CD-Rippens, wie die Oberfläche sie speichert.</summary>
public static class Einst
{
    /// <summary>Die Einstellungen des laufenden Dienstes.</summary>
    internal static Einstellungen? Quelle;

    /// <summary>Das Format der gerippten Titel («mp3», «flac» …).</summary>
    public static string Format => Quelle?.Text("rippFormat", "mp3") ?? "mp3";

    /// <summary>Die Bitrate in kbit/s für verlustbehaftete Formate.</summary>
    public static int Kbit => Quelle?.Alle()["rippKbit"] is System.Text.Json.Nodes.JsonValue v
        && v.TryGetValue<int>(out var k) && k > 0 ? k : 256;
}
