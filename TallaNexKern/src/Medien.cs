using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>
/// Die Medien-Komponente: ffmpeg und ffprobe. Unter Windows liegen sie im Ordner «ffmpeg» neben
/// dem Programm (ffmpeg\ffmpeg.exe); fehlt der Ordner, gelten die auf dem Suchpfad (PATH).
/// Lesen, Umwandeln, der Strom für den Player, Untertitel, Cover, CD-PCM und die Läufe der Autoren.
/// </summary>
public static class Medien
{
    // ------------------------------------------------------------------ Beschreibung einer Datei

    public sealed class Info
    {
        public double Sekunden;
        public string Titel = "", Kuenstler = "", Album = "", Jahr = "";
        /// <summary>Ein eingebettetes Bild (Cover).</summary>
        public bool Bild;
        public bool Video, Audio;
        public int Breite, Hoehe;
        public string VCodec = "", ACodec = "", PixFmt = "";
        /// <summary>Abtastrate des ersten Tons in Hz und seine Kanäle.</summary>
        public int Rate, Kanaele;
        /// <summary>Seitenverhältnis des Bildes, wie es angezeigt wird (Breite/Höhe).</summary>
        public double Seite;
        /// <summary>Halbbilder (interlaced).</summary>
        public bool Halbbilder;
        /// <summary>Bilder je Sekunde des Films (0: unbekannt).</summary>
        public double Bildrate;
        public List<Tonspur> Tonspuren = new();
        public List<Untertitelspur> Untertitel = new();
        /// <summary>Nummern der Ströme in der Datei: das Bild des Films und das Cover (-1: keins).</summary>
        internal int VideoStrom = -1, BildStrom = -1;
        internal DateTime Stand;

        internal Info Kopie()
        {
            var k = (Info)MemberwiseClone();
            k.Tonspuren = new(Tonspuren);
            k.Untertitel = new(Untertitel);
            return k;
        }
    }

    /// <summary>Eine Tonspur; Nr zählt nur die Tonspuren (0, 1 …).</summary>
    public sealed class Tonspur
    {
        public int Nr;
        public string Sprache = "", Titel = "", Codec = "";
        public int Kanaele;
        public bool Standard;
    }

    /// <summary>Eine Untertitelspur; Nr zählt nur die Untertitel. Bild: Bild-Untertitel (DVD, Blu-ray).</summary>
    public sealed class Untertitelspur
    {
        public int Nr;
        public string Sprache = "", Titel = "", Codec = "";
        public bool Bild, Standard, Erzwungen;
    }

    // ------------------------------------------------------------------ Formate

    /// <summary>Die Musikformate des Umwandelns und Rippens.</summary>
    public static readonly string[] MusikFormate = { "mp3", "m4a", "flac", "ogg", "opus", "wav", "wma", "aiff", "alac" };

    public static readonly string[] MusikEndungen =
        { ".mp3", ".m4a", ".m4b", ".aac", ".flac", ".ogg", ".oga", ".opus", ".wav", ".wma", ".aiff", ".aif", ".mka", ".ac3" };

    public static readonly string[] VideoEndungen =
        { ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".webm", ".wmv", ".mpg", ".mpeg", ".ts", ".m2ts", ".mts", ".flv", ".3gp" };

    /// <summary>Alle Endungen, für die sich das Programm bei Windows anmeldet.</summary>
    public static readonly string[] Alle = MusikEndungen.Concat(VideoEndungen).ToArray();

    /// <summary>Die Endung eines Formats: ALAC steckt in M4A.</summary>
    public static string Endung(string format) => format.ToLowerInvariant() switch
    {
        "alac" => ".m4a",
        var f => "." + f.TrimStart('.'),
    };

    // ------------------------------------------------------------------ ffmpeg finden

