using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace TallaNex.Kern;

/// <summary>
/// Blu-ray-Autor: legt von Videos einen abspielbaren Blu-ray-Ordner an (BDMV und CERTIFICATE nach BD-ROM).
///
/// Jedes Video wird über Medien (ffmpeg) ein Blu-ray-Transportstrom STREAM/0000n.m2ts (192-Byte-Pakete, H.264 in
/// Full HD, AC-3-Ton). Jedes Video ist ein Titel mit eigener Playlist PLAYLIST/0000n.mpls und eigener Clip-Info
/// CLIPINF/0000n.clpi samt Einstiegspunkt-Tabelle (EP-Map); index.bdmv und MovieObject.bdmv spielen die Titel der
/// Reihe nach. BDMV/BACKUP hält die Kopien, die die Norm verlangt.
/// </summary>
public static class BdAutor
{
    public delegate void Melder(string phase, long erledigt, long gesamt, JsonObject? extra);

    private const int P = 192;                 // Quellpaket: 4 Byte Ankunftszeit + 188 Byte TS-Paket
    private const int VideoPid = 0x1011, TonPid = 0x1100, PmtPid = 0x0100;

    // ------------------------------------------------------------------ Erstellung

    public static JsonObject Erstellen(IReadOnlyList<string> videos, string ziel, long platz, string sprache,
        Melder melden, CancellationToken abbruch)
    {
        if (videos.Count == 0) throw new Exception("Bitte Videos hinzufügen.");
        if (videos.Count > 999) throw new Exception("Auf eine Blu-ray passen in TallaNex höchstens 999 Videos.");
        var info = videos.Select(Medien.Lesen).ToList();
        var dauer = info.Sum(i => Math.Max(1d, i.Sekunden));
        // Space less a 50 MiB reserve; the audio (448 kbit/s) and the multiplex overhead come off, the video gets at
        // most 30 Mbit/s (the format allows 40).
        var rate = (platz - 50L * 1024 * 1024) * 8.0 * 0.97;
        var vbit = (long)((rate / dauer - 448000) / 1.06);
        if (vbit < 2_000_000)
            throw new Exception($"Die Videos sind zusammen {Zeit(dauer)} lang. Das passt nicht in guter "
                + $"Qualität auf diese Disc (höchstens etwa {Zeit(rate / 2_600_000)}).");
        vbit = Math.Min(vbit, 30_000_000);

        var bdmv = Path.Combine(ziel, "BDMV");
        var zert = Path.Combine(ziel, "CERTIFICATE");
        // Old content goes first, so no stream of an earlier, longer disc stays listed.
        Hilfen.Weg(bdmv); Hilfen.Weg(zert);
        var stream = Path.Combine(bdmv, "STREAM");
        foreach (var d in new[] { stream, Path.Combine(bdmv, "PLAYLIST"), Path.Combine(bdmv, "CLIPINF"), Path.Combine(bdmv, "AUXDATA"),
                     Path.Combine(bdmv, "BDJO"), Path.Combine(bdmv, "JAR"), Path.Combine(bdmv, "META"),
                     Path.Combine(bdmv, "BACKUP", "PLAYLIST"), Path.Combine(bdmv, "BACKUP", "CLIPINF"),
                     Path.Combine(bdmv, "BACKUP", "BDJO"), Path.Combine(zert, "BACKUP") })
            Directory.CreateDirectory(d);
        try
        {
            var clips = new List<Clip>();
            double gelaufen = 0;
            for (int i = 0; i < videos.Count; i++)
            {
                abbruch.ThrowIfCancellationRequested();
                var ii = info[i];
                var clip = new Clip { Nr = i + 1, Art = Art(ii) };
                clip.Datei = Path.Combine(stream, $"{clip.Nr:00000}.m2ts");
                var basis = gelaufen;
                int nr = i;
                melden("umwandeln", (long)(gelaufen * 1000), (long)(dauer * 1000),
                    new JsonObject { ["titel"] = i + 1, ["titelGesamt"] = videos.Count });
                Medien.Lauf(StromArgs(videos[i], ii, clip, vbit, sprache), ii.Sekunden, s =>
                    melden("umwandeln", (long)((basis + Math.Min(s, ii.Sekunden)) * 1000), (long)(dauer * 1000),
                        new JsonObject { ["titel"] = nr + 1, ["titelGesamt"] = videos.Count }), abbruch);
                gelaufen += Math.Max(1d, ii.Sekunden);
                clips.Add(clip);
            }
            melden("aufbau", 0, 1, null);
            return Autor(clips, ziel, sprache, melden, abbruch);
        }
        catch
        {
            // A half-built disc is of no use: its folders go.
            Hilfen.Weg(bdmv); Hilfen.Weg(zert);
            throw;
        }
    }

