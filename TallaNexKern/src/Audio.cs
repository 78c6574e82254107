using System.Buffers.Binary;

namespace TallaNex.Kern;

/// <summary>
/// Der Rückfall ohne Medien-Komponente: nur WAV (PCM). Liest WAV-Dateien als CD-PCM, nennt ihre Dauer
/// und speichert rohes CD-PCM als WAV. Für jedes andere Format fehlt ffmpeg, und das sagt die Meldung.
/// </summary>
public static class Audio
{
    private const int CdRate = 44100;

    private static Exception Fehlt(string datei) => new(
        $"Für «{Path.GetFileName(datei)}» fehlt die Medien-Komponente (ffmpeg). Ohne sie kann TallaNex nur WAV-Dateien verarbeiten. "
        + "Bitte TallaNex neu installieren.");

    /// <summary>Das Format einer WAV-Datei und wo ihre Daten liegen.</summary>
    private sealed class Wav
    {
        public int Kanaele, Rate, Bits;
        public bool Gleitkomma;
        public long Daten, Laenge;
        public int Block => Kanaele * (Bits / 8);
    }

    private static Wav Kopf(Stream f, string datei)
    {
        var b = new byte[12];
        if (f.Read(b, 0, 12) < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F'
            || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
            throw Fehlt(datei);
        Wav? w = null;
        var k = new byte[8];
        while (f.Read(k, 0, 8) == 8)
        {
            long groesse = BinaryPrimitives.ReadUInt32LittleEndian(k.AsSpan(4));
            string id = System.Text.Encoding.ASCII.GetString(k, 0, 4);
            if (id == "fmt ")
            {
                var d = new byte[Math.Max(16, groesse)];
                f.ReadExactly(d, 0, (int)groesse);
                int art = BinaryPrimitives.ReadUInt16LittleEndian(d);
                // WAVE_FORMAT_EXTENSIBLE carries the real format in the first two bytes of its sub-format GUID.
                if (art == 0xFFFE && groesse >= 26) art = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(24));
                w = new Wav
                {
                    Kanaele = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(2)),
                    Rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)),
                    Bits = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(14)),
                    Gleitkomma = art == 3,
                };
                if (art is not (1 or 3) || w.Kanaele < 1 || w.Rate < 1000
                    || (art == 1 ? w.Bits is not (8 or 16 or 24 or 32) : w.Bits != 32))
                    throw Fehlt(datei);
                if ((groesse & 1) != 0) f.Position++;
            }
            else if (id == "data")
            {
                if (w == null) throw Fehlt(datei);
                w.Daten = f.Position;
                // A size of 0 or past the end (streamed WAV) means: up to the end of the file.
                w.Laenge = groesse == 0 || w.Daten + groesse > f.Length ? f.Length - w.Daten : groesse;
                w.Laenge -= w.Laenge % w.Block;
                return w;
            }
            else f.Position += groesse + (groesse & 1);
        }
        throw Fehlt(datei);
    }

    /// <summary>Dauer in Sekunden und Name (Dateiname ohne Endung) einer WAV-Datei.</summary>
    public static (double, string) Info(string datei)
    {
        using var f = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var w = Kopf(f, datei);
        return ((double)w.Laenge / w.Block / w.Rate, Path.GetFileNameWithoutExtension(datei));
    }

    /// <summary>
    /// Eine WAV-Datei als rohes CD-PCM (44,1 kHz, 16 Bit, Stereo): Mono wird doppelt, weitere Kanäle fallen weg,
    /// eine andere Rate wird linear umgerechnet; auf ganze CD-Sektoren (2352 Bytes) aufgefüllt. Gibt die Bytes zurück.
    /// </summary>
    public static long ZuCdPcm(string datei, string ziel, Action<long, long> melden, CancellationToken t)
    {
        using var f = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        var w = Kopf(f, datei);
        f.Position = w.Daten;
        long bloecke = w.Laenge / w.Block;
        long geschrieben = 0;
        try
        {
            using var o = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
            var ein = new byte[w.Block * 4096];
            var aus = new byte[4 * 8192];
            int ausN = 0;
            // Linear interpolation between the previous and the current input sample: position «pos» runs in input samples.
            double schritt = (double)w.Rate / CdRate, pos = 0;
            short vl = 0, vr = 0;
            long gelesen = 0;
            bool erstes = true;
            while (gelesen < bloecke)
            {
                t.ThrowIfCancellationRequested();
                int n = (int)Math.Min(4096, bloecke - gelesen);
                f.ReadExactly(ein, 0, n * w.Block);
                for (int i = 0; i < n; i++)
                {
                    short l = Probe(ein, i * w.Block, w);
                    short r = w.Kanaele > 1 ? Probe(ein, i * w.Block + w.Bits / 8, w) : l;
                    if (erstes) { vl = l; vr = r; erstes = false; }
                    long idx = gelesen + i;
                    // Emits every output sample that falls between input idx-1 and idx.
                    while (pos <= idx)
                    {
                        double a = 1 - (idx - pos);
                        Schreibe((short)(vl + (l - vl) * a), (short)(vr + (r - vr) * a));
                        pos += schritt;
                    }
                    vl = l; vr = r;
                }
                gelesen += n;
                melden(gelesen, bloecke);
            }
            if (ausN > 0) o.Write(aus, 0, ausN);
            long rest = geschrieben % 2352;
            if (rest != 0) { o.Write(new byte[2352 - rest], 0, (int)(2352 - rest)); geschrieben += 2352 - rest; }

            void Schreibe(short l, short r)
            {
                BinaryPrimitives.WriteInt16LittleEndian(aus.AsSpan(ausN), l);
                BinaryPrimitives.WriteInt16LittleEndian(aus.AsSpan(ausN + 2), r);
                ausN += 4; geschrieben += 4;
                if (ausN == aus.Length) { o.Write(aus, 0, ausN); ausN = 0; }
            }
        }
        catch { Hilfen.Weg(ziel); throw; }
        melden(bloecke, bloecke);
        return geschrieben;
    }

    private static short Probe(byte[] b, int o, Wav w) => w.Bits switch
    {
        8 => (short)((b[o] - 128) << 8),
        16 => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(o)),
        24 => (short)((b[o + 1]) | (b[o + 2] << 8)),
        _ when w.Gleitkomma => (short)Math.Round(Math.Max(-1f, Math.Min(1f,
            BitConverter.ToSingle(b, o))) * 32767),
        _ => (short)(BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o)) >> 16),
    };

    /// <summary>Rohes CD-PCM als Datei: ohne Medien-Komponente nur als WAV.</summary>
    public static void Speichern(string pcm, string ziel, string format, int kbit)
    {
        if (!format.Equals("wav", StringComparison.OrdinalIgnoreCase)) throw Fehlt(ziel);
        long laenge = new FileInfo(pcm).Length;
        var k = new byte[44];
        void T(int o, string s) { for (int i = 0; i < 4; i++) k[o + i] = (byte)s[i]; }
        T(0, "RIFF"); BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(4), (uint)Math.Min(uint.MaxValue, laenge + 36));
        T(8, "WAVE"); T(12, "fmt ");
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(k.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(k.AsSpan(22), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(24), CdRate);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(28), CdRate * 4);
        BinaryPrimitives.WriteUInt16LittleEndian(k.AsSpan(32), 4);
        BinaryPrimitives.WriteUInt16LittleEndian(k.AsSpan(34), 16);
        T(36, "data"); BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(40), (uint)Math.Min(uint.MaxValue, laenge));
        try
        {
            using var o = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
            o.Write(k, 0, 44);
            using var i = new FileStream(pcm, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            i.CopyTo(o);
        }
        catch { Hilfen.Weg(ziel); throw; }
    }
}
