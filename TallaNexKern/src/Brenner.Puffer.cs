namespace TallaNex.Kern;

public static partial class Brenner
{
    /// <summary>
    /// Wie voll der Schreibpuffer ist, in Prozent (0–100), aus dem Fortschritt, den IMAPI2 beim
    /// Schreiben meldet (UsedSystemBuffer von TotalSystemBuffer). Was sich nicht lesen lässt, ist 0.
    /// </summary>
    internal static int Puffer(dynamic aktion)
    {
        try
        {
            long gesamt = Convert.ToInt64(aktion.TotalSystemBuffer);
            long belegt = Convert.ToInt64(aktion.UsedSystemBuffer);
            return gesamt <= 0 ? 0 : (int)Math.Max(0, Math.Min(100, belegt * 100 / gesamt));
        }
        catch
        {
            return 0;
        }
    }
}
