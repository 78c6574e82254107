using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>Kleine Medien, einmal mit ffmpeg erzeugt: Ton, Video mit zwei Tonspuren und Untertitel, MP3 mit Cover.</summary>
public sealed class MedienDateien : IDisposable
{
    public readonly string Ordner = Path.Combine(Path.GetTempPath(), "tallanex-medien-" + Guid.NewGuid().ToString("N"));
    public string Ton => Pfad("ton.wav");
    public string Video => Pfad("video.mkv");
    public string Mp3 => Pfad("cover.mp3");
    public string Bild => Pfad("bild.png");

    public MedienDateien()
    {
        Directory.CreateDirectory(Ordner);
        File.WriteAllText(Pfad("ut.srt"), "1\n00:00:00,500 --> 00:00:01,500\nHallo Welt\n\n2\n00:00:02,000 --> 00:00:02,800\nZweite Zeile\n");
        Ff("-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=3", "-ac", "1", Ton);
        Ff("-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=3", "-f", "lavfi", "-i", "sine=frequency=440:duration=3",
            "-f", "lavfi", "-i", "sine=frequency=880:duration=3", "-i", Pfad("ut.srt"),
            "-map", "0", "-map", "1", "-map", "2", "-map", "3", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-c:s", "srt",
            "-metadata:s:a:0", "language=ger", "-metadata:s:a:0", "title=Deutsch", "-metadata:s:a:1", "language=eng",
            "-metadata:s:s:0", "language=ger", "-disposition:s:0", "forced",
            "-metadata", "title=Testfilm", "-metadata", "artist=Tester", "-metadata", "album=Sammlung", "-metadata", "date=2021-05-01",
            Video);
        Ff("-f", "lavfi", "-i", "color=c=red:s=64x64", "-frames:v", "1", Bild);
        Ff("-f", "lavfi", "-i", "sine=duration=2", "-i", Bild, "-map", "0", "-map", "1", "-c:a", "libmp3lame", "-c:v", "png",
            "-disposition:v:0", "attached_pic", "-id3v2_version", "3", "-metadata", "title=Lied", Mp3);
    }

    public string Pfad(string name) => Path.Combine(Ordner, name);

    public static void Ff(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-y", "-loglevel", "error" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var fehler = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception("ffmpeg: " + fehler);
    }

    public void Dispose() { try { Directory.Delete(Ordner, true); } catch { } }
}

public sealed class MedienTests : IClassFixture<MedienDateien>
{
    private readonly MedienDateien m;
    public MedienTests(MedienDateien m) => this.m = m;

    [Fact]
    public void Lesen_FindetDauerTagsSpurenUndBild()
    {
        Assert.True(Medien.Da);
        var i = Medien.Lesen(m.Video);
        Assert.InRange(i.Sekunden, 2.9, 3.2);
        Assert.Equal(("Testfilm", "Tester", "Sammlung", "2021"), (i.Titel, i.Kuenstler, i.Album, i.Jahr));
        Assert.True(i.Video && i.Audio && !i.Bild && !i.Halbbilder);
        Assert.Equal((320, 240, "h264", "yuv420p", "aac", 44100, 1), (i.Breite, i.Hoehe, i.VCodec, i.PixFmt, i.ACodec, i.Rate, i.Kanaele));
        Assert.Equal(4.0 / 3, i.Seite, 3);
        Assert.Equal(new[] { (0, "ger", "Deutsch"), (1, "eng", "") }, i.Tonspuren.Select(x => (x.Nr, x.Sprache, x.Titel)));
        var ut = Assert.Single(i.Untertitel);
        Assert.Equal((0, "ger", "subrip", false, true), (ut.Nr, ut.Sprache, ut.Codec, ut.Bild, ut.Erzwungen));
        // Two audio tracks need the converted route, so the player can switch between them.
        Assert.False(Medien.Direkt(m.Video, i));

        var mp3 = Medien.Lesen(m.Mp3);
        Assert.True(mp3.Bild && mp3.Audio && !mp3.Video);
        Assert.Equal("Lied", mp3.Titel);
        Assert.True(Medien.Direkt(m.Mp3, mp3));
        var cover = Medien.Cover(m.Mp3);
        Assert.Equal(File.ReadAllBytes(m.Bild), cover);
        Assert.Null(Medien.Cover(m.Ton));
    }

