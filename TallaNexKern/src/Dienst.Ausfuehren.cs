using System.Text.Json.Nodes;

namespace TallaNex.Kern;

public sealed partial class Dienst
{
    // Der Verteiler: jede Nachricht der Seite { id, m, p } endet hier. Lange Vorgänge laufen über
    // Lauf (einer zur Zeit, mit «vorgang» und «fortschritt»), kurze über ImHintergrund.
    //
    // Nachricht {Felder von p} → Antwort d
    //
    // Einstellungen
    //   startEinst {} → alle Einstellungen (JSON-Objekt)
    //   einstSetzen {k, v} → {} (k «kontextmenue» baut die Explorer-Menüs neu)
    //   sprache {sprache: "de"|"en"} → {}
    //   autostart {an?} → {an} (ohne «an» nur der Stand)
    // Virtuelle Laufwerke
    //   laufwerke {} → [{nr, buchstabe, iso, …}]
    //   einlegen {laufwerk, datei} → {nr, buchstabe, …}            (lang)
    //   entladen {laufwerk} → {}
    //   alleEntladen {} → {}
    //   laufwerkAnzahl {anzahl: 1–4} → {}
    //   laufwerkBuchstabe {laufwerk, buchstabe} → {}
    //   wiederherstellen {} → {}                                  (lang)
    //   abgleichen {} → {geaendert}
    // Abbilder und ISO
    //   abbildErkennen {pfad} → {art, format, …} (Abbild.Info)
    //   abbildOeffnen {pfad} → {name, format, dateisystem, eintraege: [{pfad, ordner: true} | {pfad, groesse}]}   (lang)
    //   abbildEntpacken {nur?: [pfade], ziel} → {dateien, bytes, ziel}         (lang)
    //   abbildZuIso {quelle, ziel} → {datei, bytes}                           (lang)
    //   isoSchreiben {teile: [{ziel, quelle}], start, ziel, name} → {datei, bytes, startfaehig}  (lang)
    //   kopieren {teile: [{ziel, quelle}], ziel} → {dateien, bytes}            (lang)
    //   einlesen {dateien: [pfade]} → [{pfad, name, ordner, groesse, anzahl}]
    //   auflisten {pfad, endungen?: [".mp3", …], tief} → [{pfad, ordner, disc?}]
    // Brenner
    //   brenner {} → [{id, name, medium, …}] (Brenner.Liste)
    //   auswerfen {id} → {art, ergebnis}
    //   schliessen {id} → {art, ergebnis}
    //   enthalten {id, name, teile, art, offen, anhaengen, tempo, auswerfen} → {…}   (lang)
    //   einbrennen {id, datei, offen?, tempo, auswerfen, …} → {…}                     (lang)
    //   titel {dateien: [pfad | {pfad}]} → {titel: [{pfad, sekunden, titel, kuenstler, album, video, fehler?}]}
    //   audioBrennen {id, dateien, auswerfen} → {…}                                   (lang)
    //   loeschen {id, voll} → {}                                                      (lang)
    // Discs auslesen
    //   laden {disc, iso} → {datei, bytes}                                            (lang)
    //   rippenLaden {b} → {titel: [{nr, sekunden, daten}]}
    //   ripp {b, titel?: [nr], plaetze, name, namen: {nr: name}, kuenstler, album, jahr} → {…}  (lang)
    // Umwandeln, Video-DVD, Blu-ray, Film rippen
    //   umwandeln {dateien, format, nurTon, ordner, qual, kbit} → {fertig, fehler: […], ordner}  (lang)
    //   dvdErstellen {ziel: "ordner"|"iso"|Brenner-id, pfad, dateien, pal, platz, name, tempo, auswerfen} → {…}  (lang)
    //   bdErstellen {ziel: "ordner"|Brenner-id, pfad, dateien, platz, name, tempo, auswerfen} → {…}  (lang)
    //   discLesen {pfad} → {name, titel: […], haupt, geschuetzt, schutz, meldung?}
    //   discRippen {pfad, ordner, auftraege: [{nr?, name?, ton?: […], ut?: […]}], format, qual} → {dateien, ordner}  (lang)
    // USB-Sticks und Platten
    //   platten {intern} → [{nr, name, bus, groesse, buchstaben, art}]
    //   platteRoh {nr, quelle, intern, pruefen} → {…}                                 (lang)
    //   platteSetup {nr, quelle, name, intern} → {…}                                  (lang)
    // Partitionen (nr: Platte; start, laenge in Sektoren)
    //   partitionen {nr} → {stil, sektor, ersteLba, letzteLba, eintraege: […], kennung, unterbrochen}
    //   mbrNachGpt {nr} → {…}; gptNachMbr {nr} → {…}                                  (lang)
    //   verschieben {nr, start, neuerStart} → {verschoben, von, nach}                 (lang)
    //   fortsetzen {nr} → {verschoben, von, nach}                                     (lang)
    //   offeneProtokolle {} → [{kennung, …}]
    //   partitionKopieren {nr, start, zielNr, zielStart, neueSerie} → {…}            (lang)
    //   platteKopieren {nr, zielNr, nur?: [nummern], kennungenBehalten, anpassen} → {…}  (lang)
    //   ueberschreiben {nr, start, laenge, verfahren} → {…}                           (lang)
    //   dynamischZuBasis {nr, volumes: [{start, laenge}]} → {…}                       (lang)
    //   formatieren {nr, start, laenge, dateisystem: "fat32"|"exfat", name} → {…}      (lang)
    //   startsektor {nr, start} → {…}
    //   seriennummer {nr, start, laenge, serie} → {dateisystem}
    //   startsektorAnpassen {nr, start, laenge} → {dateisystem}
    // Archive
    //   archivFormate {} → ["glxb", "zip", …]
    //   packen {ziel, format, stufe, dateien} → {datei, roh, gepackt, sekunden, fehler}   (lang)
    //   archivInhalt {pfad} → {format, aendern, eintraege: [{pfad, groesse, gepackt, zeit, ordner}]}
    //   entpacken {pfad, ziel, auswahl?, basis?} → {ziel, oben}                         (lang)
    //   hinzufuegen {pfad, dateien, ordner?, stufe} → {fehler}                          (lang)
    //   entfernen {pfad, auswahl} → {}                                                  (lang)
    //   entpackenStill {pfad, ziel, auswahl?, basis?} → [pfade]
    //   eintragOeffnen {pfad, eintrag, basis?} → {datei}
    //   freierName {pfad} → {pfad}
    // Player
    //   abspielen {pfad} → {url, direkt, sekunden, video, titel, …, tonspuren, untertitel, ut}
    //   discTitel {pfad, nr} → wie abspielen, für den Titel nr der Disc
    //   playlisten {} → [pfade]
    //   m3uSpeichern {ziel, eintraege: [{pfad, sekunden, titel, kuenstler}]} → {datei}
    //   m3uLesen {pfad} → [pfade]
    // Tags und Cover
    //   dateiInfo {pfad} → {pfad, name, titel, kuenstler, album, jahr, sekunden, info, cover, online, …}
    //   tagsSchreiben {pfad, text, titel, kuenstler, album, jahr, bild} → {}
    //   coverDaten {pfad, kuenstler, album, titel} → {da, kuenstler, album, titel}
    //   coverSuchen {kuenstler, album, titel} → {treffer: [{url, quelle, kuenstler, album, punkte, vorschau}], netzfehler}
    //   coverEinbetten {dateien, ueber} → {eingebettet, schonDa, keins, nicht, fehler}   (lang)
    //   coverVorlauf {dateien: [{pfad, kuenstler, album, titel}]} → {} (Ereignis «cover» je Treffer)
    // Lizenz und Aktualisierung
    //   lizenz {} → {aktiv, lizenz, test, testTage, darf}
    //   lizenzAktivieren {schluessel} → Stand (abgelehnt: die Meldung als Fehler)
    //   lizenzFreigeben {} → Stand
    //   updatePruefen {} → {ok, grund, version, neuer}
    //   updateHolen {} → {datei}                                                       (lang)
    //   updateStarten {} → {} (danach Ereignis «beenden»)
    //   wasIstNeu {} → {text}
    // Dialoge des Fensters
    //   dateienWaehlen {filter, mehrere} → [pfade] | null
    //   speichernUnter {filter, vorschlag} → pfad | null
    //   inhaltWaehlen {filter, vorschlag} → [pfade] | null
    //   ordnerWaehlen {vorschlag} → pfad | null
    //   ordnerWaehlenMehrere {vorschlag} → [pfade] | null
    //   oeffnen {pfad} → {}
    // Vorgang
    //   abbrechen {} → {} (bricht den laufenden Vorgang ab)
    private async Task<object?> Ausfuehren(string m, JsonObject p)
    {
        var anfrage = new Anfrage { p = p, dienst = this };
        switch (m)
        {
            // ---------- Einstellungen ----------
            case "startEinst": return StartEinst();
            case "einstSetzen":
            {
                var k = (string?)p["k"] ?? throw new Exception("Es wurde keine Einstellung genannt.");
                Einstellungen.Setzen(k, p["v"]);
                if (k == "kontextmenue") host.Kontextmenue();
                return new JsonObject();
            }
            case "sprache":
                Einstellungen.Setzen("sprache", (string?)p["sprache"] == "en" ? "en" : "de");
                // Die Explorer-Menüs tragen die Sprache mit.
                host.Kontextmenue();
                return new JsonObject();
            case "autostart":
                if (p["an"] is JsonNode an) await ImHintergrund(() => { host.Autostart((bool)an); return true; });
                return new JsonObject { ["an"] = host.AutostartAn };

            // ---------- Virtuelle Laufwerke ----------
            case "laufwerke": return await ImHintergrund(Laufwerke.Liste);
            case "einlegen": return await Lauf("einlegen", t => Einlegen(p, t));
            case "entladen":
                await ImHintergrund(() => { Laufwerke.Entladen((int?)p["laufwerk"] ?? 0); return true; });
                return new JsonObject();
            case "alleEntladen":
                await ImHintergrund(() => { Laufwerke.AlleEntladen(); return true; });
                return new JsonObject();
            case "laufwerkAnzahl":
                await ImHintergrund(() => { Laufwerke.AnzahlSetzen((int?)p["anzahl"] ?? 1); return true; });
                return new JsonObject();
            case "laufwerkBuchstabe":
                await ImHintergrund(() => { Laufwerke.BuchstabeSetzen((int?)p["laufwerk"] ?? 0, (string?)p["buchstabe"] ?? ""); return true; });
                return new JsonObject();
            case "wiederherstellen":
                return await Lauf("wiederherstellen", t =>
                {
                    Laufwerke.Wiederherstellen((ph, a, g) => Fortschritt(ph, a, g, null), t);
                    return new JsonObject();
                });
            case "abgleichen": return new JsonObject { ["geaendert"] = await ImHintergrund(Laufwerke.Abgleichen) };

            // ---------- Abbilder und ISO ----------
            case "abbildErkennen": return await ImHintergrund(new AbbildErkennenAuftrag { pf = Pfad(p, "pfad") }.Erkennen);
            case "abbildOeffnen": return await Lauf("oeffnen", t => AbbildOeffnen(p, t));
            case "abbildEntpacken": return await Lauf("entpacken", t => AbbildEntpacken(p, t));
            case "abbildZuIso":
            {
                SperreVoll();
                string q = Pfad(p, "quelle"), z = Pfad(p, "ziel");
                Abbild.Melder melder = (ph, a, g) => Fortschritt(ph, a, g, null);
                return await Lauf("iso", t => AbbildZuIso(q, z, melder, melder, t));
            }
            case "isoSchreiben":
            {
                SperreVoll();
                var teile = Teile(p);
                string z = Pfad(p, "ziel");
                string name = (string?)p["name"] ?? "TALLANEX";
                bool start = (bool?)p["start"] ?? false;
                return await Lauf("iso", t => IsoSchreiben(teile, start, z, name, (a, g) => Fortschritt("iso", a, g, null), t));
            }
            case "kopieren":
            {
                var teile = Teile(p);
                string z = Pfad(p, "ziel");
                return await Lauf("kopieren", t => Kopieren(teile, z, t));
            }
            case "einlesen": return await ImHintergrund(new EinlesenAuftrag { l = Liste(p, "dateien"), anfrage = anfrage }.Lesen);
            case "auflisten":
            {
                string pf = Pfad(p, "pfad");
                var end = p["endungen"] is JsonArray e
                    ? e.Select(x => ((string?)x ?? "").ToLowerInvariant()).ToHashSet() : null;
                bool tief = (bool?)p["tief"] ?? false;
                return await ImHintergrund(() => Auflisten(pf, end, tief));
            }

            // ---------- Brenner ----------
            case "brenner": return await ImHintergrund(Brenner.Liste);
            case "auswerfen": return await ImHintergrund(() => Auswerfen(p));
            case "schliessen": return await ImHintergrund(() => Schliessen(p));
            case "enthalten": SperreVoll(); return await Lauf("brennen", t => Enthalten(p, t));
            case "einbrennen": SperreVoll(); return await Lauf("brennen", t => Einbrennen(p, t));
            case "titel": return await ImHintergrund(() => Titel(p));
            case "audioBrennen": SperreVoll(); return await Lauf("brennen", t => AudioBrennen(p, t));
            case "loeschen": SperreVoll(); return await Lauf("loeschen", t => Loeschen(p, t));

            // ---------- Discs auslesen ----------
            case "laden": SperreVoll(); return await Lauf("laden", t => Laden(p, t));
            case "rippenLaden": return await ImHintergrund(() => RippenLaden(p));
            case "ripp": SperreVoll(); return await Lauf("rippen", t => Ripp(p, t));

            // ---------- Umwandeln, Video-DVD, Blu-ray, Film rippen ----------
            case "umwandeln":
            {
                SperreVoll();
                var l = Liste(p, "dateien");
                if (l.Length == 0) throw new Exception("Es wurden keine Dateien gewählt.");
                string fmt = (string?)p["format"] ?? "mp3";
                bool nurTon = (bool?)p["nurTon"] ?? false;
                string ordner = (string?)p["ordner"] ?? "";
                string qual = (string?)p["qual"] ?? "hoch";
                int kbit = (int?)p["kbit"] ?? 256;
                return await Lauf("umwandeln", t => Umwandeln(l, fmt, nurTon, ordner, qual, kbit, t)!);
            }
            case "dvdErstellen":
            {
                SperreVoll();
                var l = Liste(p, "dateien");
                if (l.Length == 0) throw new Exception("Es wurden keine Videos gewählt.");
                string ziel = (string?)p["ziel"] ?? "ordner";
                string pfad = ziel is "ordner" or "iso" ? Pfad(p, "pfad") : "";
                bool pal = (bool?)p["pal"] ?? true;
                long platz = (long?)p["platz"] ?? 4_700_000_000;
                string name = (string?)p["name"] ?? "DVD";
                int tempo = (int?)p["tempo"] ?? 0;
                bool aus = (bool?)p["auswerfen"] ?? false;
                return await Lauf("dvd", t => DvdErstellen(ziel, pfad, l, pal, platz, name, tempo, aus,
                    (ph, a, g, x) => Fortschritt(ph, a, g, x), (a, g) => Fortschritt("iso", a, g, null),
                    (ph, a, g, x) => Fortschritt(ph, a, g, x), t));
            }
            case "bdErstellen":
            {
                SperreVoll();
                var l = Liste(p, "dateien");
                if (l.Length == 0) throw new Exception("Es wurden keine Videos gewählt.");
                string ziel = (string?)p["ziel"] ?? "ordner";
                string pfad = ziel == "ordner" ? Pfad(p, "pfad") : "";
                long platz = (long?)p["platz"] ?? 25_000_000_000;
                string name = (string?)p["name"] ?? "BLURAY";
                int tempo = (int?)p["tempo"] ?? 0;
                bool aus = (bool?)p["auswerfen"] ?? false;
                return await Lauf("bluray", t => BdErstellen(ziel, pfad, l, platz, name, tempo, aus,
                    (ph, a, g, x) => Fortschritt(ph, a, g, x), (ph, a, g, x) => Fortschritt(ph, a, g, x), t));
            }
            case "discLesen": return await ImHintergrund(new DiscLesenAuftrag { pf = OhneEnde(Pfad(p, "pfad")), anfrage = anfrage }.Lesen);
            case "discRippen":
            {
                SperreVoll();
                var rippen = new DiscRippenAuftrag
                {
                    pf = OhneEnde(Pfad(p, "pfad")), ordner = Pfad(p, "ordner"),
                    auftraege = (p["auftraege"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>(),
                    fmt = (string?)p["format"] ?? "mkv", qual = (string?)p["qual"] ?? "hoch", anfrage = anfrage,
                };
                // Ohne Auftrag der Haupttitel.
                if (rippen.auftraege.Count == 0) rippen.auftraege.Add(new JsonObject());
                return await Lauf("film", rippen.Rippen);
            }

            // ---------- USB-Sticks und Platten ----------
            case "platten": return await ImHintergrund(() => Datentraeger((bool?)p["intern"] ?? false));
            case "platteRoh":
            {
                SperreVoll();
                uint nr = (uint?)p["nr"] ?? throw new Exception("Es wurde keine Platte gewählt.");
                string q = Pfad(p, "quelle");
                bool intern = (bool?)p["intern"] ?? false, pr = (bool?)p["pruefen"] ?? true;
                return await Lauf("stick", t => PlatteRoh(nr, q, intern, pr, (ph, a, g, x) => Fortschritt(ph, a, g, x), t));
            }
            case "platteSetup":
            {
                SperreVoll();
                uint nr = (uint?)p["nr"] ?? throw new Exception("Es wurde keine Platte gewählt.");
                string q = Pfad(p, "quelle");
                string name = (string?)p["name"] ?? "";
                bool intern = (bool?)p["intern"] ?? false;
                return await Lauf("stick", t => PlatteSetup(nr, q, name, intern, (ph, a, g, x) => Fortschritt(ph, a, g, x), t));
            }

            // ---------- Partitionen ----------
            case "partitionen":
                return await ImHintergrund(() =>
                {
                    using var g = Geraet(p, "nr");
                    var j = Engine.AlsJson(Engine.Lesen(g));
                    var kennung = Engine.Kennung(g);
                    j["kennung"] = kennung;
                    j["unterbrochen"] = Engine.Unterbrochen(kennung);
                    return j;
                });
            case "mbrNachGpt": SperreVoll(); return await Lauf("partition", _ => { using var g = Geraet(p, "nr"); return Engine.MbrNachGpt(g); });
            case "gptNachMbr": SperreVoll(); return await Lauf("partition", _ => { using var g = Geraet(p, "nr"); return Engine.GptNachMbr(g); });
            case "verschieben":
                SperreVoll();
                return await Lauf("verschieben", t =>
                {
                    using var g = Geraet(p, "nr");
                    return Engine.Verschieben(g, (long?)p["start"] ?? -1, (long?)p["neuerStart"] ?? -1, Engine.Kennung(g),
                        (ph, a, b) => Fortschritt(ph, a, b, null), t);
                });
            case "fortsetzen":
                return await Lauf("verschieben", t =>
                {
                    using var g = Geraet(p, "nr");
                    return Engine.Fortsetzen(g, Engine.Kennung(g), (ph, a, b) => Fortschritt(ph, a, b, null), t);
                });
            case "offeneProtokolle": return await ImHintergrund(Engine.OffeneProtokolle);
            case "partitionKopieren":
                SperreVoll();
                return await Lauf("kopieren", t =>
                {
                    using var q = Geraet(p, "nr");
                    bool gleich = ((uint?)p["zielNr"] ?? (uint?)p["nr"]) == (uint?)p["nr"];
                    using var z = gleich ? null : Geraet(p, "zielNr");
                    return Engine.PartitionKopieren(q, (long?)p["start"] ?? 0, z ?? q, (long?)p["zielStart"] ?? 0, gleich,
                        (bool?)p["neueSerie"] ?? true, null, (ph, a, b) => Fortschritt(ph, a, b, null), t);
                });
            case "platteKopieren":
                SperreVoll();
                return await Lauf("kopieren", t =>
                {
                    using var q = Geraet(p, "nr");
                    using var z = Geraet(p, "zielNr");
                    var nur = p["nur"] is JsonArray a ? a.Select(x => (long)x!).ToHashSet() : null;
                    return Engine.PlatteKopieren(q, z, nur, (bool?)p["kennungenBehalten"] ?? false, null,
                        (ph, e, b) => Fortschritt(ph, e, b, null), t, (bool?)p["anpassen"] ?? false);
                });
            case "ueberschreiben":
                SperreVoll();
                return await Lauf("ueberschreiben", t =>
                {
                    using var g = Geraet(p, "nr");
                    // Die Seite zählt in Sektoren, Engine.Ueberschreiben in Bytes.
                    return Engine.Ueberschreiben(g, ((long?)p["start"] ?? 0) * g.Sektor, ((long?)p["laenge"] ?? g.Groesse / g.Sektor) * g.Sektor,
                        (string?)p["verfahren"] ?? "null", (ph, a, b) => Fortschritt(ph, a, b, null), t);
                });
            case "dynamischZuBasis":
                SperreVoll();
                return await Lauf("partition", _ =>
                {
                    using var g = Geraet(p, "nr");
                    var volumes = (p["volumes"] as JsonArray)?.OfType<JsonObject>()
                        .Select(v => ((long?)v["start"] ?? 0, (long?)v["laenge"] ?? 0)).ToList() ?? new();
                    return Engine.DynamischZuBasis(g, volumes);
                });
            case "formatieren":
                SperreVoll();
                return await Lauf("formatieren", t =>
                {
                    using var g = Geraet(p, "nr");
                    long start = (long?)p["start"] ?? 0, laenge = (long?)p["laenge"] ?? 0;
                    string name = (string?)p["name"] ?? "TALLANEX";
                    Engine.Melder melder = (ph, a, b) => Fortschritt(ph, a, b, null);
                    return (string?)p["dateisystem"] == "exfat"
                        ? Engine.ExFatFormatieren(g, start, Engine.ExFatCluster(laenge * g.Sektor), name, melder, t)
                        : Engine.Fat32Formatieren(g, start, Engine.Fat32Cluster(laenge * g.Sektor), name, melder, t);
                });
            case "startsektor":
                return await ImHintergrund(() => { using var g = Geraet(p, "nr"); return Engine.StartsektorInfo(g, (long?)p["start"] ?? 0); });
            case "seriennummer":
                SperreVoll();
                return await ImHintergrund(() =>
                {
                    using var g = Geraet(p, "nr");
                    ulong serie = (ulong?)p["serie"] ?? (ulong)Random.Shared.NextInt64();
                    return new JsonObject { ["dateisystem"] = Engine.SeriennummerSetzen(g, (long?)p["start"] ?? 0, (long?)p["laenge"] ?? 0, serie) };
                });
            case "startsektorAnpassen":
                SperreVoll();
                return await ImHintergrund(() =>
                {
                    using var g = Geraet(p, "nr");
                    return new JsonObject { ["dateisystem"] = Engine.StartsektorAnpassen(g, (long?)p["start"] ?? 0, (long?)p["laenge"] ?? 0, g.Sektor) };
                });

            // ---------- Archive ----------
            case "archivFormate": return Packer.Formate();
            case "packen":
            {
                string z = Pfad(p, "ziel");
                string fmt = (string?)p["format"] ?? "zip";
                int stufe = (int?)p["stufe"] ?? 2;
                var l = Liste(p, "dateien");
                return await Lauf("packen", t => Packen(z, fmt, stufe, l, (a, g) => Fortschritt("packen", a, g, null), t));
            }
            case "archivInhalt":
            {
                string pf = Pfad(p, "pfad");
                // Ein neues Archiv: die Temps des alten dürfen weg.
                ArchivTempWeg();
                archivTemps.Clear();
                var (format, eintraege, aendern) = await ImHintergrund(() => Packer.Inhalt(pf));
                return new JsonObject
                {
                    ["format"] = format, ["aendern"] = aendern,
                    ["eintraege"] = new JsonArray(eintraege.Select(e => (JsonNode)new JsonObject
                    {
                        ["pfad"] = e.Pfad, ["groesse"] = e.Groesse, ["gepackt"] = e.Gepackt,
                        ["zeit"] = e.Zeit.ToString("dd.MM.yyyy HH:mm"), ["ordner"] = e.Ordner,
                    }).ToArray()),
                };
            }
            case "entpacken":
            {
                string pf = Pfad(p, "pfad"), z = Pfad(p, "ziel");
                var auswahl = Liste(p, "auswahl");
                string basis = (string?)p["basis"] ?? "";
                return await Lauf("entpacken", t => Entpacken(pf, z, auswahl, basis, (a, g) => Fortschritt("entpacken", a, g, null), t));
            }
            case "hinzufuegen":
            {
                string pf = Pfad(p, "pfad");
                var l = Liste(p, "dateien");
                string ordner = (string?)p["ordner"] ?? "";
                int stufe = (int?)p["stufe"] ?? 2;
                return await Lauf("packen", t => Hinzufuegen(pf, l, ordner, stufe, (a, g) => Fortschritt("packen", a, g, null), t));
            }
            case "entfernen":
            {
                string pf = Pfad(p, "pfad");
                var auswahl = Liste(p, "auswahl");
                return await Lauf("entfernen", t => Entfernen(pf, auswahl, t));
            }
            case "entpackenStill":
            {
                string pf = Pfad(p, "pfad"), z = Pfad(p, "ziel");
                return await ImHintergrund(() => EntpackenStill(pf, z, Liste(p, "auswahl"), (string?)p["basis"] ?? ""));
            }
            case "eintragOeffnen":
            {
                string pf = Pfad(p, "pfad");
                string eintrag = (string?)p["eintrag"] ?? throw new Exception("Es wurde nichts gewählt.");
                string ordner = Path.Combine(ArchivTempOrdner, Guid.NewGuid().ToString("N")[..8]);
                var dateien = await ImHintergrund(() => EintragEntpacken(pf, ordner, eintrag, (string?)p["basis"] ?? ""));
                archivTemps[ordner] = dateien;
                var datei = dateien.FirstOrDefault(File.Exists) ?? throw new Exception("Der Eintrag ließ sich nicht entpacken.");
                host.Oeffnen(datei);
                return new JsonObject { ["datei"] = datei };
            }
            case "freierName": return new JsonObject { ["pfad"] = Packer.FreierName(Pfad(p, "pfad")) };

            // ---------- Player ----------
            case "abspielen": return await ImHintergrund(new AbspielenAuftrag { pf = Pfad(p, "pfad"), anfrage = anfrage }.Info);
            case "discTitel":
            {
                var titel = new DiscTitelAuftrag { nr = (int?)p["nr"] ?? 0, abspielen = new AbspielenAuftrag { pf = OhneEnde(Pfad(p, "pfad")), anfrage = anfrage } };
                // Der Titel der Disc wird gespielt wie eine Datei.
                titel.abspielen.pf = await ImHintergrund(titel.Datei);
                return await ImHintergrund(titel.abspielen.Info);
            }
            case "playlisten": return await ImHintergrund(() => PlDateien().ToList());
            case "m3uSpeichern":
            {
                string z = Pfad(p, "ziel");
                await ImHintergrund(() => { M3u(z, p["eintraege"] as JsonArray); return true; });
                return new JsonObject { ["datei"] = z };
            }
            case "m3uLesen": return await ImHintergrund(() => M3uLesen(Pfad(p, "pfad")));

            // ---------- Tags und Cover ----------
            case "dateiInfo": return await ImHintergrund(new DateiInfoAuftrag { pf = Pfad(p, "pfad"), anfrage = anfrage }.Lesen);
            case "tagsSchreiben":
            {
                var tags = new TagsSchreibenAuftrag
                {
                    pf = Pfad(p, "pfad"), ti = (string?)p["titel"] ?? "", k = (string?)p["kuenstler"] ?? "",
                    al = (string?)p["album"] ?? "", j = (string?)p["jahr"] ?? "", bild = (string?)p["bild"] ?? "", anfrage = anfrage,
                };
                await ImHintergrund(() => { tags.Schreiben(); return true; });
                return new JsonObject();
            }
            case "coverDaten":
            {
                var (da, k, al, ti) = await ImHintergrund(new CoverDatenAuftrag { pf = (string?)p["pfad"] ?? "", anfrage = anfrage }.Lesen);
                return new JsonObject { ["da"] = da, ["kuenstler"] = k, ["album"] = al, ["titel"] = ti };
            }
            case "coverSuchen":
            {
                // Eine neue Suche beendet die Vorschauen der vorigen.
                coverAnzeige?.Cancel();
                var suche = new CoverSuchenAuftrag { cts = coverAnzeige = new CancellationTokenSource() };
                var (treffer, netz) = await CoverOnline.Suchen((string?)p["kuenstler"] ?? "", (string?)p["album"] ?? "",
                    (string?)p["titel"] ?? "", true, suche.cts.Token);
                var vorschau = await Task.WhenAll(treffer.Select(suche.Vorschau));
                return new JsonObject
                {
                    ["netzfehler"] = netz,
                    ["treffer"] = new JsonArray(treffer.Select((x, i) => (JsonNode)new JsonObject
                    {
                        ["url"] = x.Url, ["quelle"] = x.Quelle, ["kuenstler"] = x.Kuenstler, ["album"] = x.Album,
                        ["punkte"] = x.Punkte, ["datei"] = vorschau[i],
                        ["vorschau"] = vorschau[i] is { } v ? Server.Basis + "c/" + Server.Freigeben(v) : null,
                    }).ToArray()),
                };
            }
            case "coverEinbetten":
            {
                var einbetten = new CoverEinbettenAuftrag { l = Liste(p, "dateien"), ueber = (bool?)p["ueber"] ?? false, anfrage = anfrage };
                return await Lauf("cover", einbetten.Einbetten);
            }
            case "coverVorlauf":
            {
                // Ein neuer Vorlauf beendet den alten.
                coverVorlauf?.Cancel();
                var vorlauf = new CoverVorlaufAuftrag
                {
                    cts = coverVorlauf = new CancellationTokenSource(), anfrage = anfrage,
                    l = (p["dateien"] as JsonArray)?.OfType<JsonObject>().Select(x => ((string?)x["pfad"] ?? "",
                        (string?)x["kuenstler"] ?? "", (string?)x["album"] ?? "", (string?)x["titel"] ?? "")).ToList() ?? new(),
                };
                _ = Task.Run(vorlauf.Holen);
                return new JsonObject();
            }

            // ---------- Lizenz und Aktualisierung ----------
            case "lizenz": return Lizenz.Status();
            case "lizenzAktivieren":
            {
                var (ok, meldung) = await Lizenz.Aktivieren((string?)p["schluessel"] ?? "");
                if (!ok) throw new Exception(meldung);
                return Lizenz.Status();
            }
            case "lizenzFreigeben":
            {
                var (ok, meldung) = await Lizenz.Freigeben();
                if (!ok) throw new Exception(meldung);
                return Lizenz.Status();
            }
            case "updatePruefen":
            {
                try { await Lizenz.VersionHolen(); } catch { }
                var pl = Update.Planung();
                return new JsonObject
                {
                    ["ok"] = pl.Ok, ["grund"] = pl.Grund, ["version"] = pl.Version,
                    ["neuer"] = pl.Ok && Aktualisierung.Neuer(pl.Version, "0.3.7"),
                };
            }
            case "updateHolen":
                return await Lauf("update", t =>
                {
                    var (ok, grund, datei) = Update.Holen((a, g) => Fortschritt("laden", a, g, null)).GetAwaiter().GetResult();
                    if (!ok) throw new Exception(grund);
                    updateDatei = datei;
                    return new JsonObject { ["datei"] = datei };
                });
            case "updateStarten":
            {
                var (ok, grund) = await ImHintergrund(() => Update.Starten(updateDatei ?? throw new Exception("Es wurde noch kein Update geladen.")));
                if (!ok) throw new Exception(grund);
                Melden("beenden", null);
                return new JsonObject();
            }
            case "wasIstNeu": return new JsonObject { ["text"] = Texte.WasIstNeu };

            // ---------- Dialoge ----------
            case "dateienWaehlen": return await ImHintergrund(() => host.DateienWaehlen((string?)p["filter"] ?? "", (bool?)p["mehrere"] ?? true));
            case "speichernUnter": return await ImHintergrund(() => host.Speichern((string?)p["filter"] ?? "", (string?)p["vorschlag"] ?? ""));
            case "inhaltWaehlen": return await ImHintergrund(() => host.InhaltWaehlen((string?)p["filter"] ?? "", (string?)p["vorschlag"] ?? ""));
            case "ordnerWaehlen": return await ImHintergrund(() => host.OrdnerWaehlen((string?)p["vorschlag"] ?? ""));
            case "ordnerWaehlenMehrere": return await ImHintergrund(() => host.OrdnerWaehlenMehrere((string?)p["vorschlag"] ?? ""));
            case "oeffnen": host.Oeffnen(Pfad(p, "pfad")); return new JsonObject();

            // ---------- Vorgang ----------
            case "abbrechen":
                vAbbruch?.Cancel();
                return new JsonObject();

            default: throw new Exception("Unbekannter Auftrag: " + m);
        }
    }

    /// <summary>Eine Platte für die Partitionswerkzeuge, mit der Sektorgröße, die Windows meldet.</summary>
    private static Engine.PlattenGeraet Geraet(JsonObject p, string k)
    {
        uint nr = (uint?)p[k] ?? throw new Exception("Es wurde keine Platte gewählt.");
        int sektor = Platten.Lesen().FirstOrDefault(x => x.Nr == nr)?.Sektor
            ?? throw new Exception("Die Platte gibt es nicht mehr.");
        return new Engine.PlattenGeraet(nr, sektor);
    }

    /// <summary>Kurze Arbeit, die das Gerät belegt: läuft, danach bekommt «danach» ihr Ergebnis.</summary>
    private Dictionary<string, object?> Warten<T>(string art, Func<T> arbeit, Action<T> danach)
    {
        var ergebnis = arbeit();
        danach(ergebnis);
        return new Dictionary<string, object?> { ["art"] = art, ["ergebnis"] = ergebnis };
    }

    /// <summary>Liegt die Datei in einem der gefundenen Disc-Ordner?</summary>
    private static bool InDisc(string datei, List<string> discs) =>
        discs.Any(d => datei.StartsWith(d.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || datei.StartsWith(d.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase));
}
