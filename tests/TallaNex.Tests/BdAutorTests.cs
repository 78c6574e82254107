using System.Buffers.Binary;
using TallaNex.Kern;

namespace TallaNex.Tests;

public sealed class BdAutorTests : IDisposable
{
    private readonly string ordner = Path.Combine(Path.GetTempPath(), "tallanex-bd-" + Guid.NewGuid().ToString("N"));

    public BdAutorTests() => Directory.CreateDirectory(ordner);
    public void Dispose() { try { Directory.Delete(ordner, true); } catch { } }

    /// <summary>Dauer des ersten PlayItems einer Playlist: (OUT − IN) in 45-kHz-Takten.</summary>
    private static double Dauer(byte[] mpls)
    {
        int item = (int)BinaryPrimitives.ReadUInt32BigEndian(mpls.AsSpan(8)) + 12;
        return (BinaryPrimitives.ReadUInt32BigEndian(mpls.AsSpan(item + 16)) - BinaryPrimitives.ReadUInt32BigEndian(mpls.AsSpan(item + 12))) / 45000.0;
    }

    [Fact]
    public void Erstellen_ZweiVideosWerdenZweiTitelImBdmvOrdner()
    {
        // One PAL video with sound (1080i25), one film-rate video without sound (1080p23.976, silent AC-3 added).
        var a = Path.Combine(ordner, "a.mp4");
        var b = Path.Combine(ordner, "b.mkv");
        MedienDateien.Ff("-f", "lavfi", "-i", "testsrc=size=640x360:rate=25:duration=2", "-f", "lavfi", "-i", "sine=duration=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", a);
        MedienDateien.Ff("-f", "lavfi", "-i", "testsrc=size=320x240:rate=24000/1001:duration=3", "-c:v", "libx264", "-pix_fmt", "yuv420p", b);
        var ziel = Path.Combine(ordner, "disc");
        var phasen = new HashSet<string>();
        var j = BdAutor.Erstellen(new[] { a, b }, ziel, 25_000_000_000, "de", (ph, _, _, _) => phasen.Add(ph), default);

        var bdmv = Path.Combine(ziel, "BDMV");
        foreach (var n in new[] { "index.bdmv", "MovieObject.bdmv", "PLAYLIST/00001.mpls", "PLAYLIST/00002.mpls",
                     "CLIPINF/00001.clpi", "CLIPINF/00002.clpi" })
        {
            Assert.True(File.Exists(Path.Combine(bdmv, n)), n);
            Assert.Equal(File.ReadAllBytes(Path.Combine(bdmv, n)), File.ReadAllBytes(Path.Combine(bdmv, "BACKUP", n)));
        }
        Assert.True(Directory.Exists(Path.Combine(ziel, "CERTIFICATE")));
        Assert.Equal("INDX0200", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(bdmv, "index.bdmv")), 0, 8));

        var dauern = new[] { 1, 2 }.Select(t => Dauer(File.ReadAllBytes(Path.Combine(bdmv, "PLAYLIST", $"0000{t}.mpls")))).ToArray();
        Assert.InRange(dauern[0], 1.9, 2.1);
        Assert.InRange(dauern[1], 2.9, 3.1);
        Assert.Equal(2, (int)j["titel"]!);
        Assert.Equal(dauern.Sum(), (double)j["dauer"]!, 2);
        Assert.Subset(phasen, new HashSet<string> { "umwandeln", "aufbau" });

        foreach (var t in new[] { 1, 2 })
        {
            var m2ts = Path.Combine(bdmv, "STREAM", $"0000{t}.m2ts");
            // 192-byte source packets, padded to whole aligned units of 32 packets.
            Assert.Equal(0, new FileInfo(m2ts).Length % 6144);
            Assert.Equal(0x47, File.ReadAllBytes(m2ts)[4]);
            var i = Medien.Lesen(m2ts);
            Assert.Equal(("h264", 1920, 1080, "ac3", 48000), (i.VCodec, i.Breite, i.Hoehe, i.ACodec, i.Rate));
        }
    }

    [Fact]
    public void Erstellen_ZuWenigPlatzBrichtVorDemUmwandelnAb()
    {
        var a = Path.Combine(ordner, "lang.mp4");
        MedienDateien.Ff("-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=20", "-c:v", "libx264", a);
        var ziel = Path.Combine(ordner, "voll");
        var e = Assert.ThrowsAny<Exception>(() => BdAutor.Erstellen(new[] { a }, ziel, 52L * 1024 * 1024, "de", (_, _, _, _) => { }, default));
        Assert.Contains("passt nicht", e.Message);
        Assert.False(Directory.Exists(Path.Combine(ziel, "BDMV")));
    }
}
