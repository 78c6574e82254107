/*
 * Serves local files to an embedded player over HTTP on the loopback interface, under a
 * per-instance key as the first path segment. The constructor starts the listener and an accept
 * loop, and `Bedienen` handles one request per connection: it reads the header, checks the key,
 * then dispatches on the second segment (`v`, `d`, `s`, `b`, `u`, `c`) with an id as the third.
 * Apart from `v`, an id only resolves after `Freigeben` has registered the file. Ranged output
 * goes through `StromSenden`, while ffmpeg output goes through `Umwandeln`, which tracks its
 * processes in `laufend` so `Dispose` can kill them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TallaNex.Kern;

/// <summary>Lokaler Server für die eingebaute Wiedergabe (Vorschau).
/// Auf 127.0.0.1 unter einem nur in der Sitzung gültigen Schlüssel wird jede freigegebene Datei als http-Adresse gereicht:
/// direkt mit Range, umgewandelt über ffmpeg, als Cover-Bild, als WebVTT-Untertitel oder als rohe Bytes;
/// dazu virtuelle Auftritte aus Disc-Images als Strom.</summary>
public sealed class MedienServer : IDisposable
{
    /// <summary>
    /// Set by the constructor to the newest instance, and cleared by `Dispose` only while it still
    /// points at that instance.
    /// </summary>
    public static MedienServer? Aktiv { get; private set; }
    public int Port { get; }
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which is read back after `Start`.
    /// </summary>
    private readonly TcpListener lauscher = new(IPAddress.Loopback, 0);
    /// <summary>
    /// 32 hex characters, new for each instance, so addresses from one server never work on
    /// another.
    /// </summary>
    private readonly string schluessel = Guid.NewGuid().ToString("N");
    /// Freigaben: Bezeichner → Quelldatei. Bezeichner statt Pfad in der Adresse.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> frei = new();
    /// Laufende Umwandlungs-Prozesse — bei Dispose werden sie beendet.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, System.Diagnostics.Process> laufend = new();
    /// <summary>
    /// Cancels the accept loop, header reads and ffmpeg pipe reads together.
    /// </summary>
    private readonly CancellationTokenSource ende = new();
    public MedienServer()
    {
        Aktiv = this;
        lauscher.Start();
        // The actual port is only known once the listener has started.
        Port = ((IPEndPoint)lauscher.LocalEndpoint).Port;
        _ = Task.Run(Annehmen);
    }

    /// Basis-Adresse, unter der alles erreichbar ist.
    public string Basis => $"http://127.0.0.1:{Port}/{schluessel}/";

    /// Datei unter einen Bezeichner stellen.
    public string Freigeben(string datei)
    {
        // First 16 hex characters (64 bits) of SHA-1 over the lower-cased path, so the same path
        // always gets the same id, and paths differing only in case share one id, the later call
        // overwriting the mapping.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            Encoding.UTF8.GetBytes(datei.ToLowerInvariant())))[..16];
        frei[id] = datei;
        return id;
    }

    private async Task Annehmen()
    {
        while (!ende.IsCancellationRequested)
        {
            TcpClient c;
            // Accepting throws once `ende` is cancelled or the listener is stopped, which ends the
            // loop.
            try { c = await lauscher.AcceptTcpClientAsync(ende.Token); } catch { break; }
            // Not awaited, so a slow client never holds up accepting the next one.
            _ = Task.Run(() => Bedienen(c));
        }
    }

    private async Task Bedienen(TcpClient c)
    {
        using (c)
        try
        {
            c.NoDelay = true;
            using var s = c.GetStream();
            // Anfrage lesen: Startzeile bis zur Leerzeile.
            var kopf = new StringBuilder();
            // Reads one byte at a time so nothing past the blank line is consumed.
            var puffer = new byte[1];
            int leer = 0;
            // Header capped at 8192 characters; if the cap is hit, parsing goes on with what was
            // read.
            while (kopf.Length < 8192)
            {
                if (await s.ReadAsync(puffer, ende.Token) == 0) return;
                char ch = (char)puffer[0]; kopf.Append(ch);
                // `leer` counts line feeds with only `\r` between them: in "Host: x\r\n\r\n" the
                // first `\n` gives 1, `\r` leaves it, the second `\n` gives 2 and stops.
                if (ch == '\n') { if (++leer == 2) break; }
                else if (ch != '\r') leer = 0;
            }
            var zeilen = kopf.ToString().Split("\r\n");
            var anfrage = zeilen[0].Split(' ');
            if (anfrage.Length < 2) return;
            string methode = anfrage[0], ziel = anfrage[1];
            // Value of the first Range header, e.g. "bytes=100-", or null.
            var range = zeilen.FirstOrDefault(z => z.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))?[6..].Trim();
            int fragezeichen = ziel.IndexOf('?');
            string pfad = fragezeichen >= 0 ? ziel[..fragezeichen] : ziel;
            var abfrage = System.Web.HttpUtility.ParseQueryString(fragezeichen >= 0 ? ziel[(fragezeichen + 1)..] : "");
            // "/KEY/d/ID" becomes ["KEY","d","ID"]; fewer than three segments or a wrong key gives
            // 404.
            var teile = pfad.Trim('/').Split('/');
            if (teile.Length < 3 || teile[0] != schluessel) { await Antwort(s, 404, "Not Found", "text/plain", null); return; }

            // Virtuelle Auftritte aus Disc-Images als Strom anreichen; s. Disc.VirtuellOeffnen.
            if (teile.Length >= 3 && teile[0] == schluessel && teile[1] == "v")
            {
                // Virtual streams bypass `frei`: the third segment goes straight to
                // `Disc.VirtuellOeffnen`, and the stream is disposed after sending.
                using var virtuell = Disc.VirtuellOeffnen(teile[2]);
                if (virtuell == null) { await Antwort(s, 404, "Not Found", "text/plain", null); return; }
                await StromSenden(s, virtuell, "application/octet-stream", range, methode == "HEAD");
                return;
            }

            if (!frei.TryGetValue(teile[2], out var datei)) { await Antwort(s, 404, "Not Found", "text/plain", null); return; }
            switch (teile[1])
            {
                case "d":   // die Datei selbst, mit Range (Vor- und Zurückspulen).
                    await Direkt(s, datei, range, methode == "HEAD");
                    break;
                case "s":   // ab t über ffmpeg umgewandelt.
                    // Invariant culture so "12.5" parses on any locale; defaults are t=0, a=0,
                    // b=-1.
                    double t = double.TryParse(abfrage["t"], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var tWert) ? tWert : 0;
                    int ton = int.TryParse(abfrage["a"], out var tonWert) ? tonWert : 0;
                    int bildUt = int.TryParse(abfrage["b"], out var bildWert) ? bildWert : -1;
                    await Umwandeln(s, datei, t, ton, bildUt, methode == "HEAD");
                    break;
                case "b":   // Cover-Bild: erst aus den Tags, sonst über Medien.
                    var cover = Tags.Kennt(datei) ? Tags.Cover(datei) : null;
                    // Cover from the tags (its `Item1` bytes) wins; `Medien.Cover` is only asked
                    // when that yields nothing.
                    var bild = cover?.Item1 ?? Medien.Cover(datei);
                    if (bild == null) { await Antwort(s, 404, "Not Found", "text/plain", null); break; }
                    await Antwort(s, 200, "OK", Tags.Typ(bild), bild);
                    break;
                case "u":   // Untertitel einer Nebenspur als WebVTT.
                    int nr = int.TryParse(abfrage["n"], out int nrWert) ? nrWert : 0;
                    byte[]? vtt = null;
                    string? utFehler = null;
                    // Run off the request task; an exception's message becomes the 500 body, a
                    // null result without exception gives an empty one.
                    try { vtt = await Task.Run(() => Medien.UntertitelVtt(datei, nr)); }
                    catch (Exception ex) { utFehler = ex.Message; Medien.Protokoll($"Untertitel {datei} #{nr}: {ex.Message}"); }
                    if (vtt == null)
                        await Antwort(s, 500, "Error", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(utFehler ?? ""));
                    else await Antwort(s, 200, "OK", "text/vtt; charset=utf-8", vtt);
                    break;
                case "c":   // rohe Bytes der Datei.
                {
                    byte[]? roh = null;
                    // Any read failure is answered with 404; the whole file is held in memory.
                    try { roh = File.ReadAllBytes(datei); } catch { }
                    if (roh == null) await Antwort(s, 404, "Not Found", "text/plain", null);
                    else await Antwort(s, 200, "OK", Tags.Typ(roh), roh);
                    break;
                }
                default: await Antwort(s, 404, "Not Found", "text/plain", null); break;
            }
        }
        catch { /* Verbindung weg */ }
    }

    private static async Task Antwort(NetworkStream s, int code, string text, string typ, byte[]? daten)
    {
        // Content-Length is 0 when there is no body, and `Connection: close` matches the
        // one-request-per-connection handling.
        var kopf = $"HTTP/1.1 {code} {text}\r\nContent-Type: {typ}\r\nContent-Length: {daten?.Length ?? 0}\r\n" +
                   $"Cache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(kopf));
        if (daten != null) await s.WriteAsync(daten);
    }

    /// <summary>
    /// Extensions not listed fall back to video/mp4.
    /// </summary>
    private static string Typ(string datei) => Path.GetExtension(datei).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".m4a" or ".aac" => "audio/mp4",
        ".wav" => "audio/wav",
        ".flac" => "audio/flac",
        ".ogg" or ".oga" => "audio/ogg",
        ".opus" => "audio/ogg",
        ".webm" => "video/webm",
        ".mov" => "video/quicktime",
        _ => "video/mp4",
    };

    /// Die Datei selbst, mit Range.
    private static async Task Direkt(NetworkStream s, string datei, string? range, bool nurKopf)
    {
        // Sharing Write and Delete lets other code change or remove the file while it is streamed.
        using var f = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, true);
        await StromSenden(s, f, Typ(datei), range, nurKopf);
    }

    /// Einen Strom mit Range anreichen — eine echte Datei oder ein virtueller Auftritt, beides wird gleich behandelt.
    private static async Task StromSenden(NetworkStream s, Stream f, string typ, string? range, bool nurKopf)
    {
        // Without a Range header the whole stream is sent: `von`=0, `bis`=last byte.
        long gesamt = f.Length, von = 0, bis = gesamt - 1;
        bool teilweise = false;
        if (range != null && range.StartsWith("bytes="))
        {
            // Only the first range of a list is used. With `gesamt`=1000: "bytes=-200" gives
            // `von`=800; "bytes=500-" gives 500–999; "bytes=100-1999" is capped to 100–999.
            var erste = range[6..].Split(',')[0].Split('-');
            if (erste[0] == "" && long.TryParse(erste[1], out long suffix)) von = Math.Max(0, gesamt - suffix);
            else { long.TryParse(erste[0], out von); if (erste.Length > 1 && long.TryParse(erste[1], out long b)) bis = Math.Min(b, gesamt - 1); }
            teilweise = true;
            // A start at or past the end gets 416 with the total length and no body.
            if (von >= gesamt)
            {
                await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{gesamt}\r\nConnection: close\r\n\r\n"));
                return;
            }
        }
        // For 100–199 this gives 100 bytes.
        long bytes = bis - von + 1;
        string kopf = (teilweise ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n") +
                      $"Content-Type: {typ}\r\nAccept-Ranges: bytes\r\nContent-Length: {bytes}\r\n" +
                      (teilweise ? $"Content-Range: bytes {von}-{bis}/{gesamt}\r\n" : "") +
                      "Cache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(kopf));
        // HEAD receives the same headers without a body.
        if (nurKopf) return;
        f.Position = von;
        var buf = new byte[256 * 1024];
        while (bytes > 0)
        {
            // Reads never exceed the bytes still owed, and an early end of stream stops the loop.
            int n = await f.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, bytes)));
            if (n <= 0) break;
            await s.WriteAsync(buf.AsMemory(0, n));
            bytes -= n;
        }
    }

    /// Über ffmpeg umgewandelt ab der Stelle ab: Video als mp4, Audio als mp3.
    /// Kein Range möglich (die Länge ist unbekannt, bis ffmpeg endet) — einmal geliefert.
    private async Task Umwandeln(NetworkStream s, string datei, double ab, int ton, int bildUt, bool nurKopf)
    {
        var info = Medien.Lesen(datei);
        string typ = info.Video ? "video/mp4" : "audio/mpeg";
        // No Content-Length or Accept-Ranges; the body ends when the connection closes.
        var kopf = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + typ + "\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n");
        // HEAD is answered without starting ffmpeg.
        if (nurKopf) { await s.WriteAsync(kopf); return; }
        var buf = new byte[65536];
        // Liefert ffmpeg mit Grafikkartenbeschleunigung nichts, wird einmal ohne sie neu gestartet —
        // noch bevor der Antwortkopf gesendet ist.
        for (int versuch = 0; versuch < 2; versuch++)
        {
            var args = Medien.PlayerArgs(datei, info, ab, ton, bildUt);
            // Counts as hardware encoding when the arguments name one of these encoders.
            bool gpu = info.Video && args.Any(x => x == "h264_nvenc" || x == "h264_qsv" || x == "h264_amf");
            var fehler = new StringBuilder();
            using var p = Medien.Strom(args, fehler);
            // Registered so `Dispose` can kill it mid-stream.
            laufend[p.Id] = p;
            long gesendet = 0; bool abgebrochen = false;
            try
            {
                var aus = p.StandardOutput.BaseStream;
                // The first read happens before the header is written, so a failed start can still
                // be retried or answered with 500.
                int n = await aus.ReadAsync(buf, ende.Token);
                if (n <= 0)
                {
                    p.WaitForExit(2000);
                    Medien.Protokoll($"Abspielen fehlgeschlagen: {datei} (Video {info.VCodec} {info.PixFmt} {info.Breite}x{info.Hoehe}, Ton {info.ACodec})\r\n  ffmpeg {string.Join(' ', args.Select(x => x.Contains(' ') ? "\"" + x + "\"" : x))}\r\n  {fehler}");
                    // Only on the first attempt and only with hardware encoding:
                    // `Medien.H264Rueckfall` runs, then the next pass rebuilds the arguments.
                    if (gpu && versuch == 0) { Medien.H264Rueckfall(); continue; }
                    // Body is ffmpeg's error text, or a fixed message when that is empty.
                    await Antwort(s, 500, "Error", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(fehler.ToString().Trim() is { Length: > 0 } er ? er : "FFmpeg hat nichts geliefert."));
                    break;
                }
                await s.WriteAsync(kopf);
                while (n > 0)
                {
                    await s.WriteAsync(buf.AsMemory(0, n), ende.Token);
                    gesendet += n;
                    n = await aus.ReadAsync(buf, ende.Token);
                }
                break;
            }
            catch { abgebrochen = true; break; }
            finally
            {
                laufend.TryRemove(p.Id, out _);
                // Kills ffmpeg whether the stream ended, failed or was aborted, so no process
                // outlives its request.
                try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
                // Logged only for a non-zero exit with error text and no abort.
                if (!abgebrochen && p.HasExited && p.ExitCode != 0 && fehler.Length > 0)
                    Medien.Protokoll($"FFmpeg-Fehler nach {gesendet / 1024} KB: {datei}\r\n  {fehler}");
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the accept loop and pending reads before the listener and
        // processes go.
        ende.Cancel();
        // A stopped server must not stay the one that others hand out addresses for.
        if (Aktiv == this) Aktiv = null;
        try { lauscher.Stop(); } catch { }
        // Kills the ffmpeg processes still registered at this point.
        foreach (var p in laufend.Values) { try { p.Kill(entireProcessTree: true); } catch { } }
    }
}
