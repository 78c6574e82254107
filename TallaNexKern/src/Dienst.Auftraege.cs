using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TallaNex.Kern;

public sealed partial class Dienst
{
    /// <summary>Datei-Info für den Browser.</summary>
    private sealed partial class AbspielenAuftrag
    {
        internal JsonObject Info()
        {
            // Freigeben yields the id that every URL in both returned objects appends after the
            // route prefixes "d/", "s/", "b/" and "u/", so one call serves the stream, cover and
            // subtitle links.
            string id = anfrage.dienst.Server.Freigeben(pf);
            // tags stays null for formats Tags does not know, which sends those files straight to
            // the Medien path below.
            Tags.Info tags = (Tags.Kennt(pf) ? Tags.Lesen(pf) : null);
            // Fast path: an MP3 or FLAC file whose tags report a positive duration skips
            // Medien.Lesen entirely; the extension is lower-cased first, so ".FLAC" matches too.
            if (tags != null && tags.Sekunden > 0.0 && Path.GetExtension(pf).ToLowerInvariant() is ".mp3" or ".flac")
            {
                return new JsonObject
                {
                    { "url", anfrage.dienst.Server.Basis + "d/" + id },
                    { "direkt", true },
                    { "sekunden", tags.Sekunden },
                    { "video", false },
                    { "titel", (tags.Titel != "") ? tags.Titel : Path.GetFileNameWithoutExtension(pf) },
                    { "kuenstler", tags.Kuenstler },
                    { "album", tags.Album },
                    { "jahr", tags.Jahr },
                    { "cover", tags.Cover ? (anfrage.dienst.Server.Basis + "b/" + id) : null },
                    { "breite", 0 },
                    { "hoehe", 0 },
                    { "info", Path.GetExtension(pf).TrimStart('.').ToUpperInvariant() }
                };
            }
            // Slow path for every other file, and for MP3 and FLAC files whose tags give no
            // duration.
            Medien.Info info = Medien.Lesen(pf);
            // Non-empty tag values override what Medien read; an embedded tag cover also forces
            // Bild on, but the tag year is not carried over.
            if (tags != null)
            {
                if (tags.Titel != "")
                {
                    info.Titel = tags.Titel;
                }
                if (tags.Kuenstler != "")
                {
                    info.Kuenstler = tags.Kuenstler;
                }
                if (tags.Album != "")
                {
                    info.Album = tags.Album;
                }
                if (tags.Cover)
                {
                    info.Bild = true;
                }
            }
            // Medien.Direkt decides whether the browser gets the file as it is via "d/" or through
            // the "s/" route.
            bool direkt = Medien.Direkt(pf, info);
            // The "info" text joins video and audio parts with ", ", e.g. VCodec "h264" at
            // 1920x1080 and ACodec "aac" at Rate 48000 give "h264 1920x1080, aac 48 kHz"; 44100
            // would give "44.1" under the current culture's decimal separator.
            return new JsonObject
            {
                { "url", anfrage.dienst.Server.Basis + (direkt ? "d/" : "s/") + id },
                { "direkt", direkt },
                { "sekunden", info.Sekunden },
                { "video", info.Video },
                { "titel", info.Titel },
                { "kuenstler", info.Kuenstler },
                { "album", info.Album },
                { "jahr", info.Jahr },
                { "cover", info.Bild ? (anfrage.dienst.Server.Basis + "b/" + id) : null },
                { "breite", info.Breite },
                { "hoehe", info.Hoehe },
                { "info", (info.Video ? $"{info.VCodec} {info.Breite}x{info.Hoehe}" : "") + (info.Audio ? ((info.Video ? ", " : "") + $"{info.ACodec} {info.Rate / 1000.0:0.#} kHz") : "") },
                { "tonspuren", new JsonArray(info.Tonspuren.Select((x) => new JsonObject
                {
                    { "nr", x.Nr },
                    { "sprache", x.Sprache },
                    { "titel", x.Titel },
                    { "codec", x.Codec },
                    { "kanaele", x.Kanaele },
                    { "standard", x.Standard }
                } ).ToArray()) },
                { "untertitel", new JsonArray(info.Untertitel.Select((x) => new JsonObject
                {
                    { "nr", x.Nr },
                    { "sprache", x.Sprache },
                    { "titel", x.Titel },
                    { "codec", x.Codec },
                    { "bild", x.Bild },
                    { "standard", x.Standard },
                    { "erzwungen", x.Erzwungen }
                } ).ToArray()) },
                { "ut", anfrage.dienst.Server.Basis + "u/" + id }
            };
        }
    }

