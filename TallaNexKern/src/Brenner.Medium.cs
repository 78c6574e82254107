/*
 * Describes the disc in an optical drive as keys of a JSON object, using IMAPI v2 objects obtained
 * by name through Neu, and moves the drive tray. MedienInfo checks burning support first, then
 * reads either the drive letter already in o or the recorder's media type, status bits, capacity
 * and write speeds. Auswerfen and Schliessen build a recorder from an id via Rekorder.
 */
using System.Text.Json.Nodes;

namespace TallaNex.Kern;

/// <summary>
/// Inventur der Laufwerke.
/// Ermittelt zu CD/DVD/BD-Laufwerken das eingelegte Medium – über IMAPI v2,
/// das vom System mitgelieferte Brenn-Framework.
/// </summary>
public static partial class Brenner {
  private static void MedienInfo(dynamic rec, JsonObject o)
  {
    // Starting with false means a non-burning drive or an early exception reports no disc.
    o["disc"] = false;
    try
    {
      dynamic daten = Neu("IMAPI2.MsftDiscFormat2Data");
      if (!(bool)daten.IsRecorderSupported(rec))
      {
        o["brennt"] = false;
        return;
      }
      o["brennt"] = true;
      if (!(bool)daten.IsCurrentMediaSupported(rec))
      {
        // Medium nicht beschreibbar: über den Laufwerksbuchstaben lesen
        string buchstabe = (string)o["buchstabe"] ?? "";
        bool nurLesen = false;
        try
        {
          // An empty letter skips DriveInfo, and a DriveInfo exception leaves nurLesen false, so
          // the recorder is asked directly instead.
          nurLesen = buchstabe != "" &&
              new DriveInfo(buchstabe).IsReady;
        }
        catch { }
        o["disc"] = nurLesen;
        o["nurLesen"] = nurLesen;
        if (nurLesen)
        {
          try
          {
            DriveInfo info = new(buchstabe);
            o["medium"] = "Disc";
            o["name2"] = info.VolumeLabel;
            o["belegt"] = info.TotalSize;
          }
          catch { }
        }
        else
          // Medium direkt am Rekorder fragen
          try
          {
            dynamic erase = Neu("IMAPI2.MsftDiscFormat2Erase");
            erase.Recorder = rec;
            int t = erase.CurrentPhysicalMediaType;
            // A type of 0 or below counts as no disc, so disc stays false.
            if (t > 0)
            {
              o["disc"] = true;
              o["medium"] = Medien.GetValueOrDefault(t, "Disc");
              o["typ"] = t;
              o["nichtUnterstuetzt"] = true;
            }
          }
          catch { }
        return;
      }
      daten.Recorder = rec;
      int typ = daten.CurrentPhysicalMediaType;
      int status = daten.CurrentMediaStatus;
      // Any exception outside the inner try blocks ends in the hinweis key, and the keys written
      // before it stay.
      long frei = Convert.ToInt64(daten.FreeSectorsOnMedia);
      long gesamt = Convert.ToInt64(daten.TotalSectorsOnMedia);
      o["disc"] = true;
      o["medium"] = Medien.GetValueOrDefault(typ, "Disc");
      o["typ"] = typ;
      // Status-Bits: 0x2 leer, 0x4 anhängbar, 0x2000 schreibgeschützt, 0x4000 abgeschlossen
      o["leer"] = (status & 0x2) != 0 || (bool)daten.MediaHeuristicallyBlank;
      o["anhaengbar"] = (status & 0x4) != 0;
      o["abgeschlossen"] = (status & 0x4000) != 0;
      o["schreibgeschuetzt"] = (status & 0x2000) != 0;
      // Löschbar: CD-RW, DVD-RW
      o["loeschbar"] = typ is 3 or 10;
      // Ohne Löschen überschreibbar: DVD-RAM, DVD+RW, DVD+RW DL, BD-RE
      o["ueberschreibbar"] = typ is 5 or 7 or 13 or 19;
      // Sectors become bytes at 2048 each, e.g. 1000 free sectors give 2,048,000.
      o["frei"] = frei * 2048; // Bytes
      o["gesamt"] = gesamt * 2048;
      // Schreibgeschwindigkeiten (Sektoren/Sek.) in X: 1x = 75 (CD),
      // 676,5 (DVD), 2195 (Blu-ray) Sektoren/Sek.
      JsonArray tempo = new();
      try
      {
        // Type 17 and above uses the Blu-ray base, 4 to 16 the DVD base, and below 4 the CD base;
        // e.g. 6780 on a DVD gives 10.0x.
        double faktor = typ >= 17 ? 2195.0 : typ >= 4 ? 676.5 : 75.0;
        foreach (object spt in (object[])daten.SupportedWriteSpeeds)
        {
          int s = Convert.ToInt32(spt);
          tempo.Add(new JsonObject { ["wert"] = s, ["x"] = Math.Round(s / faktor, 1) });
        }
      }
      catch { }
      // A failure while reading speeds keeps the entries already collected, possibly none.
      o["tempo"] = tempo;
    }
    catch (Exception e) { o["hinweis"] = e.Message; }
  }

  private static dynamic Rekorder(string id)
  {
    dynamic rec = Neu("IMAPI2.MsftDiscRecorder2");
    rec.InitializeDiscRecorder(id);
    return rec;
  }

  /// <summary>Fährt die Schublade aus.</summary>
  public static void Auswerfen(string id)
  {
    // The recorder is built outside the try, so an id Rekorder cannot open throws to the caller.
    dynamic rec = Rekorder(id);
    try
    {
      rec.EjectMedia();
    }
    catch { }
  }

  /// <summary>Fährt die Schublade ein.</summary>
  public static void Schliessen(string id)
  {
    dynamic rec = Rekorder(id);
    try
    {
      rec.CloseTray();
    }
    catch { }
  }
}
