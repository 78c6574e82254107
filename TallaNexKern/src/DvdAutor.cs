/*
 * Turns a list of input videos into a playable VIDEO_TS folder. Erstellen probes each video,
 * derives one video bitrate from the disc space and total length, and converts every video into a
 * temporary VOB inside a work folder that is always removed at the end. Autor then parses each VOB
 * into VOBUs (Lesen) and groups them into chapter cells. It copies all sectors into VTS_01_n.VOB
 * parts, rewriting every NAV pack on the way (Nav), and writes the VTS and VMG IFO files with
 * identical BUP copies. Vob, Vobu and Zelle objects carry the shared state: Lesen fills positions
 * and times, Autor adds global sectors, cells and title times, and Nav and VtsIfo read them, so
 * this order is required.
 */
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
/// DVD-Autor: legt von eingelesenen Videos einen abspielbaren Video-DVD-Ordner an (VIDEO_TS-Format).
///
/// Jedes Video wird in einen MPEG-2-Programmstrom umgewandelt und in VOBUs zerlegt (ein VOBU beginnt
/// mit einem Navigations-Paket „NAV"). Alle Videos bilden einen Titel; die Kapitel sind Zellen der
/// Programmkette (PGC). Dazu entstehen die IFO/BUP-Dateien mit Zeitsuchtabelle und Adresstabellen.
/// </summary>
public static class DvdAutor
{
    /// <summary>
    /// Progress callback: a phase name, done and total counts (milliseconds of video while
    /// converting, sectors while building), and optional extra data that may be null.
    /// </summary>
    public delegate void Melder(string phase, long erledigt, long gesamt, JsonObject extra);
    /// <summary>
    /// Sector size in bytes; VOB parsing, VOB part limits and every IFO table offset count in these
    /// units.
    /// </summary>
    private const int S = 2048;

    // ------------------------------------------------------------------ Erstellung

    public static JsonObject Erstellen(IReadOnlyList<string> videos, string ziel, bool pal, long platz, string sprache,
        Melder melden, CancellationToken abbruch)
    {
        if (videos.Count == 0) throw new Exception("Bitte Videos hinzufügen.");
        // Each path is probed once up front, so a probe failure stops the run before any
        // conversion starts.
        var info = videos.Select(Medien.Lesen).ToList();
        // Each video counts as at least one second, so zero or unknown durations never make the
        // rate division below divide by zero.
        var dauer = info.Sum(i => Math.Max(1d, i.Sekunden));
        // Verfügbare Rate: Platz abzüglich 20 MiB Reserve, davon Ton (192 kbit/s) und Multiplex-Aufschlag
        // abgezogen; die Videorate höchstens 8 Mbit/s.
        var rate = (platz - 20L * 1024 * 1024) * 8.0 * 0.97;
        var vbit = (long)((rate / dauer - 192000) / 1.04);
        // The limit in the message divides by 1.2 Mbit/s, roughly the 1 Mbit/s video floor plus
        // audio and overhead (1,000,000 × 1.04 + 192,000 = 1,232,000).
        if (vbit < 1_000_000)
            throw new Exception($"Die Videos sind zusammen {Zeit(dauer)} lang. Das passt nicht in guter "
                + $"Qualität auf diese Disc (höchstens etwa {Zeit(rate / 1_200_000)}).");
        vbit = Math.Min(vbit, 8_000_000);
        // Everything below runs inside try so the finally block deletes this folder, with any
        // temporary VOBs left in it, on success, failure or cancellation.
        var tmp = Hilfen.NeuerArbeitsordner("dvd");
        try
        {
            var vobs = new List<Vob>();
            double gelaufen = 0;
            for (int i = 0; i < videos.Count; i++)
            {
                abbruch.ThrowIfCancellationRequested();
                var vob = Path.Combine(tmp, $"titel{i + 1:00}.vob");
                var angaben = info[i];
                // basis and nr freeze the values of this iteration for the progress lambda;
                // gelaufen and the loop variable i keep changing after the lambda is created.
                var basis = gelaufen;
                int nr = i;
                melden("umwandeln", (long)(gelaufen * 1000), (long)(dauer * 1000),
                    new JsonObject { ["titel"] = i + 1, ["titelGesamt"] = videos.Count });
                // The callback value is taken as seconds into the current video, clamped to its
                // length and added to basis, so progress is reported against the whole run.
                Medien.Lauf(VobArgs(videos[i], angaben, vob, pal, vbit), angaben.Sekunden, s =>
                    melden("umwandeln", (long)((basis + Math.Min(s, angaben.Sekunden)) * 1000), (long)(dauer * 1000),
                        new JsonObject { ["titel"] = nr + 1, ["titelGesamt"] = videos.Count }), abbruch);
                // Uses the same one-second minimum as the total, so the accumulated time ends
                // exactly at dauer.
                gelaufen += Math.Max(1d, angaben.Sekunden);
                // Ids are 1-based; they become the VOB ids in cells, NAV packs and the cell
                // address table.
                vobs.Add(new Vob { Datei = vob, Id = i + 1 });
            }
            melden("aufbau", 0, 1, null);
            return Autor(vobs, ziel, pal, sprache, melden, abbruch);
        }
        finally { Hilfen.Weg(tmp); }
    }

    private static string Zeit(double s) => TimeSpan.FromSeconds(s).ToString(@"h\:mm\:ss");

