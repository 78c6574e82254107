/*
 * Builds a German message explaining why a recorder's disc can't be written, based on the media
 * type IMAPI2's erase object reports.
 */
namespace TallaNex.Kern;

public static partial class Brenner
{
    private static string NichtBeschreibbar(dynamic rec)
    {
        // If creating or querying the erase object throws, the generic no-writable-disc message
        // below is returned.
        try
        {
            dynamic loescher = Neu("IMAPI2.MsftDiscFormat2Erase");
            // The recorder is assigned before the media type is read.
            loescher.Recorder = rec;
            int mt = loescher.CurrentPhysicalMediaType;
            if (mt is 3 or 10)
                return "Die CD-RW/DVD-RW ist schon beschrieben und abgeschlossen. " +
                       "Bitte erst unter \"Disc löschen\" löschen.";
            if (mt is 1 or 4 or 14 or 17)
                return "Im Brenner liegt eine fertige Disc, die sich nicht beschreiben lässt. " +
                       "Bitte einen leeren Rohling einlegen.";
            // Other positive codes are named via Medien, falling back to "Disc".
            if (mt > 0)
                return $"Die Disc ({Medien.GetValueOrDefault(mt, "Disc")}) ist schon abgeschlossen " +
                       "oder voll. Bitte einen leeren Rohling einlegen.";
        }
        catch { }
        return "Im Brenner liegt keine beschreibbare Disc. Bitte einen leeren Rohling einlegen. " +
               "Ein CD-Brenner (Combo-Laufwerk) kann keine DVDs beschreiben, das steht unter " +
               "Extras > Brennerinformationen.";
    }
}
