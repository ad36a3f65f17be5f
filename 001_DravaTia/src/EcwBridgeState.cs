/*
 * Keeps a factory-made source string that Rotate swaps for a fresh one, using Volatile reads and
 * writes so other threads see each replacement; RecoveryGate lets only one holder in at a time.
 */
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class EcwBridgeState
{
    private readonly Func<string> createSource;
    private string source;

    internal SemaphoreSlim RecoveryGate { get; } = new(1, 1);

    internal EcwBridgeState(Func<string> createSource)
    {
        this.createSource = createSource;
        source = createSource();
    }

    internal string Source => Volatile.Read(ref source);

    internal string Rotate()
    {
        var replacement = createSource();
        Volatile.Write(ref source, replacement);
        return replacement;
    }
}
