// Additive net48 shims: each fills one .NET Core 2.1-8 API that neither Polyfill 11.4.5 nor any served
// package provides, so the modern call sites compile unchanged. Compiled only for .NET Framework.
// [Embedded] (Microsoft.CodeAnalysis.EmbeddedAttribute, defined by Polyfill when the project sets
// <PolyUseEmbeddedAttribute>true</PolyUseEmbeddedAttribute>) hides these internals from projects that
// see this one through InternalsVisibleTo, so a test project can compile its own copy without clashes.
#if NETFRAMEWORK
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace System.Net.Http
{
    // SocketsHttpHandler is .NET Core 2.1+. On .NET Framework/Mono HttpClientHandler has the same
    // AllowAutoRedirect property, which is all the launcher sets.
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class SocketsHttpHandler : HttpClientHandler { }
}

namespace System.Runtime.CompilerServices
{
    // The C# compiler lowers `array[a..b]` to RuntimeHelpers.GetSubArray (netcoreapp3.0+).
    [Microsoft.CodeAnalysis.Embedded]
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            if (array is null) throw new ArgumentNullException(nameof(array));
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

[Microsoft.CodeAnalysis.Embedded]
internal static class Net48ApiShims
{
    // WebSocket.SendAsync/ReceiveAsync(Memory) overloads (byte[] converts to them on .NET Core).
    public static Task SendAsync(this WebSocket socket, byte[] buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken token)
        => socket.SendAsync(new ArraySegment<byte>(buffer), type, endOfMessage, token);
    public static Task<WebSocketReceiveResult> ReceiveAsync(this WebSocket socket, byte[] buffer, CancellationToken token)
        => socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);

    // ConcurrentDictionary.TryRemove(KeyValuePair) (.NET 5): remove only when key AND value match.
    // .NET Framework's explicit ICollection<KeyValuePair>.Remove does exactly that, atomically.
    public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item) where TKey : notnull
        => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);

    // TcpListener.AcceptTcpClientAsync(CancellationToken) (.NET 6): cancellation stops the listener.
    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using (token.Register(listener.Stop))
        {
            try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception error) when (token.IsCancellationRequested && error is ObjectDisposedException or SocketException or InvalidOperationException)
            { throw new OperationCanceledException(token); }
        }
    }

    // SymmetricAlgorithm.DecryptCbc/EncryptCbc one-shots (.NET 6).
    public static byte[] DecryptCbc(this SymmetricAlgorithm algorithm, ReadOnlySpan<byte> ciphertext, byte[] iv, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
        algorithm.Mode = CipherMode.CBC; algorithm.Padding = paddingMode;
        using var decryptor = algorithm.CreateDecryptor(algorithm.Key, iv);
        var input = ciphertext.ToArray();
        return decryptor.TransformFinalBlock(input, 0, input.Length);
    }
    public static byte[] EncryptCbc(this SymmetricAlgorithm algorithm, byte[] plaintext, byte[] iv, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
        algorithm.Mode = CipherMode.CBC; algorithm.Padding = paddingMode;
        using var encryptor = algorithm.CreateEncryptor(algorithm.Key, iv);
        return encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
    }

    // MemoryExtensions.Count(span, value) (.NET 8).
    public static int Count<T>(this Span<T> span, T value) where T : IEquatable<T> => ((ReadOnlySpan<T>)span).Count(value);
    public static int Count<T>(this ReadOnlySpan<T> span, T value) where T : IEquatable<T>
    {
        var count = 0;
        foreach (var item in span) if (item.Equals(value)) count++;
        return count;
    }

    // nint.Zero / nint.Size: on .NET Framework `nint` is not System.IntPtr for member lookup
    // (no RuntimeFeature.NumericIntPtr), so IntPtr's static members are not visible through it.
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
        public static int Size => IntPtr.Size;
    }
}
#endif
