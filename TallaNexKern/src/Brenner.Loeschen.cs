/*
 * Erases a disc through the IMAPI2 erase COM object using late-bound dynamic calls, forwarding its
 * progress events to a Melder callback and turning COM failures into exceptions with German text.
 * It also opens file streams for IMAPI2 and adds folder chains to an image root, tracking the
 * created paths in an Abbild. Lookup tables hold media names, event interface GUIDs and action
 * names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json.Nodes;
using System.Threading;

namespace TallaNex.Kern;

public static partial class Brenner
{
    /// <summary>Löscht (vollständig oder schnell) und meldet Fortschritt.</summary>
    public static void Loeschen(string id, bool voll, Melder melden, CancellationToken abbruch)
    {
        // Both objects are dynamic, so the property and method names below are resolved only at
        // run time.
        dynamic recorder = Rekorder(id), loescher = Neu("IMAPI2.MsftDiscFormat2Erase");
        loescher.Recorder = recorder;
        loescher.ClientName = "TallaNex";
        loescher.FullErase = voll;
        // Adapts the event's (sender, elapsed, total) arguments to a Melder call; Math.Max keeps
        // the total at least 1, so a reported total of 0 becomes 1.
        Action<object, int, int> melde = (_, vergangen, gesamt) => melden("loeschen", vergangen, Math.Max(1, gesamt), null);
        // The handler is attached for dispatch id 512 on the erase event interface before
        // EraseMedia runs, so its progress reaches melden.
        ComEventsHelper.Combine(loescher, LoeschEreignisse, 512, melde);
        try
        {
            loescher.EraseMedia();
        }
        catch (COMException fehler)
        {
            // Only a COMException is translated into a German message via Text; other exceptions
            // propagate unchanged.
            throw new Exception(Text(fehler));
        }
        finally
        {
            try
            {
                // The empty catch keeps a failure while detaching from replacing an exception
                // already thrown by EraseMedia.
                ComEventsHelper.Remove(loescher, LoeschEreignisse, 512, melde);
            }
            catch { /* so oder so */ }
        }
    }

    /// <summary>Ein IMAPI2-Strom über einer Datei.</summary>
    public static IStream Strom(string datei)
    {
        // PreserveSig = false turns a failing HRESULT into an exception, so the caller never gets
        // an empty stream.
        SHCreateStreamOnFileEx(datei, 0x40, 0, false, IntPtr.Zero, out IStream strom);
        return strom;
    }

    /// <summary>Was Windows antwortet — in Deutsch.</summary>
    private static string Text(COMException e) => (unchecked((uint)e.HResult)) switch
    {
        0xC0AA0002 => "Abgebrochen.",
        0xC0AA0202 => "Im Brenner liegt keine Disc.",
        0xC0AA0203 => "Die Disc wird gerade eingelesen. Bitte kurz warten und noch einmal versuchen.",
        0xC0AA0204 => "Der Brenner hat nicht rechtzeitig geantwortet.",
        0xC0AA0205 => "Die Disc ist nicht beschreibbar oder schon abgeschlossen.",
        0xC0AA0206 => "Die Disc ist schreibgeschützt.",
        0xC0AA0207 or 0xC0AA0208 => "Der Brenner kann diese Disc nicht beschreiben.",
        0xC0AA020D => "Die Disc ist voll.",
        0xC0AA0210 => "Ein anderes Programm benutzt den Brenner gerade.",
        0xC0AA0300 or 0xC0AA0301 => "Beim Schreiben ist ein Fehler aufgetreten. Bitte eine andere Disc oder ein langsameres Tempo versuchen.",
        _ => $"Der Brenner meldet einen Fehler (0x{(unchecked((uint)e.HResult)):X8}): {e.Message}"
    };

    /// <summary>
    /// Keys run from 0 to 19, and an indexer lookup with any other key throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<int, string> Medien = new()
    {
        [0] = "Unbekannt", [1] = "CD-ROM", [2] = "CD-R", [3] = "CD-RW", [4] = "DVD-ROM",
        [5] = "DVD-RAM", [6] = "DVD+R", [7] = "DVD+RW", [8] = "DVD+R DL", [9] = "DVD-R", [10] = "DVD-RW",
        [11] = "DVD-R DL", [12] = "Disk", [13] = "DVD+RW DL", [14] = "HD DVD-ROM", [15] = "HD DVD-R",
        [16] = "HD DVD-RAM", [17] = "BD-ROM", [18] = "BD-R", [19] = "BD-RE"
    };

    private static readonly Guid DatenEreignisse = new("2735413C-7F64-5B0F-8F00-5D77AFBE261E");
    private static readonly Guid TaoEreignisse = new("2735413F-7F64-5B0F-8F00-5D77AFBE261E");
    private static readonly Guid LoeschEreignisse = new("2735413A-7F64-5B0F-8F00-5D77AFBE261E");
    /// <summary>
    /// Indexes 0 and 7 both hold "pruefen".
    /// </summary>
    private static readonly string[] Aktionen = { "pruefen", "formatieren", "vorbereiten", "kalibrieren", "schreiben", "abschliessen", "fertig", "pruefen" };

    /// <summary>Einen Ordner im Abbild anlegen (die Ordner davor zuerst).</summary>
    private static void OrdnerAnlegen(string pfad, ref Abbild abbild)
    {
        // The empty path stands for the image root and ends the recursion. Paths already in the
        // set are skipped, so AddDirectory runs once per folder.
        if (pfad == "" || abbild.ordner.Contains(pfad))
            return;
        // Parents come first: for "a\\b\\c" the call recurses to "a\\b", then "a", then "", so
        // "a", "a\\b" and "a\\b\\c" are added in that order.
        OrdnerAnlegen(pfad.Contains('\\') ? pfad[..pfad.LastIndexOf('\\')] : "", ref abbild);
        // Only this one HRESULT is ignored, and the path is still recorded. Any other COM error
        // propagates and leaves the path unrecorded.
        try
        {
            ((dynamic)abbild.root).AddDirectory(pfad);
        }
        catch (COMException fehler) when (fehler.HResult == unchecked((int)0xC0AAB112))
        {
        }
        abbild.ordner.Add(pfad);
    }

    /// <summary>Ein Ziel auf der Disc und seine Quelle.</summary>
    public sealed record Teil(string Ziel, string Quelle);

    /// <summary>
    /// ordner must be a non-null set before OrdnerAnlegen is called, and root must support
    /// AddDirectory.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Abbild { public HashSet<string> ordner; public object root; }
}