    private static string Zeit(double s) => TimeSpan.FromSeconds(s).ToString(@"h\:mm\:ss");

    /// <summary>Bildformat eines Clips: 1080i mit 25 Bildern (PAL-Quellen) oder 1080p mit 23,976 bzw. 24 Bildern.</summary>
    private sealed class Format
    {
        public int Bilder;          // ganze Bildrate für die GOP-Länge
        public string Rate = "";    // ffmpeg -r
        public int MplsFormat, MplsRate;
        public long Bild90;         // Dauer eines Bildes in 90-kHz-Takten
        public bool Halbbilder;
    }

    private static Format Art(Medien.Info i)
    {
        var r = i.Bildrate;
        // 25 and 50 fps sources become 1080i25 (progressive pictures flagged as fields, as the format allows only
        // 1080i at 25); 24.000 stays 24, everything else becomes 23.976.
        if (Math.Abs(r - 25) < 0.5 || Math.Abs(r - 50) < 1)
            return new Format { Bilder = 25, Rate = "25", MplsFormat = 4, MplsRate = 3, Bild90 = 3600, Halbbilder = true };
        if (Math.Abs(r - 24) < 0.01)
            return new Format { Bilder = 24, Rate = "24", MplsFormat = 6, MplsRate = 2, Bild90 = 3750 };
        return new Format { Bilder = 24, Rate = "24000/1001", MplsFormat = 6, MplsRate = 1, Bild90 = 3754 };
    }

    private static List<string> StromArgs(string datei, Medien.Info i, Clip c, long vbit, string sprache)
    {
        int breite = 1920, hoehe = 1080;
        double seite = i.Seite > 0.2 ? i.Seite : 16.0 / 9;
        int nb, nh;
        // Fits the picture into the 16:9 frame, as DvdAutor does: wider pictures get bars above and below,
        // narrower ones at the sides.
        if (seite >= 16.0 / 9) { nb = breite; nh = (int)Math.Round(breite / seite / 2) * 2; }
        else { nh = hoehe; nb = (int)Math.Round(hoehe * seite / 2) * 2; }
        nb = Math.Max(64, Math.Min(nb, breite));
        nh = Math.Max(64, Math.Min(nh, hoehe));
        var deint = i.Halbbilder ? "bwdif=0:-1:1," : "";
        var vf = deint + $"scale={nb}:{nh}:flags=bicubic,pad={breite}:{hoehe}:({breite}-iw)/2:({hoehe}-ih)/2:black,setsar=1,format=yuv420p";
        var a = new List<string> { "-i", datei };
        if (!i.Audio) a.AddRange(new[] { "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo" });
        a.AddRange(new[] { "-map", "0:v:0", "-map", i.Audio ? "0:a:0" : "1:a:0" });
        if (!i.Audio) a.Add("-shortest");
        var f = c.Art;
        // Blu-ray conformity of H.264: level 4.1, GOP at most one second, HRD, access unit delimiters, 4 slices.
        var x264 = $"bluray-compat=1:level=4.1:vbv-maxrate=40000:vbv-bufsize=30000:keyint={f.Bilder}:min-keyint=1:"
            + "open-gop=0:slices=4:nal-hrd=vbr:aud=1:b-pyramid=strict:colorprim=bt709:transfer=bt709:colormatrix=bt709"
            + (f.Halbbilder ? ":fake-interlaced=1:pic-struct=1" : "");
        a.AddRange(new[] { "-vf", vf, "-r", f.Rate, "-c:v", "libx264", "-preset", "fast", "-profile:v", "high",
            "-b:v", vbit.ToString(), "-maxrate", "40000000", "-bufsize", "30000000", "-x264-params", x264,
            "-c:a", "ac3", "-b:a", "448k", "-ar", "48000", "-ac", "2",
            "-metadata:s:a:0", "language=" + Sprache(sprache),
            "-sn", "-dn", "-map_metadata", "-1",
            "-f", "mpegts", "-mpegts_m2ts_mode", "1", "-mpegts_pmt_start_pid", PmtPid.ToString(),
            "-streamid", "0:" + VideoPid, "-streamid", "1:" + TonPid, c.Datei });
        return a;
    }

