/*
 * Writes ISO images with Iso.Schreiben and reads them back with DiscUtils' CDReader (with and
 * without Joliet) and UdfReader. Raw sector reads check the structures those readers do not
 * expose: path tables, UDF File Entries and the El Torito catalog. Each test works in its own
 * temporary folder, which is created when the class is constructed and deleted recursively in
 * Dispose. Datei builds a file entry from its length and a stream opener, while a folder is an
 * entry with length 0 and no opener.
 */
using DiscUtils.Iso9660;
using DiscUtils.Udf;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>Iso.Schreiben, zurückgelesen mit DiscUtils: ISO 9660, Joliet, UDF und El Torito.</summary>
public sealed class IsoTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tnx-iso-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The opener returns a new MemoryStream over the same array on every call, so each call starts
    /// reading at the beginning.
    /// </summary>
    static Iso.Eintrag Datei(string pfad, byte[] inhalt) => new(pfad, inhalt.Length, () => new MemoryStream(inhalt));

    /// <summary>
    /// A seeded Random gives the same bytes for the same (n, saat), so the expected content can be
    /// rebuilt later, as with Muster(5000, 1) for the plain ISO name.
    /// </summary>
    static byte[] Muster(int n, int saat) { var b = new byte[n]; new Random(saat).NextBytes(b); return b; }

    static byte[] Lesen(DiscUtils.DiscFileSystem fs, string pfad)
    {
        using var s = fs.OpenFile(pfad, FileMode.Open, FileAccess.Read);
        var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
    }

    /// <summary>
    /// Sector nr starts at byte nr × 2048; ReadExactly throws if the image ends inside that sector.
    /// </summary>
    static byte[] Sektor(Stream fs, long nr) { var b = new byte[2048]; fs.Position = nr * 2048; fs.ReadExactly(b); return b; }

    /// <summary>Liest eine Pfadtabelle des Deskriptors; jeder Eintrag muss auf seinen Ordner zeigen (dessen «.»-Satz).</summary>
    static List<(string, int)> PfadTabelle(Stream fs, int deskriptor, bool joliet)
    {
        // These are ISO 9660 volume descriptor offsets: 132 is the little-endian copy of the path
        // table size, 140 the location of the type L table and 148 that of the big-endian type M
        // table.
        var d = Sektor(fs, deskriptor);
        int laenge = BitConverter.ToInt32(d, 132);
        // Joliet: die Tabelle in großer Bytefolge prüfen
        uint U32(byte[] b, int o) => joliet ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o)) : BitConverter.ToUInt32(b, o);
        // Only one sector is read and cut to the recorded size, so the tables for this small tree
        // are expected to fit in 2048 bytes.
        var t = Sektor(fs, U32(d, joliet ? 148 : 140))[..laenge];
        var liste = new List<(string, int)>();
        // Each record is 8 fixed bytes plus the name, padded to an even length: "DATEN" takes 8 +
        // 5 + 1 = 14 bytes, the root's one-byte name 8 + 1 + 1 = 10, and Joliet "Daten" (10 bytes
        // UCS-2) takes 18 with no pad.
        for (int i = 0; i < laenge; i += 8 + t[i] + (t[i] & 1))
        {
            uint lba = U32(t, i + 2);
            // Parent numbers are 1-based record indexes into the same table, and the root names
            // itself (1).
            int eltern = joliet ? t[i + 6] << 8 | t[i + 7] : BitConverter.ToUInt16(t, i + 6);
            // Bytes 2–5 of a directory's first sector hold the extent of its first record, the "."
            // entry, and must equal the LBA in the table; this is read little-endian because
            // directory records store that copy first.
            Assert.Equal(lba, BitConverter.ToUInt32(Sektor(fs, lba), 2));
            // The root's single zero-byte name is mapped to ""; Joliet names are UCS-2 big-endian,
            // plain ISO names ASCII.
            liste.Add((liste.Count == 0 ? "" : (joliet ? System.Text.Encoding.BigEndianUnicode : System.Text.Encoding.ASCII).GetString(t, i + 8, t[i]), eltern));
        }
        return liste;
    }

    [Fact]
    public void Schreiben_LiestSichMitJolietIsoUndUdfZurueck()
    {
        // Der Aufruf wie Dienst.IsoSchreiben: Einträge mit Öffner, Ordner ohne Öffner
        var dateien = new Dictionary<string, byte[]>
        {
            ["liesmich.txt"] = "Hallo TallaNex"u8.ToArray(),
            ["Daten/groß über drei Sektoren.bin"] = Muster(5000, 1),
            ["Daten/Tief/leer.dat"] = [],
            ["Daten/Tief/ein recht langer Name über 31 Zeichen, eins.txt"] = Muster(2048, 2),
            ["Daten/Tief/ein recht langer Name über 31 Zeichen, zwei.txt"] = Muster(10, 3),
        };
        var eintraege = dateien.Select(d => Datei(d.Key, d.Value))
            .Append(new Iso.Eintrag("Leerer Ordner", 0, null!)).ToList();
        string iso = Path.Combine(dir, "a.iso");
        long zuletzt = 0, gesamt = 0;
        // The two nulls mean no BIOS and no EFI boot file; the callback keeps the last (done,
        // total) pair it received.
        Iso.Schreiben(iso, "Meine Disc", eintraege, null, null, (a, g) => { zuletzt = a; gesamt = g; });
        // The total is file bytes only, 14 + 5000 + 0 + 2048 + 10 = 7072; the folder entry adds
        // nothing.
        Assert.Equal(dateien.Values.Sum(v => (long)v.Length), gesamt);
        Assert.Equal(gesamt, zuletzt);
        Assert.Equal(0, new FileInfo(iso).Length % 2048);

        using var fs = File.OpenRead(iso);
        // With Joliet on, names keep their case, spaces and umlauts.
        using (var jol = new CDReader(fs, true))
        {
            Assert.Equal("Meine Disc", jol.VolumeLabel);
            Assert.True(jol.DirectoryExists(@"\Leerer Ordner"));
            Assert.Empty(jol.GetFileSystemEntries(@"\Leerer Ordner"));
            foreach (var (pfad, inhalt) in dateien)
            {
                var p = @"\" + pfad.Replace('/', '\\');
                Assert.Equal(inhalt.Length, jol.GetFileLength(p));
                Assert.Equal(inhalt, Lesen(jol, p));
            }
            // Counting all files recursively also shows that the folder entry did not turn into a
            // file.
            Assert.Equal(dateien.Count, jol.GetFiles(@"\", "*.*", SearchOption.AllDirectories).Length);
        }
        // Each reader expects the stream at position 0, and the previous reader has moved it.
        fs.Position = 0;
        using (var roh = new CDReader(fs, false))
        {
            // ISO 9660: große Buchstaben, '_' statt fremder Zeichen, gekürzt auf 31 Zeichen mit Endung;
            // zwei gleich gekürzte Namen bekommen eine laufende Nummer.
            Assert.Equal(Muster(5000, 1), Lesen(roh, @"\DATEN\GRO___BER_DREI_SEKTOREN.BIN"));
            // In ordinal order 'R' sorts before '_' at index 25, so the unnumbered name comes
            // first. The test expects the first listed file (eins, 2048 bytes) to keep the 27 + 4
            // character name, while the second drops two stem characters to make room for "_1".
            var tief = roh.GetFiles(@"\DATEN\TIEF").Select(f => f.Split('\\')[^1]).Order(StringComparer.Ordinal).ToArray();
            Assert.Equal(["EIN_RECHT_LANGER_NAME__BER_.TXT", "EIN_RECHT_LANGER_NAME__BE_1.TXT", "LEER.DAT"], tief);
            Assert.Equal(Muster(2048, 2), Lesen(roh, @"\DATEN\TIEF\EIN_RECHT_LANGER_NAME__BER_.TXT"));
        }
        // Die Pfadtabellen (ISO little endian, Joliet big endian): Ordner in Breitenfolge, Eltern vor Kindern
        Assert.Equal([("", 1), ("DATEN", 1), ("LEERER_ORDNER", 1), ("TIEF", 2)], PfadTabelle(fs, 16, false));
        // Here sector 16 is the primary descriptor and 17 the Joliet one; TIEF's parent 2 is the
        // index of DATEN.
        Assert.Equal([("", 1), ("Daten", 1), ("Leerer Ordner", 1), ("Tief", 2)], PfadTabelle(fs, 17, true));
        fs.Position = 0;
        using (var udf = new UdfReader(fs))
        {
            Assert.True(udf.DirectoryExists(@"\Leerer Ordner"));
            foreach (var (pfad, inhalt) in dateien)
                Assert.Equal(inhalt, Lesen(udf, @"\" + pfad.Replace('/', '\\')));
        }
        // Jeder UDF File Entry (Tag 261) erlaubt allen, der Gruppe und dem Besitzer das Lesen.
        var fes = Enumerable.Range(0, (int)(fs.Length / 2048)).Select(n => Sektor(fs, n)).Where(b => BitConverter.ToUInt16(b, 0) == 261).ToList();
        Assert.NotEmpty(fes);
        // The AND keeps only the bits named above, so other permission bits may hold any value.
        Assert.All(fes, b => Assert.Equal(0x1084u, BitConverter.ToUInt32(b, 44) & 0x1084u));
    }

    [Fact]
    public void Schreiben_MitBiosUndEfi_IstStartfaehig()
    {
        var bios = Muster(3000, 4);
        var efi = Muster(1_500_000, 5);
        string iso = Path.Combine(dir, "start.iso");
        // Die Startdateien werden ohne Rücksicht auf Groß- und Kleinschreibung gefunden
        Iso.Schreiben(iso, "START", [Datei("isolinux/isolinux.bin", bios), Datei("EFI/boot/efiboot.img", efi), Datei("x.txt", [1])],
            "ISOLINUX/ISOLINUX.BIN", "efi/BOOT/EFIBOOT.IMG");

        using var fs = File.OpenRead(iso);
        using (var cd = new CDReader(fs, true))
        {
            Assert.True(cd.HasBootImage);
            Assert.Equal(BootDeviceEmulation.NoEmulation, cd.BootEmulation);
            // Der BIOS-Starter liegt als erste Datei; geladen werden ganze 512-Byte-Einheiten
            using var start = cd.OpenBootImage();
            // The boot image covers whole 512-byte units, so 3000 bytes load as six units (3072
            // bytes) and only the first 3000 are compared.
            var geladen = new byte[start.Length];
            start.ReadExactly(geladen);
            Assert.Equal(bios, geladen[..bios.Length]);
            // The EFI file is also an ordinary Joliet file under its original mixed-case path.
            Assert.Equal(efi, Lesen(cd, @"\EFI\boot\efiboot.img"));
        }
        // Der Katalog hat hinter dem BIOS-Eintrag einen letzten Abschnitt für UEFI (Plattform 0xEF)
        var pvd = new byte[2048];
        // In this image sector 17 holds the El Torito boot record: its identifier starts at byte 7
        // and the catalog's sector number sits at byte 71.
        fs.Position = 17 * 2048; fs.ReadExactly(pvd);
        Assert.Equal("EL TORITO SPECIFICATION", System.Text.Encoding.ASCII.GetString(pvd, 7, 23));
        var katalog = new byte[2048];
        fs.Position = BitConverter.ToUInt32(pvd, 71) * 2048L; fs.ReadExactly(katalog);
        // The sixteen 16-bit words of the validation entry must sum to zero modulo 65536.
        Assert.Equal(0, Enumerable.Range(0, 16).Sum(i => BitConverter.ToUInt16(katalog, i * 2)) & 0xFFFF);
        // The catalog is made of 32-byte records: the validation entry at 0, the BIOS default
        // entry at 32, the section header at 64 and its entry at 96.
        Assert.Equal([0x91, 0xEF], katalog[64..66]);
        // 0x88 marks the section entry as bootable.
        Assert.Equal(0x88, katalog[96]);
        // The sector count is in 512-byte units, rounded up: (1,500,000 + 511) / 512 = 2930.
        Assert.Equal((1_500_000 + 511) / 512, BitConverter.ToUInt16(katalog, 96 + 6));
        // Byte 104 is the load address in 2048-byte sectors, and it must point at the EFI file's
        // first bytes.
        fs.Position = BitConverter.ToUInt32(katalog, 96 + 8) * 2048L;
        var efiAnfang = new byte[16]; fs.ReadExactly(efiAnfang);
        Assert.Equal(efi[..16], efiAnfang);
    }

    [Fact]
    public void Schreiben_LehntDoppelteNamenUndFehlendeStartdateiAb()
    {
        string iso = Path.Combine(dir, "f.iso");
        // The two paths differ only in case and still clash.
        var doppelt = Assert.ThrowsAny<Exception>(() => Iso.Schreiben(iso, "X", [Datei("a/b.txt", [1]), Datei("A/B.TXT", [2])], null, null));
        Assert.Contains("Doppelter Name", doppelt.Message);
        // Eine Datei, wo schon ein Ordner gleichen Namens steht, und umgekehrt
        Assert.ThrowsAny<Exception>(() => Iso.Schreiben(iso, "X", [Datei("a/b.txt", [1]), Datei("a", [2])], null, null));
        // The clash between a file and a folder must be refused whichever entry comes first.
        Assert.ThrowsAny<Exception>(() => Iso.Schreiben(iso, "X", [Datei("a", [2]), Datei("a/b.txt", [1])], null, null));
        // A boot file path that matches no entry fails with its own message.
        var start = Assert.ThrowsAny<Exception>(() => Iso.Schreiben(iso, "X", [Datei("a.txt", [1])], "boot/fehlt.bin", null));
        Assert.Contains("Startdatei fehlt", start.Message);
    }
}
