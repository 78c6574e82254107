using System.Drawing;
using System.Windows.Forms;

namespace TallaNex;

/// <summary>
/// Das Menü im Infobereich in den Farben der Seite: eine Instanz ist der Farbsatz
/// (Hintergrund und Akzent), den Hauptfenster vor jedem Zeigen setzt; die Menüs lesen ihn
/// beim Zeichnen.
/// </summary>
internal sealed class Menue
{
    public Color Hg { get; set; } = Color.FromArgb(7, 13, 22);
    public Color Akzent { get; set; } = Color.FromArgb(24, 200, 255);

    /// <summary>Ein leeres Menü (oder Untermenü), gezeichnet mit diesen Farben.</summary>
    public static ContextMenuStrip Neu(Menue farben) => new()
    {
        Renderer = new Maler(farben),
        ShowImageMargin = false,
        Font = new Font("Segoe UI", 9.5f),
        Padding = new Padding(2),
    };

    /// <summary>Ein Eintrag; fett für den Haupteintrag.</summary>
    public static ToolStripMenuItem Eintrag(string text, EventHandler klick, bool fett = false)
    {
        var e = new ToolStripMenuItem(text, null, klick) { Padding = new Padding(4, 3, 4, 3) };
        if (fett) e.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        return e;
    }

    /// <summary>Zeichnet Hintergrund, Auswahl, Text und Trennlinien aus dem Farbsatz.</summary>
    private sealed class Maler(Menue farben) : ToolStripProfessionalRenderer
    {
        // heller Text auf dunklem Grund, dunkler auf hellem
        private Color Schrift => farben.Hg.GetBrightness() < 0.5f ? Color.FromArgb(235, 240, 245) : Color.FromArgb(20, 24, 30);

        private static Color Mischen(Color a, Color b, double anteil) => Color.FromArgb(
            (int)(a.R + (b.R - a.R) * anteil), (int)(a.G + (b.G - a.G) * anteil), (int)(a.B + (b.B - a.B) * anteil));

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(farben.Hg);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var p = new Pen(Mischen(farben.Hg, farben.Akzent, 0.45));
            var r = e.AffectedBounds;
            e.Graphics.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected || !e.Item.Enabled) return;
            using var b = new SolidBrush(Mischen(farben.Hg, farben.Akzent, 0.35));
            e.Graphics.FillRectangle(b, new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Schrift : Mischen(farben.Hg, Schrift, 0.5);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = farben.Akzent;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var p = new Pen(Mischen(farben.Hg, Schrift, 0.2));
            var y = e.Item.Height / 2;
            e.Graphics.DrawLine(p, 6, y, e.Item.Width - 6, y);
        }
    }
}
