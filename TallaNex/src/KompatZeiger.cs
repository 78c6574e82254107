// Nur für net48: unter .NET ist IntPtr eine Zahl (Message.WParam == 1), .NET Framework vergleicht
// IntPtr nur mit IntPtr. Eigene Klasse, weil ein Erweiterungsblock für IntPtr neben dem für nint
// in Kompat nicht stehen darf.
namespace TallaNex;

internal static class KompatZeiger
{
    extension(IntPtr)
    {
        public static bool operator ==(IntPtr a, int b) => (nint)a == b;
        public static bool operator !=(IntPtr a, int b) => (nint)a != b;
    }
}
