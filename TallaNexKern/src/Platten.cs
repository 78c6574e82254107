/*
 * Finds the physical disks on the machine and writes a disc image to one of them, either byte for
 * byte or as a bootable FAT32 setup stick. Lesen joins each volume to the disk numbers it lies on,
 * probes PhysicalDrive0 to 63 for name, bus, size and sector size, and flags the disk that holds
 * Windows. AlsJson and Pruefen both filter on that list, so a write always re-reads it first and
 * checks the chosen number again. Roh and Setup then lock the disk's volumes, write through
 * Engine.PlattenGeraet, release the locks and ask Windows to re-read the disk; Setup then copies
 * files onto the new drive letter.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace TallaNex.Kern;

/// <summary>
/// Was an Platten hängt. Nr ist die <c>PhysicalDriveN</c>-Nummer, mit der
/// Roh- und Setup-Modus dann direkt schreiben.
/// </summary>
public static class Platten
{
    /// <summary>
    /// Groesse is in bytes, Sektor is 512 or 4096 (Masse forces any other value to 512), Buchstaben
    /// are single letters without colon, and Volumes are the volume names that lie on this disk.
    /// </summary>
    public sealed record Platte(
        uint Nr, string Name, string Bus, int BusNr, long Groesse, int Sektor,
        bool System, bool Wechsel, List<string> Buchstaben, List<string> Volumes);

    /// <summary>
    /// Keys are the storage bus type numbers reported by the device query; any number not listed
    /// shows up as "Platte".
    /// </summary>
    private static readonly Dictionary<int, string> Busse = new()
    {
        [1] = "SCSI", [2] = "ATAPI", [3] = "ATA", [4] = "1394", [6] = "Fibre",
        [7] = "USB", [8] = "RAID", [9] = "iSCSI", [10] = "SAS", [11] = "SATA",
        [12] = "SD", [13] = "MMC", [14] = "Virtuell", [15] = "Virtuell (Datei)",
        [17] = "NVMe",
    };

    /// <summary>Alle Platten mit ihren Volumes und Laufwerksbuchstaben.</summary>
    public static List<Platte> Lesen()
    {
        // Maps a disk number to the volumes on it; a volume spanning several disks is added under
        // each of them.
        var volPlatte = new Dictionary<uint, List<(string vol, List<string> buchstaben)>>();
        foreach (var vol in Hilfen.Volumes())
        {
            foreach (var nr in PlattenVon(vol))
            {
                if (!volPlatte.TryGetValue(nr, out var liste)) volPlatte[nr] = liste = new();
                liste.Add((vol, Hilfen.Buchstaben(vol)));
            }
        }
        // Mono nennt außerhalb von Windows keinen Windows-Ordner; dann gilt C wie ohne Wurzel.
        var windowsOrdner = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // GetPathRoot of "C:\Windows" gives "C:\", and [..1] keeps "C".
        var windowsBuchstabe = windowsOrdner == "" ? "C" : Path.GetPathRoot(windowsOrdner)?[..1].ToUpperInvariant() ?? "C";

        var ergebnis = new List<Platte>();
        // Drives that cannot be opened or report no size are skipped, so gaps in the numbering are
        // normal and the list never holds more than 64 entries.
        for (uint nr = 0; nr < 64; nr++)
        {
            // Access 0 with share mode 3 (read and write) and OPEN_EXISTING lets the size and
            // device queries run without read rights and without blocking other users of the disk.
            using var h = Hilfen.CreateFile(@"\\.\PhysicalDrive" + nr, 0, 3, nint.Zero, 3, 0, nint.Zero);
            if (h.IsInvalid) continue;
            var (name, busNr, wechsel) = Beschreibung(h);
            var (groesse, sektor) = Masse(h);
            if (groesse <= 0) continue;
            var volumes = volPlatte.GetValueOrDefault(nr) ?? new();
            var buchstaben = volumes.SelectMany(x => x.buchstaben).Distinct().OrderBy(x => x).ToList();
            // A disk counts as the system disk if it carries the Windows letter or any of its
            // letters shows a page file or Windows\System32.
            bool system = buchstaben.Contains(windowsBuchstabe) || SeitenDatei(buchstaben);
            ergebnis.Add(new Platte(nr, name, Busse.GetValueOrDefault(busNr, "Platte"), busNr,
                groesse, sektor, system, wechsel, buchstaben, volumes.Select(x => x.vol).ToList()));
        }
        return ergebnis;
    }

    /// <summary>
    /// Die Windows-Platte erkennt man an einer Auslagerungsdatei oder einem
    /// Ordner Windows\System32 auf einem ihrer Laufwerke.
    /// </summary>
    private static bool SeitenDatei(List<string> bs)
    {
        foreach (var b in bs)
        {
            try
            {
                // Errors on a letter (for example a drive without media) are swallowed so the next
                // letter is still tested.
                if (File.Exists(b + @":\pagefile.sys") || Directory.Exists(b + @":\Windows\System32")) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Die Platten so wie die Sitzung sie braucht — die gewählte Nummer steht
    /// am Objekt, nicht nur als Text, damit der Schreibende sie nicht erraten
    /// muss.
    /// </summary>
    public static JsonArray AlsJson(bool interneZeigen)
    {
        var a = new JsonArray();
        foreach (var p in Lesen())
        {
            // Example: a 64 GB disk on bus 7 is "stick", a 1 TB disk on bus 7 is "usb", and an SD
            // card (bus 12) is always "usb" because the stick rule also needs bus 7.
            bool wechselnd = p.BusNr is 7 or (12 or 13) || p.Wechsel; // USB, SD, MMC oder als wechselnd gemeldet
            bool virtuell = p.BusNr is 14 or 15;                       // Datei-VHDs
            // The system disk is never offered; internal disks only appear when interneZeigen is
            // set.
            if (p.System) continue;
            if (!wechselnd && !virtuell && !interneZeigen) continue;
            a.Add(new JsonObject
            {
                ["nr"] = p.Nr, ["name"] = p.Name, ["bus"] = p.Bus,
                ["groesse"] = p.Groesse,
                ["buchstaben"] = string.Join(", ", p.Buchstaben.Select(x => x + ":")),
                ["art"] = virtuell ? "virtuell" : wechselnd ? (p.Groesse <= 256L * 1024 * 1024 * 1024 && p.BusNr == 7 ? "stick" : "usb") : "intern",
            });
        }
        return a;
    }

    private static unsafe List<uint> PlattenVon(string vol)
    {
        var ergebnis = new List<uint>();
        // The volume name loses its first four characters and its trailing backslash and is opened
        // under the \\.\ prefix, which the extents query needs.
        using var h = Hilfen.CreateFile(@"\\.\" + vol.TrimEnd('\\')[4..], 0, 3, nint.Zero, 3, 0, nint.Zero);
        if (h.IsInvalid) return ergebnis;
        // The buffer holds the VOLUME_DISK_EXTENTS header (count plus padding, 8 bytes) and up to
        // 32 extents of 24 bytes each; more extents than that are not read.
        byte* puffer = stackalloc byte[32 * 24 + 8];
        if (!Hilfen.DeviceIoControl(h, Hilfen.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, 0, 0, (nint)puffer, 32 * 24 + 8, out _, nint.Zero))
            return ergebnis;
        uint anzahl = *(uint*)puffer;
        // DiskNumber is the first field of each 24-byte DISK_EXTENT, so the loop reads the uint at
        // 8 + i*24.
        for (int i = 0; i < anzahl && i < 32; i++) ergebnis.Add(*(uint*)(puffer + 8 + i * 24));
        return ergebnis;
    }

    private static unsafe (string name, int busNr, bool wechsel) Beschreibung(SafeFileHandle h)
    {
        byte* abfrage = stackalloc byte[12]; // PropertyId + QueryType + Zusatz
        var puffer = new byte[1024];
        // Reads a byte offset stored at position o of the STORAGE_DEVICE_DESCRIPTOR and returns
        // the NUL-terminated ASCII text there; an offset of 0 means the field is absent and gives
        // "".
        string TextAb(int o)
        {
            int s = BitConverter.ToInt32(puffer, o);
            if (s <= 0 || s >= puffer.Length) return "";
            int e = Array.IndexOf(puffer, (byte)0, s);
            return Encoding.ASCII.GetString(puffer, s, (e < 0 ? puffer.Length : e) - s).Trim();
        }
        fixed (byte* p = puffer)
        {
            if (!Hilfen.DeviceIoControl(h, Hilfen.IOCTL_STORAGE_QUERY_PROPERTY, (nint)abfrage, 12,
                    (nint)p, (uint)puffer.Length, out _, nint.Zero))
                return ("Platte", 0, false);
        }
        // If the vendor is missing, the leading space is trimmed off and only the product remains;
        // if both are missing, the name falls back to "Platte".
        var name = (TextAb(12) + " " + TextAb(16)).Trim();   // Hersteller, Produkt
        return (name == "" ? "Platte" : name, BitConverter.ToInt32(puffer, 28), puffer[10] != 0); // BusType, RemovableMedia
    }

    private static unsafe (long bytes, int sektor) Masse(SafeFileHandle h)
    {
        byte* di = stackalloc byte[256];
        long groesse = 0; int sektor = 512;
        if (Hilfen.DeviceIoControl(h, Hilfen.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, 0, 0, (nint)di, 256, out _, nint.Zero))
        {
            // In DISK_GEOMETRY_EX, BytesPerSector sits at offset 20 and DiskSize at offset 24,
            // after the 8-byte cylinder count and three 4-byte fields.
            sektor = *(int*)(di + 20);
            groesse = *(long*)(di + 24);
        }

        if (groesse <= 0) // USB-Stick ohne Geometry: alte IOCTL
        {
            long l = 0;
            if (Hilfen.DeviceIoControl(h, Hilfen.IOCTL_DISK_GET_LENGTH_INFO, 0, 0, (nint)(&l), 8, out _, nint.Zero))
                groesse = l;
        }
        // A disk whose size cannot be read returns 0, which makes Lesen skip it.
        if (groesse <= 0) return (0, 512);
        // Example: a device reporting 2048-byte sectors is treated as 512.
        if (sektor is not (512 or 4096)) sektor = 512;
        return (groesse, sektor);
    }

    /// <summary>
    /// Die Platte aus Nr plus Quelle holen und alle Prüfungen machen: ist es
    /// wirklich eine wechselnde oder virtuelle Platte (oder eine eingebaute,
    /// falls freigeschaltet), liegt das Abbild nicht auf dieser Platte.
    /// Wirft mit einer Meldung, die der Nutzer versteht.
    /// </summary>
    private static Platte Pruefen(uint nr, bool internErlaubt, string quelle)
    {
        // The list is read fresh, so a disk that was unplugged or renumbered since the user chose
        // it is caught here and not overwritten.
        var p = Lesen().FirstOrDefault(x => x.Nr == nr)
            ?? throw new Exception("Die Platte gibt es nicht mehr. Bitte die Liste neu einlesen.");
        if (p.System) throw new Exception("Das ist die Windows-Platte. Darauf schreibt TallaNex nie.");
        bool wechselnd = p.BusNr is 7 or 12 or 13 || p.Wechsel;
        // virtuell is true only for virtual disks on buses 14 and 15, and those
        // may be written without the switch.
        bool virtuell = p.BusNr is 14 or 15;
        if (!wechselnd && !virtuell && !internErlaubt)
            throw new Exception("Das ist eine eingebaute Platte. Sie wird nur beschrieben, wenn "
                + "\"Auch eingebaute Platten anzeigen\" eingeschaltet ist.");
        // Das Abbild darf nicht auf der Platte liegen, die überschrieben wird.
        string? laufwerk = Path.GetPathRoot(Path.GetFullPath(quelle))?[..1].ToUpperInvariant();
        if (laufwerk != null && p.Buchstaben.Contains(laufwerk))
            throw new Exception("Das Abbild liegt selbst auf dieser Platte (" + laufwerk + ":). "
                + "Bitte das Abbild erst woanders hin kopieren.");
        return p;
    }

    /// <summary>Alle Arbeitsplatten (die eingebundenen Datenträger) der Platte sperren.</summary>
    private static List<IDisposable> Sperren(Platte p)
    {
        var s = new List<IDisposable>();
        // If locking one volume throws, the locks already taken are released before the error is
        // rethrown, so nothing stays locked.
        try { foreach (var v in p.Volumes) s.Add(new Engine.VolumeSperre(v)); }
        catch { foreach (var x in s) x.Dispose(); throw; }
        return s;
    }

    public delegate void Melder(string phase, long erledigt, long gesamt, JsonObject? extra);

    /// <summary>
    /// Roh-Modus: das Abbild byteweise auf die Platte, am Ende lesend prüfen.
    /// Für Hybrid-ISOs und Disc-Abbilder.
    /// </summary>
    public static JsonObject Roh(uint nr, string quelle, bool internErlaubt, bool pruefen,
                                 Melder melden, CancellationToken abbruch)
    {
        // All checks run before any temporary file is made or any byte is written.
        var p = Pruefen(nr, internErlaubt, quelle);
        var info = Abbild.Erkennen(quelle);
        string zuSchreiben = quelle;
        // Daten-Abbilder erst in eine ISO umwandeln, Archive erst entpacken.
        string? weg = null;
        try
        {
        if (info.Art == "daten" && !info.Direkt)
        {
            // The ISO goes into a fresh work folder; the outer finally deletes that folder again
            // via GetDirectoryName.
            weg = Path.Combine(Hilfen.NeuerArbeitsordner("roh"), "abbild.iso");
            Abbild.ZuIso(info, weg, (_, a, g) => melden("umwandeln", a, g, null), abbruch);
            zuSchreiben = weg;
        }
        if (info.Art == "archiv")
        {
            weg = Hilfen.NeuerArbeitsordner("roh");
            Archiv.Entpacken(quelle, weg, (a, g) => melden("entpacken", a, g, null), abbruch);
            var funde = Directory.GetFiles(weg, "*", SearchOption.AllDirectories);
            if (funde.Length != 1) throw new Exception("Im Archiv steckt nicht genau ein Abbild. Bitte erst entpacken.");
            // weg stays the work folder, so the finally block deletes it with all folders below.
            zuSchreiben = funde[0];
        }
        // Opened after the conversion or unpacking, so zuSchreiben points at what will really go
        // on the disk.
        using var abbild = new FileStream(zuSchreiben, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan);
        long laenge = abbild.Length;
        if (laenge > p.Groesse)
            throw new Exception($"Das Abbild ({Hilfen.Groesse(laenge)}) ist größer als die Platte ({Hilfen.Groesse(p.Groesse)}).");

        // Locks are taken only after the size check, and the finally below releases them even if
        // writing or verification fails.
        var sperren = Sperren(p);
        using var schreibHash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        try
        {
            using var geraet = new Engine.PlattenGeraet(nr, p.Sektor);
            melden("schreiben", 0, laenge, null);

            // Vorab das letzte MB der Platte löschen: dort liegt sonst noch ein
            // alter GPT-Zwilling, der quer übrig bleibt.
            using (var leerBlock = new Werkzeuge.Ausgerichtet(1024 * 1024))
            {
                leerBlock.Memory.Span.Clear();
                // The start is the last MB rounded down to a whole sector; for a disk under 1 MB
                // it is 0 and only Groesse bytes are written.
                geraet.Schreiben(Math.Max(0, geraet.Groesse - 1024 * 1024) / p.Sektor * p.Sektor,
                    leerBlock.Memory.Span[..(int)Math.Min(1024 * 1024, geraet.Groesse)]);
            }

            using var puffer = new Werkzeuge.Ausgerichtet(4 * 1024 * 1024);
            long pos = 0;
            var laeuft = System.Diagnostics.Stopwatch.StartNew();
            while (pos < laenge)
            {
                abbruch.ThrowIfCancellationRequested();
                var span = puffer.Memory.Span;
                // Passing the full chunk length as the minimum makes every chunk but the last fill
                // the buffer, so pos stays sector aligned for each write.
                int gelesen = abbild.ReadAtLeast(span[..(int)Math.Min(span.Length, laenge - pos)], (int)Math.Min(span.Length, laenge - pos), false);
                if (gelesen <= 0) break; // nur bei fehlerhaftem Abbild (Länge größer als tatsächlich lesbar)
                // The hash covers only the bytes read from the image, not the padding, so it can
                // be compared with the read-back below.
                schreibHash.AppendData(span[..gelesen]);
                // The last chunk is padded with zeros to a whole sector. Example: 1000 bytes left
                // at 512-byte sectors gives rund 1024, so bytes 1000 to 1023 are cleared and 1024
                // are written, but pos only moves by 1000.
                int rund = (gelesen + p.Sektor - 1) / p.Sektor * p.Sektor;
                if (rund > gelesen) span[gelesen..rund].Clear();
                geraet.Schreiben(pos, span[..rund]);
                pos += gelesen;
                melden("schreiben", pos, laenge, new JsonObject { ["tempo"] = laeuft.Elapsed.TotalSeconds > 0 ? (long)(pos / laeuft.Elapsed.TotalSeconds) : 0 });
            }
            // The device is flushed before verification so the reads see what really reached the
            // disk.
            geraet.Sichern();

            if (pruefen)
            {
                byte[] hash = schreibHash.GetHashAndReset();
                using var pruefung = System.Security.Cryptography.IncrementalHash.CreateHash(
                    System.Security.Cryptography.HashAlgorithmName.SHA256);
                long geprueft = 0;
                while (geprueft < laenge)
                {
                    abbruch.ThrowIfCancellationRequested();
                    // Reads are rounded up to whole sectors but only the image length is hashed.
                    // Example: 1000 bytes left at 512-byte sectors reads 1024 and hashes 1000.
                    int n = (int)Math.Min(puffer.Memory.Length, (laenge - geprueft + p.Sektor - 1) / p.Sektor * p.Sektor);
                    geraet.Lesen(geprueft, puffer.Memory.Span[..n]);
                    int noetig = (int)Math.Min(n, laenge - geprueft);
                    pruefung.AppendData(puffer.Memory.Span[..noetig]);
                    geprueft += noetig;
                    melden("pruefen", geprueft, laenge, null);
                }
                if (!pruefung.GetHashAndReset().AsSpan().SequenceEqual(hash))
                    throw new Exception("Die Prüfung ist fehlgeschlagen: Auf der Platte steht nicht genau das Abbild. "
                        + "Der Stick ist vielleicht defekt oder gefälscht.");
            }
        }
        finally { foreach (var s in sperren) { try { s.Dispose(); } catch { } } }
        // Runs after the locks are released so Windows can see and mount the new partition table.
        Neueinlesen(nr);
        return new JsonObject { ["bytes"] = laenge, ["geprueft"] = pruefen };
        }
        finally { if (weg != null) Hilfen.Weg(weg.EndsWith("abbild.iso") ? Path.GetDirectoryName(weg)! : weg); }
    }

    private static void Neueinlesen(uint nr)
    {
        try
        {
            // Unlike the probes in Lesen this handle asks for read and write access, which the
            // update-properties request needs; any failure is ignored.
            using var h = Hilfen.CreateFile(@"\\.\PhysicalDrive" + nr, Hilfen.GENERIC_READ | Hilfen.GENERIC_WRITE,
                3, nint.Zero, 3, 0, nint.Zero);
            if (!h.IsInvalid)
                Hilfen.DeviceIoControl(h, Hilfen.IOCTL_DISK_UPDATE_PROPERTIES, 0, 0, nint.Zero, 0, out _, nint.Zero);
        }
        catch { }
    }

    /// <summary>
    /// Setup-Modus: die Platte bekommt einen MBR mit einer FAT32-Partition,
    /// darauf wird der Inhalt der Daten-ISO kopiert — <c>sources\install.wim</c>
    /// ab 4 GB wird mit <c>dism /Split-Image</c> in .swm-Teile zerlegt — und
    /// für ältere Rechner (BIOS) der Startcode mit bootsect geschrieben.
    /// </summary>
    /// <param name="internErlaubt">Eingebaute Platten zulassen (sonst sperrt die Vorprüfung).</param>
    /// <param name="name">Bezeichnung des Laufwerks (max. 11 Zeichen), leer nimmt den Namen des Abbilds.</param>
    public static JsonObject Setup(uint nr, string quelle, string name, bool internErlaubt, Melder melden, CancellationToken abbruch)
    {
        var p = Pruefen(nr, internErlaubt, quelle);

        var info = Abbild.Erkennen(quelle);
        // Archive und nicht direkt lesbare Daten-Abbilder erst in eine ISO umwandeln.
        string zuKopieren = quelle;
        string? arbeit = null;
        try
        {
        // The work folder is always created here and always removed in the outer finally, even
        // when no conversion is needed.
        arbeit = Hilfen.NeuerArbeitsordner("stick");
        if (info.Art == "archiv")
        {
            zuKopieren = Path.Combine(arbeit, "abbild.iso");
            Abbild.ArchivZuIso(quelle, zuKopieren, (ph, a, g) => melden(ph, a, g, null), abbruch);
            // The ISO built from the archive is inspected again so Bezeichnung and the file system
            // below come from the ISO.
            info = Abbild.Erkennen(zuKopieren);
        }
        else if (info.Art == "daten" && !info.Direkt)
        {
            zuKopieren = Path.Combine(arbeit, "abbild.iso");
            Abbild.ZuIso(info, zuKopieren, (_, a, g) => melden("umwandeln", a, g, null), abbruch);
        }
        else if (info.Art != "daten")
            throw new Exception(info.Hinweis != "" ? info.Hinweis : "Das ist kein Abbild einer Daten-Disc.");
        using var abbild = new FileStream(zuKopieren, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        using var fs = Lesen(abbild);

        var dateien = Alle(fs, "").ToList();
        long gesamt = dateien.Sum(d => d.bytes);
        // 64 MB is kept in reserve on top of the file sizes for the partition gap and FAT32
        // structures.
        if (gesamt + 64L * 1024 * 1024 > p.Groesse)
            throw new Exception($"Der Inhalt ({Hilfen.Groesse(gesamt)}) passt nicht auf die Platte ({Hilfen.Groesse(p.Groesse)}).");

        // FAT32 cannot hold a file of 4 GiB or more, hence this limit.
        var gross = dateien.Where(d => d.bytes >= 4L * 1024 * 1024 * 1024).ToList();
        // Nur die install.wim darf über 4 GB groß sein — sie wird unten mit dism geteilt.
        var wim = gross.FirstOrDefault(d => d.pfad.Equals(@"sources\install.wim", StringComparison.OrdinalIgnoreCase));
        // When no large install.wim exists, wim is the default tuple (null, 0), which never equals
        // a real file, so any large file fails here.
        if (gross.Any(d => d != wim))
            throw new Exception("Im Abbild ist eine Datei über 4 GB (" + gross.First(d => d != wim).pfad
                + "). Auf FAT32 passt sie nicht. Bitte \"1:1 schreiben\" wählen.");

        if (string.IsNullOrWhiteSpace(name)) name = info.Bezeichnung;
        // A FAT label allows only 11 characters. Anything other than A–Z, digits, space, '-' and
        // '_' is dropped. An empty result becomes "TALLANEX".
        string bez = new string(name.ToUpperInvariant()
            .Where(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c is ' ' or '-' or '_').ToArray()).Trim();
        // Trim runs before the cut, so "ABCDEFGHIJ KLM" becomes "ABCDEFGHIJ " with a trailing
        // space.
        if (bez.Length > 11) bez = bez[..11];
        if (bez == "") bez = "TALLANEX";

        melden("aufteilen", 0, 1, null);
        var sperren = Sperren(p);
        try
        {
            using var geraet = new Engine.PlattenGeraet(nr, p.Sektor);
            // The partition starts 1 MB into the disk: 2048 sectors at 512 bytes, 256 sectors at
            // 4096 bytes.
            long partAnfang = 1024L * 1024 / p.Sektor;
            // An MBR entry stores the sector count in 32 bits, so larger disks are capped at
            // 0xFFFFFFFF sectors.
            long partSektoren = Math.Min(geraet.Groesse / p.Sektor - partAnfang, 0xFFFFFFFF);
            Engine.StickMbr(geraet, partAnfang, partSektoren, 12);
            Engine.Fat32Formatieren(geraet, partAnfang, 0, bez, (ph, a, b) => melden("formatieren", a, b, null), abbruch);
            geraet.Sichern();
        }
        finally { foreach (var s in sperren) { try { s.Dispose(); } catch { } } }

        Neueinlesen(nr);
        // The copying below goes through the drive letter, so it must wait until Windows mounts
        // the new FAT32 volume.
        var laufwerk = BuchstabeAbwarten(nr, 30)
            ?? throw new Exception("Der Stick ist vorbereitet, aber Windows hat ihn nach 30 Sekunden noch nicht "
                + "eingebunden. Bitte ab- und wieder anstecken und noch einmal versuchen.");

        // Die Dateien auf das Dateisystem kopieren (install.wim unten extra, geteilt).
        string ziel = laufwerk + @":\";
        long kopiert = 0;
        var laeuft = System.Diagnostics.Stopwatch.StartNew();
        var puffer = new byte[4 * 1024 * 1024];
        foreach (var (pfad, bytes) in dateien)
        {
            abbruch.ThrowIfCancellationRequested();
            // Only an install.wim of 4 GB or more is held back; a smaller one is in dateien but
            // not in gross and is copied here like any other file.
            if ((pfad, bytes) == wim) continue;
            string zielDatei = Path.Combine(ziel, pfad);
            Directory.CreateDirectory(Path.GetDirectoryName(zielDatei)!);
            using var von = fs.OpenFile(pfad, FileMode.Open, FileAccess.Read);
            using var nach = new FileStream(zielDatei, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
            int n;
            while ((n = von.Read(puffer, 0, puffer.Length)) > 0)
            {
                abbruch.ThrowIfCancellationRequested();
                nach.Write(puffer, 0, n);
                kopiert += n;
                melden("kopieren", kopiert, gesamt, new JsonObject { ["datei"] = pfad, ["tempo"] = (long)(kopiert / Math.Max(0.1, laeuft.Elapsed.TotalSeconds)) });
            }
        }
        // The file loop only creates folders that contain files; this adds the empty ones.
        foreach (var ordner in Ordner(fs, ""))
            Directory.CreateDirectory(Path.Combine(ziel, ordner));

        var hinweise = new JsonArray();
        // Deconstructing wim yields (null, 0) when no large install.wim was found, and this
        // condition then skips the split.
        if (wim is var (wimPfad, wimBytes) && (wimPfad != null || wimBytes != 0))
        {
            // install.wim erst in den Arbeitsordner kopieren, dann von dort geteilt auf den Stick.
            var wimKopie = Path.Combine(arbeit, "install.wim");
            using (var von = fs.OpenFile(wimPfad!, FileMode.Open, FileAccess.Read))
            using (var nach = File.Create(wimKopie))
            {
                int n;
                while ((n = von.Read(puffer, 0, puffer.Length)) > 0)
                {
                    abbruch.ThrowIfCancellationRequested();
                    nach.Write(puffer, 0, n);
                    kopiert += n;
                    melden("kopieren", kopiert, gesamt, new JsonObject { ["datei"] = wimPfad });
                }
            }
            melden("teilen", 0, 1, null);
            var (rg, alles) = Hilfen.Lauf(Path.Combine(Environment.SystemDirectory, "dism.exe"),
                $@"/Split-Image /ImageFile:""{wimKopie}"" /SWMFile:""{ziel}sources\install.swm"" /FileSize:3800", 3600, null, abbruch);
            Hilfen.Weg(wimKopie);
            if (rg != 0) throw new Exception("Das Teilen der install.wim ist fehlgeschlagen: "
                + alles.Trim().Split('\n').LastOrDefault());
            hinweise.Add("install.wim war größer als 4 GB und wurde in Teile (install.swm) geteilt. "
                + "Das Windows-Setup kommt damit zurecht.");
        }

        // Startcode für ältere Rechner (BIOS): bootsect /nt60 ... /mbr lässt den Stick auf bootmgr zeigen.
        // Das EFI-Programm für neuere Rechner (UEFI) liegt schon im Abbild.
        var boot = dateien.FirstOrDefault(d => d.pfad.Equals(@"boot\bootsect.exe", StringComparison.OrdinalIgnoreCase));
        bool biosboot = false;
        // A default tuple from FirstOrDefault means bootsect.exe is not in the image.
        if (boot.pfad != null || boot.bytes != 0)
        {
            var exe = Path.Combine(arbeit, "bootsect.exe");
            // bootsect.exe is run from a copy in the work folder, not from the stick it writes to.
            File.Copy(Path.Combine(ziel, boot.pfad!), exe, true);
            // The default token means this step cannot be cancelled once it starts.
            biosboot = Hilfen.Lauf(exe, $@"/nt60 {laufwerk}: /force /mbr", 120, null, default).Item1 == 0;
            if (!biosboot) hinweise.Add("Der Startcode für ältere PCs (BIOS) ließ sich nicht schreiben. Mit UEFI startet der Stick trotzdem.");
        }
        else hinweise.Add("Im Abbild ist kein Startprogramm für ältere PCs (BIOS). Der Stick startet mit UEFI. "
            + "Für BIOS bitte \"1:1 schreiben\" nehmen.");
        bool efiboot = File.Exists(Path.Combine(ziel, @"efi\boot\bootx64.efi"))
            || File.Exists(Path.Combine(ziel, @"EFI\BOOT\BOOTX64.EFI"));
        if (!efiboot) hinweise.Add("Im Abbild fehlt \\efi\\boot\\bootx64.efi. Mit UEFI startet der Stick vermutlich nicht.");

        return new JsonObject
        {
            ["laufwerk"] = laufwerk, ["bytes"] = gesamt, ["bios"] = biosboot,
            ["uefi"] = efiboot, ["hinweise"] = hinweise,
        };
        }
        finally { if (arbeit != null) Hilfen.Weg(arbeit); }
    }

    private static string? BuchstabeAbwarten(uint nr, int sekunden)
    {
        // Two rounds per second with 500 ms sleeps, so 30 seconds give 60 attempts.
        for (int i = 0; i < sekunden * 2; i++)
        {
            foreach (var vol in Hilfen.Volumes())
            {
                if (!PlattenVon(vol).Contains(nr)) continue;
                var buchstaben = Hilfen.Buchstaben(vol);
                if (buchstaben.Count > 0) return buchstaben[0];
                // Windows weist dem Stick nicht immer von selbst einen Buchstaben zu —
                // nach sechs vergeblichen Runden selbst einen freien vergeben.
                if (i >= 6 && Enumerable.Range('D', 23).Select(n => (char)n)
                    .FirstOrDefault(c => !Hilfen.BelegteBuchstaben().Contains(c)) is { } frei and not '\0'
                    && Hilfen.SetVolumeMountPoint(frei + @":\", vol))
                    return frei.ToString();
            }
            // Sleeps once per round after checking all volumes, even when several exist.
            Thread.Sleep(500);
        }
        return null;
    }

    /// <summary>Öffnet das Dateisystem des Abbilds (UDF mit ISO-9660-Rückfall).</summary>
    public static DiscUtils.DiscFileSystem Lesen(Stream s)
    {
        // Detect reads from the stream, so the position is reset before the reader is built; any
        // error during detection falls through to ISO 9660.
        try { if (DiscUtils.Udf.UdfReader.Detect(s)) { s.Position = 0; return new DiscUtils.Udf.UdfReader(s); } }
        catch { }
        s.Position = 0;
        // The second argument turns on Joliet names for the ISO 9660 reader.
        return new DiscUtils.Iso9660.CDReader(s, true);
    }

    /// <summary>
    /// Depth first: a folder's files come before its subfolders, and paths lose their leading
    /// backslash so Path.Combine can join them to the target drive.
    /// </summary>
    public static IEnumerable<(string pfad, long bytes)> Alle(DiscUtils.DiscFileSystem fs, string ordner)
    {
        foreach (var f in fs.GetFiles(ordner)) yield return (f.TrimStart('\\'), fs.GetFileLength(f));
        foreach (var d in fs.GetDirectories(ordner)) foreach (var f in Alle(fs, d)) yield return f;
    }

    /// <summary>
    /// Lists each folder before its subfolders, so creating them in this order works even without
    /// Directory.CreateDirectory making parents.
    /// </summary>
    public static IEnumerable<string> Ordner(DiscUtils.DiscFileSystem fs, string ordner)
    {
        foreach (var d in fs.GetDirectories(ordner)) { yield return d.TrimStart('\\'); foreach (var x in Ordner(fs, d)) yield return x; }
    }
}
