/*
 * Reads title, artist, album, year, duration and embedded cover art from MP3, FLAC and MP4/M4A
 * files by parsing their binary metadata directly, and writes text tags or a new cover back.
 * Reading opens the file once, picks a parser from the leading magic bytes (fLaC, ftyp at offset
 * 4, or ID3/.mp3), and that parser fills an Info object and, when a Bild holder is passed, the
 * chosen picture bytes. Writing always produces a sibling file ending in .glxneu, replaces the
 * original with it only on success, and then restores the original last-write time. Text tags and
 * MP4 covers are written by an external FFmpeg call through Medien; MP3 and FLAC covers are
 * rebuilt byte by byte here.
 */
using System.Buffers.Binary;
using System.Text;

namespace TallaNex.Kern;

/// <summary>
/// Titelinfos und Cover von Audiodateien: MP3 (ID3v1/v2.2/v2.3/v2.4), M4A/AAC
/// (MP4-Boxen) und FLAC (Vorbiskommentare) werden selbst gelesen. Texte werden
/// ueber FFmpeg geschrieben, Cover bei MP3 und FLAC selbst, bei M4A ueber FFmpeg.
/// </summary>
public static class Tags
{
    /// <summary>
    /// Strict UTF-8 decoder: the second argument makes invalid byte sequences throw, and Text and
    /// Zeile use that exception to switch to code page 1252.
    /// </summary>
    private static readonly UTF8Encoding Utf8Streng = new(false, true);