    /// <summary>
    /// Builds the converter argument list: fits the picture into a 720-wide 16:9 frame with black
    /// bars, supplies silent audio when there is none, and fixes the DVD bitrate, GOP and AC-3
    /// audio settings.
    /// </summary>
    private static List<string> VobArgs(string datei, Medien.Info i, string ziel, bool pal, long vbit)
    {
        int breite = 720, hoehe = pal ? 576 : 480;
        // An aspect ratio of 0.2 or less is treated as unknown and replaced by 16:9.
        double seite = i.Seite > 0.2 ? i.Seite : 1.7777777777777777;
        int nb, nh;
        // Example: a 4:3 source on NTSC keeps height 480 and gets width round(720 × 1.333 / 1.778
        // / 2) × 2 = 540, padded to 720 with side bars; a 2.35 source on PAL keeps width 720 and
        // gets height 436.
        if (seite >= 1.7777777777777777) { nb = breite; nh = (int)Math.Round(hoehe * (16.0 / 9) / seite / 2) * 2; }
        else { nh = hoehe; nb = (int)Math.Round(breite * seite / (16.0 / 9) / 2) * 2; }
        // Clamping keeps extreme aspect ratios between 64 pixels and the full frame size.
        nb = Math.Clamp(nb, 64, breite);
        nh = Math.Clamp(nh, 64, hoehe);
        // For interlaced sources the deinterlace filter runs before scaling.
        var deint = i.Halbbilder ? "bwdif=0:-1:1," : "";
        var vf = deint + $"scale={nb}:{nh}:flags=bicubic,pad={breite}:{hoehe}:({breite}-iw)/2:({hoehe}-ih)/2:black,setdar=16/9";
        var a = new List<string> { "-i", datei };
        // Without source audio a generated silent 48 kHz stereo input becomes input 1 and is
        // mapped, and -shortest ends the output with the video.
        if (!i.Audio) a.AddRange(["-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo"]);
        a.AddRange(["-map", "0:v:0", "-map", i.Audio ? "0:a:0" : "1:a:0"]);
        if (!i.Audio) a.Add("-shortest");
        // GOP length is 15 frames for PAL and 18 for NTSC with closed GOPs; Lesen later requires
        // the output to be whole 2048-byte packs that start with a NAV pack.
        a.AddRange(["-target", pal ? "pal-dvd" : "ntsc-dvd", "-vf", vf, "-aspect", "16:9",
            "-b:v", vbit.ToString(), "-maxrate", "9000000", "-bufsize", "1835008",
            "-g", pal ? "15" : "18", "-bf", "2", "-flags", "+cgop", "-sc_threshold", "1000000000",
            "-c:a", "ac3", "-b:a", "192k", "-ar", "48000", "-ac", "2", "-sn", "-dn", "-map_metadata", "-1",
            "-f", "dvd", ziel]);
        return a;
    }

    // ------------------------------------------------------------------ Zergliederung der VOB-Datei

    public sealed class Vobu
    {
        /// <summary>
        /// Sektor is the VOBU's first sector in its own VOB file and Laenge its length in sectors;
        /// Spm and Epm are its start and end presentation times in 90 kHz ticks.
        /// </summary>
        public long Sektor, Laenge, Spm, Epm;
        /// <summary>
        /// System clock reference taken from the NAV pack header, copied into the DSI by Nav.
        /// </summary>
        public uint Scr;
        /// <summary>
        /// Ref1–Ref3 hold the last sector of the first three reference pictures and Ton the first
        /// audio sector, each in file sectors; -1 means none was found.
        /// </summary>
        public long Ref1 = -1, Ref2 = -1, Ref3 = -1, Ton = -1;
        /// <summary>
        /// Sector number counted across all videos, which is the address used in VTS_01_n.VOB and
        /// the IFO tables.
        /// </summary>
        public long Global;
        public int Zelle;
        /// <summary>
        /// ZellStart is the Spm of the cell's first VOBU; TitelZeit is the start time measured from
        /// the beginning of the whole title.
        /// </summary>
        public long ZellStart, TitelZeit;
    }
    /// <summary>
    /// One temporary VOB: its 1-based Id, size in sectors, first global sector and its VOBUs in
    /// file order.
    /// </summary>
    private sealed class Vob
    {
        public int Id;
        public string Datei = "";
        public long Sektoren, Global;
        public List<Vobu> Vobus = new();
    }

