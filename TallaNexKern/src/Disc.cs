/*
 * Reads film discs (video DVD, Blu-ray and video CD) from a folder, a drive or an image file
 * through the Ablage abstraction. Lesen picks a parser by the folders found, builds titles with
 * their duration, chapters, data pieces and tracks, chooses the longest title as main title and
 * then checks for copy protection. Datei turns a title into an ffmpeg input, either real file
 * paths or a virtual address on the media server, and stores the title in the shared dictionary
 * bekannt. Rippen looks up that title there to get its duration and chapters. VirtuellOeffnen
 * serves the address through Folge, so Datei has to run before either of these can use a title's
 * details.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace TallaNex.Kern;

/// <summary>
/// Film-Discs lesen: Video-DVD (VIDEO_TS), Blu-ray (BDMV) und Video-CD (MPEGAV, MPEG2) – aus dem Laufwerk,
/// aus einem Ordner oder aus einem ISO. Titel, Kapitel, Tonspuren und Untertitel stehen in den Strukturen der
/// Disc selbst (IFO-Dateien, Playlists mit Clip-Infos); dazu der Kopierschutz (CSS, AACS), die Quelle eines
/// Titels für ffmpeg und das Rippen nach MKV, MP4 oder AVI.
/// </summary>
public static class Disc
{
    /// <summary>
    /// Sector size in bytes. IFO offsets are stored in sectors and are multiplied by it, and VOB
    /// lengths are divided by it.
    /// </summary>
    private const int S = 2048;
    /// <summary>
    /// Only a file with one of these extensions is opened as an image; Fuer returns null for any
    /// other file.
    /// </summary>
    private static readonly string[] AbbildEndungen = [".iso", ".img", ".udf"];

    /// <summary>Was auf der Disc ist.</summary>
    public sealed class Info
    {
        /// <summary>Name: Volumenbezeichnung, sonst der Ordner- oder Dateiname.</summary>
        public string Name = "";
        /// <summary>"dvd", "bluray" oder "vcd".</summary>
        public string Art = "";
        /// <summary>
        /// Titles in the order they were found. Nr need not match the list index, because skipped
        /// entries leave gaps and Blu-ray numbers come from file names.
        /// </summary>
        public List<Disc.Titel> Titel = new();
        /// <summary>Nummer des Haupttitels (der längste, auch wenn er kurz ist).</summary>
        public int Haupt;
        /// <summary>
        /// Set at the end of Lesen from whether Schutz is non-empty.
        /// </summary>
        public bool Geschuetzt;
        /// <summary>Art des Schutzes: "CSS" oder "AACS", sonst leer.</summary>
        public string Schutz = "";

        /// <summary>Für die Seite: Titel mit Kapiteln, Tonspuren und Untertiteln.</summary>
        public JsonObject Json() => new()
        {
            ["name"] = Name,
            ["art"] = Art,
            ["haupt"] = Haupt,
            ["geschuetzt"] = Geschuetzt,
            ["schutz"] = Schutz,
            ["titel"] = new JsonArray(Titel.Select(t => (JsonNode?)new JsonObject
            {
                // Haupt is compared with Nr, not with the list position, so gaps in the numbering
                // do not matter.
                ["nr"] = t.Nr,
                ["sekunden"] = Math.Round(t.Sekunden, 3),
                ["kapitel"] = new JsonArray(t.Kapitel.Select(k => (JsonNode?)Math.Round(k, 3)).ToArray()),
                ["tonspuren"] = new JsonArray(t.Ton.Select(Spur).ToArray()),
                ["untertitel"] = new JsonArray(t.Untertitel.Select(Spur).ToArray()),
                ["haupt"] = t.Nr == Haupt,
            }).ToArray()),
        };

        /// <summary>
        /// Subtitle tracks and unknown channel layouts leave kanaele at 0.
        /// </summary>
        private static JsonNode? Spur(Disc.Spur s) => new JsonObject
        {
            ["nr"] = s.Nr, ["id"] = s.Id, ["sprache"] = s.Sprache, ["codec"] = s.Codec, ["kanaele"] = s.Kanaele,
        };
    }

    /// <summary>Ein Titel: DVD-Titel, Blu-ray-Playlist oder Teil einer Video-CD.</summary>
    public sealed class Titel
    {
        /// <summary>
        /// DVD: 1-based position in the title search table, kept even when earlier entries were
        /// skipped. Blu-ray: the playlist file number. Video CD: a running count.
        /// </summary>
        public int Nr;
        /// <summary>
        /// Sum of cell times (DVD) or play item spans (Blu-ray), or the SCR span of a video CD
        /// file.
        /// </summary>
        public double Sekunden;
        /// <summary>Anfang jedes Kapitels in Sekunden ab Titelbeginn.</summary>
        public List<double> Kapitel = new();
        public List<Spur> Ton = new();
        public List<Spur> Untertitel = new();
        /// <summary>Die Datenstücke des Titels in Abspielfolge (Datei der Disc, Anfang, Länge).</summary>
        internal List<Stueck> Stuecke = new();
    }

    /// <summary>Ton- oder Untertitelspur. Id ist die Kennung im Datenstrom (DVD: Unterstrom, Blu-ray: PID),
    /// so wie ffmpeg sie mit <c>-map 0:i:Id</c> wählt; diese Kennungen nimmt <see cref="Rippen"/>.</summary>
    public sealed class Spur
    {
        /// <summary>
        /// 1-based position within its own list (Ton or Untertitel), counted after filtering.
        /// </summary>
        public int Nr;
        public string Id = "";
        public string Sprache = "";
        public string Codec = "";
        /// <summary>
        /// Channel count; stays 0 when the layout is unknown.
        /// </summary>
        public int Kanaele;
    }

    /// <summary>
    /// Von and Laenge are byte values inside Datei, a path relative to the disc root.
    /// </summary>
    internal sealed record Stueck(string Datei, long Von, long Laenge);

    // ------------------------------------------------------------------ Erkennen

    /// <summary>Eine Video-DVD, Blu-ray oder Video-CD: Laufwerk, Ordner darüber, der Ordner selbst oder ein ISO.</summary>
    public static bool Ist(string pfad)
    {
        // Any failure while opening or probing, such as an unreadable image, counts as "not a
        // disc".
        try
        {
            using var a = Ablage.Fuer(pfad);
            return a != null && ArtVon(a) != "";
        }
        catch { return false; }
    }

    /// <summary>Ein Teil einer Video-CD: MPEGAV/*.DAT (VCD) oder MPEG2/*.MPG (SVCD).</summary>
    public static bool VcdTeil(string datei)
    {
        var ordner = Path.GetFileName(Path.GetDirectoryName(datei) ?? "");
        var end = Path.GetExtension(datei).ToLowerInvariant();
        // && binds tighter than ||, so each folder is paired with its own extensions. Example:
        // "MPEGAV/AVSEQ01.DAT" is true, "MPEG2/X.DAT" is false.
        return ordner.Equals("MPEGAV", StringComparison.OrdinalIgnoreCase) && end is ".dat" or ".mpg"
            || ordner.Equals("MPEG2", StringComparison.OrdinalIgnoreCase) && end is ".mpg" or ".mpeg";
    }

    /// <summary>Liest Titel, Spuren und Schutz der Disc.</summary>
    public static Info Lesen(string pfad)
    {
        // Fuer gives null for a missing path or a file with another extension; the Ablage is
        // disposed when Lesen returns.
        using var a = Ablage.Fuer(pfad) ?? throw new Exception("Hier ist keine Video-DVD, Blu-ray oder Video-CD.");
        return Lesen(a);
    }

    private static Info Lesen(Ablage a)
    {
        var info = new Info { Name = a.Name, Art = ArtVon(a) };
        switch (info.Art)
        {
            case "dvd": DvdLesen(a, info); break;
            case "bluray": BdLesen(a, info); break;
            case "vcd": VcdLesen(a, info); break;
            default: throw new Exception("Hier ist keine Video-DVD, Blu-ray oder Video-CD.");
        }
        // Also reached when every entry was skipped as damaged or unusable.
        if (info.Titel.Count == 0) throw new Exception("Auf der Disc ist kein abspielbarer Titel.");
        // Der längste Titel ist der Hauptfilm – ohne Mindestlänge, sonst fehlen kurze Filme ganz.
        info.Haupt = info.Titel.OrderByDescending(t => t.Sekunden).ThenBy(t => t.Nr).First().Nr;
        // The protection checks run after Haupt is set, because both look at the main title first.
        if (info.Art == "dvd") info.Schutz = CssPruefen(a, info) ? "CSS" : "";
        else if (info.Art == "bluray") info.Schutz = AacsPruefen(a, info) ? "AACS" : "";
        info.Geschuetzt = info.Schutz != "";
        return info;
    }

    /// <summary>
    /// DVD is tested first, so a disc that holds both VIDEO_TS and BDMV is read as a DVD.
    /// </summary>
    private static string ArtVon(Ablage a)
    {
        if (a.Finden("VIDEO_TS/VIDEO_TS.IFO") != null) return "dvd";
        if (a.Finden("BDMV/PLAYLIST", true) != null) return "bluray";
        // VcdTeile is lazy; Any stops at the first matching file.
        if (VcdTeile(a).Any()) return "vcd";
        return "";
    }

    /// <summary>Warum eine geschützte Disc nicht geht.</summary>
    public static string Schutzmeldung(string schutz) => schutz switch
    {
        "CSS" => "Diese Video-DVD ist kopiergeschützt (CSS). TallaNex kann geschützte DVDs weder rippen noch abspielen.",
        "AACS" => "Diese Blu-ray ist kopiergeschützt (AACS). TallaNex kann geschützte Blu-rays weder rippen noch abspielen.",
        _ => "Diese Disc ist kopiergeschützt" + (schutz != "" ? $" ({schutz})" : "") + ". TallaNex kann sie weder rippen noch abspielen.",
    };

    // ------------------------------------------------------------------ Video-DVD

    private static void DvdLesen(Ablage a, Info info)
    {
        // The file exists because ArtVon found it. Alles reads at most 64 MB.
        var vmg = a.Alles(a.Finden("VIDEO_TS/VIDEO_TS.IFO")!);
        // The header must carry the VMG identifier and be large enough for the fixed fields read
        // below.
        if (vmg.Length < 0x100 || Encoding.ASCII.GetString(vmg, 0, 12) != "DVDVIDEO-VMG")
            throw new Exception("VIDEO_TS.IFO ist beschädigt.");
        // Titelsuchtabelle (TT_SRPT): je Titel 12 Bytes mit Kapitelzahl, Titelsatz und Titelnummer darin
        int tt = (int)U32(vmg, 0xC4) * S;
        // Number of entries in the title search table.
        int anzahl = U16(vmg, tt);
        // One IFO per title set, cached. A missing or invalid IFO is cached as null so it is not
        // looked up again for the next title of that set.
        var vtsIfos = new Dictionary<int, byte[]?>();
        // The loop also stops when an entry would run past the end of the buffer.
        for (int i = 0; i < anzahl && tt + 8 + i * 12 + 12 <= vmg.Length; i++)
        {
            // Entries start 8 bytes after the table header and are 12 bytes each; entry i = 2
            // begins at tt + 32.
            int e = tt + 8 + i * 12;
            // Byte 6 holds the title set number and byte 7 the title number inside that set.
            int vts = vmg[e + 6], ttn = vmg[e + 7];
            if (!vtsIfos.TryGetValue(vts, out var ifo))
            {
                var d = a.Finden($"VIDEO_TS/VTS_{vts:00}_0.IFO");
                ifo = d == null ? null : a.Alles(d);
                // A title set IFO is used only if it has the VTS identifier and at least 0x400
                // bytes.
                if (ifo != null && (ifo.Length < 0x400 || Encoding.ASCII.GetString(ifo, 0, 12) != "DVDVIDEO-VTS")) ifo = null;
                vtsIfos[vts] = ifo;
            }
            if (ifo == null) continue;
            var t = DvdTitel(a, ifo, vts, ttn);
            if (t == null) continue;
            // Nr follows the table position, so skipping a broken title leaves a gap instead of
            // renumbering later ones.
            t.Nr = i + 1;
            info.Titel.Add(t);
        }
    }

    private static Titel? DvdTitel(Ablage a, byte[] ifo, int vts, int ttn)
    {
        // Both tables are addressed in sectors from the start of the IFO.
        int ptt = (int)U32(ifo, 0xC8) * S, pgci = (int)U32(ifo, 0xCC) * S;
        // Null when either table is absent or lies beyond the IFO, and the title is then skipped.
        if (ptt <= 0 || pgci <= 0 || ptt + 8 > ifo.Length || pgci + 8 > ifo.Length) return null;
        // Kapitel (PTT) des Titels: je 4 Bytes Programmkette und Programm
        int nTitel = U16(ifo, ptt);
        if (ttn < 1 || ttn > nTitel) return null;
        // The stored end address points at the last byte, hence the + 1.
        int pttEnde = ptt + (int)U32(ifo, ptt + 4) + 1;
        int von = ptt + (int)U32(ifo, ptt + 8 + (ttn - 1) * 4);
        // The last title of the set ends at the table end. Example: with nTitel = 3, title 3 runs
        // from its own offset to pttEnde.
        int bis = ttn < nTitel ? ptt + (int)U32(ifo, ptt + 8 + ttn * 4) : pttEnde;
        var kapitel = new List<(int pgcn, int pgn)>();
        // Each chapter entry is 4 bytes: chain number, then program number.
        for (int o = von; o + 4 <= Math.Min(bis, ifo.Length); o += 4) kapitel.Add((U16(ifo, o), U16(ifo, o + 2)));
        int nPgc = U16(ifo, pgci);
        // With no chapter entries, the chain table is searched for the entry whose first byte is
        // 0x80 | ttn; the first match becomes one chapter at program 1.
        if (kapitel.Count == 0)
        {
            // Ohne Kapiteltabelle die Eingangs-Programmkette des Titels
            for (int i = 0; i < nPgc; i++)
                if (ifo[pgci + 8 + i * 8] == (0x80 | ttn)) { kapitel.Add((i + 1, 1)); break; }
        }
        var t = new Titel();
        // Chain number → start time of that chain within the title, plus the parsed chain.
        var ketten = new Dictionary<int, (double anfang, Kette k)>();
        double zeit = 0;
        // Each chain is counted once, in the order it first appears, and the times add up.
        // Example: chains 1, 1, 2 with 600 s and 300 s give chain 1 at 0 s, chain 2 at 600 s,
        // title 900 s.
        foreach (var pgcn in kapitel.Select(k => k.pgcn).Distinct())
        {
            if (pgcn < 1 || pgcn > nPgc) continue;
            // The chain's own offset is stored 4 bytes into its 8-byte search entry, relative to
            // the table start.
            var k = KetteLesen(ifo, pgci + (int)U32(ifo, pgci + 8 + (pgcn - 1) * 8 + 4));
            if (k == null) continue;
            ketten[pgcn] = (zeit, k);
            zeit += k.Sekunden;
            // Tracks come from the first chain that yields any; later chains are not consulted.
            if (t.Ton.Count == 0 && t.Untertitel.Count == 0) DvdSpuren(ifo, k, t);
        }
        if (ketten.Count == 0) return null;
        t.Sekunden = zeit;
        // A chapter starts at its chain's start plus its program's start. Example: chain 2 at 600
        // s, program 3 at 120 s gives 720 s.
        foreach (var (pgcn, pgn) in kapitel)
            if (ketten.TryGetValue(pgcn, out var x) && pgn >= 1 && pgn <= x.k.Programme.Count)
                t.Kapitel.Add(x.anfang + x.k.Programme[pgn - 1]);
        // Two entries that land on the same time collapse into one chapter.
        t.Kapitel = t.Kapitel.Distinct().OrderBy(x => x).ToList();

        // Datenstücke: Sektorbereiche der Zellen in den Titel-VOBs (VTS_xx_1.VOB …, lückenlos hintereinander)
        var vobs = new List<(string datei, long sektoren)>();
        // Title VOBs are numbered 1 to 9. The search stops at the first missing one, and a size
        // that is not a whole number of sectors is rounded down.
        for (int n = 1; n <= 9; n++)
        {
            var d = a.Finden($"VIDEO_TS/VTS_{vts:00}_{n}.VOB");
            if (d == null) break;
            vobs.Add((d, a.Laenge(d) / S));
        }
        // Adjacent cells are merged so a long title yields few pieces instead of one per cell.
        var bereiche = new List<(long von, long bis)>();
        // Chains are walked in playback order so the pieces come out in that order too.
        foreach (var (_, k) in ketten.Values.OrderBy(x => x.anfang))
            foreach (var (v, b) in k.Sektoren)
            {
                // aneinander anschließende Zellen werden ein Bereich
                if (bereiche.Count > 0 && bereiche[^1].bis + 1 == v) bereiche[^1] = (bereiche[^1].von, b);
                else bereiche.Add((v, b));
            }
        // The VOBs are treated as one continuous sector span. Example: VOB 1 with 500000 sectors
        // and range 499990–500009 give 10 sectors at the end of VOB 1 and 10 at the start of VOB
        // 2.
        foreach (var (v, b) in bereiche)
        {
            long basis = 0;
            foreach (var (datei, sektoren) in vobs)
            {
                // Clips the range to the current VOB; an empty overlap adds nothing.
                long anf = Math.Max(v, basis), end = Math.Min(b, basis + sektoren - 1);
                if (anf <= end) t.Stuecke.Add(new Stueck(datei, (anf - basis) * S, (end - anf + 1) * S));
                basis += sektoren;
            }
        }
        return t;
    }

    /// <summary>Eine Programmkette (PGC): Dauer, Anfang jedes Programms, Sektorbereiche und Spursteuerung.</summary>
    private sealed class Kette
    {
        public double Sekunden;
        public List<double> Programme = new();
        public List<(long von, long bis)> Sektoren = new();
        /// <summary>
        /// Offset of the chain in the IFO; DvdSpuren reads the track control words from there.
        /// </summary>
        public int Ort;
    }

    /// <summary>
    /// o is the chain's offset; the fixed part up to 0xEC must fit in the buffer.
    /// </summary>
    private static Kette? KetteLesen(byte[] ifo, int o)
    {
        if (o + 0xEC > ifo.Length) return null;
        int nProg = ifo[o + 2], nZellen = ifo[o + 3];
        // Offsets of the program map and the cell playback table, both relative to the chain.
        int prog = o + U16(ifo, o + 0xE6), wied = o + U16(ifo, o + 0xE8);
        var k = new Kette { Ort = o };
        // Start time of each cell, with one extra slot for the chain's end.
        var anfang = new double[nZellen + 1];
        double zeit = 0;
        // Cell playback entries are 24 bytes each; a truncated table just ends the loop early.
        for (int i = 0; i < nZellen && wied + i * 24 + 24 <= ifo.Length; i++)
        {
            int z = wied + i * 24;
            // Stored before the skip, so a skipped angle cell shares the start of the next counted
            // cell.
            anfang[i] = zeit;
            // In einem Winkelblock zählt nur der erste Winkel (Blockart 01, Modus nicht "erste Zelle").
            int modus = ifo[z] >> 6, art = (ifo[z] >> 4) & 3;
            // A skipped cell adds neither time nor a sector range.
            if (art == 1 && modus is 2 or 3) continue;
            zeit += Bcd(ifo, z + 4);
            // First and last sector of the cell, both inclusive.
            k.Sektoren.Add((U32(ifo, z + 8), U32(ifo, z + 20)));
        }
        anfang[nZellen] = zeit;
        // Falls back to the chain's own playback time when the cells add up to zero.
        k.Sekunden = zeit > 0 ? zeit : Bcd(ifo, o + 4);
        for (int p = 0; p < nProg && prog + p < ifo.Length; p++)
            k.Programme.Add(anfang[Math.Clamp(ifo[prog + p] - 1, 0, nZellen)]);
        return k;
    }

    /// <summary>
    /// Indexed by the 3-bit coding mode; an empty string means the code has no name here.
    /// </summary>
    private static readonly string[] DvdTon = ["AC3", "", "MPEG", "MPEG", "LPCM", "", "DTS", "SDDS"];
    /// <summary>
    /// Added to the stream number to form the track Id in the data stream.
    /// </summary>
    private static readonly int[] DvdTonBasis = [0x80, 0x80, 0xC0, 0xC0, 0xA0, 0x80, 0x88, 0x80];

    /// <summary>Ton und Untertitel aus den Attributen des Titelsatzes, soweit die Kette sie freigibt.</summary>
    private static void DvdSpuren(byte[] ifo, Kette k, Titel t)
    {
        // At most 8 audio streams are read.
        int nTon = Math.Min(8, U16(ifo, 0x202));
        for (int i = 0; i < nTon; i++)
        {
            // The chain holds one 2-byte control word per audio stream; only streams with the top
            // bit set are taken.
            int steuer = U16(ifo, k.Ort + 0x0C + i * 2);
            if ((steuer & 0x8000) == 0) continue;
            // Audio attributes are 8 bytes each from 0x204; the top 3 bits give the coding.
            int e = 0x204 + i * 8, kodierung = ifo[e] >> 5;
            // Example: AC3 (coding 0) on stream 1 gives Id 0x81. Language is read only when the
            // language-type bits are 1; channels are the low 3 bits + 1.
            t.Ton.Add(new Spur
            {
                Nr = t.Ton.Count + 1,
                Id = $"0x{DvdTonBasis[kodierung] + ((steuer >> 8) & 7):X2}",
                Sprache = ((ifo[e] >> 2) & 3) == 1 ? Sprache(ifo, e + 2, 2) : "",
                Codec = DvdTon[kodierung],
                Kanaele = (ifo[e + 1] & 7) + 1,
            });
        }
        // At most 32 subtitle streams, with 6-byte attribute entries from 0x256.
        int nUt = Math.Min(32, U16(ifo, 0x254));
        // The video attribute decides which byte of the control word holds the stream number.
        bool breit = ((ifo[0x200] >> 2) & 3) == 3;
        for (int i = 0; i < nUt; i++)
        {
            // Subtitle control words are 4 bytes each, from 0x1C into the chain.
            uint steuer = U32(ifo, k.Ort + 0x1C + i * 4);
            if ((steuer & 0x8000_0000) == 0) continue;
            int e = 0x256 + i * 6;
            // Example: stream 0 gives Id 0x20, stream 31 gives 0x3F.
            int strom = (int)(breit ? (steuer >> 16) & 0x1F : (steuer >> 24) & 0x1F);
            t.Untertitel.Add(new Spur
            {
                Nr = t.Untertitel.Count + 1,
                Id = $"0x{0x20 + strom:X2}",
                Sprache = (ifo[e] & 3) == 1 ? Sprache(ifo, e + 2, 2) : "",
                Codec = "VobSub",
            });
        }
    }

    /// <summary>BCD-Zeitcode hh mm ss ff; die oberen zwei Bits des letzten Bytes nennen die Bildrate (01 = 25, 11 = 29,97).</summary>
    private static double Bcd(byte[] b, int o)
    {
        // Converts one BCD byte: 0x59 becomes 59.
        static int Z(int v) => (v >> 4) * 10 + (v & 15);
        double fps = (b[o + 3] >> 6) == 3 ? 30000 / 1001.0 : 25;
        // Example: bytes 01 30 15 4C give 3600 + 1800 + 15 + 12/25 = 5415.48 s.
        return Z(b[o]) * 3600 + Z(b[o + 1]) * 60 + Z(b[o + 2]) + Z(b[o + 3] & 0x3F) / fps;
    }

    /// <summary>CSS: verschlüsselte Sektoren tragen im PES-Kopf die Scrambling-Bits. Gibt das Laufwerk die
    /// Sektoren gar nicht heraus, ist die Disc ebenfalls geschützt.</summary>
    private static bool CssPruefen(Ablage a, Info info)
    {
        // Each VOB file is read at most once, even when several titles start in it.
        var geprueft = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var b = new byte[S];
        // true sorts before false here, so the main title is checked first.
        foreach (var t in info.Titel.OrderByDescending(x => x.Nr == info.Haupt))
            foreach (var st in t.Stuecke.Take(1))
            {
                if (!geprueft.Add(st.Datei)) continue;
                try
                {
                    using var f = a.Oeffnen(st.Datei);
                    // Only the first piece of each title is read, starting at its own offset.
                    f.Position = st.Von;
                    // die ersten 1024 Sektoren (2 MB) des Titels
                    for (int i = 0; i < 1024 && i * (long)S < st.Laenge; i++)
                    {
                        // A short read ends this file's check.
                        if (Voll(f, b) < S) break;
                        if (Verwuerfelt(b)) return true;
                    }
                }
                catch (IOException) { return true; }
            }
        // Reached when no scrambled sector turned up in the sectors read.
        return false;
    }

    private static bool Verwuerfelt(byte[] b)
    {
        // The sector must start with a pack header and carry the MPEG-2 marker bits, otherwise it
        // is not examined.
        if (b[0] != 0 || b[1] != 0 || b[2] != 1 || b[3] != 0xBA || (b[4] & 0xC0) != 0x40) return false;
        // The first packet follows the 14-byte pack header plus the stuffing length in the low 3
        // bits of byte 13.
        int o = 14 + (b[13] & 7);
        // Walks the packets inside the sector while a start code is found.
        while (o + 7 <= S && b[o] == 0 && b[o + 1] == 0 && b[o + 2] == 1)
        {
            int kennung = b[o + 3], laenge = (b[o + 4] << 8) | b[o + 5];
            // Video, Ton und Private Stream 1 (AC3, LPCM, DTS, Untertitel); PES_scrambling_control ≠ 00
            if ((kennung is >= 0xC0 and <= 0xEF || kennung == 0xBD) && (b[o + 6] & 0xC0) == 0x80 && (b[o + 6] & 0x30) != 0)
                return true;
            // Next packet: 6 header bytes plus the stated packet length.
            o += 6 + laenge;
        }
        return false;
    }

    // ------------------------------------------------------------------ Blu-ray

    private static void BdLesen(Ablage a, Info info)
    {
        var playlist = a.Finden("BDMV/PLAYLIST", true)!;
        // Clip sequences already taken.
        var schon = new HashSet<string>();
        // Sorted by name, so among playlists with the same clips the lowest-named one wins.
        foreach (var d in a.Dateien(playlist).Where(x => x.EndsWith(".mpls", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            Titel? t;
            string folge;
            // A playlist that fails to parse is skipped, not fatal.
            try { (t, folge) = Playlist(a, a.Alles(d)); }
            catch { continue; }
            if (t == null || t.Sekunden <= 0) continue;
            // Viele Blu-rays tragen dieselbe Folge von Clips in mehreren Playlists – die erste genügt.
            if (!schon.Add(folge)) continue;
            // Example: "00800.mpls" gives 800; a name that is not a number gets count + 1.
            t.Nr = int.TryParse(Path.GetFileNameWithoutExtension(d), out int nr) ? nr : info.Titel.Count + 1;
            info.Titel.Add(t);
        }
    }

    /// <summary>Eine Playlist (MPLS): Abspielstücke mit Clip, Ein- und Auspunkt (45 kHz), Spurtabelle und Kapitelmarken.</summary>
    private static (Titel?, string) Playlist(Ablage a, byte[] b)
    {
        // Too short or not an MPLS header means no title.
        if (b.Length < 20 || Encoding.ASCII.GetString(b, 0, 4) != "MPLS") return (null, "");
        // Offsets of the play list and the mark table from the start of the file.
        int pl = (int)U32(b, 8), marken = (int)U32(b, 12);
        int n = U16(b, pl + 6);
        var t = new Titel();
        var anfang = new List<(long ein, double ab)>();
        var folge = new StringBuilder();
        double zeit = 0;
        // The first play item follows the 10-byte play list header.
        int o = pl + 10;
        for (int i = 0; i < n; i++)
        {
            // The 2-byte length does not count itself, so the next item starts at o + 2 + laenge.
            int laenge = U16(b, o);
            string clip = Encoding.ASCII.GetString(b, o + 2, 5);
            // In and out times of the item in 45 kHz ticks.
            long ein = U32(b, o + 14), aus = U32(b, o + 18);
            // Nur Clips mit Clip-Info und Datenstrom zählen
            var clpi = a.Finden($"BDMV/CLIPINF/{clip}.clpi");
            var m2ts = a.Finden($"BDMV/STREAM/{clip}.m2ts");
            // One missing or unrecognised clip rejects the whole playlist.
            if (clpi == null || m2ts == null || !ClipInfo(a.Alles(clpi, 8))) return (null, "");
            // Each item's in time and its start in the title, used to place chapter marks.
            anfang.Add((ein, zeit));
            // Example: in 45000, out 2745000 gives 60 s.
            zeit += Math.Max(0, aus - ein) / 45000.0;
            // Example key: "00001:45000-2745000;". Equal keys mean the same clips with the same
            // cuts.
            folge.Append(clip).Append(':').Append(ein).Append('-').Append(aus).Append(';');
            // The whole stream file becomes the piece, not only the span between in and out.
            t.Stuecke.Add(new Stueck(m2ts, 0, a.Laenge(m2ts)));
            // Tracks come only from the first play item.
            if (i == 0) BdSpuren(b, o, t);
            o += 2 + laenge;
        }
        t.Sekunden = zeit;
        // Kapitel: Eintrittsmarken (Art 1) mit Stück und Zeitpunkt
        if (marken > 0 && marken + 6 <= b.Length)
        {
            // Mark count at marken + 4; marks are 14 bytes each from marken + 6.
            int m = U16(b, marken + 4);
            for (int i = 0; i < m && marken + 6 + i * 14 + 14 <= b.Length; i++)
            {
                int e = marken + 6 + i * 14, stueck = U16(b, e + 2);
                // Only entry marks (type 1) on an existing play item become chapters.
                if (b[e + 1] != 1 || stueck >= anfang.Count) continue;
                // Example: item starting at 60 s with in time 45000 and a mark at 450000 gives 60
                // + 9 = 69 s.
                t.Kapitel.Add(anfang[stueck].ab + Math.Max(0, (long)U32(b, e + 4) - anfang[stueck].ein) / 45000.0);
            }
        }
        t.Kapitel = t.Kapitel.Distinct().OrderBy(x => x).ToList();
        return (t, folge.ToString());
    }

    /// <summary>Die Clip-Info (CLPI) gehört zu einem Clip der Disc: Kennung "HDMV" und Version.</summary>
    private static bool ClipInfo(byte[] b) =>
        b.Length >= 8 && Encoding.ASCII.GetString(b, 0, 4) == "HDMV" && Encoding.ASCII.GetString(b, 4, 4) is "0100" or "0200" or "0300";

    /// <summary>Ton- und Untertitelspuren aus der Spurtabelle (STN) des ersten Abspielstücks.</summary>
    private static void BdSpuren(byte[] b, int stueck, Titel t)
    {
        // nach Länge, Clip, Codec, Verbindung, STC, Ein/Aus, UO-Maske, Zugriffs- und Standbildangaben
        int o = stueck + 34;
        // A multi-angle item has an extra angle block before the STN table.
        bool winkel = (b[stueck + 12] & 0x10) != 0;
        if (winkel)
        {
            int winkelZahl = b[o];
            // Extra angles take 10 bytes each. Example: 3 angles add 2 + 20 bytes.
            o += 2 + Math.Max(0, winkelZahl - 1) * 10;
        }
        int stn = o + 2;
        // Stream counts per kind. Only video, audio and PG are walked, so entries of the other
        // kinds are never reached.
        int video = b[stn + 2], ton = b[stn + 3], pg = b[stn + 4], ig = b[stn + 5], ton2 = b[stn + 6], video2 = b[stn + 7], pip = b[stn + 8];
        // Stream entries begin 14 bytes into the table.
        int p = stn + 14;
        // Jeder Eintrag: Stromeintrag (Länge, Art, PID …) und Stromattribute (Länge, Kodierung …)
        (int pid, int art, int attr) Naechster()
        {
            // The PID's place inside the stream entry depends on its type byte; unknown types give
            // PID 0.
            int l1 = b[p];
            int pid = b[p + 1] switch { 1 => U16(b, p + 2), 2 or 4 => U16(b, p + 4), 3 => U16(b, p + 3), _ => 0 };
            int attr = p + 1 + l1;
            // Moves p past both the stream entry and the attribute block.
            p = attr + 1 + b[attr];
            return (pid, b[attr + 1], attr + 1);
        }
        // Video entries carry nothing used here but must be walked to reach the audio entries.
        for (int i = 0; i < video; i++) Naechster();
        for (int i = 0; i < ton; i++)
        {
            var (pid, art, at) = Naechster();
            // Presentation type in the high nibble. Example: 3 gives 2 channels, 6 gives 6.
            int darstellung = b[at + 1] >> 4;
            t.Ton.Add(new Spur
            {
                Nr = t.Ton.Count + 1, Id = $"0x{pid:X4}", Sprache = Sprache(b, at + 2, 3),
                Codec = art switch
                {
                    0x80 => "LPCM", 0x81 => "AC3", 0x82 => "DTS", 0x83 => "TrueHD", 0x84 => "E-AC3",
                    0x85 => "DTS-HD HR", 0x86 => "DTS-HD MA", 0xA1 => "E-AC3", 0xA2 => "DTS-HD", 0x03 or 0x04 => "MPEG", _ => "",
                },
                Kanaele = darstellung switch { 1 => 1, 3 => 2, 6 => 6, 12 => 8, _ => 0 },
            });
        }
        // Text subtitles (0x92) keep their language one byte later than PGS.
        for (int i = 0; i < pg; i++)
        {
            var (pid, art, at) = Naechster();
            t.Untertitel.Add(new Spur
            {
                Nr = t.Untertitel.Count + 1, Id = $"0x{pid:X4}",
                Sprache = Sprache(b, art == 0x92 ? at + 2 : at + 1, 3), Codec = art == 0x92 ? "Text" : "PGS",
            });
        }
    }

    /// <summary>AACS: ein Ordner AACS mit Media Key Block, und die Datenblöcke des Films sind verschlüsselt
    /// (Copy Permission Indicator im Kopf jeder 6144-Byte-Einheit). Eine entschlüsselte Sicherung mit
    /// übrig gebliebenem AACS-Ordner gilt nicht als geschützt.</summary>
    private static bool AacsPruefen(Ablage a, Info info)
    {
        // Without an AACS folder the disc counts as unprotected.
        var aacs = a.Finden("AACS", true);
        if (aacs == null) return false;
        // A Media Key Block is present when a file name starts with MKB_.
        if (!a.Dateien(aacs).Any(d => Path.GetFileName(d).StartsWith("MKB_", StringComparison.OrdinalIgnoreCase))) return false;
        var haupt = info.Titel.FirstOrDefault(x => x.Nr == info.Haupt)?.Stuecke.FirstOrDefault();
        // With no main stream to test, the disc is treated as protected.
        if (haupt == null) return true;
        try
        {
            using var f = a.Oeffnen(haupt.Datei);
            // Units of 6144 bytes.
            var b = new byte[6144];
            for (int i = 0; i < 16; i++)
            {
                // A read shorter than 193 bytes ends the check with false.
                if (Voll(f, b) < 193) return false;
                // Either of the top two bits of a unit's first byte set counts as encrypted.
                if ((b[0] & 0xC0) != 0) return true;
            }
            // Reached when none of the 16 units read is marked.
            return false;
        }
        catch (IOException) { return true; }
    }

    // ------------------------------------------------------------------ Video-CD

    private static IEnumerable<string> VcdTeile(Ablage a)
    {
        // MPEGAV comes before MPEG2, and within each folder the files are sorted by name.
        foreach (var (ordner, endungen) in new[] { ("MPEGAV", new[] { ".dat", ".mpg" }), ("MPEG2", new[] { ".mpg", ".mpeg" }) })
        {
            var o = a.Finden(ordner, true);
            if (o == null) continue;
            foreach (var d in a.Dateien(o).Where(x => endungen.Contains(Path.GetExtension(x).ToLowerInvariant()))
                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                yield return d;
        }
    }

    private static void VcdLesen(Ablage a, Info info)
    {
        foreach (var d in VcdTeile(a))
        {
            // Every file becomes its own title, numbered consecutively.
            var t = new Titel { Nr = info.Titel.Count + 1 };
            t.Stuecke.Add(new Stueck(d, 0, a.Laenge(d)));
            // The stream is fresh, so Position is 0 when ScrDauer starts. The duration is 0 when
            // no SCR is found.
            using (var f = a.Oeffnen(d)) t.Sekunden = ScrDauer(f);
            // A single chapter at 0, so Rippen never writes chapters for a video CD.
            t.Kapitel.Add(0);
            info.Titel.Add(t);
        }
    }

    /// <summary>Dauer eines MPEG-Programmstroms aus der Systemuhr (SCR) der ersten und der letzten Packs.</summary>
    private static double ScrDauer(Stream f)
    {
        // Only 256 KB at each end are searched.
        const int Block = 256 * 1024;
        var b = new byte[Block];
        // Reads one block from the current position and returns its first SCR, or its last one
        // when letzte is set.
        long? Scr(bool letzte)
        {
            int n = Voll(f, b);
            long? w = null;
            for (int i = 0; i + 10 <= n; i++)
            {
                if (b[i] != 0 || b[i + 1] != 0 || b[i + 2] != 1 || b[i + 3] != 0xBA) continue;
                long s;
                // MPEG-1 pack: the 33-bit clock is spread over five bytes with marker bits in
                // between.
                if ((b[i + 4] & 0xF0) == 0x20)           // MPEG-1
                    s = ((long)((b[i + 4] >> 1) & 7) << 30) | ((long)b[i + 5] << 22) | ((long)(b[i + 6] >> 1) << 15)
                        | ((long)b[i + 7] << 7) | (long)(b[i + 8] >> 1);
                else if ((b[i + 4] & 0xC0) == 0x40)      // MPEG-2
                    s = ((long)((b[i + 4] >> 3) & 7) << 30) | ((long)(b[i + 4] & 3) << 28) | ((long)b[i + 5] << 20)
                        | ((long)(b[i + 6] >> 3) << 15) | ((long)(b[i + 6] & 3) << 13) | ((long)b[i + 7] << 5) | (long)(b[i + 8] >> 3);
                else continue;
                w = s;
                // For the first block, the first pack found is enough.
                if (!letzte) return w;
            }
            return w;
        }
        var erste = Scr(false);
        // A file shorter than one block is read again from the start.
        f.Position = Math.Max(0, f.Length - Block);
        var letzte = Scr(true);
        // 90 kHz clock. Example: a difference of 324000000 gives 3600 s; a missing or
        // non-increasing value gives 0.
        return erste != null && letzte != null && letzte > erste ? (letzte.Value - erste.Value) / 90000.0 : 0;
    }

    // ------------------------------------------------------------------ Quelle eines Titels

    /// <summary>Bekannte Quellen: was <see cref="Datei"/> geliefert hat → der Titel (für Dauer und Kapitel beim Rippen).</summary>
    private static readonly ConcurrentDictionary<string, Titel> bekannt = new();
    /// <summary>Virtuelle Auftritte: Bezeichner → Disc und Datenstücke des Titels.</summary>
    private static readonly ConcurrentDictionary<string, (string pfad, List<Stueck> stuecke)> virtuell = new();
    /// <summary>
    /// Created once, only when no server is active.
    /// </summary>
    private static MedienServer? eigenerServer;

    /// <summary>Was ffmpeg für Titel nr (0: den Haupttitel) liest: die VOBs oder Clips des Titels in Folge (mehrere über "concat:"),
    /// im Abbild und bei Titeln, die nur einen Teil der VOBs belegen, die Adresse des virtuellen Auftritts
    /// auf dem Medienserver.</summary>
    public static string Datei(string pfad, int nr)
    {
        using var a = Ablage.Fuer(pfad) ?? throw new Exception("Hier ist keine Video-DVD, Blu-ray oder Video-CD.");
        // The disc is parsed again on every call.
        var info = Lesen(a);
        // Ohne Nummer (0) der Haupttitel – so spielt der Player eine Disc aus der Liste.
        if (nr <= 0) nr = info.Haupt;
        var t = info.Titel.FirstOrDefault(x => x.Nr == nr)
            ?? throw new Exception($"Titel {nr} gibt es auf dieser Disc nicht.");
        if (t.Stuecke.Count == 0) throw new Exception($"Titel {nr} hat keine Daten.");
        string ergebnis;
        // Plain paths are used only for folder discs whose pieces are whole files: every Blu-ray
        // and video CD title, and DVD titles that span whole VOBs.
        if (a is OrdnerAblage o && t.Stuecke.All(s => s.Von == 0 && s.Laenge == a.Laenge(s.Datei)))
        {
            var dateien = t.Stuecke.Select(s => o.Voll(s.Datei)).ToList();
            // Example: two files give "concat:A|B".
            ergebnis = dateien.Count == 1 ? dateien[0] : "concat:" + string.Join("|", dateien);
        }
        else
        {
            // Bezeichner statt Pfad in der Adresse, wie bei MedienServer.Freigeben
            var id = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                Encoding.UTF8.GetBytes(Path.GetFullPath(pfad).ToLowerInvariant() + "|" + nr)))[..16];
            // The id is the first 16 hex digits of a SHA-1 over the lower-case full path and the
            // title number, so the same title always gets the same id and its entry is
            // overwritten.
            virtuell[id] = (pfad, t.Stuecke);
            // An active server is preferred, so the address points at the server that will answer
            // it.
            var server = MedienServer.Aktiv ?? (eigenerServer ??= new MedienServer());
            ergebnis = server.Basis + "v/" + id;
        }
        // Keyed by the returned string, which Rippen receives as quelle.
        bekannt[ergebnis] = t;
        return ergebnis;
    }

    /// <summary>Der virtuelle Auftritt hinter "v/bezeichner": ein Titel als ein einziger, durchsuchbarer Strom.</summary>
    public static Stream? VirtuellOeffnen(string schluessel)
    {
        // null for an id that Datei never registered.
        if (!virtuell.TryGetValue(schluessel, out var v)) return null;
        // Each open gets its own Ablage, which the returned Folge disposes.
        var a = Ablage.Fuer(v.pfad);
        if (a == null) return null;
        return new Folge(a, v.stuecke);
    }

    /// <summary>Mehrere Datenstücke einer Ablage hintereinander als ein Strom; schließt die Ablage mit.</summary>
    private sealed class Folge : Stream
    {
        private readonly Ablage a;
        private readonly List<Stueck> stuecke;
        /// <summary>
        /// Running start of each piece, with one extra slot for the total length.
        /// </summary>
        private readonly long[] anfang;
        private long pos;
        /// <summary>
        /// Index of the piece whose stream is open; -1 means none.
        /// </summary>
        private int offen = -1;
        private Stream? strom;

        public Folge(Ablage a, List<Stueck> stuecke)
        {
            this.a = a; this.stuecke = stuecke;
            // Example: pieces of 10 and 20 bytes give [0, 10, 30] and Length 30.
            anfang = new long[stuecke.Count + 1];
            for (int i = 0; i < stuecke.Count; i++) anfang[i + 1] = anfang[i] + stuecke[i].Laenge;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => anfang[^1];
        /// <summary>
        /// Negative positions become 0. Positions past the end are kept, and Read then returns 0.
        /// </summary>
        public override long Position { get => pos; set => pos = Math.Max(0, value); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (pos >= Length || count <= 0) return 0;
            // An exact hit gives the piece starting at pos; otherwise ~i - 1 is the piece
            // containing it. Example: pos 15 in [0, 10, 30] gives 1.
            int i = Array.BinarySearch(anfang, pos);
            // The loop after this skips zero-length pieces whose start equals the next one.
            if (i < 0) i = ~i - 1;
            while (i < stuecke.Count - 1 && anfang[i + 1] <= pos) i++;
            // The underlying file is reopened only when the read moves to another piece.
            if (offen != i) { strom?.Dispose(); strom = a.Oeffnen(stuecke[i].Datei); offen = i; }
            long imStueck = pos - anfang[i];
            // Set on every read so that seeks on this stream take effect.
            strom!.Position = stuecke[i].Von + imStueck;
            // One call never crosses a piece boundary; the caller reads again for the rest.
            int n = strom.Read(buffer, offset, (int)Math.Min(count, stuecke[i].Laenge - imStueck));
            // Endet die Datei früher als angegeben, ist auch der Strom zu Ende.
            if (n <= 0) { pos = Length; return 0; }
            pos += n;
            return n;
        }

        /// <summary>
        /// Goes through Position, so a negative result is clamped to 0.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => pos + offset,
            _ => Length + offset,
        };

        public override void Flush() { }
        /// <summary>
        /// The stream is read-only.
        /// </summary>
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Disposing closes both the open piece and the Ablage.
            if (disposing) { strom?.Dispose(); a.Dispose(); }
            base.Dispose(disposing);
        }
    }

    // ------------------------------------------------------------------ Rippen

    /// <summary>Rippt einen Titel (Quelle von <see cref="Datei"/>) nach MKV, MP4 oder AVI.
    /// qual: "original" übernimmt Bild und Ton 1:1 (mit Kapiteln), "gut" und "klein" wandeln in H.264;
    /// AVI wird XviD mit einer Tonspur und eingerechnetem Untertitel.
    /// ton, untertitel: Spur-Kennungen (<see cref="Spur.Id"/>); ohne Ton alle Tonspuren, ohne Untertitel keine.</summary>
    public static void Rippen(string quelle, string ziel, string format, string qual, List<string> ton, List<string> untertitel,
        Action<double, double> fortschritt, CancellationToken t)
    {
        // Example: ".MKV" becomes "mkv".
        format = format.Trim('.').ToLowerInvariant();
        qual = (qual ?? "").ToLowerInvariant();
        // Only sources produced by Datei are found here; any other source gets no chapters.
        bekannt.TryGetValue(quelle, out var titel);
        double sekunden = titel?.Sekunden ?? 0;
        // A failed probe leaves the duration at 0.
        if (sekunden <= 0) try { sekunden = Medien.Lesen(quelle).Sekunden; } catch { }
        // Removed in finally, also on failure.
        var tmp = Hilfen.NeuerArbeitsordner("rippen");
        try
        {
            // Large probe sizes and regenerated timestamps for the disc input.
            var args = new List<string> { "-fflags", "+genpts", "-analyzeduration", "100M", "-probesize", "100M", "-i", quelle };
            // Chapters are written only when there is more than one, and never for AVI.
            bool kapitel = titel != null && titel.Kapitel.Count > 1 && format != "avi";
            if (kapitel)
            {
                // Kapitel der Disc als FFMETADATA-Datei (zweite Eingabe)
                var meta = new StringBuilder(";FFMETADATA1\n");
                var k = titel!.Kapitel;
                for (int i = 0; i < k.Count; i++)
                {
                    // A chapter ends where the next starts; the last ends at the title end, but at
                    // least 1 s after its start. Example: 0 and 300 in a 1000 s title give
                    // 0–300000 and 300000–1000000 ms.
                    long von = (long)(k[i] * 1000), bis = (long)((i + 1 < k.Count ? k[i + 1] : Math.Max(k[i] + 1, titel.Sekunden)) * 1000);
                    meta.Append($"[CHAPTER]\nTIMEBASE=1/1000\nSTART={von}\nEND={bis}\ntitle=Kapitel {i + 1}\n");
                }
                var datei = Path.Combine(tmp, "kapitel.txt");
                File.WriteAllText(datei, meta.ToString());
                // The metadata file is input 1, and chapters are taken from it.
                args.AddRange(["-f", "ffmetadata", "-i", datei, "-map_chapters", "1"]);
            }
            else args.AddRange(["-map_chapters", "-1"]);

            static string Id(string s) => s.Trim();
            var tonIds = ton.Select(Id).Where(x => x != "").ToList();
            var utIds = untertitel.Select(Id).Where(x => x != "").ToList();
            // AVI never copies streams, even with "original".
            bool original = qual == "original" && format != "avi";
            string video = "0:v:0";
            if (format == "avi")
            {
                // AVI: eine Tonspur, der erste gewählte Untertitel wird ins Bild gerechnet
                if (utIds.Count > 0)
                {
                    // Deinterlaces and then overlays the chosen subtitle, selected by its stream
                    // Id.
                    args.AddRange(["-filter_complex", $"[0:v:0]bwdif=0:-1:1[b];[b][0:i:{utIds[0]}]overlay[v]"]);
                    video = "[v]";
                }
                else args.AddRange(["-vf", "bwdif=0:-1:1"]);
                // The trailing "?" makes the map optional, so a missing stream does not stop
                // ffmpeg.
                args.AddRange(["-map", video, "-map", tonIds.Count > 0 ? $"0:i:{tonIds[0]}?" : "0:a:0?"]);
                // Quality scale 6 for "klein", otherwise 4; stereo MP3 audio; no subtitle streams.
                args.AddRange(["-c:v", "mpeg4", "-vtag", "XVID", "-q:v", qual == "klein" ? "6" : "4",
                    "-c:a", "libmp3lame", "-b:a", qual == "klein" ? "128k" : "192k", "-ac", "2", "-sn"]);
            }
            else
            {
                args.AddRange(["-map", video]);
                // With no audio chosen, every audio stream is mapped.
                if (tonIds.Count == 0) args.AddRange(["-map", "0:a?"]);
                foreach (var i in tonIds) args.AddRange(["-map", $"0:i:{i}?"]);
                // MP4 nimmt DVD-Untertitel (VobSub), aber keine Blu-ray-Bilduntertitel (PGS)
                foreach (var i in utIds)
                    if (format == "mkv" || DvdUntertitel(i)) args.AddRange(["-map", $"0:i:{i}?"]);
                // "original" copies video; otherwise it is deinterlaced and encoded with CRF 25
                // for "klein" and 20 for anything else.
                if (original) args.AddRange(["-c:v", "copy"]);
                else args.AddRange(["-vf", "bwdif=0:-1:1", "-c:v", "libx264", "-preset", "medium",
                    "-crf", qual == "klein" ? "25" : "20", "-pix_fmt", "yuv420p"]);
                // Only MKV outside "klein" copies audio; MP4 and "klein" always get AAC.
                if (format == "mkv" && qual != "klein") args.AddRange(["-c:a", "copy"]);
                else args.AddRange(["-c:a", "aac", "-b:a", qual == "klein" ? "128k" : "192k"]);
                args.AddRange(["-c:s", "copy"]);
            }
            // Any format other than mp4 or avi is written as Matroska.
            args.AddRange(["-max_muxing_queue_size", "4096", "-f", format switch { "mp4" => "mp4", "avi" => "avi", _ => "matroska" }, ziel]);
            try
            {
                // Progress is capped at the known duration. Example: 3601 s against 3600 s is
                // reported as 3600.
                Medien.Lauf(args, sekunden, s => fortschritt(Math.Min(s, sekunden > 0 ? sekunden : s), sekunden), t);
            }
            catch
            {
                // Eine halbe Datei bleibt nicht liegen.
                try { if (File.Exists(ziel)) File.Delete(ziel); } catch { }
                // The original exception is rethrown after the partial output is removed.
                throw;
            }
            // A final report at full length, even when ffmpeg reported less.
            fortschritt(sekunden, sekunden);
        }
        finally { Hilfen.Weg(tmp); }
    }

    /// <summary>
    /// Accepts "0x2A" or "2A". The range 0x20–0x3F matches the Ids DvdSpuren gives to subtitles.
    /// </summary>
    private static bool DvdUntertitel(string id) =>
        int.TryParse(id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? id[2..] : id, NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out int n) && n is >= 0x20 and <= 0x3F;

    // ------------------------------------------------------------------ Zugriff auf Ordner und Abbild

    /// <summary>Die Dateien der Disc: ein Ordner (Laufwerk) oder ein Abbild (über DiscUtils). Pfade relativ zur
    /// Wurzel der Disc mit "/" und so geschrieben, wie sie auf der Disc stehen.</summary>
    private abstract class Ablage : IDisposable
    {
        public string Name = "";
        /// <summary>
        /// Paths are relative to the root, use "/" and are "" for the root itself.
        /// </summary>
        public abstract IEnumerable<string> Dateien(string ordner);
        public abstract IEnumerable<string> Ordner(string ordner);
        public abstract Stream Oeffnen(string datei);
        public abstract long Laenge(string datei);
        public virtual void Dispose() { }

        /// <summary>Sucht einen Pfad ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
        public string? Finden(string pfad, bool ordner = false)
        {
            // Walks one path segment at a time, keeping the spelling found on the disc.
            string aktuell = "";
            var teile = pfad.Split('/');
            for (int i = 0; i < teile.Length; i++)
            {
                bool letzter = i == teile.Length - 1;
                // Only the last segment is searched among files, unless ordner asks for a folder.
                var kandidaten = letzter && !ordner ? Dateien(aktuell) : Ordner(aktuell);
                // The first case-insensitive match wins.
                var treffer = kandidaten.FirstOrDefault(x => Path.GetFileName(x).Equals(teile[i], StringComparison.OrdinalIgnoreCase));
                if (treffer == null) return null;
                aktuell = treffer;
            }
            return aktuell;
        }

        /// <summary>
        /// Reads at most hoechstens bytes (64 MB by default); longer files are cut.
        /// </summary>
        public byte[] Alles(string datei, long hoechstens = 64L * 1024 * 1024)
        {
            using var f = Oeffnen(datei);
            var b = new byte[Math.Min(f.Length, hoechstens)];
            // The buffer's tail stays zero if the stream ends early.
            Voll(f, b);
            return b;
        }

        /// <summary>Laufwerk, Ordner über VIDEO_TS/BDMV/MPEGAV/MPEG2, einer dieser Ordner selbst oder ein Abbild.</summary>
        public static Ablage? Fuer(string pfad)
        {
            if (string.IsNullOrWhiteSpace(pfad)) return null;
            // Any other existing file gives null.
            if (File.Exists(pfad))
                return AbbildEndungen.Contains(Path.GetExtension(pfad).ToLowerInvariant()) ? new AbbildAblage(pfad) : null;
            if (!Directory.Exists(pfad)) return null;
            var voll = Path.GetFullPath(pfad);
            // Trailing separators are removed except from a bare root, so "D:\" stays as it is.
            var wurzel = voll.Length > (Path.GetPathRoot(voll)?.Length ?? 0) ? voll.TrimEnd('\\', '/') : voll;
            var name = Path.GetFileName(wurzel);
            // A path pointing at one of these folders moves to its parent. Example:
            // "D:\Film\VIDEO_TS" becomes "D:\Film".
            if (name.ToUpperInvariant() is "VIDEO_TS" or "BDMV" or "MPEGAV" or "MPEG2" && Path.GetDirectoryName(wurzel) is { } eltern)
                wurzel = eltern;
            // Any other existing folder is accepted here; ArtVon decides later whether it holds a
            // disc.
            return new OrdnerAblage(wurzel);
        }
    }

    private sealed class OrdnerAblage : Ablage
    {
        private readonly string wurzel;
        public OrdnerAblage(string wurzel)
        {
            this.wurzel = wurzel;
            Name = Path.GetFileName(wurzel);
            // Ein Laufwerk trägt seine Bezeichnung
            if (Name == "")
                try { Name = new DriveInfo(wurzel).VolumeLabel; } catch { }
            // The last fallback is the full root path.
            if (Name == "") Name = wurzel;
        }
        /// <summary>
        /// Turns the "/" paths into local separators below the root.
        /// </summary>
        public string Voll(string datei) => Path.Combine(wurzel, datei.Replace('/', Path.DirectorySeparatorChar));
        private IEnumerable<string> Liste(string ordner, bool dateien)
        {
            var o = ordner == "" ? wurzel : Voll(ordner);
            // A missing folder gives an empty list instead of an exception.
            if (!Directory.Exists(o)) return [];
            // Results are rebuilt as relative "/" paths and listed at once.
            return (dateien ? Directory.EnumerateFiles(o) : Directory.EnumerateDirectories(o))
                .Select(x => (ordner == "" ? "" : ordner + "/") + Path.GetFileName(x)).ToList();
        }
        public override IEnumerable<string> Dateien(string ordner) => Liste(ordner, true);
        public override IEnumerable<string> Ordner(string ordner) => Liste(ordner, false);
        /// <summary>
        /// Shared read access with a 64 KB buffer.
        /// </summary>
        public override Stream Oeffnen(string datei) =>
            new FileStream(Voll(datei), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        public override long Laenge(string datei) => new FileInfo(Voll(datei)).Length;
    }

    private sealed class AbbildAblage : Ablage
    {
        private readonly FileStream datei;
        private readonly DiscUtils.DiscFileSystem fs;
        public AbbildAblage(string pfad)
        {
            datei = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            // If the file system cannot be read, the image stream is closed before the exception
            // goes on.
            try { fs = Platten.Lesen(datei); }
            catch { datei.Dispose(); throw; }
            string bez = "";
            // A label that cannot be read leaves the file name as the Name.
            try { bez = fs.VolumeLabel?.Trim() ?? ""; } catch { }
            Name = bez != "" ? bez : Path.GetFileNameWithoutExtension(pfad);
        }
        private static string Innen(string p) => p.Replace('/', '\\');
        private static string Aussen(string p)
        {
            // Drops the leading "\" and uses "/".
            var s = p.TrimStart('\\').Replace('\\', '/');
            int v = s.LastIndexOf(';');
            // Removes an ISO version suffix only when the ";" is in the last segment. Example:
            // "\VIDEO_TS\VTS_01_0.IFO;1" becomes "VIDEO_TS/VTS_01_0.IFO".
            return v > s.LastIndexOf('/') ? s[..v] : s;
        }
        public override IEnumerable<string> Dateien(string ordner) =>
            fs.DirectoryExists(Innen(ordner)) ? fs.GetFiles(Innen(ordner)).Select(Aussen).ToList() : [];
        public override IEnumerable<string> Ordner(string ordner) =>
            fs.DirectoryExists(Innen(ordner)) ? fs.GetDirectories(Innen(ordner)).Select(Aussen).ToList() : [];
        public override Stream Oeffnen(string pfad) => fs.OpenFile(Innen(pfad), FileMode.Open, FileAccess.Read);
        public override long Laenge(string pfad) => fs.GetFileLength(Innen(pfad));
        /// <summary>
        /// The file system is disposed before the stream it reads from.
        /// </summary>
        public override void Dispose() { fs.Dispose(); datei.Dispose(); }
    }

    // ------------------------------------------------------------------ Hilfswerte

    private static int U16(byte[] b, int o) => o + 2 <= b.Length ? BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(o)) : 0;
    /// <summary>
    /// Like U16, a read past the end returns 0, so truncated tables read as empty instead of
    /// failing.
    /// </summary>
    private static uint U32(byte[] b, int o) => o + 4 <= b.Length ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o)) : 0;

    private static string Sprache(byte[] b, int o, int n)
    {
        if (o + n > b.Length) return "";
        var s = Encoding.ASCII.GetString(b, o, n);
        // Only all-letter codes are kept, lower-cased; spaces or zero bytes give "".
        return s.All(char.IsLetter) ? s.ToLowerInvariant() : "";
    }

    /// <summary>
    /// Reads until the buffer is full or the stream ends and returns the number of bytes read.
    /// </summary>
    private static int Voll(Stream f, byte[] b)
    {
        int n = 0;
        while (n < b.Length)
        {
            int r = f.Read(b, n, b.Length - n);
            if (r <= 0) break;
            n += r;
        }
        return n;
    }
}
