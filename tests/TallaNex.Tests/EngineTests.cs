using System.Buffers.Binary;
using System.Text;
using DiscUtils.Partitions;
using TallaNex.Kern;

namespace TallaNex.Tests;

/// Die Engine auf einer Abbilddatei: Stick-Aufbau (MBR + FAT32, wie Platten.Setup), exFAT,
/// MBR nach GPT und zurück, Verschieben mit Abbruch und Fortsetzen.
public sealed class EngineTests : IDisposable
{
    const int S = 512;
    readonly string ordner = Directory.CreateTempSubdirectory("engine-").FullName;

    public void Dispose() => Directory.Delete(ordner, true);

    /// Eine Platte als Datei, sektorweise wie ein PlattenGeraet.
    sealed class DateiGeraet(string pfad, long bytes) : Engine.IGeraet
    {
        readonly FileStream f = Erzeugen(pfad, bytes);
        static FileStream Erzeugen(string p, long n) { var f = new FileStream(p, FileMode.Create); f.SetLength(n); return f; }
        public Stream Strom => f;
        public int Sektor => S;
        public long Groesse => f.Length;
        public void Lesen(long o, Span<byte> z) { Ausgerichtet(o, z.Length); f.Position = o; f.ReadExactly(z); }
        public void Schreiben(long o, ReadOnlySpan<byte> q)
        {
            Ausgerichtet(o, q.Length);
            if (Stoerung != null && q.Length >= Stoerung.Value.ab && --Stoerung.Value.rest[0] == 0)
            {
                // Strom weg mitten im Schreiben: nur die erste Hälfte kommt an.
                f.Position = o; f.Write(q[..(q.Length / 2)]); f.Flush();
                throw new IOException("Strom weg");
            }
            f.Position = o; f.Write(q);
        }
        public void Sichern() => f.Flush();
        public void Dispose() => f.Dispose();
        public (int ab, int[] rest)? Stoerung;
        void Ausgerichtet(long o, int n) => Assert.True(o % S == 0 && n % S == 0, $"nicht sektorgenau: {o}+{n}");
    }

    DateiGeraet Platte(long mb) => new(Path.Combine(ordner, Guid.NewGuid() + ".img"), mb << 20);

    static byte[] Sektoren(Engine.IGeraet g, long lba, int n = 1)
    {
        var b = new byte[n * S];
        g.Lesen(lba * S, b);
        return b;
    }

