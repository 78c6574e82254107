// Ersatz für WebView2: die Zusatzobjekte einer Nachricht (hier die Dateien).
using System.Collections;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2ObjectCollectionView : IReadOnlyList<object>
{
    private readonly List<object> objekte;

    internal CoreWebView2ObjectCollectionView(IEnumerable<object> objekte) => this.objekte = objekte.ToList();

    public int Count => objekte.Count;
    public object this[int index] => objekte[index];
    public IEnumerator<object> GetEnumerator() => objekte.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
