using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TallaNex.Kern;

/// <summary>
/// Update des Programms. Das Setup liegt auf der eigenen Seite; der Server nennt Version und
/// Pr&uuml;fsumme unterschrieben, und vor dem Start eines geladenen Setups wird die Summe noch einmal
/// nachgerechnet.
/// </summary>
public sealed class Aktualisierung
{
	private readonly Lizenz lizenz;
	private bool laeuft;
	private string geprueftPfad;
	private string geprueftSha;

	public Aktualisierung(Lizenz l) => lizenz = l;

	/// <summary>Nimmt nur die eigene Seite an.</summary>
	private static bool EigeneAdresse(Uri u)
		=> u.Scheme == "https" && (u.Host == "hersteller.example" || u.Host == "www.hersteller.example");

	/// <summary>|a| &gt; |b| ? Versionsvergleich stellenweise ueber Zahlen.</summary>
	public static bool Neuer(string a, string b)
	{
		// Each part keeps only its leading digits, so "1.2rc3" reads as [1, 2] and a part with no
		// leading digit counts as 0.
		int[] Stellen(string v) => [.. v.Split('.').Select(x =>
			int.TryParse(new string([.. x.TakeWhile(char.IsDigit)]), out int n) ? n : 0)];
		int[] stellenA = Stellen(a), stellenB = Stellen(b);
		// Missing parts count as 0, so "1.2" and "1.2.0" are equal and Neuer returns false.
		for (int i = 0; i < Math.Max(stellenA.Length, stellenB.Length); i++)
		{
			int x = i < stellenA.Length ? stellenA[i] : 0, y = i < stellenB.Length ? stellenB[i] : 0;
			if (x != y) return x > y;
		}
		return false;
	}

	/// <summary>
	/// Planungslauf: die beglaubigte Angabe des Servers pruefen und liefern, was ein Download braeuchte.
	/// </summary>
	public (bool Ok, string Grund, string Version, string Sha256, string Url) Planung()
	{
		var signiert = lizenz.VersionsAuskunft();
		string inhalt = signiert.Item1, signatur = signiert.Item2;
		if (inhalt == "" || signatur == "")
			return (false, "Der Server hat keine beglaubigte Angabe zur neuen Version geliefert.", "", "", "");
		if (!Lizenz.SignaturPruefen(inhalt, signatur))
			return (false, "Die Angabe zur neuen Version tr\u00e4gt keine g\u00fcltige Unterschrift.", "", "", "");
		JsonObject j;
		try { j = JsonNode.Parse(inhalt) as JsonObject; } catch { j = null; }
		if (j == null) return (false, "Die Angabe zur neuen Version ist unlesbar.", "", "", "");
		// A missing or empty "produkt" is accepted; only a different non-empty value is rejected.
		if ((string)j["produkt"] is string pr && pr.Length > 0 && pr != "tallanex")
			return (false, "Die Angabe geh\u00f6rt zu einem anderen Programm.", "", "", "");
		string sha = ((string)j["sha256"] ?? "").ToLowerInvariant();
		if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
			return (false, "In der Angabe fehlt eine brauchbare Pr\u00fcfsumme.", "", "", "");
		// The download address must lie on the own host over https, so a signed but foreign link
		// is refused as well.
		if (!Uri.TryCreate((string)j["downloadUrl"] ?? "", UriKind.Absolute, out Uri url) || !EigeneAdresse(url))
			return (false, "Die Adresse der neuen Version zeigt nicht auf hersteller.example.", "", "", "");
		return (true, "", (string)j["version"] ?? "", sha, url.ToString());
	}