    /// <summary>Zergliedert eine VOB-Datei (2048-Byte-Sektoren) in VOBUs mit Zeiten und Zeigern.</summary>
    private static void Lesen(Vob v, bool pal, CancellationToken abbruch)
    {
        // The file must be non-empty and a whole number of 2048-byte sectors, otherwise parsing
        // stops at once.
        using var f = new FileStream(v.Datei, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        if (f.Length % S != 0 || f.Length == 0)
            throw new Exception("Die umgewandelte Videodatei ist beschädigt (keine ganzen Sektoren).");
        v.Sektoren = f.Length / S;
        var b = new byte[S];
        Vobu? akt = null;
        var bilder = new List<(int art, long sektor)>(); // Bilder des laufenden VOBU: Art, letzte Sektornummer
        uint fenster = 0;                                 // die zuletzt gelesenen vier Bytes
        // Ring buffer of the sector of each of the last four payload bytes, so a picture start
        // code split across packs is assigned to the sector where it began.
        var letzte = new long[4]; int zaehl = 0;
        var ptsListe = new List<long>();                 // PES-Zeiten im laufenden VOBU
        // One frame in 90 kHz ticks: 90000 / 25 = 3600 for PAL, 90000 × 1001 / 30000 = 3003 for
        // NTSC.
        long dauerBild = pal ? 3600 : 3003;

        // Closes the current VOBU just before sector naechster: length, time span from the
        // smallest and largest PTS plus one frame, and the end sectors of its first reference
        // pictures.
        void Abschluss(long naechster)
        {
            if (akt == null) return;
            akt.Laenge = naechster - akt.Sektor;
            if (ptsListe.Count > 0) { akt.Spm = ptsListe.Min(); akt.Epm = ptsListe.Max() + dauerBild; }
            // Ende der ersten drei Referenzbilder (I-Bild Art 1, P-Bild Art 2) als Sektornummer
            var refs = new List<long>();
            for (int i = 0; i < bilder.Count && refs.Count < 3; i++)
                if (bilder[i].art is 1 or 2)
                    refs.Add(i + 1 < bilder.Count ? Math.Max(bilder[i].sektor, bilder[i + 1].sektor) : naechster - 1);
            if (refs.Count > 0) akt.Ref1 = refs[0];
            if (refs.Count > 1) akt.Ref2 = refs[1];
            if (refs.Count > 2) akt.Ref3 = refs[2];
            v.Vobus.Add(akt);
        }

        for (long sektor = 0; sektor < v.Sektoren; sektor++)
        {
            // Cancellation is checked once every 1024 sectors (2 MiB).
            if ((sektor & 1023) == 0) abbruch.ThrowIfCancellationRequested();
            f.ReadExactly(b);
            // Every sector must begin with the MPEG-2 pack start code 00 00 01 BA.
            if (b[0] != 0 || b[1] != 0 || b[2] != 1 || b[3] != 0xBA)
                throw new Exception("Die umgewandelte Videodatei hat kein DVD-Format (Sektor " + sektor + ").");
            // The MPEG-2 pack header is 14 bytes plus the stuffing length stored in the low three
            // bits of byte 13.
            int o = 14 + (b[13] & 7);                    // Paket-Kopf nach der Füll-Länge
            // ein NAV-Paket (Systemkopf, danach PCI) beginnt einen neuen VOBU
            int sys = b[o] == 0 && b[o + 1] == 0 && b[o + 2] == 1 && b[o + 3] == 0xBB ? 6 + ((b[o + 4] << 8) | b[o + 5]) : -1;
            // A NAV pack is a system header followed by a private stream 2 packet (0xBF) whose
            // first payload byte is 0, the PCI.
            bool nav = sys > 0 && o + sys + 7 < S
                && b[o + sys] == 0 && b[o + sys + 1] == 0 && b[o + sys + 2] == 1 && b[o + sys + 3] == 0xBF
                && b[o + sys + 6] == 0;
            // The previous VOBU ends one sector before this NAV pack; picture and PTS lists
            // restart for the new VOBU.
            if (nav) { Abschluss(sektor); akt = new Vobu { Sektor = sektor, Scr = Scr(b) }; bilder.Clear(); ptsListe.Clear(); }
            else if (akt == null) throw new Exception("Die umgewandelte Videodatei beginnt nicht mit einem NAV-Paket.");

            // Walks the PES packets of the pack one after another and stops at the first bytes
            // that are not a start code or at the sector end.
            while (o + 6 <= S)
            {
                if (b[o] == 0 && b[o + 1] == 0 && b[o + 2] == 1)
                {
                    byte kennung = b[o + 3];
                    int laenge = (b[o + 4] << 8) | b[o + 5];
                    // Packet end is clipped to the sector, so a length running past it only ends
                    // the scan of this pack.
                    int ende = Math.Min(S, o + 6 + laenge);
                    // Video stream 0xE0: byte 7 bit 7 flags a PTS and byte 8 gives the header
                    // length before the payload.
                    if (kennung == 0xE0)
                    {
                        byte kopf = b[o + 8];
                        if ((b[o + 7] & 0x80) != 0) ptsListe.Add(Pts(b, o + 9));
                        for (int q = o + 9 + kopf; q < ende; q++)
                        {
                            // Payload bytes feed a 32-bit window across packets and sectors; 00 00
                            // 01 00 is a picture start code, and bits 5–3 of the second byte after
                            // it give the picture type (1 = I, 2 = P, 3 = B). When that byte lies
                            // past the packet end, the picture is not recorded.
                            fenster = (fenster << 8) | b[q];
                            letzte[zaehl++ & 3] = sektor;
                            if ((fenster & 0xFFFFFF00) == 0x100 && (fenster & 0xFF) == 0 && q + 2 < ende)
                                bilder.Add(((b[q + 2] >> 3) & 7, letzte[(zaehl - 4) & 3]));
                        }
                    }
                    else if (kennung == 0xBD && akt.Ton < 0)
                    {
                        // Private stream 1 counts as audio only for substream ids 0x80–0x87; only
                        // the first audio sector per VOBU is kept, as is the first MPEG audio
                        // packet (0xC0–0xC7).
                        byte kopf = b[o + 8];
                        int kenn = o + 9 + kopf < S ? b[o + 9 + kopf] : 0;
                        if (kenn is >= 0x80 and <= 0x87) akt.Ton = sektor;
                    }
                    else if (kennung is >= 0xC0 and <= 0xC7 && akt.Ton < 0) akt.Ton = sektor;
                    o = ende;
                }
                else break;
            }
        }
        // The last VOBU runs to the end of the file.
        Abschluss(v.Sektoren);
        if (v.Vobus.Count == 0) throw new Exception("In der umgewandelten Videodatei sind keine NAV-Pakete.");
        // Lücken zwischen aufeinanderfolgenden VOBUs werden dem vorigen VOBU zugeschlagen
        for (int i = 0; i + 1 < v.Vobus.Count; i++)
            if (v.Vobus[i + 1].Spm > v.Vobus[i].Spm) v.Vobus[i].Epm = v.Vobus[i + 1].Spm;
        // VOBUs ohne gültige Zeitspanne schließen an den vorigen an und dauern ein Bild
        for (int i = 0; i < v.Vobus.Count; i++)
            if (v.Vobus[i].Epm <= v.Vobus[i].Spm)
            {
                // A VOBU without PTS (Spm = Epm = 0) is placed right after the previous one and
                // lasts one frame; the first one starts at 0.
                v.Vobus[i].Spm = i > 0 ? v.Vobus[i - 1].Epm : 0;
                v.Vobus[i].Epm = v.Vobus[i].Spm + dauerBild;
            }
    }

    /// <summary>
    /// Reassembles the 33-bit PTS from five bytes, dropping the marker bits between its 3-, 15- and
    /// 15-bit parts.
    /// </summary>
    private static long Pts(byte[] b, int o) =>
        ((long)((b[o] >> 1) & 7) << 30) | ((long)b[o + 1] << 22) | ((long)(b[o + 2] >> 1) << 15)
        | ((long)b[o + 3] << 7) | (long)(b[o + 4] >> 1);

    /// <summary>
    /// Assembles the SCR base from bytes 4–8 of the pack header, skipping marker bits, and keeps
    /// the low 32 bits.
    /// </summary>
    private static uint Scr(byte[] b) =>
        (uint)(((long)((b[4] >> 3) & 7) << 30) | ((long)(b[4] & 3) << 28) | ((long)b[5] << 20)
             | ((long)(b[6] >> 3) << 15) | ((long)(b[6] & 3) << 13) | ((long)b[7] << 5) | (b[8] >> 3));

    // ------------------------------------------------------------------ Autorschaltung

    private static JsonObject Autor(List<Vob> vobs, string ziel, bool pal, string sprache, Melder melden, CancellationToken abbruch)
    {
        // All files are parsed before any cell is built because chapter spacing and global sectors
        // need every video's length.
        foreach (var v in vobs) Lesen(v, pal, abbruch);
        long gesamt = 0;
        // Example: videos of 1000 and 800 sectors get Global 0 and 1000, and a VOBU at file sector
        // 50 in the second gets global sector 1050.
        foreach (var v in vobs) { v.Global = gesamt; foreach (var u in v.Vobus) u.Global = gesamt + u.Sektor; gesamt += v.Sektoren; }
        var alle = vobs.SelectMany(v => v.Vobus).ToList();
        // Title length in 90 kHz ticks: the sum over videos of last Epm minus first Spm.
        var dauer = vobs.Sum(v => v.Vobus[^1].Epm - v.Vobus[0].Spm);

        // Kapitelabstand: ab 5 Minuten in Minutenschritten größer, bis höchstens 99 Kapitel entstehen
        long abstand = 90000L * 60 * 5;
        // Chapter count is one per video plus one per interval; the interval grows by a minute
        // until at most 99 remain or it passes ten hours. Example: three 3-hour videos give 3 × 37
        // = 111 at 5 minutes and 3 × 31 = 93 at 6 minutes.
        while (vobs.Sum(v => 1 + (int)((v.Vobus[^1].Epm - v.Vobus[0].Spm) / abstand)) > 99 && abstand <= 90000L * 3600 * 10)
            abstand += 90000L * 60;
        if (vobs.Count > 99) throw new Exception("Auf eine Video-DVD passen in TallaNex höchstens 99 Videos.");

        // Zellen: je Video ab dem ersten VOBU und danach nach jedem Kapitelabstand eine neue Zelle (ein Kapitel)
        var zellen = new List<Zelle>();
        // globalIndex counts VOBUs across all videos in the same order as alle, so cell VOBU
        // indices point into alle.
        int globalIndex = 0;
        long titelZeit = 0;
        foreach (var v in vobs)
        {
            long ersterPunkt = v.Vobus[0].Spm;
            int zid = 0;
            Zelle? akt = null;
            long naechsterPunkt = ersterPunkt;
            // Number of videos still to come; one cell stays reserved for each of them.
            int nochVideos = vobs.Count - vobs.IndexOf(v) - 1;
            for (int i = 0; i < v.Vobus.Count; i++)
            {
                var u = v.Vobus[i];
                // neue Kapitel nur, solange für jedes folgende Video noch eines frei bleibt und nicht
                // in den letzten VOBUs eines Videos
                bool neu = akt == null
                    || (u.Spm >= naechsterPunkt && zellen.Count + nochVideos < 99 && v.Vobus.Count - i > 4);
                // A cell starts at a video's first VOBU, or when the interval is reached, the cell
                // budget allows it and more than four VOBUs remain.
                if (neu)
                {
                    if (akt != null) akt.LetzteVobu = globalIndex - 1;
                    // Cell numbers restart at 1 for every video; NeuesVob marks the first cell of
                    // each video except the first.
                    akt = new Zelle { VobId = v.Id, ZellId = ++zid, ErsteVobu = globalIndex, NeuesVob = i == 0 && v != vobs[0] };
                    zellen.Add(akt);
                    naechsterPunkt = u.Spm + abstand;
                }
                u.Zelle = akt.ZellId;
                u.ZellStart = alle[akt.ErsteVobu].Spm;
                // Title time adds up earlier videos' spans, so it keeps rising even where each
                // video's own PTS starts over.
                u.TitelZeit = titelZeit + (u.Spm - ersterPunkt);
                globalIndex++;
            }
            akt!.LetzteVobu = globalIndex - 1;
            titelZeit += v.Vobus[^1].Epm - ersterPunkt;
        }
        // Sektorgrenzen und Dauer je Zelle
        foreach (var z in zellen)
        {
            var ersteU = alle[z.ErsteVobu];
            var letzteU = alle[z.LetzteVobu];
            z.Start = ersteU.Global;
            // Ende is the last sector of the cell, inclusive.
            z.Ende = letzteU.Global + letzteU.Laenge - 1;
            z.Dauer = letzteU.Epm - ersteU.Spm;
            z.LetzteStart = letzteU.Global;
        }

        var vts = Path.Combine(ziel, "VIDEO_TS");
        Directory.CreateDirectory(vts);
        Directory.CreateDirectory(Path.Combine(ziel, "AUDIO_TS"));
        // Files already in VIDEO_TS are deleted; AUDIO_TS is only created.
        foreach (var alt in Directory.GetFiles(vts)) File.Delete(alt);

        // VOB-Dateien und NAV-Pakete entstehen gemeinsam: die NAV-Pakete kennen erst hier ihre
        // Zellen, und sie stehen mitten in den VOB-Dateien.
        int teil = 0;
        FileStream? f = null;
        // 524,272 sectors is 16 fewer than 1 GiB per VOB part; starting at the limit makes the
        // first sector open VTS_01_1.VOB.
        long sektorenImTeil = 524_272;
        var b = new byte[S];
        long geschrieben = 0;
        try
        {
            int vIndexBasis = 0;
            foreach (var v in vobs)
            {
                using var roh = new FileStream(v.Datei, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                int naechsteVobu = 0;
                for (long sektor = 0; sektor < v.Sektoren; sektor++)
                {
                    if ((sektor & 1023) == 0) { abbruch.ThrowIfCancellationRequested(); melden("aufbau", geschrieben, gesamt, null); }
                    roh.ReadExactly(b);
                    // NAV sectors are found by the precomputed VOBU start sectors and rewritten in
                    // the buffer before it is written.
                    if (naechsteVobu < v.Vobus.Count && v.Vobus[naechsteVobu].Sektor == sektor)
                    {
                        Nav(b, vIndexBasis + naechsteVobu, alle, zellen, v.Id, pal); naechsteVobu++;
                    }
                    if (sektorenImTeil >= 524_272)
                    {
                        f?.Dispose();
                        f = new FileStream(Path.Combine(vts, $"VTS_01_{++teil}.VOB"), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                        sektorenImTeil = 0;
                    }
                    f!.Write(b);
                    sektorenImTeil++; geschrieben++;
                }
                vIndexBasis += v.Vobus.Count;
                // Each temporary VOB is deleted right after it is copied, which frees its space
                // before the next copy.
                roh.Dispose(); Hilfen.Weg(v.Datei);
            }
        }
        finally { f?.Dispose(); }

        // ---- IFO/BUP-Dateien
        var vtsIfo = VtsIfo(vobs, alle, zellen, gesamt, pal, sprache, dauer);
        // The IFO files are built only after all VOBs, because their header fields need the total
        // sector count.
        File.WriteAllBytes(Path.Combine(vts, "VTS_01_0.IFO"), vtsIfo);
        File.WriteAllBytes(Path.Combine(vts, "VTS_01_0.BUP"), vtsIfo);
        // The VMG IFO copies attribute bytes out of the VTS IFO, so it must be built second.
        var vmg = VmgIfo(vtsIfo, zellen.Count, pal, sprache);
        File.WriteAllBytes(Path.Combine(vts, "VIDEO_TS.IFO"), vmg);
        File.WriteAllBytes(Path.Combine(vts, "VIDEO_TS.BUP"), vmg);
        melden("aufbau", gesamt, gesamt, null);
        return new JsonObject { ["ordner"] = ziel, ["kapitel"] = zellen.Count, ["sektoren"] = gesamt,
            ["dauer"] = dauer / 90000.0 };
    }

    /// <summary>
    /// Lists the finished folder's files as entries for an ISO image: AUDIO_TS with length 0 and no
    /// stream opener, then VIDEO_TS files in IFO, VOB, BUP order; missing files are skipped and
    /// streams open only when the opener is called.
    /// </summary>
    public static List<Iso.Eintrag> Eintraege(string ordner)
    {
        var vts = Path.Combine(ordner, "VIDEO_TS");
        var l = new List<Iso.Eintrag> { new("AUDIO_TS", 0, null) };
        void Aufnehmen(string name)
        {
            var p = Path.Combine(vts, name);
            if (File.Exists(p)) l.Add(new("VIDEO_TS/" + name, new FileInfo(p).Length, () => new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)));
        }
        Aufnehmen("VIDEO_TS.IFO"); Aufnehmen("VIDEO_TS.VOB"); Aufnehmen("VIDEO_TS.BUP");
        // Title sets 1–99 are included only when their IFO exists, each with at most nine VOB
        // parts.
        for (int t = 1; t <= 99; t++)
        {
            var vorsilbe = $"VTS_{t:00}_";
            if (File.Exists(Path.Combine(vts, vorsilbe + "0.IFO")))
            {
                Aufnehmen(vorsilbe + "0.IFO"); Aufnehmen(vorsilbe + "0.VOB");
                for (int n = 1; n <= 9; n++) Aufnehmen(vorsilbe + n + ".VOB");
                Aufnehmen(vorsilbe + "0.BUP");
            }
        }
        return l;
    }

    // ------------------------------------------------------------------ Navigations-Paket

    private static void Nav(byte[] b, int vIndex, List<Vobu> alle, List<Zelle> zellen, int vobId, bool pal)
    {
        // Fills one NAV pack from the computed VOBU and cell data; its cell is found by video id
        // and per-video cell number.
        var u = alle[vIndex];
        var zelle = zellen.First(x => x.VobId == vobId && x.ZellId == u.Zelle);
        int o = 14 + (b[13] & 7);
        // Skips the system header; o then points to the PCI packet, whose payload starts after the
        // 6-byte PES header and the substream byte.
        o += 6 + ((b[o + 4] << 8) | b[o + 5]);             // Systemkopf
        int pci = o + 7;
        int dsi = o + 6 + ((b[o + 4] << 8) | b[o + 5]);
        // The packet after the PCI must be another private stream 2 packet with substream 1, the
        // DSI.
        if (b[dsi] != 0 || b[dsi + 1] != 0 || b[dsi + 2] != 1 || b[dsi + 3] != 0xBF || b[dsi + 6] != 1)
            throw new Exception("NAV-Paket ohne DSI.");
        int dsiDaten = dsi + 7;

        // PCI und DSI leeren – danach die Werte einzeln setzen
        Array.Clear(b, pci, dsi - pci);
        // Both payloads are zeroed so every field not set below is 0 instead of the converter's
        // values.
        Array.Clear(b, dsiDaten, S - dsiDaten);
        var zeit = Bcd(u.Spm - u.ZellStart, pal);
        W32(b, pci, (uint)u.Global);                        // [Nr. des VOBU]
        W32(b, pci + 12, (uint)u.Spm);                      // Startzeit (90 kHz)
        W32(b, pci + 16, (uint)u.Epm);                      // Endzeit
        W32(b, pci + 24, zeit);                             // Zeit seit Zellbeginn
        W32(b, dsiDaten, u.Scr);
        // DSI: SCR, the VOBU's global sector, its last sector relative to its start, and the
        // relative ends of up to three reference pictures.
        W32(b, dsiDaten + 4, (uint)u.Global);
        W32(b, dsiDaten + 8, (uint)(u.Laenge - 1));
        W32(b, dsiDaten + 12, RefEnde(u.Ref1));
        W32(b, dsiDaten + 16, RefEnde(u.Ref2));
        W32(b, dsiDaten + 20, RefEnde(u.Ref3));
        W16(b, dsiDaten + 24, (ushort)vobId);
        b[dsiDaten + 27] = (byte)u.Zelle;
        W32(b, dsiDaten + 28, zeit);
        // Sprungzeiger vorwärts und rückwärts in Schritten von 0,5 s
        int sprung = dsiDaten + 234;
        // Forward table holds the next VOBU and 19 targets from 120 s down to 0.5 s; the backward
        // table holds 19 targets from 0.5 s up to 120 s and the previous VOBU. 45000 ticks are 0.5
        // s.
        int[] schritte = [240, 120, 60, 20, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1];
        W32(b, sprung, VorZeiger(vIndex + 1));
        for (int k = 0; k < 19; k++) W32(b, sprung + 4 + k * 4, VorZeiger(Sprungziel(u.Spm + schritte[k] * 45000L, true)));
        W32(b, sprung + 80, VorZeiger(vIndex + 1));
        W32(b, sprung + 84, ZurueckZeiger(vIndex - 1));
        for (int k = 0; k < 19; k++) W32(b, sprung + 88 + k * 4, ZurueckZeiger(Sprungziel(u.Spm - schritte[18 - k] * 45000L, false)));
        W32(b, sprung + 164, ZurueckZeiger(vIndex - 1));
        // Tonzeiger: erste Adresse eines Tons im VOBU (sonst 0)
        int ton = dsiDaten + 402;
        // Offset of the first audio sector from the VOBU start, capped at 0x3FFF; the other seven
        // audio entries are 0.
        W16(b, ton, u.Ton >= 0 ? (ushort)Math.Min(0x3FFF, u.Ton - u.Sektor) : (ushort)0);
        for (int k = 1; k < 8; k++) W16(b, ton + k * 2, 0);

        // Reference picture ends relative to the VOBU, clamped into it; a missing picture gives 0.
        uint RefEnde(long x) => x < 0 ? 0u : (uint)Math.Clamp(x - u.Sektor, 0, u.Laenge - 1);
        // Pointers set bit 31 and hold the sector distance; targets outside the cell become
        // 0x3FFFFFFF. Example: current global 1200, target 1500 gives 0x8000012C.
        uint VorZeiger(int j) => j > zelle.LetzteVobu ? 0x3FFFFFFFu : 0x80000000u | (uint)(alle[j].Global - u.Global);
        uint ZurueckZeiger(int j) => j < zelle.ErsteVobu ? 0x3FFFFFFFu : 0x80000000u | (uint)(u.Global - alle[j].Global);
        // Forward: first later VOBU in the cell whose Epm passes the target time; backward:
        // nearest earlier VOBU whose Spm is at or before it. Without a match the index just
        // outside the cell is returned, which the pointer functions turn into 0x3FFFFFFF.
        int Sprungziel(long ziel, bool vor)
        {
            if (vor)
            {
                for (int j = vIndex + 1; j <= zelle.LetzteVobu; j++) if (alle[j].Epm > ziel) return j;
                return zelle.LetzteVobu + 1;
            }
            for (int j = vIndex - 1; j >= zelle.ErsteVobu; j--) if (alle[j].Spm <= ziel) return j;
            return zelle.ErsteVobu - 1;
        }
    }

    /// <summary>Zeit als BCD-Zeitcode hh mm ss ff; die oberen Bits des Bild-Bytes kennzeichnen die Bildrate.</summary>
    private static uint Bcd(long t90, bool pal)
    {
        // Negative times count as 0 and hours are capped at 99.
        if (t90 < 0) t90 = 0;
        int fps = pal ? 25 : 30;
        // NTSC counts 30 frames per 90090 ticks. Example: PAL t90 9,000,000 is 2500 frames, 100 s,
        // giving 00:01:40:00 = 0x00014040.
        var bildZahl = pal ? t90 / 3600 : t90 * 30 / 90090;
        long bilder = bildZahl % fps;
        long sek = bildZahl / fps;
        // Packs a two-digit value as BCD: 47 becomes 0x47.
        static int Ziffern(long v) => (int)((v / 10 << 4) | (v % 10));
        return (uint)((Ziffern(Math.Min(99, sek / 3600)) << 24) | (Ziffern((sek / 60) % 60) << 16) | (Ziffern(sek % 60) << 8) |
            Ziffern(bilder) | (pal ? 0x40 : 0xC0));
    }

    private static void W32(byte[] b, int o, uint v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(o), v);
    private static void W16(byte[] b, int o, ushort v) => BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(o), v);

    // ------------------------------------------------------------------ Dateien

    private static byte[] VideoAttr(bool pal) => [(byte)(0x40 | (pal ? 0x10 : 0) | 0x0C | 0x02), 0];
    /// <summary>
    /// Language code is "en" for sprache "en" and "de" for any other value.
    /// </summary>
    private static byte[] AudioAttr(string sprache) =>
        [0x04, 0x01, (byte)(sprache == "en" ? 'e' : 'd'), (byte)(sprache == "en" ? 'n' : 'e'), 0, 0, 0, 0];

    /// <summary>
    /// Builds the VTS IFO: header in sector 0, then part-of-title table, PGC, time map, cell
    /// address and VOBU address tables, each starting at the next free sector.
    /// </summary>
    private static byte[] VtsIfo(List<Vob> vobs, List<Vobu> alle, List<Zelle> zellen, long vobSektoren, bool pal, string sprache, long gesamtDauer)
    {
        var f = new Puffer();
        f.Text(0, "DVDVIDEO-VTS");
        f.U16(0x20, 0x11);                                  // DVD-Version 1.1
        f.U32(0x80, 1023);                                  // Ende der Kopfdaten
        f.Bytes(0x100, VideoAttr(pal));
        f.Bytes(0x200, VideoAttr(pal));
        f.U16(0x202, 1);                                    // Zahl der Audio-Attribute
        f.Bytes(0x204, AudioAttr(sprache));

        const int ptt = 1;
        // Marks the header as used so NaechsterSektor later starts after it.
        f.Platz(0x400);
        // PTT-Suchtabelle (PTT_SRPT), ein Titel über alle Kapitel
        int o = ptt * S;
        f.U16(o, 1);
        f.U32(o + 8, 12);
        // One chapter per cell: every entry points to PGC 1 and program i + 1.
        for (int i = 0; i < zellen.Count; i++) { f.U16(o + 12 + i * 4, 1); f.U16(o + 14 + i * 4, i + 1); }
        // End address is relative and inclusive: 12 header bytes plus 4 per chapter, minus 1.
        f.U32(o + 4, 11 + zellen.Count * 4);
        // Programmkette mit Farbtabelle, Programm- und Zellwiedergabefolge
        int pgcSektor = f.NaechsterSektor();
        o = pgcSektor * S;
        f.U16(o, 1);
        f.U8(o + 8, 0x81);
        f.U32(o + 12, 16);                                  // Anfang der PGC-Daten im PGCI-Block
        int pgcStart = o + 16;
        // Pgc returns its end offset relative to pgcStart, which sets the PGCI end address.
        int pgcEnde = Pgc(f, pgcStart, zellen, pal, gesamtDauer);
        f.U32(o + 4, 16 + pgcEnde - 1);
        // Zeitsuchtabelle (TMAP)
        int mapSektor = f.NaechsterSektor();
        o = mapSektor * S;
        long dauer = alle[^1].TitelZeit + (alle[^1].Epm - alle[^1].Spm);
        // Time unit in whole seconds keeps the map at about 2040 entries or fewer. Example: 7200 s
        // gives ceil(3.53) = 4 s and entries at 4, 8, … 7196, 1799 in all.
        int abstand = Math.Max(1, (int)Math.Ceiling(dauer / 90000.0 / 2040));
        var eintraege = new List<long>();
        int zelleAlt = -1;
        for (long zeit = abstand; zeit * 90000 < dauer; zeit += abstand)
        {
            long t90 = zeit * 90000;
            // Each entry is the last VOBU starting at or before the time; bit 31 marks an entry
            // whose cell differs from the previous entry's.
            int j = alle.FindLastIndex(x => x.TitelZeit <= t90);
            if (j < 0) j = 0;
            int z = zellen.FindIndex(zz => zz.ErsteVobu <= j && j <= zz.LetzteVobu);
            eintraege.Add(alle[j].Global | ((zelleAlt >= 0 && z != zelleAlt) ? 0x8000_0000L : 0));
            zelleAlt = z;
        }
        f.U16(o, 1);
        f.U32(o + 8, 0x0C);                                 // Anfang der Tabelle
        f.U8(o + 0x0C, abstand);
        f.U16(o + 0x0E, eintraege.Count);
        for (int i = 0; i < eintraege.Count; i++) f.U32(o + 0x10 + i * 4, eintraege[i]);
        f.U32(o + 4, 16 + eintraege.Count * 4 - 1);
        // Zellenzeiger
        int celSektor = f.NaechsterSektor();
        o = celSektor * S;
        // Header counts VOBs; each cell entry is 12 bytes with VOB id, cell number, first and last
        // sector.
        f.U16(o, vobs.Count);
        for (int i = 0; i < zellen.Count; i++)
        {
            var z = zellen[i];
            int p = o + 8 + i * 12;
            f.U16(p, z.VobId);
            f.U8(p + 2, z.ZellId);
            f.U32(p + 4, z.Start);
            f.U32(p + 8, z.Ende);
        }
        f.U32(o + 4, 8 + zellen.Count * 12 - 1);
        // VOBU-Adressen
        int vobuSektor = f.NaechsterSektor();
        o = vobuSektor * S;
        // VOBU address map: the global start sector of every VOBU, after a 4-byte end address.
        for (int i = 0; i < alle.Count; i++) f.U32(o + 4 + i * 4, alle[i].Global);
        f.U32(o, 4 + alle.Count * 4 - 1);

        int endSektor = f.NaechsterSektor();
        // Last sector of the title set counts the IFO twice (IFO and BUP) plus all VOB sectors;
        // title VOBs start right after the IFO.
        f.U32(0x0C, endSektor * 2 + vobSektoren - 1);
        f.U32(0x1C, endSektor - 1);
        f.U32(0xC4, endSektor);                             // Anfang der Titel-VOBs
        f.U32(0xC8, ptt);
        f.U32(0xCC, pgcSektor);
        f.U32(0xD4, mapSektor);
        f.U32(0xE0, celSektor);
        f.U32(0xE4, vobuSektor);
        return f.Fertig();
    }

    /// <summary>
    /// Writes the title PGC: counts, total time, color table, program map, cell playback and cell
    /// position tables, returning the end offset.
    /// </summary>
    private static int Pgc(Puffer f, int o, List<Zelle> zellen, bool pal, long gesamtDauer)
    {
        int n = zellen.Count;
        // Programs and cells are equal in number because every cell is its own chapter program.
        f.U8(o + 2, n); f.U8(o + 3, n);
        f.U32(o + 4, Bcd(zellen.Sum(z => z.Dauer), pal));
        f.U16(o + 12, 0x8000);
        // Farbtabelle: 16 Einträge (Y, Cr, Cb)
        uint[] farben = [0x00108080, 0x00EB8080, 0x00808080, 0x00108080, 0x00108080, 0x00108080, 0x00108080,
            0x00108080, 0x00108080, 0x00108080, 0x00108080, 0x00108080, 0x00108080, 0x00108080, 0x00108080, 0x00108080];
        for (int i = 0; i < 16; i++) f.U32(o + 0xA4 + i * 4, farben[i]);
        int prog = 0xEC;
        // Program map is padded to an even length: n = 3 gives cell playback at 0xEC + 4.
        int zWied = prog + ((n + 1) & ~1);
        // 24 bytes of playback information per cell, then 4 bytes of position per cell.
        int adr = zWied + n * 24;
        f.U16(o + 0xE4, 0);
        f.U16(o + 0xE6, prog); f.U16(o + 0xE8, zWied); f.U16(o + 0xEA, adr);
        for (int i = 0; i < n; i++) f.U8(o + prog + i, i + 1);
        for (int i = 0; i < n; i++)
        {
            var z = zellen[i];
            int p = o + zWied + i * 24;
            // The first cell of the title keeps category 0.
            int art = 0;
            if (z.NeuesVob) art |= 0x02;                     // erste Zelle eines weiteren Videos
            else if (i > 0) art |= 0x08;                     // weitere Zelle desselben Videos
            f.U8(p, art);
            f.U32(p + 4, Bcd(z.Dauer, pal));
            // Cell playback: first sector, 0, start of the last VOBU and last sector, all global.
            f.U32(p + 8, z.Start);
            f.U32(p + 12, 0);
            f.U32(p + 16, z.LetzteStart);
            f.U32(p + 20, z.Ende);
        }
        for (int i = 0; i < n; i++)
        {
            var z = zellen[i];
            int p = o + adr + i * 4;
            f.U16(p, z.VobId);
            f.U8(p + 3, z.ZellId);
        }
        return adr + n * 4;
    }

    /// <summary>
    /// Builds the VMG IFO: a first-play PGC that jumps into title 1, a one-title search table, and
    /// the title set attributes copied from the VTS IFO.
    /// </summary>
    private static byte[] VmgIfo(byte[] vtsIfo, int kapitel, bool pal, string sprache)
    {
        var f = new Puffer();
        f.Text(0, "DVDVIDEO-VMG");
        f.U16(0x20, 0x11);
        f.U16(0x26, 1); f.U16(0x28, 1); f.U8(0x2A, 1);
        f.U16(0x3E, 1);
        f.Text(0x40, "TALLANEX");
        f.U32(0x84, 0x00000400);                            // Anfang der Start-PGC
        f.Bytes(0x100, VideoAttr(pal));
        // Start-PGC mit einem Befehl: Sprung in Titel 1
        int startPgc = 0x00400;
        // The start PGC's command table begins at 0xEC and holds one 8-byte command; its end
        // address is 15.
        f.U16(startPgc + 0xE4, 0xEC);
        int bef = startPgc + 0xEC;
        f.U16(bef, 1); f.U16(bef + 2, 0); f.U16(bef + 4, 0);
        f.U16(bef + 6, 15);
        f.Bytes(bef + 8, [0x30, 0x02, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00]);
        // VMGI end address is the last byte of the command.
        f.U32(0x80, bef + 16 - 1);
        // Filling sector 0 makes the title search table start in sector 1.
        f.Platz(S);
        // Titelsuchtabelle (TT_SRPT), ein Titel
        const int tt = 1;
        int ttAnfang = tt * S;
        f.U16(ttAnfang, 1);
        // End address 0x13: 8 header bytes plus one 12-byte entry, minus 1.
        f.U32(ttAnfang + 4, 0x13);
        f.U8(ttAnfang + 8, 0); f.U8(ttAnfang + 9, 1);
        // Chapter count equals the number of cells.
        f.U16(ttAnfang + 10, kapitel);
        f.U16(ttAnfang + 12, 0);
        f.U8(ttAnfang + 14, 1); f.U8(ttAnfang + 15, 1);
        // The VTS start sector is written once the VMG size is known.
        int vtsStartFeld = ttAnfang + 16;
        // Filling sector 1 places the attribute table in sector 2.
        f.Platz(0x1000);
        // Attributtabelle der Titelfolge (VMG_VTS_ATRT), aus der VTS-IFO übernommen
        const int atr = 2;
        int atrAnfang = atr * S;
        f.U16(atrAnfang, 1);
        f.U32(atrAnfang + 8, 12);
        f.U32(atrAnfang + 12, 541);
        f.U32(atrAnfang + 16, BinaryPrimitives.ReadUInt32BigEndian(vtsIfo.AsSpan(0x22)));
        // Copies the 534 attribute bytes at 0x100–0x315 of the VTS IFO; the entry's end is 20 +
        // 534 − 1 = 553, or 541 from the entry's start.
        f.Bytes(atrAnfang + 20, vtsIfo[0x100..0x316]);
        f.U32(atrAnfang + 4, 553);

        int endSektor = f.NaechsterSektor();
        // The title set follows the VMG IFO and its BUP, both endSektor sectors long, since the
        // VMG has no VOB.
        f.U32(vtsStartFeld, endSektor * 2);
        f.U32(0x0C, endSektor * 2 - 1);
        f.U32(0x1C, endSektor - 1);
        f.U32(0xC4, tt);                                     // Sektor der Titelsuchtabelle
        f.U32(0xD0, atr);                                    // Sektor der Attributtabelle
        return f.Fertig();
    }

    // ------------------------------------------------------------------ Hilfswerte

    private sealed class Zelle
    {
        /// <summary>
        /// ErsteVobu and LetzteVobu index alle; Start, Ende and LetzteStart are global sectors,
        /// Dauer is in 90 kHz ticks.
        /// </summary>
        public int VobId, ZellId, ErsteVobu, LetzteVobu;
        public long Start, Ende, Dauer, LetzteStart;
        public bool NeuesVob;
    }

    /// <summary>
    /// Growing big-endian write buffer: Laenge is the end of the furthest byte written or reserved,
    /// and Fertig pads to whole sectors.
    /// </summary>
    private sealed class Puffer
    {
        public byte[] B = new byte[1 << 17];
        public int Laenge;
        /// <summary>
        /// Capacity at least doubles when exceeded; Laenge never shrinks.
        /// </summary>
        public void Platz(int n) { if (n > B.Length) Array.Resize(ref B, Math.Max(n, B.Length * 2)); if (n > Laenge) Laenge = n; }
        public void U8(int o, int v) { Platz(o + 1); B[o] = (byte)v; }
        public void U16(int o, int v) { Platz(o + 2); BinaryPrimitives.WriteUInt16BigEndian(B.AsSpan(o), (ushort)v); }
        public void U32(int o, long v) { Platz(o + 4); BinaryPrimitives.WriteUInt32BigEndian(B.AsSpan(o), (uint)v); }
        public void Bytes(int o, byte[] d) { Platz(o + d.Length); d.CopyTo(B, o); }
        public void Text(int o, string t) => Bytes(o, Encoding.ASCII.GetBytes(t));
        /// <summary>
        /// Ceiling division: 2049 bytes give 2 sectors, 0 bytes give 0.
        /// </summary>
        public int NaechsterSektor() => (Laenge + S - 1) / S;
        public byte[] Fertig()
        {
            var a = new byte[NaechsterSektor() * S];
            Array.Copy(B, a, Laenge);
            return a;
        }
    }
}
