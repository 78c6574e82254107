using System.Buffers;
using System.Runtime.InteropServices;

namespace Werkzeuge;

/// <summary>Ein Puffer, dessen Anfang auf 4096 Bytes ausgerichtet ist: ungepuffertes Lesen und
/// Schreiben auf Platten und Geräten verlangt Sektorgrenzen im Speicher.</summary>
public sealed unsafe class Ausgerichtet : MemoryManager<byte>
{
    private const int Grenze = 4096;
    private readonly nint roh;
    private readonly byte* anfang;
    private readonly int laenge;

    public Ausgerichtet(int bytes)
    {
        laenge = bytes;
        roh = Marshal.AllocHGlobal(bytes + Grenze);
        anfang = (byte*)(((long)roh + Grenze - 1) & ~(long)(Grenze - 1));
        new Span<byte>(anfang, bytes).Clear();
    }

    public override Span<byte> GetSpan() => new(anfang, laenge);

    public override MemoryHandle Pin(int elementIndex = 0) => new(anfang + elementIndex);

    public override void Unpin() { }

    protected override void Dispose(bool disposing) => Marshal.FreeHGlobal(roh);
}