    private static string Sprache(string s) => s == "en" ? "eng" : "deu";

    // ------------------------------------------------------------------ Zergliederung des Transportstroms

    private sealed class Clip
    {
        public int Nr;
        public string Datei = "";
        public Format Art = new();
        public long Pakete;
        public long Start = -1, Ende = -1;        // erste und letzte Darstellungszeit (90 kHz)
        public List<(long Pts, long Spn, long Bytes)> Einstiege = new();
        public double Sekunden => (Ende - Start) / 90000.0;
    }

    /// <summary>
    /// Liest den Transportstrom: Einstiegspunkte (Pakete mit dem Zufallszugriffs-Merkmal am Anfang eines Bildes),
    /// erste und letzte Zeit des Videos; füllt die Datei auf ganze «Aligned Units» (32 Pakete, 6144 Bytes) auf.
    /// </summary>
    private static void Lesen(Clip c, Melder melden, long basis, long gesamt, CancellationToken abbruch)
    {
        using var f = new FileStream(c.Datei, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1 << 20);
        if (f.Length == 0 || f.Length % P != 0)
            throw new Exception("Der umgewandelte Blu-ray-Strom ist beschädigt (keine ganzen Pakete).");
        c.Pakete = f.Length / P;
        var b = new byte[P];
        long maxPts = -1;
        int offen = -1;                                     // Einstieg, dessen Bildgröße noch fehlt
        for (long spn = 0; spn < c.Pakete; spn++)
        {
            if ((spn & 8191) == 0) { abbruch.ThrowIfCancellationRequested(); melden("aufbau", basis + spn * P, gesamt, null); }
            f.ReadExactly(b, 0, P);
            if (b[4] != 0x47) throw new Exception($"Der umgewandelte Blu-ray-Strom hat kein Synchronbyte (Paket {spn}).");
            int pid = ((b[5] & 0x1F) << 8) | b[6];
            if (pid != VideoPid) continue;
            bool start = (b[5] & 0x40) != 0;
            if (!start) continue;
            int afc = (b[7] >> 4) & 3;
            int o = 8;
            bool zufall = false;
            if ((afc & 2) != 0)
            {
                int afl = b[8];
                zufall = afl > 0 && (b[9] & 0x40) != 0;
                o = 9 + afl;
            }
            if ((afc & 1) == 0 || o + 14 > P) continue;
            // PES header: 00 00 01 E0, length, flags; the PTS follows when the PTS flag is set.
            if (b[o] != 0 || b[o + 1] != 0 || b[o + 2] != 1 || (b[o + 7] & 0x80) == 0) continue;
            long pts = ((long)((b[o + 9] >> 1) & 7) << 30) | ((long)b[o + 10] << 22) | ((long)(b[o + 11] >> 1) << 15)
                | ((long)b[o + 12] << 7) | (long)(b[o + 13] >> 1);
            if (offen >= 0)
            {
                var e = c.Einstiege[offen];
                c.Einstiege[offen] = (e.Pts, e.Spn, (spn - e.Spn) * P);
                offen = -1;
            }
            if (c.Start < 0 || pts < c.Start) c.Start = pts;
            if (pts > maxPts) maxPts = pts;
            if (zufall) { c.Einstiege.Add((pts, spn, 0)); offen = c.Einstiege.Count - 1; }
        }
        if (c.Einstiege.Count == 0 || maxPts < 0)
            throw new Exception("Im umgewandelten Blu-ray-Strom sind keine Einstiegspunkte.");
        if (offen >= 0) { var e = c.Einstiege[offen]; c.Einstiege[offen] = (e.Pts, e.Spn, (c.Pakete - e.Spn) * P); }
        c.Ende = maxPts + c.Art.Bild90;

        // Pads with null packets to whole aligned units; they carry the arrival time of the last packet.
        long rest = (32 - c.Pakete % 32) % 32;
        if (rest > 0)
        {
            var leer = new byte[P];
            Array.Copy(b, leer, 4);
            leer[4] = 0x47; leer[5] = 0x1F; leer[6] = 0xFF; leer[7] = 0x10;
            for (int i = 8; i < P; i++) leer[i] = 0xFF;
            f.Position = f.Length;
            for (long i = 0; i < rest; i++) f.Write(leer, 0, P);
            c.Pakete += rest;
        }
    }