	private static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromMinutes(30) };

	/// <summary>
	/// L&auml;dt das Setup, rechnet die Pr&uuml;fsumme nach und legt
	/// die Datei im Unterordner "update" des lokalen Programmordners ab. Liefert den Pfad.
	/// </summary>
	public async Task<(bool Ok, string Grund, string Datei)> Holen(Action<long, long> fortschritt = null)
	{
		// The flag only keeps apart overlapping calls on one instance; it is reset in finally on
		// every path.
		if (laeuft) return (false, "Der Download l\u00e4uft schon.", "");
		laeuft = true;
		try
		{
			// Frische Angabe holen; scheitert das, gilt die zuletzt bekannte.
			try { await lizenz.VersionHolen(); } catch { }
			var p = Planung();
			if (!p.Ok) return (false, p.Grund, "");
			string ziel = Path.Combine(Hilfen.Lokal, "update");
			Directory.CreateDirectory(ziel);
			// Older setups are removed first so only one setup file remains in the folder; a
			// locked file is left behind.
			foreach (string alt in Directory.GetFiles(ziel, "TallaNex-Setup-*.exe"))
				try { File.Delete(alt); } catch { }
			string datei = Path.Combine(ziel, "TallaNex-Setup-" + (p.Version == "" ? "neu" : p.Version) + ".exe");
			string link = await LizenzLink() ?? p.Url;	// ohne Lizenz bleibt der oeffentliche Link
			using var antwort = await Netz.GetAsync(link, HttpCompletionOption.ResponseHeadersRead);
			// HttpClient folgt Umleitungen, deshalb das tatsaechliche Ziel pruefen.
			if (!EigeneAdresse(antwort.RequestMessage.RequestUri))
				return (false, "Die Umleitung f\u00fchrt von hersteller.example weg. Abgebrochen.", "");
			antwort.EnsureSuccessStatusCode();
			long gesamt = antwort.Content.Headers.ContentLength ?? 0;
			using (var quelle = await antwort.Content.ReadAsStreamAsync())
			using (var datenstrom = File.Create(datei))
			using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
			{
				var puffer = new byte[64 * 1024];
				long getan = 0;
				var uhr = Stopwatch.StartNew();
				// Starting at -1000 makes the first chunk report at once; after that progress
				// fires at most every 100 ms.
				long taktMs = -1000;
				fortschritt?.Invoke(0, gesamt);
				int n;
				while ((n = await quelle.ReadAsync(puffer)) > 0)
				{
					await datenstrom.WriteAsync(puffer.AsMemory(0, n));
					hash.AppendData(puffer, 0, n);
					getan += n;
					if (uhr.ElapsedMilliseconds - taktMs >= 100)
					{
						taktMs = uhr.ElapsedMilliseconds;
						fortschritt?.Invoke(getan, gesamt);
					}
				}
				// Without a Content-Length, gesamt is 0, so the final call reports the loaded size
				// as total to show completion.
				fortschritt?.Invoke(getan, gesamt > 0 ? gesamt : getan);
				string summe = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
				// The file is closed before deletion because the open write stream would otherwise
				// block File.Delete on Windows.
				if (summe != p.Sha256)
				{
					datenstrom.Close();
					try { File.Delete(datei); } catch { }
					return (false, "Die geladene Datei stimmt nicht mit der beglaubigten Pr\u00fcfsumme \u00fcberein und wurde gel\u00f6scht.", "");
				}
				geprueftPfad = datei;
				geprueftSha = summe;
			}
			return (true, "", datei);
		}
		catch (Exception e) { return (false, "Der Download ist fehlgeschlagen: " + e.Message, ""); }
		finally { laeuft = false; }
	}

	/// <summary>
	/// Fragt beim Lizenzserver den Download-Link ab.
	/// Ohne Lizenz kein Link, dann zaehlt der oeffentliche.
	/// </summary>
	private async Task<string> LizenzLink()
	{
		var eigene = lizenz.UpdateParameter();
		if (eigene == null) return null;
		var (code, j, fehler) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/plugin-update",
			new { lizenz = eigene.Value.Item1, instanz = eigene.Value.Item2, version = eigene.Value.Item3 });
		if (fehler != null || code != 200 || j == null) return null;
		// The link from the license server faces the same host check; otherwise null falls back to
		// the public link.
		return Uri.TryCreate((string)j["paket"] ?? "", UriKind.Absolute, out Uri u) && EigeneAdresse(u) ? u.ToString() : null;
	}

	/// <summary>Version eines Setup-Programms, gelesen aus seiner Versionsinformation.</summary>
	public static string SetupVersion(string pfad)
	{
		try
		{
			var vi = FileVersionInfo.GetVersionInfo(pfad);
			foreach (var feld in new[] { vi.ProductVersion, vi.FileVersion })
			{
				Match m = Regex.Match(feld ?? "", @"^\d+\.\d+\.\d+");
				// "0.0.0" counts as no version, so the next field or an empty result follows.
				if (m.Success && m.Value != "0.0.0") return m.Value;
			}
		}
		catch { }
		return "";
	}

	/// <summary>Setup starten. Die Pruefsumme der Datei vorher zum zweiten Mal pruefen.</summary>
	public (bool Ok, string Grund) Starten(string pfad)
	{
		// Planung runs again so the checksum compared is the currently signed one, not the one
		// from download time.
		var p = Planung();
		if (!p.Ok) return (false, p.Grund);
		if (!File.Exists(pfad)) return (false, "Die geladene Datei ist nicht mehr da.");
		string akt; using (var datei = File.OpenRead(pfad)) akt = Convert.ToHexString(SHA256.HashData(datei)).ToLowerInvariant();
		// A stored digest differing from the current one for the same path means the file changed
		// after download, even if it still matches the server value; either mismatch deletes the
		// file.
		if (akt != p.Sha256 || (geprueftPfad == pfad && geprueftSha != akt))
		{
			try { File.Delete(pfad); } catch { }
			return (false, "Die geladene Datei hat sich seit der Pr\u00fcfung ver\u00e4ndert und wurde gel\u00f6scht.");
		}
		// Ein Setup, das nicht neuer ist als diese Version, wird innerhalb derselben Major-Linie nicht gestartet.
		string versGeliefert = SetupVersion(pfad), versStand = "0.3.7";
		// An unknown version skips this check; the block applies only when the major parts match,
		// e.g. 0.3.5 against 0.3.7.
		if (versGeliefert != "" && !Neuer(versGeliefert, versStand)
			&& versGeliefert.Split('.')[0] == versStand.Split('.')[0])
			return (false, $"Auf dem Server liegt noch das Setup von Version {versGeliefert}. Es ist nicht neuer als diese Version {versStand}, deshalb wird nichts installiert. Bitte das neue Setup hochladen.");
		try
		{
			Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
			return (true, "");
		}
		catch (Exception e) { return (false, "Das Setup ließ sich nicht starten: " + e.Message); }
	}
}