    // Bitraten in kbit/s: [Spalte][Bitraten-Index aus dem Rahmenkopf]
    // 0-2 = MPEG-1 Layer I-III, 3 = MPEG-2/2.5 Layer I
    private static readonly int[,] Raten =
    {
        { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
        { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
        { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
        { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
        // MPEG-2/2.5 Layer II und III
        { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
    };

    /// <summary>
    /// Registers the code-page provider so that Encoding.GetEncoding(1252) works on .NET Core; any
    /// failure is swallowed, and W1252 then falls back to Latin1.
    /// </summary>
    static Tags()
    {
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
    }

    /// <summary>
    /// Result of Lesen, filled field by field by whichever parser matched the file.
    /// </summary>
    public sealed class Info
    {
        /// <summary>
        /// Fields start as empty strings rather than null, so parsers and callers test for a
        /// missing value with == "".
        /// </summary>
        public string Titel = "", Kuenstler = "", Album = "", Jahr = "";
        /// <summary>
        /// Stays 0 when no duration could be found, for example when no valid MPEG frame sits
        /// within the first 16 KiB after the ID3 tag.
        /// </summary>
        public double Sekunden;
        /// <summary>
        /// Set as soon as any picture frame, box or block is seen, even when its bytes are not
        /// loaded because no Bild was requested or the block is too large.
        /// </summary>
        public bool Cover;
    }

    /// <summary>
    /// Decides only from the extension, whereas Lesen decides from the file content and uses the
    /// extension only as a hint for MP3 files without an ID3 header.
    /// </summary>
    public static bool Kennt(string datei)
    {
        var ext = Path.GetExtension(datei).ToLowerInvariant();
        return ext is ".mp3" or ".flac" or ".m4a" or ".mp4" or ".m4b";
    }

    /// <summary>
    /// Textfelder aus ID3v1, ID3, Vorbis und MP4-ilst: bis zum ersten Nullbyte,
    /// zuerst als UTF-8, sonst als CP1252.
    /// </summary>
    public static string Text(ReadOnlySpan<byte> b)
    {
        // Fixed-width fields such as the 30-byte ID3v1 title are zero-padded, so everything from
        // the first zero byte on is dropped before decoding.
        int z = b.IndexOf((byte)0);
        if (z >= 0) b = b[..z];
        if (b.IsEmpty) return "";
        // Example: the bytes 43 61 66 E9 are not valid UTF-8, so the strict decoder throws and the
        // CP1252 branch returns "Café".
        try { return Utf8Streng.GetString(b).Trim(); }
        catch
        {
            // CP1252, nicht Latin1: Latin1 macht aus C1-Bytes (0x80-0x9F)
            // unsichtbare Steuerzeichen, die der Trim nicht entfernt.
            return W1252.GetString(b).Trim();
        }
    }

    /// <summary>
    /// Recomputed on every access; if code page 1252 is still unavailable, Latin1 is used instead.
    /// </summary>
    private static Encoding W1252
    {
        get
        {
            try { return Encoding.GetEncoding(1252); }
            catch { return Encoding.Latin1; }
        }
    }

    /// <summary>
    /// Ganze Zeile ohne Abschneiden am Nullbyte: UTF-8, sonst CP1252.
    /// </summary>
    public static string Zeile(ReadOnlySpan<byte> b)
    {
        // Unlike Text, keeps embedded zero bytes and surrounding whitespace and decodes the whole
        // span.
        try { return Utf8Streng.GetString(b); }
        catch { return W1252.GetString(b); }
    }

    /// <summary>
    /// Returns null on any error, including files shorter than 12 bytes, unknown formats and
    /// truncated structures that make ReadExactly throw.
    /// </summary>
    public static Info? Lesen(string datei)
    {
        try
        {
            // The sharing flags let other processes keep the file open for writing or deleting
            // while it is being read; the buffer is 64 KiB.
            using var f = new FileStream(datei, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1 << 16);
            var kopf = new byte[12];
            // Twelve bytes are enough to cover both the fLaC magic at offset 0 and the ftyp box
            // type at offsets 4 to 7.
            if (f.Read(kopf, 0, 12) < 12) return null;
            f.Position = 0;
            if (kopf[0] == 'f' && kopf[1] == 'L' && kopf[2] == 'a' && kopf[3] == 'C') return Flac(f, null);
            // MP4 files start with a box whose type is ftyp, so the four-byte size comes first and
            // the type sits at offset 4.
            if (kopf[4] == 'f' && kopf[5] == 't' && kopf[6] == 'y' && kopf[7] == 'p') return Mp4(f, null);
            // An MP3 without an ID3v2 header is still accepted by extension, because a raw MPEG
            // frame header has no fixed magic bytes.
            if (Path.GetExtension(datei).Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
                (kopf[0] == 'I' && kopf[1] == 'D' && kopf[2] == '3')) return Mp3(f, null);
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Same dispatch as Lesen, but every file that is neither FLAC nor MP4 goes to the MP3 parser,
    /// without checking its extension.
    /// </summary>
    public static (byte[] Daten, string Typ)? Cover(string datei)
    {
        try
        {
            using var f = new FileStream(datei, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1 << 16);
            var kopf = new byte[12];
            if (f.Read(kopf, 0, 12) < 12) return null;
            f.Position = 0;
            var bild = new Bild();
            // The parsers are called for their side effect on bild; the Info they return is
            // discarded here.
            if (kopf[0] == 'f' && kopf[1] == 'L' && kopf[2] == 'a' && kopf[3] == 'C') Flac(f, bild);
            else if (kopf[4] == 'f' && kopf[5] == 't' && kopf[6] == 'y' && kopf[7] == 'p') Mp4(f, bild);
            else Mp3(f, bild);
            var d = bild.Daten;
            // Pictures of 100 bytes or less are treated as absent; a MIME type named by the tag
            // wins, otherwise Typ guesses one from the first bytes.
            return d != null && d.Length > 100 ? (d, bild.Typ != "" ? bild.Typ : Typ(d)) : null;
        }
        catch { return null; }
    }

    /// <summary>MIME-Typ aus den Magic-Bytes.</summary>
    public static string Typ(byte[] d) =>
        d.Length > 4 && d[0] == 0x89 && d[1] == 0x50 ? "image/png" : "image/jpeg";

    /// <summary>
    /// Picture holder the parsers write into: Daten stays null until a picture is accepted, and an
    /// empty Typ means the tag did not state a usable MIME type.
    /// </summary>
    private sealed class Bild { public byte[]? Daten; public string Typ = ""; }

    // ---------- MP3 ----------
    private static Info Mp3(FileStream f, Bild? bild)
    {
        // Order: optional ID3v2 tag first, then ID3v1 only to fill gaps, then the duration from
        // the first audio frame after the tag.
        var i = new Info();
        long audioAb = 0;
        var kopf = new byte[10];
        // Header layout: "ID3", major version, revision, flags at byte 5, and a four-byte
        // synchsafe tag size at bytes 6 to 9.
        if (f.Read(kopf, 0, 10) == 10 && kopf[0] == 'I' && kopf[1] == 'D' && kopf[2] == '3')
        {
            int ver = kopf[3];
            byte flag = kopf[5];
            // The tag size excludes the 10-byte header, and flag 0x10 marks a 10-byte footer, so
            // audioAb is the offset of the first audio byte.
            int groesse = Synchsafe(kopf.AsSpan(6));
            audioAb = 10 + groesse + ((flag & 0x10) != 0 ? 10 : 0);
            // Groesse aus der Datei ist nicht vertrauenswuerdig: nie blind.
            var tag = new byte[Math.Min(groesse, 64 << 20)];
            // Reads the capped length; if the file ends earlier, ReadExactly throws and Lesen or
            // Cover returns null.
            f.ReadExactly(tag);
            // Unsynchronisation des ganzen Tags gilt nur fuer aeltere Tags; v2.4
            // traegt sie per Rahmen-Flag.
            if ((flag & 0x80) != 0 && ver < 4)
                tag = Entsynchronisieren(tag);
            Id3v2(tag, ver, (flag & 0x40) != 0, i, bild);
        }
        // The ID3v1 block is the last 128 bytes: "TAG", title 30, artist 30, album 30, year 4;
        // album and year are filled only when title or artist was also missing.
        if (f.Length > 128)
        {
            // ID3v1-Angaben nur als Luecke fuer fehlende v2-Felder.
            if (i.Titel == "" || i.Kuenstler == "")
            {
                var v1 = new byte[128];
                f.Position = f.Length - 128;
                f.ReadExactly(v1);
                if (v1[0] == 'T' && v1[1] == 'A' && v1[2] == 'G')
                {
                    if (i.Titel == "") i.Titel = Text(v1.AsSpan(3, 30));
                    if (i.Kuenstler == "") i.Kuenstler = Text(v1.AsSpan(33, 30));
                    if (i.Album == "") i.Album = Text(v1.AsSpan(63, 30));
                    if (i.Jahr == "") i.Jahr = Text(v1.AsSpan(93, 4));
                }
            }
        }
        i.Sekunden = Mp3Dauer(f, audioAb);
        return i;
    }

    /// <summary>
    /// Each byte carries 7 bits, so the top bit is ignored; example: 00 00 02 01 gives (2 &lt;&lt;
    /// 7) | 1 = 257.
    /// </summary>
    private static int Synchsafe(ReadOnlySpan<byte> b) =>
        ((b[0] & 0x7F) << 21) | ((b[1] & 0x7F) << 14) | ((b[2] & 0x7F) << 7) | (b[3] & 0x7F);

    /// <summary>
    /// ID3-Unsynchronisation rueckgaengig machen: das 00 nach jedem FF entfaellt.
    /// </summary>
    private static byte[] Entsynchronisieren(byte[] d)
    {
        // Works on a copy, so a v2.4 frame slice can be replaced by the shorter result without
        // touching the tag buffer.
        var o = new List<byte>(d.Length);
        for (int i = 0; i < d.Length; i++)
        {
            o.Add(d[i]);
            // Only the 00 directly after FF is skipped; FF 00 00 becomes FF 00, because the second
            // zero is kept as data.
            if (d[i] == 0xFF && i + 1 < d.Length && d[i + 1] == 0x00) i++;
        }
        return o.ToArray();
    }

    /// <summary>
    /// Walks the frames of a whole ID3v2 tag: v2.2 uses 3-character IDs with 6-byte headers and
    /// 24-bit sizes, v2.3 and v2.4 use 4-character IDs with 10-byte headers, and v2.4 sizes are
    /// synchsafe.
    /// </summary>
    private static void Id3v2(byte[] t, int ver, bool erweitert, Info i, Bild? bild)
    {
        int p = 0;
        // A v2.4 extended header size includes its own four bytes, while the v2.3 value excludes
        // them, hence the extra 4 only in the older case.
        if (erweitert && t.Length > 4)
            p += ver == 4 ? Synchsafe(t) : BinaryPrimitives.ReadInt32BigEndian(t) + 4;
        int idLen = ver == 2 ? 3 : 4;
        int kopfLen = ver == 2 ? 6 : 10;
        // A zero byte where a frame ID should start marks the padding area, so the loop ends
        // there.
        while (p + kopfLen <= t.Length && t[p] != 0)
        {
            var id = Encoding.ASCII.GetString(t, p, idLen);
            int groesse = ver switch
            {
                4 => Synchsafe(t.AsSpan(p + 4)),
                2 => (t[p + 3] << 16) | (t[p + 4] << 8) | t[p + 5],
                _ => BinaryPrimitives.ReadInt32BigEndian(t.AsSpan(p + 4)),
            };
            int flag = ver == 2 ? 0 : t[p + 9];
            p += kopfLen;
            // Zero-sized frames and frames reaching past the tag end stop the walk, and the frames
            // read so far are kept.
            if (groesse <= 0 || p + groesse > t.Length) break;
            var daten = t.AsSpan(p, groesse);
            // v2.4-Rahmenflags: 0x02 Unsynchronisation, 0x01 vorangestellte
            // Datenlaengen-Angabe (4 Byte).
            if (ver == 4 && (flag & 0x02) != 0) daten = Entsynchronisieren(daten.ToArray());
            // The four-byte length indicator is stripped after any unsynchronisation has been
            // undone, matching the v2.4 frame layout.
            if (ver == 4 && (flag & 0x01) != 0 && daten.Length > 4) daten = daten[4..];
            switch (id)
            {
                case "TIT2" or "TT2": i.Titel = Id3Text(daten); break;
                case "TPE1" or "TP1": i.Kuenstler = Id3Text(daten); break;
                // Band eines Albums, wenn es keinen Interpreten gibt
                case "TPE2" or "TP2":
                    // Only fills an empty artist, so a TPE1 that comes later in the tag still
                    // overwrites the value taken from TPE2.
                    if (i.Kuenstler == "") i.Kuenstler = Id3Text(daten);
                    break;
                case "TALB" or "TAL": i.Album = Id3Text(daten); break;
                case "TYER" or "TDRC" or "TYE":
                    // The first year frame wins and is cut to four characters, so a TDRC timestamp
                    // of the form yyyy-MM-dd keeps only the year.
                    if (i.Jahr == "") { var j = Id3Text(daten); i.Jahr = j.Length >= 4 ? j[..4] : j; }
                    break;
                case "APIC" or "PIC":
                    i.Cover = true;
                    // The first picture is always taken, and a later front cover (picture type 3)
                    // replaces it; other later pictures are ignored.
                    if (bild != null && (bild.Daten == null || Bildart(daten, ver) == 3))
                        Apic(daten, ver, bild);
                    break;
            }
            p += groesse;
        }
    }

    /// <summary>
    /// Returns the ID3 picture type byte, or -1 when the frame is too short to contain it.
    /// </summary>
    private static int Bildart(ReadOnlySpan<byte> d, int ver)
    {
        if (d.Length < 4) return -1;
        // v2.2 PIC layout: encoding byte, three-letter image format, then the type byte at index
        // 4.
        if (ver == 2) return d.Length > 4 ? d[4] : -1;
        // mt is counted inside d[1..], so the MIME terminator sits at 1 + mt and the type byte at
        // 2 + mt; example: encoding 00, "image/png", 00, 03 gives mt = 9 and type d[11] = 3.
        int mt = d[1..].IndexOf((byte)0);
        return mt >= 0 && 2 + mt < d.Length ? d[2 + mt] : -1;
    }

    private static void Apic(ReadOnlySpan<byte> d, int ver, Bild bild)
    {
        byte kod = d[0];
        int pos;
        string mime;
        if (ver == 2)
        {
            // v2.2 names the format with three letters; only PNG is recognised, and everything
            // else is reported as JPEG.
            mime = Encoding.ASCII.GetString(d.Slice(1, 3)).ToUpperInvariant() == "PNG" ? "image/png" : "image/jpeg";
            pos = 5;
        }
        else
        {
            int m = d[1..].IndexOf((byte)0);
            if (m < 0) return;
            mime = Encoding.ASCII.GetString(d.Slice(1, m)).ToLowerInvariant();
            // Skips the encoding byte, the MIME text, its terminating zero and the picture type
            // byte.
            pos = 1 + m + 1 + 1; // Null, Bildart
        }
        // Beschreibung ueberspringen: UTF-16-Typen schliessen mit Null-Null ab,
        // alle anderen mit einem einzelnen Null.
        if (kod is 1 or 2) { while (pos + 1 < d.Length && !(d[pos] == 0 && d[pos + 1] == 0)) pos += 2; pos += 2; }
        else { while (pos < d.Length && d[pos] != 0) pos++; pos++; }
        // A missing or unterminated description leaves no image bytes, and bild is then left
        // unchanged.
        if (pos >= d.Length) return;
        bild.Daten = d[pos..].ToArray();
        // MIME types containing neither "png" nor "jp" leave Typ empty, so Cover later derives the
        // type from the image bytes.
        bild.Typ = mime.Contains("png") ? "image/png" : mime.Contains("jp") ? "image/jpeg" : "";
    }

    /// <summary>ID3-Textrahmen: Kodierungsbyte, dann der Text bis zum ersten Null.</summary>
    private static string Id3Text(ReadOnlySpan<byte> d)
    {
        // Encoding byte values: 0 and 3 fall through to Text (UTF-8 tried first, then CP1252), 1
        // is UTF-16 with optional BOM, 2 is UTF-16 big-endian.
        if (d.Length < 2) return "";
        byte kod = d[0];
        var rest = d[1..];
        string t = kod switch
        {
            // UTF-16 mit BOM: BE oder LE; ohne BOM LE.
            1 => rest.Length >= 2 && rest[0] == 0xFE && rest[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(rest[2..]) :
                 rest.Length >= 2 && rest[0] == 0xFF && rest[1] == 0xFE ? Encoding.Unicode.GetString(rest[2..]) :
                 Encoding.Unicode.GetString(rest),
            2 => Encoding.BigEndianUnicode.GetString(rest),
            _ => Text(rest),
        };
        // The UTF-16 decoders do not stop at a zero terminator, so the text is cut at the first
        // NUL character after decoding.
        int z = t.IndexOf('\0');
        if (z >= 0) t = t[..z];
        return t.Trim();
    }

    /// <summary>
    /// Estimates the MP3 length from the first valid MPEG frame header found within 16 KiB after
    /// the ID3 tag; it moves the stream position and returns 0 when no frame is found.
    /// </summary>
    private static double Mp3Dauer(FileStream f, long ab)
    {
        var b = new byte[16384];
        f.Position = ab;
        int n = f.Read(b, 0, b.Length);
        // Requires i + 4 < n, so the four-byte frame header lies fully inside the buffer.
        for (int i = 0; i + 4 < n; i++)
        {
            if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0) continue;
            int ver = (b[i + 1] >> 3) & 3;
            int layer = (b[i + 1] >> 1) & 3;
            int brx = b[i + 2] >> 4;
            int srx = (b[i + 2] >> 2) & 3;
            // Rejects the reserved version (1), reserved layer (0), free and invalid bitrate
            // indexes (0 and 15) and the reserved sample-rate index (3).
            if (ver == 1 || layer == 0 || brx == 0 || brx == 15 || srx == 3) continue;
            // Version bits 3, 2 and 0 are MPEG-1, MPEG-2 and MPEG-2.5; example: index 0 with
            // version 2 gives 44100 / 2 = 22050 Hz.
            int rate = new[] { 44100, 48000, 32000 }[srx] / (ver == 3 ? 1 : ver == 2 ? 2 : 4);
            int spalte = ver == 3 ? (layer == 3 ? 0 : layer == 2 ? 1 : 2) : (layer == 3 ? 3 : 4);
            // Layer bits are inverted (3 = Layer I, 1 = Layer III), which is why column 0 is
            // chosen for layer == 3 with MPEG-1.
            int kbps = Raten[spalte, brx];
            // Samples per frame: 384 for Layer I, 576 for Layer III on MPEG-2/2.5, and 1152 for
            // every other combination.
            int framesamples = layer == 3 ? 384 : layer == 1 && ver != 3 ? 576 : 1152;
            bool mono = (b[i + 3] >> 6) == 3;
            // The Xing tag follows the side information, whose length depends on the MPEG version
            // and on mono (channel mode 3) versus stereo.
            int seiteninfo = ver == 3 ? (mono ? 17 : 32) : (mono ? 9 : 17);
            int x = i + 4 + seiteninfo;
            // Bit 0 of the Xing flags says a frame count follows; example: 10000 frames of 1152
            // samples at 44100 Hz give about 261.2 seconds.
            if (x + 12 < n && (Gleich(b, x, "Xing") || Gleich(b, x, "Info")) && (b[x + 7] & 1) != 0)
            {
                uint frames = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(x + 8));
                if (frames > 0) return (double)frames * framesamples / rate;
            }
            // A VBRI header sits at a fixed 32 bytes after the frame header, with its frame count
            // at offset 14.
            if (i + 36 + 18 < n && Gleich(b, i + 36, "VBRI"))
            {
                uint frames = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i + 36 + 14));
                if (frames > 0) return (double)frames * framesamples / rate;
            }
            // Ohne Xing/VBRI-Kopf: Laenge aus der Audiogroesse und der Bitrate
            // des ersten Rahmens.
            long audioBytes = f.Length - ab - i;
            // Ein ID3v1-Tag am Ende gehoert nicht zum Audio.
            if (f.Length > 128)
            {
                var tail = new byte[3];
                f.Position = f.Length - 128;
                f.ReadExactly(tail);
                if (tail[0] == 'T' && tail[1] == 'A' && tail[2] == 'G') audioBytes -= 128;
            }
            // Example for the constant-bitrate estimate: 4,000,000 audio bytes at 128 kbit/s give
            // 4,000,000 × 8 / 128,000 = 250 seconds.
            if (kbps <= 0) return 0;
            return audioBytes * 8d / (kbps * 1000d);
        }
        return 0;
    }

    /// <summary>
    /// Compares ASCII characters without a bounds check; callers test the buffer length first.
    /// </summary>
    private static bool Gleich(byte[] b, int p, string s)
    {
        for (int i = 0; i < s.Length; i++)
            if (b[p + i] != s[i]) return false;
        return true;
    }

    // ---------- FLAC ----------
    private static Info Flac(FileStream f, Bild? bild)
    {
        // Metadata blocks follow the four-byte fLaC marker, each with a one-byte flag/type (bit 7
        // marks the last block) and a 24-bit length.
        var i = new Info();
        f.Position = 4;
        var kopf = new byte[4];
        while (f.Read(kopf, 0, 4) == 4)
        {
            bool letzter = (kopf[0] & 0x80) != 0;
            int typ = kopf[0] & 0x7F;
            // Only STREAMINFO (0), VORBIS_COMMENT (4) and PICTURE (6) are read; every other block
            // is skipped by seeking past its length.
            int groesse = (kopf[1] << 16) | (kopf[2] << 8) | kopf[3];
            if (typ == 0 && groesse >= 18)
            {
                var k = new byte[groesse];
                f.ReadExactly(k);
                // The sample rate is 20 bits spread over bytes 10 to 12 of STREAMINFO.
                int rate = (k[10] << 12) | (k[11] << 4) | (k[12] >> 4);
                // The total sample count is 36 bits starting in the low nibble of byte 13;
                // example: 4,410,000 samples at 44100 Hz give 100 seconds, and a count of 0 gives
                // 0.
                long samples = ((long)(k[13] & 0xF) << 32) | ((long)k[14] << 24) | ((long)k[15] << 16) | ((long)k[16] << 8) | k[17];
                if (rate > 0) i.Sekunden = (double)samples / rate;
            }
            else if (typ == 4)
            {
                var k = new byte[groesse];
                f.ReadExactly(k);
                Vorbis(k, i);
            }
            else if (typ == 6)
            {
                // PICTURE nur bis 32 MiB einlesen, sonst ueberspringen.
                i.Cover = true;
                if (bild != null && groesse < 32 << 20)
                {
                    var k = new byte[groesse];
                    f.ReadExactly(k);
                    int art = BinaryPrimitives.ReadInt32BigEndian(k);
                    // Front-Cover (Bildart 3) gewinnt, sonst das erste Bild.
                    if (bild.Daten == null || art == 3)
                    {
                        int p = 4;
                        int mimeLen = BinaryPrimitives.ReadInt32BigEndian(k.AsSpan(p)); p += 4;
                        string mime = Encoding.ASCII.GetString(k, p, mimeLen); p += mimeLen;
                        // Skips the description and then 16 bytes for width, height, colour depth
                        // and palette size, landing on the image length.
                        int descLen = BinaryPrimitives.ReadInt32BigEndian(k.AsSpan(p)); p += 4 + descLen + 16;
                        int imgLen = BinaryPrimitives.ReadInt32BigEndian(k.AsSpan(p)); p += 4;
                        if (imgLen > 0 && p + imgLen <= k.Length)
                        {
                            bild.Daten = k.AsSpan(p, imgLen).ToArray();
                            bild.Typ = mime.Contains("png") ? "image/png" : "image/jpeg";
                        }
                    }
                }
                else f.Seek(groesse, SeekOrigin.Current);
            }
            else f.Seek(groesse, SeekOrigin.Current);
            // The loop also ends early when a four-byte header can no longer be read.
            if (letzter) break;
        }
        return i;
    }

    /// <summary>Vorbiskommentare: Laengen little-endian, Schluessel ohne
    /// Unterscheidung von Gross- und Kleinschreibung.</summary>
    private static void Vorbis(byte[] d, Info i)
    {
        int p = 0;
        // Layout: vendor string length and vendor bytes, then the comment count, then each comment
        // as length plus "KEY=value" text.
        int anbieterLaenge = BinaryPrimitives.ReadInt32LittleEndian(d); p = 4 + anbieterLaenge;
        var zahl = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p));
        p += 4;
        // Stops early if the block ends before the stated count is reached.
        for (int n = 0; n < zahl && p + 4 <= d.Length; n++)
        {
            int len = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p));
            p += 4;
            // A negative or overlong length ends the parse; comments already taken are kept.
            if (len < 0 || p + len > d.Length) break;
            var zeile = Text(d.AsSpan(p, len));
            p += len;
            int g = zeile.IndexOf('=');
            if (g < 0) continue;
            // Keys are upper-cased, so "title", "Title" and "TITLE" all match.
            var schluessel = zeile[..g].ToUpperInvariant();
            var wert = zeile[(g + 1)..].Trim();
            switch (schluessel)
            {
                case "TITLE": i.Titel = wert; break;
                case "ARTIST": i.Kuenstler = wert; break;
                // As with ID3, a later ARTIST comment overwrites a value taken from ALBUMARTIST,
                // but not the reverse.
                case "ALBUMARTIST": if (i.Kuenstler == "") i.Kuenstler = wert; break;
                case "ALBUM": i.Album = wert; break;
                case "DATE" or "YEAR": if (i.Jahr == "") i.Jahr = wert.Length >= 4 ? wert[..4] : wert; break;
                case "METADATA_BLOCK_PICTURE": i.Cover = true; break;
            }
        }
    }