    // ------------------------------------------------------------------ Autorschaltung

    private static JsonObject Autor(List<Clip> clips, string ziel, string sprache, Melder melden, CancellationToken abbruch)
    {
        long gesamt = clips.Sum(c => new FileInfo(c.Datei).Length), basis = 0;
        foreach (var c in clips) { Lesen(c, melden, basis, gesamt, abbruch); basis += c.Pakete * P; }
        var bdmv = Path.Combine(ziel, "BDMV");
        int kapitel = 0;
        void Schreiben(string name, byte[] d)
        {
            File.WriteAllBytes(Path.Combine(bdmv, name), d);
            File.WriteAllBytes(Path.Combine(bdmv, "BACKUP", name), d);
        }
        foreach (var c in clips)
        {
            var mpls = Mpls(c, sprache, out int marken);
            kapitel += marken;
            Schreiben(Path.Combine("PLAYLIST", $"{c.Nr:00000}.mpls"), mpls);
            Schreiben(Path.Combine("CLIPINF", $"{c.Nr:00000}.clpi"), Clpi(c, sprache));
        }
        Schreiben("index.bdmv", Index(clips.Count));
        Schreiben("MovieObject.bdmv", MovieObject(clips.Count));
        long bytes = Directory.GetFiles(ziel, "*", SearchOption.AllDirectories).Sum(x => (new FileInfo(x).Length + 2047) / 2048);
        melden("aufbau", gesamt, gesamt, null);
        return new JsonObject
        {
            ["ordner"] = ziel, ["titel"] = clips.Count, ["kapitel"] = kapitel, ["sektoren"] = bytes,
            ["dauer"] = clips.Sum(c => c.Sekunden),
        };
    }

    // ------------------------------------------------------------------ Dateien

    /// <summary>index.bdmv: Erste Wiedergabe und Hauptmenü auf Objekt 0 (springt in Titel 1), Titel n auf Objekt n.</summary>
    private static byte[] Index(int titel)
    {
        var f = new Puffer();
        f.Text(0, "INDX0200");
        f.U32(8, 40);                                       // Anfang der Indizes (nach AppInfoBDMV)
        f.U32(8 + 4, 0);                                    // keine Erweiterungsdaten
        // AppInfoBDMV: Länge 34, Merkmale, Videoformat/Bildrate, 32 Bytes Benutzerdaten
        f.U32(40, 34);
        f.Platz(40 + 4 + 34);
        int o = 40 + 4 + 34;
        f.U32(8, o);
        // Indexes(): First Playback, Top Menu, Titel – je Objektart (1 = HDMV) und Film-Objekt
        var d = new Puffer();
        void Hdmv(int p, int art, int objekt) { d.U8(p, (1 << 6) | (art << 4)); d.U8(p + 4, 0); d.U16(p + 6, objekt); d.U32(p + 8, 0); }
        Hdmv(0, 0, 0);                                      // First Playback
        Hdmv(12, 0, 0);                                     // Top Menu
        d.U16(24, titel);
        for (int t = 0; t < titel; t++) Hdmv(26 + t * 12, 0, t + 1);
        // Title entries: object type 1 in the top 2 bits, access type 0; the HDMV object says «movie title» (0).
        f.U32(o, d.Laenge);
        f.Bytes(o + 4, d.Fertig());
        return f.Fertig();
    }

