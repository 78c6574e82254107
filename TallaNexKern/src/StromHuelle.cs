/*
 * Wraps a .NET stream as a read-only COM IStream whose stream is opened lazily by the given
 * factory on the first Read, Seek or CopyTo. Stat reports the length passed to the constructor
 * without touching the stream. Clone builds a new wrapper from the same factory, so the copy opens
 * its own stream instead of sharing the position. Write and SetSize throw access denied, and
 * Commit, Revert and the lock methods do nothing.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace TallaNex.Kern;

/// <summary>Ein Datenstrom als COM-IStream, damit der Brenner (IMAPI2) eine Datei bekommt,
/// die nur im geöffneten Abbild liegt. Der Strom wird erst beim ersten Lesen geöffnet.</summary>
public sealed class StromHuelle : IStream
{
    private readonly Func<Stream> oeffnen;
    private readonly long laenge;
    private readonly string name;
    private Stream? strom;

    public StromHuelle(Func<Stream> oeffnen, long laenge, string name)
    {
        this.oeffnen = oeffnen;
        this.laenge = laenge;
        this.name = name;
    }

    /// <summary>
    /// The ??= runs the factory at most once per wrapper, and every later call reuses the same open
    /// stream.
    /// </summary>
    private Stream Strom => strom ??= oeffnen();

    public void Read(byte[] pv, int cb, nint pcbRead)
    {
        int gelesen = 0;
        // Stream.Read may return fewer bytes than asked, so the loop repeats until cb is filled or
        // the end is reached; with 100 requested and 40 left, pcbRead receives 40.
        while (gelesen < cb)
        {
            int n = Strom.Read(pv, gelesen, cb - gelesen);
            if (n <= 0) break;
            gelesen += n;
        }
        if (pcbRead != 0) Marshal.WriteInt32(pcbRead, gelesen);
    }

    public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
    {
        // dwOrigin values 0, 1 and 2 are cast directly to SeekOrigin Begin, Current and End.
        long neu = Strom.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != 0) Marshal.WriteInt64(plibNewPosition, neu);
    }

    public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
    {
        pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG
        {
            type = 2, // STGTY_STREAM
            cbSize = laenge,
            pwcsName = (grfStatFlag & 1) != 0 ? null! : name, // STATFLAG_NONAME
        };
    }

    public void Clone(out IStream ppstm) => ppstm = new StromHuelle(oeffnen, laenge, name);

    public void Write(byte[] pv, int cb, nint pcbWritten) =>
        throw new COMException("Der Strom ist nur zum Lesen.", unchecked((int)0x80030005)); // STG_E_ACCESSDENIED

    public void SetSize(long libNewSize) =>
        throw new COMException("Der Strom ist nur zum Lesen.", unchecked((int)0x80030005));

    public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten)
    {
        var puffer = new byte[1 << 16];
        long kopiert = 0;
        while (kopiert < cb)
        {
            // Copies in chunks of at most 64 KB, and each chunk read goes to pstm.Write in full,
            // so the same total is reported as both read and written.
            int n = Strom.Read(puffer, 0, (int)Math.Min(puffer.Length, cb - kopiert));
            if (n <= 0) break;
            pstm.Write(puffer, n, nint.Zero);
            kopiert += n;
        }
        if (pcbRead != 0) Marshal.WriteInt64(pcbRead, kopiert);
        if (pcbWritten != 0) Marshal.WriteInt64(pcbWritten, kopiert);
    }

    public void Commit(int grfCommitFlags) { }

    public void Revert() { }

    public void LockRegion(long libOffset, long cb, int dwLockType) { }

    public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
}
