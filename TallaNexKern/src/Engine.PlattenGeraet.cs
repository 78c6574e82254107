using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TallaNex.Kern;

public static partial class Engine
{
    /// <summary>
    /// Eine ganze Platte (<c>\\.\PhysicalDriveN</c>) als <see cref="IGeraet"/>: ungepuffert und
    /// durchschreibend geöffnet, also nur in ganzen Sektoren ab Sektorgrenzen und aus
    /// ausgerichtetem Speicher. Was nicht so daherkommt, geht über einen eigenen
    /// <see cref="Werkzeuge.Ausgerichtet"/>-Puffer.
    /// </summary>
    public sealed unsafe class PlattenGeraet : IGeraet
    {
        const uint FILE_FLAG_NO_BUFFERING = 0x2000_0000, FILE_FLAG_WRITE_THROUGH = 0x8000_0000;
        // Ein Zugriff höchstens so groß, damit Treiber nicht an zu langen Übertragungen scheitern.
        const int Stueck = 8 * 1024 * 1024;

        readonly SafeFileHandle h;
        readonly string name;

        public int Sektor { get; }
        public long Groesse { get; }

        public PlattenGeraet(uint nr, int sektor)
        {
            Sektor = sektor;
            name = @"\\.\PhysicalDrive" + nr;
            // OPEN_EXISTING (3), andere dürfen mitlesen und -schreiben (3): die Volumes der Platte
            // sind da schon gesperrt (VolumeSperre).
            h = Hilfen.CreateFile(name, Hilfen.GENERIC_READ | Hilfen.GENERIC_WRITE, 3, nint.Zero, 3,
                FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH, nint.Zero);
            if (h.IsInvalid)
                throw new Exception($"Die Platte {nr} lässt sich nicht zum Schreiben öffnen (Fehler {Marshal.GetLastWin32Error()}). Läuft TallaNex als Administrator?");
            long l = 0;
            if (!Hilfen.DeviceIoControl(h, Hilfen.IOCTL_DISK_GET_LENGTH_INFO, nint.Zero, 0, (nint)(&l), 8, out _, nint.Zero) || l <= 0)
            {
                h.Dispose();
                throw new Exception($"Die Größe der Platte {nr} lässt sich nicht lesen.");
            }
            // Nur ganze Sektoren zählen.
            Groesse = l / sektor * sektor;
        }

        public void Lesen(long offset, Span<byte> ziel)
        {
            if (Passt(offset, ziel.Length, ziel))
            {
                fixed (byte* p = ziel) Zugriff(offset, p, ziel.Length, false);
                return;
            }
            // Nicht ausgerichtet: die umfassenden Sektoren lesen und den Teil herauskopieren.
            long von = offset / Sektor * Sektor;
            int laenge = (int)((offset + ziel.Length - von + Sektor - 1) / Sektor * Sektor);
            using var b = new Werkzeuge.Ausgerichtet(laenge);
            fixed (byte* p = b.Memory.Span) Zugriff(von, p, laenge, false);
            b.Memory.Span.Slice((int)(offset - von), ziel.Length).CopyTo(ziel);
        }

        public void Schreiben(long offset, ReadOnlySpan<byte> quelle)
        {
            if (Passt(offset, quelle.Length, quelle))
            {
                fixed (byte* p = quelle) Zugriff(offset, p, quelle.Length, true);
                return;
            }
            // Nicht ausgerichtet: die umfassenden Sektoren lesen, den Teil einsetzen, zurückschreiben.
            long von = offset / Sektor * Sektor;
            int laenge = (int)((offset + quelle.Length - von + Sektor - 1) / Sektor * Sektor);
            using var b = new Werkzeuge.Ausgerichtet(laenge);
            fixed (byte* p = b.Memory.Span)
            {
                if (von != offset || laenge != quelle.Length) Zugriff(von, p, laenge, false);
                quelle.CopyTo(b.Memory.Span[(int)(offset - von)..]);
                Zugriff(von, p, laenge, true);
            }
        }

        public void Sichern()
        {
            if (!FlushFileBuffers(h)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Die Platte hat die Daten nicht übernommen.");
        }

        public void Dispose() => h.Dispose();

        // Ungepuffert geht nur ab einer Sektorgrenze, in ganzen Sektoren, aus sektorgenau ausgerichtetem Speicher.
        bool Passt(long offset, int laenge, ReadOnlySpan<byte> d)
        {
            fixed (byte* p = d) return offset % Sektor == 0 && laenge % Sektor == 0 && (long)p % Sektor == 0;
        }

        void Zugriff(long offset, byte* p, int laenge, bool schreiben)
        {
            if (offset < 0 || offset + laenge > Groesse)
                throw new Exception($"Zugriff außerhalb der Platte (Byte {offset}, {laenge} Bytes).");
            while (laenge > 0)
            {
                int n = Math.Min(laenge, Stueck);
                // Die Stelle steht im OVERLAPPED; bei einem synchron geöffneten Gerät wartet der Aufruf.
                var ov = new NativeOverlapped { OffsetLow = (int)offset, OffsetHigh = (int)(offset >> 32) };
                bool ok = schreiben ? WriteFile(h, p, n, out int erledigt, &ov) : ReadFile(h, p, n, out erledigt, &ov);
                if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"{(schreiben ? "Schreiben" : "Lesen")} auf {name} bei Byte {offset} ist fehlgeschlagen.");
                if (erledigt <= 0) throw new Exception($"{name} endet vor Byte {offset}.");
                p += erledigt; offset += erledigt; laenge -= erledigt;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle h, byte* puffer, int anzahl, out int gelesen, NativeOverlapped* ov);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(SafeFileHandle h, byte* puffer, int anzahl, out int geschrieben, NativeOverlapped* ov);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FlushFileBuffers(SafeFileHandle h);
    }
}
