/*
 * Converts a disk's partition table between MBR and GPT in place, and copies one partition's bytes
 * to another position or device along with a new table entry. Both conversions read the current
 * table with Lesen, build the new structures in byte arrays, write them with Schreib and call
 * Sichern after each group of writes. MBR type bytes are paired with GPT type GUIDs and attribute
 * bits in both directions. Copying streams through Bereich, which reads via LeseQuelle, so byte
 * ranges covered by an Ersatz device are taken from that device instead of the source.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using Werkzeuge;

namespace TallaNex.Kern;

public static partial class Engine
{
    /// <summary>
    /// Builds a GPT from the non-extended MBR entries (logical drives included), sorted by start
    /// LBA so that only the first and last need the bounds checks. Returns the entry count, the
    /// logical count and the new disk GUID.
    /// </summary>
    public static JsonObject MbrNachGpt(IGeraet g)
    {
        var t = Lesen(g);
        if (t.Stil != "MBR") throw new Exception("Die Platte ist schon GPT.");
        int s = g.Sektor;
        long gesamt = g.Groesse / s;
        var liste = t.Eintraege.Where(x => !x.Erweitert).OrderBy(x => x.Start).ToList();
        // The entry array is 128 entries of 128 bytes, 16384 bytes. With 512-byte sectors it fills
        // 32 sectors, so erste is 34 (17408 bytes, the 17 KB in the message) and letzte is gesamt
        // - 34.
        int feldSektoren = 16384 / s;
        long erste = 2 + feldSektoren;
        long letzte = gesamt - 2 - feldSektoren;
        // Above 128 entries, the slice at i * 128 would run past the 16384-byte array.
        if (liste.Count > 128) throw new Exception("Zu viele Partitionen für GPT.");
        if (liste.Count > 0 && liste[0].Start < erste)
            throw new Exception("Die erste Partition beginnt zu weit vorn. Für GPT müssen die ersten 17 KB frei sein.");
        if (liste.Count > 0 && liste[^1].Ende > letzte)
            throw new Exception("Am Ende der Platte fehlt Platz für die Kopie der GPT. Bitte die letzte Partition um 1 MB verkleinern.");

        var feld = new byte[16384];
        for (int i = 0; i < liste.Count; i++)
        {
            var x = liste[i];
            var sp = feld.AsSpan(i * 128, 128);
            (Guid art, ulong attr, string name) = x.MbrTyp switch
            {
                0x27 => (GWieder, 0x8000000000000001UL, "Wiederherstellung"),
                0xEF => (GEfi, 0UL, "EFI system partition"),
                0x83 => (GLinux, 0UL, "Linux"),
                0x82 => (GSwap, 0UL, "Linux swap"),
                0x17 or 0x1B or 0x1C or 0x1E => (GDaten, 0x4000000000000000UL, "Basic data partition"),
                _ => (GDaten, 0UL, "Basic data partition"),
            };
            // Entry layout: type GUID at 0, a fresh unique GUID at 16, first and last LBA at 32
            // and 40 (Ende is inclusive), attributes at 48, and the UTF-16LE name from 56.
            art.TryWriteBytes(sp[..16]);
            Guid.NewGuid().TryWriteBytes(sp.Slice(16, 16));
            BinaryPrimitives.WriteUInt64LittleEndian(sp[32..], (ulong)x.Start);
            BinaryPrimitives.WriteUInt64LittleEndian(sp[40..], (ulong)x.Ende);
            BinaryPrimitives.WriteUInt64LittleEndian(sp[48..], attr);
            var nameBytes = Encoding.Unicode.GetBytes(name);
            // The longest name here is 20 characters, 40 bytes, so it stays inside the entry.
            // Unused entries remain all zero.
            nameBytes.CopyTo(sp[56..]);
        }
        // The CRC covers all 16384 bytes, unused zero entries included, and both headers carry the
        // same value.
        uint feldCrc = Crc32(feld);
        Guid platte = Guid.NewGuid();

        // Header fields: signature, revision 1.0 at 8, header size 92 at 12, own and other header
        // LBA at 24 and 32, usable range at 40 and 48, disk GUID at 56, array LBA at 72, and entry
        // count and size at 80 and 84.
        byte[] Kopf(long mein, long ander, long feldLba)
        {
            var k = new byte[s];
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(k, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(8), 0x00010000);
            BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(12), 92);
            BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(24), (ulong)mein);
            BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(32), (ulong)ander);
            BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(40), (ulong)erste);
            BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(48), (ulong)letzte);
            platte.TryWriteBytes(k.AsSpan(56, 16));
            BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(72), (ulong)feldLba);
            BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(80), 128);
            BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(84), 128);
            BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(88), feldCrc);
            KopfCrc(k);
            return k;
        }
        var feldBytes = new byte[feldSektoren * s];
        feld.CopyTo(feldBytes, 0);
        // The backup array and header at the end go first, then the primary at LBA 1 and 2. The
        // MBR is replaced only after both GPT copies are flushed.
        Schreib(g, (gesamt - 1 - feldSektoren) * s, feldBytes);
        Schreib(g, (gesamt - 1) * s, Kopf(gesamt - 1, 1, gesamt - 1 - feldSektoren));
        Schreib(g, 2L * s, feldBytes);
        Schreib(g, 1L * s, Kopf(1, gesamt - 1, 2));
        g.Sichern();

        // Den MBR jetzt durch einen schützenden ersetzen.
        var neu = t.Mbr.ToArray();
        // All four MBR entries are cleared, so the boot flag at byte 0 stays zero. The one
        // protective entry gets type 0xEE, CHS start bytes 00 02 00 and CHS end FF FF FF.
        neu.AsSpan(446, 64).Clear();
        var schutz = neu.AsSpan(446, 16);
        schutz[1] = 0x00;
        schutz[2] = 0x02;
        schutz[3] = 0x00;
        schutz[4] = 0xEE;
        schutz[5] = 0xFF;
        schutz[6] = 0xFF;
        schutz[7] = 0xFF;
        BinaryPrimitives.WriteUInt32LittleEndian(schutz[8..], 1);
        // The size is clamped to 32 bits. A disk with 5,000,000,000 sectors gets 0xFFFFFFFF.
        BinaryPrimitives.WriteUInt32LittleEndian(schutz[12..], (uint)Math.Min(gesamt - 1, 0xFFFFFFFF));
        Schreib(g, 0, neu);
        g.Sichern();

        return new JsonObject { ["partitionen"] = liste.Count, ["logische"] = liste.Count(x => x.Logisch), ["platte"] = platte.ToString() };
    }

    /// <summary>
    /// Turns a GPT into up to four primary MBR entries. The entry count and every end LBA and
    /// length must fit in 32 bits, because MBR stores them that way.
    /// </summary>
    public static JsonObject GptNachMbr(IGeraet g)
    {
        var t = Lesen(g);
        if (t.Stil != "GPT") throw new Exception("Die Platte ist schon MBR.");
        int s = g.Sektor;
        long gesamt = g.Groesse / s;
        // Die reservierte MSR fällt weg — MBR kennt sie nicht.
        var liste = t.Eintraege.Where(x => x.TypGuid != GMsr).OrderBy(x => x.Start).ToList();
        if (liste.Count > 4) throw new Exception("Für MBR höchstens 4 Partitionen (ohne die reservierte). Bitte erst Partitionen löschen oder zusammenführen.");
        if (liste.Any(x => x.Ende > 0xFFFFFFFF || x.Laenge > 0xFFFFFFFF)) throw new Exception("Bei MBR geht das nur bis 2 TB.");

        var neu = t.Mbr.ToArray();
        neu.AsSpan(446, 64).Clear();
        // Offset 440 holds the disk signature. A zero value is replaced by a random value from 1
        // up.
        if (BinaryPrimitives.ReadUInt32LittleEndian(neu.AsSpan(440)) == 0)
            BinaryPrimitives.WriteUInt32LittleEndian(neu.AsSpan(440), (uint)Random.Shared.Next(1, int.MaxValue));
        for (int i = 0; i < liste.Count; i++)
        {
            var x = liste[i];
            var sp = neu.AsSpan(446 + i * 16, 16);
            string dateisystem = SerienOrt(Lies(g, x.Start * s, s)).fs;
            // GPT type GUIDs with a known MBR byte map directly. Any other type takes its byte
            // from the file system that SerienOrt reports for the partition's first sector.
            sp[4] = x.TypGuid == GWieder ? (byte)0x27
                : x.TypGuid == GEfi ? (byte)0xEF
                : x.TypGuid == GLinux ? (byte)0x83
                : x.TypGuid == GSwap ? (byte)0x82
                : dateisystem == "FAT32" ? (byte)0x0C
                : dateisystem == "FAT" ? (byte)0x0E : (byte)0x07;
            // When GPT attribute bit 62 is set, the data types get 0x10 added. For example, 0x07
            // becomes 0x17 and 0x0C becomes 0x1C, which are the bytes GptTypAusMbr maps back to
            // bit 62.
            if ((x.Attribute & 0x4000000000000000) != 0 && (sp[4] is 0x07 or 0x0C or 0x0E))
                sp[4] |= 0x10;
            BinaryPrimitives.WriteUInt32LittleEndian(sp[8..], (uint)x.Start);
            BinaryPrimitives.WriteUInt32LittleEndian(sp[12..], (uint)x.Laenge);
            // Chs fills the three CHS bytes for the start and inclusive end LBA.
            Chs(sp.Slice(1, 3), x.Start, s);
            Chs(sp.Slice(5, 3), x.Ende, s);
        }
        Schreib(g, 0, neu);
        g.Sichern();
        var leer = new byte[s];
        // Zeroing the primary header at LBA 1 and the backup header in the last sector happens
        // only after the new MBR is flushed. The entry arrays are left in place.
        Schreib(g, 1L * s, leer);
        Schreib(g, (gesamt - 1) * s, leer);
        g.Sichern();
        return new JsonObject { ["partitionen"] = liste.Count, ["msrEntfernt"] = t.Eintraege.Count - liste.Count };
    }

    /// <summary>
    /// Same mapping as the inline switch in MbrNachGpt. PartitionKopieren uses it when an MBR
    /// partition gets a GPT entry.
    /// </summary>
    private static (Guid typ, ulong attr, string name) GptTypAusMbr(byte mbrTyp) => mbrTyp switch
    {
        0x27 => (GWieder, 0x8000000000000001UL, "Wiederherstellung"),
        0xEF => (GEfi, 0UL, "EFI system partition"),
        0x83 => (GLinux, 0UL, "Linux"),
        0x82 => (GSwap, 0UL, "Linux swap"),
        0x17 or 0x1B or 0x1C or 0x1E => (GDaten, 0x4000000000000000UL, "Basic data partition"),
        _ => (GDaten, 0UL, "Basic data partition"),
    };

    /// <summary>
    /// Reads the partition's first sector from g, so it must be given the device that holds the
    /// data.
    /// </summary>
    private static byte MbrTypAusGpt(IGeraet g, Eintrag x)
    {
        string dateisystem = SerienOrt(Lies(g, x.Start * g.Sektor, g.Sektor)).fs;
        byte b = x.TypGuid == GWieder ? (byte)0x27
            : x.TypGuid == GEfi ? (byte)0xEF
            : x.TypGuid == GLinux ? (byte)0x83
            : x.TypGuid == GSwap ? (byte)0x82
            : dateisystem == "FAT32" ? (byte)0x0C
            : dateisystem == "FAT" ? (byte)0x0E : (byte)0x07;
        if ((x.Attribute & 0x4000000000000000) != 0 && b is 0x07 or 0x0C or 0x0E) b |= 0x10;
        return b;
    }

    /// <summary>
    /// Fills z from byte offset off. Each pass reads the longest run served by one device: the
    /// Ersatz device whose range contains off, or else q up to the start of the next Ersatz range.
    /// </summary>
    private static void LeseQuelle(IGeraet q, IReadOnlyList<Ersatz>? ersatz, long off, Span<byte> z)
    {
        while (z.Length > 0)
        {
            int n = z.Length;
            IGeraet g = q;
            long o = off;
            if (ersatz != null)
                foreach (var e in ersatz)
                {
                    long ende = e.StartByte + e.Geraet.Groesse;
                    if (off >= e.StartByte && off < ende)
                    {
                        g = e.Geraet;
                        o = off - e.StartByte;
                        // For example, with an Ersatz at 1000 of size 500, reading 1000 bytes from
                        // 800 takes 200 from q, 500 from the Ersatz at its offset 0, then 300 from
                        // q.
                        n = (int)Math.Min(n, ende - off);
                        break;
                    }
                    if (e.StartByte > off) n = (int)Math.Min(n, e.StartByte - off);
                }
            g.Lesen(o, z[..n]);
            z = z[n..];
            off += n;
        }
    }

    /// <summary>
    /// Copies bytes from source offset von to target offset nach in blocks. erledigt is passed by
    /// reference so that several calls share one running progress total against gesamt.
    /// </summary>
    private static void Bereich(IGeraet q, IReadOnlyList<Ersatz>? ersatz, long von, IGeraet z, long nach, long bytes, Melder melden, CancellationToken abbruch, ref long erledigt, long gesamt)
    {
        int sektor = z.Sektor;
        // The block is a whole number of sectors and at least one sector, even when bytes is
        // smaller than a sector.
        int blockGroesse = (int)Math.Max(sektor, Math.Min(Block, bytes) / sektor * sektor);
        using var puffer = new Ausgerichtet(blockGroesse);
        for (long fertig = 0; fertig < bytes;)
        {
            abbruch.ThrowIfCancellationRequested();
            var n = (int)Math.Min(blockGroesse, bytes - fertig);
            var block = puffer.Memory.Span[..n];
            LeseQuelle(q, ersatz, von + fertig, block);
            z.Schreiben(nach + fertig, block);
            fertig += n;
            erledigt += n;
            // Only the last block can be short, so this flushes and reports after every eighth
            // block and once at the end.
            if (fertig == bytes || fertig / blockGroesse % 8 == 0)
            {
                z.Sichern();
                melden("kopieren", erledigt, gesamt);
            }
        }
    }

    private static void Pruefe(bool ok, string text)
    {
        if (!ok) throw new Exception(text);
    }

    /// <summary>Kopiert eine Partition an eine andere Stelle — mit Tabelleneintrag (und falls verlangt neuer Serie).</summary>
    public static JsonObject PartitionKopieren(IGeraet q, long qStart, IGeraet z, long zStart, bool gleichePlatte, bool neueSerie, IReadOnlyList<Ersatz>? ersatz, Melder melden, CancellationToken abbruch)
    {
        var tq = Lesen(q);
        int s = q.Sektor;
        Pruefe(z.Sektor == s, "Quelle und Ziel haben verschiedene Sektorgrößen. Das Kopieren geht nur bei gleicher Sektorgröße.");
        var x = tq.Eintraege.FirstOrDefault(e => e.Start == qStart) ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        Pruefe(!x.Erweitert, "Eine erweiterte Partition lässt sich nicht als Ganzes kopieren. Bitte die logischen Laufwerke einzeln kopieren.");
        // On the same disk, the source's own entry is part of tz. A target range overlapping the
        // source is therefore rejected too.
        var tz = gleichePlatte ? tq : Lesen(z);
        long zEnde = zStart + x.Laenge - 1;
        Pruefe(zStart >= tz.ErsteLba && zEnde <= tz.LetzteLba, "Das Ziel liegt außerhalb des nutzbaren Bereichs der Platte.");
        // Target range must not overlap any existing entry; zEnde is inclusive.
        foreach (var e in tz.Eintraege) Pruefe(e.Start > zEnde || zStart > e.Ende, "Am Ziel liegt schon eine Partition.");
        int platz = FreierPlatz(tz, zEnde, x.Laenge);

        long gesamt = x.Laenge * s;
        long erledigt = 0;
        Bereich(q, ersatz, x.Start * s, z, zStart * s, gesamt, melden, abbruch, ref erledigt, gesamt);
        // The returned file system name is empty when none is identified, and then no new serial
        // number is written.
        string fs = StartsektorAnpassen(z, zStart, x.Laenge, s);
        string serie = "";
        if (neueSerie && fs != "")
        {
            // NTFS mit 64 Bit, alles andere mit 32.
            var nummer = (ulong)(fs == "NTFS" ? Random.Shared.NextInt64(1, long.MaxValue) : Random.Shared.Next(1, int.MaxValue));
            SeriennummerSetzen(z, zStart, x.Laenge, nummer);
            serie = StartsektorInfo(z, zStart)["seriennummer"]?.ToString() ?? "";
        }
        z.Sichern();
        // Den Typ mitnehmen.
        var (art, attr, name) = tq.Stil == "GPT"
            ? (x.TypGuid, x.Attribute, x.Name)
            : GptTypAusMbr(x.MbrTyp);
        // An MBR target keeps the source byte, or derives one from the GPT source's type and first
        // sector. For GPT targets the byte is 0.
        byte mbrTyp = tz.Stil != "MBR" ? (byte)0 : tq.Stil == "MBR" ? x.MbrTyp : MbrTypAusGpt(q, x);
        // The table entry is written only after the copied data has been flushed.
        EintragSchreiben(z, tz, platz, zStart, zEnde, mbrTyp, art, attr, name);
        z.Sichern();
        return new JsonObject { ["kopiert"] = gesamt, ["start"] = zStart, ["fs"] = fs, ["seriennummer"] = serie };
    }
}
