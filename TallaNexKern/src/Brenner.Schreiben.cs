/*
 * Writes a data stream to media through a late-bound COM format object and relays its progress to
 * the `melden` callback. It first sets closing and write speed, then attaches the progress handler
 * and ties the cancellation token to `CancelWrite` before the blocking `Write`. The handler is
 * detached in `finally` on every exit path. On success it reports completion, optionally ejects
 * the media, and returns elapsed seconds and a byte count of sectors times 2048.
 */
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

public static partial class Brenner
{
    private static JsonObject Schreiben(dynamic rec, dynamic fmt, dynamic strom, long sektoren,
        bool offenLassen, int tempo, bool auswerfen, Melder melden, CancellationToken abbruch)
    {
        // The media is closed after writing unless the caller asked to leave it open.
        fmt.ForceMediaToBeClosed = !offenLassen;
        try
        {
            // A non-positive tempo requests -1, and any failure while setting the speed is
            // ignored.
            if (tempo > 0) fmt.SetWriteSpeed(tempo, false);
            else fmt.SetWriteSpeed(-1, false);
        }
        catch { /* Laufwerk wählt selbst */ }

        var letzte = DateTime.MinValue;
        void Fortschritt(object absender, dynamic aktion)
        {
            try
            {
                int a = aktion.CurrentAction;
                var jetzt = DateTime.UtcNow;
                // Action 4 events arriving within 200 ms of the last reported event are dropped,
                // while any other action is always reported.
                if ((jetzt - letzte).TotalMilliseconds < 200 && a == 4) return;
                letzte = jetzt;
                long anfang = Convert.ToInt64(aktion.StartLba);
                long anzahl = Convert.ToInt64(aktion.SectorCount);
                long zuletzt = Convert.ToInt64(aktion.LastWrittenLba);
                // The action index is clamped to 0–7, and progress is floored at 0, so StartLba
                // 100 and LastWrittenLba 350 report 250 of SectorCount.
                melden(Aktionen[Math.Clamp(a, 0, 7)],
                    Math.Max(0, zuletzt - anfang), anzahl,
                    new JsonObject
                    {
                        ["rest"] = (int)aktion.RemainingTime,
                        ["vergangen"] = (int)aktion.ElapsedTime,
                        ["puffer"] = Puffer(aktion),
                    });
            }
            catch { }
        }

        System.Runtime.InteropServices.ComEventsHelper.Combine(fmt,
            DatenEreignisse, 512, (Action<object, object>)Fortschritt);
        // Cancelling the token asks the object to stop writing.
        using var anmeldung = abbruch.Register(() => { try { fmt.CancelWrite(); } catch { } });
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            fmt.Write(strom);
        }
        catch (System.Runtime.InteropServices.COMException ex)
            when (abbruch.IsCancellationRequested || ex.HResult == unchecked((int)0xC0AA0002))
        {
            // A COM error counts as cancellation when the token has fired or the error carries
            // this HRESULT.
            throw new OperationCanceledException();
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // Any other COM error is rethrown with `Text(ex)` as its message.
            throw new Exception(Text(ex));
        }
        finally
        {
            try
            { System.Runtime.InteropServices.ComEventsHelper.Remove(fmt, DatenEreignisse, 512,
                    (Action<object, object>)Fortschritt); }
            catch { }
        }
        melden("fertig", sektoren, sektoren, null);
        if (auswerfen) { try { rec.EjectMedia(); } catch { } }
        // For example, 1000 sectors report 2,048,000 bytes, and the seconds are truncated.
        return new JsonObject { ["sekunden"] = (int)uhr.Elapsed.TotalSeconds, ["bytes"] = sektoren * 2048L };
    }
}
