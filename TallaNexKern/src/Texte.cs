/*
 * Holds the program's release notes as one compile-time constant string in German, with the newest
 * release first and oldest last. Each release block opens with a "Version:" line and a "Datum:"
 * line, then a blank line, then one or more uppercase section headings ("BEHOBEN IN", "NEU IN",
 * "GEÄNDERT IN" plus the version number) followed by bullet lines that start with "- ". There are
 * no methods and no mutable state. Because the field is const, the compiler copies its value into
 * every caller, so callers built against an older copy keep the old text until they are
 * recompiled.
 */
namespace TallaNex.Kern;

/// <summary>
/// Versionsinformation: Version, Datum und was sich neu gibt.
/// </summary>
public static class Texte
{
    /// <summary>
    /// The compiler folds the whole concatenation into one literal, so nothing is built at run
    /// time. Escapes stand for single characters: \" is a quote and \\ is one backslash, so
    /// "ffmpeg\\ffmpeg.exe" reads ffmpeg\ffmpeg.exe. Lines end with "\n" only, and the final bullet
    /// has no trailing newline. To add a release, put a new block at the very top with the same
    /// layout: a Version line, a Datum line, an empty "\n", the headings and bullets, and an empty
    /// "\n" before the next older "Version:" line. This keeps the first line, currently "Version:
    /// 0.3.7", naming the current release. Some headings carry a suffix, as in "NEU IN 0.2.0: FILM
    /// RIPPEN" or "BEHOBEN IN 0.2.0 (ARCHIV)".
    /// </summary>
    public const string WasIstNeu =
        "Version: 0.3.7\n" +
        "Datum: 24.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.3.7\n" +
        "- Viele leere \"Msft Virtual DVD-ROM\"-Laufwerke: Der LANVEDOR Player und Programmteile ohne Adminrechte haben bei jedem Start und jedem eingelegten Rohling ein weiteres virtuelles Laufwerk ohne Buchstaben hinterlassen. Jetzt verwaltet nur noch TallaNex selbst die LANVEDOR-Laufwerke, und beim Start werden alle liegengebliebenen entfernt.\n" +
        "- Die Übersicht zeigt unter \"Brenner\" nur noch echte Brenner, keine virtuellen Laufwerke mehr.\n" +
        "- Ein eingelegter Rohling wird jetzt von selbst erkannt (alle 5 Sekunden), auch wenn Windows das bei leeren Discs nicht meldet.\n" +
        "- Klare Meldung, wenn der Brenner die Disc nicht nimmt: abgeschlossene Disc, CD-RW erst löschen, oder ein CD-Brenner (Combo-Laufwerk) mit DVD-Rohling.\n" +
        "- Abbild brennen auf eine Disc, auf der schon Daten sind: wird jetzt verhindert (das Abbild wäre kaputt gewesen).\n" +
        "- Daten-Disc auf eine abgeschlossene Disc: Der Brennen-Button sagt jetzt gleich, warum es nicht geht.\n" +
        "- Kurze Filme (unter 30 Sekunden) auf Video-DVD und Blu-ray wurden im Player und beim Film rippen nicht gefunden.\n" +
        "\n" +
        "NEU IN 0.3.7\n" +
        "- Brennerinformationen (Extras, Brennen oder Klick auf den Brenner in der Übersicht): was der Brenner brennen kann (CD, DVD, Blu-ray), Firmware, eingelegter Rohling, Zustand, Größe, freier Platz und Schreibtempo.\n" +
        "- Audio-CD: Rechtsklick auf einen Titel mit Abspielen, Eigenschaften (Titel, Interpret, Album, Cover), Im Explorer zeigen, verschieben und entfernen.\n" +
        "\n" +
        "Version: 0.3.6\n" +
        "Datum: 24.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.3.6\n" +
        "- Daten-Disc weiterbrennen (Disc offen gelassen): Die Dateien, die schon auf der Disc waren, verschwanden nach dem zweiten Brennen. Jetzt hängt TallaNex die neuen Dateien an, die alten bleiben sichtbar. Bei CD-R und DVD-R immer, bei überschreibbaren Discs ist \"Anhängen\" jetzt eingeschaltet.\n" +
        "\n" +
        "Version: 0.3.5\n" +
        "Datum: 24.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.3.5\n" +
        "- Audio-CD brennen brach sofort ab mit \"Der angeforderte Vorgang ist nur mit einem vorbereiteten Medium gültig\". TallaNex fragte den freien Platz der CD zu früh ab. Jetzt wird die CD erst vorbereitet und dann gebrannt.\n" +
        "- Musik und Video umwandeln: Klappt gar nichts, steht dort nicht mehr \"Fertig umgewandelt\" mit grünem Haken, sondern ein klarer Hinweis.\n" +
        "\n" +
        "Version: 0.3.4\n" +
        "Datum: 24.11.2026\n" +
        "\n" +
        "NEU IN 0.3.4\n" +
        "- \"Ordner\" (Audio-CD, MP3-Disc, Daten-Disc, Player, Umwandeln, Archiv): Im Windows-Fenster lassen sich jetzt mehrere Ordner auf einmal markieren (mit Strg oder Umschalt), z. B. 30 Hörspiel-Ordner in einem Rutsch.\n" +
        "- Musik und Video umwandeln: Sind nur Musikdateien in der Liste, zeigt die Formatauswahl nur Musikformate. Aus Musik lässt sich kein Video machen.\n" +
        "\n" +
        "BEHOBEN IN 0.3.4\n" +
        "- Ist der Umwandler (ffmpeg\\ffmpeg.exe) bei der Installation beschädigt worden, kam nur eine unverständliche englische Meldung. Jetzt sagt TallaNex klar, dass die Datei beschädigt ist und TallaNex neu installiert werden muss.\n" +
        "\n" +
        "Version: 0.3.3\n" +
        "Datum: 21.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.3.3\n" +
        "- TallaNex blieb manchmal unsichtbar im Hintergrund liegen, ohne Symbol neben der Uhr. Startet Windows den Explorer neu (z. B. bei einer Installation), kommt das Symbol jetzt wieder. Hängt beim Beenden das Aufräumen, beendet sich TallaNex nach spätestens 10 Sekunden trotzdem.\n" +
        "\n" +
        "Version: 0.3.2\n" +
        "Datum: 20.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.3.2\n" +
        "- Update hing mit \"TallaNex läuft noch\": Wird TallaNex von einem Setup oder Update zum Schließen aufgefordert, beendet es sich jetzt wirklich (der LANVEDOR Player auch). Das eigene X schickt TallaNex weiter in den Infobereich neben der Uhr.\n" +
        "\n" +
        "Version: 0.3.1\n" +
        "Datum: 20.11.2026\n" +
        "\n" +
        "GEÄNDERT IN 0.3.1\n" +
        "- LANVEDOR Player: Cover und Titel stehen oben, die Anzeigen laufen darunter. Nichts überschneidet sich mehr, auch nicht im Vollbild und im kleinen Fenster.\n" +
        "- LANVEDOR Player: Der Kreis sitzt mittig im unteren Bereich, die Teilchen sprühen aus der Mitte.\n" +
        "- LANVEDOR Player Vollbild: kleineres Cover, Titel rechts daneben, Anzeige darunter über den Bedienknöpfen.\n" +
        "- LANVEDOR Player: Der Wiederholen-Knopf ist in allen vier Stellungen gleich breit und springt nicht mehr.\n" +
        "- LANVEDOR Player: Titelleiste schmaler, die Knöpfe oben tragen wieder Text (Mini-Player, Design, Sprache, Hilfe, TallaNex).\n" +
        "\n" +
        "Version: 0.3.0\n" +
        "Datum: 20.11.2026\n" +
        "\n" +
        "NEU IN 0.3.0\n" +
        "- Audio-CD: Passen die Titel nicht auf eine CD (mehr als 99 Titel oder zu lang), bietet TallaNex zwei Wege an: \"Als MP3-Disc brennen\" oder \"Auf mehrere Audio-CDs verteilen\". Nach jeder gebrannten CD stehen die Titel für die nächste schon bereit.\n" +
        "- Audio-CD: Rohling wählbar (8-cm-Mini-CD, 74, 80, 90 und 99 Minuten). Die Anzeige sagt klar, warum es nicht passt.\n" +
        "- LANVEDOR Player: zwei neue, hochwertige Pegelanzeigen \"LED-Spektrum\" (mit fallenden Spitzen) und \"3D-Spektrum\". Das alte VU-Meter ist entfallen.\n" +
        "- LANVEDOR Player: Doppelklick auf das Cover öffnet den Vollbild-Player mit großem Cover und Visualisierung, ohne Playliste.\n" +
        "\n" +
        "GEÄNDERT IN 0.3.0\n" +
        "- LANVEDOR Player: Mini-Player, Design, Sprache und Hilfe oben als Symbole im LANVEDOR-Stil.\n" +
        "- LANVEDOR Player: Abspielen und Stumm nur noch als Symbol (mit Tooltip). Der Wiederholen-Knopf schaltet der Reihe nach: alle, einen Titel, Zufall, aus. Der eigene Zufall-Knopf ist weg.\n" +
        "- LANVEDOR Player: Playlisten-Auswahl schmaler, Laufwerk-Knopf in derselben Reihe. Cover größer.\n" +
        "- LANVEDOR Player: Die Kreis-Anzeige sitzt jetzt neben dem Text statt direkt darunter.\n" +
        "\n" +
        "Version: 0.2.9\n" +
        "Datum: 20.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.2.9\n" +
        "- LANVEDOR Player: Weiter, Zurück, Rechtsklick > Abspielen und Doppelklick taten scheinbar nichts, wenn die Titel auf einem Netzlaufwerk liegen (z. B. P: auf dem NAS) und das Laufwerk schläft oder nicht erreichbar ist. Windows wartete dann bis zu einer Minute still. Jetzt ist der gewählte Titel sofort markiert, nach kurzer Zeit erscheint \"Lädt …\", und nach höchstens 6 Sekunden sagt der Player \"Keine Antwort vom Laufwerk P:\\\" und springt zum nächsten Titel.\n" +
        "- Klickst du schnell mehrmals auf Weiter, gewinnt immer der zuletzt gewählte Titel.\n" +
        "\n" +
        "Version: 0.2.8\n" +
        "Datum: 19.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.2.8\n" +
        "- Doppelklick auf ZIP, 7z, RAR und andere Archive öffnet wieder das Fenster \"LANVEDOR Archiv\". Vorher landete das Archiv still im virtuellen Laufwerk und es schien nichts zu passieren.\n" +
        "- Die Maus hing und zuckte beim Öffnen eines Archivs: Das Fenster war beim Start einige Sekunden unsichtbar über dem Bildschirm und fing die Maus ab. Jetzt erscheint es sofort als normales Fenster.\n" +
        "- \"Archiv öffnen\" startet schneller, TallaNex muss sich beim Start nicht mehr erst entpacken.\n" +
        "\n" +
        "Version: 0.2.7\n" +
        "Datum: 19.11.2026\n" +
        "\n" +
        "GEÄNDERT IN 0.2.7\n" +
        "- Kürzere Namen ohne \"Burn\": Das Rechtsklickmenü heißt jetzt \"LANVEDOR Archiv\" (Öffnen, entpacken) und \"LANVEDOR Laufwerk\" (einlegen, entladen). Packen heißt \"Mit LANVEDOR Archiv packen\" > \"Als GLXB packen (LANVEDOR-Archiv)\".\n" +
        "- Das Archivfenster heißt \"LANVEDOR Archiv\", .glxb-Dateien heißen unter Eigenschaften \"LANVEDOR-Archiv\".\n" +
        "\n" +
        "Version: 0.2.6\n" +
        "Datum: 15.11.2026\n" +
        "\n" +
        "NEU IN 0.2.6\n" +
        "- LANVEDOR Player spielt Video-CDs (VCD) und Super-Video-CDs (SVCD) ab, die alten Film-CDs: Knopf \"Laufwerk\" oder Rechtsklick auf das Laufwerk > TallaNex > Im LANVEDOR Player abspielen. Die Teile der CD stehen als \"Video-CD – Teil 1, 2 …\" in der Liste, Menübilder der CD werden ausgelassen. Auch ein kopierter Ordner MPEGAV oder MPEG2 von der Festplatte geht.\n" +
        "\n" +
        "Version: 0.2.5\n" +
        "Datum: 12.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.2.5\n" +
        "- LANVEDOR Player: Eine Disc direkt aus dem Laufwerk (Knopf \"Laufwerk\" oder Rechtsklick > Mit LANVEDOR Player wiedergeben) meldete \"Kann nicht abgespielt werden: I: – Bitte einen gültigen Pfad angeben\". Der Laufwerkspfad verlor sein \\ am Ende. Jetzt spielt die Disc. Kopiergeschützte Discs (CSS, AACS) meldet der Player klar.\n" +
        "\n" +
        "Version: 0.2.4\n" +
        "Datum: 12.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.2.4\n" +
        "- Nach dem Windows-Neustart blieb das Fenster manchmal schwarz und es kam eine .NET-Fehlermeldung (E_ABORT). TallaNex startet im Hintergrund jetzt, ohne das Fenster umzubauen, und versucht die Oberfläche bei Bedarf mehrmals zu starten. Klappt es gar nicht, kommt ein freundlicher Hinweis statt des Fehlers.\n" +
        "\n" +
        "NEU IN 0.2.4\n" +
        "- LANVEDOR Player: Knopf \"Laufwerk\" spielt eine Disc direkt aus dem Laufwerk ab: Film-DVD, Blu-ray, Daten-CD/DVD mit Musik oder Videos und LANVEDOR-Laufwerke. Kopiergeschützte Discs (CSS, AACS) kann der Player nicht abspielen und sagt das.\n" +
        "- Rechtsklick auf ein Laufwerk > TallaNex > \"Im LANVEDOR Player abspielen\" (auch unter TallaNex Laufwerk).\n" +
        "- Rechtsklick auf eine Film-DVD: ganz oben \"Mit LANVEDOR Player wiedergeben\".\n" +
        "\n" +
        "Version: 0.2.3\n" +
        "Datum: 12.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.2.3\n" +
        "- Rechtsklick auf ein leeres LANVEDOR-Laufwerk > \"Abbild in dieses LANVEDOR-Laufwerk einlegen …\" meldete immer noch \"kein LANVEDOR-Laufwerk\". Ein leeres Laufwerk trägt den Buchstaben der leeren Platzhalter-Disc, den hat TallaNex nicht gefunden. Jetzt wird es erkannt.\n" +
        "- Archivfenster: Mit größerer Windows-Textgröße (Barrierefreiheit) oder Skalierung war die Schrift größer als das Fenster, Text und Knöpfe wurden abgeschnitten. Die Fenster rechnen jetzt mit dem echten Maßstab der Seite, wachsen bis alles zu sehen ist und merken sich den Faktor für das nächste Mal.\n" +
        "- Rechtsklick > Mit TallaNex Archiv packen: \"Als GLXB packen (TallaNex-Archiv)\".\n" +
        "\n" +
        "Version: 0.2.2\n" +
        "Datum: 12.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.2.2\n" +
        "- Updates: TallaNex fragt beim Start und jedes Mal, wenn du das Fenster wieder öffnest (es läuft ja im Hintergrund weiter), still nach einer neuen Version, höchstens alle 30 Minuten. Ist eine da, erscheint gleich das Fenster \"Neue Version\" mit \"Jetzt aktualisieren\". Vorher stand der Hinweis nur unten in der Statusleiste, und beim Wiederöffnen aus dem Hintergrund wurde gar nicht gefragt.\n" +
        "- Rechtsklick auf ein leeres LANVEDOR-Laufwerk meldete \"Das ist kein LANVEDOR-Laufwerk\". Jetzt gibt es dort \"Abbild in dieses LANVEDOR-Laufwerk einlegen …\" und \"Dieses LANVEDOR-Laufwerk entladen\", beides gilt für das angeklickte Laufwerk.\n" +
        "- Fenster verkleinern (aus maximiert) schnitt den Inhalt ab, weil das Fenster bei hoher Bildschirmskalierung zu klein wurde. Jetzt ist es 92 % des Bildschirms groß und nie kleiner als nötig.\n" +
        "\n" +
        "Version: 0.2.1\n" +
        "Datum: 12.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.2.1\n" +
        "- Disc als ISO: Eine kopiergeschützte Film-DVD (CSS) erkennt TallaNex jetzt sofort und sagt es. Vorher las es über eine Stunde und das ISO war kaputt (verpixeltes Bild), weil das Laufwerk die geschützten Teile nicht herausgibt. Blu-rays, Daten-DVDs und ungeschützte DVDs gehen wie bisher, jetzt schneller (größere Leseblöcke). Sind viele MB am Stück unlesbar, bricht TallaNex früh ab statt stundenlang zu lesen.\n" +
        "- Film rippen: Bei geschützten DVDs gibt es keinen Knopf \"Als ISO sichern\" mehr (nur noch bei Blu-ray).\n" +
        "- Doppelklick auf ZIP, RAR, 7z und andere Archive öffnet das Archivfenster mit dem Inhalt, statt das Archiv ins virtuelle Laufwerk zu legen.\n" +
        "- .glxb-Dateien heißen unter Eigenschaften wieder \"TallaNex-Archiv\" und öffnen sich per Doppelklick in TallaNex, auch wenn ein anderes Programm die Endung vorher belegt hatte.\n" +
        "- \"Hier entpacken\" legt den Inhalt wie bei WinRAR direkt neben das Archiv. Für einen eigenen Ordner gibt es \"In Ordner mit Archivnamen entpacken\".\n" +
        "- Hintergrundprogramm (Symbol neben der Uhr) beenden schließt nicht mehr das offene Fenster.\n" +
        "- Alle kleinen Archivfenster werden so groß, dass alles ohne Aufziehen und ohne Scrollbalken zu sehen ist (auch bei größerer Schrift oder Englisch). Nur eine lange Dateiliste darf scrollen.\n" +
        "\n" +
        "NEU IN 0.2.1\n" +
        "- Rechtsklickmenü in drei klar benannten Gruppen: \"TallaNex Archiv\" (Öffnen, Dateien entpacken …, Hier entpacken, In Ordner mit Archivnamen entpacken), \"TallaNex Laufwerk\" (in ein virtuelles Laufwerk einlegen oder entladen) und \"TallaNex\" (brennen, auf USB-Stick, umwandeln). Packen heißt \"Mit TallaNex Archiv packen\".\n" +
        "- Menü Datei > Hintergrundprogramm starten holt das Symbol neben der Uhr zurück, wenn du es beendet hast.\n" +
        "- Im Archivfenster: \"In Ordner mit Archivnamen entpacken\" im Menü Befehle, \"Hier entpacken\" auch im Rechtsklickmenü der Liste.\n" +
        "\n" +
        "Version: 0.2.0\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.2.0: FILM RIPPEN\n" +
        "- Neue Seite \"Film rippen\" (Start, Leiste links und Menü Abbild): speichert einen Film von Video-DVD oder Blu-ray als MKV oder AVI auf der Festplatte, z. B. für deinen Server. Quelle ist das Laufwerk, ein Ordner mit VIDEO_TS oder BDMV oder eine ISO.\n" +
        "- Alle Titel der Disc stehen in einer Liste, der Hauptfilm ist schon angehakt. Extras und weitere Folgen kannst du dazu haken, jeder Titel wird eine eigene Datei.\n" +
        "- Tonspuren und Untertitel wählst du selbst, z. B. nur Deutsch. TallaNex merkt sich deine Sprachen. Erzwungene Untertitel in deiner Sprache sind von selbst an.\n" +
        "- MKV Original übernimmt Bild und Ton 1:1 (in wenigen Minuten, mit Kapiteln), \"Gut und kleiner\" und \"Klein\" wandeln in H.264. AVI (XviD) für ältere Geräte mit einer Tonspur und eingerechnetem Untertitel.\n" +
        "- Kopiergeschützte Kauf-Discs (CSS, AACS) erkennt TallaNex und sagt es dir. Den Schutz umgehen darf TallaNex nicht (§ 95a Urheberrechtsgesetz). Als ISO sichern geht trotzdem.\n" +
        "- LANVEDOR Player spielt jetzt auch Ordner mit VIDEO_TS oder BDMV, eingelegte Film-Discs und ISOs: einfach in die Liste ziehen. Tonspur und Untertitel wählst du im OSD.\n" +
        "\n" +
        "NEU IN 0.2.0: HILFE\n" +
        "- Die Hilfe zeigt deine Symbole aus dem Menü, so findest du Funktionen am Bild.\n" +
        "- Neue Hilfeseite \"Menüs und Symbole\" mit allen Menüeinträgen, Symbolen und kurzer Erklärung.\n" +
        "\n" +
        "BEHOBEN IN 0.2.0 (ARCHIV)\n" +
        "- Im Fenster \"Archiv fertig\" war der linke Knopf abgeschnitten. Passen die Knöpfe nicht, zeigen sie nur noch ihr Symbol (Text als Tooltip).\n" +
        "- Das leere Archivfenster war zu klein, der Text fehlte. Jetzt steht der Text neben dem Bild und alles ist zu sehen.\n" +
        "- Lässt sich ein Archiv nicht öffnen, steht der Grund jetzt im Fenster, statt einfach das leere Fenster zu zeigen.\n" +
        "\n" +
        "Version: 0.1.9\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.1.9 (LANVEDOR PLAYER)\n" +
        "- MKV, AVI und alle anderen Videos, die der Player umwandeln muss, liefen nicht (schwarzes Bild oder \"Kann nicht abgespielt werden\"). Ursache war ein Fehler beim Starten des Umwandlers. Jetzt spielen alle Video- und Musikformate von TallaNex, der Film startet nach einem Bruchteil einer Sekunde.\n" +
        "- Lässt sich die Grafikkarte nicht zum Umwandeln nutzen (z. B. zu alter NVIDIA-Treiber), nimmt der Player automatisch Intel Quick Sync oder den Prozessor.\n" +
        "- Ein Film, den du per Doppelklick öffnest, steht jetzt markiert und sichtbar in der Liste. Steht er schon drin, wird er dort abgespielt statt doppelt angehängt.\n" +
        "- Mini-Player: Maximieren (Doppelklick auf den Titel, Win+Pfeil hoch) öffnet wieder den großen Player. Nur ganz nach oben gezogen wird er zum Balken.\n" +
        "\n" +
        "NEU IN 0.1.9\n" +
        "- OSD wie bei VLC: Bewegst du die Maus über dem Video, erscheint eine Leiste im eingestellten Design mit Titel, Balken, Zurück, Abspielen, Stopp, Weiter, Ton, Lautstärke, Tonspur, Untertitel und Vollbild. Nach 2,5 Sekunden ohne Mausbewegung verschwindet sie (im Vollbild auch der Mauszeiger).\n" +
        "- Tonspur und Sprache wechseln (z. B. Deutsch und Englisch in einer MKV), Taste B. LANVEDOR Player merkt sich die Sprache für den nächsten Film.\n" +
        "- Untertitel ein, aus und wechseln, Taste V. Text-Untertitel erscheinen groß und gut lesbar, Bild-Untertitel (Blu-ray, DVD) werden ins Bild gerechnet. Erzwungene Untertitel in deiner Sprache sind automatisch an.\n" +
        "- Echtes Vollbild über den ganzen Bildschirm (auch über der Taskleiste), Knopf \"Vollbild\" im OSD, Doppelklick oder Taste F, zurück mit Esc. Der Mini-Player geht dabei zu.\n" +
        "- Einstellungen > Player: OSD oben oder unten im Bild.\n" +
        "- Kurze Anzeige im Bild bei Lautstärke, Spulen und Spurwechsel.\n" +
        "- Im Mini-Player läuft bei Videos das Bild mit, Doppelklick darauf öffnet den großen Player im Vollbild.\n" +
        "\n" +
        "Version: 0.1.8\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.1.8 (TALLANEX ARCHIV)\n" +
        "- Doppelklick auf eine .glxb-Datei wollte sie als CD-Abbild ins virtuelle Laufwerk laden (\"kein Dateisystem einer CD, DVD oder Blu-ray gefunden\"). Jetzt öffnet sich immer das kleine Archivfenster.\n" +
        "- Das Archivfenster ist kleiner und hat wie WinRAR eine Menüleiste (Datei, Befehle, Markieren) und eine Knopfleiste mit Hinzufügen, Ordner, Entpacken, Hier entpacken, Löschen und Neu.\n" +
        "- \"Archiv konfigurieren …\" war ein riesiges Fenster. Jetzt ist es schlank: Name, Speicherort, Format, Stärke, Inhalt und Packen untereinander.\n" +
        "- Beim Packen und Entpacken war nichts zu sehen, erst ein leeres schwarzes Fenster, dann das Ergebnis. Jetzt kommt sofort ein kleines Fortschrittsfenster mit Balken, Prozent, aktueller Datei, Dauer, Restzeit, \"Im Hintergrund\" und \"Abbrechen\".\n" +
        "- Als 7z packen legte den vollen Pfad (Laufwerk und alle Ordner) ins Archiv. Jetzt nur noch die markierten Dateien und Ordner.\n" +
        "\n" +
        "Version: 0.1.7\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.1.7: TALLANEX ARCHIV (PACKPROGRAMM WIE WINRAR)\n" +
        "- Eigenes Archivformat .glxb: packt mit allen Prozessorkernen gleichzeitig, sehr schnell und trotzdem fast so klein wie 7-Zip. Jeder Block hat eine Prüfsumme.\n" +
        "- Rechtsklick auf Dateien und Ordner (auch mehrere markiert): \"Mit TallaNex packen\" > Als .glxb, Als ZIP, Als 7z (wenn 7-Zip installiert ist), Als RAR (wenn WinRAR installiert ist) oder \"Archiv konfigurieren …\".\n" +
        "- \"Archiv konfigurieren …\": kleines Fenster im eingestellten Design. Weitere Dateien hineinziehen, Format, Stärke (Schnell, Normal, Stark, Maximal), Name und Speicherort wählen.\n" +
        "- Doppelklick auf eine .glxb-Datei öffnet das Archivfenster (mit dem glxb-Symbol): Ordner durchblättern, Dateien hineinziehen und in den Explorer herausziehen, öffnen, entpacken, löschen.\n" +
        "- Rechtsklick auf Archive (GLXB, ZIP, 7z, RAR, TAR, GZ …): \"Im TallaNex-Archivfenster öffnen\", \"Hier entpacken\", \"In eigenen Ordner entpacken\".\n" +
        "- RAR-Archive darf nur WinRAR erstellen. TallaNex entpackt RAR immer, packt RAR aber nur über ein installiertes WinRAR.\n" +
        "\n" +
        "Version: 0.1.6\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "BEHOBEN IN 0.1.6\n" +
        "- Der LANVEDOR Player startete gar nicht (weder über LANVEDOR Player.exe noch über den Knopf \"LANVEDOR Player\" oder das Menü an der Uhr). Er stürzte beim Start sofort ab, ohne Meldung. Jetzt startet er mit großem Player, Mini-Player und Balken.\n" +
        "- \"Ordner\" im Player zeigte beim Auswählen keine Lieder. Jetzt zeigt das Fenster die Lieder im Ordner: in den Ordner gehen und \"Öffnen\" klicken nimmt den ganzen Ordner, markierte Lieder nimmt es einzeln.\n" +
        "- Das Menü am Symbol neben der Uhr hatte \"LANVEDOR Player öffnen\" und \"Player öffnen\". Jetzt gibt es nur noch \"TallaNex öffnen\" und \"LANVEDOR Player öffnen\".\n" +
        "- Unerwartete Fehler zeigen jetzt eine Meldung und landen in einer Protokolldatei (fehler.log im Ordner AppData\\Local\\TallaNex), statt dass das Programm einfach verschwindet.\n" +
        "- Mini-Player war zu klein, rechts waren Knöpfe abgeschnitten und das X zum Schließen fehlte. Jetzt ist er größer (etwa Winamp-Größe), Vordergrund, Großes Fenster und X sitzen oben rechts, dazu ein Stopp-Knopf.\n" +
        "- Die Knöpfe im Mini-Player und im Balken oben zeigten keine Tooltips. Jetzt erklärt jeder Knopf beim Draufzeigen, was er macht (z. B. das Schild: immer im Vordergrund).\n" +
        "- Playlist speichern: Du wählst jetzt selbst den Speicherort (z. B. deinen Sammelordner für Playlisten), TallaNex merkt sich den Ordner. Vorgabe ist Musik\\Playlisten. Gelöschte Playlisten kommen in den Papierkorb.\n" +
        "- \"An Brennprogramm übergeben\" > \"USB-Stick oder Ordner\" öffnete die Daten-Disc. Jetzt kommt ein eigenes Fenster: USB-Stick, Festplatte, Netzlaufwerk oder Ordner wählen, Unterordner angeben, kopieren.\n" +
        "\n" +
        "Version: 0.1.5\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.1.5\n" +
        "- Rechtsklick auf Titel im Player: Abspielen, Im Explorer zeigen, Öffnen mit, Titel-Info, Cover hinzufügen, Cover suchen, Umbenennen, Aus der Liste entfernen, In den Papierkorb, An Brennprogramm übergeben. Geht auch für mehrere markierte Titel.\n" +
        "- Titel-Info: Titel, Interpret, Album und Jahr ansehen und ändern, Cover suchen oder ein eigenes Bild nehmen. Dateidatum bleibt.\n" +
        "- Cover suchen: mehrere Vorschläge zur Auswahl, nur anzeigen oder fest in die Datei schreiben.\n" +
        "- Titel in der Playlist mit der Maus an eine andere Stelle ziehen.\n" +
        "- Playlist-Knöpfe in einer Reihe: Dateien, Ordner, Leeren und \"Liste\" (Speichern, Löschen, M3U).\n" +
        "- Knopf \"LANVEDOR Player\" oben rechts, im Menü Medien und am Symbol neben der Uhr: öffnet den eigenständigen LANVEDOR Player.\n" +
        "- Neue Programmsymbole in den Menüs Datei, Extras und Hilfe und in den Einstellungen.\n" +
        "\n" +
        "BEHOBEN IN 0.1.5\n" +
        "- Cover wurden selten und langsam gefunden. Jetzt suchen Deezer und iTunes gleichzeitig, MusicBrainz nur noch als Rückfall. Zusätze wie \"feat.\", \"w/\", \"(Remastered)\" oder \"Radio Edit\" stören nicht mehr. Die Cover der ganzen Liste werden im Hintergrund vorgeladen, schnelles Weiterschalten staut nichts mehr.\n" +
        "- Im kleineren Fenster waren die Fensterknöpfe (Minimieren, Maximieren, Schließen) weg und der Inhalt wurde abgeschnitten. Das Fenster passt seinen Inhalt jetzt jeder Größe an, die kleinste Größe gilt auch bei hoher Bildschirmskalierung.\n" +
        "- Hilfe und Einstellungen standen doppelt oben rechts, sie sind im Menü.\n" +
        "\n" +
        "Version: 0.1.4\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.1.4\n" +
        "- LANVEDOR Player als eigenes Programm: eigene Echse \"LANVEDOR Player.exe\" mit eigenem Symbol für Startmenü, Desktop und Taskleiste. Nur der Player, groß wie VLC, für Musik und Videos. TallaNex und LANVEDOR Player laufen getrennt und auch gleichzeitig.\n" +
        "- Musik und Videos sind beim LANVEDOR Player angemeldet (mit den LANVEDOR-Formatsymbolen). Rechtsklick: im LANVEDOR Player abspielen, zur Playlist, mit TallaNex brennen oder umwandeln.\n" +
        "- Mini-Player wie Winamp in allen 12 Designs: Laufschrift, Zeit, Balken, Zurück, Abspielen, Weiter, Lautstärke, immer im Vordergrund, merkt sich seinen Platz. Ganz nach oben gezogen wird er zum schmalen Balken über die ganze Breite, der seinen Platz wie die Taskleiste freihält.\n" +
        "- Menü am Symbol neben der Uhr: \"Spielt gerade: Interpret – Titel (Zeit)\" mit Abspielen/Pause, Zurück, Weiter, Stopp und Mini-Player. Der Hinweis am Symbol zeigt den Titel.\n" +
        "- Cover: aus der Datei, sonst automatisch aus der offenen Musikdatenbank MusicBrainz (Cover Art Archive), ohne die Datei zu ändern. Abschaltbar.\n" +
        "- \"Cover +\": Cover fest in markierte Titel schreiben (MP3, FLAC, M4A), mit Fortschritt und Restzeit. Dateidatum bleibt.\n" +
        "- Sechs Anzeigen zur Musik: Balken, Spiegel-Balken, Wellenform, Kreis, Teilchen, VU-Meter (oder Aus), in den Farben des Designs.\n" +
        "- Format-Auswahl beim Umwandeln und Rippen als Liste mit Symbol, Name, Codec, Grafikkarten-Hinweis (NVIDIA, Intel, AMD) und Suche.\n" +
        "- Gordons Programmsymbole in der Seitenleiste, der Werkzeugleiste, den Menüs, den Seitenköpfen und auf der Startseite.\n" +
        "- Playlist-Knöpfe in sauberen Reihen gleicher Breite.\n" +
        "\n" +
        "BEHOBEN IN 0.1.4\n" +
        "- Ein Ordner mit vielen Liedern brauchte ewig und zeigte nichts: Die Liste steht jetzt sofort da und spielt los, Titel und Dauer kommen im Hintergrund. MP3, FLAC und M4A werden direkt gelesen, viel schneller.\n" +
        "- Falsche Zeichen in Titeln wie \"Don�t\": Alte Tags im Windows-Zeichensatz werden richtig gelesen.\n" +
        "\n" +
        "Version: 0.1.3\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.1.3\n" +
        "- Alle eingestellten LANVEDOR-Laufwerke stehen jetzt immer im Explorer, auch wenn sie leer sind (wie bei Clone Drive). Ein leeres Laufwerk enthält eine leere Disc.\n" +
        "- Die Laufwerke heißen im Explorer \"LANVEDOR-Laufwerk 1\" bis \"LANVEDOR-Laufwerk 4\" statt \"DVD-Laufwerk\" und haben das LANVEDOR-Symbol statt des Symbols aus dem Abbild. Mit eingelegtem Abbild steht dessen Name dahinter.\n" +
        "- Autostart für CD, DVD und USB-Stick: Auf der Seite Daten-Disc legt \"Autostart …\" Startdatei, Symbol und Namen fest (autorun.inf).\n" +
        "\n" +
        "BEHOBEN IN 0.1.3\n" +
        "- USB-Stick und Festplatte: TallaNex fand keinen einzigen Stick und keine Platte. Die Größe der Datenträger wurde auf eine Weise abgefragt, die Windows ohne Lesezugriff verweigert.\n" +
        "- Der Schalter \"Auch interne Festplatten zeigen\" blieb nach \"Ja, zeigen\" aus und ließ sich danach nicht mehr einschalten.\n" +
        "- Das Menü am Symbol neben der Uhr ragt nicht mehr in die Taskleiste.\n" +
        "- \"LANVEDOR-Laufwerk entladen\" per Rechtsklick auf das Laufwerk im Explorer meldete \"Das ist kein LANVEDOR-Laufwerk\". Auch \"Disc als ISO speichern\", \"Musik-CD rippen\" und \"Inhalt brennen\" am Laufwerk bekommen den Laufwerksbuchstaben jetzt richtig.\n" +
        "\n" +
        "Version: 0.1.2\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.1.2\n" +
        "- Eigene TallaNex-Symbole für 52 Dateitypen (ISO, BIN/CUE, NRG, MDF, ZIP, 7z, RAR, MP3, FLAC, MP4, MKV, AVI und viele mehr), fest eingebaut. Sie erscheinen in den Listen, neben der Format-Auswahl beim Umwandeln und Rippen und im Explorer.\n" +
        "- Die Symbole liegen in allen Größen von 16 bis 256 Pixel vor und sind in jeder Explorer-Ansicht scharf.\n" +
        "- Eigene Symbole im Ordner \"Formate\" neben TallaNex.exe haben weiter Vorrang.\n" +
        "\n" +
        "Version: 0.1.1\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.1.1\n" +
        "- Player für Musik und Videos: Playlisten, Zufall, Wiederholen, Cover, Klang-Balken, Vollbild, kleiner Player in der Statusleiste. Doppelklick auf eine MP3 oder ein Video im Explorer öffnet ihn (einmal TallaNex als Standard-App wählen).\n" +
        "- Playlisten: speichern, öffnen, löschen, M3U, M3U8 und PLS öffnen und speichern.\n" +
        "- \"An Brennprogramm übergeben\": die Liste oder die gewählten Titel als Audio-CD, MP3-Disc, Video-DVD, Blu-ray, auf einen Stick oder in den Umwandler.\n" +
        "- Video-DVD aus Videos: MP4, MKV, AVI, MOV, WMV, MPG, TS, WebM und mehr werden eine DVD für jeden DVD-Spieler (PAL oder NTSC, 16:9, Kapitel alle 5 Minuten). Brennen, als ISO oder als Ordner VIDEO_TS speichern.\n" +
        "- Blu-ray aus Videos: Full HD für jeden Blu-ray-Spieler, brennen oder als Ordner BDMV speichern.\n" +
        "- Musik und Video umwandeln: MP3, M4A, FLAC, OGG, Opus, WAV, WMA, AIFF, ALAC und MP4, MKV, AVI, MOV, WebM, WMV, MPG, M4V, TS, FLV. Musik auf allen Prozessorkernen, Video mit der Grafikkarte (NVIDIA, Intel, AMD).\n" +
        "- Musik-CDs viel schneller rippen: die Titel werden parallel umgewandelt, während das Laufwerk weiterliest. Neu FLAC, OGG, Opus, AIFF, ALAC. Interpret, Album und Titelnamen stehen in den Dateien.\n" +
        "- Audio-CD jetzt auch aus Videos (deren Ton) und aus allen Musikformaten.\n" +
        "- Dateitypen: TallaNex meldet Abbilder, Archive, Musik und Video bei Windows an. Eigene Symbole je Endung aus dem Ordner \"Formate\".\n" +
        "- Explorer: Abspielen, Zur Playlist, Video-DVD, Blu-ray, Audio-CD und Umwandeln im Rechtsklick-Menü.\n" +
        "- Menü Medien, Hilfe > Feedback geben.\n" +
        "- Nach der Testzeit bleibt auch der Player frei.\n" +
        "\n" +
        "Version: 0.1.0\n" +
        "Datum: 08.11.2026\n" +
        "\n" +
        "NEU IN 0.1.0\n" +
        "- Erste Version von TallaNex.\n" +
        "- Virtuelle LANVEDOR-Laufwerke: 1 bis 4 Laufwerke, einstellbar im Menü am Symbol neben der Uhr. Jedes Laufwerk bekommt automatisch den nächsten freien Buchstaben oder einen festen, den du in den Einstellungen wählst.\n" +
        "- Einlegen per Rechtsklick im Explorer, per Doppelklick in TallaNex oder über das Menü neben der Uhr. Entladen genauso.\n" +
        "- Einbinden ohne eigenen Treiber: ISO, IMG und UDF sofort. BIN/CUE, NRG (Nero), MDF/MDS (Alcohol), CCD/IMG (CloneCD), CDI, B5I/B6I, PDI und GI wandelt TallaNex kurz in ein ISO um. Archive (ZIP, 7Z, RAR, TAR, GZ, BZ2, XZ) werden als ISO eingelegt. Die umgewandelte Datei liegt in AppData und wird beim Entladen gelöscht.\n" +
        "- Nach einem Neustart legt TallaNex die gemerkten Abbilder wieder ein.\n" +
        "- Brennen auf CD, DVD und Blu-ray: Daten-Disc, MP3-CD, Video-DVD (VIDEO_TS) und Blu-ray-Film (BDMV) aus fertigen Ordnern, Abbilder in allen erkannten Formaten, Audio-CD aus MP3, WAV, WMA, M4A und FLAC.\n" +
        "- Multisession: Discs offen lassen und später weitere Dateien anhängen.\n" +
        "- CD-RW und DVD-RW löschen, schnell oder vollständig.\n" +
        "- Abbilder erstellen: aus Dateien und Ordnern ein ISO (ISO 9660, Joliet und UDF, auch mit Dateien über 4 GB), startfähig, wenn Startdateien dabei sind (Windows-Setup, ISOLINUX).\n" +
        "- Abbilder bearbeiten wie bei WinISO: öffnen, Dateien hinzufügen und entfernen, als neues ISO speichern, ganz oder teilweise entpacken.\n" +
        "- Abbilder umwandeln: jedes erkannte Format in ein ISO.\n" +
        "- Discs auslesen: Daten-CD, -DVD und -Blu-ray als ISO, Musik-CDs als WAV, MP3, M4A oder WMA.\n" +
        "- USB-Sticks und Festplatten: Abbild 1:1 schreiben (Linux, Raspberry Pi, auch .img.xz und .img.gz) mit Prüfung, oder startfähigen Windows-Setup-Stick erstellen (FAT32, UEFI und BIOS, große install.wim wird geteilt).\n" +
        "- Dateien und Ordner direkt auf Festplatten, Sticks und Netzlaufwerke kopieren.\n" +
        "- Nie an der Windows-Platte. Eingebaute Platten nur nach ausdrücklichem Einschalten.\n" +
        "- 12 Designs, Deutsch und Englisch, Hilfe im Programm mit Suche.\n" +
        "- 14 Tage Testversion mit allen Funktionen. Danach bleibt das Einbinden in die virtuellen Laufwerke frei.";
}
