// Nur für net48: was .NET Framework fehlt und kein Paket nachliefert, als Erweiterungen,
// damit die aufrufenden Zeilen dieselben bleiben wie unter .NET.
using System.IO.Compression;
using System.Net;

namespace TallaNex.Kern
{
    internal static class Kompat
    {
        extension(nint)
        {
            /// <summary>Der Nullzeiger.</summary>
            public static nint Zero => IntPtr.Zero;
        }

        extension(Path)
        {
            /// <summary>Ein Pfad, der nicht vom aktuellen Laufwerk oder Ordner abhängt:
            /// «C:\…», «\\server\…», «\\?\…» (unter Mono auch «/…»).</summary>
            public static bool IsPathFullyQualified(string pfad)
            {
                if (pfad.Length >= 3 && char.IsLetter(pfad[0]) && pfad[1] == ':' && (pfad[2] == '\\' || pfad[2] == '/'))
                    return true;
                if (pfad.Length >= 2 && (pfad[0] == '\\' || pfad[0] == '/') && (pfad[1] == '\\' || pfad[1] == '/'))
                    return true;
                return Path.DirectorySeparatorChar == '/' && pfad.StartsWith("/");
            }
        }

        extension(DecompressionMethods)
        {
            /// <summary>Alle Verfahren, die .NET Framework entpackt.</summary>
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        extension(CompressionLevel)
        {
            /// <summary>Die stärkste Stufe, die .NET Framework kennt.</summary>
            public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
        }

        extension(FileInfo datei)
        {
            /// <summary>.NET Framework kennt keine Verknüpfungsziele: null, die Datei wird über
            /// die Verknüpfung selbst gelesen.</summary>
            public FileSystemInfo? ResolveLinkTarget(bool bisZumEnde) => null;
        }

        extension(Guid kennung)
        {
            /// <summary>Die 16 Bytes der Kennung in der Reihenfolge von ToByteArray.</summary>
            public bool TryWriteBytes(Span<byte> ziel)
            {
                if (ziel.Length < 16) return false;
                kennung.ToByteArray().CopyTo(ziel);
                return true;
            }
        }

        extension(System.Numerics.BitOperations)
        {
            /// <summary>Die Zweierpotenz des höchsten gesetzten Bits (0 für 0).</summary>
            public static int Log2(uint wert)
            {
                int n = 0;
                while ((wert >>= 1) != 0) n++;
                return n;
            }
        }

        extension(System.Security.Cryptography.IncrementalHash hash)
        {
            /// <summary>Daten aus einem Span in die Prüfsumme geben.</summary>
            public void AppendData(ReadOnlySpan<byte> daten) => hash.AppendData(daten.ToArray());
        }

        extension(System.Net.Sockets.TcpListener l)
        {
            /// <summary>Annehmen mit Abbruch: .NET Framework kennt nur die Form ohne Token; beim Abbruch
            /// endet das Warten mit OperationCanceledException (wie unter .NET).</summary>
            public async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(CancellationToken t)
            {
                var annahme = l.AcceptTcpClientAsync();
                if (await Task.WhenAny(annahme, Task.Delay(Timeout.Infinite, t)).ConfigureAwait(false) != annahme)
                    throw new OperationCanceledException(t);
                return await annahme.ConfigureAwait(false);
            }
        }

        extension(Volatile)
        {
            /// <summary>Lesen über einen Nur-lesen-Verweis: .NET Framework kennt nur die Form mit ref.</summary>
            public static int Read(in int ort) => Volatile.Read(ref System.Runtime.CompilerServices.Unsafe.AsRef(in ort));
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Was der Compiler für «feld[a..b]» auf Arrays braucht.</summary>
    internal static class RuntimeHelpers
    {
        /// <summary>Der Abstand der Zeichen im string-Objekt, von der Laufzeit selbst
        /// (diese Klasse verdeckt die der Laufzeit für den Compiler).</summary>
        public static int OffsetToStringData { get; } = (int)typeof(string).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!
            .GetProperty("OffsetToStringData")!.GetValue(null)!;

        public static T[] GetSubArray<T>(T[] feld, Range bereich)
        {
            var (anfang, laenge) = bereich.GetOffsetAndLength(feld.Length);
            var teil = new T[laenge];
            Array.Copy(feld, anfang, teil, 0, laenge);
            return teil;
        }
    }
}

namespace System.IO
{
    /// <summary>Was Engine von RandomAccess braucht: die Länge hinter einem Handle.</summary>
    internal static class RandomAccess
    {
        public static long GetLength(Microsoft.Win32.SafeHandles.SafeFileHandle h)
        {
            // Ein zweites Handle auf dasselbe Objekt, das es beim Schließen nicht mitschließt.
            using var f = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(h.DangerousGetHandle(), false), FileAccess.Read, 1);
            return f.Length;
        }
    }
}