    /// <summary>MovieObject.bdmv: Objekt 0 springt in Titel 1; Objekt n spielt Playlist n und springt dann in Titel n+1.</summary>
    private static byte[] MovieObject(int titel)
    {
        var f = new Puffer();
        f.Text(0, "MOBJ0200");
        f.U32(8, 0);                                        // keine Erweiterungsdaten
        var d = new Puffer();
        d.U32(0, 0);                                        // reserviert
        d.U16(4, titel + 1);
        int p = 6;
        void Objekt(bool fortsetzen, params byte[][] befehle)
        {
            d.U16(p, fortsetzen ? 0x8000 : 0);              // resume_intention_flag, Masken aus
            d.U16(p + 2, befehle.Length);
            p += 4;
            foreach (var b in befehle) { d.Bytes(p, b); p += 12; }
        }
        Objekt(false, Befehl(0x21, 0x81, 1));              // JumpTitle 1
        for (int t = 1; t <= titel; t++)
        {
            if (t < titel) Objekt(true, Befehl(0x22, 0x80, t), Befehl(0x21, 0x81, t + 1));   // PlayPL t; JumpTitle t+1
            else Objekt(true, Befehl(0x22, 0x80, t));                                       // PlayPL t
        }
        f.U32(40, d.Laenge);
        f.Bytes(44, d.Fertig());
        return f.Fertig();
    }

