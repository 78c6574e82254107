/*
 * Detects what a disc-image or archive file holds, finds an ISO 9660 or UDF volume inside images
 * that use several raw sector layouts, and turns data images into plain 2048-byte ISO files.
 * Erkennen fills an Info from the extension and then, for most images, calls Suchen. Suchen tries
 * fixed start positions for each layout in Varianten and, failing that, scans the first 8 MiB for
 * descriptor signatures; Pruefen confirms each candidate and writes layout, start and label into
 * the Info. ZuIso reads those Info fields back to copy or strip sectors. ArchivZuIso unpacks an
 * archive and either reuses Erkennen/ZuIso for a single image or builds a new ISO with boot files
 * from StartDateien.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TallaNex.Kern;

/// <summary>
/// Erkennt Image-Dateien und macht geschützte Varianten wieder zum ISO.
/// </summary>
public static class Abbild
{
    /// <summary>Endungen von Archiven, die vor dem Einbinden entpackt werden.</summary>
    public static readonly string[] Archive = { ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".xz", ".txz", ".lz",
        ".zipx", ".cbz", ".cbr" };

    /// <summary>
    /// ArchivZuIso uses this list to decide whether the single extracted file is an image; Erkennen
    /// itself does not consult it.
    /// </summary>
    public static readonly string[] Abbilder = { ".iso", ".img", ".bin", ".cue", ".nrg", ".mdf", ".mds", ".ccd", ".cdi", ".b5i", ".b6i",
        ".b5t", ".b6t", ".pdi", ".gi", ".udf", ".ima", ".dmg", ".toast", ".c2d", ".vcd", ".vhd", ".vhdx", ".cso", ".isz", ".daa", ".uif", ".wim" };

    /// <summary>
    /// Images come first, then archives; the concatenation is rebuilt on each enumeration.
    /// </summary>
    public static IEnumerable<string> Einbindbar => Abbilder.Concat(Archive);

    /// <summary>
    /// Each pair is the bytes per sector stored in the file and the offset of the 2048 user bytes
    /// inside that sector; for example (2352, 16) is a raw Mode 1 sector where 12 sync and 4 header
    /// bytes precede the data. Suchen tries them in this order, so the plain 2048 layout wins
    /// whenever it fits.
    /// </summary>
    private static readonly (int Ss, int Off)[] Varianten =
    {
        (2048, 0), (2352, 16), (2352, 24), (2336, 8), (2448, 16), (2448, 24), (2368, 16), (2368, 24), (2056, 8),
    };

    /// <summary>
    /// Result of detection. Datei may differ from Pfad (companion file or CUE track file); Kopf is
    /// the byte position of the volume's sector 0 in Datei, Sektoren counts logical 2048-byte
    /// sectors, and Direkt means Datei already is a plain ISO starting at byte 0.
    /// </summary>
    public sealed class Info
    {
        public string Pfad = "";
        public string Format = "";
        public string Art = "unbekannt";
        public string Bezeichnung = "";
        public string Hinweis = "";
        public string Dateisystem = "";
        public string Datei = "";
        public int Sektor = 2048;
        public int DatenOffset;
        public long Kopf;
        public long Sektoren;
        public long Bytes;
        public List<Spur> Spuren = new();
        public bool Direkt;

        /// <summary>
        /// isoBytes is the size a converted ISO would have, always Sektoren × 2048 whatever the
        /// stored sector size. Audio track seconds use 75 sectors per second, so 13500 sectors give
        /// 180 seconds; data tracks report 0.
        /// </summary>
        public System.Text.Json.Nodes.JsonObject AlsJson() => new()
        {
            ["pfad"] = Pfad,
            ["format"] = Format,
            ["art"] = Art,
            ["bezeichnung"] = Bezeichnung,
            ["hinweis"] = Hinweis,
            ["dateisystem"] = Dateisystem,
            ["sektor"] = Sektor,
            ["sektoren"] = Sektoren,
            ["bytes"] = Bytes,
            ["isoBytes"] = Sektoren * 2048L,
            ["direkt"] = Direkt,
            ["spuren"] = new System.Text.Json.Nodes.JsonArray(Spuren.Select(s => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
            {
                ["nr"] = s.Nr,
                ["art"] = s.Art,
                ["sekunden"] = s.Art == "audio" ? s.Laenge / 75.0 : 0,
                ["bytes"] = s.Laenge * s.Sektor,
            }).ToArray()),
        };
    }

    /// <summary>
    /// One CUE track; Start and Laenge count sectors of Sektor bytes inside Datei, and Start stays
    /// -1 until an INDEX 01 line is seen.
    /// </summary>
    public sealed class Spur
    {
        public int Nr;
        public string Art = "";
        public string Datei = "";
        public int Sektor;
        public int DatenOffset;
        public long Start;
        public long Laenge;
    }

    /// <summary>Erkennt, was eine Datei ist, und liest Kopfdaten.</summary>
    public static Info Erkennen(string pfad)
    {
        if (!File.Exists(pfad)) throw new Exception("Die Datei gibt es nicht: " + pfad);
        var ext = Path.GetExtension(pfad).ToLowerInvariant();
        // Format is the extension without the dot in capitals, e.g. "disc.Mdf" gives "MDF"; Bytes
        // is the size of pfad itself until a companion file replaces it below.
        var info = new Info { Pfad = pfad, Datei = pfad, Format = ext.TrimStart('.').ToUpperInvariant(), Bytes = new FileInfo(pfad).Length };
        var name = Path.GetFileName(pfad).ToLowerInvariant();

        // Archives and VHD files return at once without reading any content.
        if (Archive.Contains(ext) || name.EndsWith(".tar.gz") || name.EndsWith(".tar.bz2") || name.EndsWith(".tar.xz"))
        {
            info.Art = "archiv"; info.Bezeichnung = Path.GetFileNameWithoutExtension(pfad); return info;
        }
        if (ext is ".vhd" or ".vhdx")
        {
            info.Art = "vhd"; info.Bezeichnung = Path.GetFileNameWithoutExtension(pfad); return info;
        }
        // CUE sheets are handled completely by Cue, which throws on a sheet without tracks or with
        // missing track files.
        if (ext == ".cue") { Cue(info); return info; }
        if (ext == ".ccd")
        {
            // For CCD and MDS the data lives in a companion file with the same base name; a
            // missing companion throws, otherwise the search below runs on the companion.
            info.Datei = Begleiter(pfad, ".img") ?? throw new Exception("Zur CCD-Datei fehlt die IMG-Datei mit demselben Namen.");
            info.Bytes = new FileInfo(info.Datei).Length;
        }
        if (ext == ".mds")
        {
            info.Datei = Begleiter(pfad, ".mdf") ?? throw new Exception("Zur MDS-Datei fehlt die MDF-Datei mit demselben Namen.");
            info.Bytes = new FileInfo(info.Datei).Length;
        }
        if (ext is ".b5t" or ".b6t")
        {
            // Unlike CCD and MDS, a missing B5I/B6I companion is not an error; the descriptor file
            // itself is then searched.
            var d = Begleiter(pfad, ext == ".b5t" ? ".b5i" : ".b6i");
            if (d is not null) { info.Datei = d; info.Bytes = new FileInfo(d).Length; }
        }
        // Compressed formats are still searched in case the file actually holds a plain volume; if
        // none is found they are marked unsupported with an explanation and never reach the audio
        // check below.
        if (ext is ".isz" or ".daa" or ".uif" or ".cso" or ".dmg" or ".wim")
        {
            if (!Suchen(info))
            {
                info.Art = "nichtunterstuetzt";
                info.Hinweis = ext switch
                {
                    ".isz" => "ISZ ist ein gepacktes Format von UltraISO.",
                    ".daa" or ".uif" => "Dieses Format ist ein gepacktes Format eines anderen Herstellers.",
                    ".cso" => "CSO ist ein gepacktes ISO.",
                    ".dmg" => "DMG ist ein Apple-Abbild.",
                    _ => "WIM ist ein Windows-Abbild und keine Disc.",
                } + " TallaNex kann es noch nicht öffnen. Bitte erst mit dem Programm des Herstellers als ISO speichern.";
            }
            return info;
        }

        if (!Suchen(info))
        {
            // A file with no volume but a non-zero size that is a whole multiple of 2352 and one
            // of these extensions is taken as one audio track, e.g. 2352000 bytes give 1000
            // sectors. ".raw" is accepted here although it is not in Abbilder.
            if (info.Bytes > 0 && info.Bytes % 2352 == 0 && ext is ".bin" or ".img" or ".raw")
            {
                // Ein Abbild, das rein aus Audio besteht (keine Datenspur)
                info.Art = "audio";
                info.Sektor = 2352;
                info.Sektoren = info.Bytes / 2352;
                info.Spuren.Add(new Spur { Nr = 1, Art = "audio", Datei = info.Datei, Sektor = 2352, Start = 0, Laenge = info.Sektoren });
                info.Hinweis = "Das ist ein Musik-Abbild ohne Dateisystem. Windows kann so etwas ohne eigenen Treiber nicht als Laufwerk zeigen. Brennen und die Titel als Musik speichern geht.";
            }
            else
            {
                info.Art = "unbekannt";
                info.Hinweis = "In dieser Datei hat TallaNex kein Dateisystem einer CD, DVD oder Blu-ray gefunden.";
            }
        }
        return info;
    }

    /// <summary>
    /// Tries the lowercase extension first, then the uppercase one, which matters on case-sensitive
    /// file systems; returns null when neither exists.
    /// </summary>
    private static string? Begleiter(string pfad, string ext)
    {
        var a = Path.ChangeExtension(pfad, ext);
        if (File.Exists(a)) return a;
        var b = Path.ChangeExtension(pfad, ext.ToUpperInvariant());
        return File.Exists(b) ? b : null;
    }

    /// <summary>Sucht das Dateisystem in den bekannten Sektorrastern.</summary>
    private static bool Suchen(Info i)
    {
        // Opened with FileShare.ReadWrite so a file another process still has open for writing can
        // be read. A true result means Pruefen has already filled i.
        using var f = new FileStream(i.Datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        long laenge = f.Length;
        foreach (var (ss, doff) in Varianten)
        {
            // Five candidate volume starts per layout: file start, 307200 bytes (150 × 2048), 150
            // and 300 sectors of the current layout, and 32768 bytes.
            long[] anfaenge = { 0, 307200, 150L * ss, 300L * ss, 32768L };
            foreach (var k in anfaenge)
            {
                if (Pruefen(f, k, ss, doff, laenge, i)) return true;
            }
        }
        // Feste Rastersuche am Schluss, falls die Datei einen fremden Vorspann hat
        int suchLaenge = (int)Math.Min(laenge, 8L * 1024 * 1024);
        var buf = new byte[suchLaenge];
        f.Position = 0;
        f.ReadExactly(buf, 0, suchLaenge);
        var z1 = System.Text.Encoding.ASCII.GetBytes("CD001");
        var z2 = System.Text.Encoding.ASCII.GetBytes("BEA01");
        foreach (var z in new[] { z1, z2 })
        {
            int p = buf.AsSpan().IndexOf(z);
            while (p >= 0)
            {
                int deskriptor = p - 1;
                foreach (var (ss, doff) in Varianten)
                {
                    long k = deskriptor - 16L * ss - doff;
                    if (k >= 0 && Pruefen(f, k, ss, doff, laenge, i)) return true;
                }
                // Searches again after the current hit; n is relative to p + 1, so the next
                // absolute position is p + 1 + n.
                int n = buf.AsSpan(p + 1).IndexOf(z);
                p = n < 0 ? -1 : p + 1 + n;
            }
        }
        return false;
    }

    /// <summary>
    /// Needs at least 18 sectors from kopf and checks the user data of sectors 16 and 17. ISO:
    /// sector 16 is a type-1 descriptor with CD001, followed by CD001 or BEA01. UDF: sector 16 is a
    /// type-0 BEA01, followed by NSR02, NSR03, BOOT2 or CD001.
    /// </summary>
    private static bool Pruefen(FileStream f, long kopf, int ss, int doff, long laenge, Info i)
    {
        if (kopf < 0 || kopf + 18L * ss > laenge) return false;
        var d16 = Lesen(f, kopf + 16L * ss + doff, 2048);
        var d17 = Lesen(f, kopf + 17L * ss + doff, 2048);
        bool iso = d16[0] == 1 && Kennung(d16) == "CD001" && new[] { "CD001", "BEA01" }.Contains(Kennung(d17));
        bool udf = !iso && d16[0] == 0 && Kennung(d16) == "BEA01"
            && new[] { "NSR02", "NSR03", "BOOT2", "CD001" }.Contains(Kennung(d17));
        if (!iso && !udf) return false;
        // For 2352, 2368 and 2448 layouts the sector must start with 00, ten FF bytes and 00; the
        // 2336 and 2056 layouts carry no sync field, so the bytes are read but not required.
        if (ss > 2048)
        {
            // Rohsektoren mit Sync-Feld müssen mit dem Sync-Muster beginnen
            var s = Lesen(f, kopf + 16L * ss, 12);
            bool kopfOk = s[0] == 0 && s[11] == 0 && s.Skip(1).Take(10).All(x => x == 255);
            if ((ss == 2352 || ss == 2368 || ss == 2448) && !kopfOk) return false;
        }
        // From here on the candidate is accepted, so these fields are written into i before the
        // label and size are worked out.
        i.Sektor = ss; i.DatenOffset = doff; i.Kopf = kopf;
        // Counts only whole stored sectors from kopf to the end: 2352 × 1000 + 100 bytes from kopf
        // 0 give 1000.
        long sektoren = (laenge - kopf) / ss;
        if (iso)
        {
            uint groesse = BitConverter.ToUInt32(d16, 80);
            // The volume size from offset 80 is used if it is non-zero and at most two sectors
            // beyond what the file holds, then clamped to the file; a header of 1002 with 1000
            // sectors in the file gives 1000, a header of 5000 falls back to the file's 1000.
            i.Sektoren = groesse > 0 && groesse <= sektoren + 2 ? Math.Min(groesse, sektoren) : sektoren;
            i.Bezeichnung = System.Text.Encoding.ASCII.GetString(d16, 40, 32).Trim();
            i.Dateisystem = "ISO 9660";
            // Walks descriptors from sector 17 to 39 while they lie in the file. A type-2
            // descriptor with escape bytes 0x25 0x2F marks Joliet and replaces the label with its
            // UCS-2 big-endian name. The set terminator does not end the walk, so a later
            // NSR02/NSR03 still adds UDF; the walk stops at NSR or at the first unknown
            // identifier.
            for (int n = 17; n < 40 && kopf + (n + 1L) * ss <= laenge; n++)
            {
                var d = Lesen(f, kopf + n * (long)ss + doff, 2048);
                var k = Kennung(d);
                if (k == "CD001" && d[0] == 2 && d[88] == 0x25 && d[89] == 0x2F)
                {
                    var jol = System.Text.Encoding.BigEndianUnicode.GetString(d, 40, 32).Trim();
                    if (jol != "") i.Bezeichnung = jol;
                    i.Dateisystem = "ISO 9660, Joliet";
                }
                if (k == "NSR02" || k == "NSR03") { i.Dateisystem += ", UDF"; break; }
                if (k != "CD001" || d[0] != 255)
                {
                    if (k != "CD001" && k != "BEA01" && k != "NSR02" && k != "NSR03" && k != "TEA01" && k != "BOOT2") break;
                }
            }
        }
        else
        {
            i.Sektoren = sektoren;
            i.Dateisystem = "UDF";
            i.Bezeichnung = UdfName(f, kopf, ss, doff, laenge) ?? "";
        }
        i.Art = "daten";
        // Direkt only for an unshifted 2048-byte layout that starts at byte 0, which ZuIso and
        // ArchivZuIso can use without conversion.
        i.Direkt = ss == 2048 && doff == 0 && kopf == 0;
        // With no usable label on the volume, the file name without extension is used.
        if (i.Bezeichnung == "") i.Bezeichnung = Path.GetFileNameWithoutExtension(i.Pfad);
        return true;
    }

    /// <summary>
    /// Reads the UDF anchor at sector 256 (tag identifier 2); bytes 20–23 hold the location of the
    /// main volume descriptor sequence. Up to 16 sectors of that sequence are scanned for the
    /// primary volume descriptor (tag 1), whose 32-byte identifier starts at offset 24; a
    /// terminating descriptor (tag 8) ends the scan. Any exception, such as reading past the end,
    /// yields null.
    /// </summary>
    private static string? UdfName(FileStream f, long kopf, int ss, int doff, long laenge)
    {
        try
        {
            if (kopf + 257L * ss > laenge) return null;
            var v = Lesen(f, kopf + 256L * ss + doff, 2048);
            if (BitConverter.ToUInt16(v, 0) != 2) return null;
            uint ziel = BitConverter.ToUInt32(v, 20);
            for (int n = 0; n < 16; n++)
            {
                var d = Lesen(f, kopf + (ziel + n) * (long)ss + doff, 2048);
                ushort tag = BitConverter.ToUInt16(d, 0);
                if (tag == 1) return DString(d, 24, 32);
                if (tag == 8) break;
            }
        }
        catch { }
        return null;
    }

    /// <summary>UDF-dstring: letztes Byte ist die Länge, 16 = Unicode, 8 = Latin-1.</summary>
    private static string DString(byte[] b, int o, int l)
    {
        int len = b[o + l - 1];
        if (len == 0 || len > l - 1) return "";
        if (b[o] == 8) return System.Text.Encoding.Latin1.GetString(b, o + 1, len - 1).Trim();
        if (b[o] == 16) return System.Text.Encoding.BigEndianUnicode.GetString(b, o + 1, len - 1).Trim();
        return "";
    }

    /// <summary>
    /// ReadExactly throws if fewer than n bytes remain, so callers check bounds before reading.
    /// </summary>
    private static byte[] Lesen(FileStream f, long o, int n)
    {
        var b = new byte[n];
        f.Position = o;
        f.ReadExactly(b, 0, n);
        return b;
    }

    /// <summary>
    /// Bytes 1 to 5 are the standard identifier that follows the descriptor type byte.
    /// </summary>
    private static string Kennung(byte[] s) => System.Text.Encoding.ASCII.GetString(s, 1, 5);

    // ------------------------------------------------------------- CUE

    private static void Cue(Info i)
    {
        // Parses the sheet line by line as Latin-1; FILE sets the data file for every following
        // TRACK, and INDEX 01 sets the start of the latest track.
        string dir = Path.GetDirectoryName(i.Pfad)!;
        string? datei = null;
        Spur? akt = null;
        var spuren = new List<Spur>();
        foreach (var roh in File.ReadAllLines(i.Pfad, System.Text.Encoding.Latin1))
        {
            var zeile = roh.Trim();
            var w = Woerter(zeile);
            if (w.Count == 0) continue;
            switch (w[0].ToUpperInvariant())
            {
                case "FILE":
                    // Relative names resolve against the CUE's folder. If the file is missing,
                    // only its bare name is tried in that folder, and then the CUE's own name with
                    // ".bin".
                    datei = w.Count > 1 ? Path.Combine(dir, w[1]) : null;
                    if (datei is not null && !File.Exists(datei))
                    {
                        // Programme tragen gern nur den Dateinamen ein
                        var nur = Path.Combine(dir, Path.GetFileName(w[1]));
                        datei = File.Exists(nur) ? nur : Path.ChangeExtension(i.Pfad, ".bin");
                    }
                    break;
                case "TRACK":
                    // The track number falls back to the track's position when it does not parse.
                    // Unknown track types are treated as raw Mode 1 with a 16-byte offset; CDG
                    // counts as audio with 2448-byte sectors.
                    string art = w.Count > 2 ? w[2].ToUpperInvariant() : "";
                    akt = new Spur
                    {
                        Nr = int.TryParse(w[1], out int nr) ? nr : spuren.Count + 1,
                        Datei = datei ?? "",
                    };
                    (akt.Art, akt.Sektor, akt.DatenOffset) = art switch
                    {
                        "AUDIO" => ("audio", 2352, 0),
                        "MODE1/2048" => ("daten", 2048, 0),
                        "MODE1/2352" => ("daten", 2352, 16),
                        "MODE2/2336" => ("daten", 2336, 8),
                        "MODE2/2352" => ("daten", 2352, 24),
                        "CDG" => ("audio", 2448, 0),
                        _ => ("daten", 2352, 16),
                    };
                    akt.Start = -1;
                    spuren.Add(akt);
                    break;
                // Only INDEX 01 counts and pregap INDEX 00 is ignored; mm:ss:ff becomes a sector,
                // e.g. 00:02:00 gives (0 × 60 + 2) × 75 + 0 = 150. int.Parse throws on non-numeric
                // fields.
                case "INDEX":
                    if (akt is not null && w.Count > 2 && w[1] == "01")
                    {
                        var t = w[2].Split(':');
                        if (t.Length == 3)
                            akt.Start = (int.Parse(t[0]) * 60 + int.Parse(t[1])) * 75 + int.Parse(t[2]);
                    }
                    break;
            }
        }
        if (spuren.Count == 0) throw new Exception("In der CUE-Datei steht keine Spur.");
        // Every track file must exist. A track without INDEX 01 starts at 0. Length runs to the
        // next track's start if that track uses the same file, otherwise to the end of the file in
        // whole sectors of this track's size: a 735000000-byte file with 2352-byte sectors holds
        // 312500, minus Start.
        for (int n = 0; n < spuren.Count; n++)
        {
            var s = spuren[n];
            if (!File.Exists(s.Datei)) throw new Exception("Die Datei zur CUE fehlt: " + Path.GetFileName(s.Datei));
            if (s.Start < 0) s.Start = 0;
            long ende = n + 1 < spuren.Count && spuren[n + 1].Datei == s.Datei ? spuren[n + 1].Start : -1;
            long gesamt = new FileInfo(s.Datei).Length / s.Sektor;
            s.Laenge = (ende >= 0 ? ende : gesamt) - s.Start;
        }
        i.Spuren = spuren;
        // The first data track decides the layout, with Kopf = start sector × sector size. If
        // Pruefen rejects that position, a full search on a fresh Info is copied over; if both
        // fail, Art keeps its default value.
        var daten = spuren.FirstOrDefault(s => s.Art == "daten");
        if (daten is not null)
        {
            i.Datei = daten.Datei; i.Sektor = daten.Sektor; i.DatenOffset = daten.DatenOffset;
            i.Kopf = daten.Start * (long)daten.Sektor;
            // Passt die Angabe aus der CUE nicht, wird das Dateisystem selbst gesucht.
            using (var f = new FileStream(i.Datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                if (!Pruefen(f, i.Kopf, i.Sektor, i.DatenOffset, f.Length, i))
                {
                    var gefunden = new Info { Pfad = i.Pfad, Datei = i.Datei };
                    if (Suchen(gefunden))
                    {
                        i.Sektor = gefunden.Sektor; i.DatenOffset = gefunden.DatenOffset; i.Kopf = gefunden.Kopf;
                        i.Sektoren = gefunden.Sektoren; i.Bezeichnung = gefunden.Bezeichnung; i.Dateisystem = gefunden.Dateisystem; i.Art = "daten";
                    }
                }
            // Only a single-track sheet with a plain 2048-byte track at byte 0 can be used
            // directly.
            i.Direkt = i.Sektor == 2048 && i.Kopf == 0 && i.DatenOffset == 0 && spuren.Count == 1;
            if (spuren.Any(s => s.Art == "audio"))
                i.Hinweis = "Die Disc hat zusätzlich Musikspuren. Eingebunden und gebrannt wird die Datenspur.";
        }
        else
        {
            i.Art = "audio";
            i.Sektor = 2352;
            // Sums each track's length in its own sector size, so CDG sectors of 2448 bytes are
            // counted as sectors, not converted.
            i.Sektoren = spuren.Sum(s => s.Laenge);
            i.Hinweis = "Das ist eine Musik-CD. Windows kann sie ohne eigenen Treiber nicht als Laufwerk zeigen. Brennen und die Titel als Musik speichern geht.";
        }
        // Each distinct file is counted once; paths are compared as exact strings.
        i.Bytes = spuren.Select(s => s.Datei).Distinct().Sum(d => new FileInfo(d).Length);
    }

    /// <summary>Zerlegt einen CUE-Eintrag in Wörter, Anführungszeichen gelten.</summary>
    private static List<string> Woerter(string z)
    {
        // Splits only on spaces outside quotes and drops the quote characters: FILE "My Disc.bin"
        // BINARY gives FILE, My Disc.bin and BINARY. An empty quoted value gives no word, and tabs
        // are not separators.
        var o = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inAnfuehrung = false;
        foreach (char c in z)
        {
            if (c == '"') inAnfuehrung = !inAnfuehrung;
            else if (c == ' ' && !inAnfuehrung) { if (sb.Length > 0) { o.Add(sb.ToString()); sb.Clear(); } }
            else sb.Append(c);
        }
        if (sb.Length > 0) o.Add(sb.ToString());
        return o;
    }

    // ------------------------------------------------------------- Wandlung

    /// <summary>Macht aus einem gefundenen Daten-Abbild ein normales 2048-Byte-ISO.</summary>
    public static void ZuIso(Info i, string ziel, Melder? melden, CancellationToken abbruch)
    {
        // Only an Info that Pruefen accepted can be converted; otherwise its hint, or a general
        // message, becomes the exception text.
        if (i.Art != "daten") throw new Exception(i.Hinweis is not "" ? i.Hinweis : "Daraus lässt sich kein ISO machen.");
        // Output goes to a ".teil" file that replaces ziel only after a full run; on any
        // exception, including cancellation, the partial file is deleted and the exception
        // rethrown.
        var tmp = ziel + ".teil";
        try
        {
            using (var fs = new FileStream(i.Datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan))
            using (var fd = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                fs.Position = i.Kopf;
                long sek = i.Sektoren;
                // Plain layout: copies Sektoren × 2048 bytes from Kopf in 4 MiB chunks. If the
                // source ends early the rest is written as zeros, so the ISO always has the full
                // size. Progress is reported in sectors.
                if (i.Sektor == 2048 && i.DatenOffset == 0)
                {
                    // Reiner Kopier-Lauf: vier Megabyte am Stück
                    var puf = new byte[1 << 22];
                    long rest = sek * 2048L, fertig = 0;
                    while (rest > 0)
                    {
                        abbruch.ThrowIfCancellationRequested();
                        int n = fs.Read(puf, 0, (int)Math.Min(puf.Length, rest));
                        if (n <= 0) { fd.Write(new byte[rest]); break; }
                        fd.Write(puf, 0, n);
                        rest -= n; fertig += n;
                        melden?.Invoke("umwandeln", fertig / 2048, sek);
                    }
                }
                else
                {
                    // Rohsektoren: aus jedem Sektor die 2048 Nutzbytes hinter dem Versatz übernehmen
                    var roh = new byte[1024 * i.Sektor];
                    var nutzdaten = new byte[1024 * 2048];
                    long n = 0;
                    while (n < sek)
                    {
                        abbruch.ThrowIfCancellationRequested();
                        int m = (int)Math.Min(1024L, sek - n);
                        // Reads without throwing at end of file and counts only complete sectors;
                        // a trailing partial sector is dropped and missing sectors are
                        // zero-filled.
                        int voll = fs.ReadAtLeast(roh.AsSpan(0, m * i.Sektor), m * i.Sektor, false) / i.Sektor;
                        for (int k = 0; k < voll; k++)
                            Buffer.BlockCopy(roh, k * i.Sektor + i.DatenOffset, nutzdaten, k * 2048, 2048);
                        if (voll < m) Array.Clear(nutzdaten, voll * 2048, (m - voll) * 2048);
                        fd.Write(nutzdaten, 0, m * 2048);
                        n += m;
                        melden?.Invoke("umwandeln", n, sek);
                        // After a short read the remaining sectors are written as zeros in one
                        // block and the loop ends, keeping the output at Sektoren × 2048 bytes.
                        if (voll < m) { if (n >= sek) break; fd.Write(new byte[(sek - n) * 2048L]); break; }
                    }
                }
            }
            File.Move(tmp, ziel, true);
        }
        catch
        {
            Hilfen.Weg(tmp);
            throw;
        }
    }

    /// <summary>Packt ein Archiv aus und baut ein ISO daraus. Liefert die Bezeichnung.</summary>
    public static string ArchivZuIso(string archiv, string ziel, Melder? melden, CancellationToken abbruch)
    {
        // The work folder is always deleted in the finally block, also after a failure or
        // cancellation.
        string arbeit = Hilfen.NeuerArbeitsordner("entpacken");
        try
        {
            Archiv.Entpacken(archiv, arbeit, (a, g) => melden?.Invoke("entpacken", a, g), abbruch);
            var dateien = Directory.GetFiles(arbeit, "*", SearchOption.AllDirectories);
            var ordner = Directory.GetDirectories(arbeit, "*", SearchOption.AllDirectories);
            // A lone image (other than VHD/VHDX) that holds a data volume is moved unchanged when
            // Direkt, or converted otherwise. If it is not a data image, it is packed into a new
            // ISO like any other file.
            if (dateien.Length == 1 && Abbilder.Contains(Path.GetExtension(dateien[0]).ToLowerInvariant())
                && Path.GetExtension(dateien[0]).ToLowerInvariant() is not (".vhd" or ".vhdx"))
            {
                var drin = Erkennen(dateien[0]);
                if (drin.Art == "daten")
                {
                    // Ein Archiv mit nur einem Abbild drin: das Abbild gilt als die Disc
                    if (drin.Direkt) File.Move(dateien[0], ziel, true);
                    else ZuIso(drin, ziel, melden, abbruch);
                    return drin.Bezeichnung;
                }
            }
            string name = Path.GetFileNameWithoutExtension(archiv);
            // "backup.tar.gz" gives "backup.tar" from GetFileNameWithoutExtension and then
            // "backup".
            if (name.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            // Folders enter with size 0 and no opener; each file's stream is opened only when the
            // ISO writer calls the opener. Paths are relative with forward slashes.
            var liste = ordner.Select(o => new Iso.Eintrag(Path.GetRelativePath(arbeit, o).Replace('\\', '/'), 0, null))
                .Concat(dateien.Select(d => new Iso.Eintrag(
                    Path.GetRelativePath(arbeit, d).Replace('\\', '/'), new FileInfo(d).Length,
                    () => new FileStream(d, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))));
            // Gefundene Start-Dateien gleich mitgeben.
            var startDateien = StartDateien(dateien.Select(d => Path.GetRelativePath(arbeit, d).Replace('\\', '/')));
            Iso.Schreiben(ziel, Bezeichnung(name), liste, startDateien.Boot, startDateien.Efi, (a, g) => melden?.Invoke("iso", a, g), abbruch);
            return Bezeichnung(name);
        }
        finally { Hilfen.Weg(arbeit); }
    }

    /// <summary>Die bekannten Boot-Dateien finden. Groß-/Kleinschreibung ist egal,
    /// Backslashes zählen wie Schrägstriche.</summary>
    public static (string? Boot, string? Efi) StartDateien(IEnumerable<string> pfade)
    {
        // Paths are normalised to forward slashes without leading slashes. Candidates are checked
        // in the listed order, so the earliest listed match wins wherever it appears in pfade;
        // either result may be null.
        var liste = pfade.Select(p => p.Replace('\\', '/').TrimStart('/')).ToList();
        string? Suche(params string[] kandidaten) => kandidaten.Select(
            k => liste.FirstOrDefault(p => p.Equals(k, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(p => p is not null);
        var boot = Suche("boot/etfsboot.com", "isolinux/isolinux.bin", "boot/isolinux/isolinux.bin", "syslinux/isolinux.bin");
        var efi = Suche("efi/microsoft/boot/efisys.bin", "efi/microsoft/boot/efisys_noprompt.bin", "boot/grub/efi.img",
            "efi/boot/efiboot.img", "isolinux/efiboot.img", "images/efiboot.img", "boot/efi.img");
        return (boot, efi);
    }

    public static string Bezeichnung(string n)
    {
        n = n.Trim();
        // Trims, cuts to 32 characters (the width of the ISO volume identifier), and uses a fixed
        // default name when nothing is left.
        return n.Length > 32 ? n[..32] : n is "" ? "TallaNex" : n;
    }

    /// <summary>
    /// Progress callback; the unit depends on the phase: sectors for "umwandeln", and whatever the
    /// unpacking and ISO writing report for the others.
    /// </summary>
    public delegate void Melder(string phase, long erledigt, long gesamt);
}
