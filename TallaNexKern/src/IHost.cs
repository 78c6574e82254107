namespace TallaNex.Kern;

/// <summary>Was der Dienst vom Fenster braucht, das ihn trägt: Dialoge und die Anbindung an Windows.</summary>
public interface IHost
{
    /// <summary>Das Menü im Explorer neu aufbauen (die Laufwerke oder die Sprache haben sich geändert).</summary>
    void Kontextmenue();

    /// <summary>Eine Datei oder einen Ordner mit seinem Programm öffnen.</summary>
    void Oeffnen(string ziel);

    /// <summary>Mit Windows starten, an oder aus.</summary>
    void Autostart(bool an);

    bool AutostartAn { get; }

    /// <summary>Dateien wählen; null, wenn abgebrochen.</summary>
    string[]? DateienWaehlen(string filter, bool mehrere);

    /// <summary>Speichern unter; null, wenn abgebrochen.</summary>
    string? Speichern(string filter, string vorschlag);

    /// <summary>Einzelne Dateien oder einen ganzen Ordner wählen; null, wenn abgebrochen.</summary>
    string[]? InhaltWaehlen(string filter, string vorschlag);

    /// <summary>Mehrere Ordner wählen; null, wenn abgebrochen.</summary>
    string[]? OrdnerWaehlenMehrere(string vorschlag);

    /// <summary>Einen Ordner wählen; null, wenn abgebrochen.</summary>
    string? OrdnerWaehlen(string vorschlag);
}
