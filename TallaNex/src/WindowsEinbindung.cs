using System.Diagnostics;
using System.Runtime.InteropServices;
using TallaNex.Kern;
using Microsoft.Win32;

namespace TallaNex;

/// <summary>
/// Bindet das Programm in Windows ein: Kontextmenüs für Abbilder, Archive,
/// Medien, Laufwerke und Ordner, Verknüpfungen mit eigenen Symbolen je Format
/// (<see cref="FormatSymbole"/>), Anmeldung als Standard-App, Autostart
/// als geplante Aufgabe und saubere Abmeldung. LANVEDOR Player wird, falls
/// installiert, im selben Stil angemeldet.
///
/// Alle Schlüssel liegen unter
/// <c>HKCU\Software\Classes</c> bzw. <c>HKCU\Software\LANVEDOR Tools</c>.
/// </summary>
internal static class WindowsEinbindung
{
    const string Name = "TallaNex";
    // Der Player meldet sich für eigene Formate an — eine eigene Programm-Kennung,
    // damit Windows ihn als eigenes Programm kennt.
    const string PlayerVerb = "LANVEDORPlayer";
    // Das Packmenü für ALLE Dateien und Ordner.
    const string Packen = "TallaNexPacken";
    // Das Archiv-Menü (LANVEDOR-Archiv-Format, .glxb) — und das Laufwerk-Menü.
    const string ArchivMenue = "TallaNexArchiv";
    const string LaufwerkMenue = "TallaNexLaufwerk";
    // LANVEDOR Burns eigene Angaben, auf die Windows für die Standard-Apps zeigt.
    const string App = @"Software\LANVEDOR Tools\TallaNex\Capabilities";
    // LANVEDOR Players eigene Angaben — damit er als eigenes Programm erscheint.
    const string PlayerApp = @"Software\LANVEDOR Tools\LANVEDOR Player\Capabilities";
    const string Aufgabe = "TallaNex";

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int wEventId, uint uFlags,
                                      nint dwItem1, nint dwItem2);

    static string Exe => Environment.ProcessPath!;
    static string Befehl(string argumente, string? exe = null) =>
        $"\"{exe ?? Exe}\" {argumente}";

    // LANVEDOR Player, falls installiert — dann übernimmt er die Medien.
    static string? Player => Start.PlayerExe;

    /// <summary>
    /// Alle Stellen, an denen Menü-Einträge stehen — damit <see cref="Abmelden"/>
    /// sie finden kann.
    /// </summary>
    static IEnumerable<string> Schluessel()
    {
        foreach (string endung in Abbild.Einbindbar.Concat(Medien.Alle))
            yield return $@"Software\Classes\SystemFileAssociations\{endung}\shell\{Name}";
        yield return $@"Software\Classes\Drive\shell\{Name}";
        yield return $@"Software\Classes\Directory\shell\{Name}";
        yield return $@"Software\Classes\*\shell\{Packen}";
        yield return $@"Software\Classes\Directory\shell\{Packen}";
        yield return $@"Software\Classes\SystemFileAssociations\.glxb\shell\{Name}";
        // .glxb (LANVEDOR Archive) — eigenes Archiv-Format
        foreach (string e in Abbild.Einbindbar.Append(".glxb"))
        {
            yield return $@"Software\Classes\SystemFileAssociations\{e}\shell\{ArchivMenue}";
            yield return $@"Software\Classes\SystemFileAssociations\{e}\shell\{LaufwerkMenue}";
        }
        yield return $@"Software\Classes\Drive\shell\{LaufwerkMenue}";
        // Player-Menü für DVD-Laufwerke
        yield return $@"Software\Classes\DVD\shell\{PlayerVerb}";
    }

    /// <summary>
    /// Schreibt die Kontextmenüs neu (oder entfernt sie nur, wenn
    /// <paramref name="an"/> falsch ist) und danach die Verknüpfungen.
    /// <paramref name="laufwerke"/> sind die LANVEDOR-Laufwerke des Rechners
    /// mit Nummer und Laufwerkbuchstaben.
    /// </summary>
    public static void Kontextmenue(
        bool an, bool en, List<(int nr, string buchstabe)> laufwerke)
    {
        try
        {
            // ── abmelden ──
            foreach (string schluessel in Schluessel())
            {
                // Every key from Schluessel() is deleted first, even when the menus are written
                // again straight after. Entries for formats or drives that no longer apply
                // therefore never outlive a new run. The false argument means a missing key throws
                // nothing, and the empty catch lets one locked key not stop the rest.
                try { Registry.CurrentUser.DeleteSubKeyTree(schluessel, false); }
                catch { }
            }
            // With an false the method stops after the deletion, so the file associations in
            // Verknuepfen are neither rewritten nor removed here; only Abmelden takes those away.
            if (!an) return;

            // ── Abbilder ─────────────────────────────────
            foreach (string endung in Abbild.Einbindbar)
            {
                // Archive formats in Einbindbar get the archive menu in addition to the drive and
                // action menus. In the action menu they lose burn, stick and edit and keep only
                // the ISO conversion.
                bool archiv = Abbild.Archive.Contains(endung);
                if (archiv)
                    // Archiv → Vorgänge am Archiv (Dateien entpacken …)
                    using (RegistryKey k = Menue($@"Software\Classes\SystemFileAssociations\{endung}\shell\{ArchivMenue}",
                                                 en ? "LANVEDOR Archive" : "LANVEDOR Archiv",
                                                 Archivsymbol))
                    {
                        int nr = 1;
                        ArchivEintraege(k, ref nr, en);
                    }

                // Abbild → Laufwerk: aus Windows heraus einlegen
                using (RegistryKey k = Menue($@"Software\Classes\SystemFileAssociations\{endung}\shell\{LaufwerkMenue}",
                                             en ? "LANVEDOR Drive" : "LANVEDOR Laufwerk",
                                             Laufwerksymbol))
                {
                    int nr = 1;
                    Eintrag(k, nr++, en ? "Insert into LANVEDOR drive" : "In LANVEDOR-Laufwerk einlegen",
                            "--einlegen \"%1\"", symbol: Laufwerksymbol);
                    // Per-drive entries appear only with two or more drives. With one drive the
                    // plain "insert" entry is enough, and the list would only repeat it.
                    if (laufwerke.Count > 1)
                        foreach ((int laufwerkNr, string buchstabe) in laufwerke)
                            Eintrag(k, nr++,
                                    (en ? "   … into LANVEDOR drive " : "   … in LANVEDOR-Laufwerk ") + laufwerkNr
                                    + (buchstabe != "" ? $" ({buchstabe}:)" : ""),
                                    $"--einlegen \"%1\" --nr {laufwerkNr}", symbol: Laufwerksymbol);
                }

                // Abbild → Vorgänge am Abbild (brennen, umwandeln …)
                using (RegistryKey k = Menue(
                           $@"Software\Classes\SystemFileAssociations\{endung}\shell\{Name}", Aufgabe))
                {
                    int nr = 1;
                    if (!archiv)
                    {
                        Eintrag(k, nr++, en ? "Burn to disc …" : "Auf Disc brennen …",
                                "--aktion brennen --datei \"%1\"");
                        Eintrag(k, nr++, en ? "Write to USB stick …" : "Auf USB-Stick schreiben …",
                                "--aktion stick --datei \"%1\"");
                        Eintrag(k, nr++, en ? "Open and edit …" : "Öffnen und bearbeiten …",
                                "--aktion bearbeiten --datei \"%1\"");
                    }
                    // An .iso gets no "convert to ISO" entry. So for an archive that is also .iso,
                    // the action submenu would be left empty.
                    if (endung != ".iso")
                        Eintrag(k, nr++, en ? "Convert to ISO …" : "In ISO umwandeln …",
                                "--aktion umwandeln --datei \"%1\"");
                }
            }
            // .glxb
            using (RegistryKey k = Menue($@"Software\Classes\SystemFileAssociations\.glxb\shell\{ArchivMenue}",
                                        en ? "LANVEDOR Archive" : "LANVEDOR Archiv",
                                        Archivsymbol))
            {
                int nr = 1;
                ArchivEintraege(k, ref nr, en);
            }
            // Dateien und Ordner → packen: .glxb zuerst, dann die übrigen
            // Formate und die Auswahl im Dialog.
            foreach (string ziel in new[]
            {
                $@"Software\Classes\*\shell\{Packen}",
                $@"Software\Classes\Directory\shell\{Packen}",
            })
            using (RegistryKey k = Menue(ziel, Aufgabe))
            {
                // Menue has already set MUIVerb to Aufgabe; this overwrites it with the packing
                // text, so the order of the two calls matters.
                k.SetValue("MUIVerb", en ? "Pack with LANVEDOR Archive" : "Mit LANVEDOR Archiv packen");
                string? glxb = FormatSymbole.Pfad(".glxb");
                if (glxb != null) k.SetValue("Icon", $"\"{glxb}\",0");
                // The "Player" multi-select model lets Explorer show the verb for a selection of
                // any size.
                k.SetValue("MultiSelectModel", "Player");
                int nr = 1;
                Eintrag(k, nr++, en ? "Pack as GLXB (LANVEDOR archive)" : "Als GLXB packen (LANVEDOR-Archiv)",
                        "--packen glxb \"%1\"", symbol: FormatSymbole.Pfad(".glxb"));
                Eintrag(k, nr++, en ? "Pack as ZIP" : "Als ZIP packen", "--packen zip \"%1\"",
                        symbol: FormatSymbole.Pfad(".zip"));
                if (Packer.SiebenZip != null)
                    Eintrag(k, nr++, en ? "Pack as 7z" : "Als 7z packen", "--packen 7z \"%1\"",
                            symbol: FormatSymbole.Pfad(".7z"));
                if (Packer.WinRar != null)
                    Eintrag(k, nr++, en ? "Pack as RAR" : "Als RAR packen", "--packen rar \"%1\"",
                            symbol: FormatSymbole.Pfad(".rar"));
                Eintrag(k, nr++, en ? "Configure archive … (format, strength, name)"
                                    : "Archiv konfigurieren … (Format, Stärke, Name)",
                        "--packen dialog \"%1\"", flags: 0x20);
            }

            // LANVEDOR-Laufwerke des Rechners: aus Windows heraus einlegen / entladen
            // / im LANVEDOR Player abspielen — nur wenn eines einen Buchstaben hat.
            if (laufwerke.Any(x => x.buchstabe != ""))
                using (RegistryKey k = Menue(
                    $@"Software\Classes\Drive\shell\{LaufwerkMenue}",
                    en ? "LANVEDOR Drive" : "LANVEDOR Laufwerk", Laufwerksymbol))
                {
                    // Fixed numbers 1 to 3 rather than a counter. Entry 3 exists only with the
                    // Player, and no later entry depends on the gap.
                    Eintrag(k, 1, en ? "Insert image into this LANVEDOR drive …"
                                     : "Abbild in dieses LANVEDOR-Laufwerk einlegen …",
                            "--einlegenIn \"%1\"", symbol: Laufwerksymbol);
                    Eintrag(k, 2, en ? "Unload this LANVEDOR drive"
                                     : "Dieses LANVEDOR-Laufwerk entladen",
                            "--entladen \"%1\"", symbol: Laufwerksymbol);
                    if (Player != null)
                        Eintrag(k, 3, en ? "Play in LANVEDOR Player"
                                         : "Im LANVEDOR Player abspielen",
                                "\"%1\"", flags: 0x20, exe: Player);
                }

            // Player-Menü für DVD-Laufwerke
            if (Player != null)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\DVD\shell\{PlayerVerb}")!)
                {
                    k.SetValue("", en ? "Play with LANVEDOR Player" : "Mit LANVEDOR Player wiedergeben");
                    k.SetValue("MUIVerb", en ? "Play with LANVEDOR Player" : "Mit LANVEDOR Player wiedergeben");
                    k.SetValue("Icon", $"\"{Player}\",0");
                    k.SetValue("Position", "Top");
                    using (RegistryKey c = k.CreateSubKey("command")!)
                        c.SetValue("", Befehl("\"%1\"", Player));
                }
            // Ein Laufwerk (Rechner oder CD/DVD):
            using (RegistryKey k = Menue(
                       $@"Software\Classes\Drive\shell\{Name}", Aufgabe))
            {
                // The number passed to Eintrag becomes a two-digit key name ("01", "02"…).
                // Explorer sorts subcommands by that name, so the counter fixes the visible order.
                int nr = 1;
                Eintrag(k, nr++, en ? "Save disc as ISO …" : "Disc als ISO speichern …",
                        "--aktion iso --datei \"%1\"");
                Eintrag(k, nr++, en ? "Rip music CD …" : "Musik-CD rippen …",
                        "--aktion rippen --datei \"%1\"");
                Eintrag(k, nr++, en ? "Burn this drive's content …" : "Inhalt brennen …",
                        "--aktion brennen --datei \"%1\"");
                if (Player != null)
                    Eintrag(k, nr++, en ? "Play in LANVEDOR Player" : "Im LANVEDOR Player abspielen",
                            "\"%1\"", flags: 0x20, exe: Player);
            }
            // Ordner
            using (RegistryKey k = Menue(
                       $@"Software\Classes\Directory\shell\{Name}", Aufgabe))
            {
                Eintrag(k, 1, en ? "Burn folder to disc …" : "Ordner auf Disc brennen …",
                        "--aktion brennen --datei \"%1\"");
                Eintrag(k, 2, en ? "Save folder as ISO …" : "Ordner als ISO speichern …",
                        "--aktion isoOrdner --datei \"%1\"");
                Eintrag(k, 3, en ? "Audio CD from this folder …" : "Audio-CD aus diesem Ordner …",
                        "--aktion audio --datei \"%1\"");
                // Entry 4 always exists: with the Player it opens the folder there, without it
                // TallaNex plays it itself.
                if (Player != null)
                    Eintrag(k, 4, en ? "Play folder in LANVEDOR Player" : "Ordner im LANVEDOR Player abspielen",
                            "\"%1\"", flags: 0x20, exe: Player);
                else
                    Eintrag(k, 4, en ? "Play folder" : "Ordner abspielen",
                            "--abspielen \"%1\"", flags: 0x20);
            }
            // Medien-Dateien: abspielen, brennen, umwandeln
            foreach (string endung in Medien.Alle)
            {
                bool video = Medien.VideoEndungen.Contains(endung);
                using (RegistryKey k = Menue(
                           $@"Software\Classes\SystemFileAssociations\{endung}\shell\{Name}", Aufgabe))
                {
                    // As with packing, the Player model allows a multi-file selection to be played
                    // or queued in one go.
                    k.SetValue("MultiSelectModel", "Player");
                    int nr = 1;
                    if (Player != null)
                    {
                        Eintrag(k, nr++, en ? "Play in LANVEDOR Player" : "Im LANVEDOR Player abspielen",
                                "\"%1\"", exe: Player);
                        Eintrag(k, nr++, en ? "Add to LANVEDOR Player playlist" : "Zur Playlist im LANVEDOR Player",
                                "--dazu \"%1\"", exe: Player);
                    }
                    else
                    {
                        Eintrag(k, nr++, en ? "Play" : "Abspielen", "--abspielen \"%1\"");
                        Eintrag(k, nr++, en ? "Add to playlist" : "Zur Playlist hinzufügen",
                                "--dazu \"%1\"");
                    }
                    if (video)
                    {
                        Eintrag(k, nr++, en ? "Burn as video DVD with TallaNex …"
                                            : "Mit TallaNex als Video-DVD brennen …",
                                "--aktion videodvd --datei \"%1\"", flags: 0x20);
                        Eintrag(k, nr++, en ? "Burn as Blu-ray with TallaNex …"
                                            : "Mit TallaNex als Blu-ray brennen …",
                                "--aktion bluray --datei \"%1\"");
                    }
                    else
                        Eintrag(k, nr++, en ? "Burn audio CD with TallaNex …"
                                            : "Mit TallaNex als Audio-CD brennen …",
                                "--aktion audio --datei \"%1\"", flags: 0x20);
                    Eintrag(k, nr++, en ? "Convert with TallaNex …" : "Mit TallaNex umwandeln …",
                            "--aktion medien --datei \"%1\"");
                }
            }

            // Associations are written only after the menus, inside the same outer try. A failure
            // in any menu step therefore skips them and the icon refresh.
            Verknuepfen(en);
            // Neue Symbole geschrieben — Windows die Verknüpfungen neu
            // einlesen lassen.
            if (FormatSymbole.Neu)
            {
                FormatSymbole.Neu = false;
                // 0x08000000 is SHCNE_ASSOCCHANGED with no items: Explorer rereads associations
                // and icons.
                SHChangeNotify(0x08000000, 0, nint.Zero, nint.Zero);
            }
        }
        catch { }
    }

    /// <summary>
    /// Zeigt die Standardwahl des Benutzers für .glxb auf ein fremdes
    /// Programm, wird sie gelöscht; fremde Einträge unter
    /// OpenWithProgids von .glxb werden entfernt.
    /// </summary>
    static void GlxbUebernehmen()
    {
        // UserChoice von .glxb: zeigt sie nicht auf TallaNex, wird sie gelöscht.
        try
        {
            using RegistryKey? auswahl = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer" +
                @"\FileExts\.glxb\UserChoice");
            string? prog = auswahl?.GetValue("ProgId") as string;
            // A choice is left alone when it is TallaNex.glxb or contains "TallaNex" in any case.
            // Anything else, but not a missing value, gets deleted.
            if (prog != null
                && prog != "TallaNex.glxb"
                && !prog.Contains(Aufgabe, StringComparison.OrdinalIgnoreCase))
            {
                // The read handle is closed before DeleteSubKeyTree runs on the same path. The
                // later using-dispose on a closed key does nothing more.
                auswahl!.Close();   // sonst kein Löschen möglich
                Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer" +
                    @"\FileExts\.glxb\UserChoice", false);
                SHChangeNotify(0x08000000, 0, nint.Zero, nint.Zero);
            }
        }
        catch { }
        // OpenWithProgids: alle Einträge außer dem eigenen entfernen.
        try
        {
            using RegistryKey? oeffnenMit = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\.glxb\OpenWithProgids", true);
            if (oeffnenMit != null)
                foreach (string wert in oeffnenMit.GetValueNames())
                    if (wert != "TallaNex.glxb" && wert != "")
                        oeffnenMit.DeleteValue(wert, false);
        }
        catch { }
    }

    static void Verknuepfen(bool en)
    {
        // Symbol je Format aus den Format-Symbolen — fehlt eines, das
        // Symbol der Exe.
        string Symbol(string endung)
        {
            string? pfad = FormatSymbole.Pfad(endung);
            if (pfad == null)
                return $"\"{Exe}\",0";
            return $"\"{pfad}\",0";
        }

        // Capabilities must exist before RegisteredApplications points to its path, and the
        // FileAssociations below it is what Default Apps lists.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(App)!)
        {
            k.SetValue("ApplicationName", Aufgabe);
            k.SetValue("ApplicationDescription",
                en ? "Burn, images, virtual drives, player and converter"
                   : "Brennen, Abbilder, virtuelle Laufwerke, Player und Umwandler");
            k.SetValue("ApplicationIcon", $"\"{Exe}\",0");
            using (RegistryKey fa = k.CreateSubKey("FileAssociations")!)
            {
                // TallaNex als Standard-App melden.
                using (RegistryKey s = Registry.CurrentUser.CreateSubKey(
                                            @"Software\RegisteredApplications")!)
                    s.SetValue(Aufgabe, App);

                // Eintrag unter Applications für „Öffnen mit".
                using (RegistryKey app = Registry.CurrentUser.CreateSubKey(
                    @"Software\Classes\Applications\TallaNex.exe")!)
                {
                    app.SetValue("FriendlyAppName", Aufgabe);
                    using (RegistryKey cmd = app.CreateSubKey(@"shell\open\command")!)
                        cmd.SetValue("", Befehl("\"%1\""));
                    using RegistryKey typen = app.CreateSubKey("SupportedTypes")!;
                    // GLXB-Datei: eigene ProgId mit Anzeigename, Symbol und Befehl.
                    using (RegistryKey kennung = Registry.CurrentUser.CreateSubKey(@"Software\Classes\TallaNex.glxb")!)
                    {
                        kennung.SetValue("", en ? "LANVEDOR archive" : "LANVEDOR-Archiv");
                        using (RegistryKey icon = kennung.CreateSubKey("DefaultIcon")!)
                            icon.SetValue("", Symbol(".glxb"));
                        using (RegistryKey cmd = kennung.CreateSubKey(@"shell\open\command")!)
                            cmd.SetValue("", Befehl("--archiv \"%1\""));
                    }
                    // Die Endung .glxb auf die eigene ProgId zeigen lassen.
                    using (RegistryKey glxb = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.glxb")!)
                    {
                        glxb.SetValue("", "TallaNex.glxb");
                        glxb.SetValue("Content Type", "application/x-glxb");
                        using RegistryKey oeffnenMit = glxb.CreateSubKey("OpenWithProgids")!;
                        // OpenWithProgids entries are marked by the value name alone; the value is
                        // an empty REG_NONE.
                        oeffnenMit.SetValue("TallaNex.glxb", Array.Empty<byte>(),
                                           RegistryValueKind.None);
                    }

                    fa.SetValue(".glxb", "TallaNex.glxb");
                    typen.SetValue(".glxb", "");

                    // Run after .glxb has been pointed at TallaNex.glxb, so the removal of other
                    // owners happens once TallaNex's own claim is in place.
                    GlxbUebernehmen();

                    // Ist LANVEDOR Player installiert, gehören ihm die
                    // Medien-Dateien.
                    string? player = Player;
                    // The Player is registered before the loop. It deletes TallaNex's media ProgIds
                    // and FileAssociations values, and the loop below then leaves media out, so
                    // nothing writes them back.
                    if (player != null)
                        PlayerAnmelden(en, player, Symbol);

                    // Abbilder immer, Medien nur ohne LANVEDOR Player.
                    foreach (string endung in Abbild.Einbindbar.Concat(
                                             player != null ? [] : Medien.Alle))
                    {
                        bool medium = Medien.Alle.Contains(endung);
                        // The ProgId is Name plus the extension, e.g. ".iso" becomes "TallaNex.iso".
                        // VerknuepfenEntfernen and PlayerAnmelden rebuild exactly this name to
                        // delete it.
                        string name = Name + endung;
                        using (RegistryKey kennung = Registry.CurrentUser.CreateSubKey(
                                   $@"Software\Classes\{name}")!)
                        {
                            bool archiv = Abbild.Archive.Contains(endung);
                            kennung.SetValue("",
                                (medium ? Medien.VideoEndungen.Contains(endung)
                                            ? en ? "Video" : "Video"
                                            : en ? "Music" : "Musik"
                                 : archiv ? en ? "Archive" : "Archiv"
                                 : en ? "Disc image" : "Abbild")
                                + $" ({endung.TrimStart('.').ToUpperInvariant()})");
                            using (RegistryKey icon = kennung.CreateSubKey("DefaultIcon")!)
                                icon.SetValue("", Symbol(endung));
                            // The open command follows the kind: media play, archives open, other
                            // images are inserted into a drive.
                            using (RegistryKey cmd = kennung.CreateSubKey(@"shell\open\command")!)
                                cmd.SetValue("", Befehl(
                                    (medium ? "--abspielen "
                                     : archiv ? "--archiv "
                                     : "--einlegen ") + "\"%1\""));
                        }
                        // „Öffnen mit"-Kandidat für die Endung.
                        using (RegistryKey oeffnenMit = Registry.CurrentUser.CreateSubKey(
                                   $@"Software\Classes\{endung}\OpenWithProgids")!)
                            oeffnenMit.SetValue(name, Array.Empty<byte>(), RegistryValueKind.None);
                        // Standard-App-Angaben und unterstützte Typen.
                        fa.SetValue(endung, name);
                        typen.SetValue(endung, "");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Meldet LANVEDOR Player für die Medien-Dateien an — mit eigener ProgId je
    /// Format, eigenen Standard-App-Angaben und einem Verb „zur Playlist".
    /// Die Medien-Verknüpfungen von TallaNex werden dafür entfernt.
    /// </summary>
    static void PlayerAnmelden(bool en, string player, Func<string, string> symbol)
    {
        // Medienverknüpfungen gehören LANVEDOR Player.
        foreach (string endung in Medien.Alle)
        {
            // "TallaNex" + endung matches Name + endung from Verknuepfen, so the ProgId written there is
            // the one removed here.
            try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\TallaNex{endung}", false); }
            catch { }
            try
            {
                using RegistryKey? oeffnenMit = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Classes\{endung}\OpenWithProgids", true);
                oeffnenMit?.DeleteValue(Name + endung, false);
            }
            catch { }
            try
            {
                using RegistryKey? f = Registry.CurrentUser.OpenSubKey(
                    $@"Software\LANVEDOR Tools\TallaNex\Capabilities\FileAssociations", true);
                // Only the media values of TallaNex's FileAssociations are deleted; image values
                // stay.
                f?.DeleteValue(endung, false);
            }
            catch { }
        }

        using RegistryKey k = Registry.CurrentUser.CreateSubKey(PlayerApp)!;
        k.SetValue("ApplicationName", "LANVEDOR Player");
        k.SetValue("ApplicationDescription",
            en ? "Music and video player" : "Player für Musik und Video");
        k.SetValue("ApplicationIcon", $"\"{player}\",0");
        using RegistryKey fa = k.CreateSubKey("FileAssociations")!;
        using (RegistryKey s = Registry.CurrentUser.CreateSubKey(
                                    @"Software\RegisteredApplications")!)
            s.SetValue("LANVEDOR Player", PlayerApp);

        using RegistryKey app = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\Applications\LANVEDOR Player.exe")!;
        app.SetValue("FriendlyAppName", "LANVEDOR Player");
        using (RegistryKey cmd = app.CreateSubKey(@"shell\open\command")!)
            cmd.SetValue("", Befehl("\"%1\"", player));
        using RegistryKey typen = app.CreateSubKey("SupportedTypes")!;

        foreach (string endung in Medien.Alle)
        {
            // The ProgId for the Player is PlayerVerb plus the extension, e.g.
            // "LANVEDORPlayer.mp4".
            string name = PlayerVerb + endung;
            using (RegistryKey kennung = Registry.CurrentUser.CreateSubKey(
                       $@"Software\Classes\{name}")!)
            {
                kennung.SetValue("",
                    (Medien.VideoEndungen.Contains(endung)
                        ? "Video"
                        : en ? "Music" : "Musik")
                    + $" ({endung.TrimStart('.').ToUpperInvariant()})");
                using (RegistryKey icon = kennung.CreateSubKey("DefaultIcon")!)
                    icon.SetValue("", symbol(endung));
                using (RegistryKey cmd = kennung.CreateSubKey(@"shell\open\command")!)
                    cmd.SetValue("", Befehl("\"%1\"", player));
                // enqueue gets its caption and its command as two separate subkeys, written one
                // after the other.
                using (RegistryKey dazu = kennung.CreateSubKey(@"shell\enqueue")!)
                    dazu.SetValue("", en ? "Add to LANVEDOR Player playlist" : "Zur Playlist im LANVEDOR Player");
                using (RegistryKey cmd = kennung.CreateSubKey(@"shell\enqueue\command")!)
                    cmd.SetValue("", Befehl("--dazu \"%1\"", player));
            }
            using (RegistryKey oeffnenMit = Registry.CurrentUser.CreateSubKey(
                       $@"Software\Classes\{endung}\OpenWithProgids")!)
                oeffnenMit.SetValue(name, Array.Empty<byte>(), RegistryValueKind.None);
            fa.SetValue(endung, name);
            typen.SetValue(endung, "");
        }
    }

    /// <summary>
    /// Nimmt die Verknüpfungen und Standard-App-Angaben von TallaNex und
    /// LANVEDOR Player wieder aus Windows.
    /// </summary>
    static void VerknuepfenEntfernen()
    {
        // Verknüpfungen der Medien, die LANVEDOR Player angemeldet hat.
        foreach (string endung in Medien.Alle)
        {
            // "LANVEDORPlayer" + endung is the same string as PlayerVerb + endung from PlayerAnmelden.
            try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\LANVEDORPlayer{endung}", false); }
            catch { }
            try
            {
                using RegistryKey? oeffnenMit = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Classes\{endung}\OpenWithProgids", true);
                oeffnenMit?.DeleteValue(PlayerVerb + endung, false);
            }
            catch { }
        }
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\Applications\LANVEDOR Player.exe", false); }
        catch { }
        // LANVEDOR Players eigener Programmbaum + die Anmeldung als Standard-App.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\LANVEDOR Tools\LANVEDOR Player", false); }
        catch { }
        try
        {
            using RegistryKey? s = Registry.CurrentUser.OpenSubKey(
                @"Software\RegisteredApplications", true);
            s?.DeleteValue("LANVEDOR Player", false);
        }
        catch { }

        // Media are included even when the Player was installed, since TallaNex may have registered
        // them in an earlier run without it. All deletes tolerate missing keys.
        foreach (string endung in Abbild.Einbindbar.Concat(Medien.Alle))
        {
            try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{Name}{endung}", false); }
            catch { }
            try
            {
                using RegistryKey? oeffnenMit = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Classes\{endung}\OpenWithProgids", true);
                oeffnenMit?.DeleteValue(Name + endung, false);
            }
            catch { }
        }
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\Applications\TallaNex.exe", false); }
        catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\TallaNex.glxb", false); }
        catch { }
        try
        {
            using RegistryKey? glxb = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\.glxb", true);
            // The default of .glxb is cleared only when it still names TallaNex.glxb, so another
            // program's claim stays.
            if (glxb?.GetValue("") as string == "TallaNex.glxb")
                glxb.DeleteValue("", false);
            // CreateSubKey recreates OpenWithProgids if it is missing so the delete cannot hit
            // null. As a side effect the key may be left behind empty.
            using (RegistryKey? oeffnenMit = glxb?.CreateSubKey("OpenWithProgids")) oeffnenMit?.DeleteValue("TallaNex.glxb", false);
        }
        catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\LANVEDOR Tools\TallaNex", false); }
        catch { }
        try
        {
            using RegistryKey? s = Registry.CurrentUser.OpenSubKey(
                @"Software\RegisteredApplications", true);
            s?.DeleteValue(Aufgabe, false);
        }
        catch { }
    }

    // Symbole der Archiv- und Laufwerk-Menüs aus den Format-Symbolen.
    static string? Archivsymbol => FormatSymbole.Pfad(".glxb");
    static string? Laufwerksymbol => FormatSymbole.Pfad(".iso");

    /// <summary>Legt einen eigenen Verb-Ordner unter HKCU\Software\Classes an.</summary>
    static RegistryKey Menue(string pfad, string text = "TallaNex", string? symbol = null)
    {
        // CreateSubKey opens an existing key too, so values already there are overwritten rather
        // than duplicated.
        RegistryKey k = Registry.CurrentUser.CreateSubKey(pfad)!;
        k.SetValue("MUIVerb", text);
        k.SetValue("Icon", $"\"{symbol ?? Exe}\",0");
        // An empty SubCommands value makes the verb a cascading menu that reads its items from the
        // shell subkey below.
        k.SetValue("SubCommands", "");
        return k;
    }

    /// <summary>
    /// Die Einträge des Archiv-Menüs: öffnen und die Arten des Entpackens.
    /// </summary>
    static void ArchivEintraege(RegistryKey k, ref int i, bool en)
    {
        string? sym = Archivsymbol;
        Eintrag(k, i++, en ? "Open" : "Öffnen", "--archiv \"%1\"", symbol: sym);
        Eintrag(k, i++, en ? "Extract files …" : "Dateien entpacken …",
                "--entpacken waehlen \"%1\"", flags: 0x20, symbol: sym);
        Eintrag(k, i++, en ? "Extract here" : "Hier entpacken",
                "--entpacken hier \"%1\"", symbol: sym);
        Eintrag(k, i++, en ? "Extract to folder with archive name" : "In Ordner mit Archivnamen entpacken",
                "--entpacken ordner \"%1\"", symbol: sym);
    }

    /// <summary>Ein Eintrag im Kontextmenü (geordnet) — ab Windows 11
    /// unter „Mehr Optionen anzeigen".</summary>
    static void Eintrag(RegistryKey k, int nr, string text,
                        string argumente, int flags = 0,
                        string? exe = null, string? symbol = null)
    {
        using RegistryKey e = k.CreateSubKey($@"shell\{nr:00}")!;
        e.SetValue("MUIVerb", text);
        // Icon precedence: explicit symbol, then the target exe, then TallaNex itself.
        e.SetValue("Icon", $"\"{symbol ?? exe ?? Exe}\",0");
        if (flags != 0) e.SetValue("CommandFlags", flags, RegistryValueKind.DWord);
        using RegistryKey c = e.CreateSubKey("command")!;
        c.SetValue("", Befehl(argumente, exe));
    }

    // ── Autostart ────────────────────────────────────
    // Eine geplante Aufgabe zur Anmeldung mit höchsten Rechten.

    /// <summary>schtasks.exe mit kurzer Frist — blockiert nie.</summary>
    static int Schtasks(string argumente)
    {
        try
        {
            var info = new ProcessStartInfo("schtasks.exe", argumente)
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using Process p = Process.Start(info)!;
            // After 10 s the process may still be running; ExitCode then throws, and the catch
            // turns that into -1 like any failure.
            p.WaitForExit(10000);
            return p.ExitCode;
        }
        catch { return -1; }
    }

    /// <summary>Steht bei der Anmeldung schon ein Autostart-Eintrag?</summary>
    public static bool AutostartAn =>
        Schtasks("/Query /TN \"TallaNex\"") == 0;

    public static void Autostart(bool an)
    {
        // --tray: beim Anmelden im Infobereich starten
        if (an)
            Schtasks($"/Create /TN \"{Aufgabe}\" /TR \"\\\"{Exe}\\\" --tray\" /SC ONLOGON /RL HIGHEST /F");
        else
            Schtasks($"/Delete /TN \"TallaNex\" /F");
    }

    /// <summary>Alles wieder aus Windows nehmen: Kontextmenüs, Verknüpfungen,
    /// Autostart und die LANVEDOR-Laufwerke des Rechners.</summary>
    public static void Abmelden()
    {
        foreach (string schluessel in Schluessel())
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(schluessel, false); }
            catch { }
        }
        // Verknüpfungen beider Programme entfernen.
        VerknuepfenEntfernen();
        // The task is deleted without checking first; if it does not exist, schtasks fails and the
        // result is ignored.
        Autostart(false);
        // Die LANVEDOR-Laufwerke abmelden — sonst stünden sie im Explorer
        // weiter da, unbrauchbar.
        try
        {
            // The drives are unregistered only when TallaNex's settings folder under AppData exists,
            // since Laufwerke reads their list from einstellungen.json there.
            string dort = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Aufgabe);
            if (Directory.Exists(dort))
                new Laufwerke(new Einstellungen(dort, "einstellungen.json")).Abmelden();
        }
        catch { }
    }
}
