/*
 * Builds a hybrid optical disc image in one pass: the input entries become a folder tree, every
 * sector is planned ahead, and then the target file is written strictly in sector order. Three
 * file systems describe the same file content: ISO 9660 with short uppercase names, Joliet with
 * UCS-2 names, and UDF with its own descriptors and file entries. An El Torito boot catalog is
 * added when a BIOS or UEFI boot file is named. Planning stores sector numbers and sizes on each
 * Knoten, and writing reads them back and compares fs.Position against the plan before each
 * region, so a change in one phase must be mirrored in the other. Udf builds the UDF structures as
 * whole sectors, progress goes through Melder, and cancellation is checked between reads.
 */
using System.Text;

namespace TallaNex.Kern;

public static class Iso
{
    /// <summary>
    /// Sector size in bytes; every descriptor, extent and padding in the image is counted in units
    /// of this.
    /// </summary>
    const int S = 2048;

    /// <summary>Eine Datei im Abbild: Pfad, Länge und wie ihr Inhalt geöffnet wird; ohne Oeffnen nur Ordner.</summary>
    public sealed record Eintrag(string Pfad, long Laenge, Func<Stream> Oeffnen);

    /// <summary>Schreibt ein Abbild mit ISO 9660, Joliet und UDF, auf Wunsch startfähig per El Torito.</summary>
    public static void Schreiben(string ziel, string bezeichnung,
        IEnumerable<(string Pfad, string Quelle)> dateien, string? biosBild, string? efiBild,
        Melder? melden = null, CancellationToken abbruch = default) =>
        Schreiben(ziel, bezeichnung, dateien.Select(d =>
            { var info = new FileInfo(d.Quelle); return new Eintrag(d.Pfad, info.Length,
                  () => new FileStream(d.Quelle, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576)); }),
            biosBild, efiBild, melden, abbruch);

    /// <summary>
    /// Builds the tree from the entries as they are enumerated, plans the layout, then writes it. A
    /// name collision throws, and so does a boot path that cannot be found. biosBild and efiBild
    /// are image paths resolved after the tree is complete.
    /// </summary>
    public static void Schreiben(string ziel, string bezeichnung, IEnumerable<Eintrag> dateien,
        string? biosBild, string? efiBild, Melder? melden = null, CancellationToken abbruch = default)
    {
        // The root has no name and no parent; code further down treats a null Eltern as the root
        // and uses the root as its own parent.
        var wurzel = new Knoten { Ordner = true };
        foreach (var (pfad, laenge, oeffnen) in dateien)
        {
            // Backslashes become slashes and empty segments are dropped, so "\a//b\" and "a/b"
            // give the same two segments; a path with no segments is skipped.
            var teile = pfad.Replace('\\', '/').Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length == 0) continue;
            var aktuell = wurzel;
            // A folder-only entry (no opener) makes every segment a folder; for a file the last
            // segment is the file name, and only the segments before it are walked or created.
            int n = oeffnen == null ? teile.Length : teile.Length - 1;
            for (int i = 0; i < n; i++)
            {
                // Matching ignores case, so "Boot" and "BOOT" reach the same folder.
                var ordner = aktuell.Kinder.FirstOrDefault(x => x.Ordner && string.Equals(x.Name, teile[i], StringComparison.OrdinalIgnoreCase));
                if (ordner == null)
                {
                    // A folder segment may not reuse the name of a file that already exists in
                    // that folder.
                    if (aktuell.Kinder.Any(x => !x.Ordner && string.Equals(x.Name, teile[i], StringComparison.OrdinalIgnoreCase)))
                        throw new Exception("Doppelter Name im Abbild: " + pfad);
                    ordner = new Knoten { Name = teile[i], Ordner = true, Eltern = aktuell };
                    aktuell.Kinder.Add(ordner);
                }
                aktuell = ordner;
            }
            if (oeffnen != null)
            {
                // The file name must not match any existing child, file or folder, ignoring case.
                if (aktuell.Kinder.Any(x => string.Equals(x.Name, teile[^1], StringComparison.OrdinalIgnoreCase)))
                    throw new Exception("Doppelter Name im Abbild: " + pfad);
                aktuell.Kinder.Add(new Knoten { Name = teile[^1], Eltern = aktuell,
                    Oeffnen = oeffnen, Laenge = laenge });
            }
        }
        // Folders are collected in depth-first pre-order from the root; this order fixes the order
        // of the ISO and Joliet directory extents, the UDF directory contents and the grouping of
        // file data.
        var ordnerListe = new List<Knoten>();
        void Samm(Knoten k)
        {
            if (!k.Ordner) return;
            ordnerListe.Add(k);
            // ISO names are assigned per folder during collection, so every non-root node has
            // IsoName set before Bfs, NameBytes or OrdnerGroesse read it.
            IsoNamen(k);
            foreach (var c in k.Kinder) Samm(c);
        }
        Samm(wurzel);
        // Resolves a boot file path in the finished tree. Null or empty means no boot file; a
        // missing segment throws.
        Knoten? Finde(string? p)
        {
            if (string.IsNullOrEmpty(p)) return null;
            var gefunden = wurzel;
            foreach (var teil in p.Replace('\\', '/').Trim('/').Split('/'))
                gefunden = gefunden.Kinder.FirstOrDefault(x => string.Equals(x.Name, teil, StringComparison.OrdinalIgnoreCase))
                    ?? throw new Exception("Startdatei fehlt im Abbild: " + p);
            return gefunden;
        }
        var bios = Finde(biosBild);
        var efi = Finde(efiBild);
        bool boot = bios != null || efi != null;

        // Verzeichnisbäume (BFS), ISO 9660 und Joliet
        List<Knoten> Bfs(bool joliet)
        {
            // Breadth-first: each folder's subfolders are appended while the list is being walked,
            // so a parent always comes before its children. ISO sorts by IsoName and Joliet by the
            // uppercased long name, both ordinal.
            var t = new List<Knoten> { wurzel };
            for (int i = 0; i < t.Count; i++)
            {
                t.AddRange(t[i].Kinder.Where(x => x.Ordner)
                    .OrderBy(x => joliet ? x.Name.ToUpperInvariant() : x.IsoName, StringComparer.Ordinal));
            }
            // Path-table numbers are 1-based positions in this list, with the root as 1;
            // PfadTabelle uses them as the parent numbers.
            for (int i = 0; i < t.Count; i++) { if (joliet) t[i].NrJol = i + 1; else t[i].NrIso = i + 1; }
            return t;
        }
        var isoT = Bfs(false);
        var jolT = Bfs(true);
        // Each path table record is 8 bytes plus the name, padded to even length, and the root's
        // name is one byte. Example: a 5-byte name takes 8 + 5 + 1 = 14 bytes.
        int TabellenLaenge(List<Knoten> t, bool joliet) => t.Sum(k =>
        {
            int l = k == wurzel ? 1 : NameBytes(k, joliet).Length;
            return 8 + l + (l & 1);
        });
        int isoTab = TabellenLaenge(isoT, false), jolTab = TabellenLaenge(jolT, true);

