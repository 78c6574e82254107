/*
 * Writes an existing ISO image to a blank disc through the IMAPI2 data-format COM object. Iso
 * resolves the recorder, checks that the medium is supported, blank and big enough, then hands the
 * image stream and its sector count to Schreiben. DateiDazu adds one file stream to an image tree.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json.Nodes;
using System.Threading;

namespace TallaNex.Kern;

/// <summary>Brennt Dateien auf CD/DVD über IMAPI2 (COM).</summary>
public static partial class Brenner
{
    private static void DateiDazu(dynamic root, string ziel, string quelle)
    {
        IStream s = Strom(quelle);

        // If AddFile fails with this one HRESULT, the entry at ziel is removed and the same stream
        // is added again; any other COM error propagates.
        try { root.AddFile(ziel, s); }
        catch (COMException ex) when (ex.HResult == unchecked((int)0xC0AAB112)) { root.RemoveTree(ziel); root.AddFile(ziel, s); }
    }

    /// <summary>
    /// "Disc-Abbild schreiben" – eine fertige ISO-Datei Bit-für-Bit auf eine leere Disc.
    /// Der Inhalt bleibt getreu (kein Neuaufbau).
    /// </summary>
    public static JsonObject Iso(string id, string iso, bool offenLassen, int tempo,
        bool auswerfen, Melder melden, CancellationToken abbruch)
    {
        dynamic rekorder = Rekorder(id);
        dynamic fmt = Neu("IMAPI2.MsftDiscFormat2Data");
        if (!(bool)fmt.IsCurrentMediaSupported(rekorder))
            throw new Exception(NichtBeschreibbar(rekorder));
        fmt.Recorder = rekorder;
        fmt.ClientName = "TallaNex";

        int status = 0, mediaType = 0;
        // If reading either property throws, both stay 0, so the blank check falls through to
        // MediaHeuristicallyBlank.
        try { status = (int)fmt.CurrentMediaStatus; mediaType = (int)fmt.CurrentPhysicalMediaType; } catch { }
        bool blank = (status & 2) != 0 || mediaType is 5 or 7 or 13 or 19;   // überschreibbare Medien zählen als frei
        if (!blank && !(bool)fmt.MediaHeuristicallyBlank)
        {
            bool loeschbar = mediaType is 3 or 10;
            throw new Exception("Auf der Disc sind schon Daten. Ein Abbild lässt sich nur auf eine leere Disc brennen." +
                (loeschbar ? " Die CD-RW/DVD-RW vorher unter \"Disc löschen\" löschen." : ""));
        }

        long laenge = new FileInfo(iso).Length;
        // Free space in bytes, at 2048 bytes per sector.
        long freiBytes = Convert.ToInt64(fmt.FreeSectorsOnMedia) * 2048;
        if (laenge > freiBytes)
            throw new Exception($"Das Abbild ({Hilfen.Groesse(laenge)}) passt nicht auf die Disc ({Hilfen.Groesse(freiBytes)} frei).");

        // The length is rounded up to whole sectors: 4097 bytes gives (4097+2047)/2048 = 3.
        return (JsonObject)Schreiben(rekorder, fmt, Strom(iso), (laenge + 2047) / 2048, offenLassen, tempo, auswerfen, melden, abbruch);
    }
}
