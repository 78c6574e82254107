/*
 * Holds the data types the partition engine shares: a parsed partition table with its entries, a
 * persisted progress record for moving a partition, the device interface all reads and writes go
 * through, and a progress callback. Eintrag derives its length, display name and growth
 * eligibility from its stored fields. Protokoll saves and reloads its state as a JSON file in
 * ProtokollOrdner keyed by Kennung, paired with a ".block" data file under the same key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace TallaNex.Kern
{
    public static partial class Engine
    {
        /// <summary>
        /// The public fields describe the table as a whole, and the internal fields keep its raw
        /// buffers and positions alongside them.
        /// </summary>
        public sealed class Tabelle
        {
            public string Stil = "";
            public int Sektor;
            public long ErsteLba;
            public long LetzteLba;
            public List<Eintrag> Eintraege = new();
            public bool HatLogische;

            internal byte[] Mbr = Array.Empty<byte>();
            internal long FeldLba;
            internal long ZweitKopfLba;
            internal byte[] Kopf = Array.Empty<byte>();
            internal byte[] Feld = Array.Empty<byte>();
            internal int EintragGroesse;
            internal int Anzahl;
        }

        public sealed class Eintrag
        {
            public int Platz;
            public long Start;
            public long Ende;
            public string Name = "";
            public byte MbrTyp;
            public bool Aktiv;
            public Guid TypGuid;
            public Guid Id;
            public ulong Attribute;
            public bool Logisch;
            public long EbrLba;

            /// <summary>
            /// Ende is inclusive, so Start 2048 and Ende 4095 give a length of 2048.
            /// </summary>
            public long Laenge => Ende - Start + 1;
            /// <summary>
            /// These three MBR type codes mark a container for logical drives rather than a data
            /// partition.
            /// </summary>
            public bool Erweitert => MbrTyp is 0x05 or 0x0F or 0x85;

            /// <summary>
            /// Die Nummer, unter der eine Auswahl (PlatteKopieren) die Partition nennt: ihr
            /// Startsektor, der sie auf der Platte eindeutig bestimmt – auch ein logisches
            /// Laufwerk, das keinen Platz in der Tabelle hat.
            /// </summary>
            public long Nummer => Start;

            /// <summary>
            /// Darf beim Kopieren auf eine größere Platte wachsen: eine Basisdaten-Partition
            /// (GPT) oder eine NTFS/exFAT-Partition (MBR 0x07), deren Dateisystem Windows
            /// danach erweitern kann.
            /// </summary>
            public bool Wachsen => TypGuid == GDaten || (TypGuid == Guid.Empty && MbrTyp == 0x07);

            /// <summary>Kurzname für die Anzeige: der GPT-Name, sonst die Art der Partition.</summary>
            public string Kurzname()
            {
                // The checks run in order: a non-empty name wins, then the type GUID, then the MBR
                // type. An unknown GUID is shown as its string form, and " (logisch)" is appended
                // only on the MBR path. For example, MbrTyp 0x0C on a logical drive yields "FAT32
                // (logisch)", and an unknown 0xA5 yields "Typ A5".
                if (Name != "") return Name;
                if (TypGuid != Guid.Empty)
                    return TypGuid == GEfi ? "EFI" : TypGuid == GMsr ? "MSR" : TypGuid == GWieder ? "Wiederherstellung"
                        : TypGuid == GDaten ? "Daten" : TypGuid == GLinux ? "Linux" : TypGuid == GSwap ? "Linux-Swap"
                        : TypGuid == GLdmMeta || TypGuid == GLdmDaten ? "Dynamisch" : TypGuid.ToString();
                return MbrTyp switch
                {
                    0x07 => "NTFS/exFAT", 0x0B or 0x0C => "FAT32", 0x01 or 0x04 or 0x06 or 0x0E => "FAT",
                    0x27 => "Wiederherstellung", 0xEF => "EFI", 0x83 => "Linux", 0x82 => "Linux-Swap",
                    0x42 => "Dynamisch", 0x05 or 0x0F or 0x85 => "Erweitert", _ => "Typ " + MbrTyp.ToString("X2"),
                } + (Logisch ? " (logisch)" : "");
            }
        }

        public sealed record Ersatz(long StartByte, IGeraet Geraet);

        public sealed record Fund(long Start, long Laenge, string Fs, string Seriennummer, string Name, bool AusKopie);

        private sealed class Protokoll
        {
            public long Alt, Neu, Laenge, Erledigt;
            public string Kennung = "", Phase = "";
            /// <summary>
            /// -1 is the value when nothing is set, and Laden falls back to the same value.
            /// </summary>
            public long Sicherung = -1;
            public int Sektor;

            private static string Datei(string k) => Path.Combine(ProtokollOrdner, "verschieben-" + k + ".json");

            public string DatenDatei => Path.Combine(ProtokollOrdner, "verschieben-" + Kennung + ".block");

            public JsonObject AlsJson() => new()
            {
                ["kennung"] = Kennung, ["phase"] = Phase, ["alt"] = Alt, ["neu"] = Neu,
                ["laenge"] = Laenge, ["erledigt"] = Erledigt, ["sicherung"] = Sicherung, ["sektor"] = Sektor,
            };

            public void Speichern()
            {
                Directory.CreateDirectory(ProtokollOrdner);
                // The record is written to a ".neu" file first and then moved over the target with
                // overwrite. A write that stops partway therefore leaves the previous record under
                // the real name intact.
                var neu = Datei(Kennung) + ".neu";
                SicherSchreiben(neu, Encoding.UTF8.GetBytes(AlsJson().ToJsonString()));
                File.Move(neu, Datei(Kennung), true);
            }

            public static Protokoll? Laden(string k)
            {
                var d = Datei(k);
                if (!File.Exists(d)) return null;
                // alt, neu and laenge are required. A missing phase, erledigt, sicherung or sektor
                // falls back to "kopieren", 0, -1 or 512.
                var j = JsonNode.Parse(File.ReadAllText(d))!.AsObject();
                return new Protokoll
                {
                    Kennung = k, Phase = (string?)j["phase"] ?? "kopieren",
                    Alt = (long)j["alt"]!, Neu = (long)j["neu"]!, Laenge = (long)j["laenge"]!,
                    Erledigt = (long?)j["erledigt"] ?? 0, Sicherung = (long?)j["sicherung"] ?? -1,
                    Sektor = (int?)j["sektor"] ?? 512,
                };
            }

            public void Loeschen()
            {
                // Each delete swallows its own error, so a failure on the JSON record still lets
                // the data file be removed, and neither failure reaches the caller.
                try { File.Delete(Datei(Kennung)); }
                catch { }
                try { File.Delete(DatenDatei); }
                catch { }
            }
        }

        public interface IGeraet : IDisposable
        {
            int Sektor { get; }
            long Groesse { get; }
            void Lesen(long offset, Span<byte> ziel);
            void Schreiben(long offset, ReadOnlySpan<byte> quelle);
            void Sichern();
        }

        /// <summary>
        /// Receives the current phase name together with the amount done and the total.
        /// </summary>
        public delegate void Melder(string phase, long erledigt, long gesamt);
    }
}
