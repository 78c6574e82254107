using TallaNex.Kern;

namespace TallaNex.Tests;

/// <summary>
/// Die Regeln von Rippen und Brenner, die ohne Laufwerk laufen: das Inhaltsverzeichnis einer CD,
/// die Dateisysteme und die Sitzung einer Daten-Disc, der Name der Disc, der Schreibpuffer.
/// </summary>
public class BrennerTests
{
    /// <summary>Ein CDROM_TOC wie IOCTL_CDROM_READ_TOC ihn liefert: (Nummer, Datenspur, Anfang-LBA) je Spur, dann der Lead-out.</summary>
    private static byte[] Toc(long leadOut, params (int nr, bool daten, long lba)[] spuren)
    {
        var toc = new byte[804];
        int laenge = 2 + (spuren.Length + 1) * 8;
        toc[0] = (byte)(laenge >> 8); toc[1] = (byte)laenge;
        toc[2] = (byte)spuren[0].nr; toc[3] = (byte)spuren[^1].nr;
        void Eintrag(int i, int nr, byte control, long lba)
        {
            long f = lba + 150;   // MSF zählt mit den 2 Sekunden Vorlauf
            int o = 4 + i * 8;
            toc[o + 1] = (byte)(0x10 | control);   // Adr 1 oben, Control unten
            toc[o + 2] = (byte)nr;
            toc[o + 5] = (byte)(f / 75 / 60); toc[o + 6] = (byte)(f / 75 % 60); toc[o + 7] = (byte)(f % 75);
        }
        for (int i = 0; i < spuren.Length; i++)
            Eintrag(i, spuren[i].nr, (byte)(spuren[i].daten ? 0x04 : 0x00), spuren[i].lba);
        Eintrag(spuren.Length, 0xAA, 0, leadOut);
        return toc;
    }

    [Fact]
    public void Inhaltsverzeichnis_GibtNummerAnfangUndLaengeJeSpur()
    {
        var spuren = Rippen.Spuren(Toc(60000, (1, false, 0), (2, false, 15000), (3, false, 33333)));

        Assert.Equal(new[] { 1, 2, 3 }, spuren.Select(s => s.Nr));
        Assert.Equal(new long[] { 0, 15000, 33333 }, spuren.Select(s => s.Anfang));
        Assert.Equal(new long[] { 15000, 18333, 26667 }, spuren.Select(s => s.Laenge));
        Assert.All(spuren, s => Assert.False(s.Daten));
        // Sekunden wie rippenLaden sie zeigt: 15000 Frames zu 1/75 s sind 200 s
        Assert.Equal(200.0, spuren[0].Laenge / 75.0);
    }

    [Fact]
    public void Inhaltsverzeichnis_CdExtraOhneSitzungsluecke_DatenspurVornBleibtGanz()
    {
        // CD-Extra: Musik in der ersten Sitzung, Daten in der zweiten; die 11400 Sektoren
        // dazwischen gehören nicht zum letzten Musiktitel.
        var extra = Rippen.Spuren(Toc(90000, (1, false, 0), (2, false, 20000), (3, true, 61400)));
        Assert.Equal(new long[] { 20000, 30000, 28600 }, extra.Select(s => s.Laenge));
        Assert.Equal(new[] { false, false, true }, extra.Select(s => s.Daten));

        // Mixed Mode: die Datenspur vorn, die Musik danach – nichts wird abgezogen.
        var gemischt = Rippen.Spuren(Toc(50000, (1, true, 0), (2, false, 30000)));
        Assert.Equal(new long[] { 30000, 20000 }, gemischt.Select(s => s.Laenge));
        Assert.True(gemischt[0].Daten);
    }

    [Fact]
    public void Inhaltsverzeichnis_OhneSpuren_IstLeer()
    {
        // Ein leerer Puffer (erste Spur 0): Inhalt meldet daraufhin «keine Titel».
        Assert.Empty(Rippen.Spuren(new byte[804]));
        // Eine Länge im Kopf, die nur eine Spur ohne Lead-out trägt, gibt keine Spur.
        var kurz = Toc(60000, (1, false, 0), (2, false, 15000));
        kurz[0] = 0; kurz[1] = 10;
        Assert.Empty(Rippen.Spuren(kurz));
    }

