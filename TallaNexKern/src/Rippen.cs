using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace TallaNex.Kern;

/// <summary>
/// Discs auslesen, direkt am Laufwerk (\\.\X:): eine Audio-CD Titel für Titel roh
/// (IOCTL_CDROM_READ_TOC, IOCTL_CDROM_RAW_READ, 2352 Bytes je Sektor = 1/75 s) und eine
/// Daten-Disc Sektor für Sektor als ISO.
/// </summary>
public static class Rippen
{
    /// <summary>Fortschritt: Abschnitt, erledigt, gesamt und Einzelheiten für die Oberfläche.</summary>
    public delegate void Melder(string phase, long erledigt, long gesamt, JsonObject? extra);

    /// <summary>Eine Spur der CD: Nummer, Anfang und Länge in Sektoren (1/75 s), Daten- oder Musikspur.</summary>
    public sealed record Spur(int Nr, long Anfang, long Laenge, bool Daten);

    private const uint IOCTL_CDROM_READ_TOC = 0x00024000;
    private const uint IOCTL_CDROM_RAW_READ = 0x0002403E;
    private const uint IOCTL_DVD_READ_STRUCTURE = 0x00335140;
    private const uint FSCTL_ALLOW_EXTENDED_DASD_IO = 0x00090083;

    private const int RohSektor = 2352;      // ein Sektor einer Audio-CD
    private const int DatenSektor = 2048;    // ein Sektor einer Daten-Disc
    private const int RohAmStueck = 26;      // 26 × 2352 Bytes bleiben unter 64 KB je Auftrag
    private const int Block = 1024 * 1024;   // Leseblock beim ISO
    private const long UnlesbarGrenze = 8L * 1024 * 1024;   // so viel am Stück unlesbar: Abbruch
    private const int SitzungsLuecke = 11400;  // Lead-out, Lead-in und Vorlauf vor der zweiten Sitzung (CD-Extra)

    /// <summary>Die Titel der CD im Laufwerk, aus ihrem Inhaltsverzeichnis (TOC).</summary>
    public static unsafe List<Spur> Inhalt(string laufwerk)
    {
        using var h = Oeffnen(laufwerk);
        // CDROM_TOC: 4 Bytes Kopf und 100 Einträge zu 8 Bytes
        var toc = new byte[804];
        fixed (byte* p = toc)
        {
            if (!Hilfen.DeviceIoControl(h, IOCTL_CDROM_READ_TOC, nint.Zero, 0, (nint)p, (uint)toc.Length, out _, nint.Zero))
                throw new Exception($"Im Laufwerk liegt keine lesbare CD ({Fehlertext()}).");
        }
        var spuren = Spuren(toc);
        if (spuren.Count == 0)
            throw new Exception("Auf der CD stehen keine Titel.");
        return spuren;
    }

    /// <summary>
    /// Die Spuren aus einem CDROM_TOC: Nach dem Kopf (Länge, erste und letzte Spur) folgt je
    /// Spur ein Eintrag (Control in den unteren 4 Bits, Nummer, Anfang als Minute/Sekunde/Frame),
    /// zuletzt der Lead-out. Eine Spur reicht bis zum Anfang der nächsten.
    /// </summary>
    internal static List<Spur> Spuren(byte[] toc)
    {
        var liste = new List<Spur>();
        if (toc.Length < 4 || toc[2] < 1 || toc[3] < toc[2])
            return liste;
        // Die Länge im Kopf zählt die Bytes nach ihr selbst; der letzte Eintrag ist der Lead-out.
        int eintraege = Math.Min(Math.Min((((toc[0] << 8) | toc[1]) - 2) / 8, (toc.Length - 4) / 8), toc[3] - toc[2] + 2);
        long Lba(int i) => (toc[4 + i * 8 + 5] * 60L + toc[4 + i * 8 + 6]) * 75 + toc[4 + i * 8 + 7] - 150;
        bool Daten(int i) => (toc[4 + i * 8 + 1] & 0x04) != 0;
        for (int i = 0; i < eintraege - 1; i++)
        {
            long anfang = Lba(i), ende = Lba(i + 1);
            // Folgt einer Musikspur die Datenspur der zweiten Sitzung (CD-Extra), liegt dazwischen
            // die Lücke der Sitzungen: Sie gehört nicht zur Musik.
            if (!Daten(i) && i + 1 < eintraege - 1 && Daten(i + 1) && ende - anfang > SitzungsLuecke)
                ende -= SitzungsLuecke;
            liste.Add(new Spur(toc[4 + i * 8 + 2], anfang, Math.Max(0, ende - anfang), Daten(i)));
        }
        return liste;
    }

