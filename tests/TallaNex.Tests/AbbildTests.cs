/*
 * Tests for Abbild. A small ISO is built with Iso.Schreiben and then rewrapped in several ways: as
 * raw 2352-byte Mode 1 sectors, behind a 1000-byte foreign header, as a CUE with a data track and
 * an audio track, or inside a zip archive. For each form, Abbild.Erkennen must report the right
 * kind, sector size and offsets. Abbild.ZuIso or Abbild.ArchivZuIso must then give back exactly
 * the bytes of the original ISO. Every test instance writes into its own temporary folder, which
 * Dispose deletes with all its contents.
 */
using System.IO.Compression;
using DiscUtils.Iso9660;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>Abbild: Erkennen von ISO, Rohsektoren und CUE, Wandlung zum ISO, Archiv zum ISO.</summary>
public sealed class AbbildTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the random folder name keeps tests from seeing
    /// each other's files.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tnx-abbild-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// A patterned, non-zero payload of 300,000 bytes, which takes 147 ISO sectors (300,000 / 2048
    /// = 146.5, rounded up). A conversion that drops or shifts bytes therefore fails the
    /// byte-for-byte comparisons.
    /// </summary>
    static readonly byte[] Inhalt = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7 % 251)).ToArray();

    /// <summary>Ein kleines ISO mit Joliet und UDF, wie Iso.Schreiben es macht.</summary>
    string NeuesIso(string name = "quelle.iso")
    {
        string iso = Path.Combine(dir, name);
        // One file in a subfolder. The stream factory hands out a fresh MemoryStream over the same
        // array each time it is called.
        Iso.Schreiben(iso, "Urlaub 2024", [new Iso.Eintrag("Bilder/strand.raw", Inhalt.Length, () => new MemoryStream(Inhalt))], null, null);
        return iso;
    }

    /// <summary>Das ISO als Rohabbild in Mode 1: Sync, Kopf mit MSF-Adresse, 2048 Nutzbytes, EDC/ECC leer.</summary>
    static byte[] Roh2352(byte[] iso)
    {
        // Only whole 2048-byte sectors are copied. Each becomes 2352 bytes: 12 sync bytes, 4
        // header bytes, 2048 data bytes, then 288 bytes left zero where EDC/ECC would go.
        var roh = new byte[iso.Length / 2048 * 2352];
        // Packs a value from 0 to 99 as binary-coded decimal, e.g. 59 becomes 5·16+9 = 0x59.
        static byte Bcd(int v) => (byte)(v / 10 * 16 + v % 10);
        for (int n = 0; n < iso.Length / 2048; n++)
        {
            // MSF addressing starts two seconds in (2 × 75 frames = 150), so sector 0 gets lba 150
            // and is written as 00:02:00. A minute is 4500 frames (60 × 75).
            int o = n * 2352, lba = n + 150;
            // Sync pattern: one zero byte, ten 0xFF bytes, one zero byte.
            roh[o] = 0; roh.AsSpan(o + 1, 10).Fill(0xFF); roh[o + 11] = 0;
            // Header minute, second and frame in BCD, then mode byte 1.
            roh[o + 12] = Bcd(lba / 4500); roh[o + 13] = Bcd(lba / 75 % 60); roh[o + 14] = Bcd(lba % 75); roh[o + 15] = 1;
            Buffer.BlockCopy(iso, n * 2048, roh, o + 16, 2048);
        }
        return roh;
    }

    [Fact]
    public void Erkennen_Iso_IstDirektMitJolietUndUdf()
    {
        string iso = NeuesIso();
        var i = Abbild.Erkennen(iso);
        // A plain ISO is reported with Direkt set, 2048-byte sectors and no leading header (Kopf
        // 0).
        Assert.Equal(("daten", true, 2048, 0L), (i.Art, i.Direkt, i.Sektor, i.Kopf));
        Assert.Equal("ISO 9660, Joliet, UDF", i.Dateisystem);
        Assert.Equal("Urlaub 2024", i.Bezeichnung);   // aus Joliet, nicht das ASCII-«URLAUB_2024»
        Assert.Equal(new FileInfo(iso).Length / 2048, i.Sektoren);
    }

    [Fact]
    public void Roh2352_WirdErkanntUndZuIsoGewandelt()
    {
        var iso = File.ReadAllBytes(NeuesIso());
        string bin = Path.Combine(dir, "roh.bin");
        File.WriteAllBytes(bin, Roh2352(iso));

        var i = Abbild.Erkennen(bin);
        // For raw sectors the payload starts 16 bytes into each 2352-byte sector, past sync and
        // header, and Direkt is false.
        Assert.Equal(("daten", false, 2352, 16), (i.Art, i.Direkt, i.Sektor, i.DatenOffset));
        Assert.Equal("Urlaub 2024", i.Bezeichnung);
        Assert.Equal(iso.Length / 2048, i.Sektoren);

        string ziel = Path.Combine(dir, "neu.iso");
        var phasen = new List<(string, long, long)>();
        Abbild.ZuIso(i, ziel, (ph, a, g) => phasen.Add((ph, a, g)), CancellationToken.None);
        Assert.Equal(iso, File.ReadAllBytes(ziel));
        // The progress callback records every (phase, done, total) report; the final one must be
        // the umwandeln phase with done equal to total.
        Assert.Equal(("umwandeln", i.Sektoren, i.Sektoren), phasen[^1]);
        // No file named like the target plus .teil may remain after a successful conversion.
        Assert.False(File.Exists(ziel + ".teil"));
    }

    [Fact]
    public void FremderVorspann_WirdPerRastersucheUebersprungen()
    {
        var iso = File.ReadAllBytes(NeuesIso());
        string img = Path.Combine(dir, "vorspann.img");
        // 1000 zero bytes go before the ISO. 1000 is not a multiple of 2048, so the volume
        // descriptors no longer sit on 2048-byte boundaries of the file.
        File.WriteAllBytes(img, [.. new byte[1000], .. iso]);
        var i = Abbild.Erkennen(img);
        // Erkennen must find the ISO at byte 1000 and report that offset as Kopf, with Direkt
        // false.
        Assert.Equal(("daten", false, 1000L), (i.Art, i.Direkt, i.Kopf));
        Abbild.ZuIso(i, Path.Combine(dir, "ohne.iso"), null, CancellationToken.None);
        Assert.Equal(iso, File.ReadAllBytes(Path.Combine(dir, "ohne.iso")));
    }

    [Fact]
    public void Cue_MitDaten_UndMusikspur()
    {
        var iso = File.ReadAllBytes(NeuesIso());
        File.WriteAllBytes(Path.Combine(dir, "disc.bin"), Roh2352(iso));
        // 75 zero sectors of 2352 bytes, which is one second of silent CD audio.
        File.WriteAllBytes(Path.Combine(dir, "musik.bin"), new byte[2352 * 75]);
        // Die CUE nennt die Datei mit fremdem Pfad; gefunden wird sie neben der CUE
        string cue = Path.Combine(dir, "disc.cue");
        File.WriteAllLines(cue, [
            "FILE \"C:\\Irgendwo\\disc.bin\" BINARY", "  TRACK 01 MODE1/2352", "    INDEX 01 00:00:00",
            "FILE \"musik.bin\" BINARY", "  TRACK 02 AUDIO", "    INDEX 01 00:00:00"]);

        var i = Abbild.Erkennen(cue);
        Assert.Equal(("daten", 2352, 16), (i.Art, i.Sektor, i.DatenOffset));
        Assert.Equal(Path.Combine(dir, "disc.bin"), i.Datei);
        Assert.Equal(["daten", "audio"], i.Spuren.Select(s => s.Art));
        // Laenge of the audio track counts sectors: 75.
        Assert.Equal(75, i.Spuren[1].Laenge);
        Assert.Contains("Musikspuren", i.Hinweis);
        // Bytes is the size of both bin files together. The data bin holds iso.Length/2048 sectors
        // of 2352 bytes, i.e. iso.Length plus 304 extra bytes per sector (2352 − 2048). The audio
        // bin adds 2352 × 75 bytes.
        Assert.Equal(iso.Length + 2352 * 75 + iso.Length / 2048 * 304, i.Bytes);
    }

    [Fact]
    public void OhneDateisystem_AudioOderUnbekannt()
    {
        string audio = Path.Combine(dir, "lied.bin");
        // 40 zero sectors of 2352 bytes under a .bin name: no file system is found, and the result
        // is audio with 40 sectors and a single track.
        File.WriteAllBytes(audio, new byte[2352 * 40]);
        var a = Abbild.Erkennen(audio);
        Assert.Equal(("audio", 40L), (a.Art, a.Sektoren));
        Assert.Single(a.Spuren);
        // Ein Musik-Abbild lässt sich nicht zum ISO machen; der Hinweis geht als Fehler hinaus
        var fehler = Assert.ThrowsAny<Exception>(() => Abbild.ZuIso(a, Path.Combine(dir, "x.iso"), null, CancellationToken.None));
        Assert.Equal(a.Hinweis, fehler.Message);

        string fremd = Path.Combine(dir, "fremd.iso");
        // The same bytes count as unbekannt under a .iso name and as archiv under a .zip name, so
        // for these files the extension decides the kind.
        File.WriteAllBytes(fremd, new byte[2352 * 40]);
        Assert.Equal("unbekannt", Abbild.Erkennen(fremd).Art);
        File.Move(fremd, Path.Combine(dir, "fremd.zip"));
        Assert.Equal("archiv", Abbild.Erkennen(Path.Combine(dir, "fremd.zip")).Art);
    }

    [Fact]
    public void ArchivZuIso_BautStartfaehigesIso()
    {
        string zip = Path.Combine(dir, "Paket.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // A zero-filled isolinux/isolinux.bin is enough for the result to carry a boot image,
            // which HasBootImage checks below.
            foreach (var (name, daten) in new[] { ("isolinux/isolinux.bin", new byte[4096]), ("Texte/a.txt", "A"u8.ToArray()) })
                using (var s = z.CreateEntry(name).Open()) s.Write(daten);
            // An entry name ending in a slash is an empty directory in the zip, and the ISO must
            // still contain it.
            z.CreateEntry("Leer/");
        }
        string iso = Path.Combine(dir, "paket.iso");
        var phasen = new HashSet<string>();
        // The returned label is the archive's file name without extension, and the ISO's volume
        // label must match it.
        Assert.Equal("Paket", Abbild.ArchivZuIso(zip, iso, (ph, _, _) => phasen.Add(ph), CancellationToken.None));
        // HashSet order is unspecified, so the phases are sorted before comparing.
        Assert.Equal(["entpacken", "iso"], phasen.Order());

        using var fs = File.OpenRead(iso);
        using var cd = new CDReader(fs, true);
        Assert.Equal("Paket", cd.VolumeLabel);
        Assert.True(cd.HasBootImage);
        Assert.Equal("A"u8.ToArray(), ReadAll(cd, @"\Texte\a.txt"));
        Assert.True(cd.DirectoryExists(@"\Leer"));
        // No extraction folder named with this process id may remain in the TallaNex temp folder.
        Assert.Empty(Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "TallaNex"), $"entpacken-{Environment.ProcessId}-*"));
    }

    [Fact]
    public void ArchivZuIso_EinzelnesAbbildImArchivIstDieDisc()
    {
        var iso = File.ReadAllBytes(NeuesIso());
        string zip = Path.Combine(dir, "verpackt.zip");
        // The zip's only content is a raw 2352-byte image in a subfolder. ArchivZuIso converts
        // that image and returns its Joliet label.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var s = z.CreateEntry("innen/disc.bin").Open())
            s.Write(Roh2352(iso));
        string ziel = Path.Combine(dir, "aus.iso");
        Assert.Equal("Urlaub 2024", Abbild.ArchivZuIso(zip, ziel, null, CancellationToken.None));
        Assert.Equal(iso, File.ReadAllBytes(ziel));
    }

    static byte[] ReadAll(CDReader cd, string p)
    {
        using var s = cd.OpenFile(p, FileMode.Open);
        var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
    }
}