    [Theory]
    [InlineData("D", @"\\.\D:")]
    [InlineData("e:", @"\\.\E:")]
    [InlineData(@"F:\", @"\\.\F:")]
    [InlineData(@"\\?\scsi#cdrom&ven_x#1\", @"\\?\scsi#cdrom&ven_x#1")]
    public void Geraet_AusBuchstabeOderGeraetepfad(string laufwerk, string pfad) =>
        Assert.Equal(pfad, Rippen.Geraet(laufwerk));

    [Fact]
    public void Geraet_KeinLaufwerk_DeutscheMeldung()
    {
        var e = Assert.Throws<Exception>(() => Rippen.Geraet("CD"));
        Assert.Contains("ist kein Laufwerk", e.Message);
        Assert.Throws<Exception>(() => Rippen.Geraet(""));
    }

    [Theory]
    [InlineData("bluray", 4, 0x250)]   // BDMV: nur UDF 2.50
    [InlineData("mp3", 1 | 2, 0)]      // ISO 9660 und Joliet für jeden Spieler
    [InlineData("daten", 1 | 2 | 4, 0)]
    [InlineData("unbekannt", 1 | 2 | 4, 0)]
    public void Dateisysteme_NachArt(string art, int systeme, int udf) =>
        Assert.Equal((systeme, udf), Brenner.Dateisysteme(art));

    [Theory]
    // leere Disc: nichts zu übernehmen
    [InlineData(true, 2, true, false)]
    [InlineData(true, 7, true, false)]
    // CD-R, DVD-R, CD-RW mit Daten: die alte Sitzung bleibt immer (0.3.6)
    [InlineData(false, 2, false, true)]
    [InlineData(false, 9, false, true)]
    [InlineData(false, 3, false, true)]
    // DVD+RW, DVD-RAM, BD-RE mit Daten: nur mit «Anhängen», sonst neu beschreiben
    [InlineData(false, 7, true, true)]
    [InlineData(false, 7, false, false)]
    [InlineData(false, 5, false, false)]
    [InlineData(false, 19, false, false)]
    public void Uebernehmen_AlteSitzung(bool leer, int typ, bool anhaengen, bool erwartet) =>
        Assert.Equal(erwartet, Brenner.Uebernehmen(leer, typ, anhaengen));

    [Theory]
    [InlineData("disc.iso", "disc")]
    [InlineData("Urlaub 2024", "Urlaub_2024")]
    [InlineData("Sommerfest_im_Garten", "Sommerfest_im_G")]
    [InlineData("Größe.ISO", "Gr__e")]
    [InlineData("  ", null)]
    [InlineData("äöü", null)]
    public void Bezeichnung_WieImapiSieNimmt(string name, string? erwartet) =>
        Assert.Equal(erwartet, Brenner.Bezeichnung(name));

    /// <summary>Steht für die Fortschrittsdaten, die IMAPI2 beim Schreiben meldet.</summary>
    public sealed class Fortschritt
    {
        public int TotalSystemBuffer { get; set; }
        public int UsedSystemBuffer { get; set; }
    }

    [Fact]
    public void Puffer_ProzentAusBelegtUndGesamt()
    {
        Assert.Equal(25, Brenner.Puffer(new Fortschritt { TotalSystemBuffer = 8_388_608, UsedSystemBuffer = 2_097_152 }));
        Assert.Equal(100, Brenner.Puffer(new Fortschritt { TotalSystemBuffer = 1000, UsedSystemBuffer = 1000 }));
        // Kein Puffer gemeldet, oder gar keine Pufferangaben: 0 statt eines Fehlers
        Assert.Equal(0, Brenner.Puffer(new Fortschritt()));
        Assert.Equal(0, Brenner.Puffer(new object()));
    }
}
