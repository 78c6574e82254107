using Microsoft.Win32.SafeHandles;

namespace TallaNex.Kern;

public static partial class Engine
{
    /// <summary>
    /// Sperrt ein Volume und hängt es aus, solange seine Platte roh beschrieben wird: sonst
    /// weist Windows Schreibzugriffe auf dessen Sektoren ab oder schreibt seinen Zwischenspeicher
    /// darüber. Dispose gibt die Sperre frei und schließt das Volume.
    /// </summary>
    public sealed class VolumeSperre : IDisposable
    {
        const uint FSCTL_LOCK_VOLUME = 0x0009_0018;
        const uint FSCTL_UNLOCK_VOLUME = 0x0009_001C;
        const uint FSCTL_DISMOUNT_VOLUME = 0x0009_0020;

        readonly SafeFileHandle h;

        /// <param name="volume">Volume-Pfad (<c>\\?\Volume{…}\</c>) oder Laufwerk (<c>X</c>, <c>X:</c>, <c>X:\</c>).</param>
        public VolumeSperre(string volume)
        {
            var v = volume.TrimEnd('\\');
            // Geöffnet wird \\.\X: oder \\.\Volume{…} – ohne den abschließenden Schrägstrich,
            // sonst öffnete Windows das Wurzelverzeichnis statt des Volumes.
            string pfad = v.Length <= 2 ? @"\\.\" + v[0] + ":" : v.StartsWith(@"\\?\") ? @"\\.\" + v[4..] : v;
            // OPEN_EXISTING (3); andere dürfen weiter lesen und schreiben (3), bis die Sperre greift.
            h = Hilfen.CreateFile(pfad, Hilfen.GENERIC_READ | Hilfen.GENERIC_WRITE, 3, nint.Zero, 3, 0, nint.Zero);
            if (h.IsInvalid)
                throw new Exception($"Das Laufwerk {volume} lässt sich nicht öffnen (Fehler {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
            try
            {
                // Hält ein anderes Programm noch Dateien offen, schlägt die Sperre fehl: ein paar
                // Sekunden warten, dann aushängen – das schließt die fremden Zugriffe – und
                // danach sperren.
                bool gesperrt = false;
                for (int i = 0; i < 20 && !(gesperrt = Steuern(FSCTL_LOCK_VOLUME)); i++) Thread.Sleep(100);
                if (!Steuern(FSCTL_DISMOUNT_VOLUME))
                    throw new Exception($"Das Laufwerk {volume} lässt sich nicht aushängen. Bitte alle Programme schließen, die darauf zugreifen.");
                if (!gesperrt && !Steuern(FSCTL_LOCK_VOLUME))
                    throw new Exception($"Das Laufwerk {volume} ist noch in Benutzung. Bitte alle Programme schließen, die darauf zugreifen.");
            }
            catch { h.Dispose(); throw; }
        }

        bool Steuern(uint code) => Hilfen.DeviceIoControl(h, code, nint.Zero, 0, nint.Zero, 0, out _, nint.Zero);

        public void Dispose()
        {
            if (h.IsClosed) return;
            try { Steuern(FSCTL_UNLOCK_VOLUME); }
            finally { h.Dispose(); }
        }
    }
}
