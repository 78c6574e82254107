/*
 * Burns an audio CD through IMAPI2 track-at-once: it checks the medium, prepares it, checks that
 * the tracks fit, adds each PCM file as one track in list order, and then releases the medium.
 * Progress events from the COM object reach the melden callback through counters that the loop
 * updates (track number, sectors done before the current track, current track length).
 * Cancellation aborts the running track, and a COM error after cancellation surfaces as
 * OperationCanceledException.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>Brennt über Windows-IMAPI2 (Format2Data und Format2TrackAtOnce).</summary>
public static partial class Brenner
{
    /// <summary>Audio-CD aus PCM-Dateien (je 44100 Hz/16 Bit/Stereo) in Reihenfolge.</summary>
    public static JsonObject Audio(string id, IReadOnlyList<string> pcmDateien, bool auswerfen,
        Melder melden, CancellationToken abbruch)
    {
        dynamic r = Rekorder(id);
        dynamic tao = Neu("IMAPI2.MsftDiscFormat2TrackAtOnce");
        if (!(bool)tao.IsCurrentMediaSupported(r))
            throw new Exception("Für eine Audio-CD bitte eine leere CD-R oder CD-RW einlegen.");
        tao.Recorder = r;
        tao.ClientName = "TallaNex";

        // Total in 2352-byte audio sectors, with partial sectors dropped; a 52,920,000-byte file
        // gives 22,500 sectors, which is 5 minutes at 75 sectors per second.
        var gesamt = pcmDateien.Sum(d => new FileInfo(d).Length / 2352);
        int titel = 0;
        long fertigVorher = 0, aktuellLaenge = 0;

        Action<object, object> ereignis = (_, a) =>
        {
            try
            {
                dynamic p = a;
                int aktion = p.CurrentAction;
                // While writing (action 2), progress is the sectors of earlier tracks plus this
                // track's written sectors, capped at its length so it never runs ahead into the
                // next track.
                long geschrieben = aktion == 2
                    ? fertigVorher + Math.Min(aktuellLaenge, Convert.ToInt64(p.LastWrittenLba) - Convert.ToInt64(p.StartLba))
                    : fertigVorher;
                melden(aktion == 3 ? "abschliessen" : aktion == 2 ? "schreiben" : "vorbereiten", geschrieben, gesamt,
                    new JsonObject { ["titel"] = titel, ["titelGesamt"] = pcmDateien.Count, ["rest"] = (int)p.RemainingTime });
            }
            catch { }
        };

        // Subscribes before PrepareMedia so that preparation is reported too; the outer finally
        // removes the handler again.
        ComEventsHelper.Combine(tao, TaoEreignisse, 512, ereignis);
        // Cancelling makes the running AddAudioTrack fail with a COMException, which the catch
        // below turns into OperationCanceledException.
        using var anmeldung = abbruch.Register(() => { try { tao.CancelAddTrack(); } catch { } });
        var uhr = Stopwatch.StartNew();
        try
        {
            tao.PrepareMedia();
            try
            {
                long frei = Convert.ToInt64(tao.FreeSectorsOnMedia);
                // Reserves 150 sectors (2 seconds) per track, so 10 tracks need 1500 extra
                // sectors; a free count of 0 skips the check.
                if (frei > 0 && gesamt + pcmDateien.Count * 150 > frei)
                    throw new Exception($"Die Titel sind zu lang für die CD ({gesamt / 75 / 60} Minuten, frei sind {frei / 75 / 60} Minuten).");
                foreach (var datei in pcmDateien)
                {
                    abbruch.ThrowIfCancellationRequested();
                    titel++;
                    aktuellLaenge = new FileInfo(datei).Length / 2352;
                    var strom = Strom(datei);
                    // Der Strom hält die Datei offen: gleich nach dem Titel freigeben.
                    try { tao.AddAudioTrack(strom); } finally { Marshal.ReleaseComObject(strom); }
                    // Advances the base so the next track's progress starts where this one ended.
                    fertigVorher += aktuellLaenge;
                }
            }
            finally
            {
                // Runs on failure too, so the caller always gets a final report and the medium is
                // released.
                melden("abschliessen", gesamt, gesamt, null);
                tao.ReleaseMedia();
            }
        }
        catch (COMException) when (abbruch.IsCancellationRequested) { throw new OperationCanceledException(); }
        catch (COMException e) { throw new Exception(Text(e)); }
        finally { try { ComEventsHelper.Remove(tao, TaoEreignisse, 512, ereignis); } catch { } }
        // Eject errors are ignored because the burn has already succeeded.
        if (auswerfen) try { r.EjectMedia(); } catch { }
        return new JsonObject { ["sekunden"] = (int)uhr.Elapsed.TotalSeconds, ["titel"] = pcmDateien.Count };
    }
}
