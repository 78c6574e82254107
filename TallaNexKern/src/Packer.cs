/*
 * Lists, extracts, creates and edits archives for TallaNex. The glxb format goes through the Glxb
 * class, ZIP through System.IO.Compression, and other formats are read with SharpCompress;
 * creating or changing 7z and RAR is handed to an external command-line archiver found via the
 * registry and the program-files folders. Inhalt, Entpacken, Hinzu and Entfernen first derive a
 * format from Glxb.Ist or the lower-cased extension, then branch to the matching path. Progress
 * goes to an optional (done, total) byte callback, and cancellation is checked between chunks.
 * Apart from the list of readable extensions the class keeps no state, and the executable paths
 * are looked up again on every access.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace TallaNex.Kern;

/// <summary>Die Brücke in die Archive. Das eigene Format schreibt die Glxb-Klasse, ZIP schreibt TallaNex
/// selbst. Zum Packen und Ändern von 7z und RAR ruft dieser Teil die installierte Fremdsoftware, und von der
/// hängt es dann auch ab: Ohne 7-Zip kein 7z, ohne WinRAR kein RAR, und TallaNex tut dann nicht
/// so, als ginge es doch. RAR entpackt TallaNex selbst, kann es aber nicht packen
/// und nicht ändern, beides ist WinRAR vorbehalten.</summary>
public static class Packer
{
    /// <summary>Die Archivformate, die TallaNex öffnen und entpacken kann.</summary>
    public static readonly string[] Lesbar =
        { ".glxb", ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".xz", ".txz", ".zipx", ".cbz", ".cbr" };

    /// <summary>
    /// The extension test ignores case, and Glxb.Ist is asked as well, so a file can count as an
    /// archive whatever its name ends with.
    /// </summary>
    public static bool IstArchiv(string pfad) =>
        Lesbar.Contains(Path.GetExtension(pfad).ToLowerInvariant()) || Glxb.Ist(pfad);

    /// <summary>
    /// Glxb.Ist is checked before the extension, so a glxb file named "x.zip" yields "glxb";
    /// otherwise "Data.TAR" yields "tar". A file with no extension yields "", which no branch below
    /// treats as changeable.
    /// </summary>
    private static string Fmt(string pfad)
    {
        if (Glxb.Ist(pfad)) return "glxb";
        return Path.GetExtension(pfad).TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// Returns the first candidate that is non-empty and exists on disk, so the argument order is
    /// the search priority: the registry values first, then the fixed program-files paths.
    /// </summary>
    private static string? Suchen(params string?[] kandidaten) =>
        kandidaten.FirstOrDefault(k => !string.IsNullOrEmpty(k) && File.Exists(k));

    /// <summary>
    /// Tries the 64-bit and then the 32-bit view of HKEY_LOCAL_MACHINE, then HKEY_CURRENT_USER. Any
    /// registry error is swallowed and that location is skipped, and an empty or non-string value
    /// counts as absent, so the result is either a usable string or null.
    /// </summary>
    private static string? Reg(string schluessel, string wert)
    {
        foreach (var sicht in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, sicht);
                using var k = basis.OpenSubKey(schluessel);
                if (k?.GetValue(wert) is string s && s != "") return s;
            }
            catch { }
        }
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(schluessel);
            if (k?.GetValue(wert) is string s && s != "") return s;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A missing environment variable becomes "", so Path.Combine still gets a string.
    /// </summary>
    private static string PF(string name) => Environment.GetEnvironmentVariable(name) ?? "";

    /// <summary>7z.exe aus 7-Zip oder 7-Zip Zstandard, falls eines von beiden installiert ist.</summary>
    public static string? SiebenZip => Suchen(
        Reg(@"SOFTWARE\7-Zip", "Path64") is { } p64 ? Path.Combine(p64, "7z.exe") : null,
        Reg(@"SOFTWARE\7-Zip", "Path") is { } p32 ? Path.Combine(p32, "7z.exe") : null,
        Path.Combine(PF("ProgramFiles"), "7-Zip", "7z.exe"),
        Path.Combine(PF("ProgramFiles(x86)"), "7-Zip", "7z.exe"),
        Path.Combine(PF("ProgramW6432"), "7-Zip", "7z.exe"));

    /// <summary>Rar.exe aus WinRAR, falls WinRAR installiert ist. TallaNex entpackt RAR auch so schon,
    /// aber erstellen oder RAR-Archive ändern kann nur WinRAR.</summary>
    public static string? WinRar => Suchen(
        Reg(@"SOFTWARE\WinRAR", "exe64") is { } e64 ? Path.Combine(Path.GetDirectoryName(e64) ?? "", "Rar.exe") : null,
        Reg(@"SOFTWARE\WinRAR", "exe32") is { } e32 ? Path.Combine(Path.GetDirectoryName(e32) ?? "", "Rar.exe") : null,
        Path.Combine(PF("ProgramFiles"), "WinRAR", "Rar.exe"),
        Path.Combine(PF("ProgramFiles(x86)"), "WinRAR", "Rar.exe"),
        Path.Combine(PF("ProgramW6432"), "WinRAR", "Rar.exe"));

    /// <summary>Die Archivformate, die auf diesem Rechner möglich sind. Glxb und ZIP kann TallaNex selbst.</summary>
    public static JsonArray Formate()
    {
        // Glxb and zip are always listed. Each further check of SiebenZip and WinRar reads the
        // registry and the disk again, so the result follows installs and uninstalls without a
        // restart.
        var formate = new JsonArray("glxb", "zip");
        if (SiebenZip != null) formate.Add("7z");
        if (WinRar != null) formate.Add("rar");
        return formate;
    }

    /// <summary>
    /// Returns the path unchanged if neither a file nor a folder has that name; otherwise it
    /// appends a counter starting at 2, for example "report.zip" becomes "report (2).zip", then
    /// "report (3).zip", until a free name turns up. The loop has no upper bound.
    /// </summary>
    public static string FreierName(string pfad)
    {
        if (!File.Exists(pfad) && !Directory.Exists(pfad)) return pfad;
        var ordner = Path.GetDirectoryName(pfad)!;
        var name = Path.GetFileNameWithoutExtension(pfad);
        var endung = Path.GetExtension(pfad);
        for (int n = 2; ; n++)
        {
            var kand = Path.Combine(ordner, $"{name} ({n}){endung}");
            if (!File.Exists(kand) && !Directory.Exists(kand)) return kand;
        }
    }

    /// <summary>Ordner sind im Ergebnis dabei.</summary>
    public sealed record Eintrag(string Pfad, long Groesse, long Gepackt, DateTime Zeit, bool Ordner);

    /// <summary>Listet ein Archiv auf und sagt dazu, ob TallaNex es verändern kann.</summary>
    public static (string format, List<Eintrag> eintraege, bool aendern) Inhalt(string archiv)
    {
        // The third result is true for glxb, for zip, and for 7z or rar only while the matching
        // external program is present; every other format is read-only.
        var fmt = Fmt(archiv);
        var eintraege = new List<Eintrag>();

        if (fmt == "glxb")
        {
            using var g = Glxb.Oeffnen(archiv);
            // Packed sizes for glxb are estimated by spreading g.Laenge over the entries in
            // proportion to their raw size. With Laenge 500 and RohGesamt 1000 the ratio is 0.5,
            // so a 200-byte entry shows 100. Math.Max keeps the divisor at least 1 for an empty
            // archive.
            long roh = Math.Max(1, g.RohGesamt);
            double anteil = (double)g.Laenge / roh;
            foreach (var e in g.Eintraege)
                eintraege.Add(new Eintrag(e.Pfad, e.Groesse, (long)(e.Groesse * anteil), new DateTime(e.Zeit, DateTimeKind.Utc).ToLocalTime(), e.Ordner));
            return (fmt, eintraege, true);
        }

        try
        {
            // Gz (auch tar.gz) geht an den Leser: ArchiveFactory sähe darin nur einen Eintrag ohne Namen.
            using var ar = Fmt(archiv) is "gz" or "tgz" ? throw new InvalidOperationException() : ArchiveFactory.Open(archiv);
            // Only an InvalidOperationException moves on to the stream reader below, so this
            // password message, and any other error, reaches the caller.
            if (ar.Entries.Any(static e => e.IsEncrypted))
                throw new Exception("Das Archiv ist mit einem Passwort geschützt. Das kann TallaNex noch nicht öffnen.");
            foreach (var e in ar.Entries)
                eintraege.Add(new Eintrag(
                    (e.Key ?? "").Replace('\\', '/').Trim('/'),
                    e.IsDirectory ? 0 : e.Size,
                    e.IsDirectory ? 0 : e.CompressedSize,
                    e.LastModifiedTime ?? DateTime.MinValue,
                    e.IsDirectory));
        }
        catch (InvalidOperationException)
        {
            // Einzelne Datei und kein Verzeichnis drin. Gz und bz2 werden so geöffnet.
            try
            {
                // The reader walks the file forwards only. An entry without a name is given the
                // archive's name minus its last extension, so "notes.txt.gz" lists as "notes.txt".
                using var strom = File.OpenRead(archiv);
                using var leser = ReaderFactory.Open(strom);
                while (leser.MoveToNextEntry())
                {
                    var e = leser.Entry;
                    var schluessel = string.IsNullOrEmpty(e.Key) ? Path.GetFileNameWithoutExtension(archiv) : e.Key.Replace('\\', '/').Trim('/');
                    eintraege.Add(new Eintrag(schluessel, e.IsDirectory ? 0 : e.Size, e.IsDirectory ? 0 : e.CompressedSize, e.LastModifiedTime ?? DateTime.MinValue, e.IsDirectory));
                }
            }
            catch { }
            if (eintraege.Count == 0)
                eintraege.Add(new Eintrag(Path.GetFileNameWithoutExtension(archiv), 0, new FileInfo(archiv).Length, File.GetLastWriteTime(archiv), false));
        }
        bool aenderbar = fmt switch { "zip" => true, "7z" => SiebenZip != null, "rar" => WinRar != null, _ => false };
        return (fmt, eintraege, aenderbar);
    }

    /// <summary>Gehört der Pfad zur Auswahl, selbst oder als Inhalt eines gewählten Ordners?
    /// Keine Auswahl heißt alles.</summary>
    private static bool Gewaehlt(string pfad, string[]? auswahl) =>
        auswahl is null || auswahl.Length == 0 ||
        auswahl.Any(a => pfad.Equals(a, StringComparison.OrdinalIgnoreCase) ||
                         pfad.StartsWith(a + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Extracts the whole archive or only the entries chosen in auswahl. Only entries below the
    /// folder basis are written, and with that prefix removed. Returns the top-level paths created
    /// in ziel, for the caller to show or select.
    /// </summary>
    public static List<string> Entpacken(string archiv, string ziel, string[]? auswahl, string basis,
        Action<long, long>? melden, CancellationToken ct)
    {
        Directory.CreateDirectory(ziel);
        // The trailing separator makes the containment test below exact: "C:\out2\x" does not
        // start with "C:\out\", so a sibling folder cannot pass as the target.
        var zielVoll = Path.GetFullPath(ziel).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        basis = basis.Trim('/');
        var oben = new List<string>();
        // Maps an archive key to a path on disk, or to null when it lies outside basis or is basis
        // itself. With basis "docs", the key "docs/img/a.png" becomes ziel\img\a.png and records
        // ziel\img as a top-level item. Keys that resolve outside ziel, such as "../x", throw
        // instead of being written.
        string? Ziel(string schluessel)
        {
            string rel = schluessel.Replace('\\', '/').Trim('/');
            if (basis != "")
            {
                if (!rel.StartsWith(basis + "/", StringComparison.OrdinalIgnoreCase)) return null;
                rel = rel[(basis.Length + 1)..];
            }
            if (rel == "") return null;
            string voll = Path.GetFullPath(Path.Combine(ziel, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!voll.StartsWith(zielVoll, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Das Archiv enthält einen ungültigen Pfad: " + schluessel);
            var wurzel = Path.Combine(ziel, rel.Split('/')[0]);
            if (!oben.Contains(wurzel, StringComparer.OrdinalIgnoreCase)) oben.Add(wurzel);
            return voll;
        }

        if (Fmt(archiv) == "glxb")
        {
            using var g = Glxb.Oeffnen(archiv);
            // Gewaehlt matches a selected path itself or anything below it, ignoring case, so
            // selecting "a" takes "a" and "a/b" but not "ab"; a null or empty selection takes
            // everything. Sorting by Start reads the glxb data in file order.
            var eintraege = g.Eintraege.Where(e => Gewaehlt(e.Pfad, auswahl)).OrderBy(e => e.Start).ToList();
            // The total counts only bytes of the selected entries, and a single counter runs
            // across all files, so the callback rises steadily from 0 to gesamt.
            long gesamt = eintraege.Sum(e => e.Groesse), fertig = 0;
            foreach (var e in eintraege)
            {
                ct.ThrowIfCancellationRequested();
                var zielPfad = Ziel(e.Pfad);
                if (zielPfad is null) continue;
                if (e.Ordner) { Directory.CreateDirectory(zielPfad); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(zielPfad)!);
                // Erst geschlossen (alles geschrieben), dann die Zeit setzen.
                using (var aus = new FileStream(zielPfad, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    g.Lesen(e, aus, n => { fertig += n; melden?.Invoke(fertig, gesamt); }, ct);
                try { File.SetLastWriteTimeUtc(zielPfad, new DateTime(e.Zeit, DateTimeKind.Utc)); } catch { }
            }
            // Folder times are set only after all files are written, because creating files inside
            // a folder changes that folder's time again.
            foreach (var e in eintraege.Where(static e => e.Ordner))
                try { string? z = Ziel(e.Pfad); if (z != null) Directory.SetLastWriteTimeUtc(z, new DateTime(e.Zeit, DateTimeKind.Utc)); } catch { }
            return oben;
        }
        // With no selection and no base folder, the whole archive goes to Archiv.Entpacken. The
        // result is then everything the target folder holds afterwards, not only what this call
        // wrote.
        if (auswahl is null && basis == "")
        {
            Archiv.Entpacken(archiv, ziel, melden, ct);
            try { foreach (var p in new DirectoryInfo(ziel).GetFileSystemInfos()) oben.Add(p.FullName); } catch { }
            return oben;
        }

        IArchive ar;
        try
        {
            // The same gz rule as in Inhalt. An InvalidOperationException from ArchiveFactory.Open
            // also ends up in the forward-only reader below.
            ar = Fmt(archiv) is "gz" or "tgz" ? throw new InvalidOperationException() : ArchiveFactory.Open(archiv);
        }
        catch (InvalidOperationException)
        {
            // Nicht zu öffnen: Einzeldatei (Gz, Bz2). Hier über einen Strom lesen.
            using var strom = File.OpenRead(archiv);
            using var leser = ReaderFactory.Open(strom);
            var puffer = new byte[1 << 20];
            while (leser.MoveToNextEntry())
            {
                ct.ThrowIfCancellationRequested();
                var arEint = leser.Entry;
                var arRel = string.IsNullOrEmpty(arEint.Key) ? Path.GetFileNameWithoutExtension(archiv) : arEint.Key;
                if (!Gewaehlt(arRel.Replace('\\', '/').Trim('/'), auswahl)) continue;
                var zieleinzel = Ziel(arRel);
                if (zieleinzel is null) continue;
                if (arEint.IsDirectory) { Directory.CreateDirectory(zieleinzel); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(zieleinzel)!);
                using var ausstrom = File.Create(zieleinzel);
                using var s = leser.OpenEntryStream();
                int n;
                while ((n = s.Read(puffer)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    ausstrom.Write(puffer, 0, n);
                    // Progress here is measured as the position in the compressed input file
                    // against its length, because the unpacked size of a stream entry need not be
                    // known in advance.
                    melden?.Invoke(strom.Position, strom.Length);
                }
            }
            return oben;
        }

        using (ar)
        {
            // Directory entries count toward the selection but not toward the byte total; basis is
            // applied later, inside Ziel.
            var eintraege = ar.Entries.Where(e => Gewaehlt((e.Key ?? "").Replace('\\', '/').Trim('/'), auswahl)).ToList();
            long gesamt = eintraege.Where(static e => !e.IsDirectory).Sum(static e => e.Size), fertig = 0;
            var puffer = new byte[1 << 20];
            // Writes a single entry through the shared buffer, adding to the common fertig
            // counter. The stream opener is passed in so the same code serves random-access
            // entries and the sequential reader.
            void EinEintrag(IEntry e, Func<Stream> oeffnen)
            {
                var pfad = Ziel(e.Key ?? "");
                if (pfad is null) return;
                if (e.IsDirectory) { Directory.CreateDirectory(pfad); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                using (var aus = File.Create(pfad))
                using (var s = oeffnen())
                {
                    int n;
                    while ((n = s.Read(puffer)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        aus.Write(puffer, 0, n);
                        fertig += n;
                        melden?.Invoke(fertig, gesamt);
                    }
                }
                // The entry time is applied as given with SetLastWriteTime, after the output file
                // is closed; failures to set it are ignored.
                if (e.LastModifiedTime is { } t) try { File.SetLastWriteTime(pfad, t); } catch { }
            }

            // Feste Archive und 7z werden am Stück gelesen: so muss nicht für jeden Eintrag von vorn angefangen werden.
            if (ar.IsSolid || ar.Type == ArchiveType.SevenZip)
            {
                // Keys are compared exactly, by case and with the archive's own separators,
                // because the reader returns the same key strings that Entries produced.
                var gewuenscht = new HashSet<string>(eintraege.Select(e => e.Key ?? ""));
                using var leser = ar.ExtractAllEntries();
                while (leser.MoveToNextEntry())
                {
                    ct.ThrowIfCancellationRequested();
                    if (gewuenscht.Contains(leser.Entry.Key ?? "")) EinEintrag(leser.Entry, leser.OpenEntryStream);
                }
            }
            else
            {
                foreach (var e in eintraege)
                {
                    ct.ThrowIfCancellationRequested();
                    EinEintrag(e, e.OpenEntryStream);
                }
            }
        }
        return oben;
    }

    public static (long bytes, long gepackt, List<string> nicht) Packen(string ziel, string format, int stufe,
        IList<string> pfade, Action<long, long>? melden, CancellationToken ct)
    {
        // The target must not exist yet; adding to an existing archive goes through Hinzu. The
        // target's folder is created if it is missing.
        format = format.ToLowerInvariant();
        if (File.Exists(ziel)) throw new Exception("Es gibt schon eine Datei mit diesem Namen: " + ziel);
        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);

        switch (format)
        {
            case "glxb":
                // Glxb and zip both use Glxb.Sammeln to expand the given files and folders into
                // one list of sources, with archive paths starting at the root because the folder
                // argument is "".
                return Glxb.Schreiben(ziel, null, null, Glxb.Sammeln(pfade, ""), stufe, melden, ct);

            case "zip":
                return ZipSchreiben(ziel, Glxb.Sammeln(pfade, ""), stufe, false, melden, ct);

            case "7z":
                string sz = SiebenZip ?? throw new Exception("7-Zip ist nicht installiert.");
                // The level is clamped to 1–4 and picks from the table, so stufe 3 gives index 2
                // and -mx=7; stufe 0 and stufe 9 give -mx=1 and -mx=9.
                return Extern(sz, ziel, $"a -t7z -mx={(new[] { 1, 5, 7, 9 })[Math.Clamp(stufe, 1, 4) - 1]} -mmt=on -bsp1 -bso0 -bse1 -y \"{ziel}\"", pfade, melden, ct);

            case "rar":
                string? ex = WinRar;
                if (ex is null) throw new Exception("WinRAR ist nicht installiert. RAR-Archive darf nur WinRAR erstellen.");
                // The same clamping applies to the RAR table: stufe 2 gives -m3, and anything
                // above 4 gives -m5.
                return Extern(ex, ziel, $"a -m{(new[] { 1, 3, 4, 5 })[Math.Clamp(stufe, 1, 4) - 1]} -ep1 -r -y -idcd \"{ziel}\"", pfade, melden, ct);

            default:
                throw new Exception("Dieses Format kann TallaNex nicht packen: " + format);
        }
    }

    /// <summary>Schreibt ein neues Zip oder legt Dateien in ein bestehendes. Ein neues Zip entsteht erst unter
    /// einem Hilfsnamen und ersetzt am Ende das Ziel. Dateien, die sich nicht öffnen ließen, kommen im Ergebnis zurück.</summary>
    private static (long bytes, long gepackt, List<string> nicht) ZipSchreiben(string ziel, IList<Glxb.Quelle> q, int stufe, bool anhaengen,
        Action<long, long>? melden, CancellationToken ct)
    {
        // Levels of 1 and below map to Fastest, 2 to Optimal, and 3 or above to SmallestSize.
        var staerke = stufe <= 1 ? System.IO.Compression.CompressionLevel.Fastest
            : stufe == 2 ? System.IO.Compression.CompressionLevel.Optimal
            : System.IO.Compression.CompressionLevel.SmallestSize;
        var nicht = new List<string>();
        long gesamt = q.Sum(static x => x.Groesse), fertig = 0;
        // In append mode the archive is changed in place, so a failure part-way leaves any entries
        // already written in it. A new archive is built under the ".glxneu" name and moved over
        // ziel only after a complete write.
        var datei = anhaengen ? ziel : ziel + ".glxneu";
        try
        {
            using (var zip = System.IO.Compression.ZipFile.Open(datei,
                anhaengen ? System.IO.Compression.ZipArchiveMode.Update : System.IO.Compression.ZipArchiveMode.Create))
            {
                var puffer = new byte[1 << 20];
                foreach (var quelle in q)
                {
                    ct.ThrowIfCancellationRequested();
                    if (quelle.Ordner)
                    {
                        // Folder entries are names ending in "/". When appending, an existing
                        // folder entry is kept rather than duplicated.
                        if (!anhaengen || zip.GetEntry(quelle.Ziel + "/") == null)
                            zip.CreateEntry(quelle.Ziel + "/").LastWriteTime = quelle.ZeitUtc.ToLocalTime();
                        continue;
                    }
                    // The current entry name is published through the shared static Glxb.Aktuell
                    // before its source is opened.
                    Glxb.Aktuell = quelle.Ziel;
                    Stream ein;
                    // A source that cannot be opened is recorded with its backslash path and the
                    // error message and skipped, so one locked file does not end the whole
                    // archive.
                    try { ein = quelle.Oeffnen(); }
                    catch (Exception fehler)
                    {
                        nicht.Add(quelle.Ziel.Replace('/', '\\') + ": " + fehler.Message);
                        continue;
                    }
                    using (ein)
                    {
                        // When appending, an entry with the same name is deleted first, so the new
                        // file replaces it instead of sitting next to it under the same name.
                        if (anhaengen) zip.GetEntry(quelle.Ziel)?.Delete();
                        var eint = zip.CreateEntry(quelle.Ziel, staerke);
                        eint.LastWriteTime = quelle.ZeitUtc.ToLocalTime();
                        using var aus = eint.Open();
                        int n;
                        while ((n = ein.Read(puffer, 0, puffer.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            aus.Write(puffer, 0, n);
                            fertig += n;
                            melden?.Invoke(fertig, gesamt);
                        }
                    }
                }
            }
            if (!anhaengen) File.Move(datei, ziel, true);
            // bytes is the number of unpacked bytes read from the sources, and gepackt is the
            // final size of the archive on disk.
            return (fertig, new FileInfo(ziel).Length, nicht);
        }
        catch
        {
            // Only the temporary file of a new archive is removed; the original exception is then
            // rethrown unchanged.
            if (!anhaengen)
                try { File.Delete(datei); } catch { }
            throw;
        }
    }

    // --- Fremdprogramm (7-Zip, 7-Zip Zstandard, WinRAR) ---

    private static (long bytes, long gepackt, List<string> nicht) Extern(string exe, string ziel, string argumente,
        IList<string> pfade, Action<long, long>? melden, CancellationToken ct)
    {
        // 7-Zip und WinRAR erwarten die Pfade so, wie sie auf der Kommandozeile stünden, also in Anführungszeichen
        // und durch Leerzeichen getrennt. Damit kommt Unicode nicht durch. Statt dessen @Liste (als UTF-8 ohne BOM),
        // das geht bei WinRAR als -scul und bei 7-Zip als -scsUTF-8.
        var liste = Path.Combine(Path.GetTempPath(), "tallanex-liste-" + Guid.NewGuid().ToString("N") + ".txt");
        // The sizes of the inputs are summed in advance, because the external program reports only
        // percentages; folders are walked recursively by Groesse.
        long gesamt = 0;
        foreach (var p in pfade) gesamt += Directory.Exists(p) ? Groesse(p) : File.Exists(p) ? new FileInfo(p).Length : 0;
        // Ein schon vorhandenes Archiv (Hinzufügen) bleibt bei einem Abbruch stehen.
        bool neuesZiel = !File.Exists(ziel);
        try
        {
            // Trailing backslashes are cut from the listed paths. The working directory is the
            // folder of the first path, so pfade must not be empty.
            File.WriteAllLines(liste, pfade.Select(p => p.TrimEnd('\\')), new System.Text.UTF8Encoding(false));
            // An executable whose name ends in "Rar.exe" gets -scul; any other gets -scsUTF-8.
            // Both tell the program to read the list file as UTF-8.
            var si = new ProcessStartInfo(exe, argumente +
                (exe.EndsWith("Rar.exe", StringComparison.OrdinalIgnoreCase) ? " -scul \"@" + liste + "\"" : " -scsUTF-8 \"@" + liste + "\""))
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
              WorkingDirectory = Path.GetDirectoryName(pfade[0].TrimEnd('\\')) ?? "" };
            using var prozess = Process.Start(si)!;
            // Cancelling kills the process and its child processes; the registration ends with
            // this using block.
            using var reg = ct.Register(() => { try { prozess.Kill(true); } catch { } });
            var fehlerText = new System.Text.StringBuilder();
            // Error lines arrive on another thread, so they are appended under a lock and used in
            // the error message after the process has exited.
            prozess.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (fehlerText) fehlerText.AppendLine(e.Data); };
            prozess.BeginErrorReadLine();
            var aus = prozess.StandardOutput;
            var puffer = new System.Text.StringBuilder();
            int c;
            // Fortschritt in Prozent muss aus der Anzeige gelesen werden. Die Anzeige wird mit Zeilenumbruch
            // oder Rücksetzer überschrieben, daher wird an diesen Zeichen ausgewertet und der Puffer geleert.
            while ((c = aus.Read()) >= 0)
            {
                if (c is '\r' or '\n' or '\b')
                {
                    // Only the first percentage in the collected text is used and scaled to the
                    // precomputed total. With gesamt 2,000,000 and "37%" the callback gets 740,000
                    // of 2,000,000; Math.Max keeps the total at least 1 when nothing could be
                    // measured.
                    var m = System.Text.RegularExpressions.Regex.Match(puffer.ToString(), @"(\d{1,3})%");
                    if (m.Success)
                        melden?.Invoke(int.Parse(m.Groups[1].Value) * Math.Max(gesamt, 1) / 100, Math.Max(gesamt, 1));
                    puffer.Clear();
                }
                else puffer.Append((char)c);
            }
            prozess.WaitForExit();
            // This check comes after the exit, so a process killed by cancellation ends as
            // OperationCanceledException and not as an exit-code error.
            ct.ThrowIfCancellationRequested();
            if (prozess.ExitCode > 1) // 1 bedeutet "einzelne Datei nicht in Ordnung, aber weitergemacht"
                throw new Exception(Path.GetFileNameWithoutExtension(exe) + " meldet einen Fehler (" + prozess.ExitCode + "): " + fehlerText.ToString().Trim());
            // Failures of single files inside the external program are not itemised, so the
            // returned list is always empty here.
            return (gesamt, File.Exists(ziel) ? new FileInfo(ziel).Length : 0, new());
        }
        catch (OperationCanceledException)
        {
            // On cancel, the target file is deleted if this call created it.
            try { if (neuesZiel && File.Exists(ziel)) File.Delete(ziel); } catch { }
            throw;
        }
        finally { try { File.Delete(liste); } catch { } }
    }

    /// <summary>
    /// Adds up the lengths of every file below the folder. Any error, such as a folder that cannot
    /// be read, makes the whole result 0, which only lowers the progress total.
    /// </summary>
    private static long Groesse(string ordner)
    {
        try { return new DirectoryInfo(ordner).EnumerateFiles("*", SearchOption.AllDirectories).Sum(static f => f.Length); }
        catch { return 0; }
    }

    /// <summary>Legt neue Dateien in das geöffnete Archiv. Erfasste Fehler bei einzelnen Dateien kommen zurück.</summary>
    public static List<string> Hinzu(string archiv, IList<string> pfade, string ordner, int stufe,
        Action<long, long>? melden, CancellationToken ct)
    {
        // The new sources are collected with ordner as their target folder inside the archive.
        var fmt = Fmt(archiv);
        var neu = Glxb.Sammeln(pfade, ordner);

        if (fmt == "glxb")
        {
            using var g = Glxb.Oeffnen(archiv);
            // For glxb, an existing entry with the same path as a new one (ignoring case) is left
            // out, so adding replaces files of the same name.
            var neuePfade = new HashSet<string>(neu.Select(static x => x.Ziel), StringComparer.OrdinalIgnoreCase);
            var behalten = g.Eintraege.Where(e => !neuePfade.Contains(e.Pfad)).ToList();
            return Glxb.Schreiben(archiv, g, behalten, neu, stufe, melden, ct).Ausgelassen;
        }
        if (fmt == "zip") return ZipSchreiben(archiv, neu, stufe, true, melden, ct).nicht;

        // 7-Zip und RAR kann TallaNex nur verändern, indem es die Fremdsoftware aufruft, und die legt neue Dateien
        // immer in den obersten Ordner. Mitten hinein, wie beim Glxb, geht es dort nicht.
        if (fmt is "7z" or "rar")
        {
            // Only an empty or slash-only folder is accepted here, since the external programs add
            // everything at the top level.
            if (ordner.Trim('/') != "") throw new Exception("In 7z- und RAR-Archive legt TallaNex Dateien nur in die oberste Ebene. Bitte dort ablegen.");
            return fmt == "7z"
                ? Extern(SiebenZip ?? throw new Exception("Zum Ändern von 7z-Archiven muss 7-Zip installiert sein."), archiv,
                    "a -mmt=on -bsp1 -bso0 -bse1 -y \"" + archiv + "\"", pfade, melden, ct).nicht
                : Extern(WinRar ?? throw new Exception("Zum Ändern von RAR-Archiven muss WinRAR installiert sein."), archiv,
                    $"a -ep1 -r -y -idcd \"{archiv}\"", pfade, melden, ct).nicht;
        }
        throw new Exception("Dieses Archiv kann TallaNex nur lesen und entpacken, nicht ändern.");
    }

    public static void Entfernen(string archiv, string[] auswahl, CancellationToken ct)
    {
        var fmt = Fmt(archiv);
        // An empty selection returns at once; this method never treats "nothing selected" as
        // "everything".
        if (auswahl.Length == 0) return;
        if (fmt == "glxb")
        {
            using var g = Glxb.Oeffnen(archiv);
            // The glxb archive is rewritten with only the entries outside the selection, at level
            // 2, with no progress reporting.
            var bleibt = g.Eintraege.Where(e => !Gewaehlt(e.Pfad, auswahl)).ToList();
            Glxb.Schreiben(archiv, g, bleibt, new List<Glxb.Quelle>(), 2, null, ct);
            return;
        }
        if (fmt == "zip")
        {
            using var zip = System.IO.Compression.ZipFile.Open(archiv, System.IO.Compression.ZipArchiveMode.Update);
            // The entries are copied to a list first, because deleting while enumerating
            // zip.Entries would change the collection being walked. Selecting a folder also
            // removes everything below it.
            foreach (var eint in zip.Entries.ToList())
                if (Gewaehlt(eint.FullName.Replace('\\', '/').Trim('/'), auswahl)) eint.Delete();
            return;
        }
        if (fmt is "7z" or "rar")
        {
            string exe = fmt == "7z" ? SiebenZip ?? throw new Exception("Zum Ändern von 7z-Archiven muss 7-Zip installiert sein.")
                                     : WinRar ?? throw new Exception("Zum Ändern von RAR-Archiven muss WinRAR installiert sein.");
            // ArgumentList quotes each argument separately, so paths with spaces need no manual
            // quoting. The selected paths are passed with backslashes.
            var si = new ProcessStartInfo(exe) { CreateNoWindow = true, UseShellExecute = false };
            foreach (var teil in fmt == "7z" ? new[] { "d", "-bso0", "-bse1", "-y", archiv } : new[] { "d", "-y", "-idcd", archiv })
                si.ArgumentList.Add(teil);
            foreach (var a in auswahl) si.ArgumentList.Add(a.Replace('/', '\\'));
            using var pr = Process.Start(si)!;
            pr.WaitForExit();
            // As in Extern, exit code 1 is accepted and only higher codes count as failure.
            if (pr.ExitCode > 1) throw new Exception(Path.GetFileNameWithoutExtension(exe) + " meldet einen Fehler (" + pr.ExitCode + ").");
            return;
        }
        throw new Exception("Dieses Archiv kann TallaNex nur lesen und entpacken, nicht ändern.");
    }
}