    /// <summary>Ein HDMV-Navigationsbefehl (12 Bytes) mit einem unmittelbaren Operanden: Kopf, Ziel, Quelle 0.</summary>
    private static byte[] Befehl(byte art, byte zweig, int ziel)
    {
        var b = new byte[12];
        b[0] = art; b[1] = zweig;
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), (uint)ziel);
        return b;
    }

    /// <summary>
    /// Die Playlist eines Titels: ein PlayItem auf Clip «0000n» (M2TS) von IN bis OUT (45 kHz), STN-Tabelle mit
    /// Video und Ton, Kapitelmarken alle 5 Minuten.
    /// </summary>
    private static byte[] Mpls(Clip c, string sprache, out int marken)
    {
        long ein = c.Start / 2, aus = c.Ende / 2;
        var f = new Puffer();
        f.Text(0, "MPLS0200");
        // AppInfoPlayList: Länge 14, Wiedergabeart 1 (nacheinander), keine gesperrten Bedienungen
        f.U32(40, 14);
        f.U8(45, 1);
        f.Platz(58);
        const int liste = 58;
        f.U32(8, liste);
        // PlayList(): reserviert, 1 PlayItem, 0 SubPaths
        int o = liste + 4;
        f.U16(o + 2, 1);
        f.U16(o + 4, 0);
        int pi = o + 6;
        var item = new Puffer();
        item.Text(0, $"{c.Nr:00000}M2TS");
        item.U16(9, 1);                                     // nicht mehrwinklig, connection_condition 1
        item.U8(11, 0);                                     // ref_to_STC_id
        item.U32(12, ein);
        item.U32(16, aus);
        // UO mask (8 bytes), random access flag, still mode: all 0
        item.Platz(32);
        // STN_table: 1 Video, 1 Ton
        int stn = 32;
        item.U16(stn, 46);
        item.U8(stn + 4, 1);
        item.U8(stn + 5, 1);
        int e = stn + 16;
        void Eintrag(int pid, byte[] attr)
        {
            item.U8(e, 9); item.U8(e + 1, 1); item.U16(e + 2, pid); e += 10;
            item.U8(e, attr.Length); item.Bytes(e + 1, attr); e += 1 + attr.Length;
        }
        Eintrag(VideoPid, new byte[] { 0x1B, (byte)((c.Art.MplsFormat << 4) | c.Art.MplsRate), 0, 0, 0 });
        Eintrag(TonPid, TonAttr(sprache, 5));
        f.U16(pi, item.Laenge);
        f.Bytes(pi + 2, item.Fertig());
        int listeEnde = pi + 2 + item.Laenge;
        f.U32(liste, listeEnde - liste - 4);
        // PlayListMark(): Einstiegsmarken ab IN alle 5 Minuten
        int mo = listeEnde;
        f.U32(12, mo);
        var zeiten = new List<long>();
        for (long t = ein; t < aus; t += 45000L * 60 * 5) zeiten.Add(t);
        f.U16(mo + 4, zeiten.Count);
        for (int i = 0; i < zeiten.Count; i++)
        {
            int m = mo + 6 + i * 14;
            f.U8(m + 1, 1);                                 // Einstiegsmarke
            f.U16(m + 2, 0);                                // PlayItem 0
            f.U32(m + 4, zeiten[i]);
            f.U16(m + 8, 0xFFFF);
            f.U32(m + 10, 0);
        }
        f.U32(mo, 2 + zeiten.Count * 14);
        marken = zeiten.Count;
        return f.Fertig();
    }

    /// <summary>Tonattribute: AC-3 (0x81), Stereo, 48 kHz, Sprache nach ISO 639-2; auf «laenge» Bytes aufgefüllt.</summary>
    private static byte[] TonAttr(string sprache, int laenge)
    {
        var a = new byte[laenge];
        a[0] = 0x81; a[1] = (3 << 4) | 1;
        Encoding.ASCII.GetBytes(Sprache(sprache)).CopyTo(a, 2);
        return a;
    }

    /// <summary>Die Clip-Info: ClipInfo, SequenceInfo (eine STC-Folge), ProgramInfo, CPI mit EP-Map des Videos.</summary>
    private static byte[] Clpi(Clip c, string sprache)
    {
        var f = new Puffer();
        f.Text(0, "HDMV0200");
        // ClipInfo(): Länge 176; AV-Strom (1), Hauptfilm (1), Rate in Bytes/s, Zahl der Quellpakete, TS_type_info_block
        int o = 40;
        f.U32(o, 176);
        f.U8(o + 6, 1);
        f.U8(o + 7, 1);
        f.U32(o + 12, (long)Math.Min(uint.MaxValue, c.Pakete * P / Math.Max(1, c.Sekunden)));
        f.U32(o + 16, c.Pakete);
        int ts = o + 20 + 128;
        f.U16(ts, 30);
        f.U8(ts + 2, 0x80);
        f.Text(ts + 3, "HDMV");
        f.Platz(o + 4 + 176);

        // SequenceInfo(): eine ATC-Folge ab Paket 0 mit einer STC-Folge (PCR im Video)
        int seq = o + 4 + 176;
        f.U32(12 - 4, seq);
        f.U32(seq, 22);
        f.U8(seq + 5, 1);
        f.U32(seq + 6, 0);
        f.U8(seq + 10, 1);
        f.U8(seq + 11, 0);
        f.U16(seq + 12, VideoPid);
        f.U32(seq + 14, 0);
        f.U32(seq + 18, c.Start / 2);
        f.U32(seq + 22, c.Ende / 2);

        // ProgramInfo(): ein Programm mit PMT 0x100, Video und Ton
        int prog = seq + 4 + 22;
        f.U32(12, prog);
        f.U32(prog, 58);
        f.U8(prog + 5, 1);
        f.U32(prog + 6, 0);
        f.U16(prog + 10, PmtPid);
        f.U8(prog + 12, 2);
        f.U8(prog + 13, 0);
        int s = prog + 14;
        f.U16(s, VideoPid);
        f.U8(s + 2, 21);
        // H.264, format/rate, aspect ratio 3 (16:9)
        f.Bytes(s + 3, new byte[] { 0x1B, (byte)((c.Art.MplsFormat << 4) | c.Art.MplsRate), 3 << 4 });
        s += 3 + 21;
        f.U16(s, TonPid);
        f.U8(s + 2, 21);
        f.Bytes(s + 3, TonAttr(sprache, 5));
        s += 3 + 21;

        // CPI(): EP-Map des Videos. Grobe Einträge bei jedem Wechsel der oberen PTS-Bits (>> 19) oder der oberen
        // Paketbits (>> 17), feine Einträge für jeden Einstiegspunkt.
        int cpi = s;
        f.U32(16, cpi);
        var grob = new List<(int Fein, long Pts, long Spn)>();
        for (int i = 0; i < c.Einstiege.Count; i++)
        {
            var (pts, spn, _) = c.Einstiege[i];
            if (grob.Count == 0 || (grob[^1].Pts >> 19) != (pts >> 19) || (grob[^1].Spn >> 17) != (spn >> 17))
                grob.Add((i, pts, spn));
        }
        int karte = cpi + 6;                                // EP_map() beginnt nach Länge und CPI_type
        f.U16(cpi + 4, 1);                                  // CPI_type 1 = EP_map
        f.U8(karte, 0);
        f.U8(karte + 1, 1);                                 // ein Strom
        f.U16(karte + 2, VideoPid);
        // reserved 10 bits, EP_stream_type 4 bits (1 = video), coarse count 16 bits, fine count 18 bits
        ulong bits = (1UL << 34) | ((ulong)grob.Count << 18) | (ulong)c.Einstiege.Count;
        for (int i = 0; i < 6; i++) f.U8(karte + 4 + i, (int)(bits >> (40 - i * 8)) & 0xFF);
        int strom = 14;                                     // relativ zum Anfang der EP_map
        f.U32(karte + 10, strom);
        int sa = karte + strom;
        int feinAb = 4 + grob.Count * 8;
        f.U32(sa, feinAb);
        for (int i = 0; i < grob.Count; i++)
        {
            int g = sa + 4 + i * 8;
            f.U32(g, ((long)grob[i].Fein << 14) | ((grob[i].Pts >> 19) & 0x3FFF));
            f.U32(g + 4, grob[i].Spn);
        }
        for (int i = 0; i < c.Einstiege.Count; i++)
        {
            var (pts, spn, groesse) = c.Einstiege[i];
            int ende = groesse < 131072 ? 1 : groesse < 262144 ? 2 : groesse < 393216 ? 3 : groesse < 589824 ? 4
                : groesse < 917504 ? 5 : groesse < 1310720 ? 6 : 7;
            f.U32(sa + feinAb + i * 4, ((long)ende << 28) | (((pts >> 9) & 0x7FF) << 17) | (spn & 0x1FFFF));
        }
        int cpiEnde = sa + feinAb + c.Einstiege.Count * 4;
        f.U32(cpi, cpiEnde - cpi - 4);
        // ClipMark(): leer
        f.U32(20, cpiEnde);
        f.U32(cpiEnde, 0);
        return f.Fertig();
    }

    // ------------------------------------------------------------------ Hilfswerte

    private sealed class Puffer
    {
        public byte[] B = new byte[4096];
        public int Laenge;
        public void Platz(int n) { if (n > B.Length) Array.Resize(ref B, Math.Max(n, B.Length * 2)); if (n > Laenge) Laenge = n; }
        public void U8(int o, int v) { Platz(o + 1); B[o] = (byte)v; }
        public void U16(int o, int v) { Platz(o + 2); BinaryPrimitives.WriteUInt16BigEndian(B.AsSpan(o), (ushort)v); }
        public void U32(int o, long v) { Platz(o + 4); BinaryPrimitives.WriteUInt32BigEndian(B.AsSpan(o), (uint)v); }
        public void Bytes(int o, byte[] d) { Platz(o + d.Length); d.CopyTo(B, o); }
        public void Text(int o, string t) => Bytes(o, Encoding.ASCII.GetBytes(t));
        public byte[] Fertig() { var a = new byte[Laenge]; Array.Copy(B, a, Laenge); return a; }
    }
}