        // Platzplanung
        long ort = 16;
        // Sectors 0 to 15 stay empty. From 16, ort advances once for each descriptor sector, in
        // the same order they are written below. bootOrt stays 0 when nothing is bootable.
        long bootOrt = 0;
        ort++; // PVD
        if (boot) ort++;      // Boot-Deskriptor
        ort++;                // Escape (Joliet)
        ort++;                // Abschluss der Deskriptoren
        ort += 3;             // UDF-Erkennung: BEA01, NSR02, TEA01
        // With boot enabled the plan is: 16 PVD, 17 boot record, 18 Joliet, 19 terminator, 20–22
        // UDF recognition, 23 catalog, 24–29 main UDF sequence, 30–35 reserve, 36–37 integrity, so
        // ort ends at 38.
        if (boot) bootOrt = ort++; // Boot-Katalog
        long udfHaupt = ort;
        ort += 6;             // UDF-Hauptfolge
        long udfReserve = ort;
        ort += 6;             // UDF-Reservefolge
        long udfIntegritaet = ort;
        ort += 2;             // UDF-Integritätsfolge

        // Everything so far must end at or before sector 256, which holds the first UDF anchor;
        // the gap is written as zero sectors.
        if (ort > 256) throw new Exception("Interner Fehler im Aufbau des Abbilds.");
        // Path tables start right after the anchor: the L (little-endian) and M (big-endian)
        // copies for ISO, then both for Joliet, each rounded up to whole sectors.
        ort = 257;
        long p1L = ort; ort += Sektoren(isoTab);
        long p1M = ort; ort += Sektoren(isoTab);
        long p2L = ort; ort += Sektoren(jolTab);
        long p2M = ort; ort += Sektoren(jolTab);
        // OrdnerGroesse always returns whole sectors, so dividing by S gives the exact extent
        // length.
        foreach (var k in ordnerListe)
        {
            k.GroesseIso = OrdnerGroesse(k, false);
            k.LbaIso = ort; ort += k.GroesseIso / S;
        }
        foreach (var k in ordnerListe)
        {
            k.GroesseJol = OrdnerGroesse(k, true);
            k.LbaJol = ort; ort += k.GroesseJol / S;
        }
        // The UDF partition starts here and runs up to the end anchor. Partition sector 0 holds
        // the File Set Descriptor and sector 1 its terminator, so file entries start at partition
        // sector 2.
        long udfStart = ort;        // Partition beginnt mit dem File Set Descriptor
        ort = udfStart + 2;
        long partBeginn = udfStart;
        var knoten = new List<Knoten>();
        // Lists all nodes depth-first, each folder followed by its children sorted
        // case-insensitively; each node gets one file-entry sector in this order.
        void BaumH(Knoten k)
        {
            knoten.Add(k);
            foreach (var c in k.Kinder.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (c.Ordner) BaumH(c); else knoten.Add(c);
            }
        }
        BaumH(wurzel);
        // Non-root nodes get unique IDs counting up from 16, and the root uses 0. After the loop,
        // uid holds the next free value, which goes into the integrity descriptor.
        ulong uid = 16;
        foreach (var k in knoten)
        {
            // Fe counts sectors from partBeginn, because UDF addresses blocks within the
            // partition.
            k.Fe = ort - partBeginn;
            ort++;
            k.Uid = k == wurzel ? 0ul : uid++;
        }
        foreach (var k in ordnerListe)
        {
            k.UdfDirLaenge = UdfOrdnerLaenge(k);
            k.UdfDir = ort - partBeginn;
            // Each directory's FID data takes whole sectors, at least one.
            ort += Math.Max(1, Sektoren(k.UdfDirLaenge));
        }
        // Reihenfolge des Inhalts: BIOS-Starter, UEFI-Starter, dann der Rest nach Ordner
        var alleDateien = ordnerListe.SelectMany(k => k.Kinder.Where(x => !x.Ordner)).ToList();
        // OrderBy is stable, so after the BIOS file (key 0) and the UEFI file (key 1) every other
        // file keeps its folder-by-folder order.
        alleDateien = alleDateien
            .OrderBy(f => f == bios ? 0 : f == efi ? 1 : 2)
            .ToList();
        foreach (var f in alleDateien)
        {
            f.Lba = ort;
            // Every file takes at least one sector, so a zero-length file still has its own Lba
            // for the ISO record to point to.
            ort += Math.Max(1, Sektoren(f.Laenge));
        }
        // The partition length includes all file data, so UDF extents can address a file by Lba -
        // udfStart.
        long udfLaenge = ort - partBeginn;
        // The closing anchor takes the last sector; gesamt is the image size in sectors.
        long endAnker = ort++;
        long gesamt = ort;
        // Sector numbers are stored as 32-bit values throughout, so larger images cannot be
        // described.
        if (gesamt > uint.MaxValue) throw new Exception("Das Abbild wird zu groß.");

        using var fs = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
        void Schreib(byte[] b)
        {
            // Fixed descriptor sectors must be exactly one sector long; any other length would
            // shift every planned position after it.
            if (b.Length != S) throw new InvalidOperationException(); fs.Write(b);
        }
        // Writes one path table in the chosen byte order. Each record holds the name length, an
        // extended-attribute length byte of 0, the folder's extent sector, the parent's path-table
        // number and the name, with a zero pad byte after odd-length names.
        void PfadTabelle(List<Knoten> tabelle, bool joliet, bool gross, int laenge)
        {
            var ms = new MemoryStream();
            foreach (var k in tabelle)
            {
                var name = k == wurzel ? new byte[] { 0 } : NameBytes(k, joliet);
                ms.WriteByte((byte)name.Length);
                ms.WriteByte(0);
                uint lba = (uint)(joliet ? k.LbaJol : k.LbaIso);
                // The root is its own parent, number 1.
                ushort elternNr = (ushort)(k == wurzel ? 1 : (joliet ? k.Eltern!.NrJol : k.Eltern!.NrIso));
                ms.Write(gross ? BE32(lba) : BitConverter.GetBytes(lba));
                ms.Write(gross ? BE16(elternNr) : BitConverter.GetBytes(elternNr));
                ms.Write(name);
                if ((name.Length & 1) == 1) ms.WriteByte(0);
            }
            var tabellenDaten = ms.ToArray();
            // The byte count must equal the length used in planning and stored in the volume
            // descriptor.
            if (tabellenDaten.Length != laenge) throw new InvalidOperationException("Pfadtabelle");
            var seiten = new byte[Sektoren(laenge) * S];
            tabellenDaten.CopyTo(seiten, 0);
            fs.Write(seiten);
        }
        var leerS = new byte[S];
        // Sectors 0 to 15 are written as zeros.
        for (int i = 0; i < 16; i++) Schreib(leerS);