    [Fact]
    public void Lesen_MerktBisVergessenUndMeldetKaputteDateien()
    {
        var datei = m.Pfad("merk.wav");
        File.Copy(m.Ton, datei, true);
        var zeit = File.GetLastWriteTimeUtc(datei);
        Assert.Equal(1, Medien.Lesen(datei).Kanaele);
        // Same time stamp, other content: the remembered info is still given until Vergessen.
        MedienDateien.Ff("-f", "lavfi", "-i", "sine=duration=1", "-ac", "2", m.Pfad("stereo.wav"));
        File.Copy(m.Pfad("stereo.wav"), datei, true);
        File.SetLastWriteTimeUtc(datei, zeit);
        Assert.Equal(1, Medien.Lesen(datei).Kanaele);
        Medien.Vergessen(datei);
        Assert.Equal(2, Medien.Lesen(datei).Kanaele);

        var kaputt = m.Pfad("kaputt.mp4");
        File.WriteAllBytes(kaputt, Encoding.ASCII.GetBytes("kein Video"));
        var e = Assert.ThrowsAny<Exception>(() => Medien.Lesen(kaputt));
        Assert.Contains("lässt sich nicht lesen", e.Message);
    }

    [Fact]
    public void UntertitelVtt_GibtDenTextAlsWebVtt()
    {
        var vtt = Encoding.UTF8.GetString(Medien.UntertitelVtt(m.Video, 0)!);
        Assert.StartsWith("WEBVTT", vtt);
        // The muxer shifts the whole file by the encoder delay (some ms), so only the cue's shape is checked.
        Assert.Matches(@"00:00\.5\d\d --> 00:01\.5\d\d\s+Hallo Welt", vtt);
        Assert.Contains("Zweite Zeile", vtt);
        Assert.ThrowsAny<Exception>(() => Medien.UntertitelVtt(m.Video, 1));
    }

