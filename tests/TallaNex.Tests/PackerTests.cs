/*
 * Runs Packer through its own Glxb format, ZIP, tar.gz and 7z, and checks that Archiv.Entpacken
 * and Packer.Entpacken refuse entries that lead outside the target. Each test builds its source
 * files with Datei in a fresh temporary folder, which Dispose removes. Results are compared as
 * trees through Baum, which maps each relative path to its Base64 content or to "/" for a folder,
 * so names, nesting, empty files and empty folders all count. The 7z test points ProgramFiles at a
 * folder holding a link to the system 7z and restores the variable afterwards.
 */
using System.IO.Compression;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>Packer mit Glxb und ZIP: packen, auflisten, entpacken, hinzufügen, entfernen; Archiv.Entpacken und sein Pfadschutz.</summary>
public sealed class PackerTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tnx-packer-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// 100,000 random bytes from a fixed seed, reused as payload that will not compress.
    /// </summary>
    static readonly byte[] Zufall = Bytes(100_000, 1);
    static byte[] Bytes(int n, int saat) { var b = new byte[n]; new Random(saat).NextBytes(b); return b; }

    string Datei(string rel, byte[] inhalt)
    {
        var p = Path.Combine(dir, rel);
        // Missing parent folders are created first, so one call handles nested paths such as
        // q/Projekt/Unter/b.bin.
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, inhalt);
        return p;
    }

    /// <summary>Alle Dateien und Ordner unter einem Ordner, relativ mit '/', Dateien mit Inhalt.</summary>
    static SortedDictionary<string, string> Baum(string ordner) => new(
        Directory.GetFileSystemEntries(ordner, "*", SearchOption.AllDirectories).ToDictionary(
            p => Path.GetRelativePath(ordner, p).Replace('\\', '/'),
            p => File.Exists(p) ? Convert.ToBase64String(File.ReadAllBytes(p)) : "/"), StringComparer.Ordinal);

    [Theory]
    [InlineData("glxb")]
    [InlineData("zip")]
    public void Packen_Auflisten_Entpacken_Hinzu_Entfernen(string fmt)
    {
        Datei("q/Projekt/a.txt", "alpha"u8.ToArray());
        Datei("q/Projekt/Unter/b.bin", Zufall);
        Datei("q/Projekt/Unter/leer.dat", []);
        Directory.CreateDirectory(Path.Combine(dir, "q/Projekt/LeerOrdner"));
        string einzeln = Datei("q/einzeln.txt", "eins"u8.ToArray());
        var zeit = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(einzeln, zeit);
        string archiv = Path.Combine(dir, "archiv." + fmt);

        // The folder path ends in a separator, and the archive still keeps Projekt as its top
        // entry. roh counts raw file bytes, gepackt is the archive's size and nicht lists what was
        // not packed.
        var (roh, gepackt, nicht) = Packer.Packen(archiv, fmt, 2, [Path.Combine(dir, "q/Projekt") + "/", einzeln], null, CancellationToken.None);
        // The raw size covers the three non-empty files: 5 + 100,000 + 4 = 100,009 bytes.
        Assert.Equal((5L + Zufall.Length + 4, new FileInfo(archiv).Length), (roh, gepackt));
        Assert.Empty(nicht);
        // No temporary .glxneu file may be left next to the archive.
        Assert.False(File.Exists(archiv + ".glxneu"));
        // Packing onto an existing archive path must fail.
        Assert.ThrowsAny<Exception>(() => Packer.Packen(archiv, fmt, 2, [einzeln], null, CancellationToken.None));

        var (format, eintraege, aendern) = Packer.Inhalt(archiv);
        // aendern is true: both formats allow adding and removing.
        Assert.Equal((fmt, true), (format, aendern));
        // Folders are listed as entries of their own, including the empty LeerOrdner.
        Assert.Equal(["Projekt", "Projekt/LeerOrdner", "Projekt/Unter", "Projekt/Unter/b.bin", "Projekt/Unter/leer.dat", "Projekt/a.txt", "einzeln.txt"],
            eintraege.Select(e => e.Pfad).Order(StringComparer.Ordinal));
        Assert.Equal(Zufall.Length, eintraege.Single(e => e.Pfad == "Projekt/Unter/b.bin").Groesse);
        Assert.True(eintraege.Single(e => e.Pfad == "Projekt/LeerOrdner").Ordner);

        // Alles entpacken: derselbe Baum wie die Quelle
        string ganz = Path.Combine(dir, "ganz");
        // A null selection with an empty base extracts everything, and the return value lists the
        // top-level items created.
        var oben = Packer.Entpacken(archiv, ganz, null, "", null, CancellationToken.None);
        Assert.Equal(Baum(Path.Combine(dir, "q")), Baum(ganz));
        Assert.Equal([Path.Combine(ganz, "Projekt"), Path.Combine(ganz, "einzeln.txt")], oben.Order(StringComparer.Ordinal));
        // Glxb gibt jeder Datei ihre Zeit zurück
        if (fmt == "glxb") Assert.Equal(zeit, File.GetLastWriteTimeUtc(Path.Combine(ganz, "einzeln.txt")));

        // Hinzu: eine neue Datei mitten hinein, eine gleichnamige ersetzt die alte
        Datei("neu/c.txt", "neu"u8.ToArray());
        Datei("neu/a.txt", "ALPHA2"u8.ToArray());
        // Hinzu returns what it could not add, so empty means c.txt went into Projekt/Unter.
        Assert.Empty(Packer.Hinzu(archiv, [Path.Combine(dir, "neu/c.txt")], "Projekt/Unter", 1, null, CancellationToken.None));
        // This a.txt replaces the old one in Projekt, which is why the later extraction reads
        // ALPHA2.
        Assert.Empty(Packer.Hinzu(archiv, [Path.Combine(dir, "neu/a.txt")], "Projekt", 1, null, CancellationToken.None));
        // Entfernen eines Ordners nimmt seinen Inhalt mit
        Packer.Entfernen(archiv, ["Projekt/Unter"], CancellationToken.None);
        // Removing Projekt/Unter also took b.bin, leer.dat and the newly added c.txt.
        Assert.Equal(["Projekt", "Projekt/LeerOrdner", "Projekt/a.txt", "einzeln.txt"],
            Packer.Inhalt(archiv).eintraege.Select(e => e.Pfad).Order(StringComparer.Ordinal));

        // Eine Auswahl mit Basisordner: der Basisordner fällt im Ziel weg
        string teil = Path.Combine(dir, "teil");
        // Selecting Projekt with base Projekt strips that prefix, so its children land directly in
        // teil.
        Packer.Entpacken(archiv, teil, ["Projekt"], "Projekt", null, CancellationToken.None);
        Assert.Equal(new SortedDictionary<string, string>(StringComparer.Ordinal)
            { ["LeerOrdner"] = "/", ["a.txt"] = Convert.ToBase64String("ALPHA2"u8) }, Baum(teil));
    }

    [Fact]
    public void Glxb_UeberBlockgrenzen_BleibtBeimAendernLesbar()
    {
        // Zufall ist nicht packbar (Block bleibt roh), die Wiederholung danach schon
        var gross = new byte[Glxb.BlockGroesse + 1_000_000];
        // The first BlockGroesse − 10 bytes are random; the i % 13 pattern then runs across the
        // block boundary and compresses.
        new Random(2).NextBytes(gross.AsSpan(0, Glxb.BlockGroesse - 10));
        for (int i = Glxb.BlockGroesse - 10; i < gross.Length; i++) gross[i] = (byte)(i % 13);
        string g = Datei("q/gross.bin", gross);
        string archiv = Path.Combine(dir, "a.glxb");
        long gemeldet = 0;
        // Level 1; the callback keeps the latest count of bytes done.
        Packer.Packen(archiv, "glxb", 1, [g, Datei("q/klein.txt", "k"u8.ToArray())], (a, _) => gemeldet = a, CancellationToken.None);
        // The final progress counts all raw bytes: gross plus the single byte of klein.txt.
        Assert.Equal(gross.Length + 1L, gemeldet);
        // This can only hold if the repeating tail was compressed.
        Assert.True(new FileInfo(archiv).Length < gross.Length);

        // Neu Hinzugefügtes beginnt hinter den übernommenen Blöcken an einer Blockgrenze
        Packer.Hinzu(archiv, [Datei("n/dazu.txt", "dazu"u8.ToArray())], "", 1, null, CancellationToken.None);
        using (var a = Glxb.Oeffnen(archiv))
            Assert.Equal(0, a.Eintraege.Single(e => e.Pfad == "dazu.txt").Start % Glxb.BlockGroesse);
        Packer.Entfernen(archiv, ["klein.txt"], CancellationToken.None);

        string aus = Path.Combine(dir, "aus");
        Packer.Entpacken(archiv, aus, null, "", null, CancellationToken.None);
        // The large file is compared in full, across the block boundary, after both the add and
        // the removal.
        Assert.Equal(gross, File.ReadAllBytes(Path.Combine(aus, "gross.bin")));
        Assert.Equal("dazu", File.ReadAllText(Path.Combine(aus, "dazu.txt")));
        Assert.False(File.Exists(Path.Combine(aus, "klein.txt")));
    }

    [Fact]
    public void Glxb_BeschaedigterBlockWirdErkannt()
    {
        string archiv = Path.Combine(dir, "b.glxb");
        // 50,000 zero bytes compress well, so the first block is stored packed.
        Packer.Packen(archiv, "glxb", 2, [Datei("q/text.txt", new byte[50_000])], null, CancellationToken.None);
        var b = File.ReadAllBytes(archiv);
        b[20] ^= 0xFF;   // im ersten (gepackten) Block, hinter dem 16-Byte-Kopf
        File.WriteAllBytes(archiv, b);
        // One flipped byte in packed data must be caught on extraction, with "beschädigt" in the
        // message.
        var f = Assert.ThrowsAny<Exception>(() => Packer.Entpacken(archiv, Path.Combine(dir, "aus"), null, "", null, CancellationToken.None));
        Assert.Contains("beschädigt", f.Message);
        // An archive missing its last byte must already fail when it is opened.
        File.WriteAllBytes(archiv, b[..^1]);
        Assert.Contains("beschädigt", Assert.ThrowsAny<Exception>(() => Glxb.Oeffnen(archiv)).Message);
    }

    [Fact]
    public void TarGz_AuflistenUndEntpacken()
    {
        Datei("q/Projekt/a.txt", "alpha"u8.ToArray());
        Datei("q/Projekt/Unter/b.bin", Zufall);
        string tgz = Path.Combine(dir, "p.tar.gz");
        // Built with .NET's TarWriter over GZipStream in ustar format.
        using (var gz = new GZipStream(File.Create(tgz), CompressionLevel.Fastest))
        using (var tar = new System.Formats.Tar.TarWriter(gz, System.Formats.Tar.TarEntryFormat.Ustar))
            foreach (var rel in new[] { "Projekt/a.txt", "Projekt/Unter/b.bin" })
                tar.WriteEntry(Path.Combine(dir, "q", rel), rel);
        Assert.Contains("Projekt/Unter/b.bin", Packer.Inhalt(tgz).eintraege.Select(e => e.Pfad));
        string ganz = Path.Combine(dir, "ganz");
        Archiv.Entpacken(tgz, ganz, (_, _) => { }, CancellationToken.None);
        // The tree must match even though the tar holds no folder entries, so extraction has to
        // create Projekt and Projekt/Unter itself.
        Assert.Equal(Baum(Path.Combine(dir, "q")), Baum(ganz));
        string teil = Path.Combine(dir, "teil");
        // With an empty base, the selected folder keeps its full path under teil.
        Packer.Entpacken(tgz, teil, ["Projekt/Unter"], "", null, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(teil, "Projekt", "Unter", "b.bin")));
    }

    [Fact]
    public void SiebenZip_EntfernenNurGewaehltes_AbbruchBeimHinzufuegenBehaeltArchiv()
    {
        // 7-Zip, wie unter Windows in %ProgramFiles%\7-Zip\7z.exe gesucht: hier Debians 7z
        File.CreateSymbolicLink(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "pf", "7-Zip")).FullName, "7z.exe"), "/usr/bin/7z");
        string? vorher = Environment.GetEnvironmentVariable("ProgramFiles");
        // This variable is process-wide, and finally restores the previous value even when a check
        // fails.
        Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(dir, "pf"));
        try
        {
            string archiv = Path.Combine(dir, "a.7z");
            Datei("q/sub/a.txt", "unten"u8.ToArray());
            // Packs a top-level a.txt plus folder sub, which holds a second a.txt.
            Packer.Packen(archiv, "7z", 1, [Datei("q/a.txt", "oben"u8.ToArray()), Path.Combine(dir, "q/sub")], null, CancellationToken.None);
            // Die oberste a.txt geht, die gleichnamige im Unterordner bleibt
            Packer.Entfernen(archiv, ["a.txt"], CancellationToken.None);
            Assert.Equal(["sub", "sub/a.txt"], Packer.Inhalt(archiv).eintraege.Select(e => e.Pfad).Order(StringComparer.Ordinal));
            // Ein Abbruch beim Hinzufügen lässt das vorhandene Archiv stehen
            Assert.ThrowsAny<OperationCanceledException>(() => Packer.Hinzu(archiv, [Datei("neu.txt", Zufall)], "", 1, null, new CancellationToken(true)));
            Assert.Equal(["sub", "sub/a.txt"], Packer.Inhalt(archiv).eintraege.Select(e => e.Pfad).Order(StringComparer.Ordinal));
        }
        finally { Environment.SetEnvironmentVariable("ProgramFiles", vorher); }
    }

    [Fact]
    public void Entpacken_LehntPfadAusserhalbDesZielsAb()
    {
        string zip = Path.Combine(dir, "boese.zip");
        // A ZIP with one normal entry and two whose names climb out of the target with "../".
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "gut.txt", "../x", "../ziel2/y" })
                using (var s = z.CreateEntry(name).Open()) s.WriteByte(1);
        string ziel = Path.Combine(dir, "ziel");
        Directory.CreateDirectory(ziel);

        // Full extraction is refused with "ungültigen Pfad".
        var f = Assert.ThrowsAny<Exception>(() => Archiv.Entpacken(zip, ziel, (_, _) => { }, CancellationToken.None));
        Assert.Contains("ungültigen Pfad", f.Message);
        // "ziel2" beginnt wie "ziel", liegt aber daneben
        Assert.ThrowsAny<Exception>(() => Packer.Entpacken(zip, ziel, ["../ziel2/y"], "", null, CancellationToken.None));
        // Nothing may have been written next to the target folder.
        Assert.False(File.Exists(Path.Combine(dir, "x")));
        Assert.False(Directory.Exists(Path.Combine(dir, "ziel2")));
    }
}