        // Udf captures the current time once, so every UDF timestamp in this image is the same.
        var udf = new Udf(bezeichnung);
        // Type 1 is the primary volume descriptor, which uses the ISO names.
        Schreib(Deskriptor(1, bezeichnung, gesamt, isoTab, p1L, p1M, wurzel, false));
        if (boot)
        {
            var bd = new byte[S];
            // Boot record: type 0, standard identifier and version, El Torito system identifier at
            // 7, and the catalog sector at 71 in little-endian.
            bd[0] = 0; Encoding.ASCII.GetBytes("CD001").CopyTo(bd, 1); bd[6] = 1;
            Encoding.ASCII.GetBytes("EL TORITO SPECIFICATION").CopyTo(bd, 7);
            BitConverter.GetBytes((uint)bootOrt).CopyTo(bd, 71);
            Schreib(bd);
        }
        // Type 2 is the supplementary descriptor that Deskriptor marks as Joliet with an escape
        // sequence.
        Schreib(Deskriptor(2, bezeichnung, gesamt, jolTab, p2L, p2M, wurzel, true));
        var end = new byte[S];
        // Type 255 ends the volume descriptor set.
        end[0] = 255; Encoding.ASCII.GetBytes("CD001").CopyTo(end, 1); end[6] = 1;
        Schreib(end);
        // UDF-Erkennung
        foreach (var id in new[] { "BEA01", "NSR02", "TEA01" })
        {
            // UDF recognition sectors: structure type 0 at byte 0, identifier at 1, version 1 at
            // 6.
            var b = new byte[S]; Encoding.ASCII.GetBytes(id).CopyTo(b, 1); b[6] = 1;
            Schreib(b);
        }
        if (boot)
        {
            // The catalog starts with a 32-byte validation entry: header ID 1, platform 0 for BIOS
            // or 0xEF when only UEFI is present, an ID string, key bytes 55 AA at 30 and the
            // checksum at 28. The default entry follows at 32.
            var katalog = new byte[S];
            // Prüfeintrag
            katalog[0] = 1; katalog[1] = bios != null ? (byte)0 : (byte)0xEF;
            Encoding.ASCII.GetBytes("TALLANEX").CopyTo(katalog, 4);
            katalog[30] = 0x55; katalog[31] = 0xAA;
            int summe = 0;
            // The 16 little-endian words are summed while the checksum field is still 0, and the
            // stored value makes all of them add up to 0 modulo 0x10000. Example: words summing to
            // 0x1234 store 0xEDCC.
            for (int i = 0; i < 32; i += 2) summe += BitConverter.ToUInt16(katalog, i);
            BitConverter.GetBytes((ushort)((0x10000 - summe) & 0xFFFF)).CopyTo(katalog, 28);
            // The default entry boots the BIOS image when there is one, otherwise the UEFI image.
            BootEintrag(32, bios ?? efi!, efiArt: bios == null);
            // When both exist, a final section header (0x91) for platform 0xEF with one entry goes
            // at 64, and the UEFI entry at 96.
            if (bios != null && efi != null)
            {
                katalog[64] = 0x91; katalog[65] = 0xEF; BitConverter.GetBytes((ushort)1).CopyTo(katalog, 66);
                Encoding.ASCII.GetBytes("UEFI").CopyTo(katalog, 68);
                BootEintrag(96, efi, efiArt: true);
            }
            Schreib(katalog);
            // Boot entry: 0x88 marks it bootable, media type 0 means no emulation, the load count
            // in 512-byte units goes at 6 (capped at 65535) and the start sector at 8. BIOS loads
            // at least 4 units. Example: a 1000-byte file gives (1000 + 511) / 512 = 2, raised to
            // 4 for BIOS and kept at 2 for UEFI.
            void BootEintrag(int o, Knoten f, bool efiArt)
            {
                katalog[o] = 0x88; katalog[o + 1] = 0;
                BitConverter.GetBytes((ushort)(efiArt ? Math.Min(65535, (f.Laenge + 511) / 512) : Math.Min(65535, Math.Max(4, (f.Laenge + 511) / 512))))
                    .CopyTo(katalog, o + 6);
                BitConverter.GetBytes((uint)f.Lba).CopyTo(katalog, o + 8);
            }
        }
        // UDF: Haupt- und Reservefolge der Deskriptoren, dann die Integritätsfolge
        foreach (var o in new[] { udfHaupt, udfReserve })
        {
            // Both copies hold the same six descriptors, each tagged with its own sector: primary,
            // implementation use, partition, logical volume, unallocated space and terminator.
            if (fs.Position != o * S) throw new InvalidOperationException("Lage UDF");
            fs.Write(udf.Pvd(o));
            fs.Write(udf.Iuvd(o + 1));
            fs.Write(udf.Pd(o + 2, partBeginn, udfLaenge));
            fs.Write(udf.Lvd(o + 3, udfIntegritaet));
            fs.Write(udf.Usd(o + 4));
            fs.Write(udf.Td(o + 5));
        }
        // The integrity descriptor stores the next unique ID and the file and folder counts, with
        // the root counted as a folder.
        fs.Write(udf.Lvid(udfIntegritaet, udfLaenge, uid, (uint)alleDateien.Count, (uint)(ordnerListe.Count)));
        fs.Write(udf.Td(udfIntegritaet + 1));
        // Zero-fills up to sector 256, where the first anchor points to both descriptor sequences.
        while (fs.Position < 256L * S)
            fs.Write(leerS);
        fs.Write(udf.Avdp(256, udfHaupt, udfReserve));
        if (fs.Position != p1L * S) throw new InvalidOperationException("Lage Pfadtabellen");
        PfadTabelle(isoT, false, false, isoTab); PfadTabelle(isoT, false, true, isoTab);
        PfadTabelle(jolT, true, false, jolTab); PfadTabelle(jolT, true, true, jolTab);

        // Ordnerdaten
        foreach (bool joliet in new[] { false, true })
            foreach (var k in ordnerListe)
                fs.Write(OrdnerDaten(k, joliet, wurzel));