    [Fact]
    public void Player_StromLiefertFragmentiertesMp4AbDerStelle()
    {
        var info = Medien.Lesen(m.Video);
        var args = Medien.PlayerArgs(m.Video, info, 1.5, 1, -1);
        Assert.Contains("0:a:1", args);
        var fehler = new StringBuilder();
        using var p = Medien.Strom(args, fehler);
        var ms = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(ms);
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, fehler.ToString());
        var b = ms.ToArray();
        Assert.Equal("ftyp", Encoding.ASCII.GetString(b, 4, 4));
        Assert.Contains("moof", Encoding.ASCII.GetString(b));
        var aus = m.Pfad("strom.mp4");
        File.WriteAllBytes(aus, b);
        var i = Medien.Lesen(aus);
        Assert.True(i.Video && i.Audio);
        Assert.InRange(i.Sekunden, 1.2, 1.8);
    }

    [Theory]
    [InlineData("mp3", false, "mp3", false)]
    [InlineData("mp4", false, "aac", true)]
    public void Umwandeln_MusikUndVideoMitFortschrittBisZumEnde(string fmt, bool nurTon, string tonCodec, bool video)
    {
        var quelle = video ? m.Video : m.Ton;
        var ziel = m.Pfad("um-" + fmt + Medien.Endung(fmt));
        var meldungen = new List<(double s, double g)>();
        Medien.Umwandeln(quelle, ziel, "gut", 192, nurTon, (s, g) => meldungen.Add((s, g)), default);
        var i = Medien.Lesen(ziel);
        Assert.Equal(tonCodec, i.ACodec);
        Assert.Equal(video, i.Video);
        if (video) Assert.Equal("h264", i.VCodec);
        Assert.InRange(i.Sekunden, 2.8, 3.3);
        Assert.Equal(meldungen[^1].g, meldungen[^1].s);
        Assert.InRange(meldungen[^1].g, 2.9, 3.2);
    }

    [Fact]
    public void Umwandeln_AbbruchBeendetFfmpegOhneHalbesZiel()
    {
        var lang = m.Pfad("lang.mkv");
        MedienDateien.Ff("-f", "lavfi", "-i", "testsrc=size=1280x720:rate=25:duration=120", "-c:v", "mpeg4", "-q:v", "20", lang);
        var ziel = m.Pfad("abbruch.mp4");
        using var cts = new CancellationTokenSource();
        var uhr = Stopwatch.StartNew();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            Medien.Umwandeln(lang, ziel, "hoch", 0, false, (s, g) => { if (s > 0) cts.Cancel(); }, cts.Token));
        Assert.True(uhr.Elapsed < TimeSpan.FromSeconds(30));
        Assert.False(File.Exists(ziel));
    }

    [Fact]
    public void ZuCdPcm_UndPcmSpeichernMitTags()
    {
        var pcm = m.Pfad("cd.pcm");
        long letzte = -1, gesamt = 0;
        long n = Medien.ZuCdPcm(m.Ton, pcm, (a, g) => { letzte = a; gesamt = g; }, default);
        // 3 s at 44.1 kHz, 16 bit, stereo: 529,200 bytes = 225 whole CD sectors.
        Assert.Equal(529200, n);
        Assert.Equal(n, new FileInfo(pcm).Length);
        Assert.Equal(gesamt, letzte);

        foreach (var fmt in new[] { "mp3", "flac" })
        {
            var ziel = m.Pfad("ripp" + Medien.Endung(fmt));
            Medien.PcmSpeichern(pcm, ziel, fmt, 192, new() { ["title"] = "Titel 01", ["artist"] = "Band", ["album"] = "Platte", ["track"] = "1/9" }, default);
            var t = Tags.Lesen(ziel)!;
            Assert.Equal(("Titel 01", "Band", "Platte"), (t.Titel, t.Kuenstler, t.Album));
            Assert.InRange(t.Sekunden, 2.9, 3.1);
        }
    }

    [Theory]
    [InlineData(".mp3", "libmp3lame")]
    [InlineData(".flac", "flac")]
    [InlineData(".m4a", "aac")]
    public void Tags_TextUndCoverSchreibenUeberMedien(string endung, string codec)
    {
        var datei = m.Pfad("tag" + endung);
        MedienDateien.Ff("-f", "lavfi", "-i", "sine=duration=2", "-c:a", codec, datei);
        Tags.TextSchreiben(datei, "Neuer Titel", "Künstlerin", "Album Ä", "1999");
        Assert.True(Tags.CoverSchreiben(datei, File.ReadAllBytes(m.Bild)));
        var t = Tags.Lesen(datei)!;
        Assert.Equal(("Neuer Titel", "Künstlerin", "Album Ä", "1999", true), (t.Titel, t.Kuenstler, t.Album, t.Jahr, t.Cover));
        Assert.Equal(File.ReadAllBytes(m.Bild), Tags.Cover(datei)!.Value.Daten);
    }

    [Fact]
    public void DvdAutor_PalVideoWirdVideoTsOrdner()
    {
        var ziel = m.Pfad("dvd");
        var phasen = new HashSet<string>();
        var j = DvdAutor.Erstellen(new[] { m.Video }, ziel, true, 4_700_000_000, "de",
            (ph, a, g, x) => phasen.Add(ph), default);
        var vts = Path.Combine(ziel, "VIDEO_TS");
        foreach (var n in new[] { "VIDEO_TS.IFO", "VIDEO_TS.BUP", "VTS_01_0.IFO", "VTS_01_0.BUP", "VTS_01_1.VOB" })
            Assert.True(File.Exists(Path.Combine(vts, n)), n);
        Assert.Equal(File.ReadAllBytes(Path.Combine(vts, "VTS_01_0.IFO")), File.ReadAllBytes(Path.Combine(vts, "VTS_01_0.BUP")));
        Assert.Equal("DVDVIDEO-VTS", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(vts, "VTS_01_0.IFO")), 0, 12));
        Assert.InRange((double)j["dauer"]!, 2.8, 3.3);
        Assert.Equal(1, (int)j["kapitel"]!);
        Assert.Equal(new FileInfo(Path.Combine(vts, "VTS_01_1.VOB")).Length / 2048, (long)j["sektoren"]!);
        Assert.Subset(phasen, new HashSet<string> { "umwandeln", "aufbau" });
        var vob = Medien.Lesen(Path.Combine(vts, "VTS_01_1.VOB"));
        Assert.Equal(("mpeg2video", 720, 576, "ac3"), (vob.VCodec, vob.Breite, vob.Hoehe, vob.ACodec));
    }

    [Fact]
    public void Audio_WavOhneMedienKomponente()
    {
        var wav = m.Pfad("fall.wav");
        MedienDateien.Ff("-f", "lavfi", "-i", "sine=frequency=1000:sample_rate=22050:duration=2", "-c:a", "pcm_u8", wav);
        var (sek, name) = Audio.Info(wav);
        Assert.Equal(2.0, sek, 2);
        Assert.Equal("fall", name);

        var pcm = m.Pfad("fall.pcm");
        long n = Audio.ZuCdPcm(wav, pcm, (_, _) => { }, default);
        Assert.Equal(0, n % 2352);
        Assert.InRange(n, 352800, 352800 + 2352);
        var zurueck = m.Pfad("zurueck.wav");
        Audio.Speichern(pcm, zurueck, "wav", 0);
        var i = Medien.Lesen(zurueck);
        Assert.Equal(("pcm_s16le", 44100, 2), (i.ACodec, i.Rate, i.Kanaele));
        // The 1 kHz tone survives the resampling: 2000 zero crossings per second, counted on the left channel.
        var b = File.ReadAllBytes(pcm);
        int wechsel = 0;
        for (int o = 4; o + 4 <= 176400; o += 4)
            if ((BitConverter.ToInt16(b, o - 4) < 0) != (BitConverter.ToInt16(b, o) < 0)) wechsel++;
        Assert.InRange(wechsel, 1990, 2010);

        var e = Assert.ThrowsAny<Exception>(() => Audio.Speichern(pcm, m.Pfad("x.mp3"), "mp3", 192));
        Assert.Contains("Medien-Komponente", e.Message);
        Assert.Contains("Medien-Komponente", Assert.ThrowsAny<Exception>(() => Audio.Info(m.Mp3)).Message);
    }
}