    /// <summary>
    /// Binds a title number on a disc to the path of a running playback job; abspielen must be set
    /// before Datei is called.
    /// </summary>
    private sealed class DiscTitelAuftrag
    {
        public int nr;
        public AbspielenAuftrag abspielen;

        internal string Datei()
        {
            // The disc path comes from the linked playback job, so this object needs no path of
            // its own.
            return Disc.Datei(abspielen.pf, nr);
        }
    }

    /// <summary>Cover-Daten aus den Angaben der Anfrage.</summary>
    private sealed class CoverDatenAuftrag
    {
        public string pf;
        public Anfrage anfrage;

        /// <summary>
        /// Missing "kuenstler", "album" or "titel" entries in the request parameters become empty
        /// strings before they reach CoverDaten.
        /// </summary>
        internal (bool, string, string, string) Lesen()
        {
            return CoverDaten(pf, (string)anfrage.p["kuenstler"] ?? "", (string)anfrage.p["album"] ?? "", (string)anfrage.p["titel"] ?? "", false);
        }
    }

    /// <summary>Abbild erkennen.</summary>
    private sealed class AbbildErkennenAuftrag
    {
        public string pf;

        internal JsonObject Erkennen()
        {
            // Converts the result of Abbild.Erkennen straight to JSON; nothing is added or checked
            // here.
            return Abbild.Erkennen(pf).AlsJson();
        }
    }

    /// <summary>Cover für mehrere Dateien im Hintergrund holen, drei zugleich.</summary>
    private sealed class CoverVorlaufAuftrag
    {
        /// <summary>
        /// Each tuple is passed to CoverDaten in order as file path, artist, album and title; Item1
        /// is also the path reported back when a cover is found.
        /// </summary>
        public List<(string, string, string, string)> l;
        /// <summary>
        /// Its token stops the parallel loop in Holen.
        /// </summary>
        public CancellationTokenSource cts;
        public Anfrage anfrage;

