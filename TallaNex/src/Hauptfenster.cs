/*
 * Hosts a WebView2 page as the entire window surface and connects it to a Dienst object. Page
 * messages whose "m" starts with "fenster." are handled by the form itself. All other messages go
 * to dienst.Aufruf on a worker thread, and replies and Dienst events return through Senden, which
 * marshals them to the UI thread. Start.Player and Start.Archiv select title, icon, size, tray
 * icon and startup work. Commands from later starts arrive as JSON files in a watched folder and
 * wait in ersterAufruf until the page reports "bereit". Closing can hide the form into a
 * notification-area icon; Schliessen does the real cleanup, guarded by a ten-second exit timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using TallaNex.Kern;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TallaNex;

internal sealed partial class Hauptfenster : Form, IHost
{
    /// <summary>
    /// Origin that the page is loaded from; AddWebResourceRequestedFilter routes every request
    /// under it to Datei, and NavigationStarting uses it as a prefix test to decide what may stay
    /// in the window.
    /// </summary>
    private const string Adresse = "https://tallanex.example/";
    private readonly string daten;
    private readonly bool admin;
    /// <summary>
    /// Not readonly because WebStartenEinmal swaps in a fresh control after a failed initialization
    /// attempt.
    /// </summary>
    private WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// One-shot flag that SetVisibleCore consumes the first time the form is asked to become
    /// visible.
    /// </summary>
    private bool unsichtbarStarten;
    private readonly Dienst dienst;
    private readonly NotifyIcon symbol = new();
    private readonly Menue menueFarben = new();
    /// <summary>
    /// Stays null in archive mode or when creating the folder or watcher throws, which is why
    /// Schliessen disposes it with a null-conditional call.
    /// </summary>
    private readonly FileSystemWatcher aufrufe;
    /// <summary>
    /// Fires every 15 seconds on the UI thread once started; the tick only hands Abgleichen to the
    /// thread pool.
    /// </summary>
    private readonly System.Windows.Forms.Timer abgleich = new() { Interval = 15000 };
    /// <summary>
    /// bereit turns true when the page sends "fenster.bereit" and gates every page notification;
    /// wirklichBeenden and hintergrundAus make Schliessen close for real instead of hiding;
    /// webGestartet guards WebStarten against running twice.
    /// </summary>
    private bool bereit, wirklichBeenden, symbolHinweis, webGestartet, hintergrundAus;
    /// <summary>
    /// Registered once per process and used both as the AppBar callback message id in AppBar() and
    /// as the value WndProc compares incoming messages against.
    /// </summary>
    private static readonly int appBarMeldung = RegisterWindowMessage("TallaNex.AppBar");
    private readonly bool still;
    private Color akzent = Color.FromArgb(24, 200, 255);
    /// <summary>
    /// A command that arrived before the page was ready; the "bereit" branch of Fenster hands it
    /// over once and clears it.
    /// </summary>
    private JsonObject? ersterAufruf;

    // Systemweites Mini-Player-Fenster
    private bool mini, balken, rausZiehen, imZiehen;
    /// <summary>
    /// Fullscreen state plus the bounds, window state and TopMost value saved on entry, which
    /// VollbildSetzen restores on exit.
    /// </summary>
    private bool vollbild;
    private Rectangle vorVollLage;
    private FormWindowState vorVollZustand;
    private bool vorVollOben;
    // Archiv-Fenster jeder Größe (großer Dialog, eingeklappte Ansicht, Assistent)
    private string archivArt = "";
    /// <summary>
    /// Bounds and state to return to when the mini player closes; vorMin is the last non-minimized
    /// state, tracked in WndProc on WM_SIZE.
    /// </summary>
    private Rectangle vorMiniLage;
    private FormWindowState vorMiniZustand = FormWindowState.Maximized, vorMin = FormWindowState.Maximized;
    /// <summary>
    /// Deep copy of the last status object from the page, or null when nothing is loaded;
    /// SpieltText, the tray text and the tray menu read it.
    /// </summary>
    private JsonObject? spielt;     // laufender Titel (für Infobereich und Mini-Player)
    /// <summary>
    /// UTC time of the last status message; SpieltText adds the seconds since then to the reported
    /// position while playing.
    /// </summary>
    private DateTime spieltSeit;

    // Ziehen an Rand und Ecke über die Systemschleife von Windows, damit Einrasten
    // und Aufziehen funktionieren.
    private const int WM_NCCALCSIZE = 0x83, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2, WM_SIZE = 5;

    /// <summary>
    /// Field order left, top, right, bottom matches the Win32 RECT layout, so it can be marshalled
    /// directly from the WM_NCCALCSIZE lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rechteck { public int l, o, r, u; }
    /// <summary>
    /// Field order left, right, top, bottom matches the Win32 MARGINS layout expected by
    /// DwmExtendFrameIntoClientArea.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Raender { public int l, r, o, u; }
    /// <summary>
    /// Mirrors the Win32 APPBARDATA structure; AppBar() fills cbSize from the marshalled size of
    /// this struct.
    /// </summary>
    private struct AppBarDaten
    {
        public int cbSize;
        public nint hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public Rechteck rc;
        public nint lParam;
    }
    [DllImport("shell32.dll")] private static extern nuint SHAppBarMessage(int msg, ref AppBarDaten d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint h);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(nint h, ref Raender r);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int befehl);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>
    /// Distinguishes a close requested by the page or the system menu from a WM_CLOSE sent by
    /// another process; WndProc clears it after each WM_CLOSE.
    /// </summary>
    private bool selbstZu;   // unser eigener Schließbefehl, nicht von außen

    /// <summary>
    /// Order matters here. dienst must exist before the background colour, Lage, the tray icon and
    /// the context menu, because all of them read its settings or drive list. Startup work then
    /// depends on the mode: archive parks its command, player runs its command after Shown, and the
    /// main mode restores drives on a worker before running the command.
    /// </summary>
    public Hauptfenster(string daten, bool imTray, bool admin, string aktion, string datei, int nr)
    {
        this.daten = daten;
        this.admin = admin;
        still = imTray;
        Text = Start.Player ? "LANVEDOR Player" : Start.Archiv ? "LANVEDOR Archiv" : "TallaNex";
        Icon = EigenesSymbol();
        FormBorderStyle = FormBorderStyle.Sizable;   // eigene Kopfleiste in der Seite; der Windows-Rand fällt in WndProc weg
        MinimumSize = NormalMin;
        StartPosition = FormStartPosition.Manual;
        if (!Start.Leicht) Hilfen.Aufraeumen();
        Laufwerke.Verwalter = admin && !Start.Leicht;
        // Laufwerkssymbol für den Explorer ablegen
        if (!Start.Leicht)
            try
            {
                // Copies the embedded drive icon to the local data folder on every start,
                // overwriting the previous copy; if anything fails, Laufwerke.Symbol is simply
                // left unset.
                using var s = typeof(Hauptfenster).Assembly
                    .GetManifestResourceStream("laufwerk.ico");
                if (s is not null)
                {
                    var ziel = Path.Combine(Hilfen.Lokal, "laufwerk.ico");
                    Directory.CreateDirectory(Hilfen.Lokal);
                    using var f = File.Create(ziel);
                    s.CopyTo(f);
                    Laufwerke.Symbol = ziel;
                }
            }
            catch { }
        // The form passes itself as the IHost, so Dienst can call back for dialogs, balloon tips
        // and the shell context menu.
        dienst = new Dienst(daten, this, Start.Player, Start.Archiv);
        BackColor = Farbe(dienst.Einstellungen.Text("hgFarbe", "#070d16"));
        // Gives the WebView2 control the same colour as the form so the area looks uniform before
        // the page has painted.
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        Lage();
        // Every Dienst event goes through Senden, which decides on the UI thread whether to quit,
        // refresh the tray text or post to the page.
        dienst.Ereignis += Senden;
        Infobereich();
        Kontextmenue();
        if (!Start.Archiv)
        {
            // Aufrufe weiterer Starts kommen als Datei an; die alten werden verworfen
            try
            {
                Directory.CreateDirectory(Start.Aufrufordner);
                // Leftover command files from earlier runs are deleted before the watcher starts,
                // so they are never executed late.
                foreach (var a in Directory.GetFiles(Start.Aufrufordner)) try { File.Delete(a); } catch { }
                // The FileName filter limits events to files appearing or being renamed; both
                // handlers funnel into AufrufLesen on the UI thread.
                aufrufe = new FileSystemWatcher(Start.Aufrufordner, "*.json")
                {
                    EnableRaisingEvents = true,
                    NotifyFilter = NotifyFilters.FileName,
                };
                // eine Aufrufdatei entsteht per Umbenennung oder direkt
                aufrufe.Renamed += (_, e) =>
                {
                    // BeginInvoke needs a window handle, so events arriving before the handle
                    // exists are dropped; the try covers a form being torn down.
                    if (IsHandleCreated) try { BeginInvoke(() => AufrufLesen(e.FullPath)); } catch { }
                };
                aufrufe.Created += (_, e) =>
                {
                    if (IsHandleCreated) try { BeginInvoke(() => AufrufLesen(e.FullPath)); } catch { }
                };
            }
            catch { }
        }
        // Start.Archiv is tested before Start.Player here, so if both were set the archive branch
        // would win.
        if (Start.Archiv)
        {
            // der Aufruf des Archivs wartet, bis die Seite bereit ist
            ersterAufruf = Start.ArchivAufruf?.DeepClone() as JsonObject;
        }
        else if (Start.Player)
        {
            // der Player führt seinen Aufruf nach dem Anzeigen aus
            Shown += (_, _) =>
            {
                // Runs after the window is first shown, so Aufruf's Nachvorn acts on an existing,
                // visible form.
                if (aktion != "") Aufruf(aktion, datei, nr, true);
            };
        }
        else
        _ = Task.Run(() =>
        {
            // erst Reste aufräumen
            try { dienst.Laufwerke.Aufraeumen(); } catch { }
            // eingelegte Abbilder vom letzten Mal wieder einlegen, sonst nur abgleichen
            try
            {
                // Drives from the last session are re-inserted only for an admin instance with
                // "wiederEinlegen" on, which is the default; the progress callback is a no-op.
                // Otherwise only the state is reconciled.
                if (admin && dienst.Schalter("wiederEinlegen", true))
                    dienst.Laufwerke.Wiederherstellen(static (_, _, _) => { }, CancellationToken.None);
                else
                    dienst.Laufwerke.Abgleichen();
            }
            catch { }
            try
            {
                // The context menu is rebuilt with the restored drives, and then the command runs
                // on the UI thread, once the window has its handle (before that BeginInvoke throws).
                SpinWait.SpinUntil(() => IsHandleCreated || IsDisposed);
                // Kontextmenue is rebuilt here because the drive list it reads may have changed
                // during the restore above.
                BeginInvoke(() =>
                {
                    Kontextmenue();
                    if (aktion != "") Aufruf(aktion, datei, nr, !imTray);
                });
            }
            catch { }
        });
        // Inhalte ändern sich auch von außen (Benutzerwechsel, Auswerfen)
        abgleich.Tick += (_, _) => _ = Task.Run(() =>
        {
            // Exceptions are swallowed so a failed sync does not surface on the thread pool; the
            // next tick tries again.
            try { dienst.Laufwerke.Abgleichen(); } catch { }
        });
        if (!Start.Leicht) abgleich.Start();
        // A tray start skips the web view here; Nachvorn starts it later when the window is first
        // shown.
        Load += async (_, _) => { if (!imTray) await WebStarten(); };
        FormClosing += Schliessen;
        if (imTray)
        {
            // Makes the first Show() call create the handle but keep the form hidden, so
            // BeginInvoke works without a visible window.
            unsichtbarStarten = true;
        }
        else
        {
            Shown += (_, _) => Nachvorn();
        }
    }

    // normales Fenster, hochskaliert auf hochauflösenden Schirmen
    private Size NormalMin => Start.Archiv
        ? new Size(S(380), S(180))
        : Start.Player
            ? new Size(S(640), S(440))
            : new Size(Math.Min(S(1280), Screen.PrimaryScreen!.WorkingArea.Width),
                       Math.Min(S(720), Screen.PrimaryScreen.WorkingArea.Height));

    // Fensterrahmen und Taskleiste zeigen das eigene Symbol
    private static Icon? EigenesSymbol()
    {
        // Tries in turn the archive format icon, the installed player's icon, the embedded player
        // icon and the current executable's icon; any exception yields null, and Infobereich then
        // falls back to SystemIcons.Application.
        try
        {
            if (Start.Archiv) { var a = FormatSymbole.Pfad(".glxb"); if (a != null) return new Icon(a); }
            if (Start.Player)
            {
                // das Symbol des installierten Players, damit Taskleiste und Alt-Tab es zeigen
                if (Start.PlayerExe is { } pe) return Icon.ExtractAssociatedIcon(pe);
                using var p = typeof(Hauptfenster).Assembly.GetManifestResourceStream("player.ico");
                if (p != null) return new Icon(p);
            }
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { return null; }
    }

    private static Color Farbe(string hex)
    {
        // An unparsable value falls back to RGB 7, 13, 22, which is the same colour as the default
        // "#070d16".
        try { return ColorTranslator.FromHtml(hex); }
        catch { return Color.FromArgb(7, 13, 22); }
    }
    /// <summary>
    /// English only when the "sprache" setting is exactly "en"; every other value, and the default,
    /// gives German text.
    /// </summary>
    private bool En => dienst.Einstellungen.Text("sprache", "de") == "en";

    /// <summary>
    /// Eine Aufrufdatei aus dem Ordner abholen, löschen und ausführen.
    /// </summary>
    private void AufrufLesen(string pfad)
    {
        try
        {
            // A second event for the same file finds it already gone and returns, because the file
            // is deleted right after reading.
            if (!File.Exists(pfad)) return;
            var auftrag = JsonNode.Parse(File.ReadAllText(pfad)) as JsonObject;
            File.Delete(pfad);
            if (auftrag == null) return;
            // Missing fields default to an empty action, an empty path, number 0 and zeigen true.
            Aufruf((string?)auftrag["aktion"] ?? "", (string?)auftrag["datei"] ?? "",
                (int?)auftrag["nr"] ?? 0, (bool?)auftrag["zeigen"] ?? true);
        }
        catch { }
    }

    /// <summary>
    /// Dispatches an external command. Drive insert and unload run in the background without
    /// showing the window, "einlegenIn" opens the file picker for a drive letter, and anything else
    /// brings the window forward and forwards the command to the page.
    /// </summary>
    private void Aufruf(string aktion, string datei, int nr, bool zeigen)
    {
        // dienst.Hintergrund returns an error text or null; only an error is reported, as a
        // balloon tip marshalled back to the UI thread.
        if (aktion is "einlegen" or "entladen")
        {
            _ = Task.Run(async () =>
            {
                var fehler = await dienst.Hintergrund(aktion, datei, nr);
                if (fehler != null) try { BeginInvoke(() => Hinweis("TallaNex", fehler)); } catch { }
            });
            return;
        }
        if (aktion == "einlegenIn")
        {
            // Einlegen-Dialog für das Laufwerk mit diesem Buchstaben
            var nrVon = dienst.Laufwerke.NrVonBuchstabe(datei);
            if (nrVon == 0)
            {
                // aus dem Explorer am falschen Laufwerk: sagen statt schweigen
                Hinweis("TallaNex", En ? "This is not a LANVEDOR drive. Right-click a LANVEDOR drive, or an image file > LANVEDOR Drive." : "Das ist kein LANVEDOR-Laufwerk. Rechtsklick auf ein LANVEDOR-Laufwerk oder auf eine Abbilddatei > LANVEDOR Laufwerk.");
                return;
            }
            Einlegen(nrVon);
            return;
        }
        // With an empty action the only effect would be showing the window, so a call that must
        // not show it ends here.
        if (aktion == "" && !zeigen) return;   // Aufruf ohne Ziel im Hintergrund
        Nachvorn();
        if (aktion != "")
        {
            // Vor der Bereitschaft der Seite wartet der Auftrag und geht mit der
            // Bereitmeldung an die Seite.
            var auftrag = new JsonObject { ["aktion"] = aktion, ["datei"] = datei, ["nr"] = nr };
            // Example: before the page is ready, a file-open command is stored in ersterAufruf; a
            // second one arriving in that time replaces the first.
            if (bereit) Senden(JsonSerializer.Serialize(new { e = "aufruf", d = auftrag }));
            else ersterAufruf = auftrag;
        }
    }

    private void Lage()
    {
        // Sets the start bounds. Archive windows take a size from the launch mode, and other modes
        // take a saved or computed rectangle and then start maximized.
        var sc = Screen.PrimaryScreen!.WorkingArea;
        if (Start.Archiv)
        {
            // die Größe richtet sich nach dem Aufruf
            var modus = (string?)Start.ArchivAufruf?["modus"] ?? "";
            // Example: mode "entpacken" gives the "klein" view, "neu" gives "konfig", and any
            // other or missing mode gives "archiv".
            var ansicht = modus is "packen" or "entpacken" ? "klein"
                    : modus is "konfig" or "neu" ? "konfig" : "archiv";
            ArchivGroesse(ansicht, false);
            WindowState = FormWindowState.Normal;
            vorMin = FormWindowState.Normal;
            return;
        }
        // Example at 96 DPI with a 1920×1040 work area: width max(1280, 1766) = 1766 and height
        // max(720, 956) = 956, centred at (77, 42); both are capped at the work area on small
        // screens.
        var br = Math.Min(sc.Width, Math.Max(S(1280), sc.Width * 92 / 100));
        var ho = Math.Min(sc.Height, Math.Max(S(720), sc.Height * 92 / 100));
        var lage = new Rectangle(sc.X + (sc.Width - br) / 2, sc.Y + (sc.Height - ho) / 2, br, ho);
        try
        {
            if (dienst.Einstellungen.Alle()["fenster"] is JsonObject z)
            {
                // A missing or non-numeric key throws and is caught, leaving the computed default
                // in place.
                var alt = new Rectangle((int)z["x"]!, (int)z["y"]!, (int)z["b"]!, (int)z["h"]!);
                // The saved rectangle is used only if it overlaps some screen's work area and is
                // at least the scaled minimum size, so a window saved on a removed monitor is not
                // restored off-screen.
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(alt))
                    && alt.Width >= Math.Min(S(1280), sc.Width) && alt.Height >= Math.Min(S(720), sc.Height))
                    lage = alt;
            }
        }
        catch { }
        Bounds = lage;
        // Because the form is maximized right after, lage effectively becomes the restore bounds
        // for the first un-maximize.
        WindowState = FormWindowState.Maximized;   // vollflächig, wie die Seite gedacht ist
        vorMin = FormWindowState.Maximized;
    }

    /// <summary>
    /// Still im Infobereich gestartet: das Handle entsteht, das Fenster bleibt unsichtbar.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Only the first request to become visible is swallowed; later Show calls, such as the one
        // in Nachvorn, pass through unchanged.
        if (unsichtbarStarten && value)
        {
            unsichtbarStarten = false;
            // Fensterhandle anlegen, aber unsichtbar bleiben
            if (!IsHandleCreated) _ = Handle;
            value = false;
        }
        base.SetVisibleCore(value);
    }

    internal static void StartLog(string text)
    {
        try
        {
            var log = Path.Combine(Hilfen.Lokal, "start.log");
            // The log is capped by deleting it once it exceeds 200,000 bytes and then starting
            // afresh.
            if (File.Exists(log) && new FileInfo(log).Length > 200_000) File.Delete(log);
            File.AppendAllText(log, DateTime.Now.ToString("dd.MM. HH:mm:ss ") + text + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// WebView2 starten; schlägt es fehl, wird protokolliert und beim nächsten Zeigen erneut versucht.
    /// </summary>
    private async Task WebStarten()
    {
        // The flag is set before the first await so that Load and Nachvorn cannot both start
        // initialization; on failure it is reset so the next Nachvorn retries.
        if (webGestartet) return;   // nur einmal starten
        webGestartet = true;
        try { await WebStartenEinmal(); }
        catch (Exception ex)
        {
            StartLog("WebView2 nicht gestartet: " + ex.Message);
            webGestartet = false;
            if (Visible && !IsDisposed) MessageBox.Show(this,
                En ? "The window could not start yet (Windows is still busy after the restart). Please open TallaNex again in a moment."
                   : "Das Fenster konnte noch nicht starten (Windows ist nach dem Neustart noch beschäftigt). Öffne TallaNex bitte gleich noch einmal.",
                "TallaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Hiding after the message returns the program to tray-only operation instead of
            // leaving an empty window.
            if (Visible && !IsDisposed) Hide();
        }
    }

    private async Task WebStartenEinmal()
    {
        string? version = null;
        // An empty or null version string, or an exception, is treated as "runtime not installed";
        // the method then returns normally, so webGestartet stays set.
        try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); } catch { }
        if (string.IsNullOrEmpty(version))
        {
            if (MessageBox.Show(this,
                En ? "TallaNex needs the Microsoft WebView2 runtime. It comes with Windows 11 and is free for Windows 10.\n\nOpen the download page now?"
                   : "TallaNex braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos.\n\nJetzt die Downloadseite öffnen?",
                "TallaNex", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Oeffnen("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            return;
        }
        // eigener Datenordner je Programmteil, damit sie sich nicht sperren
        var datenordner = Path.Combine(Hilfen.Lokal,
            Start.Player ? "WebView2-Player" : Start.Archiv ? "WebView2-Archiv" : "WebView2");
        // Up to four attempts. The exception filter lets failures 1 to 3 retry after 1.5, 3 and
        // 4.5 seconds, while the fourth failure, or one on a disposed form, propagates to
        // WebStarten.
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                // Each program mode uses its own user data folder; the options set the accepted
                // languages, allow autoplay without a user gesture and turn off the listed
                // private-network features.
                var umgebung = await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: datenordner,
                    options: new CoreWebView2EnvironmentOptions("--accept-lang=de-DE,de,en-US,en --autoplay-policy=no-user-gesture-required " +
                        "--disable-features=LocalNetworkAccessChecks,BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessSendPreflights,PrivateNetworkAccessRespectPreflightResults"));
                await web.EnsureCoreWebView2Async(umgebung);
                break;
            }
            catch (Exception ex) when (versuch < 4 && !IsDisposed)
            {
                StartLog($"WebView2 Versuch {versuch}: {ex.Message}");
                await Task.Delay(1500 * versuch);
                // A fresh control replaces the old one on each retry; it is added before the old
                // one is removed so the form always holds a web view.
                var neu = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                Controls.Add(neu);
                var alt = web;
                web = neu;
                Controls.Remove(alt);
                // das Alte erst ablegen, wenn das Neue steht
                try { alt.Dispose(); } catch { }
            }
        }
        var cw = web.CoreWebView2;
        // Rechtsklickmenüs und Entwicklerwerkzeuge nur in der Entwicklung
        var entwickler = Environment.GetEnvironmentVariable("TALLANEX_ENTWICKLER") == "1";
        cw.Settings.AreDefaultContextMenusEnabled = entwickler;
        cw.Settings.AreDevToolsEnabled = entwickler;
        // eigene Oberfläche, kein Browserwerkzeug darüber
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.IsZoomControlEnabled = false;
        cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
        cw.Settings.IsGeneralAutofillEnabled = false;
        cw.Settings.IsPasswordAutosaveEnabled = false;
        // With this filter every request to the own origin is answered by Datei from embedded
        // resources rather than loaded over the network.
        cw.AddWebResourceRequestedFilter("https://tallanex.example/*", CoreWebView2WebResourceContext.All);
        cw.WebResourceRequested += Datei;
        cw.WebMessageReceived += Nachricht;
        // Vollbild wird auch von der Seite selbst ausgelöst
        cw.ContainsFullScreenElementChanged += (_, _) => VollbildSetzen(web.CoreWebView2.ContainsFullScreenElement);
        // Targets that are not https are dropped silently, because e.Handled is already set.
        cw.NewWindowRequested += (_, e) =>
        {
            // keine zweiten Fenster; https-Ziele öffnet der externe Browser
            e.Handled = true;
            if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri);
        };
        // Nur die eigene Seite bleibt im Fenster; fremde https-Verweise öffnet der Browser.
        cw.NavigationStarting += (_, e) =>
        {
            // A plain prefix test, so any URL beginning with the origin string stays in the
            // window; foreign non-https navigations are cancelled without further action.
            if (!e.Uri.StartsWith(Adresse))
            {
                e.Cancel = true;
                if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri);
            }
        };
        // die Seite je nach Programmteil öffnen
        cw.Navigate(Adresse + "index.html"
            + (Start.Player ? "?modus=player" : Start.Archiv ? "?modus=archiv" : ""));
        // einmal am Tag die Lizenz nachprüfen und der Seite melden
        _ = Task.Run(async () =>
        {
            // Runs for the lifetime of the form, checking right after startup and then every 24
            // hours; exceptions only skip that round.
            while (!IsDisposed)
            {
                try
                {
                    var lz = await dienst.Lizenz.Nachpruefen();
                    dienst.Melden("lizenz", lz);
                }
                catch { }
                await Task.Delay(TimeSpan.FromHours(24));
            }
        });
    }

    /// <summary>Oberfläche aus den eingebetteten Ressourcen ausliefern</summary>
    private void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Example: a request for the page with "?modus=player" yields "index.html", because the
        // query string is not part of AbsolutePath; the bare origin yields "" and is mapped to
        // index.html too.
        var pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (pfad == "") pfad = "index.html";
        if (pfad.StartsWith("formate/"))
        {
            // Dateitypsymbole zurückliefern
            var inhalt = FormatSymbole.Bytes(pfad);
            // A null result from FormatSymbole.Bytes becomes a 404 response.
            if (inhalt == null)
            {
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // The extension picks the MIME type, with PNG as the fallback; these icons may be
            // cached for an hour, unlike the page files below.
            var typ = pfad.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? "image/x-icon"
                   : pfad.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml"
                   : "image/png";
            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(inhalt), 200, "OK", "Content-Type: " + typ + "\nCache-Control: max-age=3600");
            return;
        }
        var programm = typeof(Hauptfenster).Assembly;
        // Resource names are compared after turning backslashes into slashes, so "app/main.js"
        // matches a resource named "ui/app/main.js" or "ui\app\main.js".
        var name = programm.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
        if (name == null)
        {
            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // Unknown extensions are served as application/octet-stream.
        var art = Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream",
        };
        // immer frisch: die Oberfläche liegt im Programm, nie im Zwischenspeicher
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
            programm.GetManifestResourceStream(name), 200, "OK",
            "Content-Type: " + art + "\nCache-Control: no-store");
    }

    /// <summary>
    /// Handles two kinds of messages: file drops carrying CoreWebView2File objects, and JSON
    /// strings with an "m" command, an optional "id" and parameters in "p".
    /// </summary>
    private void Nachricht(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Hereingezogene Dateien kommen mit ihren Pfaden als Zusatzobjekte
        var zusatz = e.AdditionalObjects;
        if (zusatz != null && zusatz.Count > 0)
        {
            // rausZiehen is true while the drag started in Fenster("rausziehen") is running, so
            // the page seeing its own files is not echoed back as a drop.
            if (rausZiehen) return;   // das eigene Herausziehen nicht als Hereinziehen melden
            var dateien = zusatz.OfType<CoreWebView2File>().Select(f => f.Path).ToList();
            string? ziel = null;
            // The message text may name a drop target in "ziel"; if it is not JSON, ziel stays
            // null.
            try { ziel = (string?)JsonNode.Parse(e.TryGetWebMessageAsString())?["ziel"]; } catch { }
            Senden(JsonSerializer.Serialize(new { e = "gezogen", d = new { dateien, ziel } }));
            return;
        }
        string roh;
        try { roh = e.TryGetWebMessageAsString(); } catch { return; }
        JsonObject nachr;
        // Messages that are not a JSON object are ignored without an answer.
        try { nachr = JsonNode.Parse(roh)!.AsObject(); } catch { return; }
        var was = (string?)nachr["m"] ?? "";
        // Fenstersteuerung beantwortet das Fenster selbst
        if (was.StartsWith("fenster."))
        {
            var id = (long?)nachr["id"] ?? 0;
            // was[8..] strips the eight-character "fenster." prefix, so "fenster.max" becomes
            // "max"; the reply repeats the request id so the page can match it.
            object ergebnis = Fenster(was[8..], (nachr["p"] as JsonObject) ?? new JsonObject());
            Senden(JsonSerializer.Serialize(new { id, ok = true, d = ergebnis }));
            return;
        }
        // Everything else is passed to Dienst as the raw string on a worker thread, and its answer
        // string is posted back unchanged.
        _ = Task.Run(async () =>
        {
            var antwort = await dienst.Aufruf(roh);
            Senden(antwort);
        });
    }

    /// <summary>Eine Meldung im Oberflächenfaden an die Seite geben</summary>
    private void Senden(string json)
    {
        // The prefix tests compare raw text, so they match only when "e" is the first serialized
        // property, as it is for the anonymous objects serialized in this form.
        if (IsDisposed) return;
        // die Beenden-Meldung beendet das Programm
        if (json.StartsWith("{\"e\":\"beenden\""))
        {
            try { BeginInvoke(Beenden); } catch { }
            return;
        }
        // A drive-list event also refreshes the tray tooltip and is then posted to the page as
        // usual.
        if (json.StartsWith("{\"e\":\"laufwerke\""))
            try { BeginInvoke(SymbolTextSetzen); } catch { }
        // Messages are dropped while the web view has not been started, and also when CoreWebView2
        // is still null during initialization.
        try { BeginInvoke(() => { if (!IsDisposed && webGestartet) web.CoreWebView2?.PostWebMessageAsString(json); }); }
        catch { }
    }

    /// <summary>Fensterbefehle der Seite; das Ergebnis geht als Antwort zurück.</summary>
    private object Fenster(string was, JsonObject p)
    {
        // Runs synchronously on the UI thread. Commands that break out of the switch return the
        // current maximized, mini and bar state; "bereit", "rausziehen" and "archivPassen" return
        // their own objects.
        switch (was)
        {
            case "bereit":
                // Die Seite meldet sich, sobald sie aufgebaut ist; ein bis dahin
                // wartender Auftrag geht mit der Antwort mit.
                bereit = true;
                // The pending command is handed over exactly once; a later "bereit", such as after
                // a page reload, gets null.
                var auftrag = ersterAufruf;
                ersterAufruf = null;
                return new { maximiert = WindowState == FormWindowState.Maximized, admin, auftrag };
            case "min": WindowState = FormWindowState.Minimized; break;
            case "rausziehen":
            {
                // Dateien aus der Seite in den Explorer ziehen; nur solange die
                // linke Maustaste noch unten ist.
                var pfade = (p["pfade"] as JsonArray)?.Select(x => (string?)x ?? "").Where(x => File.Exists(x) || Directory.Exists(x)).ToArray() ?? [];
                if (pfade.Length == 0 || MouseButtons != MouseButtons.Left) return false;
                rausZiehen = true;
                // The drag runs in a later UI message; the "Preferred DropEffect" data together
                // with DragDropEffects.Copy offers the drop as a copy, and the finally block
                // always clears rausZiehen.
                BeginInvoke(() => { try { var d = new DataObject(DataFormats.FileDrop, pfade);
                    d.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
                    DoDragDrop(d, DragDropEffects.Copy); } catch { } finally { rausZiehen = false; } });
                return true;
            }
            case "archivGroesse":
                ArchivGroesse((string?)p["art"] ?? "archiv", true);
                break;
            case "archivPassen":
                // Fenster um den fehlenden Platz der Seite (CSS-Pixel) vergrößern
                var dw = (double?)p["dw"] ?? 0;
                var dh = (double?)p["dh"] ?? 0;
                var z = (double?)p["z"] ?? 0;
                double iw = (double?)p["iw"] ?? 0, ih = (double?)p["ih"] ?? 0;
                return new { geaendert = ArchivPassen(dw, dh, z, iw, ih) };
            // An empty or missing text leaves the title unchanged.
            case "titel": Text = !string.IsNullOrEmpty((string?)p["text"]) ? (string?)p["text"]! : Text; break;
            case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            case "zu":
                // unser eigener Schließbefehl
                selbstZu = true;
                Close();
                break;
            case "beenden": Beenden(); break;
            case "hintergrund": HintergrundSetzen((bool?)p["an"] ?? true); break;
            case "ziehen": Ziehen(); break;
            case "mini":
                // ohne Schalter umschalten, mit Schalter den Wert vorgeben
                MiniSetzen((bool?)p["an"] ?? !mini);
                break;
            case "oben":
                dienst.Einstellungen.Setzen("miniOben", (bool?)p["an"] ?? true);
                // While docked as a bar the window stays on top regardless of the setting.
                if (mini) TopMost = balken || ((bool?)p["an"] ?? true);
                break;
            case "status": PlayerStatus(p); break;
            case "burn": ZuBurn((string?)p["ziel"] ?? "", p["pfade"] as JsonArray); break;
            case "playerStarten": PlayerStarten(); break;
            case "burnStarten":
                // Starts a second instance of the same executable without arguments.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Exe) { UseShellExecute = true }); }
                catch { }
                break;
            case "groesse":
                // Ränder und Ecken ziehen, von der Seite im Mini-Player ausgelöst
                // (Windows-Trefferwerte HTLEFT bis HTBOTTOMRIGHT)
                int ht = (string?)p["r"] switch
                {
                    "l" => 10, "r" => 11, "o" => 12, "lo" => 13,
                    "ro" => 14, "u" => 15, "lu" => 16,
                    "ru" => 17, _ => 0,
                };
                Systemschleife(ht);
                break;
            case "farbe":
                // Akzent und Hintergrund live übernehmen
                var ak = (string?)p["akzent"];
                // Only the background colour is persisted here; the accent colour lives in the
                // field and is used for the next tray menu.
                if (!string.IsNullOrEmpty(ak)) akzent = Farbe(ak!);
                BackColor = Farbe((string?)p["hg"] ?? "#070d16");
                web.DefaultBackgroundColor = BackColor;
                dienst.Einstellungen.Setzen("hgFarbe", (string?)p["hg"] ?? "#070d16");
                break;
            case "sprache": Kontextmenue(); break;   // Explorer-Kontextmenü in der neuen Sprache
        }
        return new { maximiert = WindowState == FormWindowState.Maximized, mini, balken };
    }

    /// <summary>
    /// Ein Element der Seite geht in Vollbild: das Fenster deckt den ganzen Schirm,
    /// danach kommen Lage und Zustand zurück.
    /// </summary>
    private void VollbildSetzen(bool an)
    {
        // Entering fullscreen leaves the mini player first, saves state, drops the border and
        // covers the whole screen (not just the work area) as topmost; leaving reverses it.
        if (an == vollbild) return;
        if (an)
        {
            if (mini) MiniSetzen(false);
            vorVollZustand = WindowState;
            // For a maximized window RestoreBounds is saved, so leaving fullscreen gives the
            // normal rectangle back before re-maximizing.
            vorVollLage = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            vorVollOben = TopMost;
            vollbild = true;
            var schirm = Screen.FromControl(this).Bounds;
            // The window is switched to Normal first so the new Bounds apply to the visible window
            // rather than to its restore rectangle.
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = schirm;
            TopMost = true;
        }
        else
        {
            vollbild = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            TopMost = vorVollOben;
            // Bounds are restored before the window state, so a previously maximized window comes
            // back maximized with vorVollLage as its restore size.
            Bounds = vorVollLage;
            WindowState = vorVollZustand;
        }
    }

    // Archiv-Fenster jeder Größe: großer Dialog, eingeklappte Ansicht, Assistent.
    private void ArchivGroesse(string art, bool mitte)
    {
        // Asking for the current view again does nothing, so repeated page requests do not
        // re-centre the window.
        if (art == archivArt) return;
        archivArt = art;
        // When switching (mitte true), the window stays on its current screen around its current
        // centre; at startup it is centred on the primary screen's work area.
        var arb = (mitte ? Screen.FromControl(this) : Screen.PrimaryScreen!).WorkingArea;
        // Seitenmaße mit dem gewählten Textzoom umrechnen
        double tz = TextZoom;
        // Example for "klein" at 144 DPI with text zoom 1.25: T(440) = 550 and S(550) = 825,
        // T(200) = 250 and S(250) = 375, giving 825×375 pixels.
        int T(int px) => (int)Math.Round(px * tz);
        ArchivLog($"groesse art={art} dpi={DeviceDpi} textZoom={tz}");
        var (br, ho, mbr, mho) = art switch
        {
            "klein" => (S(T(440)), S(T(200)), S(T(380)), S(T(180))),
            "konfig" => (S(T(470)), S(T(380)), S(T(430)), S(T(370))),
            "leer" => (S(T(520)), S(T(260)), S(T(440)), S(T(230))),
            _ => (S(T(720)), S(T(440)), S(T(600)), S(T(320))),
        };
        if (art == "archiv")
        {
            // der große Dialog nimmt die gemerkte Größe
            try
            {
                if (dienst.Einstellungen.Alle()["fenster"] is JsonObject z)
                {
                    // The saved width and height are clamped between the view's minimum and the
                    // work area; a missing key throws and keeps the table size.
                    br = Math.Clamp((int)z["b"]!, mbr, arb.Width);
                    ho = Math.Clamp((int)z["h"]!, mho, arb.Height);
                }
            }
            catch { }
        }
        br = Math.Min(br, arb.Width);
        ho = Math.Min(ho, arb.Height);
        // beim Umschalten um die bisherige Fenstermitte, sonst mitten im Arbeitsbereich
        var cx = mitte ? Left + Width / 2 : arb.X + arb.Width / 2;
        var cy = mitte ? Top + Height / 2 : arb.Y + arb.Height / 2;
        // The minimum never exceeds the chosen size, so a size capped by a small screen is still
        // allowed.
        MinimumSize = new Size(Math.Min(mbr, br), Math.Min(mho, ho));
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        // Because br and ho were capped at the work area first, arb.Right - br is never below
        // arb.X, which Math.Clamp requires; the window is thus kept fully inside the work area.
        Bounds = new Rectangle(
            Math.Clamp(cx - br / 2, arb.X, arb.Right - br),
            Math.Clamp(cy - ho / 2, arb.Y, arb.Bottom - ho),
            br, ho);
    }

    /// <summary>
    /// Das Archivfenster um den Platz vergrößern, der der Seite fehlt.
    /// </summary>
    private bool ArchivPassen(double dw, double dh, double z = 0, double iw = 0, double ih = 0)
    {
        // Only archive windows in Normal state grow; otherwise the page is told nothing changed.
        if (!Start.Archiv || WindowState != FormWindowState.Normal) { ArchivLog($"passen übersprungen: archiv={Start.Archiv} zustand={WindowState}"); return false; }
        var arb = Screen.FromControl(this).WorkingArea;
        // Umrechnung CSS-Pixel in Fensterpixel: gemeldeter Zoom, sonst DPI;
        // das Verhältnis von Steuerfeld- zu Seitenbreite zählt, wenn es größer ist
        var faktor = z > 0.5 ? z : DeviceDpi / 96.0;
        if (iw > 0 && web.Width > 0) faktor = Math.Max(faktor, web.Width / iw);
        // cssP is the zoom beyond DPI scaling, 1.375 / 1.25 = 1.1 in the example; above 1.01 it is
        // stored as "textZoom", which later ArchivGroesse calls read back through TextZoom.
        var cssP = faktor / (DeviceDpi / 96.0);
        if (cssP > 1.01)
            try { dienst.Einstellungen.Setzen("textZoom", Math.Round(cssP, 3)); } catch { }
        ArchivLog($"passen art={archivArt} dw={dw} dh={dh} z={z} dpi={DeviceDpi} innen={iw}x{ih} web={web.Width}x{web.Height} fenster={Width}x{Height}");
        // Example: dw = 40 with faktor 1.375 adds ceil(55) = 55 pixels of width, but never more
        // than the work area.
        int nb = Math.Min(arb.Width, Width + (int)Math.Ceiling(dw * faktor));
        int nh = Math.Min(arb.Height, Height + (int)Math.Ceiling(dh * faktor));
        // A page that already fits, or a window already at the work-area limit, leads to no change
        // and a false answer.
        if (nb == Width && nh == Height) return false;
        var mx = Left + Width / 2; var my = Top + Height / 2;
        Bounds = new Rectangle(Math.Clamp(mx - nb / 2, arb.X, arb.Right - nb),
            Math.Clamp(my - nh / 2, arb.Y, arb.Bottom - nh), nb, nh);
        // kleine Ansichten nicht wieder unter die passende Größe ziehen lassen
        if (archivArt != "archiv") MinimumSize = new Size(nb, nh);
        ArchivLog($"  neu {Width}x{Height}");
        return true;
    }

    private static void ArchivLog(string text)
    {
        try
        {
            var log = Path.Combine(Hilfen.Lokal, "archiv-fenster.log");
            if (File.Exists(log) && new FileInfo(log).Length > 200_000) File.Delete(log);
            File.AppendAllText(log, DateTime.Now.ToString("dd.MM. HH:mm:ss ") + text + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Der in der Oberfläche gewählte Textzoom.
    /// </summary>
    private double TextZoom
    {
        get
        {
            // A missing value gives 1.0; a value outside 1.0 to 2.25 is clamped, and a non-numeric
            // node throws and also gives 1.0.
            try { double z = dienst.Einstellungen.Alle()["textZoom"] is JsonNode tn ? (double)tn! : 1.0; return Math.Clamp(z, 1.0, 2.25); }
            catch { return 1.0; }
        }
    }
    /// <summary>Länge von 96 DPI auf die DPI des Fensters umrechnen</summary>
    private int S(int px) => (int)Math.Round(px * DeviceDpi / 96.0);
    /// <summary>
    /// 540×164 at 96 DPI, scaled with S for other DPI values.
    /// </summary>
    private Size MiniGroesse => new(S(540), S(164));

    private void MiniSetzen(bool an)
    {
        // Switching on saves the big window's state, shrinks it to MiniGroesse at the remembered
        // or default spot and may dock it as a bar; switching off undoes the bar and restores the
        // saved state. Both end with MiniMelden.
        if (an == mini) return;
        if (an)
        {
            if (!Visible) Nachvorn();
            // When minimized, vorMin supplies the state the window had before minimizing, so
            // closing the mini player does not return to a minimized window.
            vorMiniZustand = WindowState == FormWindowState.Minimized ? vorMin : WindowState;
            vorMiniLage = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            mini = true;
            // The normal minimum size would block the small mini size, so it is lowered while mini
            // is on and restored from NormalMin afterwards.
            MinimumSize = new Size(1, 1);
            WindowState = FormWindowState.Normal;
            // zuletzt verwendete Lage wiederherstellen
            var zuletzt = dienst.Einstellungen.Alle()["miniLage"] as JsonObject;
            var arb = Screen.FromControl(this).WorkingArea;
            // Default spot: bottom-right with a 24-pixel margin; at 96 DPI on a 1920×1040 work
            // area that is (1356, 852).
            var ziel = new Point(arb.Right - MiniGroesse.Width - S(24),
                                 arb.Bottom - MiniGroesse.Height - S(24));
            try
            {
                if (zuletzt != null)
                {
                    var z = new Point((int)zuletzt["x"]!, (int)zuletzt["y"]!);
                    // The saved point is used only if a scaled 60×30 rectangle there lies wholly
                    // inside some work area, so a position on a removed monitor falls back to the
                    // default.
                    if (Screen.AllScreens.Any(s => s.WorkingArea.Contains(new Rectangle(z, new Size(S(60), S(30)))))) ziel = z;
                }
            }
            catch { }
            Bounds = new Rectangle(ziel, MiniGroesse);
            // Oben schwebt standardmäßig: so liegt der Mini-Player über anderen Fenstern.
            // Der Merker "miniOben" stellt es ab.
            TopMost = dienst.Schalter("miniOben", true);
            // A remembered bar is restored on the screen containing the saved bx/by point.
            if ((bool?)zuletzt?["balken"] ?? false)
                BalkenAn(Screen.FromPoint(new Point((int?)zuletzt["bx"] ?? ziel.X, (int?)zuletzt["by"] ?? ziel.Y)));
        }
        else
        {
            // The AppBar registration is removed before the big window returns, so the reserved
            // screen strip is freed.
            BalkenAus();
            mini = false;
            TopMost = false;
            MinimumSize = NormalMin;
            Bounds = vorMiniLage;
            WindowState = vorMiniZustand;
        }
        MiniMelden();
    }

    private void MiniMelden()
    {
        // Nothing is sent before the page is ready.
        if (bereit) Senden(JsonSerializer.Serialize(new { e = "mini", d = new { an = mini, balken } }));
    }

    /// <summary>Lage merken, damit der Mini-Player dort wieder erscheint, wo du ihn gelassen hast</summary>
    private void MiniMerken()
    {
        // Persists the mini player's place. While docked as a bar the window sits at the top of
        // the screen, so the previous free x/y (or Left and a scaled 80) is kept instead of the
        // bar's own position.
        if (!mini) return;
        // den Bildschirm für den Randstreifen merken; als Streifen bleibt die alte freie Lage
        var bildschirm = Screen.FromControl(this).Bounds;
        // bx/by lie 10 pixels inside the screen's origin, so Screen.FromPoint finds the same
        // monitor when the bar is restored.
        var z = new JsonObject
        {
            ["balken"] = balken,
            ["bx"] = bildschirm.X + 10, ["by"] = bildschirm.Y + 10,
        };
        var alt = dienst.Einstellungen.Alle()["miniLage"] as JsonObject;
        z["x"] = balken ? (int?)alt?["x"] ?? Left : Left;
        z["y"] = balken ? (int?)alt?["y"] ?? S(80) : Top;
        dienst.Einstellungen.Setzen("miniLage", z);
    }

    /// <summary>
    /// Den Mini-Player ziehen. Ein Randstreifen löst sich zuerst unter der Maus;
    /// am oberen Bildschirmrand losgelassen dockt er als Randstreifen an.
    /// </summary>
    private void Ziehen()
    {
        // A docked bar is released first and placed as a floating mini player centred horizontally
        // under the cursor, 16 scaled pixels above its top edge, so the drag continues from there.
        if (mini && balken) { BalkenAus(); var z = Cursor.Position; Bounds = new Rectangle(z.X - MiniGroesse.Width / 2, z.Y - S(16), MiniGroesse.Width, MiniGroesse.Height); TopMost = dienst.Schalter("miniOben", true); MiniMelden(); }
        // während des Ziehens maximiert Windows beim Einrasten oben
        imZiehen = true;
        // The modal move loop started by Systemschleife returns only when the mouse is released;
        // imZiehen is true for that time so WndProc can tell snapping to the top from a maximize
        // command.
        try { Systemschleife(HTCAPTION); }
        finally { imZiehen = false; }
        // am oberen Rand losgelassen: als Randstreifen andocken
        if (mini && !balken)
        {
            var sc = Screen.FromPoint(Cursor.Position);
            // Docks when the window top ended within 6 scaled pixels of the screen top or the
            // cursor within 3.
            if (Top <= sc.Bounds.Top + S(6) || Cursor.Position.Y <= sc.Bounds.Top + S(3)) BalkenAn(sc);
            MiniMerken();
        }
    }

    /// <summary>
    /// Each call builds a fresh struct for the top edge; ABM_NEW, ABM_QUERYPOS, ABM_SETPOS and
    /// ABM_REMOVE all identify the bar by the window handle in it.
    /// </summary>
    private AppBarDaten AppBar() => new()
    {
        cbSize = Marshal.SizeOf<AppBarDaten>(),
        hWnd = Handle,
        uCallbackMessage = appBarMeldung,
        uEdge = 1 /* ABE_TOP */,
    };

    private void BalkenAn(Screen sc)
    {
        // The window is registered as an AppBar only once; later calls only reposition it.
        if (!balken)
        {
            var ab = AppBar();
            SHAppBarMessage(0 /* ABM_NEW */, ref ab);
            balken = true;
        }
        TopMost = true;
        BalkenLage(sc);
        MiniMelden();
    }

    private void BalkenLage(Screen sc)
    {
        // The shell may move the proposed strip in ABM_QUERYPOS; the bottom is then reset to top
        // plus 36 scaled pixels before ABM_SETPOS, and the window takes the granted rectangle.
        var hoehe = S(36);
        var ab = AppBar();
        ab.rc = new Rechteck { l = sc.Bounds.Left, o = sc.Bounds.Top, r = sc.Bounds.Right, u = sc.Bounds.Top + hoehe };
        SHAppBarMessage(2 /* ABM_QUERYPOS */, ref ab);
        ab.rc.u = ab.rc.o + hoehe;
        SHAppBarMessage(3 /* ABM_SETPOS */, ref ab);
        Bounds = Rectangle.FromLTRB(ab.rc.l, ab.rc.o, ab.rc.r, ab.rc.u);
    }

    private void BalkenAus()
    {
        // Safe to call repeatedly: it returns at once when no bar is registered.
        if (!balken) return;
        balken = false;
        try { var ab = AppBar(); SHAppBarMessage(1 /* ABM_REMOVE */, ref ab); } catch { }
    }

    /// <summary>
    /// Laufender Titel; die Zeit seit der Meldung rechnen wir selbst weiter.
    /// </summary>
    private void PlayerStatus(JsonObject p)
    {
        // Only "da" exactly true keeps the status; anything else clears it, which empties the
        // now-playing parts of the tooltip and menu.
        spielt = (bool?)p["da"] == true ? (JsonObject)p.DeepClone() : null;
        spieltSeit = DateTime.UtcNow;
        SymbolTextSetzen();
    }

    private string? SpieltText(bool mitZeit)
    {
        // Builds "artist – title" (or just the title) and, on request, a position. Example: zeit
        // 65, dauer 200, playing for 10 more seconds gives 75 and "(1:15 / 3:20)"; 3700 seconds
        // would print as "1:01:40".
        if (spielt == null) return null;
        string Z(double s)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(s)));
            return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
        }
        var kuenstler = (string?)spielt["kuenstler"] ?? "";
        var titel = (string?)spielt["titel"] ?? "";
        var txt = kuenstler != "" ? kuenstler + " – " + titel : titel;
        if (!mitZeit) return txt;
        var z = (double?)spielt["zeit"] ?? 0;
        var d = (double?)spielt["dauer"] ?? 0;
        if (((bool?)spielt["spielt"]) == true) z += (DateTime.UtcNow - spieltSeit).TotalSeconds;
        // The extrapolated position never passes the duration when a duration is known.
        if (d > 0) z = Math.Min(z, d);
        return txt + " (" + Z(z) + (d > 0 ? " / " + Z(d) : "") + ")";
    }

    private void SymbolTextSetzen()
    {
        try
        {
            var text = Start.Player ? "LANVEDOR Player" : SymbolText();
            if (SpieltText(false) is { } t) text = (Start.Player ? "LANVEDOR Player" : text) + "\n♪ " + t;
            // Texts over 127 characters are cut to 124 plus an ellipsis, 125 characters in all.
            symbol.Text = text.Length > 127 ? text[..124] + "…" : text;
        }
        catch { }
    }

    private void PlayerBefehl(string was)
    {
        // Player commands from the tray menu are dropped until the page is ready.
        if (bereit) Senden(JsonSerializer.Serialize(new { e = "player", d = was }));
    }

    /// <summary>
    /// Den LANVEDOR Player starten: den installierten über den Explorer, sonst dieses Programm im Player-Modus.
    /// </summary>
    private void PlayerStarten()
    {
        try
        {
            // The installed player is launched by passing its path to explorer.exe; otherwise this
            // executable is started with "--player".
            if (Start.PlayerExe is { } pe)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + pe + "\"") { UseShellExecute = false });
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Exe, "--player") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Wiedergabeteil des Infobereichsmenüs</summary>
    private void PlayerMenue(ContextMenuStrip menue, bool en)
    {
        if (spielt != null)
        {
            var titel = SpieltText(true) ?? "";
            // Long titles are cut to 69 characters plus an ellipsis.
            if (titel.Length > 70) titel = titel[..69] + "…";
            menue.Items.Add(Menue.Eintrag((en ? "Now playing: " : "Spielt gerade: ") + titel,
                (_, _) => Nachvorn(), true));
            var laeuft = (bool?)spielt["spielt"] == true;
            menue.Items.Add(Menue.Eintrag(laeuft ? (en ? "    Pause" : "    Pause") : (en ? "    Play" : "    Abspielen"),
                (_, _) => PlayerBefehl("play")));
            menue.Items.Add(Menue.Eintrag(en ? "    Previous track" : "    Zurück", (_, _) => PlayerBefehl("zurueck")));
            menue.Items.Add(Menue.Eintrag(en ? "    Next track" : "    Weiter", (_, _) => PlayerBefehl("weiter")));
            menue.Items.Add(Menue.Eintrag(en ? "    Stop" : "    Stopp", (_, _) => PlayerBefehl("stopp")));
            menue.Items.Add(Menue.Eintrag(mini ? (en ? "    Show big player" : "    Großen Player zeigen")
                : (en ? "    Show mini player" : "    Mini-Player zeigen"), (_, _) => { Nachvorn(); MiniSetzen(!mini); }));
            return;
        }
        if (Start.Player)
        {
            // leerer Player
            menue.Items.Add(Menue.Eintrag(en ? "Nothing is playing" : "Es spielt gerade nichts",
                (_, _) => Nachvorn()));
        }
    }

    /// <summary>Titel als Wiedergabeliste an TallaNex übergeben</summary>
    private void ZuBurn(string ziel, JsonArray? pfade)
    {
        try
        {
            // Writes the paths as an M3U8 list without a BOM and starts another instance with
            // "--aktion uebergabe-" plus ziel and "--datei"; lists older than one hour are deleted
            // first, and the tick count keeps file names apart.
            var ordner = Path.Combine(Hilfen.Lokal, "uebergabe");
            Directory.CreateDirectory(ordner);
            // alte Übergaben nach einer Stunde aufräumen
            foreach (var alt in Directory.GetFiles(ordner, "*.m3u8"))
                try { if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(alt)).TotalHours > 1) File.Delete(alt); } catch { }
            var datei = Path.Combine(ordner, "uebergabe-" + DateTime.UtcNow.Ticks.ToString() + ".m3u8");
            File.WriteAllLines(datei, new[] { "#EXTM3U" }.Concat(pfade?.Select(x => (string?)x ?? "").Where(x => x != "") ?? []), new UTF8Encoding(false));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Exe) { UseShellExecute = true, ArgumentList = { "--aktion", "uebergabe-" + ziel, "--datei", datei } });
        }
        catch (Exception ex) { Hinweis("LANVEDOR Player", ex.Message); }
    }

    /// <summary>
    /// Ziehen an Titel, Rand oder Ecke an Windows übergeben, damit Einrasten funktioniert.
    /// </summary>
    private void Systemschleife(int ht)
    {
        // A maximized window can only be moved, not resized from an edge; code 0 means no valid
        // edge.
        if (ht == 0 || (WindowState == FormWindowState.Maximized && ht != HTCAPTION)) return;
        // Mouse capture is released first so that WM_NCLBUTTONDOWN starts Windows' own move or
        // size loop as if the title bar or edge had been pressed.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, ht, 0);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // runde Fensterecken
        var ecken = 2;
        _ = DwmSetWindowAttribute(Handle, 33, ref ecken, 4);
        // eine schmale Rahmenlinie oben in den Fensterinhalt ziehen
        var rand = new Raender { l = 0, r = 0, o = 1, u = 0 };
        // Extends the DWM frame one pixel into the top of the client area, which keeps the thin
        // frame line visible although WndProc removes the non-client area.
        _ = DwmExtendFrameIntoClientArea(Handle, ref rand);
        // In player mode with an installed player, the taskbar entry is linked to the player
        // executable through Taskleiste.Player.
        if (Start.Player && Start.PlayerExe is { } pe)
            Taskleiste.Player(Handle, "LANVEDORTools.LANVEDORPlayer", pe);
    }

    protected override void WndProc(ref Message m)
    {
        // Schließen über das Systemmenü gilt als eigener Schließbefehl; ein
        // WM_CLOSE von außen beendet das Programm ganz.
        if (m.Msg == 0x0112 && ((long)m.WParam & 0xFFF0) == 0xF060) selbstZu = true;
        // An external WM_CLOSE sets wirklichBeenden, so Schliessen quits instead of hiding;
        // selbstZu is cleared after each WM_CLOSE.
        if (m.Msg == 0x0010)
        {
            if (!selbstZu)
            {
                wirklichBeenden = true;
                Medien.Protokoll("WM_CLOSE von außen: TallaNex wird beendet");
            }
            selbstZu = false;
        }
        // Kein Nichtclientbereich: die Seite füllt das Fenster; maximiert den
        // überstehenden Rahmen abziehen.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != 0)
        {
            // Returning 0 without touching the rectangle makes the whole window client area. When
            // maximized, Windows places the frame beyond the screen edge, so frame plus padded
            // border are subtracted on each side to keep the page fully visible.
            if (IsZoomed(Handle))
            {
                var rz = Marshal.PtrToStructure<Rechteck>(m.LParam)!;
                var x = GetSystemMetrics(32 /* SM_CXFRAME */) + GetSystemMetrics(92 /* SM_CXPADDEDBORDER */);
                var y = GetSystemMetrics(33 /* SM_CYFRAME */) + GetSystemMetrics(92);
                rz.l += x; rz.r -= x; rz.o += y; rz.u -= y;
                Marshal.StructureToPtr(rz, m.LParam, false);
            }
            m.Result = (nint)0;
            return;
        }
        // Geräte kommen und gehen: Seite benachrichtigen und Laufwerke abgleichen
        if (m.Msg == 0x0219 && ((long)m.WParam == 0x8000 || (long)m.WParam == 0x8004 || (long)m.WParam == 7))
        {
            // For device-change events the page gets the raw wParam value, and the drive state is
            // resynced on the thread pool.
            if (bereit) Senden(JsonSerializer.Serialize(new { e = "geraete", d = m.WParam.ToInt64() }));
            _ = Task.Run(() => { try { dienst.Laufwerke.Abgleichen(); } catch { } });
        }
        if (m.Msg == appBarMeldung && balken)
        {
            // On a shell position change the bar re-queries its strip after the current message;
            // when a fullscreen application opens (lParam nonzero) the bar drops its topmost
            // state, and it regains it when lParam is 0.
            if (m.WParam == 1 /* ABN_POSCHANGED */) BeginInvoke(() => { if (balken) BalkenLage(Screen.FromControl(this)); });
            if (m.WParam == 2 /* ABN_FULLSCREENAPP */) TopMost = m.LParam == 0;
            return;
        }
        base.WndProc(ref m);
        // der Mini-Player wurde maximiert
        if (m.Msg == WM_SIZE && mini && WindowState == FormWindowState.Maximized)
        {
            // Reached when Windows maximizes the mini player, for example by snapping or a
            // double-click on the caption.
            var sc = Screen.FromControl(this);
            // beim Ziehen nach oben eingerastet: Randstreifen
            if (imZiehen)
            {
                // Changes are deferred with BeginInvoke because the window is still inside WM_SIZE
                // processing; snapping upward while dragging turns into a top bar.
                BeginInvoke(() => { WindowState = FormWindowState.Normal; BalkenAn(sc); MiniMerken(); });
                return;
            }
            // sonst zurück zum großen Fenster, maximiert
            BeginInvoke(() => { MiniMerken(); vorMiniZustand = FormWindowState.Maximized; MiniSetzen(false); });
            return;
        }
        // Remembers the last normal or maximized state for later restores from minimized and for
        // mini-player entry.
        if (m.Msg == WM_SIZE && WindowState != FormWindowState.Minimized && !mini) vorMin = WindowState;
        if (m.Msg == WM_SIZE && bereit && !mini) Senden(JsonSerializer.Serialize(new { e = "fenster", d = new { maximiert = WindowState == FormWindowState.Maximized } }));
    }

    private void Nachvorn()
    {
        // Show goes through SetVisibleCore, which at this point lets the window appear even after
        // a tray start.
        Show();                              // von unsichtbar zurück auf sichtbar
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized) WindowState = vorMin;
        // maximiert bleibt maximiert (3), sonst wiederherstellen (9)
        ShowWindow(Handle, IsZoomed(Handle) ? 3 /* wieder groß */ : 9);
        TopMost = true;                      // kurz oben, um in den Vordergrund zu kommen
        TopMost = false;
        SetForegroundWindow(Handle);
        Activate();
        BringToFront();
        // The first showing starts the web view; later showings tell a ready page that it became
        // visible.
        if (!webGestartet) _ = WebStarten();
        else if (bereit) Senden("{\"e\":\"gezeigt\",\"d\":null}");
    }

    /// <summary>
    /// Laufwerksbelegung im Symbol, knapp gehalten
    /// </summary>
    private string SymbolText()
    {
        try
        {
            // Lists only inserted drives as "letter: name" lines under the title; the total is cut
            // at 127 characters without an ellipsis, and any error gives just the title.
            var zeilen = dienst.Laufwerke.Liste().OfType<JsonObject>()
                .Where(x => (bool?)x["eingelegt"] == true)
                .Select(x => $"{x["buchstabe"]!}: {x["name"]!}").ToList();
            var text = "TallaNex" + (zeilen.Count > 0 ? "\n" + string.Join("\n", zeilen) : "");
            return text.Length > 127 ? text[..127] : text;
        }
        catch { return "TallaNex"; }
    }

    private void Infobereich()
    {
        // das Archiv hat kein Symbol im Infobereich
        if (Start.Archiv) return;
        // Sets up the tray icon with a menu that is rebuilt on every right-click, so drives,
        // language, colours and playback state are current; archive mode has no tray icon.
        symbol.Icon = Icon ?? SystemIcons.Application;
        symbol.Text = Start.Player ? "LANVEDOR Player" : "TallaNex";
        var menue = Menue.Neu(menueFarben);
        void Aufbauen()
        {
            var en = this.En;
            menueFarben.Hg = BackColor;
            menueFarben.Akzent = akzent;
            // Die alten Einträge samt ihren Untermenüs freigeben, sonst sammeln sie sich mit jedem Rechtsklick an.
            foreach (var alt in menue.Items.OfType<ToolStripItem>().ToList())
            {
                // Dropdowns are not disposed together with their items, so they are disposed
                // explicitly before the item.
                if (alt is ToolStripDropDownItem { HasDropDownItems: true } mitUnter) mitUnter.DropDown.Dispose();
                alt.Dispose();
            }
            menue.Items.Clear();
            if (Start.Player)
            {
                menue.Items.Add(Menue.Eintrag(en ? "Open LANVEDOR Player" : "LANVEDOR Player öffnen", (_, _) => Nachvorn(), spielt == null));
                menue.Items.Add(new ToolStripSeparator());
                PlayerMenue(menue, en);
                if (spielt == null)
                    menue.Items.Add(Menue.Eintrag(mini ? (en ? "Show big player" : "Großen Player zeigen")
                        : (en ? "Show mini player" : "Mini-Player zeigen"), (_, _) => { Nachvorn(); MiniSetzen(!mini); }));
                menue.Items.Add(new ToolStripSeparator());
                menue.Items.Add(Menue.Eintrag(en ? "Open TallaNex" : "TallaNex öffnen", (_, _) =>
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Exe) { UseShellExecute = true }); }
                    catch { }
                }));
                menue.Items.Add(Menue.Eintrag(en ? "Quit" : "Beenden", (_, _) => Beenden()));
                return;
            }
            menue.Items.Add(Menue.Eintrag(en ? "Open TallaNex" : "TallaNex öffnen", (_, _) => Nachvorn(), true));
            menue.Items.Add(Menue.Eintrag(en ? "Open LANVEDOR Player" : "LANVEDOR Player öffnen", (_, _) => PlayerStarten()));
            menue.Items.Add(new ToolStripSeparator());
            PlayerMenue(menue, en);
            // die Laufwerke, mit ihren Befehlen darunter
            menue.Items.Add(new ToolStripSeparator());
            JsonArray laufwerke;
            try { laufwerke = dienst.Laufwerke.Liste(); }
            catch { laufwerke = new JsonArray(); }
            foreach (var x in laufwerke.OfType<JsonObject>())
            {
                // Missing drive numbers default to 1 and missing letters to an empty string, which
                // hides the letter in the label and in the Explorer path.
                var nr = (int?)x["nr"] ?? 1;
                var b = (string?)x["buchstabe"] ?? "";
                var eingelegt = (bool?)x["eingelegt"] == true;
                var zeile = Menue.Eintrag((en ? "LANVEDOR drive " : "LANVEDOR-Laufwerk ") + nr + (b != "" ? " (" + b + ":)" : "")
                    + " – " + (eingelegt ? (string?)x["name"] : en ? "empty" : "leer"), (_, _) => { });
                zeile.DropDown = Menue.Neu(menueFarben);
                zeile.DropDownItems.Add(Menue.Eintrag(en ? "Insert image …" : "Abbild einlegen …", (_, _) => Einlegen(nr)));
                if (eingelegt)
                {
                    zeile.DropDownItems.Add(Menue.Eintrag(en ? "Open in Explorer" : "Im Explorer öffnen", (_, _) => Oeffnen(b + @":\")));
                    // Unloading runs on the thread pool; a failure is reported as a balloon tip on
                    // the UI thread.
                    zeile.DropDownItems.Add(Menue.Eintrag(en ? "Unload" : "Entladen", (_, s) => _ = Task.Run(() =>
                    { try { dienst.Laufwerke.Entladen(nr); }
                      catch (Exception ex) { BeginInvoke(() => Hinweis("TallaNex", ex.Message)); } })));
                }
                menue.Items.Add(zeile);
            }
            // Anzahl der virtuellen Laufwerke
            var anzahl = Menue.Eintrag((en ? "Number of virtual drives: " : "Anzahl virtuelle Laufwerke: ") + dienst.Laufwerke.Anzahl, (_, _) => { });
            anzahl.DropDown = Menue.Neu(menueFarben);
            // Offers one to four drives and marks the current count with a bullet; anzahlK copies
            // k because all closures of a for loop would otherwise share the final value 5.
            for (var k = 1; k <= 4; k++)
            {
                var anzahlK = k;
                anzahl.DropDownItems.Add(Menue.Eintrag((anzahlK == dienst.Laufwerke.Anzahl ? "● " : "    ") + anzahlK
                    + (en ? (anzahlK == 1 ? " drive" : " drives") : (anzahlK == 1 ? " Laufwerk" : " Laufwerke")),
                    (_, _) => _ = Task.Run(() => dienst.Laufwerke.AnzahlSetzen(anzahlK))));
            }
            menue.Items.Add(anzahl);
            if (laufwerke.OfType<JsonObject>().Any(x => (bool?)x["eingelegt"] == true))
                menue.Items.Add(Menue.Eintrag(en ? "Unload all" : "Alle entladen",
                    (_, _) => _ = Task.Run(dienst.Laufwerke.AlleEntladen)));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Burn image …" : "Abbild brennen …", (_, _) => Seite("abbildBrennen")));
            menue.Items.Add(Menue.Eintrag(en ? "Bootable USB stick …" : "Startfähiger USB-Stick …", (_, _) => Seite("stick")));
            menue.Items.Add(Menue.Eintrag(en ? "Copy disc to ISO …" : "Disc als ISO speichern …", (_, _) => Seite("discIso")));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Drive letters and settings" : "Laufwerksbuchstaben und Einstellungen", (_, _) => Seite("einstLaufwerke")));
            menue.Items.Add(Menue.Eintrag(en ? "Check for updates" : "Nach Updates suchen", (_, _) => Seite("update")));
            menue.Items.Add(Menue.Eintrag(en ? "Help" : "Hilfe", (_, _) => Seite("hilfe")));
            menue.Items.Add(new ToolStripSeparator());
            // The "quit background only" entry appears only while the window is visible, since
            // with a hidden window it would leave nothing running.
            if (Visible)
                menue.Items.Add(Menue.Eintrag(en ? "Quit background program (window stays open)" : "Hintergrundprogramm beenden (Fenster bleibt offen)",
                    (_, _) => HintergrundSetzen(false)));
            menue.Items.Add(Menue.Eintrag(Visible ? (en ? "Quit TallaNex completely" : "TallaNex ganz beenden") : (en ? "Quit" : "Beenden"), (_, _) => Beenden()));
        }
        symbol.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            Aufbauen();
            var p = Cursor.Position;
            var arb = Screen.FromPoint(p).WorkingArea;
            // das Menü ganz im Arbeitsbereich zeigen
            var pg = menue.GetPreferredSize(Size.Empty);
            // Example: cursor at (1900, 1070), work area 1920×1040, menu 300×400: x = min(1900,
            // 1620) = 1620, y = 1070 − 400 = 670, clamped to 1040 − 400 = 640.
            var x = Math.Max(arb.Left, Math.Min(p.X, arb.Right - pg.Width));
            var y = p.Y - pg.Height >= arb.Top ? p.Y - pg.Height : p.Y;   // nach oben klappen, wenn Platz ist
            y = Math.Max(arb.Top, Math.Min(y, arb.Bottom - pg.Height));
            // The menu window is made foreground first, so that clicking elsewhere closes it.
            SetForegroundWindow(menue.Handle);   // sonst schließt ein Klick außerhalb das Menü nicht
            menue.Show(new Point(x, y));
        };
        symbol.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // A left click hides the window only when it is visible, not minimized and already in
            // front; otherwise it brings the window forward.
            if (Visible && WindowState != FormWindowState.Minimized && GetForegroundWindow() == Handle)
                Hide();
            else
                Nachvorn();
        };
        symbol.Visible = true;
    }

    private void Einlegen(int nr)
    {
        // The file dialog runs modally on the UI thread; only the insert itself moves to a worker,
        // whose error text returns as a balloon tip.
        using (var d = new OpenFileDialog())
        {
            d.Filter = Filter();
            d.CheckFileExists = true;
            d.Title = (En ? "Insert into LANVEDOR drive " : "In LANVEDOR-Laufwerk einlegen ") + nr;
            if (d.ShowDialog() != DialogResult.OK) return;
            var datei = d.FileName;
            _ = Task.Run(async () =>
            {
                var fehler = await dienst.Hintergrund("einlegen", datei, nr);
                if (fehler != null) BeginInvoke(() => Hinweis("TallaNex", fehler));
            });
        }
    }

    private static string Filter()
    {
        // Example: if Abbild.Einbindbar held ".iso" and ".img", the pattern would be
        // "*.iso;*.img", followed by an all-files entry.
        var muster = string.Join(";", Abbild.Einbindbar.Select(x => "*" + x));
        return "Abbilder und Archive|" + muster + "|Alle Dateien|*.*";
    }

    /// <summary>Eine Seite der Oberfläche vom Infobereich aus öffnen</summary>
    private void Seite(string was)
    {
        // Before the page is ready the request is parked in ersterAufruf as a "seite" command,
        // replacing any pending one.
        Nachvorn();
        if (bereit) Senden(JsonSerializer.Serialize(new { e = "seite", d = was }));
        else ersterAufruf = new JsonObject { ["aktion"] = "seite", ["datei"] = was };
    }

    private void Schliessen(object? s, FormClosingEventArgs e)
    {
        // Schließt der Benutzer das Fenster, läuft das Programm im Infobereich weiter
        if (!Start.Leicht && !wirklichBeenden && !hintergrundAus && e.CloseReason == CloseReason.UserClosing && dienst.Schalter("imHintergrund", true))
        {
            e.Cancel = true;
            // The mini player is saved and turned back into the big window before hiding, so the
            // next Nachvorn shows the normal layout.
            if (mini) { MiniMerken(); MiniSetzen(false); }   // zum Hintergrund wieder als normales Fenster
            LageMerken();
            Hide();
            // The tray hint shows once per installation, stored as "trayGezeigt", and once per
            // session through symbolHinweis.
            if (!symbolHinweis && !dienst.Schalter("trayGezeigt", false))
            {
                symbolHinweis = true;
                dienst.Einstellungen.Setzen("trayGezeigt", true);
                Hinweis("TallaNex", En ? "TallaNex keeps running here and manages your virtual drives. Right-click the icon for the drives or to quit."
                    : "TallaNex läuft hier weiter und verwaltet die virtuellen Laufwerke. Rechtsklick auf das Symbol für die Laufwerke oder zum Beenden.");
            }
            return;
        }
        // Hängt das Aufräumen, beendet eine Uhr den Prozess nach zehn Sekunden
        StartLog("Beenden (" + e.CloseReason + ")");
        // Watchdog: if the cleanup below hangs, the process exits after ten seconds; if the close
        // finishes first, the process normally ends before the timer fires.
        _ = Task.Run(async () => { await Task.Delay(10000); StartLog("Aufräumen hing, Prozess wird beendet"); Environment.Exit(0); });
        if (mini) { MiniMerken(); BalkenAus(); }
        abgleich.Stop();
        dienst.Aufraeumen();
        if (Start.Archiv) dienst.ArchivTempWeg();
        // Unloading all drives on exit is opt-in through "beimBeendenEntladen", default off.
        if (!Start.Leicht && dienst.Schalter("beimBeendenEntladen", false))
            try { dienst.Laufwerke.AlleEntladen(); } catch { }
        symbol.Visible = false;
        symbol.Dispose();
        aufrufe?.Dispose();
        // Small archive views do not overwrite the saved window rectangle, which is shared with
        // the large archive dialog and the main window.
        if (Visible && (!Start.Archiv || archivArt == "archiv")) LageMerken();
    }

    public void Beenden()
    {
        // wirklichBeenden makes Schliessen skip the hide-to-tray branch, and the icon is hidden at
        // once so it does not linger while cleanup runs.
        wirklichBeenden = true;
        symbol.Visible = false;
        Close();
    }

    /// <summary>Den Hintergrundbetrieb an- oder abstellen: Symbol weg oder wieder da</summary>
    private void HintergrundSetzen(bool an)
    {
        // Turning background mode off hides the tray icon and makes the next user close end the
        // program; the page is told the new state.
        if (Start.Archiv || Start.Leicht) return;
        hintergrundAus = !an;
        symbol.Visible = an;
        if (an) SymbolTextSetzen();
        Senden(JsonSerializer.Serialize(new { e = "hintergrund", d = an }));
    }

    private void LageMerken()
    {
        try
        {
            // Nothing is saved while minimized; in mini mode the saved big-window bounds are
            // stored, and when maximized its RestoreBounds.
            if (WindowState == FormWindowState.Minimized) return;
            // den Normalzustand merken, nicht die maximierte Fläche
            var lage = mini ? vorMiniLage : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            dienst.Einstellungen.Setzen("fenster", new JsonObject
            {
                ["x"] = lage.X, ["y"] = lage.Y, ["b"] = lage.Width, ["h"] = lage.Height,
                ["max"] = WindowState == FormWindowState.Maximized,
            });
        }
        catch { }
    }

    // IHost: das Fenster stellt dem Dienst Dialoge und Windows-Anbindung bereit

    public string Exe => Environment.ProcessPath ?? Application.ExecutablePath;

    public void Oeffnen(string ziel)
    {
        // Errors from the shell, such as an unknown target, are swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel) { UseShellExecute = true }); }
        catch { }
    }

    public void Autostart(bool an) => WindowsEinbindung.Autostart(an);

    public bool AutostartAn => WindowsEinbindung.AutostartAn;

    public void Kontextmenue()
    {
        // Passes the current drive numbers and letters with the "kontextmenue" switch, on by
        // default, and the language to WindowsEinbindung.
        if (Start.Leicht) return;
        try
        {
            var laufwerke = dienst.Laufwerke.Liste().OfType<JsonObject>()
                .Select(x => (nr: (int?)x["nr"] ?? 1, buchstabe: (string?)x["buchstabe"] ?? "")).ToList();
            WindowsEinbindung.Kontextmenue(dienst.Schalter("kontextmenue", true), En, laufwerke);
        }
        catch { }
    }

    public void Hinweis(string titel, string text)
    {
        // The balloon shows for 4000 ms with text cut to 250 characters.
        try { symbol.ShowBalloonTip(4000, titel, text.Length > 250 ? text[..250] : text, ToolTipIcon.Info); }
        catch { }
    }

    public string[]? DateienWaehlen(string filter, bool mehrere)
    {
        // Dienst may call from worker threads, so the dialog is marshalled to the UI thread with
        // Invoke, which blocks until it closes; cancelling returns null.
        return (string[]?)Invoke(() =>
        {
            using var d = new OpenFileDialog
            {
                CheckFileExists = true,
                Multiselect = mehrere,
                Filter = filter == "" ? (En ? "All files|*.*" : "Alle Dateien|*.*") : filter,
            };
            return d.ShowDialog(this) == DialogResult.OK ? d.FileNames : null;
        });
    }

    public string? Speichern(string filter, string vorschlag)
    {
        // Without a filter only ISO is offered; a suggested path seeds the folder and file name,
        // and a malformed one is ignored.
        return (string?)Invoke(() =>
        {
            using var d = new SaveFileDialog
            {
                Filter = filter == "" ? "ISO|*.iso" : filter,
                OverwritePrompt = true,
            };
            try
            {
                if (vorschlag != "")
                {
                    var ordner = Path.GetDirectoryName(vorschlag);
                    if (!string.IsNullOrEmpty(ordner)) d.InitialDirectory = ordner;
                    d.FileName = Path.GetFileName(vorschlag);
                }
            }
            catch { }
            return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
        });
    }

    /// <summary>Einzelne Dateien oder einen ganzen Ordner mit einem Dialog wählen</summary>
    public string[]? InhaltWaehlen(string filter, string vorschlag)
    {
        // Lets the user pick files or a whole folder in one dialog: turning off name and existence
        // checks allows confirming the placeholder name inside a folder.
        return (string[]?)Invoke(() =>
        {
        // Der Dateidialog nimmt auch einen Ordner: hineingehen und mit dem
        // vorgegebenen Namen bestätigen.
        var textAuswahl = En ? "Take this folder" : "Diesen Ordner nehmen";
        using var d = new OpenFileDialog
        {
            CheckFileExists = false,
            CheckPathExists = true,
            ValidateNames = false,
            Multiselect = true,
            FileName = textAuswahl,
            Title = En ? "Open the folder and click \"Open\" (or select single tracks)"
                       : "In den Ordner gehen und \"Öffnen\" klicken (oder einzelne Titel markieren)",
            Filter = filter == "" ? (En ? "All files|*.*" : "Alle Dateien|*.*") : filter,
        };
        try
        {
            if (vorschlag != "" && Directory.Exists(vorschlag)) d.InitialDirectory = vorschlag;
        }
        catch { }
        if (d.ShowDialog(this) != DialogResult.OK) return null;
        // Real existing files win; only when none were selected is a folder derived from the
        // entries.
        var dateien = d.FileNames.Where(File.Exists).ToArray();
        if (dateien.Length > 0) return dateien;
        // ohne Dateien gilt der Ordner
        var ordner = d.FileNames.Select(x => Directory.Exists(x) ? x : Path.GetDirectoryName(x)!).FirstOrDefault(Directory.Exists);
        return ordner == null ? null : [ordner!];
        });
    }

    /// <summary>Mehrere Ordner auf einmal wählen</summary>
    public string[]? OrdnerWaehlenMehrere(string vorschlag)
    {
        return (string[]?)Invoke(() =>
        {
            var ausgewaehlt = OrdnerMehrfach.Waehlen(Handle,
                En ? "TallaNex – select one or more folders (Ctrl or Shift for several)"
                   : "TallaNex – einen oder mehrere Ordner markieren (mit Strg oder Umschalt mehrere)", vorschlag);
            // Duplicates are removed ignoring case and the list is sorted by the current culture;
            // a null result from the picker stays null.
            return ausgewaehlt?.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
        });
    }

    public string? OrdnerWaehlen(string vorschlag)
    {
        // The suggested folder is used as the start folder only if it exists; cancelling returns
        // null.
        return (string?)Invoke(() =>
        {
            using var d = new FolderBrowserDialog
            {
                UseDescriptionForTitle = true,
                Description = "TallaNex",
                ShowNewFolderButton = true,
            };
            try
            {
                if (vorschlag != "" && Directory.Exists(vorschlag)) d.InitialDirectory = vorschlag;
            }
            catch { }
            return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
        });
    }
}
