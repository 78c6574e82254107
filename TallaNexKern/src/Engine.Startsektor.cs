using System.Buffers.Binary;

namespace TallaNex.Kern;

public static partial class Engine
{
    /// <summary>
    /// Liest aus dem ersten Sektor einer Partition, was ihr Dateisystem über sich sagt: den Namen
    /// (NTFS, exFAT, FAT32, FAT), den Startsektor, den es für sich selbst eingetragen hat, und
    /// seine Länge in Sektoren. null, wenn der Sektor kein bekannter Bootsektor ist oder nicht
    /// zur Sektorgröße <paramref name="sektorgroesse"/> passt.
    /// </summary>
    static (string fs, long start, long sektoren)? Startsektor(byte[] bootsektor, int sektorgroesse)
    {
        var b = bootsektor;
        if (b.Length < 512) return null;
        var (fs, _, _) = SerienOrt(b);
        if (fs == "") return null;
        if (fs == "exFAT")
        {
            // exFAT nennt die Sektorgröße als Zweierpotenz an Byte 108, Start und Länge 64-bittig.
            if (b[108] > 12 || 1 << b[108] != sektorgroesse) return null;
            return (fs, (long)BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(64)),
                (long)BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(72)));
        }
        if (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(11)) != sektorgroesse) return null;
        long start = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(28));
        if (fs == "NTFS") return (fs, start, (long)BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(40)));
        // FAT: die 16-Bit-Zahl an Byte 19, bei 0 die 32-Bit-Zahl an Byte 32.
        long zahl = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(19));
        if (zahl == 0) zahl = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(32));
        return (fs, start, zahl);
    }
}
