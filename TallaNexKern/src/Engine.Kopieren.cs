/*
 * Copies selected partitions from one disk to another and writes a matching MBR or GPT, adds
 * single partition entries to an in-memory table, and overwrites a byte range with erase patterns.
 * PlatteKopieren builds a plan that maps each source start sector to a target start and length,
 * copies the data, then rewrites the partition table on the target from that plan. FreierPlatz
 * finds a free entry slot, which EintragSchreiben then fills and writes back to the disk.
 * Durchgaenge supplies the pass patterns that Ueberschreiben writes chunk by chunk, reporting
 * progress through the Melder callback.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TallaNex.Kern
{
    public static partial class Engine
    {
        /// <summary>
        /// Kopiert die ausgewählten Partitionen der Quelle auf die Zielplatte und schreibt eine
        /// passende Partitionstabelle (MBR oder GPT). Mit <c>anpassen</c> wachsen die dafür
        /// vorgesehenen Partitionen in den freien Platz der Zielplatte.
        /// </summary>
        public static JsonObject PlatteKopieren(IGeraet q, IGeraet z, HashSet<long>? nur,
            bool kennungenBehalten, IReadOnlyList<Ersatz>? ersatz, Melder melden,
            CancellationToken abbruch, bool anpassen = false)
        {
            // All sizes from here on are in sectors of the source's size s; byte offsets passed to
            // Schreib and Bereich are those sector numbers multiplied by s.
            Tabelle tq = Lesen(q);
            int s = q.Sektor;
            Pruefe(z.Sektor == s, "Quelle und Ziel haben verschiedene Sektorgrößen. Das Kopieren geht nur bei gleicher Sektorgröße.");
            long gesamtZ = z.Groesse / s;
            // A null selection means every source entry is copied. Sorting by start makes
            // zuKopieren[0] the first and zuKopieren[^1] the last partition on the disk.
            List<Eintrag> zuKopieren = tq.Eintraege.Where(e => nur == null || nur.Contains(e.Nummer)).OrderBy(e => e.Start).ToList();
            Pruefe(zuKopieren.Count > 0, "Es ist keine Partition zum Kopieren ausgewählt.");
            long platzMax;
            long feldSektoren = 0;
            if (tq.Stil == "GPT")
            {
                // Rounds the entry array up to whole sectors. For example, 128 entries of 128
                // bytes are 16384 bytes, which is 32 sectors of 512 bytes.
                feldSektoren = ((long)tq.Anzahl * tq.EintragGroesse + s - 1) / s;
                // GPT needs the protective MBR plus the primary header at the front and the backup
                // array plus header at the end, so the last usable sector lies 2 + feldSektoren
                // sectors below the disk end.
                platzMax = gesamtZ - 2 - feldSektoren;
            }
            else platzMax = Math.Min(gesamtZ - 1, 0xFFFFFFFFL);
            long benoetigt = zuKopieren[^1].Ende + (tq.Stil == "GPT" ? 2 + feldSektoren : 1);
            // The size check tests only the last partition's end against platzMax, because the
            // plan keeps every partition at its old start unless anpassen moves them. The MB
            // figure is rounded up.
            Pruefe(zuKopieren[^1].Ende <= platzMax, $"Die Zielplatte ist zu klein. Sie braucht mindestens {(benoetigt * s + 1048575L) / 1048576L} MB. Bitte vorher die letzte Partition der Quelle verkleinern.");
            // The plan maps each original start sector to (new start, original length, new
            // length). It starts as the identity, so without anpassen nothing moves or grows.
            Dictionary<long, (long Start, long Laenge, long Neu)> plan = zuKopieren.ToDictionary(e => e.Start, e => (e.Start, e.Laenge, e.Laenge));
            if (anpassen)
            {
                // Sets mb to one MiB in sectors, which is the alignment unit: 2048 for 512-byte
                // sectors and 256 for 4096-byte sectors.
                int mb = Math.Max(1, 1048576 / s);
                List<Eintrag> wachsen = zuKopieren.Where(e => e.Wachsen).ToList();
                // Counts the space from the first partition's start to platzMax, then holds back
                // one MiB per partition for the gaps that rounding starts up to MiB boundaries can
                // create.
                long frei = platzMax - zuKopieren[0].Start + 1 - zuKopieren.Count * mb;
                long feste = zuKopieren.Where(e => !wachsen.Contains(e)).Sum(e => e.Laenge);
                long wachsendeLaenge = wachsen.Sum(e => e.Laenge);
                // Growth is planned only when the space left after the fixed partitions exceeds
                // the current total of the growing ones. Otherwise the plan stays the identity.
                if (wachsendeLaenge > 0 && frei - feste > wachsendeLaenge)
                {
                    // The factor scales every growing partition by the same ratio. For example,
                    // 3,789,057 spare sectors over 1,000,000 growing sectors gives f ≈ 3.79.
                    double f = (double)(frei - feste) / wachsendeLaenge;
                    long neu = zuKopieren[0].Start;
                    foreach (Eintrag e in zuKopieren)
                    {
                        // The first partition keeps its start. Each later one starts right after
                        // the previous planned end, rounded up to a MiB boundary.
                        long n = e == zuKopieren[0] ? e.Start : ((neu + mb - 1) / mb) * mb;
                        // Scaled lengths are rounded down to whole MiB but never drop below the
                        // original length, because the copied data must still fit.
                        long neueLaenge = wachsen.Contains(e) ? Math.Max(e.Laenge, (long)(e.Laenge * f) / mb * mb) : e.Laenge;
                        plan[e.Start] = (n, e.Laenge, neueLaenge);
                        neu = n + neueLaenge;
                    }
                    Eintrag letzt = wachsen[^1];
                    // If the last growing partition is also the last on the disk, it takes all
                    // space up to platzMax. For example, a start of 206848 with platzMax 4,000,000
                    // gives 1852 × 2048 = 3,792,896 sectors.
                    if (letzt == zuKopieren[^1])
                    {
                        (long n, long l, long neueLaenge) = plan[letzt.Start];
                        plan[letzt.Start] = (n, l, ((platzMax + 1 - n) / mb) * mb);
                    }
                    // Rounding can push the planned end past platzMax. This loop takes one MiB at
                    // a time from the last growing partition that is still above its original
                    // length until everything fits.
                    while (plan.Values.Max(p => p.Start + p.Neu) > platzMax)
                    {
                        Eintrag e = wachsen.Last(w => plan[w.Start].Neu > w.Laenge);
                        (long n, long l, long neueLaenge) = plan[e.Start];
                        plan[e.Start] = (n, l, Math.Max(l, neueLaenge - mb));
                    }
                    // MBR stores sector numbers in 32 bits, so every planned end must stay below
                    // 2^32 sectors.
                    Pruefe(tq.Stil == "GPT" || plan.Values.All(p => p.Start + p.Neu - 1 <= 0xFFFFFFFFL), "Bei MBR geht das nur bis 2 TB.");
                }
            }

            // Zeroes the first and last 34 sectors of the target, which clears any old MBR, GPT
            // headers and entry arrays before the copy.
            byte[] leer = new byte[34 * s];
            Schreib(z, 0, leer);
            Schreib(z, (gesamtZ - 34) * s, leer);
            z.Sichern();
            // gesamt is the total number of bytes to copy and is used only for progress reporting.
            // The original lengths are copied, so grown space is not filled.
            long gesamt = zuKopieren.Sum(e => e.Laenge) * s, kopiert = 0;
            // On MBR disks, the sectors between the MBR and the first source partition are copied
            // unchanged, with no Ersatz list. Sector 0 itself is written later from the edited
            // MBR.
            long ersterStart = tq.Stil == "MBR" ? Math.Min(zuKopieren[0].Start, tq.Eintraege.Min(m => m.Start)) : 0;
            if (tq.Stil == "MBR" && ersterStart > 1)
            {
                gesamt += (ersterStart - 1) * s;
                Bereich(q, null, s, z, s, (ersterStart - 1) * s, melden, abbruch, ref kopiert, gesamt);
            }
            // Each partition is read from its original start and written to its planned start,
            // with only the original length copied.
            foreach (Eintrag e in zuKopieren)
                Bereich(q, ersatz, e.Start * s, z, plan[e.Start].Start * s, e.Laenge * s, melden, abbruch, ref kopiert, gesamt);
            z.Sichern();
            // Start sectors are only adjusted for partitions that moved.
            foreach (Eintrag e in zuKopieren.Where(e => plan[e.Start].Start != e.Start))
                StartsektorAnpassen(z, plan[e.Start].Start, e.Laenge, s);
            // Works on a copy of the source MBR, so the boot code bytes before offset 440 move to
            // the target.
            byte[] mbr = tq.Mbr.ToArray();
            if (!kennungenBehalten)
            {
                // Offset 440 holds the 32-bit MBR disk signature. The new value is random, never
                // zero and never equal to the old one.
                UInt32 alt = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440));
                UInt32 neu;
                do neu = (UInt32)Random.Shared.Next(1, Int32.MaxValue); while (neu == alt);
                BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(440), neu);
            }
            string kennung;
            if (tq.Stil == "MBR")
            {
                // Handles the four primary entries at offset 446, each 16 bytes long: type at +4,
                // LBA start at +8 and CHS start/end at +1/+5. Entries that are in use but not
                // selected are cleared.
                for (int i = 0; i < 4; i++)
                {
                    UInt32 alt = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(446 + i * 16 + 8));
                    if (mbr[446 + i * 16 + 4] != 0 && !zuKopieren.Any(e => e.Start == alt))
                        mbr.AsSpan(446 + i * 16, 16).Clear();
                    else if (mbr[446 + i * 16 + 4] != 0 && plan[alt].Start != alt)
                    {
                        Span<byte> eintrag = mbr.AsSpan(446 + i * 16, 16);
                        long n = plan[alt].Start;
                        // Only moved entries are rewritten, with a new LBA start and CHS values.
                        // The size field at +12 keeps its source value.
                        BinaryPrimitives.WriteUInt32LittleEndian(eintrag[8..], (UInt32)n);
                        Chs(eintrag.Slice(1, 3), n, s);
                        Chs(eintrag.Slice(5, 3), n + plan[alt].Laenge - 1, s);
                    }
                }
                Schreib(z, 0, mbr);
                // The disk signature, formatted as eight hex digits, becomes the returned
                // identifier for MBR.
                kennung = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440)).ToString("X8");
            }
            else
            {
                int feldGroesse = tq.Anzahl * tq.EintragGroesse;
                // The buffer is whole sectors of zeros, so unselected slots and the padding after
                // the array stay empty.
                byte[] feld = new byte[feldSektoren * s];
                foreach (Eintrag e in zuKopieren)
                {
                    Span<byte> dst = feld.AsSpan(e.Platz * tq.EintragGroesse, tq.EintragGroesse);
                    tq.Feld.AsSpan(e.Platz * tq.EintragGroesse, tq.EintragGroesse).CopyTo(dst);
                    // Bytes 16–31 of a GPT entry hold the unique partition GUID. It is replaced
                    // unless the identifiers are kept.
                    if (!kennungenBehalten) Guid.NewGuid().TryWriteBytes(dst[16..32]);
                    long n = plan[e.Start].Start;
                    // Sets first LBA at +32 and last LBA at +40, taken from the planned start and
                    // the copied length.
                    BinaryPrimitives.WriteUInt64LittleEndian(dst[32..], (UInt64)n);
                    BinaryPrimitives.WriteUInt64LittleEndian(dst[40..], (UInt64)(n + e.Laenge - 1));
                }
                // The CRC covers only Anzahl × EintragGroesse bytes, not the sector padding.
                UInt32 neueSumme = Crc32(feld.AsSpan(0, feldGroesse));
                // The disk GUID sits at offset 56 of the source GPT header.
                Guid plattenGuid = kennungenBehalten ? new Guid(tq.Kopf.AsSpan(56, 16).ToArray()) : Guid.NewGuid();
                // Writes the backup array and header at the disk end first. The backup header
                // points back to LBA 1, and its array lies just below it.
                Schreib(z, (gesamtZ - 1 - feldSektoren) * s, feld);
                Schreib(z, (gesamtZ - 1) * s, GptKopf(s, gesamtZ - 1, 1, tq.ErsteLba, platzMax, plattenGuid, gesamtZ - 1 - feldSektoren, tq.Anzahl, tq.EintragGroesse, neueSumme));
                Schreib(z, 2 * s, feld);
                // The primary header at LBA 1 names the last sector as its alternate and LBA 2 as
                // its array start. Both headers use the same usable range, GUID and CRC.
                Schreib(z, s, GptKopf(s, 1, gesamtZ - 1, tq.ErsteLba, platzMax, plattenGuid, 2, tq.Anzahl, tq.EintragGroesse, neueSumme));
                z.Sichern();
                // Replaces the four MBR entries with a single protective entry of type 0xEE that
                // starts at LBA 1 and covers the disk, capped at 2^32−1 sectors.
                mbr.AsSpan(446, 64).Clear();
                Span<byte> schutz = mbr.AsSpan(446, 16);
                schutz[1] = 0x00; schutz[2] = 0x02; schutz[3] = 0x00; schutz[4] = 0xEE; schutz[5] = 0xFF; schutz[6] = 0xFF; schutz[7] = 0xFF;
                BinaryPrimitives.WriteUInt32LittleEndian(schutz[8..], 1);
                BinaryPrimitives.WriteUInt32LittleEndian(schutz[12..], (UInt32)Math.Min(gesamtZ - 1, 0xFFFFFFFFL));
                Schreib(z, 0, mbr);
                kennung = plattenGuid.ToString();
            }
            z.Sichern();
            // The wachsen list reports the planned lengths and ends. The lage list reports planned
            // starts with the original lengths.
            JsonArray gewachsen = new JsonArray(zuKopieren.Where(e => e.Wachsen).Select(e => (JsonNode)new JsonObject { ["nummer"] = e.Nummer, ["name"] = e.Kurzname(), ["laenge"] = plan[e.Start].Neu, ["ende"] = plan[e.Start].Start + plan[e.Start].Neu - 1 }).ToArray());
            JsonArray lage = new JsonArray(zuKopieren.Select(e => (JsonNode)new JsonObject { ["nummer"] = e.Nummer, ["name"] = e.Kurzname(), ["start"] = plan[e.Start].Start, ["laenge"] = e.Laenge, ["kopiert"] = true }).ToArray());
            // frei is the number of bytes between the last source partition's original end and the
            // final sector of the target.
            return new JsonObject { ["partitionen"] = zuKopieren.Count, ["kopiert"] = kopiert, ["stil"] = tq.Stil, ["kennung"] = kennung, ["frei"] = (gesamtZ - 1 - zuKopieren[^1].Ende) * s, ["wachsen"] = gewachsen, ["lage"] = lage };
        }

        /// <summary>
        /// Returns the index of the first unused entry slot in t, or stops through Pruefe when
        /// there is none. For MBR, a slot is free when its type byte is zero, and the end and
        /// length must fit in 32 bits.
        /// </summary>
        private static int FreierPlatz(Tabelle t, long ende, long laenge)
        {
            int platz;
            if (t.Stil == "MBR")
            {
                Pruefe(ende <= 0xFFFFFFFFL && laenge <= 0xFFFFFFFFL, "Bei MBR geht das nur bis 2 TB.");
                platz = Enumerable.Range(0, 4).FirstOrDefault(i => t.Mbr[446 + i * 16 + 4] == 0, -1);
                Pruefe(platz >= 0, "Die Zielplatte hat schon 4 primäre Partitionen.");
            }
            else
            {
                // A GPT slot counts as free when its 16-byte type GUID is all zeros.
                platz = Enumerable.Range(0, t.Anzahl).FirstOrDefault(i => new Guid(t.Feld.AsSpan(i * t.EintragGroesse, 16).ToArray()) == Guid.Empty, -1);
                Pruefe(platz >= 0, "Das GPT-Eintragsfeld der Zielplatte ist voll.");
            }
            return platz;
        }

        /// <summary>
        /// Fills slot platz of t's in-memory table and writes the change to disk. ende is
        /// inclusive, so start 2048 with ende 4095 gives an MBR size of 2048 sectors.
        /// </summary>
        private static void EintragSchreiben(IGeraet z, Tabelle t, int platz, long start, long ende,
            byte mbrTyp, Guid typ, UInt64 attr, string name)
        {
            int s = t.Sektor;
            if (t.Stil == "MBR")
            {
                // The MBR path edits t.Mbr in place and rewrites all of sector 0.
                Span<byte> e = t.Mbr.AsSpan(446 + platz * 16, 16);
                e.Clear();
                e[4] = mbrTyp;
                BinaryPrimitives.WriteUInt32LittleEndian(e[8..], (UInt32)start);
                BinaryPrimitives.WriteUInt32LittleEndian(e[12..], (UInt32)(ende - start + 1));
                Chs(e.Slice(1, 3), start, s); Chs(e.Slice(5, 3), ende, s);
                Schreib(z, 0, t.Mbr);
            }
            else
            {
                Span<byte> e = t.Feld.AsSpan(platz * t.EintragGroesse, t.EintragGroesse);
                e.Clear();
                typ.TryWriteBytes(e[..16]);
                // Every new GPT entry gets a fresh unique GUID. Attributes go at +48, and the name
                // is written as UTF-16 from +56.
                Guid.NewGuid().TryWriteBytes(e[16..32]);
                BinaryPrimitives.WriteUInt64LittleEndian(e[32..], (UInt64)start);
                BinaryPrimitives.WriteUInt64LittleEndian(e[40..], (UInt64)ende);
                BinaryPrimitives.WriteUInt64LittleEndian(e[48..], attr);
                // The name is cut to 36 characters, which is 72 bytes in UTF-16.
                Encoding.Unicode.GetBytes(name.Length > 36 ? name[..36] : name).CopyTo(e[56..]);
                GptFeldSchreiben(z, t);
            }
        }

        /// <summary>
        /// Die Muster der Löschverfahren (35 Durchgänge für Gutmann). Ein Eintrag ist null,
        /// wenn der Durchgang Zufallsdaten schreibt.
        /// </summary>
        public static List<byte[]?> Durchgaenge(string verfahren)
        {
            // F turns a list of ints into a byte pattern. A null pass means the writer fills that
            // pass with random bytes instead.
            byte[] F(params int[] x) => x.Select(v => (byte)v).ToArray();
            return verfahren switch
            {
                "nullen" => [F(0)],
                "einsen" => [F(255)],
                "zufall" => [null],
                "dod" => [F(0), F(255), null],
                "gutmann" => [null, null, null, null,
                    F(0x55), F(0xAA), F(0x92, 0x49, 0x24), F(0x49, 0x24, 0x92), F(0x24, 0x92, 0x49),
                    .. Enumerable.Range(0, 16).Select(i => F(i * 17)),
                    F(0x92, 0x49, 0x24), F(0x49, 0x24, 0x92), F(0x24, 0x92, 0x49),
                    F(0x6D, 0xB6, 0xDB), F(0xB6, 0xDB, 0x6D), F(0xDB, 0x6D, 0xB6), null, null, null, null],
                _ => throw new Exception("Unbekanntes Löschverfahren.")
            };
        }

        /// <summary>
        /// Überschreibt den angegebenen Bereich mit allen Durchgängen des Verfahrens. Bei DoD wird
        /// der letzte Durchgang zurückgelesen und verglichen.
        /// </summary>
        public static JsonObject Ueberschreiben(IGeraet g, long start, long laenge, string verfahren,
            Melder melden, CancellationToken ct)
        {
            int s = g.Sektor;
            Pruefe(start >= 0 && laenge > 0 && start % s == 0 && laenge % s == 0 && start + laenge <= g.Groesse,
                "Der Bereich passt nicht zur Platte.");
            List<byte[]?> muster = Durchgaenge(verfahren);
            // The 3 MiB chunk is a multiple of 3, so the 3-byte patterns stay in phase from one
            // chunk to the next. It is also a multiple of the common sector sizes.
            const int Stueck = 3 * 1024 * 1024;
            using Werkzeuge.Ausgerichtet puffer = new Werkzeuge.Ausgerichtet(Stueck), pruef = new Werkzeuge.Ausgerichtet(Stueck);
            Memory<byte> dst = puffer.Memory, check = pruef.Memory;
            // Read-back checking is done only for "dod", and only in its last pass, which writes
            // random data.
            bool pruefen = verfahren == "dod";
            long gesamt = laenge * muster.Count, fertig = 0;
            for (int x = 0; x < muster.Count; x++)
            {
                byte[]? aktuellesMuster = muster[x];
                if (aktuellesMuster != null)
                {
                    Span<byte> span = dst.Span;
                    // A fixed pattern is laid out once per pass and then reused for every chunk.
                    for (int k = 0; k < Stueck; k++) span[k] = aktuellesMuster[k % aktuellesMuster.Length];
                }
                string name = $"Durchgang {x + 1} von {muster.Count}";
                for (long pos = 0; pos < laenge; pos += Stueck)
                {
                    ct.ThrowIfCancellationRequested();
                    // The last chunk may be shorter than Stueck. It is still a whole number of
                    // sectors because laenge was checked to be a multiple of s.
                    int anzahl = (int)Math.Min(Stueck, laenge - pos);
                    // Random passes draw fresh bytes for each chunk, so no block repeats.
                    if (aktuellesMuster == null) RandomNumberGenerator.Fill(dst.Span[..anzahl]);
                    g.Schreiben(start + pos, dst.Span[..anzahl]);
                    if (pruefen && x == muster.Count - 1)
                    {
                        // Reads the chunk back into a second buffer and compares it byte for byte.
                        // A mismatch stops the erase with the failing byte offset.
                        g.Lesen(start + pos, check.Span[..anzahl]);
                        Pruefe(check.Span[..anzahl].SequenceEqual(dst.Span[..anzahl]), $"Prüfung fehlgeschlagen bei Byte {start + pos}: Die Platte hat nicht gespeichert, was geschrieben wurde.");
                    }
                    fertig += anzahl;
                    // Progress counts bytes across all passes, so fertig reaches laenge × number
                    // of passes.
                    melden(name, fertig, gesamt);
                }
                g.Sichern();
            }
            return new JsonObject { ["durchgaenge"] = muster.Count, ["bytes"] = laenge, ["geprueft"] = pruefen };
        }
    }
}
