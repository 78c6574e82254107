namespace TallaNex.Kern;

public static partial class Engine
{
    // --- GPT-Typkennungen ------------------------------------------------------------------

    /// <summary>Windows-Wiederherstellungsumgebung.</summary>
    public static readonly Guid GWieder = new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");
    /// <summary>EFI-Systempartition.</summary>
    public static readonly Guid GEfi = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
    /// <summary>Linux-Daten.</summary>
    public static readonly Guid GLinux = new("0FC63DAF-8483-4772-8E79-3D69D8477DE4");
    /// <summary>Linux-Auslagerung.</summary>
    public static readonly Guid GSwap = new("0657FD6D-A4AB-43C4-84E5-0933C84B4F4F");
    /// <summary>Basisdaten (NTFS, FAT, exFAT).</summary>
    public static readonly Guid GDaten = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    /// <summary>Von Microsoft reserviert (MSR).</summary>
    public static readonly Guid GMsr = new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
    /// <summary>Metadaten einer dynamischen Platte (LDM).</summary>
    public static readonly Guid GLdmMeta = new("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");
    /// <summary>Daten einer dynamischen Platte (LDM).</summary>
    public static readonly Guid GLdmDaten = new("AF9B60A0-1431-4F62-BC68-3311714A69AD");

    // --- Tabellen --------------------------------------------------------------------------

    /// <summary>Tabelle der CRC-32 (Polynom 0xEDB88320, wie GPT sie verlangt) für <see cref="Crc32"/>.</summary>
    static readonly uint[] CrcTab = CrcTabelle();

    static uint[] CrcTabelle()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    /// <summary>
    /// Die Großschreibtabelle von exFAT in der gepackten Form: für jedes Zeichen ab 0 sein
    /// Großbuchstabe (UTF-16LE); ein Lauf von Zeichen, die sich selbst abbilden, steht als
    /// 0xFFFF und seine Länge. Engine.ExFatFormatieren legt sie so ab und bildet ihre Prüfsumme.
    /// </summary>
    static readonly byte[] ExFatUpcase = UpcaseTabelle();

    static byte[] UpcaseTabelle()
    {
        var w = new List<ushort>();
        int c = 0;
        while (c <= 0xFFFF)
        {
            // Länge des Laufs ab c, in dem jedes Zeichen auf sich selbst zeigt.
            int lauf = 0;
            while (c + lauf <= 0xFFFF && Gross(c + lauf) == c + lauf) lauf++;
            // Kurze Läufe stehen einzeln da; 0xFFFF selbst kann nur gepackt stehen, weil es sonst
            // als Laufmarke gelesen würde.
            if (lauf > 2 || (lauf > 0 && c + lauf - 1 == 0xFFFF))
            { w.Add(0xFFFF); w.Add((ushort)lauf); c += lauf; continue; }
            for (int i = 0; i < Math.Max(lauf, 1); i++, c++) w.Add((ushort)Gross(c));
        }
        var b = new byte[w.Count * 2];
        for (int i = 0; i < w.Count; i++) { b[2 * i] = (byte)w[i]; b[2 * i + 1] = (byte)(w[i] >> 8); }
        return b;

        // Ersatzzeichen (D800–DFFF) und Zeichen, deren Großbuchstabe außerhalb der ersten Ebene
        // liegt, bleiben wie sie sind.
        static int Gross(int z) => z is >= 0xD800 and <= 0xDFFF ? z : char.ToUpperInvariant((char)z);
    }
}