    private static bool Windows => Path.DirectorySeparatorChar == '\\';
    private static string Ordner => Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    /// <summary>Das Programm im Ordner ffmpeg neben TallaNex, sonst auf dem Suchpfad; null, wenn es fehlt.</summary>
    private static string? Finden(string name)
    {
        var datei = name + (Windows ? ".exe" : "");
        if (Directory.Exists(Ordner))
        {
            var p = Path.Combine(Ordner, datei);
            return File.Exists(p) ? p : null;
        }
        foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (d.Trim() == "") continue;
            try { var p = Path.Combine(d.Trim().Trim('"'), datei); if (File.Exists(p)) return p; } catch { }
        }
        return null;
    }

    private static readonly Lazy<string?> FfmpegPfad = new(() => Finden("ffmpeg"));
    private static readonly Lazy<string?> FfprobePfad = new(() => Finden("ffprobe"));

    /// <summary>ffmpeg und ffprobe sind da.</summary>
    public static bool Da => FfmpegPfad.Value != null && FfprobePfad.Value != null;

    private static string Fehlt(string name) =>
        $"Die Medien-Komponente ({(Windows ? @"ffmpeg\" + name + ".exe" : name)}) fehlt. Bitte TallaNex neu installieren.";

    private static string Exe(string name) =>
        (name == "ffprobe" ? FfprobePfad.Value : FfmpegPfad.Value) ?? throw new Exception(Fehlt(name));

    /// <summary>Startet ffmpeg oder ffprobe; lässt es sich nicht starten, sagt die Meldung klar, dass die Datei beschädigt ist.</summary>
    private static Process Starten(string name, IEnumerable<string> args)
    {
        var exe = Exe(name);
        var psi = new ProcessStartInfo(exe, Befehlszeile(args))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        try { return Process.Start(psi) ?? throw new Win32Exception(); }
        catch (Win32Exception)
        {
            if (!File.Exists(exe)) throw new Exception(Fehlt(name));
            throw new Exception($"Der Umwandler ({(Windows ? @"ffmpeg\" + name + ".exe" : exe)}) ist beschädigt und lässt sich "
                + "nicht starten. Bitte TallaNex neu installieren.");
        }
    }

    /// <summary>Eine Befehlszeile nach den Regeln von Windows (CommandLineToArgvW).</summary>
    private static string Befehlszeile(IEnumerable<string> args)
    {
        var sb = new StringBuilder();
        foreach (var a in args)
        {
            if (sb.Length > 0) sb.Append(' ');
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { sb.Append(a); continue; }
            sb.Append('"');
            int striche = 0;
            foreach (char c in a)
            {
                if (c == '\\') { striche++; continue; }
                // Backslashes before a quote are doubled, and the quote itself is escaped.
                if (c == '"') sb.Append('\\', striche * 2 + 1);
                else sb.Append('\\', striche);
                striche = 0;
                sb.Append(c);
            }
            sb.Append('\\', striche * 2).Append('"');
        }
        return sb.ToString();
    }

    private static void Beenden(Process p) { try { if (!p.HasExited) p.Kill(); } catch { } }

    /// <summary>Ein Lauf mit ganzer Ausgabe: Rückgabewert, die Bytes der Standardausgabe und die Fehlerausgabe.</summary>
    private static (int code, byte[] aus, string fehler) Roh(string name, IEnumerable<string> args, int ms, CancellationToken t)
    {
        using var p = Starten(name, args);
        var aus = new MemoryStream();
        var lesen = p.StandardOutput.BaseStream.CopyToAsync(aus);
        var fehler = p.StandardError.ReadToEndAsync();
        using (t.Register(() => Beenden(p)))
        {
            if (!p.WaitForExit(ms))
            {
                Beenden(p);
                throw new TimeoutException($"{name} hat nicht rechtzeitig geantwortet.");
            }
            p.WaitForExit();
            try { Task.WaitAll(new Task[] { lesen, fehler }, 10000); } catch { }
        }
        t.ThrowIfCancellationRequested();
        return (p.ExitCode, aus.ToArray(), fehler.Status == TaskStatus.RanToCompletion ? fehler.Result : "");
    }

    /// <summary>Die letzte aussagekräftige Zeile der Fehlerausgabe von ffmpeg.</summary>
    private static string Letzte(string fehler) =>
        fehler.Split('\n').Select(x => x.Trim()).LastOrDefault(x => x != "") ?? "";

    // ------------------------------------------------------------------ Lesen

    private static readonly ConcurrentDictionary<string, Info> Gemerkt = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Dauer, Tags, Bild, Ton, Spuren einer Datei über ffprobe; gemerkt bis <see cref="Vergessen"/>
    /// (oder bis sich die Datei ändert).</summary>
    public static Info Lesen(string datei)
    {
        // Eine Adresse oder ein concat: von Disc.Datei (Titel einer Film-Disc) ist keine Datei.
        bool strom = datei.Contains("://") || datei.StartsWith("concat:", StringComparison.OrdinalIgnoreCase);
        var voll = strom ? datei : Path.GetFullPath(datei);
        var stand = strom ? default : File.GetLastWriteTimeUtc(voll);
        if (Gemerkt.TryGetValue(voll, out var alt) && alt.Stand == stand) return alt.Kopie();
        if (!strom && !File.Exists(voll) && !Directory.Exists(voll)) throw new Exception("Die Datei gibt es nicht: " + datei);
        var (code, aus, fehler) = Roh("ffprobe", new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", voll },
            60000, default);
        JsonObject? j = null;
        try { j = JsonNode.Parse(Encoding.UTF8.GetString(aus)) as JsonObject; } catch { }
        if (code != 0 || j == null || j["format"] == null)
            throw new Exception($"Die Datei lässt sich nicht lesen: {Path.GetFileName(datei)}"
                + (Letzte(fehler) is { Length: > 0 } l ? $" ({l})" : ""));
        var i = Auswerten(j);
        i.Stand = stand;
        Gemerkt[voll] = i;
        return i.Kopie();
    }

    /// <summary>Vergisst, was über die Datei gemerkt ist (nach dem Schreiben von Tags).</summary>
    public static void Vergessen(string datei)
    {
        try { Gemerkt.TryRemove(Path.GetFullPath(datei), out _); } catch { }
    }

    private static string Text(JsonNode? n) => n is JsonValue v ? v.ToString().Trim() : "";
    private static double Zahl(JsonNode? n) =>
        double.TryParse(Text(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    private static bool Wahr(JsonNode? n) => Zahl(n) != 0;

    /// <summary>Ein Tag ohne Rücksicht auf Groß- und Kleinschreibung (Vorbis schreibt TITLE, MP4 title).</summary>
    private static string Tag(JsonNode? tags, params string[] namen)
    {
        if (tags is not JsonObject o) return "";
        foreach (var n in namen)
            foreach (var kv in o)
                if (string.Equals(kv.Key, n, StringComparison.OrdinalIgnoreCase) && Text(kv.Value) is { Length: > 0 } s)
                    return s;
        return "";
    }

    private static Info Auswerten(JsonObject j)
    {
        var i = new Info();
        var format = j["format"];
        var stroeme = (j["streams"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        i.Sekunden = Zahl(format?["duration"]);
        if (i.Sekunden <= 0) i.Sekunden = stroeme.Select(s => Zahl(s["duration"])).DefaultIfEmpty(0).Max();
        // Ogg and Opus keep their comments with the audio stream, the others in the container.
        var tonTags = stroeme.FirstOrDefault(s => Text(s["codec_type"]) == "audio")?["tags"];
        string T(params string[] n) => Tag(format?["tags"], n) is { Length: > 0 } s ? s : Tag(tonTags, n);
        i.Titel = T("title");
        i.Kuenstler = T("artist", "album_artist", "performer");
        i.Album = T("album");
        var datum = T("date", "year", "originaldate");
        i.Jahr = datum.Length >= 4 && datum.Take(4).All(char.IsDigit) ? datum[..4] : datum;

        int nTon = 0, nUt = 0;
        foreach (var s in stroeme)
        {
            var art = Text(s["codec_type"]);
            var codec = Text(s["codec_name"]);
            var disp = s["disposition"];
            int index = (int)Zahl(s["index"]);
            if (art == "video")
            {
                if (Wahr(disp?["attached_pic"]))
                {
                    if (i.BildStrom < 0) { i.BildStrom = index; i.Bild = true; }
                    continue;
                }
                if (i.VideoStrom >= 0) continue;
                i.Video = true;
                i.VideoStrom = index;
                i.VCodec = codec;
                i.PixFmt = Text(s["pix_fmt"]);
                i.Breite = (int)Zahl(s["width"]);
                i.Hoehe = (int)Zahl(s["height"]);
                i.Seite = Verhaeltnis(Text(s["display_aspect_ratio"]));
                if (i.Seite <= 0 && i.Hoehe > 0)
                {
                    var sar = Verhaeltnis(Text(s["sample_aspect_ratio"]));
                    i.Seite = i.Breite * (sar > 0 ? sar : 1) / (double)i.Hoehe;
                }
                i.Bildrate = Bruch(Text(s["avg_frame_rate"]));
                if (i.Bildrate <= 0 || i.Bildrate > 200) i.Bildrate = Bruch(Text(s["r_frame_rate"]));
                var felder = Text(s["field_order"]);
                i.Halbbilder = felder is "tt" or "bb" or "tb" or "bt";
            }
            else if (art == "audio")
            {
                var sp = new Tonspur
                {
                    Nr = nTon++, Codec = codec, Kanaele = (int)Zahl(s["channels"]),
                    Sprache = Sprache(Tag(s["tags"], "language")), Titel = Tag(s["tags"], "title"),
                    Standard = Wahr(disp?["default"]),
                };
                i.Tonspuren.Add(sp);
                if (!i.Audio)
                {
                    i.Audio = true;
                    i.ACodec = codec;
                    i.Rate = (int)Zahl(s["sample_rate"]);
                    i.Kanaele = sp.Kanaele;
                }
            }
            else if (art == "subtitle")
            {
                i.Untertitel.Add(new Untertitelspur
                {
                    Nr = nUt++, Codec = codec,
                    Sprache = Sprache(Tag(s["tags"], "language")), Titel = Tag(s["tags"], "title"),
                    Bild = codec is "hdmv_pgs_subtitle" or "dvd_subtitle" or "dvb_subtitle" or "xsub",
                    Standard = Wahr(disp?["default"]), Erzwungen = Wahr(disp?["forced"]),
                });
            }
        }
        return i;
    }

    private static string Sprache(string s) => s is "und" or "unk" ? "" : s;

    private static double Bruch(string s) => Verhaeltnis(s.Replace('/', ':'));

    private static double Verhaeltnis(string s)
    {
        var t = s.Split(':');
        return t.Length == 2 && double.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && a > 0 && b > 0 ? a / b : 0;
    }

    // ------------------------------------------------------------------ Player

    /// <summary>
    /// Spielt das Audio- bzw. Video-Element der Seite (Chromium) die Datei so, wie sie ist?
    /// Sonst geht sie über <see cref="PlayerArgs"/> umgewandelt.
    /// </summary>
    public static bool Direkt(string datei, Info info)
    {
        var ext = Path.GetExtension(datei).ToLowerInvariant();
        var a = info.ACodec;
        // The element plays only one audio track; the choice of another needs the converted route.
        if (info.Tonspuren.Count > 1) return false;
        if (info.Video)
        {
            bool farbe = info.PixFmt is "yuv420p" or "yuvj420p";
            return ext switch
            {
                ".mp4" or ".m4v" or ".mov" => info.VCodec is "h264" or "av1" or "vp9" && farbe
                    && (!info.Audio || a is "aac" or "mp3" or "opus" or "flac"),
                ".webm" => info.VCodec is "vp8" or "vp9" or "av1" && (!info.Audio || a is "opus" or "vorbis"),
                _ => false,
            };
        }
        if (!info.Audio) return false;
        return ext switch
        {
            ".mp3" => a == "mp3",
            ".m4a" or ".m4b" or ".mp4" or ".aac" => a is "aac" or "mp3" or "flac" or "opus",
            ".flac" => a == "flac",
            ".ogg" or ".oga" or ".opus" => a is "vorbis" or "opus" or "flac",
            ".wav" => a is "pcm_s16le" or "pcm_u8" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le",
            ".webm" => a is "opus" or "vorbis",
            _ => false,
        };
    }

    private static readonly string[] Hardware = { "h264_nvenc", "h264_qsv", "h264_amf" };
    private static readonly object H264Sperre = new();
    private static List<string>? h264Liste;

    /// <summary>
    /// Der H.264-Kodierer für die Umwandlung: ein Kodierer der Grafikkarte (NVIDIA, Intel, AMD), wenn ffmpeg einen hat,
    /// der hier wirklich läuft (einmal mit einem kurzen Probebild geprüft), sonst libx264 auf dem Prozessor.
    /// </summary>
    public static string H264()
    {
        lock (H264Sperre)
        {
            if (h264Liste == null)
            {
                var liste = new List<string>();
                var (_, aus, _) = Roh("ffmpeg", new[] { "-hide_banner", "-encoders" }, 30000, default);
                var vorhanden = Encoding.UTF8.GetString(aus);
                foreach (var k in Hardware)
                {
                    if (!vorhanden.Contains(" " + k + " ")) continue;
                    try
                    {
                        var probe = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error",
                            "-f", "lavfi", "-i", "color=c=black:s=320x240:r=25:d=0.4", "-frames:v", "10",
                            "-pix_fmt", Pixel(k), "-c:v", k, "-f", "null", "-" };
                        if (Kurz(probe, 20000)) liste.Add(k);
                    }
                    catch { }
                }
                liste.Add("libx264");
                h264Liste = liste;
            }
            return h264Liste[0];
        }
    }

    /// <summary>Der gewählte Kodierer der Grafikkarte hat versagt: der nächste, zuletzt libx264.</summary>
    public static void H264Rueckfall()
    {
        lock (H264Sperre)
        {
            if (h264Liste == null) H264();
            if (h264Liste!.Count > 1) h264Liste.RemoveAt(0);
            Protokoll("H.264 jetzt mit " + h264Liste[0]);
        }
    }

    private static string Pixel(string kodierer) => kodierer == "h264_qsv" ? "nv12" : "yuv420p";

    /// <summary>Kodierer-Einstellungen für eine Qualitätsstufe (kleiner ist besser, wie bei -crf).</summary>
    private static string[] H264Args(string k, int q) => k switch
    {
        "h264_nvenc" => new[] { "-c:v", k, "-preset", "p4", "-rc", "vbr", "-cq", q.ToString(), "-b:v", "0" },
        "h264_qsv" => new[] { "-c:v", k, "-preset", "veryfast", "-global_quality", q.ToString() },
        "h264_amf" => new[] { "-c:v", k, "-quality", "speed", "-rc", "cqp", "-qp_i", q.ToString(), "-qp_p", q.ToString() },
        _ => new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", q.ToString() },
    };

    private static string Zahl(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Die Argumente für den Strom zur Seite: ab Sekunde «ab», Tonspur «ton», Bild-Untertitel «bildUt» eingerechnet
    /// (-1: keiner). Video als fragmentiertes MP4 (H.264/AAC), das schon beim Laden spielt; Musik als MP3.
    /// </summary>
    public static List<string> PlayerArgs(string datei, Info info, double ab, int ton, int bildUt)
    {
        var a = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error" };
        if (ab > 0) a.AddRange(new[] { "-ss", Zahl(ab) });
        a.AddRange(new[] { "-i", datei });
        int tonNr = Math.Max(0, Math.Min(ton, info.Tonspuren.Count - 1));
        if (info.Video)
        {
            var k = H264();
            var bild = (info.Halbbilder ? "yadif," : "") + "scale=trunc(iw/2)*2:trunc(ih/2)*2,format=" + Pixel(k);
            var v = "0:" + Math.Max(0, info.VideoStrom);
            if (bildUt >= 0 && bildUt < info.Untertitel.Count)
                // Scales the subtitle canvas to the picture (a DVD subtitle is 720×576 whatever the video), then lays it on.
                a.AddRange(new[] { "-filter_complex",
                    $"[0:s:{bildUt}][{v}]scale2ref[ut][b];[b][ut]overlay=eof_action=pass:repeatlast=0,{bild}[v]", "-map", "[v]" });
            else a.AddRange(new[] { "-map", v, "-vf", bild });
            a.AddRange(H264Args(k, 21));
            a.AddRange(new[] { "-force_key_frames", "expr:gte(t,n_forced*2)" });
            if (info.Audio) a.AddRange(new[] { "-map", $"0:a:{tonNr}", "-c:a", "aac", "-b:a", "192k", "-ac", "2" });
            a.AddRange(new[] { "-sn", "-dn", "-map_metadata", "-1",
                "-f", "mp4", "-movflags", "frag_keyframe+empty_moov+default_base_moof", "pipe:1" });
        }
        else a.AddRange(new[] { "-map", $"0:a:{tonNr}", "-vn", "-c:a", "libmp3lame", "-b:a", "320k",
            "-map_metadata", "-1", "-f", "mp3", "pipe:1" });
        return a;
    }

    /// <summary>Startet ffmpeg mit den Argumenten; die Ausgabe liest der Aufrufer, die Fehlerausgabe sammelt «fehler».</summary>
    public static Process Strom(IEnumerable<string> args, StringBuilder fehler)
    {
        var p = Starten("ffmpeg", args);
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (fehler) fehler.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>Eine Untertitelspur (Nr unter den Untertiteln) als WebVTT.</summary>
    public static byte[]? UntertitelVtt(string datei, int nr)
    {
        var info = Lesen(datei);
        if (nr < 0 || nr >= info.Untertitel.Count) throw new Exception($"Die Datei hat keinen Untertitel Nr. {nr + 1}.");
        if (info.Untertitel[nr].Bild) throw new Exception("Bild-Untertitel werden ins Bild gerechnet, nicht als Text gezeigt.");
        var (code, aus, fehler) = Roh("ffmpeg", new[] { "-hide_banner", "-nostdin", "-loglevel", "error",
            "-i", datei, "-map", $"0:s:{nr}", "-c:s", "webvtt", "-f", "webvtt", "pipe:1" }, 120000, default);
        if (code != 0 || aus.Length == 0) throw new Exception("Der Untertitel lässt sich nicht umwandeln: " + Letzte(fehler));
        return aus;
    }

    /// <summary>Die Bytes des eingebetteten Bildes (Cover), null, wenn keins drin ist.</summary>
    public static byte[]? Cover(string datei)
    {
        try
        {
            var info = Lesen(datei);
            if (info.BildStrom < 0) return null;
            var (code, aus, _) = Roh("ffmpeg", new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-i", datei,
                "-map", "0:" + info.BildStrom, "-frames:v", "1", "-c", "copy", "-f", "image2pipe", "pipe:1" }, 30000, default);
            return code == 0 && aus.Length > 0 ? aus : null;
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ Umwandeln

    /// <summary>Ton-Kodierer und Container eines Musikformats.</summary>
    private static List<string> TonArgs(string format, int kbit)
    {
        var b = Math.Max(32, kbit > 0 ? kbit : 256) + "k";
        return format switch
        {
            "mp3" => new() { "-c:a", "libmp3lame", "-b:a", Math.Min(320, kbit > 0 ? kbit : 256) + "k", "-id3v2_version", "3", "-f", "mp3" },
            "m4a" or "aac" => new() { "-c:a", "aac", "-b:a", b, "-f", "ipod" },
            "alac" => new() { "-c:a", "alac", "-f", "ipod" },
            "flac" => new() { "-c:a", "flac", "-f", "flac" },
            "ogg" => new() { "-c:a", "libvorbis", "-b:a", b, "-f", "ogg" },
            "opus" => new() { "-c:a", "libopus", "-b:a", Math.Min(510, kbit > 0 ? kbit : 192) + "k", "-ar", "48000", "-f", "opus" },
            "wav" => new() { "-c:a", "pcm_s16le", "-f", "wav" },
            "wma" => new() { "-c:a", "wmav2", "-b:a", Math.Min(320, kbit > 0 ? kbit : 192) + "k", "-f", "asf" },
            "aiff" => new() { "-c:a", "pcm_s16be", "-f", "aiff" },
            _ => throw new Exception($"Das Musikformat «{format}» kennt TallaNex nicht."),
        };
    }

    /// <summary>Das Musikformat zu einer Endung; eine M4A ohne Bitrate (0) wird verlustfrei (ALAC).</summary>
    private static string? MusikFormat(string ext, int kbit) => ext switch
    {
        ".mp3" => "mp3", ".m4a" or ".m4b" => kbit <= 0 ? "alac" : "m4a", ".aac" => "m4a", ".flac" => "flac",
        ".ogg" or ".oga" => "ogg", ".opus" => "opus", ".wav" => "wav", ".wma" => "wma", ".aiff" or ".aif" => "aiff",
        _ => null,
    };

    /// <summary>Die Qualitätsstufe des Videos: «klein», «hoch»/«original», sonst gut.</summary>
    private static int Guete(string qual) => qual.ToLowerInvariant() switch
    {
        "klein" => 27,
        "hoch" or "original" or "beste" => 18,
        _ => 22,
    };

    /// <summary>
    /// Wandelt Musik oder Video um; die Endung des Ziels wählt das Format. «nurTon» nimmt nur den Ton.
    /// Meldet die umgewandelten Sekunden und die Dauer. Bei Fehler oder Abbruch bleibt kein halbes Ziel liegen.
    /// </summary>
    public static void Umwandeln(string quelle, string ziel, string qual, int kbit, bool nurTon,
        Action<double, double> melden, CancellationToken t)
    {
        var info = Lesen(quelle);
        var ext = Path.GetExtension(ziel).ToLowerInvariant();
        var musik = MusikFormat(ext, kbit);
        if (!info.Audio && (nurTon || musik != null)) throw new Exception("Die Datei hat keinen Ton.");
        if (!info.Video && !info.Audio) throw new Exception("Die Datei enthält weder Bild noch Ton.");
        double dauer = Math.Max(0.001, info.Sekunden);
        for (int versuch = 0; ; versuch++)
        {
            List<string> a;
            string? kodierer = null;
            if (musik != null || nurTon || !info.Video)
            {
                a = new() { "-i", quelle, "-map", "0:a:0" };
                // The cover goes along where the format holds one.
                if (info.BildStrom >= 0 && musik is "mp3" or "flac" or "m4a" or "alac")
                    a.AddRange(new[] { "-map", "0:" + info.BildStrom, "-c:v", "copy", "-disposition:v:0", "attached_pic" });
                else a.Add("-vn");
                a.AddRange(new[] { "-sn", "-dn" });
                a.AddRange(musik != null ? TonArgs(musik, kbit) : VideoTon(ext));
            }
            else
            {
                (a, kodierer) = VideoArgs(quelle, info, ext, Guete(qual), kbit);
            }
            a.Add(ziel);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ziel))!);
                Lauf(a, dauer, s => melden(Math.Min(s, dauer), dauer), t);
                melden(dauer, dauer);
                return;
            }
            catch (Exception e)
            {
                Hilfen.Weg(ziel);
                if (e is OperationCanceledException || t.IsCancellationRequested) throw;
                // A graphics encoder that fails falls back once to the next (finally the processor).
                if (versuch > 0 || kodierer == null || kodierer == "libx264") throw;
                Protokoll($"Umwandeln mit {kodierer} fehlgeschlagen: {quelle}\r\n  {e.Message}");
                H264Rueckfall();
            }
        }
    }

    /// <summary>Nur der Ton in einen Video-Container.</summary>
    private static List<string> VideoTon(string ext) => ext switch
    {
        ".webm" => new() { "-c:a", "libopus", "-b:a", "192k" },
        ".avi" => new() { "-c:a", "libmp3lame", "-b:a", "256k" },
        ".wmv" => new() { "-c:a", "wmav2", "-b:a", "192k", "-f", "asf" },
        ".mpg" or ".mpeg" => new() { "-c:a", "mp2", "-b:a", "256k", "-f", "mpeg" },
        ".mkv" => new() { "-c:a", "aac", "-b:a", "256k", "-f", "matroska" },
        ".ts" or ".m2ts" => new() { "-c:a", "aac", "-b:a", "256k", "-f", "mpegts" },
        _ => new() { "-c:a", "aac", "-b:a", "256k" },
    };

    private static (List<string>, string?) VideoArgs(string quelle, Info info, string ext, int q, int kbit)
    {
        var a = new List<string> { "-i", quelle, "-map", "0:" + Math.Max(0, info.VideoStrom) };
        if (info.Audio) a.AddRange(new[] { "-map", "0:a:0" });
        var bild = (info.Halbbilder ? "yadif," : "") + "scale=trunc(iw/2)*2:trunc(ih/2)*2";
        string? k = null;
        int ab = Math.Max(96, Math.Min(320, kbit > 0 ? kbit : 192));
        switch (ext)
        {
            case ".webm":
                a.AddRange(new[] { "-vf", bild + ",format=yuv420p", "-c:v", "libvpx-vp9", "-crf", (q + 10).ToString(), "-b:v", "0",
                    "-row-mt", "1", "-deadline", "good", "-cpu-used", "4", "-c:a", "libopus", "-b:a", ab + "k", "-f", "webm" });
                break;
            case ".avi":
                a.AddRange(new[] { "-vf", bild + ",format=yuv420p", "-c:v", "mpeg4", "-vtag", "XVID", "-q:v", (q / 6).ToString(),
                    "-c:a", "libmp3lame", "-b:a", ab + "k", "-f", "avi" });
                break;
            case ".wmv":
                a.AddRange(new[] { "-vf", bild + ",format=yuv420p", "-c:v", "wmv2", "-q:v", (q / 6).ToString(),
                    "-c:a", "wmav2", "-b:a", Math.Min(ab, 192) + "k", "-f", "asf" });
                break;
            case ".mpg": case ".mpeg":
                a.AddRange(new[] { "-vf", bild + ",format=yuv420p", "-c:v", "mpeg2video", "-q:v", (q / 6).ToString(),
                    "-c:a", "mp2", "-b:a", ab + "k", "-f", "mpeg" });
                break;
            default:
                k = H264();
                a.AddRange(new[] { "-vf", bild + ",format=" + Pixel(k) });
                a.AddRange(H264Args(k, q));
                a.AddRange(new[] { "-c:a", "aac", "-b:a", ab + "k" });
                a.AddRange(ext switch
                {
                    ".mkv" => new[] { "-f", "matroska" },
                    ".ts" or ".m2ts" => new[] { "-f", "mpegts" },
                    ".flv" => new[] { "-f", "flv" },
                    ".mov" => new[] { "-movflags", "+faststart", "-f", "mov" },
                    _ => new[] { "-movflags", "+faststart", "-f", "mp4" },
                });
                break;
        }
        a.AddRange(new[] { "-sn", "-dn" });
        return (a, k);
    }

    // ------------------------------------------------------------------ Audio-CD und Rippen

    /// <summary>
    /// Der Ton einer Datei als rohes CD-PCM (44,1 kHz, 16 Bit, Stereo), auf ganze CD-Sektoren (2352 Bytes) aufgefüllt.
    /// Meldet erledigte und gesamte Millisekunden; gibt die Bytes zurück.
    /// </summary>
    public static long ZuCdPcm(string datei, string ziel, Action<long, long> melden, CancellationToken t)
    {
        var info = Lesen(datei);
        if (!info.Audio) throw new Exception("Die Datei hat keinen Ton: " + Path.GetFileName(datei));
        long gesamt = (long)(Math.Max(0.001, info.Sekunden) * 1000);
        try
        {
            Lauf(new[] { "-i", datei, "-map", "0:a:0", "-vn", "-sn", "-dn", "-ac", "2", "-ar", "44100",
                "-c:a", "pcm_s16le", "-f", "s16le", ziel }, info.Sekunden,
                s => melden(Math.Min(gesamt, (long)(s * 1000)), gesamt), t);
        }
        catch { Hilfen.Weg(ziel); throw; }
        long laenge = new FileInfo(ziel).Length;
        long rest = laenge % 2352;
        if (rest != 0)
        {
            using var f = new FileStream(ziel, FileMode.Append, FileAccess.Write);
            f.Write(new byte[2352 - rest], 0, (int)(2352 - rest));
            laenge += 2352 - rest;
        }
        melden(gesamt, gesamt);
        return laenge;
    }

    /// <summary>Rohes CD-PCM (44,1 kHz, 16 Bit, Stereo) als Musikdatei im Format mit Tags (title, artist, album, track …).</summary>
    public static void PcmSpeichern(string pcm, string ziel, string format, int kbit, Dictionary<string, string> tags, CancellationToken t)
    {
        double sekunden = new FileInfo(pcm).Length / 176400.0;
        var a = new List<string> { "-f", "s16le", "-ar", "44100", "-ac", "2", "-i", pcm };
        foreach (var kv in tags)
            if (!string.IsNullOrWhiteSpace(kv.Value)) a.AddRange(new[] { "-metadata", $"{kv.Key}={kv.Value.Trim()}" });
        a.AddRange(TonArgs(format.ToLowerInvariant(), kbit));
        a.Add(ziel);
        try { Lauf(a, sekunden, _ => { }, t); }
        catch { Hilfen.Weg(ziel); throw; }
    }

    // ------------------------------------------------------------------ Läufe

    /// <summary>
    /// Ein langer Lauf von ffmpeg mit Fortschritt in Sekunden (aus -progress). Der Abbruch beendet ffmpeg;
    /// endet ffmpeg mit Fehler, kommt seine letzte Meldung.
    /// </summary>
    public static void Lauf(IEnumerable<string> args, double sekunden, Action<double> fortschritt, CancellationToken t)
    {
        t.ThrowIfCancellationRequested();
        var alle = new List<string> { "-hide_banner", "-nostdin", "-y", "-loglevel", "error", "-nostats", "-progress", "pipe:1" };
        alle.AddRange(args);
        var fehler = new StringBuilder();
        using var p = Starten("ffmpeg", alle);
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (fehler) { if (fehler.Length < 64000) fehler.AppendLine(e.Data); }
        };
        p.BeginErrorReadLine();
        using (t.Register(() => Beenden(p)))
        {
            string? zeile;
            while ((zeile = p.StandardOutput.ReadLine()) != null)
            {
                // out_time_us and out_time_ms both count microseconds; "N/A" before the first frame.
                if (zeile.StartsWith("out_time_us=") || zeile.StartsWith("out_time_ms="))
                {
                    if (long.TryParse(zeile[12..], out var us) && us >= 0)
                        try { fortschritt(us / 1_000_000.0); } catch { }
                }
            }
            p.WaitForExit();
        }
        t.ThrowIfCancellationRequested();
        if (p.ExitCode != 0)
        {
            string f; lock (fehler) f = fehler.ToString();
            throw new Exception("FFmpeg konnte nicht umwandeln" + (Letzte(f) is { Length: > 0 } l ? ": " + l : "."));
        }
    }

    /// <summary>Ein kurzer Lauf von ffmpeg (z. B. Tags schreiben): true, wenn er rechtzeitig und ohne Fehler endet.</summary>
    public static bool Kurz(IEnumerable<string> args, int ms)
    {
        try { return Roh("ffmpeg", args, ms, default).code == 0; }
        catch (TimeoutException) { return false; }
    }

    private static readonly object ProtokollSperre = new();

    /// <summary>Eine Zeile ins Protokoll der Medien-Komponente (medien.log im lokalen Datenordner).</summary>
    public static void Protokoll(string text)
    {
        try
        {
            lock (ProtokollSperre)
            {
                var datei = Path.Combine(Hilfen.Lokal, "medien.log");
                // Past 1 MB the old log makes room, so it never grows without end.
                if (File.Exists(datei) && new FileInfo(datei).Length > 1 << 20) File.Delete(datei);
                File.AppendAllText(datei, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\r\n", Encoding.UTF8);
            }
        }
        catch { }
    }
}
