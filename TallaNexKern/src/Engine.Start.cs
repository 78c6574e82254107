using System.Buffers.Binary;
using System.Text;

namespace TallaNex.Kern;

public static partial class Engine
{
    /// <summary>
    /// GPT-Kopf von 92 Bytes in einem Sektor von <paramref name="s"/> Bytes, mit eigener CRC32.
    /// <paramref name="mein"/> ist die LBA dieses Kopfs, <paramref name="ander"/> die LBA des
    /// anderen Kopfs, <paramref name="erste"/>/<paramref name="letzte"/> die nutzbaren Sektoren
    /// des Gerätes; <paramref name="groesse"/> ist die Eintragsgröße, <paramref name="feldCrc"/>
    /// die CRC32 des Tabellenfelds.
    /// </summary>
    private static byte[] GptKopf(int s, long mein, long ander,
        long erste, long letzte, Guid platte, long feldLba, int anzahl, int groesse, uint feldCrc)
    {
        var k = new byte[s];
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(k, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(8), 0x00010000); // Revision 1.0
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(12), 92);        // Kopfgröße
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(24), (ulong)mein);
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(32), (ulong)ander);
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(40), (ulong)erste);
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(48), (ulong)letzte);
        platte.TryWriteBytes(k.AsSpan(56, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(72), (ulong)feldLba);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(80), (uint)anzahl);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(84), (uint)groesse);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(88), feldCrc);
        KopfCrc(k);
        return k;
    }

    /// <summary>
    /// Was am Anfang liegt: das Dateisystem und seine Seriennummer – ohne zu schreiben.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject StartsektorInfo(IGeraet g, long start)
    {
        int s = g.Sektor;
        var bs = Lies(g, start * s, s);
        var (fs, ort, laenge) = SerienOrt(bs);
        // An unknown file system gives an empty number rather than an exception.
        string nr = fs == "" ? "" :
            laenge == 8 ? BinaryPrimitives.ReadUInt64LittleEndian(bs.AsSpan(ort)).ToString("X16")
                        : BinaryPrimitives.ReadUInt32LittleEndian(bs.AsSpan(ort)).ToString("X8");
        return new System.Text.Json.Nodes.JsonObject { ["fs"] = fs, ["seriennummer"] = nr };
    }

    /// <summary>
    /// Ort der Seriennummer im Partitions-Bootsektor: NTFS 0x48, exFAT 0x64, FAT(32) 0x43/0x27,
    /// immer als Little-Endian-Zahl.
    /// </summary>
    private static (string fs, int ort, int laenge) SerienOrt(byte[] bs)
    {
        if (bs[510] != 0x55 || bs[511] != 0xAA) return ("", 0, 0);
        string oem = Encoding.ASCII.GetString(bs, 3, 8);
        if (oem == "NTFS    ") return ("NTFS", 0x48, 8);
        if (oem == "EXFAT   ") return ("exFAT", 0x64, 4);
        // FAT32 is checked before FAT because its type text at offset 82 sits in a different place
        // from FAT12/16 at 54.
        if (Encoding.ASCII.GetString(bs, 82, 5) == "FAT32") return ("FAT32", 0x43, 4);
        if (Encoding.ASCII.GetString(bs, 54, 3) == "FAT") return ("FAT", 0x27, 4);
        return ("", 0, 0);
    }

    /// <summary>
    /// Seriennummer der Partition am Sektor <paramref name="start"/> setzen – im Bootsektor,
    /// bei exFAT über alle seine zwölf Sektoren mit Prüfsumme neu gerechnet, bei NTFS und FAT32
    /// zusätzlich im Sicherungs-Bootsektor.
    /// </summary>
    public static string SeriennummerSetzen(IGeraet g, long start, long laenge, ulong nr)
    {
        int s = g.Sektor;
        var bs = Lies(g, start * s, s);
        var (fs, ort, l) = SerienOrt(bs);
        void Setze(byte[] p)
        {
            if (l == 8) BinaryPrimitives.WriteUInt64LittleEndian(p.AsSpan(ort), nr);
            else BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(ort), (uint)nr);
        }
        if (fs == "") throw new Exception("Das Dateisystem dieser Partition kennt TallaNex nicht. Die Seriennummer bleibt.");
        // FAT and exFAT store only 32 bits, so a larger number would lose its upper half without
        // an error.
        if (l == 4 && nr > 0xffffffffUL)
            throw new Exception("Bei FAT und exFAT hat die Seriennummer höchstens 8 Stellen.");

        if (fs == "exFAT")
        {
            // Sektor 0 und 12: in beiden Startbereichen stehen die Nummer und die Summe.
            foreach (var rel in new[] { 0L, 12 })
            {
                // Read all twelve sectors at once, because the checksum covers sectors 0 to 10 and
                // is written into sector 11.
                var bl = Lies(g, (start + rel) * s, 12 * s);
                // A backup region that does not start with the exFAT OEM name is left alone
                // instead of being overwritten.
                if (Encoding.ASCII.GetString(bl, 3, 8) != "EXFAT   ") continue;
                Setze(bl);
                ExfatPruefsumme(bl, s);
                Schreib(g, (start + rel) * s, bl);
            }
        }
        else
        {
            Setze(bs); Schreib(g, start * s, bs);
            // The NTFS backup boot sector is the last sector of the partition. The FAT32 backup
            // lies at the relative sector stored at offset 50, which is often 6.
            long? zweit = fs == "NTFS" ? start + laenge - 1
                : fs == "FAT32" ? start + BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(50)) : (long?)null;
            // A FAT32 backup offset of zero would point back at the main boot sector, so only
            // positions beyond the start are written.
            if (zweit is long z && z > start)
            {
                var bl = Lies(g, z * s, s);
                // The copy is changed only if it is recognised as the same file system, so an
                // unrelated sector is never overwritten.
                if (SerienOrt(bl).fs == fs) { Setze(bl); Schreib(g, z * s, bl); }
            }
        }
        g.Sichern();
        return fs;
    }

    /// <summary>Prüfsumme des exFAT-Starts: 32-Bit-Summe über alle Bytes außer 106,107,112.</summary>
    private static void ExfatPruefsumme(byte[] bereich, int s)
    {
        uint sum = 0;
        for (int i = 0; i < 11 * s; i++)
        {
            if (i is 106 or 107 or 112) continue;
            // Rotate the running sum right by one bit, then add the byte, as the exFAT boot
            // checksum defines; the bytes skipped above (volume flags and percent in use) change
            // without changing the checksum.
            sum = ((sum & 1) != 0 ? 0x80000000u : 0) + (sum >> 1) + bereich[i];
        }
        // Sector 11 of each boot region holds only the checksum, repeated in every 4-byte slot;
        // with s = 512 that is 128 copies.
        for (int o = 11 * s; o < 12 * s; o += 4)
            BinaryPrimitives.WriteUInt32LittleEndian(bereich.AsSpan(o), sum);
    }

    /// <summary>Datei mit WriteThrough schreiben und bis auf den Speicher leeren.</summary>
    private static void SicherSchreiben(string pfad, byte[] d)
    {
        using var f = new FileStream(pfad, FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10, FileOptions.WriteThrough);
        f.Write(d);
        f.Flush(true);
    }


    /// <summary>
    /// MBR statt GPT: erstes und letztes MB leeren, dann den Startcode, eine zufällige
    /// Datenträgersignatur und eine aktive Partition im Eintrag 0 vom Typ <paramref name="typ"/>
    /// mit CHS- und LBA-Angaben, abgeschlossen vom Signet 0x55AA.
    /// </summary>
    public static void StickMbr(IGeraet g, long startLba, long sektoren, byte typ)
    {
        int s = g.Sektor;

        var leer = new byte[1 << 20];
        Schreib(g, 0, leer);
        long gesamt = g.Groesse / s;
        // Clear the last megabyte only when the device is larger than one megabyte; this also
        // removes a backup GPT at the end.
        if (gesamt > (1 << 20) / s) Schreib(g, (gesamt - (1 << 20) / s) * s, leer);
        var d = new byte[s];
        LanvedorStartcode.CopyTo(d, 0);
        // The signature is never zero, because Next(1, …) starts at 1.
        BitConverter.TryWriteBytes(d.AsSpan(440), (uint)Random.Shared.Next(1, int.MaxValue));
        var eintrag = d.AsSpan(446, 16);
        eintrag[0] = 0x80; Chs(eintrag[1..], startLba, s);
        eintrag[4] = typ; Chs(eintrag[5..], startLba + sektoren - 1, s);
        // LBA fields are 32-bit, so a start or length beyond 2^32 sectors gets truncated here.
        BitConverter.TryWriteBytes(eintrag[8..], (uint)startLba);
        BitConverter.TryWriteBytes(eintrag[12..], (uint)sektoren);
        d[510] = 0x55; d[511] = 0xAA;
        // Sector 0 is written after clearing, since the clearing write also overwrote it.
        Schreib(g, 0, d);
        g.Sichern();
    }
}