    /// <summary>
    /// Liest einen Titel roh in eine PCM-Datei (44,1 kHz, 16 Bit, Stereo). Ein Stück, das nicht
    /// geht, wird Sektor für Sektor gelesen, jeder mit einem zweiten Versuch; was auch dann nicht
    /// geht, wird Stille. Gibt die Zahl dieser unlesbaren Sektoren zurück.
    /// </summary>
    public static unsafe long TitelLesen(string laufwerk, Spur spur, string zielPcm, Action<long, long> melden, CancellationToken t)
    {
        if (spur.Daten)
            throw new Exception($"Titel {spur.Nr} ist eine Datenspur, keine Musik.");
        using var h = Oeffnen(laufwerk);
        using var puffer = new Werkzeuge.Ausgerichtet(RohAmStueck * RohSektor);
        using var ziel = new FileStream(zielPcm, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        long fehler = 0, gelesen = 0;
        var uhr = Stopwatch.StartNew();
        melden(0, spur.Laenge);
        fixed (byte* p = puffer.Memory.Span)
        {
            while (gelesen < spur.Laenge)
            {
                t.ThrowIfCancellationRequested();
                int n = (int)Math.Min(RohAmStueck, spur.Laenge - gelesen);
                long lba = spur.Anfang + gelesen;
                if (!RohLesen(h, lba, n, p))
                {
                    for (int i = 0; i < n; i++)
                    {
                        byte* s = p + i * RohSektor;
                        if (RohLesen(h, lba + i, 1, s) || RohLesen(h, lba + i, 1, s))
                            continue;
                        new Span<byte>(s, RohSektor).Clear();
                        fehler++;
                    }
                }
                ziel.Write(puffer.Memory.Span[..(n * RohSektor)]);
                gelesen += n;
                // Höchstens zehnmal in der Sekunde melden, das Ende immer.
                if (uhr.ElapsedMilliseconds >= 100 || gelesen >= spur.Laenge)
                {
                    melden(gelesen, spur.Laenge);
                    uhr.Restart();
                }
            }
        }
        return fehler;
    }

    /// <summary>
    /// Speichert die Daten-Disc im Laufwerk als ISO. Eine mit CSS geschützte Film-DVD wird
    /// gleich abgelehnt; unlesbare Sektoren werden Nullen, sind aber viele MB am Stück unlesbar,
    /// bricht das Lesen ab. Ein abgebrochenes ISO wird gelöscht.
    /// </summary>
    public static unsafe JsonObject ZuIso(string laufwerk, string ziel, Melder melden, CancellationToken t)
    {
        using var h = Oeffnen(laufwerk);
        // Ohne diese Freigabe liest Windows nur bis zum Ende des Dateisystems, nicht bis zum Ende der Disc.
        Hilfen.DeviceIoControl(h, FSCTL_ALLOW_EXTENDED_DASD_IO, nint.Zero, 0, nint.Zero, 0, out _, nint.Zero);
        if (Css(h))
            throw new Exception("Die Film-DVD ist kopiergeschützt (CSS). Das Laufwerk gibt die geschützten Teile nicht heraus, "
                + "ein ISO davon wäre kaputt.");
        long laenge = 0;
        if (!Hilfen.DeviceIoControl(h, Hilfen.IOCTL_DISK_GET_LENGTH_INFO, nint.Zero, 0, (nint)(&laenge), 8, out _, nint.Zero) || laenge <= 0)
            throw new Exception($"Im Laufwerk liegt keine lesbare Disc ({Fehlertext()}).");
        laenge = laenge / DatenSektor * DatenSektor;

        var aus = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        var puffer = new byte[Block];
        long pos = 0, fehler = 0, amStueck = 0;
        var uhr = Stopwatch.StartNew();
        try
        {
            melden("lesen", 0, laenge, null);
            while (pos < laenge)
            {
                t.ThrowIfCancellationRequested();
                int n = (int)Math.Min(Block, laenge - pos);
                if (Lesen(h, pos, puffer, 0, n))
                    amStueck = 0;
                else
                {
                    // Der Block ging nicht: Sektor für Sektor, jeder mit einem zweiten Versuch.
                    for (int o = 0; o < n; o += DatenSektor)
                    {
                        t.ThrowIfCancellationRequested();
                        if (Lesen(h, pos + o, puffer, o, DatenSektor) || Lesen(h, pos + o, puffer, o, DatenSektor))
                        {
                            amStueck = 0;
                            continue;
                        }
                        Array.Clear(puffer, o, DatenSektor);
                        fehler++;
                        amStueck += DatenSektor;
                        if (amStueck >= UnlesbarGrenze)
                            throw new Exception($"Ab {Hilfen.Groesse(pos + o + DatenSektor - amStueck)} sind mehr als "
                                + $"{Hilfen.Groesse(UnlesbarGrenze)} am Stück unlesbar. Die Disc ist beschädigt oder geschützt, "
                                + "das Lesen wurde abgebrochen.");
                    }
                }
                aus.Write(puffer, 0, n);
                pos += n;
                melden("lesen", pos, laenge, new JsonObject
                {
                    ["tempo"] = (long)(pos / Math.Max(0.1, uhr.Elapsed.TotalSeconds)), ["fehler"] = fehler,
                });
            }
            aus.Dispose();
        }
        catch
        {
            aus.Dispose();
            Hilfen.Weg(ziel);
            throw;
        }
        return new JsonObject { ["datei"] = ziel, ["bytes"] = laenge, ["fehler"] = fehler };
    }

    /// <summary>Der Gerätepfad zu «D», «D:», «D:\» (oder ein schon fertiger Gerätepfad).</summary>
    internal static string Geraet(string laufwerk)
    {
        string b = laufwerk.Trim();
        if (b.StartsWith(@"\\"))
            return b.TrimEnd('\\');
        b = b.TrimEnd('\\', '/').TrimEnd(':');
        if (b.Length != 1 || !char.IsLetter(b[0]))
            throw new Exception($"„{laufwerk}“ ist kein Laufwerk.");
        return @"\\.\" + char.ToUpperInvariant(b[0]) + ":";
    }

    private static SafeFileHandle Oeffnen(string laufwerk)
    {
        string pfad = Geraet(laufwerk);
        SafeFileHandle h;
        try
        {
            h = Hilfen.CreateFile(pfad, Hilfen.GENERIC_READ, 3, nint.Zero, 3, 0, nint.Zero);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new Exception($"Das Laufwerk {pfad} lässt sich nur unter Windows direkt lesen.");
        }
        if (h.IsInvalid)
        {
            string f = Fehlertext();
            h.Dispose();
            throw new Exception($"Das Laufwerk {pfad} lässt sich nicht öffnen ({f}).");
        }
        return h;
    }

    /// <summary>Was Windows zum letzten Fehler sagt, in seiner Sprache.</summary>
    private static string Fehlertext() => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    /// <summary>Sektoren roh lesen (RAW_READ_INFO: Anfang in 2048er-Sektoren gerechnet, Anzahl, 2 = CDDA).</summary>
    private static unsafe bool RohLesen(SafeFileHandle h, long lba, int anzahl, byte* ziel)
    {
        long* info = stackalloc long[2];
        info[0] = lba * DatenSektor;
        ((int*)info)[2] = anzahl;
        ((int*)info)[3] = 2;
        return Hilfen.DeviceIoControl(h, IOCTL_CDROM_RAW_READ, (nint)info, 16, (nint)ziel, (uint)(anzahl * RohSektor), out _, nint.Zero);
    }

    /// <summary>Ob die Disc eine mit CSS geschützte DVD ist (DVD_READ_STRUCTURE, Copyright-Descriptor).</summary>
    private static unsafe bool Css(SafeFileHandle h)
    {
        // DVD_READ_STRUCTURE: BlockByteOffset, Format (1 = Copyright), SessionId, LayerNumber
        byte* ein = stackalloc byte[24];
        new Span<byte>(ein, 24).Clear();
        *(int*)(ein + 8) = 1;
        byte* aus = stackalloc byte[8];
        // Keine DVD (CD, Blu-ray): Die Abfrage geht nicht, dann gibt es auch kein CSS.
        if (!Hilfen.DeviceIoControl(h, IOCTL_DVD_READ_STRUCTURE, (nint)ein, 24, (nint)aus, 8, out _, nint.Zero))
            return false;
        // Nach dem Kopf (4 Bytes) der Schutz: 1 = CSS/CPPM
        return aus[4] == 1;
    }

    /// <summary>Liest mit ReadFile an der Stelle im OVERLAPPED, wie Engine.PlattenGeraet.</summary>
    private static unsafe bool Lesen(SafeFileHandle h, long pos, byte[] puffer, int ab, int anzahl)
    {
        fixed (byte* p = puffer)
        {
            int n = 0;
            while (n < anzahl)
            {
                var ov = new NativeOverlapped { OffsetLow = (int)(pos + n), OffsetHigh = (int)((pos + n) >> 32) };
                if (!Engine.PlattenGeraet.ReadFile(h, p + ab + n, anzahl - n, out int k, &ov) || k <= 0)
                    return false;
                n += k;
            }
            return true;
        }
    }
}
