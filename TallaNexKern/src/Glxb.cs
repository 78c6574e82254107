/*
 * Packs many files into one archive and reads single files back out of it. The layout is a 16-byte
 * header, then one continuous logical data stream cut into blocks of at most 16 MiB, then a
 * zstd-compressed directory, then a 24-byte trailer. Each block is its own zstd frame with a
 * checksum, or is stored raw when compression does not shrink it. Sammeln turns disk paths into
 * Quelle records whose streams open lazily. Schreiben consumes those records, can copy
 * still-compressed blocks from an open Archiv, and swaps in the result from a temporary file.
 * Archiv maps an entry's stream offset to a block number and an in-block offset, decompressing one
 * block at a time and keeping the last one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZstdSharp;

namespace TallaNex.Kern;

/// <summary>
/// LANVEDOR-Archiv (.glxb): eigenes Container-Format für TallaNex.
/// Die gesamte Datenmenge wird in EINEN durchgehenden Strom von
/// 16-MiB-Blöcken gelegt und blockweise mit Zstandard komprimiert
/// (je Block ein eigener Frame mit Prüfsumme). Das Verzeichnis steht hinten.
/// Einzeldateien bleiben per Zufallszugriff aus der Mitte lesbar
/// (Vorschau, Entpacken, Verifikation).
/// Aufbau: Kopf → Blöcke → Verzeichnis (zstd) → Koffer.
/// </summary>
public static class Glxb
{
    /// <summary>
    /// Compared as the first four bytes of the file and again as a field of the trailer, both read
    /// with BitConverter's machine byte order.
    /// </summary>
    private const uint Magie = 0x42584C47;          // "GLXB"
    /// <summary>
    /// The reader accepts this version and any lower one; a higher header version is rejected with
    /// an update message.
    /// </summary>
    private const ushort FormatVersion = 1;
    /// <summary>
    /// Written into every new header. A reader accepts any positive size up to this, but Schreiben
    /// copies old blocks only from archives using exactly this size, because reused Start offsets
    /// depend on it.
    /// </summary>
    public const int BlockGroesse = 16 * 1024 * 1024;   // 16 MiB

    /// <summary>Stufen: bis 1 = 3, 2 = 9, 3 = 15, sonst 19.</summary>
    public static int Stufe(int s) => s switch { <= 1 => 3, 2 => 9, 3 => 15, _ => 19 };

    /// <summary>Datei, an der gerade gearbeitet wird.</summary>
    public static volatile string Aktuell = "";

    /// <summary>Ist die Datei ein LANVEDOR-Archiv?</summary>
    public static bool Ist(string pfad)
    {
        // Any exception, such as a missing file or denied access, is swallowed and yields false; a
        // file shorter than four bytes fails the read-count test.
        try
        {
            using var f = File.OpenRead(pfad);
            var kopf = new byte[4];
            return f.Read(kopf, 0, 4) == 4 && BitConverter.ToUInt32(kopf) == Magie;
        }
        catch { return false; }
    }

    /// <summary>
    /// Construction reads and validates the header, trailer and full directory at once, and keeps
    /// the file open until Dispose.
    /// </summary>
    public static Archiv Oeffnen(string pfad) => new(pfad);

    /// <summary>
    /// Sammelt rekursiv die Dateien und Ordner der Quellen unter einem
    /// Anzeigepfad (basis); leichte Marker für die leeren Ordner.
    /// </summary>
    public static List<Quelle> Sammeln(IEnumerable<string> pfade,
                                       string basis = "")
    {
        // Reparse-Point (Symlink): die Daten am endgültigen Ziel aufnehmen.
        static Quelle Datei(FileInfo fi, string ziel)
        {
            // Only a link whose final target resolves to an existing file is swapped for that
            // target; if resolution throws or the target is gone, the link's own FileInfo is
            // recorded.
            if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                try
                {
                    if (fi.ResolveLinkTarget(true) is FileInfo linkZiel &&
                        linkZiel.Exists)
                        fi = linkZiel;
                }
                catch { }
            }
            return Neu(fi, ziel);
        }

        // Quelle für eine Datei anlegen.
        static Quelle Neu(FileInfo fi, string ziel) => new(ziel, fi.Length,
            fi.LastWriteTimeUtc, fi.Attributes, false,
            () => new FileStream(fi.FullName, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                1024 * 1024));

        // Collects folders and files in traversal order, so every folder marker is added before
        // its children.
        var liste = new List<Quelle>();
        // Unterordner: basis/<Name> statt <Name>.
        string MitBasis(string name) => basis == "" ? name : basis + "/" + name;
        // Adds a size-0 folder marker with no opener, then recurses. If listing the folder throws,
        // the marker stays as an empty folder and its content is silently left out.
        void Ordner(DirectoryInfo ord, string ziel)
        {
            liste.Add(new Quelle(ziel, 0, ord.LastWriteTimeUtc, ord.Attributes,
                true, null));
            FileSystemInfo[] kinder;
            try { kinder = ord.GetFileSystemInfos(); }
            catch { return; }
            foreach (var x in kinder)
            {
                // Reparse-Point-Ordner im Baum übergehen.
                if (x.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                    x is DirectoryInfo) continue;
                // Archive paths always use '/' between parts, whatever the platform separator is.
                if (x is DirectoryInfo so) Ordner(so, ziel + "/" + so.Name);
                else if (x is FileInfo sf) liste.Add(Datei(sf, ziel + "/" + sf.Name));
            }
        }
        // Leading and trailing '/' are removed so that MitBasis never produces double or leading
        // separators.
        basis = basis.Trim('/');
        // Paths that exist neither as folder nor as file are skipped without any report.
        foreach (var roh in pfade)
        {
            // Stripping trailing separators turns "C:\" into "C:". The next steps turn it back
            // into the root "C:\" and give it the folder name "C", so with basis "x" the content
            // lands under "x/C".
            var p = roh.TrimEnd('\\', '/');
            if (Directory.Exists(p))
            {
                // "C:" allein wäre der aktuelle Ordner des Laufwerks, daher die Wurzel "C:\".
                var ord = new DirectoryInfo(p.EndsWith(':') ? p + "\\" : p);
                // A drive root has no parent, so the path itself, with the colon removed,
                // becomes the folder name.
                Ordner(ord, MitBasis(ord.Parent == null ? p.Replace(":", "") : ord.Name));
            }
            else if (File.Exists(p))
            {
                // A single file is placed directly under basis using only its file name, without
                // its parent folders.
                var fi = new FileInfo(p);
                liste.Add(Datei(fi, MitBasis(fi.Name)));
            }
        }
        // Duplicate target paths are not merged; each source adds its own records.
        return liste;
    }

    /// <summary>
    /// One directory record. Start is an offset in the logical uncompressed stream, not in the
    /// archive file, and Zeit holds UTC DateTime ticks. Folders carry size 0 and Start 0.
    /// </summary>
    public sealed class Eintrag
    {
        public string Pfad = "";
        public long Groesse;
        public long Start;    // Position im Datenstrom
        public long Zeit;
        public int Attr;
        public bool Ordner;
    }

    /// <summary>
    /// Describes one block at index = stream offset / block size. Pos is the absolute file offset
    /// of its stored bytes, Gepackt is the stored length, and Roh is the uncompressed length.
    /// Ungepackt means the bytes are stored raw.
    /// </summary>
    internal sealed class Blk
    {
        public long Pos;      // Startposition im Archiv
        public int Gepackt;
        public int Roh;
        public bool Ungepackt;
    }

    /// <summary>Offener Leser: Verzeichnis im Speicher, Blockcache für Zufallszugriff.</summary>
    public sealed class Archiv : IDisposable
    {
        public string Pfad { get; }
        public List<Eintrag> Eintraege { get; } = new();
        /// <summary>
        /// The list index is the block number, so gaps are filled with empty placeholder blocks
        /// rather than left out.
        /// </summary>
        internal List<Blk> Bloecke { get; } = new();
        /// <summary>
        /// Block size read from the header. It is used both to validate blocks and to split stream
        /// offsets in Lesen.
        /// </summary>
        internal int Block;
        /// <summary>
        /// Shared by all reads; BlockGepackt locks on it because each read first sets Position.
        /// </summary>
        readonly FileStream f;
        /// <summary>
        /// Single-entry cache holding the last decompressed block; a cacheNr of -1 means nothing is
        /// cached yet.
        /// </summary>
        byte[]? cache;
        int cacheNr = -1;

        internal Archiv(string pfad)
        {
            Pfad = pfad;
            f = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 64 * 1024);
            var r = new BinaryReader(f, Encoding.UTF8, true);
            // Forty bytes is the smallest possible archive: the 16-byte header plus the 24-byte
            // trailer.
            if (f.Length < 40 || r.ReadUInt32() != Magie)
                throw new Exception("Das ist kein LANVEDOR-Archiv (.glxb).");
            // The second 16-bit header field is reserved and skipped.
            ushort version = r.ReadUInt16(); r.ReadUInt16();
            if (version > FormatVersion)
                throw new Exception("Dieses Archiv stammt aus einer neueren " +
                    "TallaNex-Version. Bitte TallaNex aktualisieren.");
            Block = r.ReadInt32();
            // Reserved header field, skipped.
            r.ReadInt32();
            // A size above 16 MiB is refused, so a single block never needs a larger buffer.
            if (Block <= 0 || Block > BlockGroesse)
                throw new Exception("Das Archiv ist beschädigt oder unvollständig " +
                    "(Blockgröße ungültig).");
            // Koffer (24 Bytes am Ende): Position Verzeichnis, Längen, Magie.
            f.Position = f.Length - 24;
            // Reads the first 20 of the 24 trailer bytes; the final reserved int is never read.
            long vPos = r.ReadInt64();
            int vGepackt = r.ReadInt32(), vRoh = r.ReadInt32();
            // The directory must lie between the end of the header and the start of the trailer.
            // Example: a 1000-byte file with vGepackt 100 allows vPos from 16 up to 876.
            if (r.ReadUInt32() != Magie || vPos < 16 || vGepackt < 0 || vRoh < 0 ||
                vPos > f.Length - 24 - vGepackt)
                throw new Exception("Das Archiv ist beschädigt oder unvollständig " +
                    "(Verzeichnis fehlt).");
            // The whole directory is decompressed into memory before any entry is parsed.
            f.Position = vPos;
            byte[] packt = r.ReadBytes(vGepackt);
            byte[] roh;
            using (var ds = new DecompressionStream(new MemoryStream(packt)))
            using (var ms = new MemoryStream())
            {
                ds.CopyTo(ms);
                roh = ms.ToArray();
            }
            // Besides zstd's own checks, the decompressed length must equal the length stated in
            // the trailer.
            if (roh.Length != vRoh)
                throw new Exception("Das Archiv ist beschädigt oder unvollständig " +
                    "(Verzeichnis fehlt).");
            // ReadString expects the length-prefixed UTF-8 strings that BinaryWriter.Write(string)
            // produces in Schreiben.
            using var vr = new BinaryReader(new MemoryStream(roh), Encoding.UTF8);
            // Field order must match the writer exactly: path, size, start, time, attributes,
            // folder flag.
            int n = vr.ReadInt32();
            for (int i = 0; i < n; i++)
                Eintraege.Add(new Eintrag
                {
                    Pfad = vr.ReadString(),
                    Groesse = vr.ReadInt64(),
                    Start = vr.ReadInt64(),
                    Zeit = vr.ReadInt64(),
                    Attr = vr.ReadInt32(),
                    Ordner = vr.ReadBoolean()
                });
            // The block list follows the entries; each block holds position, stored length, raw
            // length and raw flag.
            int anzahl = vr.ReadInt32();
            for (int i = 0; i < anzahl; i++)
                Bloecke.Add(new Blk
                {
                    Pos = vr.ReadInt64(),
                    Gepackt = vr.ReadInt32(),
                    Roh = vr.ReadInt32(),
                    Ungepackt = vr.ReadBoolean()
                });
            // Each block must lie between the header and the directory, and no block may expand
            // beyond the block size. Entry offsets are not checked here; Lesen reports missing
            // data when it reads.
            foreach (var b in Bloecke)
                if (b.Pos < 16 || b.Gepackt < 0 || b.Pos > vPos - b.Gepackt ||
                    b.Roh < 0 || b.Roh > Block)
                    throw new Exception("Das Archiv ist beschädigt oder unvollständig " +
                        "(Blockliste ungültig).");
        }

        /// <summary>
        /// Folders add nothing because their size is 0.
        /// </summary>
        public long RohGesamt => Eintraege.Sum(e => e.Groesse);
        public long Laenge => f.Length;

        /// <summary>Gepackte Blockdaten direkt lesen (ohne Dekompression, zum Übernehmen in ein neues Archiv).</summary>
        internal byte[] BlockGepackt(int nr)
        {
            var b = Bloecke[nr];
            var daten = new byte[b.Gepackt];
            // Setting Position and then reading must happen as one step; otherwise a concurrent
            // caller could move the shared stream in between. ReadExactly throws if the file ends
            // early.
            lock (f)
            {
                f.Position = b.Pos;
                f.ReadExactly(daten);
            }
            return daten;
        }

        byte[] BlockLesen(int nr)
        {
            // Repeated reads within the same block, as when one file is read in several chunks,
            // skip both disk access and decompression.
            if (nr == cacheNr && cache != null) return cache;
            var b = Bloecke[nr];
            var daten = BlockGepackt(nr);
            byte[] roh;
            // Raw blocks are returned as stored. An empty placeholder block yields an empty array
            // here.
            if (b.Ungepackt) roh = daten;
            else
            {
                // Decompresses into a buffer of exactly the recorded raw size. A zstd error,
                // including a frame checksum failure, or a different output length turns into one
                // error message with the block number counted from 1.
                roh = new byte[b.Roh];
                try
                {
                    using var d = new Decompressor();
                    if (d.Unwrap(daten, roh) != b.Roh) throw new Exception();
                }
                catch { throw new Exception($"Das Archiv ist beschädigt " +
                    $"(Block {nr + 1} stimmt nicht)."); }
            }
            // Only the newest block is kept; reading any other block replaces it.
            cacheNr = nr;
            cache = roh;
            return roh;
        }

        /// <summary>Datei lesen (Zufallszugriff) und in den Zielstrom schreiben.</summary>
        public void Lesen(Eintrag e, Stream ziel, Action<long>? weiter = null,
                          CancellationToken ct = default)
        {
            // Copies the entry's range from the logical stream chunk by chunk, never crossing a
            // block boundary within one chunk.
            long pos = e.Start, left = e.Groesse;
            while (left > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Example with 16 MiB blocks (16,777,216 bytes): stream offset 20,000,000 gives
                // block 1 at in-block offset 3,222,784.
                int nr = (int)(pos / Block), v = (int)(pos % Block);
                var roh = BlockLesen(nr);
                // If the block is shorter than the offset, as with an empty placeholder or a short
                // final block, nimm is 0 or less. The code then throws instead of looping forever.
                int nimm = (int)Math.Min(left, roh.Length - v);
                if (nimm <= 0) throw new Exception("Das Archiv ist beschädigt " +
                    "(Daten fehlen).");
                ziel.Write(roh, v, nimm);
                pos += nimm;
                left -= nimm;
                // Progress is reported in bytes actually written for this chunk.
                weiter?.Invoke(nimm);
            }
        }

        /// <summary>
        /// Dropping the cached block releases up to one block of memory together with the file
        /// handle.
        /// </summary>
        public void Dispose()
        {
            f.Dispose();
            cache = null;
        }
    }

    /// <summary>Ein Archivierungsauftrag: Zielpfad im Archiv → Herkunft.</summary>
    public sealed record Quelle(string Ziel, long Groesse, DateTime ZeitUtc,
                                FileAttributes Attr, bool Ordner,
                                Func<Stream>? Oeffnen);

    /// <summary>
    /// Ein Archiv schreiben: vorhandene Inhalte (als bereits GEPACKTE Blöcke,
    /// kein Neu-Komprimieren) plus neue Dateien; Fortschritt über die
    /// Rohbytes der neu zugefügten Dateien. Nicht lesbare Quellen
    /// werden übersprungen und als Text zurückgegeben.
    /// </summary>
    public static (long Roh, long Archiv, List<string> Ausgelassen) Schreiben(
        string ziel, Archiv? alt, IList<Eintrag>? behalten, IList<Quelle> neu,
        int stufe, Action<long, long>? melden, CancellationToken ct)
    {
        // Everything is written to a temporary file next to the target, and that file only
        // replaces the target after the trailer is complete.
        string tmp = ziel + ".glxneu";
        // Aktuell is then set to each new file's path as it is opened; other threads may read it.
        // It is not cleared after the last file.
        Aktuell = "";
        // Example: stufe 0 or 1 gives zstd level 3, 2 gives 9, 3 gives 15, and 4 or higher gives
        // 19.
        int level = Stufe(stufe);
        // Höchstens 8 Threads — die 16-MiB-Blöcke belegen sonst zu viel RAM.
        int threads = Math.Clamp(Environment.ProcessorCount, 1, 8);

        // Final order is kept entries first, then new folders, then new files in sorted order; the
        // reader keeps this order.
        var verzeichnis = new List<Eintrag>();
        // The list index is the block number in the new stream; copied blocks keep their old
        // numbers.
        var bloecke = new List<Blk>();

        // Dateien nach Endung, dann Pfad sortiert (ordinal, ohne
        // Groß-/Kleinschreibung): gleichartige Dateien liegen nebeneinander
        // und landen im selben 16-MiB-Block.
        var dateien = neu.Where(q => !q.Ordner).ToList();
        // Both keys are ordinal and case-insensitive, so ".TXT" and ".txt" sort together.
        dateien = dateien
            .OrderBy(q => Path.GetExtension(q.Ziel), StringComparer.OrdinalIgnoreCase)
            .ThenBy(q => q.Ziel, StringComparer.OrdinalIgnoreCase).ToList();
        // The total for progress reports; files that cannot be opened are taken out of it later.
        long gesamt = dateien.Sum(q => q.Groesse);

        var ausgelassen = new List<string>();
        try
        {
            // FileShare.None keeps other processes from opening the temporary file while it is
            // written.
            using (var zielStrom = new FileStream(tmp, FileMode.Create,
                       FileAccess.Write, FileShare.None, 1024 * 1024))
            using (var schreiber = new BinaryWriter(zielStrom, Encoding.UTF8, true))
            {
                // Kopf: Magie, Version, Reserve, Blockgröße, Reserve.
                schreiber.Write(Magie);
                // The header is 16 bytes: magic, version, reserved ushort, block size, reserved
                // int. The first block therefore starts at offset 16, the reader's lowest allowed
                // block position.
                schreiber.Write(FormatVersion);
                schreiber.Write((ushort)0);
                schreiber.Write(BlockGroesse);
                schreiber.Write(0);
                schreiber.Flush();

                // Length of the logical stream taken over from the old archive; it stays 0 if
                // nothing is kept.
                long uebernommenLaenge = 0;     // Stromlänge der übernommenen Blöcke
                if (alt != null && behalten != null && behalten.Count > 0)
                {
                    // Kept entries reuse their Start offsets unchanged, which only works when the
                    // block size is the same.
                    if (alt.Block != BlockGroesse)
                        throw new Exception("Das Archiv hat eine andere Blockgröße.");
                    // Vorhandene Inhalte bleiben GEPACKT: alle referenzierten
                    // Blöcke AS IS kopieren (keine Dekomprimierung → schnell,
                    // verlustfrei).
                    var nötig = new HashSet<int>();
                    // Example: Start 30 MiB and size 5 MiB need blocks 30/16 = 1 through (35 MiB −
                    // 1)/16 = 2. Folders and empty files need no blocks.
                    foreach (var e in behalten.Where(e => !e.Ordner && e.Groesse > 0))
                        for (long v = e.Start / alt.Block;
                             v <= (e.Start + e.Groesse - 1) / alt.Block; v++)
                            nötig.Add((int)v);
                    // With only folders or empty files kept, hoechster is −1; no blocks are copied
                    // and uebernommenLaenge becomes 0.
                    int hoechster = nötig.Count == 0 ? -1 : nötig.Max();
                    // Block numbers must stay as they were so old Start offsets still work.
                    // Unneeded blocks become empty placeholders at the current position with no
                    // bytes written, and blocks after the highest needed one are dropped.
                    for (int nr = 0; nr <= hoechster; nr++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!nötig.Contains(nr))
                            bloecke.Add(new Blk { Pos = zielStrom.Position,
                                                  Ungepackt = true }); // nie gelesen
                        else
                        {
                            // Stored bytes are copied verbatim, keeping the frame and its
                            // checksum; only Pos changes to the new location.
                            var b = alt.Bloecke[nr];
                            var daten = alt.BlockGepackt(nr);
                            bloecke.Add(new Blk { Pos = zielStrom.Position,
                                Gepackt = daten.Length, Roh = b.Roh,
                                Ungepackt = b.Ungepackt });
                            zielStrom.Write(daten);
                        }
                    }
                    // Kept content ends at a block boundary, so new data always starts at the
                    // first byte of a fresh block. Example: highest needed block 2 gives
                    // uebernommenLaenge = 3 × 16 MiB = 48 MiB, and the first new file gets Start 48 MiB.
                    uebernommenLaenge = (hoechster + 1) * (long)BlockGroesse;
                    // Behaltene Einträge übernehmen (ihre Blöcke liegen an
                    // derselben Stelle im Strom).
                    verzeichnis.AddRange(behalten
                        .Select(e => new Eintrag { Pfad = e.Pfad, Groesse = e.Groesse,
                            Start = e.Start, Zeit = e.Zeit, Attr = e.Attr,
                            Ordner = e.Ordner }));
                }

                // Start of new file data in the logical stream; it grows by every raw byte placed
                // into a block.
                long pos = uebernommenLaenge;       // Stromposition = uebernommenLaenge + alle Roh-Bytes
                // Counts logical stream bytes written so far, including the taken-over length, for
                // progress reports.
                long geschrieben = pos;
                // New folders get size 0 and Start 0 and take no part in the block stream.
                foreach (var q in neu.Where(q => q.Ordner))
                    verzeichnis.Add(new Eintrag { Pfad = q.Ziel, Ordner = true,
                        Zeit = q.ZeitUtc.Ticks, Attr = (int)q.Attr });

                // Dateien lückenlos über Blöcke fließen lassen; je Runde bis zu
                // threads Blöcke.
                int dateiNr = 0;
                // A source can span many blocks, so its open stream and its remaining byte count
                // fsRest survive across blocks and rounds.
                Stream? aktuellerStrom = null;
                long fsRest = 0;
                try
                {
                    // Each round fills up to threads blocks one after another, then compresses
                    // them in parallel and writes them in order.
                    while (true)
                    {
                        var stapel = new List<byte[]>();
                        var laengen = new List<int>();
                        for (int j = 0; j < threads; j++)
                        {
                            // A fresh array per block is needed because stapel keeps every block
                            // of the round, and raw blocks are written from these arrays.
                            var roh = new byte[BlockGroesse];
                            int fill = 0;
                            while (fill < BlockGroesse)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (aktuellerStrom == null)
                                {
                                    // Running out of files leaves the current block short, which
                                    // ends the whole write loop below.
                                    if (dateiNr >= dateien.Count) break;
                                    var q = dateien[dateiNr++];
                                    Aktuell = q.Ziel;
                                    Stream? fs = null;
                                    // Empty files are never opened but still get an entry whose
                                    // Start is the current position.
                                    if (q.Groesse > 0)
                                    {
                                        // Only opening is guarded. A failure here skips the file
                                        // without an entry and reports it with backslash
                                        // separators; errors while reading abort the whole write.
                                        try { fs = q.Oeffnen!(); }
                                        catch (Exception e)
                                        {
                                            // In Benutzung / Zugriff verweigert →
                                            // überspringen statt Abbruch.
                                            ausgelassen.Add(
                                                q.Ziel.Replace('/', '\\') +
                                                ": " + e.Message);
                                            gesamt -= q.Groesse;
                                            continue;
                                        }
                                    }
                                    // Start is taken before any of the file's bytes go into the
                                    // stream.
                                    verzeichnis.Add(new Eintrag
                                    {
                                        Pfad = q.Ziel, Groesse = q.Groesse,
                                        Start = pos,
                                        Zeit = q.ZeitUtc.Ticks, Attr = (int)q.Attr
                                    });
                                    if (fs == null) continue;
                                    aktuellerStrom = fs;
                                    fsRest = q.Groesse;
                                }
                                // Reads at most the remaining room in the block and the file's
                                // remaining listed size, so a file that has grown since it was
                                // listed is cut to that size.
                                int got = aktuellerStrom.Read(roh, fill,
                                                              (int)Math.Min(BlockGroesse - fill,
                                                                            fsRest));
                                // A zero-byte read before the listed size is reached means the
                                // file shrank. The gap is zero-filled so every later Start offset
                                // stays correct.
                                if (got <= 0)
                                {
                                    // Datei kürzer geworden → mit Nullen auffüllen.
                                    int luecke = (int)Math.Min(BlockGroesse - fill, fsRest);
                                    Array.Clear(roh, fill, luecke);
                                    got = luecke;
                                }
                                fill += got;
                                fsRest -= got;
                                pos += got;
                                // The stream is closed as soon as the listed size is reached, even
                                // in the middle of a block.
                                if (fsRest == 0)
                                {
                                    aktuellerStrom.Dispose();
                                    aktuellerStrom = null;
                                }
                            }
                            // An empty block is not added; any blocks already filled in this round
                            // are still written.
                            if (fill == 0) break;
                            stapel.Add(roh);
                            laengen.Add(fill);
                            // A short block is always the last one, because the reader maps
                            // offsets assuming all earlier blocks are full.
                            if (fill < BlockGroesse) break;     // letzter, kurzer Block
                        }
                        // Reached when the data ended exactly on a block boundary in the previous
                        // round. Example: 32 MiB of data gives two full blocks, then one more
                        // round that finds nothing.
                        if (stapel.Count == 0) break;

                        // Blöcke parallel mit zstd komprimieren (mit Prüfsumme);
                        // unkomprimierbare Blöcke bleiben roh.
                        var ergebnis = new (byte[] Daten, int Laenge,
                                            bool Ungepackt)[stapel.Count];
                        // Each iteration builds its own Compressor, so no compressor state is
                        // shared between threads; cancellation also stops scheduling new
                        // iterations.
                        Parallel.For(0, stapel.Count,
                            new ParallelOptions { MaxDegreeOfParallelism = threads,
                                                  CancellationToken = ct }, i =>
                        {
                            using var c = new Compressor(level);
                            c.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter
                                .ZSTD_c_checksumFlag, 1);   // Prüfsumme pro Block
                            var ausgabe = new byte[
                                Compressor.GetCompressBound(laengen[i])];
                            int nLen = c.Wrap(stapel[i].AsSpan(0, laengen[i]),
                                              ausgabe);
                            // A block is kept only if compression makes it smaller. Example: 16
                            // MiB of incompressible data that grows by a few bytes is stored raw,
                            // with stored length equal to raw length.
                            ergebnis[i] = nLen >= laengen[i]
                                ? (stapel[i], laengen[i], true)
                                : (ausgabe, nLen, false);
                        });
                        // Blocks are written in stapel order on one thread, so positions and block
                        // numbers follow the stream order.
                        for (int i = 0; i < stapel.Count; i++)
                        {
                            bloecke.Add(new Blk { Pos = zielStrom.Position,
                                Gepackt = ergebnis[i].Laenge, Roh = laengen[i],
                                Ungepackt = ergebnis[i].Ungepackt });
                            zielStrom.Write(ergebnis[i].Daten, 0,
                                            ergebnis[i].Laenge);
                            // Progress counts raw block bytes, and zero-filled gaps are included.
                            geschrieben += laengen[i];
                            // geschrieben − uebernommenLaenge counts the raw bytes of new files written so
                            // far.
                            // gesamt is the total of those files, minus any that were skipped.
                            melden?.Invoke(geschrieben - uebernommenLaenge, gesamt);
                        }
                        // stapel is not empty here; a short final block means the stream has
                        // ended.
                        if (laengen[^1] < BlockGroesse) break;  // letzter Block kurz → fertig
                    }
                }
                finally
                {
                    // Closes a source left open by cancellation or by an error in the middle of a
                    // file.
                    aktuellerStrom?.Dispose();
                }

                // Verzeichnis + Blockliste → zstd, dann Koffer.
                var zuMem = new MemoryStream();
                // Field order must match what the Archiv constructor reads: entry count and
                // entries, then block count and blocks.
                using (var m = new BinaryWriter(zuMem, Encoding.UTF8, true))
                {
                    m.Write(verzeichnis.Count);
                    foreach (var e in verzeichnis)
                    {
                        m.Write(e.Pfad);
                        m.Write(e.Groesse);
                        m.Write(e.Start);
                        m.Write(e.Zeit);
                        m.Write(e.Attr);
                        m.Write(e.Ordner);
                    }
                    m.Write(bloecke.Count);
                    foreach (var b in bloecke)
                    {
                        m.Write(b.Pos);
                        m.Write(b.Gepackt);
                        m.Write(b.Roh);
                        m.Write(b.Ungepackt);
                    }
                }
                // The uncompressed directory length goes into the trailer so the reader can check
                // it.
                byte[] verzeichnisRoh = zuMem.ToArray();
                byte[] vPacked;
                // The directory always uses level 19 with a checksum, whatever level the blocks
                // used.
                using (var m = new Compressor(19))
                {
                    m.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter
                        .ZSTD_c_checksumFlag, 1);
                    vPacked = m.Wrap(verzeichnisRoh).ToArray();
                }
                // The directory comes right after the last block, so every block position stays
                // below vPos as the reader requires.
                long vPos = zielStrom.Position;
                zielStrom.Write(vPacked);
                // The trailer is 24 bytes: directory position, stored length, raw length, magic,
                // and a reserved int that the reader skips.
                schreiber.Write(vPos);
                schreiber.Write(vPacked.Length);
                schreiber.Write(verzeichnisRoh.Length);
                schreiber.Write(Magie);
                schreiber.Write(0);
                schreiber.Flush();
            }

            // Only reached on success. The old archive's handle is released so that Move can
            // overwrite the file it reads from.
            alt?.Dispose();     // alte Datei freigeben, bevor sie ersetzt wird
            File.Move(tmp, ziel, true);
            // The raw total covers kept and new entries; skipped files are not included.
            long rohGesamt = verzeichnis.Sum(e => e.Groesse);
            // Returns the raw byte total, the new archive's size on disk, and the list of skipped
            // files.
            return (rohGesamt, new FileInfo(ziel).Length, ausgelassen);
        }
        catch
        {
            // On any failure, including cancellation, the temporary file is removed if possible
            // and the original exception is rethrown; the target file stays unchanged.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }
}
