using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using TallaNex.Kern;

namespace TallaNex;

/// <summary>
/// Der Einstieg: liest die Befehlszeile (die Aufrufe, die WindowsEinbindung anmeldet und
/// Hauptfenster startet), wählt den Programmteil – TallaNex, LANVEDOR Player oder LANVEDOR
/// Archiv – und öffnet sein Fenster. Läuft der Teil schon, geht der Aufruf als Datei an ihn.
/// </summary>
internal static class Start
{
    /// <summary>LANVEDOR Player (--player, --abspielen, --dazu).</summary>
    public static bool Player { get; private set; }

    /// <summary>LANVEDOR Archiv (--archiv, --packen, --entpacken).</summary>
    public static bool Archiv { get; private set; }

    /// <summary>Ein Teil, der die virtuellen Laufwerke nicht verwaltet: Player und Archiv.</summary>
    public static bool Leicht => Player || Archiv;

    /// <summary>Modus und Dateien für das Archivfenster (packen, entpacken, konfig, neu, archiv).</summary>
    public static JsonObject? ArchivAufruf { get; private set; }

    /// <summary>Ein installierter «LANVEDOR Player.exe», sonst null.</summary>
    public static string? PlayerExe { get; } = PlayerSuchen();

    /// <summary>Hier legen weitere Starts ihren Aufruf ab; jeder Teil hat seinen eigenen Ordner.</summary>
    public static string Aufrufordner => Path.Combine(Hilfen.Lokal, Player ? "aufrufe-player" : "aufrufe");

    // hält den Platz des laufenden Teils, solange der Prozess lebt
    private static Mutex? einmal;
    private static FileStream? sperre;

    [STAThread]
    public static void Main(string[] args)
    {
        Hauptfenster.StartLog("Start: " + string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
        string aktion = "", datei = "";
        var nr = 0;
        var tray = false;
        for (var i = 0; i < args.Length; i++)
        {
            // der nächste Wert, wenn er kein Schalter ist
            string Wert() => i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
            var schalter = args[i];
            switch (schalter)
            {
                case "--tray": tray = true; break;
                case "--player": Player = true; break;
                case "--abspielen" or "--dazu":
                    Player = true;
                    aktion = schalter[2..];
                    datei = Wert();
                    break;
                case "--einlegen" or "--einlegenIn" or "--entladen":
                    aktion = schalter[2..];
                    datei = Wert();
                    break;
                case "--nr": _ = int.TryParse(Wert(), out nr); break;
                case "--aktion": aktion = Wert(); break;
                case "--datei": datei = Wert(); break;
                case "--archiv":
                {
                    Archiv = true;
                    var f = Wert();
                    // ohne Datei: ein neues Archiv anlegen
                    ArchivAufruf = f == "" ? new JsonObject { ["modus"] = "neu" } : Aufruf("archiv", null, f);
                    break;
                }
                case "--packen":
                {
                    Archiv = true;
                    var art = Wert();
                    // «dialog» öffnet den Assistenten: Format, Stärke, Name
                    ArchivAufruf = art == "dialog" ? Aufruf("konfig", null, Wert()) : Aufruf("packen", art, Wert());
                    break;
                }
                case "--entpacken":
                {
                    Archiv = true;
                    var art = Wert();
                    ArchivAufruf = Aufruf("entpacken", art, Wert());
                    break;
                }
            }
        }
        if (Archiv) Player = false;
        // Player und TallaNex laufen je einmal; jedes Archiv hat sein eigenes Fenster.
        if (!Archiv && !Erster(Player ? "Player" : "TallaNex"))
        {
            Weitergeben(aktion, datei, nr, !tray);
            return;
        }
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Hauptfenster.StartLog("Fehler: " + e.ExceptionObject);
        Application.ThreadException += (_, e) => Hauptfenster.StartLog("Fehler: " + e.Exception);
        var daten = Hilfen.Ordner(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TallaNex"));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Hauptfenster(daten, tray, Admin(), aktion, datei, nr));
    }

    private static JsonObject Aufruf(string modus, string? art, string datei)
    {
        var a = new JsonObject { ["modus"] = modus };
        if (art != null) a["art"] = art;
        a["dateien"] = datei == "" ? new JsonArray() : new JsonArray(datei);
        return a;
    }

    /// <summary>Läuft dieser Teil noch nicht, gehört der Platz jetzt diesem Prozess.</summary>
    private static bool Erster(string teil)
    {
        if (Type.GetType("Mono.Runtime") == null)
        {
            einmal = new Mutex(true, @"Local\TallaNex." + teil, out var neu);
            return neu;
        }
        // Mono teilt benannte Mutexe nicht zwischen Prozessen; dort hält eine gesperrte Datei den Platz.
        sperre = new FileStream(Path.Combine(Hilfen.Lokal, teil + ".sperre"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { sperre.Lock(0, 1); return true; }
        catch (IOException) { return false; }
    }

    /// <summary>Den Aufruf dem laufenden Fenster übergeben: als Datei, die erst fertig geschrieben
    /// ihren Namen *.json bekommt.</summary>
    private static void Weitergeben(string aktion, string datei, int nr, bool zeigen)
    {
        try
        {
            Directory.CreateDirectory(Aufrufordner);
            var name = Path.Combine(Aufrufordner, Guid.NewGuid().ToString("N"));
            File.WriteAllText(name + ".tmp", JsonSerializer.Serialize(new { aktion, datei, nr, zeigen }));
            File.Move(name + ".tmp", name + ".json");
            Hauptfenster.StartLog($"Aufruf an das laufende Fenster: aktion={aktion} datei={datei} nr={nr} zeigen={zeigen}");
        }
        catch (Exception ex) { Hauptfenster.StartLog("Aufruf nicht übergeben: " + ex.Message); }
    }

    private static bool Admin()
    {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>Der LANVEDOR Player neben diesem Programm oder in seinem Programmordner.</summary>
    private static string? PlayerSuchen()
    {
        foreach (var ordner in new[]
        {
            AppDomain.CurrentDomain.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LANVEDOR Tools", "LANVEDOR Player"),
        })
        {
            var exe = Path.Combine(ordner, "LANVEDOR Player.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }
}
