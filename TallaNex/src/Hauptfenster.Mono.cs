using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TallaNex;

/// <summary>
/// Was Hauptfenster unter Mono (Linux) anders braucht: die DPI ohne Control.DeviceDpi und ein
/// Fenster ohne Rahmen. Unter Windows gilt beides wie bisher.
/// </summary>
internal sealed partial class Hauptfenster
{
    private static readonly bool mono = Type.GetType("Mono.Runtime") != null;
    private int monoDpi;

    /// <summary>
    /// Monos WinForms kennt Control.DeviceDpi nicht (erst .NET Framework 4.7); dort gilt die DPI
    /// des Bildschirms, sonst die des Fensters.
    /// </summary>
    private new int DeviceDpi
    {
        get
        {
            if (!mono) return FensterDpi();
            if (monoDpi == 0)
            {
                using var g = CreateGraphics();
                monoDpi = (int)Math.Round(g.DpiX);
            }
            return monoDpi;
        }
    }

    // eigene Methode: unter Mono wird sie nie übersetzt, der fehlende Aufruf stört dort nicht
    [MethodImpl(MethodImplOptions.NoInlining)]
    private int FensterDpi() => base.DeviceDpi;

    /// <summary>
    /// Unter Windows nimmt WndProc (WM_NCCALCSIZE) dem Fenster den Rahmen. Mono rechnet den Rahmen
    /// aus dem Fensterstil und verschöbe die Seite darunter; dort fallen Titel und Rand schon hier weg.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            const int WS_CAPTION = 0xC00000, WS_THICKFRAME = 0x40000;
            if (mono) cp.Style &= ~(WS_CAPTION | WS_THICKFRAME);
            return cp;
        }
    }
}
