// Ersatz für WebView2: die Verbindung zu chromium über das DevTools-Protokoll (JSON über
// WebSocket). Befehle gehen in der Reihenfolge ihres Aufrufs hinaus; die Antworten kommen über
// ihre id zurück, Ereignisse ohne id gehen an Ereignis (im Empfangsfaden).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Microsoft.Web.WebView2.Core;

internal sealed class DevTools : IDisposable
{
    private readonly ClientWebSocket ws = new();
    private readonly BlockingCollection<string> ausgang = new();
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> offen = new();
    private long naechste;

    /// <summary>Ein Ereignis von chromium: Methode und Parameter.</summary>
    public event Action<string, JsonObject>? Ereignis;

    public static async Task<DevTools> Verbinden(string adresse)
    {
        var d = new DevTools();
        await d.ws.ConnectAsync(new Uri(adresse), CancellationToken.None).ConfigureAwait(false);
        new Thread(d.Senden) { IsBackground = true, Name = "DevTools senden" }.Start();
        new Thread(d.Empfangen) { IsBackground = true, Name = "DevTools empfangen" }.Start();
        return d;
    }

    /// <summary>Einen Befehl schicken; die Aufgabe endet mit dem Ergebnis oder dem Fehler von chromium.</summary>
    public Task<JsonObject> Aufruf(string methode, JsonObject? parameter = null)
    {
        var id = Interlocked.Increment(ref naechste);
        var warten = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        offen[id] = warten;
        try
        {
            ausgang.Add(new JsonObject { ["id"] = id, ["method"] = methode, ["params"] = parameter ?? new JsonObject() }.ToJsonString());
        }
        catch (Exception ex)
        {
            offen.TryRemove(id, out _);
            warten.TrySetException(ex);
        }
        return warten.Task;
    }

    private void Senden()
    {
        try
        {
            foreach (var text in ausgang.GetConsumingEnumerable())
                ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None)
                  .GetAwaiter().GetResult();
        }
        catch { Abbrechen(); }
    }

    private void Empfangen()
    {
        var puffer = new byte[1 << 16];
        var nachricht = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = ws.ReceiveAsync(new ArraySegment<byte>(puffer), CancellationToken.None).GetAwaiter().GetResult();
                if (r.MessageType == WebSocketMessageType.Close) break;
                nachricht.Write(puffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(nachricht.GetBuffer(), 0, (int)nachricht.Length);
                nachricht.SetLength(0);
                if (JsonNode.Parse(text) is not JsonObject j) continue;
                if (j["id"] is JsonNode idWert)
                {
                    if (!offen.TryRemove((long)idWert, out var warten)) continue;
                    if (j["error"] is JsonObject fehler) warten.TrySetException(new InvalidOperationException((string?)fehler["message"] ?? "DevTools-Fehler"));
                    else warten.TrySetResult(j["result"] as JsonObject ?? new JsonObject());
                }
                else
                {
                    try { Ereignis?.Invoke((string?)j["method"] ?? "", j["params"] as JsonObject ?? new JsonObject()); }
                    catch { }
                }
            }
        }
        catch { }
        Abbrechen();
    }

    /// <summary>Die Verbindung ist weg: wartende Befehle enden mit einem Fehler.</summary>
    private void Abbrechen()
    {
        ausgang.CompleteAdding();
        foreach (var id in offen.Keys)
            if (offen.TryRemove(id, out var warten))
                warten.TrySetException(new InvalidOperationException("Die Verbindung zu chromium ist getrennt."));
    }

    public void Dispose()
    {
        try { ausgang.CompleteAdding(); } catch { }
        try { ws.Abort(); } catch { }
        ws.Dispose();
    }
}