    static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));

    static void Nichts(string phase, long a, long g) { }

    /// Was ein Verschieben dieser Platte an Protokoll und Sicherung hinterlassen hat, wegräumen.
    static void ProtokolleWeg(string kennung)
    {
        foreach (var d in Directory.Exists(Engine.ProtokollOrdner) ? Directory.GetFiles(Engine.ProtokollOrdner, "verschieben-" + kennung + "*") : [])
            File.Delete(d);
    }

    [Fact]
    public void Setupstick_MbrMitStartcodeUndFat32()
    {
        using var g = Platte(300);
        // Wie Platten.Setup: Partition ab 1 MB, Typ 12, dann FAT32 mit selbst gewählter Clustergröße.
        long teile = g.Groesse / S - 2048;
        Engine.StickMbr(g, 2048, teile, 12);
        var j = Engine.Fat32Formatieren(g, 2048, 0, "win 10/x", null, default);
        Assert.Equal(4096, (int)j["cluster"]!);

        var mbr = Sektoren(g, 0);
        Assert.Equal(Engine.LanvedorStartcode, mbr[..Engine.LanvedorStartcode.Length]);
        Assert.True(Engine.LanvedorStartcode.Length <= 440 && U32(mbr, 440) != 0);
        var t = Engine.Lesen(g);
        var e = Assert.Single(t.Eintraege);
        Assert.Equal(("MBR", 2048L, teile, (byte)0x0C, true), (t.Stil, e.Start, e.Laenge, e.MbrTyp, e.Aktiv));
        // DiscUtils liest dieselbe Tabelle.
        var bios = new BiosPartitionTable(g.Strom, DiscUtils.Geometry.FromCapacity(g.Groesse));
        var p = Assert.Single(bios.BiosUserPartitions);
        Assert.Equal((2048L, 2048 + teile - 1, (byte)0x0C, true), (p.FirstSector, p.LastSector, p.BiosType, p.IsActive));

        var bs = Sektoren(g, 2048);
        Assert.Equal("FAT32   ", Encoding.ASCII.GetString(bs, 82, 8));
        Assert.Equal("WIN 10_X   ", Encoding.ASCII.GetString(bs, 71, 11));
        Assert.Equal((ushort)S, BinaryPrimitives.ReadUInt16LittleEndian(bs.AsSpan(11)));
        Assert.Equal((2048u, (uint)teile), (U32(bs, 28), U32(bs, 32)));
        Assert.Equal(new byte[] { 0xEB, 0x58, 0x90 }, bs[..3]);
        Assert.True(Engine.Fat32Startcode.Length <= 420);
        Assert.Equal(Engine.Fat32Startcode, bs[90..(90 + Engine.Fat32Startcode.Length)]);
        Assert.Equal(bs, Sektoren(g, 2048 + 6));
        Assert.Equal((0x41615252u, 0x61417272u), (U32(Sektoren(g, 2049), 0), U32(Sektoren(g, 2049), 484)));
        // Die FAT reicht für alle Cluster, und es sind genug für FAT32.
        uint rs = U32(bs, 36), cluster = (uint)(teile - 32 - 2 * rs) / bs[13];
        Assert.True(cluster >= 65525 && rs * S / 4 >= cluster + 2);
        var fat = Sektoren(g, 2048 + 32);
        Assert.Equal((0x0FFFFFF8u, 0x0FFFFFFFu, 0x0FFFFFFFu), (U32(fat, 0), U32(fat, 4), U32(fat, 8)));
        Assert.Equal(fat, Sektoren(g, 2048 + 32 + rs));
        var wurzel = Sektoren(g, 2048 + 32 + 2 * rs);
        Assert.Equal(("WIN 10_X   ", (byte)8), (Encoding.ASCII.GetString(wurzel, 0, 11), wurzel[11]));
        Assert.Equal(("FAT32", bs[67..71].Reverse().Aggregate("", (s, b) => s + b.ToString("X2"))),
            ((string)Engine.StartsektorInfo(g, 2048)["fs"]!, (string)j["seriennummer"]!));
    }

    [Fact]
    public void Fat32_ZuKleinUndFalscheStelle()
    {
        using var g = Platte(16);
        Engine.StickMbr(g, 2048, g.Groesse / S - 2048, 12);
        Assert.Contains("zu klein", Assert.ThrowsAny<Exception>(() => Engine.Fat32Formatieren(g, 2048, 4096, "X")).Message);
        Assert.Contains("nicht mehr an dieser Stelle", Assert.ThrowsAny<Exception>(() => Engine.Fat32Formatieren(g, 4096, 512, "X")).Message);
    }

    [Fact]
    public void ExFat_BootbereichUndWurzel()
    {
        using var g = Platte(64);
        long teile = g.Groesse / S - 2048;
        Engine.StickMbr(g, 2048, teile, 0x0C);
        var j = Engine.ExFatFormatieren(g, 2048, 0, "Täst");
        Assert.Equal(0x07, Engine.Lesen(g).Eintraege[0].MbrTyp);

        var boot = Sektoren(g, 2048, 12);
        Assert.Equal("EXFAT   ", Encoding.ASCII.GetString(boot, 3, 8));
        Assert.Equal((2048UL, (ulong)teile), (BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(64)), BinaryPrimitives.ReadUInt64LittleEndian(boot.AsSpan(72))));
        // Prüfsumme über die Sektoren 0–10 ohne die Bytes 106, 107, 112, in Sektor 11 wiederholt.
        uint summe = 0;
        for (int i = 0; i < 11 * S; i++) if (i is not (106 or 107 or 112)) summe = (summe >> 1 | summe << 31) + boot[i];
        for (int o = 11 * S; o < 12 * S; o += 4) Assert.Equal(summe, U32(boot, o));
        Assert.Equal(boot, Sektoren(g, 2048 + 12, 12));
        Assert.Equal(((string)j["seriennummer"]!, "exFAT"), (U32(boot, 100).ToString("X8"), (string)Engine.StartsektorInfo(g, 2048)["fs"]!));

        uint heap = U32(boot, 88), spc = 1u << boot[109];
        long Cluster(uint nr) => 2048 + heap + (nr - 2) * spc;
        var w = Sektoren(g, Cluster(U32(boot, 96)));
        Assert.Equal((0x83, "Täst"), (w[0], Encoding.Unicode.GetString(w, 2, w[1] * 2)));
        Assert.Equal(((byte)0x81, 0x82), (w[32], (int)w[64]));
        Assert.True((Sektoren(g, Cluster(U32(w, 52)))[0] & 1) == 1);
        // Die Großschreibtabelle: Prüfsumme wie im Eintrag, entpackt bildet sie a → A und ä → Ä ab.
        int laenge = (int)BinaryPrimitives.ReadUInt64LittleEndian(w.AsSpan(88));
        var tab = Sektoren(g, Cluster(U32(w, 84)), (laenge + S - 1) / S)[..laenge];
        uint s2 = 0;
        foreach (var b in tab) s2 = (s2 >> 1 | s2 << 31) + b;
        Assert.Equal(U32(w, 68), s2);
        var gross = new List<int>();
        for (int i = 0; i < laenge; i += 2)
        {
            int z = BinaryPrimitives.ReadUInt16LittleEndian(tab.AsSpan(i));
            if (z == 0xFFFF) { i += 2; int n = BinaryPrimitives.ReadUInt16LittleEndian(tab.AsSpan(i)); for (int k = 0; k < n; k++) gross.Add(gross.Count); }
            else gross.Add(z);
        }
        Assert.Equal((65536, 'A', 'Ä', 'Z', '1'), (gross.Count, (char)gross['a'], (char)gross['ä'], (char)gross['Z'], (char)gross['1']));
    }

    [Fact]
    public void MbrNachGptUndZurueck()
    {
        using var g = Platte(64);
        // Zwei Partitionen: FAT32 ab 1 MB (40 MB), dahinter eine EFI-Partition.
        Engine.StickMbr(g, 2048, 81920, 12);
        Engine.Fat32Formatieren(g, 2048, 512, "DATEN");
        var mbr = Sektoren(g, 0);
        mbr[462 + 4] = 0xEF;
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(462 + 8), 86016);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(462 + 12), 20480);
        g.Schreiben(0, mbr);
        Assert.Contains("schon MBR", Assert.ThrowsAny<Exception>(() => Engine.GptNachMbr(g)).Message);

        Assert.Equal(2, (int)Engine.MbrNachGpt(g)["partitionen"]!);
        var t = Engine.Lesen(g);
        Assert.Equal("GPT", t.Stil);
        Assert.Equal(new[] { (2048L, 83967L, Engine.GDaten), (86016L, 106495L, Engine.GEfi) }, t.Eintraege.Select(e => (e.Start, e.Ende, e.TypGuid)));
        Assert.Equal((34L, g.Groesse / S - 34), (t.ErsteLba, t.LetzteLba));
        Assert.Equal(0xEE, Sektoren(g, 0)[446 + 4]);
        // DiscUtils liest die GPT samt Prüfsummen; die Sicherung am Ende ist ein gültiger Kopf.
        var gpt = new GuidPartitionTable(g.Strom, DiscUtils.Geometry.FromCapacity(g.Groesse));
        Assert.Equal(new[] { (2048L, 83967L, Engine.GDaten), (86016L, 106495L, Engine.GEfi) },
            gpt.Partitions.Select(p => (p.FirstSector, p.LastSector, p.GuidType)));
        Assert.Equal("EFI PART", Encoding.ASCII.GetString(Sektoren(g, g.Groesse / S - 1), 0, 8));
        Assert.Contains("schon GPT", Assert.ThrowsAny<Exception>(() => Engine.MbrNachGpt(g)).Message);

        Engine.GptNachMbr(g);
        t = Engine.Lesen(g);
        Assert.Equal("MBR", t.Stil);
        // FAT32 erkennt die Engine am Bootsektor, die EFI-Partition an ihrem Typ.
        Assert.Equal(new[] { (2048L, 83967L, (byte)0x0C), (86016L, 106495L, (byte)0xEF) }, t.Eintraege.Select(e => (e.Start, e.Ende, e.MbrTyp)));
        var bios = new BiosPartitionTable(g.Strom, DiscUtils.Geometry.FromCapacity(g.Groesse));
        Assert.Equal(new[] { (2048L, (byte)0x0C), (86016L, (byte)0xEF) }, bios.BiosUserPartitions.Select(p => (p.FirstSector, p.BiosType)));
        Assert.NotEqual("EFI PART", Encoding.ASCII.GetString(Sektoren(g, 1), 0, 8));
        Assert.NotEqual("EFI PART", Encoding.ASCII.GetString(Sektoren(g, g.Groesse / S - 1), 0, 8));
    }

    [Fact]
    public void Gpt_BeschaedigtOderKeinPlatz()
    {
        using var g = Platte(16);
        // Beginnt die erste Partition vor Sektor 34, passt die GPT nicht davor.
        Engine.StickMbr(g, 16, 2048, 7);
        Assert.Contains("zu weit vorn", Assert.ThrowsAny<Exception>(() => Engine.MbrNachGpt(g)).Message);
        Engine.StickMbr(g, 2048, 4096, 7);
        Engine.MbrNachGpt(g);
        // Ein verändertes Eintragsfeld fällt an seiner Prüfsumme auf: dann schreibt die Engine nicht.
        var feld = Sektoren(g, 2);
        feld[40] ^= 1;
        g.Schreiben(2 * S, feld);
        Assert.Contains("Prüfsumme", Assert.ThrowsAny<Exception>(() => Engine.Lesen(g)).Message);
    }

    [Fact]
    public void Verschieben_AbbruchMitProtokollUndFortsetzen()
    {
        using var g = Platte(64);
        const long alt = 2048, neu = 4096, laenge = 81920;
        // Zufallsdaten, darüber FAT32: so ist jeder Sektor der Partition anders.
        var zufall = new byte[(int)(laenge * S)];
        new Random(7).NextBytes(zufall);
        g.Schreiben(alt * S, zufall);
        Engine.StickMbr(g, alt, laenge, 12);
        Engine.Fat32Formatieren(g, alt, 512, "WANDERT");
        var vorher = Sektoren(g, alt, (int)laenge);
        string kennung = Engine.Kennung(g);
        try
        {
            // Der dritte große Block (8 MiB) reißt mitten im Schreiben ab: Alt und Neu überlappen,
            // das Ziel hat da schon einen Teil der eigenen Quelle überschrieben.
            g.Stoerung = (1 << 20, [3]);
            Assert.Throws<IOException>(() => Engine.Verschieben(g, alt, neu, kennung, Nichts, default));
            g.Stoerung = null;
            var offen = Engine.Unterbrochen(kennung)!;
            Assert.Equal(("kopieren", 2L * 8 << 20, 2L * 8 << 20), ((string)offen["phase"]!, (long)offen["erledigt"]!, (long)offen["sicherung"]!));
            Assert.Contains(Engine.OffeneProtokolle(), p => (string)p["kennung"]! == kennung);
            Assert.Equal(alt, Engine.Lesen(g).Eintraege[0].Start);
            Assert.Contains("unterbrochen", Assert.ThrowsAny<Exception>(() => Engine.Verschieben(g, alt, neu, kennung, Nichts, default)).Message);

            var phasen = new List<string>();
            var j = Engine.Fortsetzen(g, kennung, (ph, a, n) => phasen.Add(ph), default);
            Assert.Equal((laenge * S, neu), ((long)j["verschoben"]!, (long)j["nach"]!));
            Assert.Equal("tabelle", phasen[^1]);
            Assert.Null(Engine.Unterbrochen(kennung));
            Assert.False(File.Exists(Path.Combine(Engine.ProtokollOrdner, "verschieben-" + kennung + ".block")));

            var e = Assert.Single(Engine.Lesen(g).Eintraege);
            Assert.Equal((neu, neu + laenge - 1), (e.Start, e.Ende));
            // Alles ist angekommen; nur der Startsektor im Bootsektor und seiner Sicherung ist neu.
            foreach (int sek in new[] { 0, 6 }) BinaryPrimitives.WriteUInt32LittleEndian(vorher.AsSpan(sek * S + 28), (uint)neu);
            Assert.True(vorher.AsSpan().SequenceEqual(Sektoren(g, neu, (int)laenge)));
            Assert.Contains("außerhalb", Assert.ThrowsAny<Exception>(() => Engine.Verschieben(g, neu, g.Groesse / S - 100, kennung, Nichts, default)).Message);

            // Zwei Blöcke Abstand: ohne Überlappung, doch spätere Blöcke überschreiben die Quelle früherer.
            // Reißt der vierte Block ab, kopiert das Fortsetzen keinen schon überschriebenen Quellblock neu.
            const long weiter = neu + 32768;
            g.Stoerung = (1 << 20, [4]);
            Assert.Throws<IOException>(() => Engine.Verschieben(g, neu, weiter, kennung, Nichts, default));
            g.Stoerung = null;
            Engine.Fortsetzen(g, kennung, Nichts, default);
            foreach (int sek in new[] { 0, 6 }) BinaryPrimitives.WriteUInt32LittleEndian(vorher.AsSpan(sek * S + 28), (uint)weiter);
            Assert.True(vorher.AsSpan().SequenceEqual(Sektoren(g, weiter, (int)laenge)));
        }
        finally { ProtokolleWeg(kennung); }
    }

    [Fact]
    public void LogischesLaufwerk_EndeUndKeinVerschieben()
    {
        using var g = Platte(64);
        // Eine erweiterte Partition ab 4096, darin ein logisches Laufwerk 2048 Sektoren hinter seinem EBR.
        Engine.StickMbr(g, 4096, 32768, 0x0F);
        var ebr = new byte[S];
        ebr[446 + 4] = 0x07;
        BinaryPrimitives.WriteUInt32LittleEndian(ebr.AsSpan(446 + 8), 2048);
        BinaryPrimitives.WriteUInt32LittleEndian(ebr.AsSpan(446 + 12), 8192);
        (ebr[510], ebr[511]) = (0x55, 0xAA);
        g.Schreiben(4096 * S, ebr);
        var l = Engine.Lesen(g).Eintraege.Single(e => e.Logisch);
        Assert.Equal((6144L, 14335L), (l.Start, l.Ende));
        // Logische Laufwerke verschiebt die Engine nicht: abgelehnt, bevor kopiert wird.
        string kennung = Engine.Kennung(g);
        try
        {
            Assert.Contains("Logische", Assert.ThrowsAny<Exception>(() => Engine.Verschieben(g, 6144, 40960, kennung, Nichts, default)).Message);
            Assert.Null(Engine.Unterbrochen(kennung));
        }
        finally { ProtokolleWeg(kennung); }
    }

    [Fact]
    public void PlatteKopieren_Wachsen_VerschobenePartitionBekommtIhrenStart()
    {
        using var q = Platte(64);
        using var z = Platte(128);
        // Zwei Partitionen vom Typ 7, die beim Anpassen wachsen; die zweite trägt exFAT.
        Engine.StickMbr(q, 10240, 40960, 0x07);
        Engine.ExFatFormatieren(q, 10240, 0, "ZWEI");
        var mbr = Sektoren(q, 0);
        mbr[462 + 4] = 0x07;
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(462 + 8), 2048);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(462 + 12), 8192);
        q.Schreiben(0, mbr);
        Engine.PlatteKopieren(q, z, null, true, null, Nichts, default, anpassen: true);
        var zweite = Engine.Lesen(z).Eintraege[1];
        Assert.NotEqual(10240, zweite.Start);
        // Der Startsektor im exFAT-Bootbereich und in seiner Sicherung ist der neue.
        foreach (long rel in new long[] { 0, 12 })
            Assert.Equal((ulong)zweite.Start, BinaryPrimitives.ReadUInt64LittleEndian(Sektoren(z, zweite.Start + rel).AsSpan(64)));
    }
}
