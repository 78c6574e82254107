/*
 * Builds a JSON array that describes the optical recorders IMAPI2 reports, creating the COM
 * objects by ProgID and reading their properties through late binding. Liste creates the disc
 * master, goes through its recorder ids and initializes one recorder object per id. For each
 * recorder it fills a JSON object with name, drive letter, firmware and capability flags, then
 * passes it to MedienInfo to add media details. A failure on one recorder adds an error entry
 * instead of stopping the list.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>
/// Brenner-Liste und Medienerkennung ueber IMAPI2. Die IMAPIv2-Schnittstellen
/// werden ueber ihre ProgID spaet gebunden (dynamic).
/// </summary>
public static partial class Brenner
{
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateStreamOnFileEx(string datei, uint modus, uint attribute, bool anlegen, nint vorlage, out IStream strom);

    /// <summary>
    /// With throwOnError an unknown ProgID throws instead of returning null, and Liste catches
    /// that.
    /// </summary>
    private static dynamic Neu(string progId) => Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true))!;

    public static JsonArray Liste()
    {
        var liste = new JsonArray();
        dynamic master; dynamic recorder;
        try
        {
            // A creation failure or an unsupported environment returns an empty array.
            master = Neu("IMAPI2.MsftDiscMaster2");
            if (!(bool)master.IsSupportedEnvironment) return liste;
        }
        catch { return liste; }

        foreach (string id in (System.Collections.IEnumerable)master)
        {
            try
            {
                recorder = Neu("IMAPI2.MsftDiscRecorder2");
                recorder.InitializeDiscRecorder(id);
                // The drive letter comes from the first volume path, so "E:\" becomes "E", and it
                // is "" when there are no paths.
                var o = new JsonObject { ["id"] = id, ["name"] = ((string)recorder.VendorId).Trim() + " " + ((string)recorder.ProductId).Trim(),
                    ["buchstabe"] = Enumerable.Cast<string>((object[])recorder.VolumePathNames).Select(x => x.TrimEnd('\\').TrimEnd(':')).FirstOrDefault() ?? "" };

                var name = (string)o["name"];
                bool virtuell = name.StartsWith("Msft Virtual", StringComparison.OrdinalIgnoreCase);
                // Virtual drives without a letter are left out of the result entirely.
                if (virtuell && (string)o["buchstabe"] == "") continue;  // unbelegt: nichts zu kennen lernen
                o["virtuell"] = virtuell;

                try { o["firmware"] = ((string)recorder.ProductRevision).Trim(); } catch { }
                var profile = new HashSet<int>();
                // If firmware or profiles cannot be read, firmware stays absent and the profile
                // set stays empty, so all three flags are false.
                try { foreach (var p in (object[])recorder.SupportedProfiles) profile.Add(Convert.ToInt32(p)); } catch { }
                // A flag is true when any one of its listed values is in the supported set.
                o["kannCd"]  = profile.Overlaps(new[] { 0x9, 0xA });
                o["kannDvd"] = profile.Overlaps(new[] { 0x11, 0x13, 0x14, 0x15, 0x16, 0x1A, 0x1B, 0x2B, 0x12 });
                o["kannBd"]  = profile.Overlaps(new[] { 0x41, 0x42, 0x43 });
                MedienInfo(recorder, o);
                liste.Add(o);
            }
            catch (Exception e)
            {
                // The fallback entry keeps the id so the caller can still match it to a recorder.
                liste.Add(new JsonObject { ["id"] = id, ["name"] = "Brenner", ["fehler"] = e.Message });
            }
        }
        return liste;
    }
}
