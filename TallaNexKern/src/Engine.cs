/*
 * Reads and rewrites MBR and GPT partition tables through IGeraet, and moves a partition's data to
 * a new start sector. Lesen parses sector 0 into a Tabelle sorted by start sector. For GPT it also
 * reads the header and entry array and checks both CRC-32 values; for MBR it reads the four slots
 * and the chain of extended boot records. A move goes from Verschieben or Fortsetzen into
 * Ausfuehren, which runs a stored Protokoll through the phases "kopieren" and "tabelle". It first
 * copies block by block, then Setzen rewrites the table entry and StartsektorAnpassen rewrites the
 * boot sector's start field. The log is kept under ProtokollOrdner per disk identifier, so an
 * interrupted move can be picked up again later.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// Lies- und schreibseitige Werkzeuge für Partitionstabellen.
public static partial class Engine
{
    /// <summary>
    /// Upper bound on the copy block size (8 MiB); Ausfuehren lowers it to the partition's byte
    /// length and rounds it down to whole sectors.
    /// </summary>
    const int Block = 8 * 1024 * 1024;

    /// <summary>
    /// Win32 DeviceIoControl, declared for Laenge; SetLastError keeps the Win32 error code
    /// available after a failed call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
    static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle h, uint code,
        nint ein, uint einL, nint aus, uint ausL, out uint n, nint ov);

    /// <summary>
    /// Returns the byte length behind the handle: on Windows the IOCTL writes an 8-byte length
    /// straight into l, whose address is passed as the 8-byte output buffer; off Windows, or when
    /// the call returns false, RandomAccess.GetLength is used instead.
    /// </summary>
    static unsafe long Laenge(Microsoft.Win32.SafeHandles.SafeFileHandle h)
    {
        long l = 0;
        if (OperatingSystem.IsWindows() && DeviceIoControl(h, Hilfen.IOCTL_DISK_GET_LENGTH_INFO, 0, 0, (nint)(&l), 8, out _, 0))
            return l;
        return RandomAccess.GetLength(h);
    }

    // --- Tabelle lesen ---------------------------------------------------------------------

    public static Tabelle Lesen(IGeraet g)
    {
        // Sector 0 is read first and decides the style; every later read is positioned and sized
        // in multiples of the sector size s.
        var s = g.Sektor;
        var t = new Tabelle { Sektor = s, Mbr = Lies(g, 0, s) };
        // Both styles need the 0x55 0xAA signature at bytes 510–511 of sector 0, so a blank disk
        // fails here before any GPT check.
        if (t.Mbr[510] != 0x55 || t.Mbr[511] != 0xAA) throw new Exception("Die Platte hat keine Partitionstabelle.");

        // A GPT disk carries a protective MBR: any of the four 16-byte slots from byte 446 with
        // type byte 0xEE selects the GPT path.
        bool gpt = Enumerable.Range(0, 4).Any(i => t.Mbr[446 + i * 16 + 4] == 0xEE);
        if (gpt)
        {
            t.Stil = "GPT";
            // The primary GPT header is read from LBA 1, i.e. byte offset s.
            t.Kopf = Lies(g, s, s);
            if (Encoding.ASCII.GetString(t.Kopf, 0, 8) != "EFI PART") throw new Exception("Der GPT-Kopf fehlt oder ist beschädigt.");
            int kl = (int)BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(12));
            // The header size from byte 12 must be at least 92 bytes and fit in one sector, so the
            // CRC below never runs past the buffer.
            if (kl < 92 || kl > s) throw new Exception("Der GPT-Kopf ist ungültig.");
            // The CRC is computed on a copy whose own field at byte 16 is zeroed, since that field
            // lies inside the covered range; KopfCrc follows the same rule when writing.
            var tk = t.Kopf.AsSpan(0, kl).ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(tk.AsSpan(16), 0);
            if (Crc32(tk) != BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(16)))
                throw new Exception("Die Prüfsumme des GPT-Kopfes stimmt nicht. TallaNex schreibt nicht auf diese Platte.");
            // Fields taken: backup header LBA at 32, first and last usable LBA at 40 and 48, entry
            // array LBA at 72, entry count at 80, entry size at 84.
            t.ZweitKopfLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(32));
            t.ErsteLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(40));
            t.LetzteLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(48));
            t.FeldLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.Kopf.AsSpan(72));
            t.Anzahl = (int)BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(80));
            t.EintragGroesse = (int)BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(84));
            if (t.EintragGroesse < 128 || t.Anzahl < 1 || t.Anzahl > 1024) throw new Exception("Das GPT-Eintragsfeld ist ungültig.");
            int gesamt = t.Anzahl * t.EintragGroesse;
            // The array is read rounded up to whole sectors: 128 entries of 128 bytes give 16384
            // bytes, i.e. 32 sectors at 512 bytes or (16384+4095)/4096 = 4 sectors at 4096; only
            // the first gesamt bytes enter the CRC.
            t.Feld = Lies(g, t.FeldLba * s, ((gesamt + s - 1) / s) * s);
            if (Crc32(t.Feld.AsSpan(0, gesamt)) != BinaryPrimitives.ReadUInt32LittleEndian(t.Kopf.AsSpan(88)))
                throw new Exception("Die Prüfsumme der GPT-Einträge stimmt nicht. TallaNex schreibt nicht auf diese Platte.");

            // Unused slots (empty type GUID) are skipped, but Platz keeps the slot index so Setzen
            // writes back into the same place in Feld.
            for (int i = 0; i < t.Anzahl; i++)
            {
                var e = t.Feld.AsSpan(i * t.EintragGroesse, t.EintragGroesse);
                var typ = new Guid(e[..16].ToArray());
                if (typ == Guid.Empty) continue;
                // Entry layout: type GUID, unique GUID, first and last LBA (both inclusive),
                // attributes at 48 and a 72-byte UTF-16 name of 36 characters padded with zero
                // characters, which TrimEnd removes.
                t.Eintraege.Add(new Eintrag
                {
                    Platz = i, TypGuid = typ, Id = new Guid(e.Slice(16, 16).ToArray()),
                    Start = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[32..]),
                    Ende = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[40..]),
                    Attribute = BinaryPrimitives.ReadUInt64LittleEndian(e[48..]),
                    Name = Encoding.Unicode.GetString(e.Slice(56, 72)).TrimEnd('\0'),
                });
            }
        }
        else
        {
            t.Stil = "MBR";
            // For MBR the usable range runs from sector 1 to the last whole sector: a
            // 1,000,000,000-byte device with 512-byte sectors has 1953125 sectors, so LetzteLba is
            // 1953124.
            t.ErsteLba = 1;
            t.LetzteLba = g.Groesse / s - 1;
            for (int i = 0; i < 4; i++)
            {
                var z = t.Mbr.AsSpan(446 + i * 16, 16);
                if (z[4] == 0) continue;
                // Each slot holds the boot flag at byte 0 (0x80 means active), the type at 4, and
                // the 32-bit start LBA and sector count at 8 and 12.
                var e = new Eintrag { Platz = i, MbrTyp = z[4], Aktiv = z[0] == 0x80, Start = BinaryPrimitives.ReadUInt32LittleEndian(z[8..]) };
                // Ende is inclusive: start 2048 with 1024000 sectors gives Ende 1026047.
                e.Ende = e.Start + BinaryPrimitives.ReadUInt32LittleEndian(z[12..]) - 1;
                // An entry flagged Erweitert sets HatLogische and stays in the list next to the
                // logical drives read below.
                if (e.Erweitert) t.HatLogische = true;
                t.Eintraege.Add(e);
            }
            // Logische Laufwerke: verkettete EBR-Liste.
            var erw = t.Eintraege.FirstOrDefault(x => x.Erweitert);
            if (erw != null)
            {
                // The walk starts at the extended partition's first sector; gesehen and the limit
                // of 128 stop it on a chain that loops back or runs longer.
                long ebr = erw.Start;
                var gesehen = new HashSet<long>();
                for (int n = 0; n < 128 && gesehen.Add(ebr); n++)
                {
                    var o = Lies(g, ebr * s, s);
                    // A link without the boot signature ends the chain and keeps the drives found
                    // so far.
                    if (o[510] != 0x55 || o[511] != 0xAA) break;
                    // Each EBR uses only its first two slots: a describes the logical drive, w
                    // links to the next EBR.
                    var a = o.AsSpan(446, 16); var w = o.AsSpan(462, 16);
                    // The drive's start is relative to its own EBR: an EBR at 10000 with relative
                    // start 63 and 2000 sectors gives Start 10063 and Ende 12062; logical entries
                    // get Platz -1 and keep their EBR sector.
                    if (a[4] != 0) t.Eintraege.Add(new Eintrag
                    {
                        Platz = -1, Logisch = true, EbrLba = ebr, MbrTyp = a[4],
                        Start = ebr + BinaryPrimitives.ReadUInt32LittleEndian(a[8..]),
                        Ende = ebr + BinaryPrimitives.ReadUInt32LittleEndian(a[8..]) + BinaryPrimitives.ReadUInt32LittleEndian(a[12..]) - 1,
                    });
                    if (w[4] == 0) break;
                    // The next EBR's offset is relative to the start of the extended partition,
                    // not to the current EBR, so erw.Start is added.
                    ebr = erw.Start + BinaryPrimitives.ReadUInt32LittleEndian(w[8..]);
                }
            }
        }
        // Sorting gives callers disk order; the table slot survives in Platz, so list position and
        // slot can differ.
        t.Eintraege.Sort((a, b) => a.Start.CompareTo(b.Start));
        return t;
    }

    /// Start und Ende einer Partition ändern, ohne die Daten davor oder danach anzufassen.
    /// Nur die Tabelle: die Daten der Partition müssen schon am neuen Platz sitzen.
    public static void Setzen(IGeraet g, Tabelle t, Eintrag e, long start, long ende)
    {
        // Only the table is written, then e is updated in memory; callers must check overlap and
        // the usable range beforehand, as Verschieben does.
        var s = t.Sektor;
        if (e.Logisch) throw new Exception("Logische Laufwerke lassen sich noch nicht verschieben.");
        if (t.Stil == "MBR")
        {
            // MBR stores start and length as 32-bit sector counts; with 512-byte sectors that
            // limit is the 2 TB of the message.
            if (start > 0xFFFFFFFFL || ende - start + 1 > 0xFFFFFFFFL)
                throw new Exception("Bei MBR geht das nur bis 2 TB.");
            // The whole MBR sector is rewritten from t.Mbr, so the other slots keep the values
            // Lesen read.
            var z = t.Mbr.AsSpan(446 + e.Platz * 16, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(z[8..], (uint)start);
            BinaryPrimitives.WriteUInt32LittleEndian(z[12..], (uint)(ende - start + 1));
            // The CHS fields at bytes 1–3 and 5–7 are refreshed to agree with the new LBA values.
            Chs(z.Slice(1, 3), start, s); Chs(z.Slice(5, 3), ende, s);
            Schreib(g, 0, t.Mbr);
        }
        else
        {
            // Only start and end LBA in the cached array change; GptFeldSchreiben then recomputes
            // both CRCs and writes both copies.
            var z = t.Feld.AsSpan(e.Platz * t.EintragGroesse);
            BinaryPrimitives.WriteUInt64LittleEndian(z[32..], (ulong)start);
            BinaryPrimitives.WriteUInt64LittleEndian(z[40..], (ulong)ende);
            GptFeldSchreiben(g, t);
        }
        // e changes only after the writes returned, so an exception leaves it at its old values.
        e.Start = start; e.Ende = ende;
        g.Sichern();
    }

    /// <summary>
    /// t.Kopf and t.Feld are the source; the backup header is read fresh, only its array CRC and
    /// header CRC change, and its own array LBA from byte 72 decides where the backup array goes.
    /// </summary>
    static void GptFeldSchreiben(IGeraet g, Tabelle t)
    {
        var s = t.Sektor;
        int gesamt = t.Anzahl * t.EintragGroesse;
        var crc = Crc32(t.Feld.AsSpan(0, gesamt));

        // Erst den zweiten Kopf samt seinem Feld, dann den ersten.
        var zweit = Lies(g, t.ZweitKopfLba * s, s);
        // Without the signature at the backup location, that copy is left untouched and only the
        // primary pair is written.
        if (Encoding.ASCII.GetString(zweit, 0, 8) == "EFI PART")
        {
            long zweitFeldLba = (long)BinaryPrimitives.ReadUInt64LittleEndian(zweit.AsSpan(72));
            Schreib(g, zweitFeldLba * s, t.Feld);
            BinaryPrimitives.WriteUInt32LittleEndian(zweit.AsSpan(88), crc);
            KopfCrc(zweit);
            Schreib(g, t.ZweitKopfLba * s, zweit);
            g.Sichern();
        }
        // Primary array first, then the header at LBA 1 carrying the new array CRC; Lesen
        // validates only this primary pair.
        Schreib(g, t.FeldLba * s, t.Feld);
        BinaryPrimitives.WriteUInt32LittleEndian(t.Kopf.AsSpan(88), crc);
        KopfCrc(t.Kopf);
        Schreib(g, s, t.Kopf);
    }

    /// <summary>
    /// Recomputes the header CRC in place over the length stored at byte 12; the field at 16 is
    /// zeroed first because it lies inside that range.
    /// </summary>
    static void KopfCrc(byte[] k)
    {
        int l = (int)BinaryPrimitives.ReadUInt32LittleEndian(k.AsSpan(12));
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(16), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(16), Crc32(k.AsSpan(0, l)));
    }

    /// <summary>
    /// Encodes an LBA in 3-byte CHS form with 255 heads and 63 sectors per track: LBA 2048 gives
    /// cylinder 0, head 32, sector 2048 mod 63 + 1 = 33, so bytes 32, 33, 0; past cylinder 1023 or
    /// for non-512-byte sectors it writes FE FF FF.
    /// </summary>
    static void Chs(Span<byte> z, long lba, int s)
    {
        long c = lba / (255 * 63);
        if (c > 1023 || s != 512) { z[0] = 0xFE; z[1] = z[2] = 0xFF; return; }
        long k = (lba / 63) % 255, sek = lba % 63 + 1;
        // The 10-bit cylinder is split: its top two bits go into bits 6–7 of the sector byte, the
        // low eight bits into the third byte.
        z[0] = (byte)k; z[1] = (byte)(sek | ((c >> 2) & 0xC0)); z[2] = (byte)(c & 0xFF);
    }

    // Gelesen und geschrieben wird über einen auf die Sektorgröße ausgerichteten Puffer.
    static byte[] Lies(IGeraet g, long o, int n)
    { using var b = new Werkzeuge.Ausgerichtet(n); g.Lesen(o, b.Memory.Span); return b.Memory.Span.ToArray(); }
    /// <summary>
    /// Lies returns a fresh array copied out of the aligned buffer, so callers may change it and
    /// hand it back to Schreib, which copies it into a new aligned buffer of the same length.
    /// </summary>
    static void Schreib(IGeraet g, long o, ReadOnlySpan<byte> d)
    { using var b = new Werkzeuge.Ausgerichtet(d.Length); d.CopyTo(b.Memory.Span); g.Schreiben(o, b.Memory.Span); }

    // --- Prüfsummen ------------------------------------------------------------------------

    public static uint Crc32(ReadOnlySpan<byte> d)
    {
        // Table-driven CRC-32 as GPT uses it: start value all ones, one lookup per byte on the low
        // byte of the running value, final inversion.
        uint c = 0xFFFFFFFF;
        foreach (var b in d) c = CrcTab[(c ^ b) & 0xFF] ^ (c >> 8);
        return ~c;
    }

    // --- Sichern und zurücknehmen ----------------------------------------------------------

    public static string Kennung(IGeraet g)
    {
        // Reads the full table, so it throws on the same disks as Lesen; GPT disks are named by
        // the disk GUID at header byte 56 as 32 hex digits, MBR disks by the 32-bit signature at
        // byte 440 as eight hex digits.
        var t = Lesen(g);
        return t.Stil == "GPT" ? "gpt-" + new Guid(t.Kopf.AsSpan(56, 16).ToArray()).ToString("N")
                               : "mbr-" + BinaryPrimitives.ReadUInt32LittleEndian(t.Mbr.AsSpan(440)).ToString("x8");
    }

    /// <summary>
    /// Collects every verschieben-&lt;kennung&gt;.json in ProtokollOrdner; the kennung is cut from
    /// the file name and passed to Protokoll.Laden, a missing folder gives an empty list, and files
    /// that throw or load as null are left out.
    /// </summary>
    public static List<JsonObject> OffeneProtokolle()
    {
        var liste = new List<JsonObject>();
        if (!Directory.Exists(ProtokollOrdner)) return liste;
        foreach (var datei in Directory.GetFiles(ProtokollOrdner, "verschieben-*.json"))
        {
            var kennung = Path.GetFileNameWithoutExtension(datei)["verschieben-".Length..];
            try { var p = Protokoll.Laden(kennung); if (p != null) liste.Add(p.AlsJson()); } catch { /* Datei beschädigt — übergehen */ }
        }
        return liste;
    }

    /// <summary>
    /// typ is the GUID string for GPT and two uppercase hex digits of the MBR type otherwise;
    /// logical drives appear with platz -1.
    /// </summary>
    public static JsonObject AlsJson(Tabelle t) => new JsonObject
    {
        ["stil"] = t.Stil, ["sektor"] = t.Sektor,
        ["ersteLba"] = t.ErsteLba, ["letzteLba"] = t.LetzteLba,
        ["eintraege"] = new JsonArray(t.Eintraege.Select(e => (JsonNode)new JsonObject
        {
            ["platz"] = e.Platz, ["start"] = e.Start, ["ende"] = e.Ende,
            ["typ"] = t.Stil == "GPT" ? e.TypGuid.ToString() : e.MbrTyp.ToString("X2"),
            ["name"] = e.Name,
        }).ToArray()),
    };

    /// <summary>
    /// The machine-wide application data folder is used, so all users on the machine see the same
    /// pending moves.
    /// </summary>
    public static string ProtokollOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TallaNex", "Engine");

    // --- Verschieben -----------------------------------------------------------------------

    /// Verschiebt eine Partition: Daten umkopieren, dann Tabelle und Dateisystem anpassen.
    /// Bricht der Lauf ab, lässt er sich über das gespeicherte Protokoll fortsetzen.
    public static JsonObject Verschieben(IGeraet g, long alterStart, long neuerStart, string kennung, Melder melden, CancellationToken abbruch)
    {
        // Every check happens before the first write: the partition must still start at alterStart
        // in a freshly read table, be neither extended nor logical, fit the usable range and
        // overlap no other entry.
        var t = Lesen(g);
        var e = t.Eintraege.FirstOrDefault(x => x.Start == alterStart)
            ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        if (e.Erweitert) throw new Exception("Eine erweiterte Partition lässt sich noch nicht verschieben.");
        if (e.Logisch) throw new Exception("Logische Laufwerke lassen sich noch nicht verschieben.");
        // Equal positions return at once with verschoben 0 and no log.
        if (neuerStart == alterStart) return new JsonObject { ["verschoben"] = 0 };

        // 1000 sectors moved to 5000 give neuesEnde 5999, which must stay inside
        // ErsteLba..LetzteLba.
        long neuesEnde = neuerStart + e.Laenge - 1;
        if (neuerStart < t.ErsteLba || neuesEnde > t.LetzteLba) throw new Exception("Das Ziel liegt außerhalb des nutzbaren Bereichs der Platte.");
        // Ranges are inclusive; the partition itself is excluded, so a target overlapping its own
        // old range is allowed and handled by the copy order in Ausfuehren.
        foreach (var x in t.Eintraege) if (!ReferenceEquals(x, e) && x.Start <= neuesEnde && neuerStart <= x.Ende)
            throw new Exception("Am Ziel liegt schon eine andere Partition.");
        // A new move is refused while a log for the same kennung is pending.
        if (Protokoll.Laden(kennung) != null) throw new Exception("Auf dieser Platte wurde ein Verschieben unterbrochen. Bitte zuerst fortsetzen.");

        var p = new Protokoll { Kennung = kennung, Alt = alterStart, Neu = neuerStart, Laenge = e.Laenge, Sektor = t.Sektor, Phase = "kopieren" };
        // The log is stored before any data moves, so from here on an interruption shows up in
        // Unterbrochen and OffeneProtokolle.
        p.Speichern();
        return Ausfuehren(g, p, melden, abbruch);
    }

    public static JsonObject Fortsetzen(IGeraet g, string kennung, Melder melden, CancellationToken abbruch)
    {
        // Resumes solely from the stored log; the table is reread only in the table phase.
        var p = Protokoll.Laden(kennung) ?? throw new Exception("Es gibt kein unterbrochenes Verschieben.");
        return Ausfuehren(g, p, melden, abbruch);
    }

    public static JsonObject? Unterbrochen(string kennung) => Protokoll.Laden(kennung)?.AlsJson();

    static JsonObject Ausfuehren(IGeraet g, Protokoll p, Melder melden, CancellationToken abbruch)
    {
        // The log's sector values become bytes here; gesamt, versatz, Erledigt and lesen are all
        // byte offsets within the partition.
        int s = p.Sektor;
        long gesamt = p.Laenge * s;
        long versatz = Math.Abs(p.Neu - p.Alt) * s;
        // 2048 sectors of 512 bytes give gesamt 1 MiB, so block becomes 1 MiB instead of 8 MiB;
        // rounding down keeps blocks whole sectors.
        int block = (int)Math.Min(Block, gesamt);
        block = block / s * s;
        bool rueckwaerts = p.Neu < p.Alt;
        // Überlappen Alt und Neu innerhalb eines Blocks, wird jeder Block vor dem Schreiben sicher abgelegt.
        bool ueberlappt = versatz < block;
        using var puffer = new Werkzeuge.Ausgerichtet(block);
        var speicher = puffer.Memory;

        // Erst kopieren (die Partitionstabelle bleibt unangetastet: ein Abbruch hier ist folgenlos),
        // dann erst die Tabelle und das Dateisystem umschreiben.
        if (p.Phase == "kopieren")
        {
            // Fällt der Strom zwischen "Block gesichert" und "Block geschrieben", holt der nächste
            // Lauf den alten Inhalt hier ab, bevor derselbe Block nochmal kopiert wird.
            if (p.Sicherung >= 0 && File.Exists(p.DatenDatei))
            {
                var gesichert = File.ReadAllBytes(p.DatenDatei);
                // The backup counts only if its first eight bytes match p.Sicherung. Backups exist
                // only when versatz is below one block, and then progress is saved after every
                // block. The saved Erledigt therefore stops just before this block, and adding its
                // length continues right after it.
                if (gesichert.Length > 8 && BinaryPrimitives.ReadInt64LittleEndian(gesichert) == p.Sicherung)
                {
                    Schreib(g, p.Neu * s + p.Sicherung, gesichert.AsSpan(8));
                    g.Sichern();
                    p.Erledigt += gesichert.Length - 8;
                }
                // Sicherung is cleared and saved either way, so the same backup is never replayed
                // twice.
                p.Sicherung = -1; p.Speichern();
            }
            while (p.Erledigt < gesamt)
            {
                abbruch.ThrowIfCancellationRequested();
                // The last block can be shorter: 20 MiB with 8 MiB blocks gives n = 8, 8, 4 MiB,
                // and when copying from the end lesen runs 12 MiB, 4 MiB, 0.
                int n = (int)Math.Min(block, gesamt - p.Erledigt);
                // Beim Verschieben nach vorn von vorn kopieren, sonst von hinten: so wird kein Teil
                // des Alt-Bereichs überschrieben, bevor er gelesen ist.
                long lesen = rueckwaerts ? p.Erledigt : gesamt - p.Erledigt - n;
                var span = speicher.Span.Slice(0, n);
                g.Lesen(p.Alt * s + lesen, span);
                if (ueberlappt)
                {
                    // Der Block wird vorher gesichert: die ersten 8 Bytes der Sicherung sind der
                    // Bereichsbeginn, der Rest die gelesenen Daten.
                    var sicherung = new byte[8 + n];
                    BinaryPrimitives.WriteInt64LittleEndian(sicherung, lesen);
                    span.CopyTo(sicherung.AsSpan(8));
                    // Backup file and log entry are stored before the target write, because with
                    // overlap that write can overwrite source bytes of this very block.
                    SicherSchreiben(p.DatenDatei, sicherung);
                    p.Sicherung = lesen; p.Speichern();
                }
                // Source and target use the same offset lesen; only the partition start differs.
                g.Schreiben(p.Neu * s + lesen, span);
                p.Erledigt += n;
                // Only reset in memory; with a move distance of four blocks or more the log is
                // saved every fourth block, so after a crash up to four blocks are simply copied
                // again, which is harmless because their source is still intact.
                p.Sicherung = -1;
                // Den Fortschritt bei weniger als vier Blöcken Abstand nach jedem Block, sonst alle vier Blöcke und am Ende sichern:
                // sonst läse ein erneutes Kopieren Quellblöcke, die spätere Blöcke schon überschrieben haben.
                if (versatz < 4L * block || p.Erledigt == gesamt || p.Erledigt / block % 4 == 0)
                { g.Sichern(); p.Speichern(); }
                melden("kopieren", p.Erledigt, gesamt);
            }
            g.Sichern();
            // Only after the last block and a final g.Sichern does the log enter the table phase,
            // so a resume will not copy again.
            p.Phase = "tabelle"; p.Speichern();
        }

        if (p.Phase == "tabelle")
        {
            // The table is not part of the log, so it is read again from disk.
            var t = Lesen(g);
            // Angekommen schon (der Lauf ist beim Tabellenschritt unterbrochen und wird nur fortgesetzt)?
            var e = t.Eintraege.FirstOrDefault(x => x.Start == p.Alt) ?? t.Eintraege.FirstOrDefault(x => x.Start == p.Neu)
                ?? throw new Exception("Die Partition ist in der Tabelle nicht mehr zu finden.");
            // Setzen runs only while the entry still sits at Alt, and StartsektorAnpassen compares
            // before writing, so repeating this phase writes nothing twice.
            if (e.Start != p.Neu) Setzen(g, t, e, p.Neu, p.Neu + p.Laenge - 1);
            StartsektorAnpassen(g, p.Neu, p.Laenge, s);
            g.Sichern();
            melden("tabelle", gesamt, gesamt);
        }

        // Deleting the log ends the move; until then Fortsetzen can repeat the table phase.
        p.Loeschen();
        return new JsonObject { ["verschoben"] = gesamt, ["von"] = p.Alt, ["nach"] = p.Neu };
    }

    /// Trägt den neuen Startsektor in den Boot-Sektor des Dateisystems ein (NTFS und FAT an Byte 28,
    /// exFAT an Byte 64), samt dessen Sicherungskopie. Liefert den erkannten Dateisystemtyp oder "".
    public static string StartsektorAnpassen(IGeraet g, long start, long laenge, int s)
    {
        // Reads the boot sector at the new start, so the data must already be there; without 0x55
        // 0xAA nothing changes and "" is returned.
        var boot = Lies(g, start * s, s);
        if (boot[510] != 0x55 || boot[511] != 0xAA) return "";
        // NTFS and exFAT are recognised by the 8-byte OEM name at byte 3, FAT by type strings at
        // byte 82 or 54.
        var oem = Encoding.ASCII.GetString(boot, 3, 8);
        // The 32-bit hidden-sectors field of NTFS and FAT cannot hold starts above 2^32 - 1, so
        // the value is capped there.
        uint sektor = (uint)Math.Min(start, 0xFFFFFFFFL);
        if (oem == "NTFS    ")
        {
            // Each copy is written only if its field differs, so a repeated call writes nothing.
            if (BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(28)) != sektor)
            { BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(28), sektor); Schreib(g, start * s, boot); }
            // Die Sicherung des Boot-Sektors liegt im letzten Sektor der Partition.
            long sicherung = (start + laenge - 1) * s;
            var kopie = Lies(g, sicherung, s);
            if (Encoding.ASCII.GetString(kopie, 3, 8) == "NTFS    " && BinaryPrimitives.ReadUInt32LittleEndian(kopie.AsSpan(28)) != sektor)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(kopie.AsSpan(28), sektor);
                Schreib(g, sicherung, kopie);
            }
            return "NTFS";
        }
        if (oem == "EXFAT   ")
        {
            // exFAT has a 12-sector main boot region at the partition start and a backup region
            // right after; each is read whole because its checksum covers the region.
            foreach (long rel in new long[] { 0, 12 })
            {
                var b = Lies(g, (start + rel) * s, 12 * s);
                if (Encoding.ASCII.GetString(b, 3, 8) != "EXFAT   ") continue;
                // The 64-bit partition offset at byte 64 holds the full start; changing it changes
                // the region's checksum, so ExfatPruefsumme(b, s) runs before writing back.
                if ((long)BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(64)) != start)
                {
                    BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(64), (ulong)start);
                    ExfatPruefsumme(b, s);
                    Schreib(g, (start + rel) * s, b);
                }
            }
            return "exFAT";
        }
        // "FAT32" at byte 82 marks FAT32; otherwise "FAT" at byte 54 is required, and anything
        // else returns "" untouched.
        bool fat32 = Encoding.ASCII.GetString(boot, 82, 5) == "FAT32";
        if (!fat32 && Encoding.ASCII.GetString(boot, 54, 3) != "FAT") return "";
        if (BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(28)) != sektor)
        { BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(28), sektor); Schreib(g, start * s, boot); }
        if (fat32)
        {
            // FAT32 nennt an Byte 50 den Sektor der Boot-Sektor-Sicherung; dort steht der
            // Startsektor ebenfalls an Byte 28.
            ushort sicherung = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(50));
            // Only backup positions 1–31 are used; 0 means none and larger values are ignored.
            if (sicherung > 0 && sicherung < 32)
            {
                var kopie = Lies(g, (start + sicherung) * s, s);
                if (Encoding.ASCII.GetString(kopie, 82, 5) == "FAT32" && BinaryPrimitives.ReadUInt32LittleEndian(kopie.AsSpan(28)) != sektor)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(kopie.AsSpan(28), sektor);
                    Schreib(g, (start + sicherung) * s, kopie);
                }
            }
            return "FAT32";
        }
        // On this FAT path only the main boot sector is adjusted.
        return "FAT";
    }
}