    // ---------- MP4/M4A ----------
    private static Info Mp4(FileStream f, Bild? bild)
    {
        // Walks the boxes of the whole file; moov/udta/meta/ilst carry the tags, mvhd the
        // duration.
        var i = new Info();
        Boxen(f, 0, f.Length, i, bild, 0);
        return i;
    }

    private static void Boxen(FileStream f, long ab, long bis, Info i, Bild? bild, int tiefe)
    {
        var k = new byte[8];
        // Recursion is limited to eight nesting levels, so deeper boxes are never visited.
        for (long p = ab; p + 8 <= bis && tiefe < 8; )
        {
            f.Position = p;
            if (f.Read(k, 0, 8) < 8) break;
            // A 32-bit size of 1 means a 64-bit size follows the type, and 0 means the box runs to
            // the end of its parent.
            long groesse = BinaryPrimitives.ReadUInt32BigEndian(k);
            var typ = Encoding.Latin1.GetString(k, 4, 4);
            long kopf = 8;
            if (groesse == 1)
            {
                var x = new byte[8];
                f.ReadExactly(x);
                groesse = (long)BinaryPrimitives.ReadUInt64BigEndian(x);
                kopf = 16;
            }
            else if (groesse == 0) groesse = bis - p;
            // A box that is smaller than its own header or reaches past its parent ends the walk
            // at this level.
            if (groesse < kopf || p + groesse > bis) break;
            switch (typ)
            {
                case "moov" or "udta" or "ilst":
                    Boxen(f, p + kopf, p + groesse, i, bild, tiefe + 1);
                    break;
                case "meta":
                    // The meta box carries four bytes of version and flags before its child boxes.
                    Boxen(f, p + kopf + 4, p + groesse, i, bild, tiefe + 1);
                    break;
                case "mvhd":
                    var m = new byte[Math.Min(groesse - kopf, 40)];
                    f.ReadExactly(m);
                    // Version 1 uses 64-bit creation and modification times, moving timescale to
                    // offset 20 and duration to 24; version 0 has them at 12 and 16. Example:
                    // timescale 1000, duration 245000 gives 245 seconds.
                    if (m[0] == 1)
                    {
                        uint skala = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(20));
                        ulong dauer = BinaryPrimitives.ReadUInt64BigEndian(m.AsSpan(24));
                        if (skala > 0) i.Sekunden = (double)dauer / skala;
                    }
                    else
                    {
                        uint skala = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(12));
                        uint dauer = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(16));
                        if (skala > 0) i.Sekunden = (double)dauer / skala;
                    }
                    break;
                case "\u00A9nam" or "\u00A9ART" or "aART" or "\u00A9alb" or "\u00A9day" or "covr":
                    // A cover box is only flagged when no picture was requested, so its data is
                    // never read in that case.
                    if (typ == "covr") { i.Cover = true; if (bild == null) break; }
                    // Nur Boxen bis 32 MiB einlesen.
                    if (groesse <= 32 << 20)
                    {
                        var d = new byte[groesse - kopf];
                        f.ReadExactly(d);
                        // Der Wert steckt in einer 'data'-Box: 8 Byte Kopf, 4 Byte
                        // Typ/Flags, 4 Byte Locale, dann die Nutzdaten.
                        if (d.Length >= 16 && Encoding.Latin1.GetString(d, 4, 4) == "data")
                        {
                            // The data box length is capped at the bytes read, so a larger stated
                            // length cannot slice past the buffer.
                            int laenge = (int)BinaryPrimitives.ReadUInt32BigEndian(d);
                            laenge = Math.Min(laenge, d.Length);
                            // Payload starts after the data box header (8 bytes), type and flags
                            // (4) and locale (4); d[11] is the low byte of the type field.
                            var nutz = d.AsSpan(16, laenge - 16);
                            if (typ == "covr")
                            {
                                // Das erste Cover gewinnt; Datentyp 14 ist PNG.
                                if (bild.Daten == null) { bild.Daten = nutz.ToArray(); bild.Typ = d[11] == 14 ? "image/png" : "image/jpeg"; }
                            }
                            else
                            {
                                var wert = Text(nutz);
                                // Later title, artist, album and year boxes overwrite earlier
                                // ones, unlike the first-wins year in ID3 and Vorbis.
                                if (typ == "\u00A9nam") i.Titel = wert;
                                else if (typ == "\u00A9ART") i.Kuenstler = wert;
                                else if (typ == "aART") { if (i.Kuenstler == "") i.Kuenstler = wert; }
                                else if (typ == "\u00A9alb") i.Album = wert;
                                else if (typ == "\u00A9day") i.Jahr = wert.Length >= 4 ? wert[..4] : wert;
                            }
                        }
                    }
                    break;
            }
            p += groesse;
        }
    }

    // ---------- Tags schreiben ----------
    public static bool Beschreibbar(string datei) =>
        Path.GetExtension(datei).ToLowerInvariant() is
        ".mp3" or ".m4a" or ".wma" or ".m4b" or ".mp4" or ".ogg" or ".flac" or ".opus";

    /// <summary>Cover einbetten: MP3 und FLAC selbst geschrieben, M4A ueber FFmpeg.</summary>
    public static bool CoverMoeglich(string datei) =>
        Path.GetExtension(datei).ToLowerInvariant() is ".mp3" or ".flac" or ".m4a" or ".m4b";

    /// <summary>
    /// Titel, Kuenstler, Album und Jahr ueber FFmpeg schreiben; die Datenstroeme
    /// werden nur kopiert, uebrige Metadaten bleiben erhalten.
    /// </summary>
    public static void TextSchreiben(string datei, string titel, string kuenstler, string album, string jahr)
    {
        // Maps the extension to an FFmpeg output format; m4a and m4b use the ipod muxer, and
        // unknown extensions throw.
        var ext = Path.GetExtension(datei).ToLowerInvariant();
        var format = ext switch
        {
            ".mp3" => "mp3",
            ".flac" => "flac",
            ".m4a" or ".m4b" => "ipod",
            ".mp4" => "mp4",
            ".ogg" => "ogg",
            ".opus" => "opus",
            ".wma" => "asf",
            _ => throw new Exception("Dieses Format kann TallaNex nicht beschriften."),
        };
        // The original modification time is restored after the replacement, so retagging does not
        // change it.
        var stand = File.GetLastWriteTimeUtc(datei);
        var neu = datei + ".glxneu";
        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-y", "-i", datei,
            "-map", "0", "-c", "copy", "-map_metadata", "0",
            "-metadata", "title=" + titel.Trim(),
            "-metadata", "artist=" + kuenstler.Trim(),
            "-metadata", "album=" + album.Trim(),
            "-metadata", "date=" + jahr.Trim(),
        };
        // MP3 output gets an ID3v2.3 tag plus an ID3v1 tag.
        if (format == "mp3") args.AddRange(new[] { "-id3v2_version", "3", "-write_id3v1", "1" });
        args.AddRange(new[] { "-f", format, neu });
        try
        {
            // Output shorter than 1000 bytes is also treated as a failure, so the original is left
            // untouched.
            if (!Medien.Kurz(args, 120000) || !File.Exists(neu) || new FileInfo(neu).Length < 1000)
                throw new Exception("FFmpeg konnte die Datei nicht beschriften.");
            // The finally block runs after the move as well; the temporary name then no longer
            // exists.
            File.Move(neu, datei, true);
            try { File.SetLastWriteTimeUtc(datei, stand); } catch { }
        }
        finally { Hilfen.Weg(neu); }
    }

    /// <summary>
    /// Returns false when the format is not handled or the writer declines; I/O errors are rethrown
    /// after the temporary file is removed.
    /// </summary>
    public static bool CoverSchreiben(string datei, byte[] bild)
    {
        var info = new FileInfo(datei);
        var stand = info.LastWriteTimeUtc;
        var neu = datei + ".glxneu";
        try
        {
            var kopf = new byte[12];
            // Files shorter than 12 bytes make ReadExactly throw, and that exception reaches the
            // caller.
            using (var f = File.OpenRead(datei)) f.ReadExactly(kopf);
            bool ok;
            if (kopf[0] == 'f' && kopf[1] == 'L' && kopf[2] == 'a' && kopf[3] == 'C') ok = FlacSchreiben(datei, neu, bild);
            else if (kopf[4] == 'f' && kopf[5] == 't' && kopf[6] == 'y' && kopf[7] == 'p') ok = Mp4Schreiben(datei, neu, bild);
            else if (Path.GetExtension(datei).Equals(".mp3", StringComparison.OrdinalIgnoreCase)) ok = Mp3Schreiben(datei, neu, bild);
            else ok = false;
            // On false, the temporary file is removed and the original stays unchanged.
            if (!ok) { Hilfen.Weg(neu); return false; }
            File.Move(neu, datei, true);
            try { File.SetLastWriteTimeUtc(datei, stand); } catch { }
            return true;
        }
        catch { Hilfen.Weg(neu); throw; }
    }

    /// <summary>
    /// Rebuilds the ID3v2 tag in a new file: existing frames are copied except front-cover APIC
    /// frames, one new front-cover APIC is appended, and 2048 bytes of padding follow before the
    /// unchanged audio.
    /// </summary>
    private static bool Mp3Schreiben(string datei, string neu, byte[] bild)
    {
        using var f = File.OpenRead(datei);
        var kopf = new byte[10];
        f.ReadExactly(kopf);
        int ver = 3;
        var tag = Array.Empty<byte>();
        long audioAb = 0;
        byte flag = 0;
        if (kopf[0] == 'I' && kopf[1] == 'D' && kopf[2] == '3')
        {
            ver = kopf[3];
            flag = kopf[5];
            // Only v2.3 and v2.4 are rewritten; v2.2 uses a different frame layout and returns
            // false.
            if (ver is < 3 or > 4) return false;
            // Tags with whole-tag unsynchronisation or an extended header return false, because
            // the frame walk below reads raw frames from byte 0.
            if ((flag & 0x80) != 0 || (flag & 0x40) != 0) return false;
            int groesse = Synchsafe(kopf.AsSpan(6));
            tag = new byte[groesse];
            f.ReadExactly(tag);
            // The footer, if present, is skipped and not written again; the new header has all
            // flags cleared.
            audioAb = 10 + groesse + ((flag & 0x10) != 0 ? 10 : 0);
        }
        else f.Position = 0;
        var rest = new MemoryStream();
        int p = 0;
        // Frames are copied with their original headers and flags, so a v2.4 frame keeps its
        // synchsafe size.
        while (p + 10 <= tag.Length && tag[p] != 0)
        {
            var rid = Encoding.ASCII.GetString(tag, p, 4);
            int groesse = ver == 4 ? Synchsafe(tag.AsSpan(p + 4)) : BinaryPrimitives.ReadInt32BigEndian(tag.AsSpan(p + 4));
            if (groesse < 0 || p + 10 + groesse > tag.Length) break;
            // Only frames whose picture type is 3 are dropped; other pictures such as back covers
            // stay.
            if (!(rid == "APIC" && Bildart(tag.AsSpan(p + 10, groesse), ver) == 3))
                rest.Write(tag, p, 10 + groesse);
            p += 10 + groesse;
        }
        var mime = Encoding.ASCII.GetBytes(Typ(bild));
        // New APIC frame: encoding 0, MIME text with terminator, type 3, an empty description and
        // then the image bytes.
        var apic = new byte[1 + mime.Length + 1 + 1 + 1 + bild.Length];
        int w = 0;
        apic[w++] = 0; // ASCII-Beschreibung
        mime.CopyTo(apic, w); w += mime.Length;
        apic[w++] = 0; // Ende des MIME-Typs
        apic[w++] = 3; // Bildart: Front-Cover
        apic[w++] = 0; // leere Beschreibung
        bild.CopyTo(apic, w);
        rest.Write(Encoding.ASCII.GetBytes("APIC"));
        var rahmenGroesse = new byte[4];
        if (ver == 4)
        {
            int laenge = apic.Length;
            rahmenGroesse[0] = (byte)((laenge >> 21) & 0x7F); rahmenGroesse[1] = (byte)((laenge >> 14) & 0x7F);
            rahmenGroesse[2] = (byte)((laenge >> 7) & 0x7F);  rahmenGroesse[3] = (byte)(laenge & 0x7F);
        }
        else BinaryPrimitives.WriteInt32BigEndian(rahmenGroesse, apic.Length);
        rest.Write(rahmenGroesse);
        rest.Write(new byte[] { 0, 0 });
        rest.Write(apic);
        // The tag size written in the header covers the frames plus padding but not the 10-byte
        // header; example: 5000 bytes of frames give n = 7048.
        int pad = 2048;
        int n = (int)rest.Length + pad;
        using var o = new FileStream(neu, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        o.Write(new[] { (byte)'I', (byte)'D', (byte)'3', (byte)ver, (byte)0, (byte)0,
            (byte)((n >> 21) & 0x7F), (byte)((n >> 14) & 0x7F), (byte)((n >> 7) & 0x7F), (byte)(n & 0x7F) });
        rest.Position = 0;
        rest.CopyTo(o);
        o.Write(new byte[pad]);
        // Copies everything from the first audio byte to the end, including an ID3v1 block if
        // present.
        f.Position = audioAb;
        f.CopyTo(o);
        return true;
    }

    /// <summary>
    /// Rebuilds the FLAC metadata: all existing blocks are kept except padding and front-cover
    /// pictures, a new front-cover PICTURE and 4096 bytes of padding are appended, and the audio
    /// frames are copied after them.
    /// </summary>
    private static bool FlacSchreiben(string datei, string neu, byte[] bild)
    {
        using var f = File.OpenRead(datei);
        f.Position = 4;
        var bloecke = new List<(int Typ, byte[] Daten)>();
        var kopf = new byte[4];
        bool letzter;
        do
        {
            f.ReadExactly(kopf);
            letzter = (kopf[0] & 0x80) != 0;
            int typ = kopf[0] & 0x7F;
            int groesse = (kopf[1] << 16) | (kopf[2] << 8) | kopf[3];
            var d = new byte[groesse];
            f.ReadExactly(d);
            // A picture counts as the old front cover when its first four bytes, the picture type,
            // equal 3.
            bool altesBild = typ == 6 && groesse >= 4 && BinaryPrimitives.ReadInt32BigEndian(d) == 3;
            // STREAMINFO keeps its position because blocks are stored in their original order;
            // STREAMINFO must remain first in a FLAC file.
            if (typ != 1 && !altesBild) bloecke.Add((typ, d));
        } while (!letzter);
        // After the block marked last, the stream stands at the first audio frame.
        int audioAb = (int)f.Position;
        var mime = Encoding.ASCII.GetBytes(Typ(bild));
        var (bw, bh) = Groesse(bild);
        var pic = new MemoryStream();
        void I32(int v) { var x = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(x, v); pic.Write(x); }
        // PICTURE layout: type 3, MIME length and text, empty description, width, height, depth
        // 24, 0 palette colours, then the image length and bytes.
        I32(3); I32(mime.Length); pic.Write(mime); I32(0); I32(bw); I32(bh); I32(24); I32(0); I32(bild.Length); pic.Write(bild);
        // A block length is a 24-bit field, so a picture block of 16 MiB or more cannot be stored
        // and the method returns false.
        if (pic.Length >= 16 << 20) return false;
        bloecke.Add((6, pic.ToArray()));
        // Neues Polster fuer spaetere Aenderungen an den Metadaten.
        bloecke.Add((1, new byte[4096]));
        using var o = new FileStream(neu, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        o.Write("fLaC"u8);
        for (int n = 0; n < bloecke.Count; n++)
        {
            var (typ, d) = bloecke[n];
            // Only the final block, here always the new padding, gets the last-block flag 0x80 in
            // its header byte.
            o.WriteByte((byte)((n == bloecke.Count - 1 ? 0x80 : 0) | typ));
            o.WriteByte((byte)(d.Length >> 16));
            o.WriteByte((byte)(d.Length >> 8));
            o.WriteByte((byte)d.Length);
            o.Write(d);
        }
        f.Position = audioAb;
        f.CopyTo(o);
        return true;
    }

    /// <summary>M4A/MP4: Cover ueber FFmpeg als angehaengtes Bild einbetten.</summary>
    private static bool Mp4Schreiben(string datei, string neu, byte[] bild)
    {
        // Without FFmpeg available, the cover cannot be embedded and false is returned.
        if (!Medien.Da) return false;
        // The image is written to a fresh working folder, with an extension chosen from its first
        // bytes, so FFmpeg can read it as a second input.
        var bildDatei = Path.Combine(Hilfen.NeuerArbeitsordner("cover"),
            "cover" + (Typ(bild) == "image/png" ? ".png" : ".jpg"));
        try
        {
            File.WriteAllBytes(bildDatei, bild);
            // Takes the audio streams of the original and the image as a video stream marked
            // attached_pic, copies the tags, and succeeds only if the call reports success and
            // produces a non-empty file.
            return Medien.Kurz(new[]
            {
                "-hide_banner", "-nostdin", "-y", "-loglevel", "error",
                "-i", datei, "-i", bildDatei,
                "-map", "0:a", "-map", "1",
                "-map_metadata", "0", "-c", "copy", "-disposition:v:0", "attached_pic",
                "-f", "ipod", neu,
            }, 120000) && File.Exists(neu) && new FileInfo(neu).Length > 0;
        }
        finally { Hilfen.Weg(Path.GetDirectoryName(bildDatei)); }
    }

    // Breite und Hoehe aus dem PNG-IHDR oder dem JPEG-SOF-Segment; (0, 0) wenn unbekannt.
    private static (int W, int H) Groesse(byte[] d)
    {
        // Any index error on truncated data ends in the catch block and yields (0, 0).
        try
        {
            // In a PNG, the IHDR chunk stores width at byte 16 and height at byte 20, both
            // big-endian.
            if (d.Length > 24 && d[0] == 0x89 && d[1] == 0x50)
                return (BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(20)));
            // JPEG scan starts after the two-byte start-of-image marker and jumps from segment to
            // segment using each segment's length.
            int p = 2;
            while (p + 9 < d.Length)
            {
                if (d[p] != 0xFF) { p++; continue; }
                byte m = d[p + 1];
                // C4, C8 and CC share the SOF marker range but are not frame headers; in a real
                // SOF, height is at p + 5 and width at p + 7.
                if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                    return ((d[p + 7] << 8) | d[p + 8], (d[p + 5] << 8) | d[p + 6]);
                // The segment length includes its own two bytes, so adding 2 for the marker
                // reaches the next segment.
                p += 2 + (d[p + 2] << 8 | d[p + 3]);
            }
        }
        catch { }
        return (0, 0);
    }
}
