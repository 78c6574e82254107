/*
 * Declares a void callback type taking a phase string, two long counts and a JsonObject.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json.Nodes;

namespace TallaNex.Kern
{
    public static partial class Brenner
    {
        public delegate void Melder(string phase, long erledigt, long gesamt, JsonObject extra);
    }
}
