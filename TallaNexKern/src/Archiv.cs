using System.Buffers.Text;
using System.IO;
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace TallaNex.Kern;

/// <summary>
/// Archive (rar, zip, 7z, tar und einzeln komprimierte Dateien) entpacken. Eigener Pfad-Schutz: der
/// Eintrag eines Archivs darf nichts unter dem Ziel verlassen.
/// </summary>
public static class Archiv
{
	public static void Entpacken(string archiv, string ziel, Action<long, long> melden, CancellationToken abbruch)
	{
		// The trailing separator stops a sibling like "ziel2" from passing the prefix test for
		// "ziel".
		string zielVoll = Path.GetFullPath(ziel).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
		string Sicher(string schluessel)
		{
			// Leading separators are stripped so an absolute entry name lands under the target
			// instead of replacing it.
			string voll = Path.GetFullPath(Path.Combine(ziel, schluessel.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar)));
			// Comparison ignores case to match Windows paths; any "..", once resolved, that ends
			// outside the target throws.
			if (!voll.StartsWith(zielVoll, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Das Archiv enthält einen ungültigen Pfad: " + schluessel);
			return voll;
		}

		string name = Path.GetFileName(archiv).ToLowerInvariant();
		// Einzeln komprimierte Dateien (.gz, .bz2, .xz, .lz ohne tar) gleich mit dem Leser öffnen, ebenso jedes tar.gz:
		// ArchiveFactory sieht darin nur einen Eintrag ohne Namen.
		bool einzeln = name.EndsWith(".gz") || name.EndsWith(".tgz") || name.EndsWith(".bz2") && !name.EndsWith(".tar.bz2")
				|| name.EndsWith(".xz") && !name.EndsWith(".tar.xz") || name.EndsWith(".lz") && !name.EndsWith(".tar.lz");
		if (!einzeln)
		{
			// Erst nach dem Öffnen ist ein Fehler einer des Inhalts und kein unbekanntes Archiv.
			bool offen = false;
			try
			{
				using var geoeffnet = ArchiveFactory.Open(archiv);
				var eintraege = geoeffnet.Entries.ToList();
				offen = true;
				long gesamtBytes = eintraege.Where(e => !e.IsDirectory).Sum(e => e.Size);
				long fertig = 0;
				// Encrypted entries are rejected before anything is written, so no partial output
				// is left.
				if (eintraege.Any(e => e.IsEncrypted))
					throw new Exception("Das Archiv ist mit einem Passwort geschützt. Das kann TallaNex noch nicht entpacken.");
				// Solide Archive und 7z fortlaufend mit dem Lesestrom des Archivs entpacken; einzeln geoeffnete
				// Eintraege wuerden den Entpacker bei jedem Eintrag neu aufbauen.
				if (geoeffnet.IsSolid || geoeffnet.Type == ArchiveType.SevenZip)
				{
					using var archivLeser = geoeffnet.ExtractAllEntries();
					while (archivLeser.MoveToNextEntry())
					{
						abbruch.ThrowIfCancellationRequested();
						var e = archivLeser.Entry;
						string p = Sicher(e.Key ?? "");
						if (e.IsDirectory) Directory.CreateDirectory(p);
						else
						{
							Directory.CreateDirectory(Path.GetDirectoryName(p));
							using var aus = File.Create(p);
							using var inhalt = archivLeser.OpenEntryStream();
							Kopieren(inhalt, aus, ref fertig, gesamtBytes, melden, abbruch);
						}
					}
					return;
				}
				foreach (var e in eintraege)
				{
					abbruch.ThrowIfCancellationRequested();
					string p = Sicher(e.Key ?? "");
					if (e.IsDirectory) Directory.CreateDirectory(p);
					else
					{
						Directory.CreateDirectory(Path.GetDirectoryName(p));
						using var aus = File.Create(p);
						using var inhalt = e.OpenEntryStream();
						Kopieren(inhalt, aus, ref fertig, gesamtBytes, melden, abbruch);
					}
				}
				return;
			}
			catch (InvalidOperationException) when (!offen) { /* kein bekanntes Archiv, mit dem Leser weiter versuchen */ }
		}
		// Fortlaufend mit dem Leser entpacken; der Fortschritt folgt der Position in der Quelldatei.
		using var quelle = File.OpenRead(archiv);
		using var leser = ReaderFactory.Open(quelle);
		long gesamt = quelle.Length;
		while (leser.MoveToNextEntry())
		{
			abbruch.ThrowIfCancellationRequested();
			var e = leser.Entry;
			// A single compressed stream may carry no entry name; the archive name without its
			// last extension is used, e.g. "bericht.txt.gz" becomes "bericht.txt".
			string eintragPfad = Sicher(string.IsNullOrEmpty(e.Key) ? Path.GetFileNameWithoutExtension(archiv) : e.Key);
			if (e.IsDirectory) Directory.CreateDirectory(eintragPfad);
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(eintragPfad));
				using var aus = File.Create(eintragPfad);
				using var inhalt = leser.OpenEntryStream();
				var puffer = new byte[1024 * 1024];
				int n;
				while ((n = inhalt.Read(puffer, 0, puffer.Length)) > 0)
				{
					abbruch.ThrowIfCancellationRequested();
					aus.Write(puffer, 0, n);
					// Progress follows the compressed source position, capped at its length, since
					// unpacked size is unknown here.
					melden?.Invoke(Math.Min(quelle.Position, gesamt), gesamt);
				}
			}
		}
	}

	private static void Kopieren(Stream ein, Stream aus, ref long fertig, long gesamt, Action<long, long> melden, CancellationToken abbruch)
	{
		var puffer = new byte[1024 * 1024]; int n;
		while ((n = ein.Read(puffer, 0, puffer.Length)) > 0)
		{
			abbruch.ThrowIfCancellationRequested();
			aus.Write(puffer, 0, n);
			fertig += n;
			melden?.Invoke(fertig, gesamt);
		}
	}
}