        /// <summary>
        /// A single CoverVorlaufStand is shared by all workers, so its key set removes duplicates
        /// across the whole list. Any exception, including cancellation through cts, is swallowed,
        /// so the returned task always completes normally.
        /// </summary>
        internal async Task Holen()
        {
            CoverVorlaufStand stand = new CoverVorlaufStand();
            stand.vorlauf = this;
            stand.fertig = new HashSet<string>();
            try
            {
                // MaxDegreeOfParallelism 3 means at most three DateiHolen calls run at once.
                await Parallel.ForEachAsync(l, new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = cts.Token }, stand.DateiHolen);
            }
            catch
            {
            }
        }
    }

    private sealed class CoverVorlaufStand
    {
        /// <summary>
        /// Keys already claimed by some worker; it is locked on every access because up to three
        /// workers touch it at once.
        /// </summary>
        public HashSet<string> fertig;
        public CoverVorlaufAuftrag vorlauf;

        /// <summary>
        /// Runs once per list entry on a pool worker; it returns early when nothing needs fetching.
        /// </summary>
        internal async ValueTask DateiHolen((string, string, string, string) x, CancellationToken t)
        {
            (bool da, string kuenstler, string album, string titel) = CoverDaten(x.Item1, x.Item2, x.Item3, x.Item4, false);
            // Nothing is fetched when CoverDaten reports a cover is already there, or when an
            // online cover for these values is already remembered.
            if (da || CoverOnline.Gemerkt(kuenstler, album, titel) != null)
            {
                return;
            }
            // Key is the normalised main artist plus the cleaned album, or the title when album is
            // empty, e.g. artist and album give "norm(artist)|norm(album)".
            string schluessel = CoverOnline.Norm(CoverOnline.Haupt(kuenstler)) + "|" + CoverOnline.Norm(CoverOnline.Sauber((album != "") ? album : titel));
            lock (fertig)
            {
                // HashSet.Add returns false for a key already claimed, so only the first file of
                // an album triggers a download; later files with the same key get no "cover"
                // message from this run.
                if (!fertig.Add(schluessel))
                {
                    return;
                }
            }
            // The "cover" event reports only the file that started the download.
            if (await CoverOnline.Holen(kuenstler, album, titel, t, false) != null)
            {
                vorlauf.anfrage.dienst.Melden("cover", new CoverTreffer<string>(x.Item1));
            }
        }
    }

    /// <summary>Vorschau eines Cover-Kandidaten laden.</summary>
    private sealed class CoverSuchenAuftrag
    {
        public CancellationTokenSource cts;

        /// <summary>
        /// Returns null on any failure, cancellation through cts included, so callers only need a
        /// null check.
        /// </summary>
        internal async Task<string> Vorschau(CoverOnline.Kandidat x)
        {
            try
            {
                return await CoverOnline.Vorschau(x.Url, cts.Token);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Datei-Info</summary>
    private sealed class DateiInfoAuftrag
    {
        public string pf;
        public Anfrage anfrage;

        /// <summary>
        /// Tags are read first; Medien fills in title, artist, album, duration and picture only
        /// when tags are null. The year comes from tags alone.
        /// </summary>
        internal JsonObject Lesen()
        {
            FileInfo datei = new FileInfo(pf);
            Tags.Info tags = Tags.Kennt(pf) ? Tags.Lesen(pf) : null;
            string titel = tags?.Titel ?? "";
            string kuenstler = tags?.Kuenstler ?? "";
            string album = tags?.Album ?? "";
            string jahr = tags?.Jahr ?? "";
            double sekunden = (tags != null) ? tags.Sekunden : 0.0;
            bool bild = tags != null && tags.Cover;
            string infoText = "";
            // Without Medien the info text stays empty and tag values are used as they are.
            if (Medien.Da)
            {
                try
                {
                    Medien.Info medien = Medien.Lesen(pf);
                    if (tags == null)
                    {
                        titel = medien.Titel;
                        kuenstler = medien.Kuenstler;
                        album = medien.Album;
                        sekunden = medien.Sekunden;
                        bild = medien.Bild;
                    }
                    // Empty parts are dropped before joining with " · ", e.g. ACodec "flac", Rate
                    // 44100, Kanaele 2 and no video give "FLAC · 44.1 kHz · Stereo". The rate uses
                    // the invariant culture, so the decimal point is always ".".
                    infoText = string.Join(" · ", new string[] { medien.ACodec.ToUpperInvariant(), (medien.Rate <= 0) ? "" : (medien.Rate / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kHz", (medien.Kanaele == 1) ? "Mono" : ((medien.Kanaele == 2) ? "Stereo" : ((medien.Kanaele > 2) ? (medien.Kanaele + " Kanäle") : "")), medien.Video ? $"{medien.Breite} × {medien.Hoehe}" : "" }.Where((string x) => x != ""));
                    // Tags that report zero seconds still get their duration from Medien.
                    if (sekunden <= 0.0)
                    {
                        sekunden = medien.Sekunden;
                    }
                }
                catch
                {
                }
            }
            string online = null;
            // A remembered online cover is looked up only when the file has no picture of its own.
            if (!bild)
            {
                (bool _, string coverKuenstler, string coverAlbum, string coverTitel) = CoverDaten(pf, kuenstler, album, titel, true);
                string gemerkt = CoverOnline.Gemerkt(coverKuenstler, coverAlbum, coverTitel);
                if (!string.IsNullOrEmpty(gemerkt))
                {
                    // The write-time ticks in "?v=" make the URL change whenever the stored cover
                    // file is rewritten.
                    online = anfrage.dienst.Server.Basis + "c/" + anfrage.dienst.Server.Freigeben(gemerkt) + "?v=" + File.GetLastWriteTimeUtc(gemerkt).Ticks.ToString();
                }
            }
            return new JsonObject
            {
                { "pfad", pf },
                { "name", datei.Name },
                { "ordner", datei.DirectoryName },
                { "groesse", datei.Length },
                { "datum", datei.LastWriteTime.ToString("dd.MM.yyyy HH:mm") },
                { "titel", titel },
                { "kuenstler", kuenstler },
                { "album", album },
                { "jahr", jahr },
                { "sekunden", sekunden },
                { "info", infoText },
                { "cover", bild ? (anfrage.dienst.Server.Basis + "b/" + anfrage.dienst.Server.Freigeben(pf) + "?v=" + datei.LastWriteTimeUtc.Ticks.ToString()) : null },
                { "online", online },
                { "beschreibbar", Tags.Beschreibbar(pf) && Medien.Da },
                { "coverMoeglich", Tags.CoverMoeglich(pf) }
            };
        }
    }

    /// <summary>Infos setzen.</summary>
    private sealed class TagsSchreibenAuftrag
    {
        public string pf;
        public string ti;
        public string k;
        public string al;
        public string j;
        public string bild;
        public Anfrage anfrage;

        internal void Schreiben()
        {
            // Text tags are written only when the request parameter "text" is true; a missing
            // value counts as false.
            if ((bool?)anfrage.p["text"] ?? false)
            {
                Tags.TextSchreiben(pf, ti, k, al, j);
            }
            // Medien.Vergessen runs for pf on every call, whether text was written or not, and
            // before any picture check.
            Medien.Vergessen(pf);
            // An empty bild means the cover is left unchanged; otherwise it is the path of the
            // picture file to embed.
            if (bild != "")
            {
                if (!File.Exists(bild))
                {
                    throw new Exception(anfrage.dienst.En ? "The picture no longer exists." : "Das Bild gibt es nicht mehr.");
                }
                byte[] daten = File.ReadAllBytes(bild);
                // The 8388608-byte limit is 8 × 1024 × 1024 bytes, the 8 MB named in the message.
                if (daten.Length > 8388608)
                {
                    throw new Exception(anfrage.dienst.En ? "The picture is too large (at most 8 MB)." : "Das Bild ist zu groß (höchstens 8 MB).");
                }
                // Data that Tags.Typ labels "image/jpeg" must also begin with the bytes 255, 216,
                // the JPEG start marker.
                if (Tags.Typ(daten) == "image/jpeg" && (daten[0] != 255 || daten[1] != 216))
                {
                    throw new Exception(anfrage.dienst.En ? "Please choose a JPG or PNG picture." : "Bitte ein JPG- oder PNG-Bild wählen.");
                }
                if (!Tags.CoverSchreiben(pf, daten))
                {
                    throw new Exception(anfrage.dienst.En ? "The cover could not be written into this file." : "Das Cover ließ sich nicht in diese Datei schreiben.");
                }
                // After the cover has been written, the same bytes are stored under the file's
                // cover values so later online lookups find them. A failure here is ignored
                // because the embedded cover already stands.
                try
                {
                    (bool _, string kuenstler, string album, string titel) = CoverDaten(pf, k, al, ti, true);
                    CoverOnline.Merken(kuenstler, album, titel, daten);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>Cover in die Dateien schreiben.</summary>
    private sealed class CoverEinbettenAuftrag
    {
        public string[] l;
        /// <summary>
        /// When false, files that already carry a cover are counted in schonDa and left untouched.
        /// </summary>
        public bool ueber;
        public Anfrage anfrage;

        /// <summary>
        /// Each file lands in exactly one bucket: nicht for formats Tags does not know, fehler for
        /// unreadable tags, failed writes or exceptions, schonDa, keins when no online cover is
        /// found, or the eingebettet count. E.g. three files, one already with a cover and ueber
        /// false, give schonDa 1.
        /// </summary>
        internal JsonObject Einbetten(CancellationToken t)
        {
            int eingebettet = 0;
            int schonDa = 0;
            JsonArray keins = new JsonArray();
            JsonArray fehler = new JsonArray();
            JsonArray nicht = new JsonArray();
            for (int i = 0; i < l.Length; i++)
            {
                // Cancellation is checked before each file and rethrown below, so it ends the
                // whole run instead of being recorded as one file's error.
                t.ThrowIfCancellationRequested();
                string name = Path.GetFileName(l[i]);
                // Progress is reported before work on file i, so the file named is the one now
                // being processed.
                anfrage.dienst.Fortschritt("cover", i, l.Length, new JsonObject { { "datei", name } });
                try
                {
                    if (!Tags.Kennt(l[i]))
                    {
                        nicht.Add(name);
                    }
                    else
                    {
                        Tags.Info tags = Tags.Lesen(l[i]);
                        if (tags == null)
                        {
                            fehler.Add(name + ": " + (anfrage.dienst.En ? "tags not readable" : "Tags nicht lesbar"));
                        }
                        else if (tags.Cover && !ueber)
                        {
                            schonDa++;
                        }
                        else
                        {
                            (bool _, string kuenstler, string album, string titel) = CoverDaten(l[i], tags.Kuenstler, tags.Album, tags.Titel, true);
                            // The asynchronous fetch is waited on synchronously, so each file is
                            // finished before the next starts.
                            string cover = CoverOnline.Holen(kuenstler, album, titel, t, true).GetAwaiter().GetResult();
                            if (cover == null)
                            {
                                keins.Add(name);
                            }
                            else
                            {
                                byte[] daten = File.ReadAllBytes(cover);
                                if (Tags.CoverSchreiben(l[i], daten))
                                {
                                    eingebettet++;
                                }
                                else
                                {
                                    fehler.Add(name);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    fehler.Add(name + ": " + ex.Message);
                }
            }
            // A final report of l.Length out of l.Length marks completion with no file name.
            anfrage.dienst.Fortschritt("cover", l.Length, l.Length, null);
            return new JsonObject
            {
                { "eingebettet", eingebettet },
                { "schonDa", schonDa },
                { "keins", keins },
                { "nicht", nicht },
                { "fehler", fehler }
            };
        }
    }

    /// <summary>Inhalt einer DVD oder Blu-ray.</summary>
    private sealed class DiscLesenAuftrag
    {
        public string pf;
        public Anfrage anfrage;

        /// <summary>
        /// Throws a localised error when pf is not a video DVD or Blu-ray; a protected disc still
        /// returns its data, with the text from Schutzmeldung added as "meldung".
        /// </summary>
        internal JsonObject Lesen()
        {
            if (!Disc.Ist(pf))
            {
                throw new Exception(anfrage.dienst.En ? "There is no video DVD or Blu-ray here." : "Hier ist keine Video-DVD und keine Blu-ray.");
            }
            JsonObject info = Disc.Lesen(pf).Json();
            if ((bool?)info["geschuetzt"] ?? false)
            {
                info["meldung"] = Disc.Schutzmeldung((string)info["schutz"] ?? "");
            }
            return info;
        }
    }

    /// <summary>Disc rippen.</summary>
    private sealed class DiscRippenAuftrag
    {
        public string pf;
        public string ordner;
        /// <summary>
        /// Each object may give "nr", "name", "ton" and "ut"; a missing "nr" means the disc's main
        /// title.
        /// </summary>
        public List<JsonObject> auftraege;
        public string fmt;
        public string qual;
        public Anfrage anfrage;

        /// <summary>
        /// Jobs run one after another; an exception stops the rest, and files already written stay
        /// in the folder. Each job's weight is its duration in seconds, which lets progress be
        /// shared across the jobs.
        /// </summary>
        internal JsonObject Rippen(CancellationToken t)
        {
            DiscRippenStand stand = new DiscRippenStand();
            stand.auftrag = this;
            stand.info = Disc.Lesen(pf);
            if (stand.info.Geschuetzt)
            {
                throw new Exception(Disc.Schutzmeldung(stand.info.Schutz));
            }
            Directory.CreateDirectory(ordner);
            double[] gewichte = (from a in auftraege
                select stand.Sekunden(a)).ToArray();
            // The floor of 1.0 keeps the total positive even when every weight is zero.
            stand.summe = Math.Max(1.0, gewichte.Sum());
            double vorher = 0.0;
            JsonArray dateien = new JsonArray();
            for (int i = 0; i < auftraege.Count; i++)
            {
                DiscRippenTitel titel = new DiscRippenTitel();
                titel.stand = stand;
                JsonObject auftrag = auftraege[i];
                int nr = (int?)auftrag["nr"] ?? stand.info.Haupt;
                string name = Sicher(((string)auftrag["name"] ?? "").Trim());
                if (name == "")
                {
                    // An empty name becomes the disc name, plus " - Titel 3" for any title other
                    // than the main one.
                    name = Sicher(stand.info.Name) + ((nr == stand.info.Haupt) ? "" : $" - Titel {nr}");
                }
                titel.ziel = Path.Combine(ordner, name + "." + fmt);
                int n = 2;
                // Existing files are never overwritten: if "Film.mkv" exists, "Film (2).mkv" is
                // tried, then "Film (3).mkv" and so on.
                while (File.Exists(titel.ziel))
                {
                    titel.ziel = Path.Combine(ordner, name + $" ({n}).{fmt}");
                    n++;
                }
                // Missing "ton" or "ut" arrays become empty lists; null entries become empty
                // strings.
                List<string> ton = (auftrag["ton"] as JsonArray)?.Select((JsonNode x) => (string)x ?? "").ToList() ?? new List<string>();
                List<string> ut = (auftrag["ut"] as JsonArray)?.Select((JsonNode x) => (string)x ?? "").ToList() ?? new List<string>();
                titel.index = i;
                // vorher holds the seconds of all earlier jobs. Progress from the ripper is placed
                // after them, measured against summe.
                titel.vorher = vorher;
                Disc.Rippen(Disc.Datei(pf, nr), titel.ziel, fmt, qual, ton, ut, titel.Fortschritt, t);
                // Weights 600 and 1200 give the second job vorher 600 against summe 1800, so its
                // progress starts a third of the way in.
                vorher += gewichte[i];
                dateien.Add(titel.ziel);
            }
            return new JsonObject
            {
                { "dateien", dateien },
                { "ordner", ordner }
            };
        }
    }

    /// <summary>Disc rippen</summary>
    private sealed class DiscRippenStand
    {
        /// <summary>
        /// Read once in Rippen and shared by the weighting and every title of the run.
        /// </summary>
        public Disc.Info info;
        public double summe;
        public DiscRippenAuftrag auftrag;

        /// <summary>
        /// Looks up the duration of the title this job asks for.
        /// </summary>
        internal double Sekunden(JsonObject a)
        {
            // A missing title number means the main title; a number not on the disc gets a weight of 1.0 second.
            return info.Titel.FirstOrDefault((Disc.Titel x) => x.Nr == ((int?)a["nr"] ?? info.Haupt))?.Sekunden ?? 1.0;
        }
    }

    private sealed partial class EinlesenAuftrag
    {
        public string[] l;
    }

}
