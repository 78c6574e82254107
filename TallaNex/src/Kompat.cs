// Nur für net48: die .NET-Glieder, die Hauptfenster und WindowsEinbindung benutzen und .NET
// Framework fehlen, als Erweiterungen, damit die aufrufenden Zeilen dieselben bleiben wie unter .NET.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace TallaNex;

internal static class Kompat
{
    extension(nint)
    {
        /// <summary>Der Nullzeiger.</summary>
        public static nint Zero => IntPtr.Zero;
    }

    extension(Environment)
    {
        /// <summary>Der Pfad des Programms: unter .NET Framework (und Mono) die Start-Assembly,
        /// nicht der Laufzeitprozess.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(ProcessStartInfo info)
    {
        /// <summary>Die Argumente einzeln; jedes geht, nach Windows-Regeln in Anführungszeichen,
        /// an Arguments.</summary>
        public Collection<string> ArgumentList => new Argumente(info);
    }

    extension(FolderBrowserDialog d)
    {
        /// <summary>.NET Framework zeigt die Beschreibung im Dialog, nie als Titel.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        /// <summary>Der Startordner: unter .NET Framework der vorgewählte Ordner.</summary>
        public string InitialDirectory { get => d.SelectedPath; set => d.SelectedPath = value; }
    }

    private sealed class Argumente(ProcessStartInfo info) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            // Ein Auflister «ArgumentList = { … }» holt die Liste für jedes Element neu: anhängen,
            // nicht ersetzen.
            info.Arguments = string.IsNullOrEmpty(info.Arguments) ? Zitat(item) : info.Arguments + " " + Zitat(item);
        }

        private static string Zitat(string a) =>
            a != "" && !a.Any(c => c is ' ' or '\t' or '"') ? a : "\"" + a.Replace("\"", "\\\"") + "\"";
    }
}
