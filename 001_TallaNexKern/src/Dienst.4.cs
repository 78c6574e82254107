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
    private sealed partial class du
    {
        internal System.Text.Json.Nodes.JsonObject akm()
        {
            string a = this.akk.ahc.Server.Freigeben(this.pf);
            Tags.Info b = (Tags.Kennt(this.pf) ? Tags.Lesen(this.pf) : null);
            Medien.Info info;
            bool flag;
            // Files with the .mp3 or .flac extension, with readable tags and a positive duration,
            // return early from their tags alone. They skip the media probe and are always served
            // directly through "d/". Any other file, or one with a duration of 0, goes through
            // Medien.Lesen below.
            bool flag2 = b != null && b.Sekunden > 0.0 && Path.GetExtension(this.pf).ToLowerInvariant() is ".mp3" or ".flac";
            if (flag2)
            {
                return new JsonObject
                {
                    { "url", this.akk.ahc.Server.Basis + "d/" + a },
                    { "direkt", true },
                    { "sekunden", b.Sekunden },
                    { "video", false },
                    { "titel", (b.Titel != "") ? b.Titel : Path.GetFileNameWithoutExtension(this.pf) },
                    { "kuenstler", b.Kuenstler },
                    { "album", b.Album },
                    { "jahr", b.Jahr },
                    { "cover", b.Cover ? (this.akk.ahc.Server.Basis + "b/" + a) : null },
                    { "breite", 0 },
                    { "hoehe", 0 },
                    { "info", Path.GetExtension(this.pf).TrimStart('.').ToUpperInvariant() }
                };
            }
            info = Medien.Lesen(this.pf);
            // Non-empty tag values override what the media probe found. An empty tag title, artist
            // or album keeps the probed value. A cover in the tags only switches the picture on
            // and never switches it off.
            if (b != null)
            {
                if (b.Titel != "")
                {
                    info.Titel = b.Titel;
                }
                if (b.Kuenstler != "")
                {
                    info.Kuenstler = b.Kuenstler;
                }
                if (b.Album != "")
                {
                    info.Album = b.Album;
                }
                if (b.Cover)
                {
                    info.Bild = true;
                }
            }
            // Direkt picks the address. "d/" serves the file as it is, and "s/" is the other
            // playback route. The same flag is reported to the browser as "direkt".
            flag = Medien.Direkt(this.pf, info);
            return new JsonObject
            {
                { "url", this.akk.ahc.Server.Basis + (flag ? "d/" : "s/") + a },
                { "direkt", flag },
                { "sekunden", info.Sekunden },
                { "video", info.Video },
                { "titel", info.Titel },
                { "kuenstler", info.Kuenstler },
                { "album", info.Album },
                { "jahr", info.Jahr },
                { "cover", info.Bild ? (this.akk.ahc.Server.Basis + "b/" + a) : null },
                { "breite", info.Breite },
                { "hoehe", info.Hoehe },
                { "info", (info.Video ? $"{info.VCodec} {info.Breite}x{info.Hoehe}" : "") + (info.Audio ? ((info.Video ? ", " : "") + $"{info.ACodec} {(double)info.Rate / 1000.0:0.#} kHz") : "") },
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
                { "ut", this.akk.ahc.Server.Basis + "u/" + a }
            };
        }
    }

    private sealed class dv
    {
        public int dt;
        public Dienst.du akn;

        public dv()
        {
        }

        internal string ako()
        {
            return Disc.Datei(this.akn.pf, this.dt);
        }
    }

    /// <summary>Cover-Daten aus den Angaben der Anfrage.</summary>
    private sealed class dw
    {
        public string pf;
        public Dienst.cx akp;

        public dw()
        {
        }

        internal (bool, string, string, string) akq()
        {
            return Dienst.CoverDaten(this.pf, (string)this.akp.p["kuenstler"] ?? "", (string)this.akp.p["album"] ?? "", (string)this.akp.p["titel"] ?? "", false);
        }
    }

    /// <summary>Abbild erkennen.</summary>
    private sealed class dx
    {
        public string pf;

        public dx()
        {
        }

        internal System.Text.Json.Nodes.JsonObject akr()
        {
            return Abbild.Erkennen(this.pf).AlsJson();
        }
    }

    /// <summary>Cover für mehrere Dateien im Hintergrund holen, drei zugleich.</summary>
    private sealed class dy
    {
        public List<(string, string, string, string)> l;
        public CancellationTokenSource cts;
        public Dienst.cx aks;

        public dy()
        {
        }

        internal async Task aku()
        {
            Dienst.dz dz = new Dienst.dz();
            dz.akv = this;
            dz.fertig = new HashSet<string>();
            try
            {
                // At most three lookups run at once. The empty catch also swallows cancellation
                // through the token, so stopping the batch ends the task quietly. Covers fetched
                // before the stop remain.
                await Parallel.ForEachAsync(this.l, new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = this.cts.Token }, dz.akw);
            }
            catch
            {
            }
        }
    }

    private sealed class dz
    {
        public HashSet<string> fertig;
        public Dienst.dy akv;

        public dz()
        {
        }

        internal async ValueTask akw((string, string, string, string) x, CancellationToken t)
        {
            (bool da, string item, string item2, string item3) = Dienst.CoverDaten(x.Item1, x.Item2, x.Item3, x.Item4, false);
            // This returns when the file already has a cover or one is already cached. Such files
            // never claim a key in the set, so they cannot block others of the same album.
            if (da || CoverOnline.Gemerkt(item, item2, item3) != null)
            {
                return;
            }
            // The key is the normalised main artist plus the cleaned album, or the title when the
            // album is empty. Several files of one album therefore share a key, and the online
            // lookup runs once for them.
            string schluessel = CoverOnline.Norm(CoverOnline.Haupt(item)) + "|" + CoverOnline.Norm(CoverOnline.Sauber((item2 != "") ? item2 : item3));
            // The lock is needed because up to three calls run in parallel and share this set. Add
            // returns false for a key that has already been taken, so only the first file with
            // that key fetches.
            lock (this.fertig)
            {
                if (!this.fertig.Add(schluessel))
                {
                    return;
                }
            }
            if (await CoverOnline.Holen(item, item2, item3, t, false) != null)
            {
                this.akv.aks.ahc.Melden("cover", new aj<string>(x.Item1));
            }
        }
    }

    /// <summary>Vorschau eines Cover-Kandidaten laden.</summary>
    private sealed class ea
    {
        public CancellationTokenSource cts;

        public ea()
        {
        }

        internal async Task<string> akx(CoverOnline.Kandidat x)
        {
            try
            {
                // Any failure, including cancellation, yields null instead of an exception, so one
                // failed preview does not break the others.
                return await CoverOnline.Vorschau(x.Url, this.cts.Token);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Datei-Info</summary>
    private sealed class eb
    {
        public string pf;
        public Dienst.cx aky;

        public eb()
        {
        }

        internal System.Text.Json.Nodes.JsonObject akz()
        {
            FileInfo datei = new FileInfo(this.pf);
            Tags.Info info = Tags.Kennt(this.pf) ? Tags.Lesen(this.pf) : null;
            string text = info?.Titel ?? "";
            string text2 = info?.Kuenstler ?? "";
            string text3 = info?.Album ?? "";
            string text4 = info?.Jahr ?? "";
            double num = (info != null) ? info.Sekunden : 0.0;
            bool flag2 = info != null && info.Cover;
            string text5 = "";
            if (Medien.Da)
            {
                // Probe failures are ignored, and the tag values and an empty info text remain.
                try
                {
                    Medien.Info info3 = Medien.Lesen(this.pf);
                    // Tag values take priority. The probe fills title, artist, album, duration and
                    // picture only when the file has no readable tags. The year always comes from
                    // the tags.
                    if (info == null)
                    {
                        text = info3.Titel;
                        text2 = info3.Kuenstler;
                        text3 = info3.Album;
                        num = info3.Sekunden;
                        flag2 = info3.Bild;
                    }
                    // The info text joins the parts that are not empty with " · ", for example
                    // "FLAC · 44.1 kHz · Stereo". A rate of 0 or less and a channel count of 0 or
                    // less are left out.
                    text5 = string.Join(" · ", new string[] { info3.ACodec.ToUpperInvariant(), (info3.Rate <= 0) ? "" : ((double)info3.Rate / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kHz", (info3.Kanaele == 1) ? "Mono" : ((info3.Kanaele == 2) ? "Stereo" : ((info3.Kanaele > 2) ? (info3.Kanaele + " Kanäle") : "")), info3.Video ? $"{info3.Breite} × {info3.Hoehe}" : "" }.Where((string x) => x != ""));
                    // A tag duration of 0 is replaced by the probed one.
                    if (num <= 0.0)
                    {
                        num = info3.Sekunden;
                    }
                }
                catch
                {
                }
            }
            string text6 = null;
            // The online cache is only consulted when the file has no cover of its own.
            if (!flag2)
            {
                (bool _, string item, string item2, string item3) = Dienst.CoverDaten(this.pf, text2, text3, text, true);
                string text7 = CoverOnline.Gemerkt(item, item2, item3);
                if (!string.IsNullOrEmpty(text7))
                {
                    // The file's change time is added as "?v=" so that the browser loads a
                    // replaced image anew.
                    text6 = this.aky.ahc.Server.Basis + "c/" + this.aky.ahc.Server.Freigeben(text7) + "?v=" + File.GetLastWriteTimeUtc(text7).Ticks.ToString();
                }
            }
            return new JsonObject
            {
                { "pfad", this.pf },
                { "name", datei.Name },
                { "ordner", datei.DirectoryName },
                { "groesse", datei.Length },
                { "datum", datei.LastWriteTime.ToString("dd.MM.yyyy HH:mm") },
                { "titel", text },
                { "kuenstler", text2 },
                { "album", text3 },
                { "jahr", text4 },
                { "sekunden", num },
                { "info", text5 },
                { "cover", flag2 ? (this.aky.ahc.Server.Basis + "b/" + this.aky.ahc.Server.Freigeben(this.pf) + "?v=" + datei.LastWriteTimeUtc.Ticks.ToString()) : null },
                { "online", text6 },
                { "beschreibbar", Tags.Beschreibbar(this.pf) && Medien.Da },
                { "coverMoeglich", Tags.CoverMoeglich(this.pf) }
            };
        }
    }

    /// <summary>Infos setzen.</summary>
    private sealed class ec
    {
        public string pf;
        public string ti;
        public string k;
        public string al;
        public string j;
        public string bild;
        public Dienst.cx ala;

        public ec()
        {
        }

        internal void alb()
        {
            // Text tags are written only when the request sets "text" to true. A missing or null
            // value counts as false.
            if (((bool?)this.ala.p["text"]).GetValueOrDefault())
            {
                Tags.TextSchreiben(this.pf, this.ti, this.k, this.al, this.j);
            }
            // Cached media details for the file are dropped after any tag write, so the next read
            // sees the new values.
            Medien.Vergessen(this.pf);
            if (this.bild != "")
            {
                if (!File.Exists(this.bild))
                {
                    throw new Exception(this.ala.ahc.En ? "The picture no longer exists." : "Das Bild gibt es nicht mehr.");
                }
                byte[] array = File.ReadAllBytes(this.bild);
                // The limit is 8388608 bytes, which is 8 × 1024 × 1024, the 8 MB named in the
                // message.
                if (array.Length > 8388608)
                {
                    throw new Exception(this.ala.ahc.En ? "The picture is too large (at most 8 MB)." : "Das Bild ist zu groß (höchstens 8 MB).");
                }
                // This rejects data that the type check calls JPEG but that does not start with
                // the JPEG start-of-image marker bytes 0xFF 0xD8.
                if (Tags.Typ(array) == "image/jpeg" && (array[0] != 255 || array[1] != 216))
                {
                    throw new Exception(this.ala.ahc.En ? "Please choose a JPG or PNG picture." : "Bitte ein JPG- oder PNG-Bild wählen.");
                }
                if (!Tags.CoverSchreiben(this.pf, array))
                {
                    throw new Exception(this.ala.ahc.En ? "The cover could not be written into this file." : "Das Cover ließ sich nicht in diese Datei schreiben.");
                }
                // The cover is already in the file at this point. A failure to also cache it for
                // the online lookup is ignored and does not fail the request.
                try
                {
                    (bool _, string item, string item2, string item3) = Dienst.CoverDaten(this.pf, this.k, this.al, this.ti, true);
                    string item4 = item;
                    string item5 = item2;
                    string item6 = item3;
                    CoverOnline.Merken(item4, item5, item6, array);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>Cover in die Dateien schreiben.</summary>
    private sealed class ed
    {
        public string[] l;
        public bool ueber;
        public Dienst.cx alc;

        public ed()
        {
        }

        internal System.Text.Json.Nodes.JsonObject ald(System.Threading.CancellationToken t)
        {
            int num = 0;
            int num2 = 0;
            JsonArray jsonArray = new JsonArray();
            JsonArray jsonArray2 = new JsonArray();
            JsonArray jsonArray3 = new JsonArray();
            for (int i = 0; i < this.l.Length; i++)
            {
                t.ThrowIfCancellationRequested();
                string fileName = Path.GetFileName(this.l[i]);
                this.alc.ahc.Fortschritt("cover", i, this.l.Length, new JsonObject { { "datei", fileName } });
                try
                {
                    if (!Tags.Kennt(this.l[i]))
                    {
                        jsonArray3.Add(fileName);
                    }
                    else
                    {
                        Tags.Info info = Tags.Lesen(this.l[i]);
                        if (info == null)
                        {
                            jsonArray2.Add(fileName + ": " + (this.alc.ahc.En ? "tags not readable" : "Tags nicht lesbar"));
                        }
                        else if (info.Cover && !this.ueber)
                        {
                            // An existing cover is kept unless overwriting was requested. Such
                            // files are counted, not listed.
                            num2++;
                        }
                        else
                        {
                            (bool _, string item, string item2, string item3) = Dienst.CoverDaten(this.l[i], info.Kuenstler, info.Album, info.Titel, true);
                            string item4 = item;
                            string item5 = item2;
                            string item6 = item3;
                            // This blocks on the async lookup because the loop runs synchronously.
                            // Passing t lets cancellation end the wait.
                            string text2 = CoverOnline.Holen(item4, item5, item6, t, true).GetAwaiter().GetResult();
                            if (text2 == null)
                            {
                                jsonArray.Add(fileName);
                            }
                            else
                            {
                                byte[] array = File.ReadAllBytes(text2);
                                if (Tags.CoverSchreiben(this.l[i], array))
                                {
                                    num++;
                                }
                                else
                                {
                                    jsonArray2.Add(fileName);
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
                    jsonArray2.Add(fileName + ": " + ex.Message);
                }
            }
            // This reports completion as count of count. The loop itself only reports the index
            // before each file, so it never reaches the total.
            this.alc.ahc.Fortschritt("cover", this.l.Length, this.l.Length, null);
            return new JsonObject
            {
                { "eingebettet", num },
                { "schonDa", num2 },
                { "keins", jsonArray },
                { "nicht", jsonArray3 },
                { "fehler", jsonArray2 }
            };
        }
    }

    /// <summary>Inhalt einer DVD oder Blu-ray.</summary>
    private sealed class ee
    {
        public string pf;
        public Dienst.cx ale;

        public ee()
        {
        }

        internal System.Text.Json.Nodes.JsonObject alf()
        {
            if (!Disc.Ist(this.pf))
            {
                throw new Exception(this.ale.ahc.En ? "There is no video DVD or Blu-ray here." : "Hier ist keine Video-DVD und keine Blu-ray.");
            }
            JsonObject jsonObject = Disc.Lesen(this.pf).Json();
            // A missing "geschuetzt" counts as unprotected. A missing "schutz" text is passed on
            // as an empty string.
            if (((bool?)jsonObject["geschuetzt"]).GetValueOrDefault())
            {
                jsonObject["meldung"] = Disc.Schutzmeldung((string)jsonObject["schutz"] ?? "");
            }
            return jsonObject;
        }
    }

    /// <summary>Disc rippen.</summary>
    private sealed class ef
    {
        public string pf;
        public string ordner;
        public List<JsonObject> auftraege;
        public string fmt;
        public string qual;
        public Dienst.cx alg;

        public ef()
        {
        }

        internal System.Text.Json.Nodes.JsonObject alh(System.Threading.CancellationToken t)
        {
            Dienst.eg eg = new Dienst.eg();
            eg.ali = this;
            eg.info = Disc.Lesen(this.pf);
            // A protected disc is refused before the output folder is created.
            if (eg.info.Geschuetzt)
            {
                throw new Exception(Disc.Schutzmeldung(eg.info.Schutz));
            }
            Directory.CreateDirectory(this.ordner);
            double[] source = (from a in this.auftraege
                select eg.alj(a)).ToArray();
            // Each job is weighted by the length of its title in seconds. The sum is at least 1,
            // so progress can always be divided by it. For example, jobs of 3600 s and 1800 s give
            // a sum of 5400.
            eg.summe = Math.Max(1.0, source.Sum());
            double num = 0.0;
            JsonArray jsonArray = new JsonArray();
            for (int i = 0; i < this.auftraege.Count; i++)
            {
                Dienst.ej ej = new Dienst.ej();
                ej.alm = eg;
                JsonObject jsonObject = this.auftraege[i];
                int? num3 = (int?)jsonObject["nr"];
                // A job without "nr" rips the disc's main title.
                int num2 = num3 ?? ej.alm.info.Haupt;
                string text = Dienst.Sicher(((string)jsonObject["name"] ?? "").Trim());
                if (text == "")
                {
                    // Without a given name, the disc name is used. A title other than the main one
                    // gets " - Titel N" added.
                    text = Dienst.Sicher(ej.alm.info.Name) + ((num2 == ej.alm.info.Haupt) ? "" : $" - Titel {num2}");
                }
                ej.z = Path.Combine(this.ordner, text + "." + this.fmt);
                int num4 = 2;
                // An existing file is never overwritten. If "Film.mkv" exists, the name becomes
                // "Film (2).mkv", then "Film (3).mkv", and so on.
                while (File.Exists(ej.z))
                {
                    ej.z = Path.Combine(this.ordner, text + $" ({num4}).{this.fmt}");
                    num4++;
                }
                JsonArray jsonArray2 = jsonObject["ton"] as JsonArray;
                List<string> obj;
                if (jsonArray2 == null)
                {
                    obj = null;
                }
                else
                {
                    obj = jsonArray2.Select((JsonNode x) => (string)x ?? "").ToList();
                }
                List<string> list = obj ?? new List<string>();
                JsonArray jsonArray3 = jsonObject["ut"] as JsonArray;
                List<string> obj2;
                if (jsonArray3 == null)
                {
                    obj2 = null;
                }
                else
                {
                    obj2 = jsonArray3.Select((JsonNode x) => (string)x ?? "").ToList();
                }
                List<string> list2 = obj2 ?? new List<string>();
                ej.kk = i;
                // vv holds the seconds of all earlier jobs. Progress from the ripper is placed
                // after them, measured against summe.
                ej.vv = num;
                Disc.Rippen(Disc.Datei(this.pf, num2), ej.z, this.fmt, this.qual, list, list2, new Action<double, double>(ej.aln), t);
                // The offset grows only after the rip returns. A failed or cancelled rip throws
                // before this point, so the list holds finished files only.
                num += source[i];
                jsonArray.Add(ej.z);
            }
            return new JsonObject
            {
                { "dateien", jsonArray },
                { "ordner", this.ordner }
            };
        }
    }

    /// <summary>Disc rippen</summary>
    private sealed class eg
    {
        public Disc.Info info;
        public double summe;
        public Dienst.ef ali;

        public eg()
        {
        }

        internal double alj(System.Text.Json.Nodes.JsonObject a)
        {
            // A missing title number means the main title; a number not on the disc gets a weight of 1.0 second.
            return (this.info.Titel.FirstOrDefault((Disc.Titel x) => x.Nr == ((int?)a["nr"] ?? this.info.Haupt))?.Sekunden).GetValueOrDefault(1.0);
        }
    }

    private sealed partial class ei
    {
        public string[] l;

        public ei()
        {
        }
    }

}
