namespace TallaNex.Kern;

/// <summary>Was der Dienst vom Fenster braucht, das ihn trägt.</summary>
public interface IHost
{
    /// <summary>Das Menü im Infobereich neu aufbauen (die Laufwerke haben sich geändert).</summary>
    void Kontextmenue();
}