        // UDF-Inhalt: Dateisatzbeschreibung, Einträge, Ordnerinhalte
        if (fs.Position != udfStart * S) throw new InvalidOperationException("Lage UDF-Partition");
        // The File Set Descriptor at partition sector 0 points to the root's file entry; its
        // terminator follows at 1.
        fs.Write(udf.Fsd(0, wurzel.Fe));
        fs.Write(udf.Td(1));
        foreach (var k in knoten)
        {
            if (fs.Position != (udfStart + k.Fe) * S) throw new InvalidOperationException("Lage UDF-Eintrag");
            // A folder gets one extent for its FID data and a link count of 1 plus its subfolders.
            // A file gets one extent at Lba relative to the partition, or no extent when it is
            // empty.
            if (k.Ordner)
                fs.Write(udf.Fe(k.Fe, true, k.UdfDirLaenge, [(k.UdfDir, k.UdfDirLaenge)],
                    1 + k.Kinder.Count(x => x.Ordner), k.Uid));
            else
                fs.Write(udf.Fe(k.Fe, false, k.Laenge,
                    k.Laenge == 0 ? [] : [(k.Lba - udfStart, k.Laenge)], 1, k.Uid));
        }
        foreach (var k in ordnerListe)
        {
            if (fs.Position != (udfStart + k.UdfDir) * S) throw new InvalidOperationException("Lage UDF-Ordner");
            // The root's parent FID points back to the root itself.
            var el = k.Eltern ?? k;
            var dat = udf.Ordner(k.UdfDir, el.Fe, el.Uid,
                k.Kinder.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(c => (c.Name, c.Ordner, c.Fe, c.Uid)));
            // UdfOrdnerLaenge in planning and Ordner here must agree byte for byte.
            if (dat.Length != k.UdfDirLaenge) throw new InvalidOperationException("UDF-Ordnerlänge");
            var puffer = new byte[Math.Max(1, Sektoren(dat.Length)) * S];
            dat.CopyTo(puffer, 0);
            fs.Write(puffer);
        }
        // Dateien
        long erledigt = 0, gesamtBytes = alleDateien.Sum(f => f.Laenge);
        // Files are copied in 1 MiB chunks. Cancellation is checked before each read, and the
        // cumulative byte count is reported after each chunk.
        var puffer1M = new byte[1024 * 1024];
        foreach (var f in alleDateien)
        {
            if (fs.Position != f.Lba * S) throw new InvalidOperationException("Lage stimmt nicht: " + f.Name);
            // Only Laenge bytes are copied, even if the source has grown since its length was
            // taken; a source that ends early throws.
            using (var eing = f.Oeffnen!())
            {
                long verbleibend = f.Laenge;
                while (verbleibend > 0)
                {
                    abbruch.ThrowIfCancellationRequested();
                    int n = eing.Read(puffer1M, 0, (int)Math.Min(puffer1M.Length, verbleibend));
                    if (n <= 0) throw new Exception("Datei ist kürzer geworden: " + f.Name);
                    fs.Write(puffer1M, 0, n);
                    verbleibend -= n;
                    erledigt += n;
                    melden?.Invoke(erledigt, gesamtBytes);
                }
            }
            // Pads to the next sector boundary, and a zero-length file gets one full zero sector.
            // Example: 3000 bytes take 2 sectors, so 1096 zero bytes follow.
            long rest = Math.Max(1L, Sektoren(f.Laenge)) * S - f.Laenge;
            if (rest > 0) fs.Write(new byte[rest]);
        }
        if (fs.Position != endAnker * S) throw new InvalidOperationException("Lage Endanker");
        fs.Write(udf.Avdp(endAnker, udfHaupt, udfReserve));
        if (fs.Position != gesamt * S) throw new InvalidOperationException("Größe stimmt nicht.");
    }

    /// <summary>
    /// Directory data is one parent FID with an empty name plus one FID per child, matching what
    /// Udf.Ordner writes. FidLaenge("") is 40, and "abc" needs 38 + 4 bytes, rounded up to 44.
    /// </summary>
    static int UdfOrdnerLaenge(Knoten k) => Udf.FidLaenge("") + k.Kinder.Sum(c => Udf.FidLaenge(c.Name));

    /// <summary>Bestimmt die ISO-Namen aller Kinder eines Ordners eindeutig.</summary>
    static void IsoNamen(Knoten k)
    {
        // Namen bis 31 Zeichen, bei Gleichheit mit laufender Nummer; Joliet trägt die langen
        var vergeben = new HashSet<string>(StringComparer.Ordinal);
        // Children are handled in case-insensitive order, so clash numbering does not depend on
        // input order. Example: "my file.txt" becomes "MY_FILE.TXT", and a second child mapping to
        // the same name becomes "MY_FILE_1.TXT".
        foreach (var c in k.Kinder.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            string roh = c.Name.ToUpperInvariant();
            var neu = new StringBuilder();
            // For files only the last dot stays a dot; every other dot, and every dot in a folder
            // name, becomes '_'.
            int punkt = c.Ordner ? -1 : roh.LastIndexOf('.');
            for (int i = 0; i < roh.Length; i++)
            {
                char z = roh[i];
                neu.Append(i == punkt ? '.' :
                    z is >= 'A' and <= 'Z' or (>= '0' and <= '9') or '_' ? z : '_');
            }
            string grund = neu.ToString();
            // Names over 31 characters keep their extension (at most 8 characters including the
            // dot) and lose stem characters. A 40-character name ending in ".TXT" becomes a
            // 27-character stem plus ".TXT".
            if (grund.Length > 31)
            {
                string endung = punkt >= 0 ? grund[punkt..] : "";
                if (endung.Length > 8) endung = endung[..8];
                grund = grund[..(31 - endung.Length)] + endung;
            }
            string vorlage = grund;
            int n = 1;
            // A failed Add means a clash. The suffix _1, _2 and so on goes before the extension,
            // and the stem is shortened so the total stays within 31 characters.
            while (!vergeben.Add(grund))
            {
                string zusatz = "_" + (n++);
                string endung = c.Ordner ? "" : (vorlage.LastIndexOf('.') is var d && d >= 0 ? vorlage[d..] : "");
                var stamm = vorlage[..^endung.Length];
                grund = stamm[..Math.Min(stamm.Length, 31 - endung.Length - zusatz.Length)] + zusatz + endung;
            }
            c.IsoName = grund;
        }
    }

    /// <summary>Namensbytes eines Satzes: ASCII bei ISO 9660, UCS-2 big endian bei Joliet.</summary>
    static byte[] NameBytes(Knoten k, bool joliet)
    {
        // Joliet names are cut to 64 UTF-16 units, at most 128 bytes.
        if (!joliet) return Encoding.ASCII.GetBytes(k.IsoName);
        string t = k.Name.Length > 64 ? k.Name[..64] : k.Name;
        return Encoding.BigEndianUnicode.GetBytes(t);
    }

    /// <summary>
    /// A directory record is 33 bytes plus the name, padded to even length; a 12-byte name gives
    /// 45, rounded up to 46.
    /// </summary>
    static int RecLaenge(int nameLaenge) => 33 + nameLaenge + ((33 + nameLaenge) & 1);

    /// <summary>
    /// OrdnerGroesse and OrdnerDaten must see the same order, or the planned size and the written
    /// records would differ.
    /// </summary>
    static IEnumerable<Knoten> Sortiert(Knoten k, bool joliet)
    {
        return k.Kinder.OrderBy(x => joliet ? x.Name.ToUpperInvariant() : x.IsoName, StringComparer.Ordinal);
    }

    /// <summary>Platzbedarf eines Ordners: Sätze laufen nicht über Sektorgrenzen.</summary>
    static int OrdnerGroesse(Knoten k, bool joliet)
    {
        // Simulates laying records into sectors: a record that would cross a boundary starts a new
        // sector. The '.' and '..' records each take RecLaenge(1) = 34 bytes.
        int pos = 0, sektoren = 1;
        void Platz(int l) { if (pos + l > S) { sektoren++; pos = 0; } pos += l; }
        Platz(34); Platz(34); // . und ..
        foreach (var c in Sortiert(k, joliet))
            Platz(RecLaenge(NameBytes(c, joliet).Length));
        return sektoren * S;
    }

    /// <summary>
    /// Fills the folder's extent with '.' (itself), '..' (its parent, or itself for the root) and
    /// one record per child in Sortiert order. It uses the same boundary rule as OrdnerGroesse, so
    /// it stays within the planned size.
    /// </summary>
    static byte[] OrdnerDaten(Knoten k, bool joliet, Knoten wurzel)
    {
        int groesse = joliet ? k.GroesseJol : k.GroesseIso;
        var daten = new byte[groesse];
        int pos = 0;
        void Rec(byte[] name, long lba, long laenge, bool ordner)
        {
            int l = RecLaenge(name.Length);
            // Jumps to the start of the next sector when the record would not fit in the rest of
            // this one.
            if (pos % S + l > S) pos = ((pos / S) + 1) * S;
            Satz(daten, pos, name, lba, laenge, ordner);
            pos += l;
        }
        Rec(new byte[] { 0 }, joliet ? k.LbaJol : k.LbaIso, groesse, true);
        var eltern = k.Eltern ?? k;
        Rec(new byte[] { 1 }, joliet ? eltern.LbaJol : eltern.LbaIso,
            joliet ? eltern.GroesseJol : eltern.GroesseIso, true);
        foreach (var c in Sortiert(k, joliet))
        {
            var name = NameBytes(c, joliet);
            Rec(name, c.Ordner ? (joliet ? c.LbaJol : c.LbaIso) : c.Lba,
                c.Ordner ? (joliet ? c.GroesseJol : c.GroesseIso) : c.Laenge, c.Ordner);
        }
        return daten;
    }

    /// <summary>
    /// Writes one ISO 9660 directory record: length, extent sector and data length in both byte
    /// orders, recording time, flags (2 marks a directory), volume sequence number 1, name length
    /// and name. Data lengths above uint.MaxValue are clamped.
    /// </summary>
    static void Satz(byte[] b, int o, byte[] name, long lba, long laenge, bool ordner)
    {
        int l = RecLaenge(name.Length);
        b[o] = (byte)l; b[o + 1] = 0;
        Beide32(b, o + 2, (uint)lba);
        Beide32(b, o + 10, (uint)Math.Min(laenge, uint.MaxValue));
        Datum7(b, o + 18);
        b[o + 25] = ordner ? (byte)2 : (byte)0;
        Beide16(b, o + 28, 1);
        b[o + 32] = (byte)name.Length;
        name.CopyTo(b, o + 33);
    }

    /// <summary>
    /// Builds the primary (art 1) or Joliet supplementary (art 2) volume descriptor. Joliet text
    /// fields are UCS-2 big-endian padded with spaces; the others are uppercased, with characters
    /// outside A–Z, 0–9 and '_' replaced by '_'.
    /// </summary>
    static byte[] Deskriptor(byte art, string bezeichnung, long gesamt, int tabLaenge,
        long tabL, long tabM, Knoten wurzel, bool joliet)
    {
        var b = new byte[S];
        void Text(int o, int laenge, string t)
        {
            if (joliet)
            {
                // UCS-2, mit Leerzeichen aufgefüllt
                for (int i = 0; i < laenge; i += 2) { b[o + i] = 0; b[o + i + 1] = 0x20; }
                t = t.Length > laenge / 2 ? t[..(laenge / 2)] : t;
                Encoding.BigEndianUnicode.GetBytes(t).CopyTo(b, o);
                return;
            }
            for (int i = 0; i < laenge; i++) b[o + i] = 0x20;
            var roh = Encoding.ASCII.GetBytes(new string(t.ToUpperInvariant().Select(z =>
                z is >= 'A' and <= 'Z' or (>= '0' and <= '9') or '_' ? z : '_').ToArray()));
            Array.Copy(roh, 0, b, o, Math.Min(roh.Length, laenge));
        }
        b[0] = art;
        Encoding.ASCII.GetBytes("CD001").CopyTo(b, 1);
        b[6] = 1;
        Text(8, 32, "");
        Text(40, 32, bezeichnung);
        // Volume space size in sectors, in both byte orders.
        Beide32(b, 80, (uint)gesamt);
        if (joliet)
        {
            // This escape sequence marks the descriptor as Joliet UCS-2 level 3.
            b[88] = 0x25; b[89] = 0x2F; b[90] = 0x45; // UCS-2 Level 3
        }
        // Volume set size, volume sequence number and logical block size, then path table size,
        // the L table sector in little-endian and the M table sector in big-endian.
        Beide16(b, 120, 1);
        Beide16(b, 124, 1);
        Beide16(b, 128, S);
        Beide32(b, 132, (uint)tabLaenge);
        BitConverter.GetBytes((uint)tabL).CopyTo(b, 140);
        BE32((uint)tabM).CopyTo(b, 148);
        // The root directory record is embedded at byte 156.
        Satz(b, 156, [0], joliet ? wurzel.LbaJol : wurzel.LbaIso,
            joliet ? wurzel.GroesseJol : wurzel.GroesseIso, true);
        Text(190, 128, "");
        Text(318, 128, "LANVEDOR TOOLS");
        Text(446, 128, "TALLANEX");
        Text(574, 128, "TALLANEX");
        Text(702, 37, "");
        Text(739, 37, "");
        Text(776, 37, "");
        // Erstellungs- und Änderungsdatum
        var jetzt = Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "00");
        jetzt.CopyTo(b, 813);
        jetzt.CopyTo(b, 830);
        Encoding.ASCII.GetBytes("0000000000000000").CopyTo(b, 847);
        Encoding.ASCII.GetBytes("0000000000000000").CopyTo(b, 864);
        b[881] = 1;
        return b;
    }

    /// <summary>
    /// Seven-byte recording time: years since 1900, month, day, hour, minute, second, and a zero
    /// offset from UTC.
    /// </summary>
    static void Datum7(byte[] b, int o)
    {
        var jetzt = DateTime.UtcNow;
        b[o] = (byte)(jetzt.Year - 1900);
        b[o + 1] = (byte)jetzt.Month;
        b[o + 2] = (byte)jetzt.Day;
        b[o + 3] = (byte)jetzt.Hour;
        b[o + 4] = (byte)jetzt.Minute;
        b[o + 5] = (byte)jetzt.Second;
        b[o + 6] = 0;
    }

    static byte[] BE32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    static byte[] BE16(ushort v) => [(byte)(v >> 8), (byte)v];
    /// <summary>
    /// Both-byte-order fields: the little-endian copy comes first, the big-endian copy right after
    /// it.
    /// </summary>
    static void Beide32(byte[] b, int o, uint v) { BitConverter.GetBytes(v).CopyTo(b, o); BE32(v).CopyTo(b, o + 4); }
    static void Beide16(byte[] b, int o, ushort v) { BitConverter.GetBytes(v).CopyTo(b, o); BE16(v).CopyTo(b, o + 2); }
    /// <summary>
    /// Rounds a byte count up to whole sectors: 0 gives 0, 1 to 2048 give 1, 2049 gives 2.
    /// </summary>
    internal static int Sektoren(long b) => (int)((b + S - 1) / S);


    /// <summary>
    /// A folder or file node holding the input data and every planned position; planning fills the
    /// fields and writing reads them back.
    /// </summary>
    sealed class Knoten
    {
        public string Name = "";
        public string IsoName = "";
        public bool Ordner;
        public Knoten? Eltern;
        public readonly List<Knoten> Kinder = [];
        public Func<Stream>? Oeffnen;
        public long Laenge;
        /// <summary>
        /// Absolute sector of a file's content; not set for folders.
        /// </summary>
        public long Lba;
        /// <summary>
        /// Start sectors of a folder's ISO and Joliet directory extents; the sizes below are in
        /// bytes and always whole sectors.
        /// </summary>
        public long LbaIso, LbaJol;
        public int GroesseIso, GroesseJol;
        /// <summary>
        /// 1-based path-table numbers assigned by Bfs.
        /// </summary>
        public int NrIso, NrJol;
        // UDF
        public long Fe;          // Sektorabstand der File Entry ab UDF-Partition
        public long UdfDir;      // ab UDF-Partition
        /// <summary>
        /// Size in bytes of the folder's UDF FID data.
        /// </summary>
        public int UdfDirLaenge;
        public ulong Uid;
    }

    /// <summary>
    /// Builds UDF descriptor sectors. Each method fills the body first and calls Tag last, because
    /// the tag's CRC covers the body.
    /// </summary>
    class Udf
    {
        readonly string name;
        readonly byte[] zeit;
        /// <summary>
        /// The 12-byte timestamp is built once and copied into every descriptor that carries a
        /// time.
        /// </summary>
        public Udf(string bezeichnung)
        {
            name = bezeichnung;
            zeit = new byte[12];
            var jetzt = DateTime.UtcNow;
            BitConverter.GetBytes((ushort)4096).CopyTo(zeit, 0); // UT
            BitConverter.GetBytes((short)jetzt.Year).CopyTo(zeit, 2);
            zeit[4] = (byte)jetzt.Month; zeit[5] = (byte)jetzt.Day;
            zeit[6] = (byte)jetzt.Hour; zeit[7] = (byte)jetzt.Minute; zeit[8] = (byte)jetzt.Second;
        }

        /// <summary>
        /// CRC-16 over n bytes from o: polynomial 0x1021, initial value 0, most significant bit
        /// first.
        /// </summary>
        static ushort Crc(byte[] b, int o, int n)
        {
            ushort c = 0;
            for (int i = 0; i < n; i++)
            {
                c ^= (ushort)(b[o + i] << 8);
                for (int k = 0; k < 8; k++) c = (ushort)((c & 0x8000) != 0 ? (c << 1) ^ 0x1021 : c << 1);
            }
            return c;
        }

        /// <summary>
        /// Fills the 16-byte descriptor tag: identifier, version 2, byte 6 set to 1, CRC over
        /// laenge body bytes after the tag, the CRC length, and the tag's own sector. Byte 4 is the
        /// low byte of the sum of the other 15 tag bytes, so it is set last.
        /// </summary>
        static void Tag(byte[] b, int o, ushort art, long ort, int laenge)
        {
            BitConverter.GetBytes(art).CopyTo(b, o);
            BitConverter.GetBytes((ushort)2).CopyTo(b, o + 2);
            b[o + 5] = 0; // serial
            BitConverter.GetBytes((ushort)1).CopyTo(b, o + 6);
            BitConverter.GetBytes(Crc(b, o + 16, laenge)).CopyTo(b, o + 8);
            BitConverter.GetBytes((ushort)laenge).CopyTo(b, o + 10);
            BitConverter.GetBytes((uint)ort).CopyTo(b, o + 12);
            int summe = 0;
            for (int i = 0; i < 16; i++) if (i != 4) summe += b[o + i];
            b[o + 4] = (byte)summe;
        }

        /// <summary>
        /// Character set spec of type CS0 with its identifying text.
        /// </summary>
        static void Zeichensatz(byte[] b, int o)
        {
            b[o] = 0; // CS0
            Encoding.ASCII.GetBytes("OSTA Compressed Unicode").CopyTo(b, o + 1);
        }

        /// <summary>Dstring mit UDF-Zeichensatz (Latin-1 oder UTF-16 big endian).</summary>
        static void DString(byte[] b, int o, int laenge, string t)
        {
            // Writes the compressed characters cut to laenge - 1 bytes and stores their byte count
            // in the field's last byte; an empty string leaves the field zero.
            byte[] roh = DChars(t);
            if (roh.Length > laenge - 1) roh = roh[..(laenge - 1)];
            if (roh.Length > 0)
            {
                roh.CopyTo(b, o);
                b[o + laenge - 1] = (byte)roh.Length;
            }
        }

        /// <summary>
        /// Compression ID 8 stores one byte per character when every character is below 256;
        /// otherwise ID 16 stores UTF-16 big-endian. "abc" gives 4 bytes, an empty string none.
        /// </summary>
        public static byte[] DChars(string t)
        {
            if (t.Length == 0) return [];
            if (t.All(z => z < 256))
            {
                var r = new byte[t.Length + 1];
                r[0] = 8;
                for (int i = 0; i < t.Length; i++) r[i + 1] = (byte)t[i];
                return r;
            }
            var utf = Encoding.BigEndianUnicode.GetBytes(t);
            var erg = new byte[utf.Length + 1];
            erg[0] = 16;
            utf.CopyTo(erg, 1);
            return erg;
        }

        /// <summary>
        /// Entity identifier: the flags byte at o stays 0 and the text starts at o+1. With
        /// udfSuffix, revision 0x0102 is stored little-endian at the start of the suffix.
        /// </summary>
        static void RegId(byte[] b, int o, string id, bool udfSuffix)
        {
            Encoding.ASCII.GetBytes(id).CopyTo(b, o + 1);
            if (udfSuffix)
            {
                b[o + 24] = 0x02; b[o + 25] = 0x01;
            }
        }

        /// <summary>
        /// long_ad: extent length, logical block number, partition reference 0, and the unique ID
        /// in the implementation-use bytes at 12.
        /// </summary>
        static void LongAd(byte[] b, int o, uint laenge, long lbn, ulong uid)
        {
            BitConverter.GetBytes(laenge).CopyTo(b, o);
            BitConverter.GetBytes((uint)lbn).CopyTo(b, o + 4);
            BitConverter.GetBytes((uint)uid).CopyTo(b, o + 12);
        }

        /// <summary>Primary Volume Descriptor.</summary>
        public byte[] Pvd(long ort)
        {
            // Sequence number 1, volume identifier, sequence and interchange levels, character set
            // lists, volume set identifier, charsets, application ID, recording time and
            // implementation ID. The CRC covers bytes 16 to 511.
            var b = new byte[S];
            BitConverter.GetBytes((uint)1).CopyTo(b, 16); // Nummer
            DString(b, 24, 32, name);
            BitConverter.GetBytes((ushort)1).CopyTo(b, 56);
            BitConverter.GetBytes((ushort)1).CopyTo(b, 58);
            BitConverter.GetBytes((ushort)2).CopyTo(b, 60);
            BitConverter.GetBytes((ushort)2).CopyTo(b, 62);
            BitConverter.GetBytes((uint)1).CopyTo(b, 64);
            BitConverter.GetBytes((uint)1).CopyTo(b, 68);
            DString(b, 72, 128, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + " TallaNex");
            Zeichensatz(b, 200);
            Zeichensatz(b, 264);
            RegId(b, 344, "*TallaNex", false);
            zeit.CopyTo(b, 376);
            RegId(b, 388, "*TallaNex", false);
            Tag(b, 0, 1, ort, 496);
            return b;
        }

        /// <summary>
        /// Implementation use descriptor carrying the logical volume info, identified by "*UDF LV
        /// Info".
        /// </summary>
        public byte[] Iuvd(long ort)
        {
            var b = new byte[S];
            BitConverter.GetBytes((uint)2).CopyTo(b, 16);
            RegId(b, 20, "*UDF LV Info", true);
            Zeichensatz(b, 52);
            DString(b, 116, 128, name);
            RegId(b, 352, "*TallaNex", false);
            Tag(b, 0, 4, ort, 496);
            return b;
        }

        /// <summary>
        /// Partition descriptor: flags 1, partition number 0, contents "+NSR02", access type 1
        /// (read-only), then the start sector and length in sectors.
        /// </summary>
        public byte[] Pd(long ort, long start, long laenge)
        {
            var b = new byte[S];
            BitConverter.GetBytes((uint)3).CopyTo(b, 16);
            BitConverter.GetBytes((ushort)1).CopyTo(b, 20);
            BitConverter.GetBytes((ushort)0).CopyTo(b, 22);
            RegId(b, 24, "+NSR02", false);
            BitConverter.GetBytes((uint)1).CopyTo(b, 184);
            BitConverter.GetBytes((uint)start).CopyTo(b, 188);
            BitConverter.GetBytes((uint)laenge).CopyTo(b, 192);
            RegId(b, 196, "*TallaNex", false);
            Tag(b, 0, 5, ort, 496);
            return b;
        }

        /// <summary>
        /// Logical volume descriptor: block size S, domain identifier, the FSD as a 4096-byte
        /// extent at partition block 0, one type 1 partition map of 6 bytes for volume sequence 1
        /// and partition 0, and the integrity sequence extent. CRC length 430 reaches the end of
        /// the map at byte 446.
        /// </summary>
        public byte[] Lvd(long ort, long lvid)
        {
            var b = new byte[S];
            BitConverter.GetBytes((uint)4).CopyTo(b, 16);
            Zeichensatz(b, 20);
            DString(b, 84, 128, name);
            BitConverter.GetBytes((uint)S).CopyTo(b, 212);
            RegId(b, 216, "*OSTA UDF Compliant", true);
            LongAd(b, 248, 4096, 0, 0);
            BitConverter.GetBytes((uint)6).CopyTo(b, 264);
            BitConverter.GetBytes((uint)1).CopyTo(b, 268);
            RegId(b, 272, "*TallaNex", false);
            BitConverter.GetBytes(4096u).CopyTo(b, 432);
            BitConverter.GetBytes((uint)lvid).CopyTo(b, 436);
            b[440] = 1; b[441] = 6;
            BitConverter.GetBytes((ushort)1).CopyTo(b, 442);
            BitConverter.GetBytes((ushort)0).CopyTo(b, 444);
            Tag(b, 0, 6, ort, 430);
            return b;
        }

        /// <summary>
        /// Unallocated space descriptor with no extents; its body after the tag is 8 bytes, hence
        /// CRC length 8.
        /// </summary>
        public byte[] Usd(long ort)
        {
            var b = new byte[S];
            BitConverter.GetBytes((uint)5).CopyTo(b, 16);
            Tag(b, 0, 7, ort, 8);
            return b;
        }

        /// <summary>
        /// Terminating descriptor: a tag over an all-zero body.
        /// </summary>
        public byte[] Td(long ort)
        {
            var b = new byte[S];
            Tag(b, 0, 8, ort, 496);
            return b;
        }

        /// <summary>
        /// Integrity descriptor marked closed, with the next unique ID, one partition with free
        /// space 0 and size partLaenge, and 46 bytes of implementation use. Those bytes hold the
        /// ID, the file and folder counts and revision 1.02 three times, so the body ends at 134
        /// and the CRC length is 118.
        /// </summary>
        public byte[] Lvid(long ort, long partLaenge, ulong naechste, uint dateien, uint ordner)
        {
            var b = new byte[S];
            zeit.CopyTo(b, 16);
            BitConverter.GetBytes((uint)1).CopyTo(b, 28); // geschlossen
            BitConverter.GetBytes(naechste).CopyTo(b, 40);
            BitConverter.GetBytes((uint)1).CopyTo(b, 72); // Partitionen
            BitConverter.GetBytes((uint)46).CopyTo(b, 76);
            BitConverter.GetBytes(0u).CopyTo(b, 80);
            BitConverter.GetBytes((uint)partLaenge).CopyTo(b, 84);
            RegId(b, 88, "*TallaNex", false);
            BitConverter.GetBytes(dateien).CopyTo(b, 120);
            BitConverter.GetBytes(ordner).CopyTo(b, 124);
            BitConverter.GetBytes((ushort)0x102).CopyTo(b, 128); // UDF 1.02
            BitConverter.GetBytes((ushort)0x102).CopyTo(b, 130);
            BitConverter.GetBytes((ushort)0x102).CopyTo(b, 132);
            Tag(b, 0, 9, ort, 118);
            return b;
        }

        /// <summary>
        /// Anchor pointing to the main and reserve sequences, each 6 sectors long.
        /// </summary>
        public byte[] Avdp(long ort, long haupt, long reserve)
        {
            var b = new byte[S];
            BitConverter.GetBytes(6u * S).CopyTo(b, 16);
            BitConverter.GetBytes((uint)haupt).CopyTo(b, 20);
            BitConverter.GetBytes(6u * S).CopyTo(b, 24);
            BitConverter.GetBytes((uint)reserve).CopyTo(b, 28);
            Tag(b, 0, 2, ort, 496);
            return b;
        }

        /// <summary>
        /// File set descriptor: recording time, interchange levels, set numbers, charsets and
        /// identifiers, the root's file entry at 400 and the domain identifier at 416.
        /// </summary>
        public byte[] Fsd(long ort, long wurzelFe)
        {
            var b = new byte[S];
            zeit.CopyTo(b, 16);
            BitConverter.GetBytes((ushort)3).CopyTo(b, 28);
            BitConverter.GetBytes((ushort)3).CopyTo(b, 30);
            BitConverter.GetBytes((uint)1).CopyTo(b, 32);
            BitConverter.GetBytes((uint)1).CopyTo(b, 36);
            Zeichensatz(b, 48);
            DString(b, 112, 128, name);
            Zeichensatz(b, 240);
            DString(b, 304, 32, name);
            LongAd(b, 400, S, wurzelFe, 0);
            RegId(b, 416, "*OSTA UDF Compliant", true);
            Tag(b, 0, 256, ort, 496);
            return b;
        }

        /// <summary>File Entry für Ordner und Dateien.</summary>
        public byte[] Fe(long ort, bool ordner, long laenge, (long Feld, long Laenge)[] stuecke,
            int links, ulong uid)
        {
            // File entry: ICB strategy 4, one entry, file type 4 for folders and 5 for files, and
            // flags 0, so allocation descriptors are 8-byte short_ad. The uid and gid fields are
            // set to all ones.
            var b = new byte[S];
            BitConverter.GetBytes((ushort)4).CopyTo(b, 20);
            BitConverter.GetBytes((ushort)1).CopyTo(b, 24);
            b[27] = ordner ? (byte)4 : (byte)5;
            BitConverter.GetBytes((ushort)0).CopyTo(b, 34);
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(b, 36);
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(b, 40);
            // Rechte je 5 Bit für alle, Gruppe und Besitzer: Ausführen, Lesen, Attribute ändern.
            BitConverter.GetBytes(13741u).CopyTo(b, 44);
            BitConverter.GetBytes((ushort)links).CopyTo(b, 48);
            BitConverter.GetBytes((ulong)laenge).CopyTo(b, 56);
            // Recorded blocks: the length rounded up to sectors.
            BitConverter.GetBytes((ulong)((laenge + S - 1) / S)).CopyTo(b, 64);
            zeit.CopyTo(b, 72);
            zeit.CopyTo(b, 84);
            zeit.CopyTo(b, 96);
            BitConverter.GetBytes(1u).CopyTo(b, 108);
            RegId(b, 128, "*TallaNex", false);
            BitConverter.GetBytes(uid).CopyTo(b, 160);
            // Each piece becomes one or more short_ad entries of at most 0x3FFFF800 bytes each,
            // with the start sector advanced by off / S.
            var ad = new List<(uint, uint)>();
            foreach (var (feld, l) in stuecke)
                for (long off = 0; off < l; off += 0x3FFFF800)
                    ad.Add(((uint)Math.Min(0x3FFFF800, l - off), (uint)(feld + off / S)));
            int adL = ad.Count * 8;
            // The descriptors must fit after the 176-byte header in one sector, which allows at
            // most 234 entries.
            if (176 + adL > S) throw new Exception("Datei zu groß für das Abbild.");
            BitConverter.GetBytes((uint)adL).CopyTo(b, 172);
            for (int i = 0; i < ad.Count; i++)
            {
                BitConverter.GetBytes(ad[i].Item1).CopyTo(b, 176 + i * 8);
                BitConverter.GetBytes(ad[i].Item2).CopyTo(b, 180 + i * 8);
            }
            // The CRC covers everything after the tag up to the end of the descriptors.
            Tag(b, 0, 261, ort, 176 + adL - 16);
            return b;
        }

        /// <summary>Länge eines FID-Satzes, auf 4 Bytes gerundet.</summary>
        public static int FidLaenge(string name) => (38 + DChars(name).Length + 3) / 4 * 4;

        /// <summary>Inhalt eines UDF-Ordners: FID der Eltern, dann die Kinder in ihrer Reihenfolge.</summary>
        public byte[] Ordner(long ort, long elternFe, ulong elternUid,
            IEnumerable<(string Name, bool Ordner, long Fe, ulong Uid)> kinder)
        {
            // FIDs are appended to one stream, each padded to a multiple of 4 bytes.
            var ms = new MemoryStream();
            void Fid(string n, byte art, long fe, ulong uid)
            {
                byte[] c = DChars(n);
                int l = FidLaenge(n);
                var b = new byte[l];
                BitConverter.GetBytes((ushort)1).CopyTo(b, 16);
                b[18] = art;
                b[19] = (byte)c.Length;
                LongAd(b, 20, S, fe, uid);
                c.CopyTo(b, 38);
                // Each FID's tag records the directory sector it starts in: ort plus the whole
                // sectors already written.
                Tag(b, 0, 257, ort + ms.Position / S, l - 16);
                ms.Write(b);
            }
            // The parent entry has an empty name and characteristics 10, the directory and parent
            // bits.
            Fid("", 10, elternFe, elternUid);
            foreach (var (n, ordner, fe, uid) in kinder)
                Fid(n, ordner ? (byte)2 : (byte)0, fe, uid);
            return ms.ToArray();
        }
    }


    /// <summary>Fortschritt: schon geschriebene Bytes von wie vielen insgesamt.</summary>
    public delegate void Melder(long erledigt, long gesamt);
}
