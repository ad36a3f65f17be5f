using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Globalization;
using System.Net.WebSockets;

internal sealed partial class DebugCapture {
    internal sealed partial class PageRecorder {
        private async Task<(string path, List<string> query, bool encrypted)> Address(Uri url, string documentUrl) {
            string? secret = EncryptedPart(url);
            if (secret == null) return (TemplatePath(url.AbsolutePath), QueryKeys(url.Query), false);
            string? plain = DecryptAddress(secret, keys);
            // The page's keys are reread at most once every three seconds, so repeated
            // undecryptable addresses do not each cost a Runtime.evaluate.
            if (plain == null && DateTime.UtcNow - keysReadAt > TimeSpan.FromSeconds(3)) {
                keysReadAt = DateTime.UtcNow;
                JsonElement? read = await call("Runtime.evaluate", new { expression = ReadKeysScript, returnByValue = true });
                if (read is { } response
                    && response.TryGetProperty("result", out var outer)
                    && outer.TryGetProperty("value", out var value)
                    && value.ValueKind == JsonValueKind.Array) {
                    // Only two-element pairs are kept. Null strings become empty and duplicates
                    // are removed before retrying the decryption.
                    keys = value.EnumerateArray().Where(pair => pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() == 2)
                        .Select(pair => (pair[0].GetString() ?? "", pair[1].GetString() ?? "")).Distinct().ToList();
                    plain = DecryptAddress(secret, keys);
                }
            }
            // If the address still cannot be decrypted, it is recorded under a fixed path with no
            // query keys, but still marked as encrypted.
            if (plain == null) return ("/mobiledoc/encreq/{x}", [], true);
            // A rooted or absolute decrypted address resolves against the request URL. A relative
            // one resolves against the document URL when that parses, and otherwise against the
            // request URL.
            Uri? target = plain.StartsWith('/') || plain.Contains("://", StringComparison.Ordinal) || !Uri.TryCreate(documentUrl, UriKind.Absolute, out var referer)
                ? url : referer;
            return Uri.TryCreate(target, plain, out var inner)
                ? (TemplatePath(inner.AbsolutePath), QueryKeys(inner.Query), true) : ("/mobiledoc/encreq/{x}", [], true);
        }

        /// <summary>
        /// The whole raw initiator is searched, so a match anywhere in its stack or URL counts.
        /// </summary>
        private static bool IsNorlevia(JsonElement parameters) {
            return parameters.TryGetProperty("initiator", out var initiator)
                && initiator.GetRawText().Contains("norlevia-cdp-bridge", StringComparison.OrdinalIgnoreCase);
        }
        internal void Clicks(JsonElement drained) {
            if (drained.ValueKind != JsonValueKind.Array) return;
            foreach (JsonElement item in drained.EnumerateArray()) {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A positive "lost" count means the page-side buffer overflowed. This is recorded
                // as a gap, not a click.
                if (item.TryGetProperty("lost", out var lost) && lost.TryGetInt64(out long overflowed) && overflowed > 0) {
                    Gap("events", "page_buffer", overflowed, Seen(item)); continue;
                }
                // Screen changes carry "screen": true. "top" is true only when the JSON value is
                // literally true.
                if (item.TryGetProperty("screen", out var screen) && screen.ValueKind == JsonValueKind.True) {
                    Dictionary<string, object?> value = new() { ["frame"] = TemplatePath(Text(item, "frame")),
                        ["top"] = item.TryGetProperty("top", out var top) && top.ValueKind == JsonValueKind.True };
                    string route = Text(item, "route");
                    if (route.Length > 0) value["route"] = TemplatePath(route);
                    if (Seen(item) is { } shownAt) value["at"] = shownAt;
                    write("ecw.screen", value); continue;
                }
                Dictionary<string, object?> fields = new() { ["frame"] = TemplatePath(Text(item, "frame")) };
                string? tag = TagOf(Text(item, "tag"));
                if (tag != null) fields["tag"] = tag;
                foreach (string field in new[] { "role", "input_type" }) {
                    string? word = VocabularyWord(Text(item, field));
                    if (word != null) fields[field] = word;
                }
                foreach (string field in new[] { "element_id", "name" }) {
                    string? safe = Token(Text(item, field));
                    if (safe != null) fields[field] = safe;
                }
                if (Seen(item) is { } clickedAt) fields["at"] = clickedAt;
                // Class names are filtered through Token and deduplicated. An empty result omits
                // the field.
                if (item.TryGetProperty("classes", out var classes) && classes.ValueKind == JsonValueKind.Array) {
                    var names = classes.EnumerateArray().Select(c => Token(c.ValueKind == JsonValueKind.String ? c.GetString() : null))
                        .OfType<string>().Distinct(StringComparer.Ordinal).ToList();
                    if (names.Count > 0) fields["classes"] = names;
                }
                // A click whose tag TagOf rejects is not written at all, even if other fields were
                // collected.
                if (fields.ContainsKey("tag")) write("ecw.click", fields);
            }
        }

        /// <summary>
        /// A missing or unparseable "at" gives null. Times without a zone are read as UTC.
        /// </summary>
        private static DateTime? Seen(JsonElement drained)
            => DateTime.TryParse(Text(drained, "at"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var moment) ? moment : null;
        /// <summary>
        /// Anything that is not a string property of an object reads as an empty string.
        /// </summary>
        private static string Text(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        private static byte[]? TryBase64(string text) { try { return Convert.FromBase64String(text); } catch (FormatException) { return null; } }

        private sealed class Request {
            internal required string Method; internal required string Path; internal required string Frame;
            internal required string By; internal required string Type; internal required List<string> Query; internal required bool Encrypted;
            internal required double Start; internal string? ContentType; internal JsonNode? Body; internal List<string>? Form;
            internal bool HasPostData, BodyTaken; internal long Kept; internal int Status; internal string? Mime;
        }
    }

    private sealed class Session {
        private readonly DebugCapture owner;
        private readonly string targetId;
        private readonly Uri endpoint;
        private readonly string token;
        private readonly string origin;
        internal string Recording { get; }
        internal long Epoch { get; }
        private readonly CancellationTokenSource stopping = new();
        private readonly CancellationTokenSource handled = new();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<JsonElement?>> pending = new();
        private readonly SemaphoreSlim sending = new(1, 1);
        private readonly PageRecorder recorder;
        private readonly Channel<(string method, JsonElement parameters, long bytes)> events;
        private readonly object dropGate = new();
        private long droppedEvents;
        private DateTime? droppedSince;
        internal const long MaxQueuedBytes = 64L * 1024 * 1024;
        private long queuedBytes;
        private ClientWebSocket? socket;
        private int nextId;
        private volatile bool ending;

        internal Session(DebugCapture owner, string targetId, string pageUrl, Uri endpoint, string recording, long epoch) {
            token = Guid.NewGuid().ToString("N");
            this.owner = owner;
            this.targetId = targetId;
            this.endpoint = endpoint;
            Recording = recording;
            Epoch = epoch;
            // An unparseable page URL gives an empty origin for the observer.
            origin = Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri? page) ? page.GetLeftPart(UriPartial.Authority) : "";
            recorder = new PageRecorder(targetId, pageUrl, (kind, fields) => owner.Write(kind, fields, recording, epoch), Call);
            // The channel is bounded both by item count (5000) and by MaxQueuedBytes. A single
            // reader matches the one handling task.
            events = Channel.CreateBounded<(string method, JsonElement parameters, long bytes)>(new BoundedChannelOptions(5000) {
                SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite
            }, dropped => { Dropped(); Interlocked.Add(ref queuedBytes, -dropped.bytes); });
        }

        private void Dropped() {
            lock (dropGate) {
                droppedSince ??= DateTime.UtcNow;
                droppedEvents++;
            }
        }

        /// Records the events discarded since the last call as one gap line.
        /// The channel callback is synchronous and cannot append a gap line itself.
        private void SayDropped() {
            long count;
            DateTime? since;
            // The count and start time are taken and reset together under the lock. A drop
            // arriving between them is then neither lost nor reported twice.
            lock (dropGate) { count = droppedEvents; since = droppedSince; droppedEvents = 0; droppedSince = null; }
            if (count > 0) recorder.Gap("events", "queue_full", count, since);
        }
        internal void Start() => _ = Task.Run(Run);
        internal void Stop() {
            // The observer is asked to stop over the still-open socket before stopping is
            // cancelled. Cancelling first would make that Call return null without sending.
            if (stopping.IsCancellationRequested) return;
            // Setting ending stops the poll loop from starting another drain while the stop script
            // is in flight.
            ending = true;
            ClientWebSocket? open = socket;
            _ = Task.Run(async () => {
                try { if (open?.State == WebSocketState.Open) await Call("Runtime.evaluate", new { expression = StopObserver(token), returnByValue = true }); }
                catch { }
                stopping.Cancel();
                try { open?.Abort(); } catch { }
            });
        }

        private async Task Run() {
            Task? handling = null;
            try {
                socket = new ClientWebSocket();
                using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token)) {
                    connecting.CancelAfter(ConnectTimeout);
                    await socket.ConnectAsync(endpoint, connecting.Token);
                }
                Task read = Task.Run(Receive);
                handling = Task.Run(async () => {
                    while (await events.Reader.WaitToReadAsync(handled.Token)) {
                        while (!handled.IsCancellationRequested && events.Reader.TryRead(out (string method, JsonElement parameters, long bytes) received)) {
                            Interlocked.Add(ref queuedBytes, -received.bytes);
                            try { await recorder.Handle(received.method, received.parameters); } catch { }
                            // Gaps are reported between handled events, so a gap line lands close
                            // to where the loss happened in the output.
                            SayDropped();
                        }
                    }
                });
                JsonElement? network = await Call("Network.enable",
                    new { maxTotalBufferSize = 30L * 1024 * 1024, maxResourceBufferSize = 10L * 1024 * 1024, maxPostDataSize = 2 * 1024 * 1024 });
                // A null result means an error reply, a timeout or a closed socket. The session is
                // then treated as failed.
                if (network == null) throw new InvalidOperationException("The page did not enable its Network domain.");
                // Polling ends on Stop, on cancellation, or when the read loop finishes because
                // the socket closed.
                while (!stopping.IsCancellationRequested && !read.IsCompleted && !ending) {
                    JsonElement? drained = await Call("Runtime.evaluate", new { expression = Observer(token, origin), returnByValue = true });
                    if (drained is { } collected
                        && collected.TryGetProperty("result", out var collectedResult)
                        && collectedResult.TryGetProperty("value", out var timeline))
                        recorder.Clicks(timeline);
                    // One observer drain every two seconds. The delay is cancelled by stopping,
                    // which exits through the OperationCanceledException handler.
                    await Task.Delay(TimeSpan.FromSeconds(2), stopping.Token);
                }
                // If the read loop faulted while not stopping, the session ends quietly. The
                // finally block still records gaps and abandons requests.
                try { await read; } catch (Exception) when (!stopping.IsCancellationRequested) { return; }
            } catch (OperationCanceledException) when (stopping.IsCancellationRequested) {
                return;
            } catch (Exception error) when (!stopping.IsCancellationRequested) {
                LauncherLog.Event("app.debug_capture", "failed", new { stage = "cdp_connect", category = LauncherLog.CategoryOf(error) });
                return;
            } finally {
                events.Writer.TryComplete();
                // Callers still awaiting a reply get null rather than waiting out their ten-second
                // timeout.
                foreach (TaskCompletionSource<JsonElement?> waiting in pending.Values) waiting.TrySetResult(null);
                try { socket?.Dispose(); } catch { }
                if (handling != null) {
                    // The handler gets up to ten seconds to drain what is queued. After that it is
                    // cancelled, and the following await only waits for it to stop.
                    try { await handling.WaitAsync(TimeSpan.FromSeconds(10)); }
                    catch (TimeoutException) { handled.Cancel(); }
                    catch { }
                    try { await handling; } catch { }
                }
                long queued = 0;
                // Whatever the handler never reached is counted and its bytes are released, so the
                // session_end gap reports the exact number left.
                while (events.Reader.TryRead(out var received)) { queued++; Interlocked.Add(ref queuedBytes, -received.bytes); }
                SayDropped();
                // Events still queued when the session ended are recorded as a gap.
                if (queued > 0) recorder.Gap("events", "session_end", queued);
                // Finalise the requests still in flight so they are not lost when
                // the window closes or the connection drops.
                recorder.Abandon();
                // The entry is removed only if it still maps to this session. A newer session
                // already registered for the same target stays in place.
                owner.sessions.TryRemove(new KeyValuePair<string, Session>(targetId, this));
            }
        }

        private async Task Receive() {
            byte[] chunk = new byte[64 * 1024];
            using var message = new MemoryStream();
            bool tooBig = false;
            while (socket is { State: WebSocketState.Open } && !stopping.IsCancellationRequested) {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), stopping.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(chunk, 0, result.Count);
                // A fragmented message is accumulated until EndOfMessage.
                if (!result.EndOfMessage) {
                    // Discard instead of buffering without limit. The end of the
                    // message still has to be read or the stream falls out of step.
                    if (message.Length > MaxQueuedBytes) { message.SetLength(0); tooBig = true; }
                    continue;
                }
                long length = message.Length;
                JsonElement root;
                // An oversized message takes the same path as bad JSON: the buffer is reset and
                // the message is counted as a dropped event. Clone keeps the element valid after
                // the document is disposed.
                try { if (tooBig) throw new JsonException(); using var document = JsonDocument.Parse(message.ToArray()); root = document.RootElement.Clone(); }
                catch (JsonException) { message.SetLength(0); tooBig = false; Dropped(); continue; }
                message.SetLength(0);
                // Only command replies carry an id. A reply whose caller already timed out finds
                // no pending entry and is ignored.
                if (root.TryGetProperty("id", out var id) && id.TryGetInt32(out int commandId)) {
                    if (pending.TryRemove(commandId, out var waiting))
                        waiting.TrySetResult(root.TryGetProperty("result", out var commandResult) ? commandResult : null);
                    continue;
                }
                if (!root.TryGetProperty("method", out var methodElement)) continue;
                string? method = methodElement.GetString();
                if (method == null || !root.TryGetProperty("params", out var parameters)) continue;
                // Each event is charged its raw message length against the MaxQueuedBytes budget
                // before it is queued. Once queued bytes plus this message would pass 64 MiB, the
                // event is counted as dropped instead, so a slow handler cannot make memory grow
                // without bound.
                if (Interlocked.Read(ref queuedBytes) + length > MaxQueuedBytes) {
                    // Once the writer is more than this far behind, new events are
                    // dropped and recorded as a gap rather than held in memory.
                    Dropped();
                    continue;
                }
                Interlocked.Add(ref queuedBytes, length);
                // With DropWrite, a full channel still accepts the write and routes the item to
                // the drop callback, which returns its bytes. TryWrite fails only after the writer
                // is completed, so the charge is taken back here.
                if (!events.Writer.TryWrite((method, parameters, length))) Interlocked.Add(ref queuedBytes, -length);
            }
        }

        private async Task<JsonElement?> Call(string method, object? parameters) {
            ClientWebSocket? open = socket;
            if (open == null || open.State != WebSocketState.Open) return null;
            int id = Interlocked.Increment(ref nextId);
            // Continuations run asynchronously so the receive loop does not run the caller's code
            // inline and stall reading.
            var answer = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The reply slot is registered before sending, so an answer that arrives before
            // SendAsync returns still finds its waiter.
            pending[id] = answer;
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters });
            // A WebSocket allows one send at a time. Calls from the poll loop, the recorder and
            // Stop are serialised here.
            await sending.WaitAsync(stopping.Token);
            try { await open.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, stopping.Token); }
            finally { sending.Release(); }
            // If there is no answer within ten seconds, or stopping is cancelled, the Delay task
            // completes first and the result is null. WhenAny does not throw for a cancelled task.
            Task done = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(10), stopping.Token));
            pending.TryRemove(id, out _);
            return done == answer.Task ? answer.Task.Result : null;
        }
    }

    internal sealed class FakeDebuggingPeer : IDisposable {
        private int clicked;
        private readonly bool refuseNetwork;
        private readonly System.Net.Sockets.TcpListener listener = new(System.Net.IPAddress.Loopback, 0);
        private readonly CancellationTokenSource stopping = new();
        internal System.Collections.Concurrent.ConcurrentQueue<string> Methods { get; } = new();
        internal FakeDebuggingPeer(bool refuseNetwork = false) {
            this.refuseNetwork = refuseNetwork;
            listener.Start();
            _ = Task.Run(async () => {
                while (!stopping.IsCancellationRequested) {
                    System.Net.Sockets.TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(stopping.Token); }
                    catch { break; }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }
        internal string Address(string id) => $"ws://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/devtools/page/{id}";
        private async Task Serve(System.Net.Sockets.TcpClient client) {
            using var _ = client;
            var stream = client.GetStream();
            try {
                var head = new System.Text.StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await stream.ReadAsync(one, stopping.Token) == 1) head.Append((char)one[0]);
                string key = System.Text.RegularExpressions.Regex.Match(head.ToString(), "Sec-WebSocket-Key: (\\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
                // The accept value follows the WebSocket handshake rule: SHA-1 of the key plus the
                // fixed protocol GUID, in Base64.
                string accept = Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                    "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"), stopping.Token);
                while (!stopping.IsCancellationRequested) {
                    string? text = await ReadMessage(stream);
                    if (text == null) return;
                    using var message = JsonDocument.Parse(text);
                    int id = message.RootElement.GetProperty("id").GetInt32();
                    string method = message.RootElement.GetProperty("method").GetString() ?? "";
                    Methods.Enqueue(method);
                    // Refusing with an error reply gives Network.enable no "result", which makes
                    // the session fail.
                    if (refuseNetwork && method == "Network.enable") {
                        await Send(stream, "{\"id\":" + id + ",\"error\":{\"code\":-32000,\"message\":\"refused\"}}"); continue;
                    }
                    string result = method switch {
                        "Network.getResponseBody" => "{\"body\":\"{\\\"rows\\\":[{\\\"id\\\":7654321}]}\",\"base64Encoded\":false}",
                        "Runtime.evaluate" => Interlocked.CompareExchange(ref clicked, 1, 0) == 0
                            ? "{\"result\":{\"type\":\"object\",\"value\":[{\"at\":\"2026-10-22T03:00:00.000Z\",\"frame\":\"/mobiledoc/jsp/webemr/rx/12345/a.jsp\",\"tag\":\"BUTTON\",\"element_id\":\"btnSave77\",\"name\":\"\",\"classes\":[\"btn\"],\"role\":\"7654321\",\"input_type\":\"\"}]}}"
                            : "{\"result\":{\"type\":\"object\",\"value\":[]}}",
                        _ => "{}"
                    };
                    await Send(stream, "{\"id\":" + id + ",\"result\":" + result + "}");
                    // Once the Network domain is enabled, one request that completes and one that
                    // fails are pushed as events.
                    if (method == "Network.enable") {
                        await Send(stream, "{\"method\":\"Network.requestWillBeSent\",\"params\":{\"requestId\":\"R1\",\"type\":\"XHR\",\"timestamp\":1.0,\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/index.jsp\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/jsp/webemr/getRx.jsp?PatientId=7654321\",\"method\":\"GET\"}}}");
                        await Send(stream, "{\"method\":\"Network.responseReceived\",\"params\":{\"requestId\":\"R1\",\"response\":{\"status\":200,\"mimeType\":\"application/json\"}}}");
                        await Send(stream, "{\"method\":\"Network.loadingFinished\",\"params\":{\"requestId\":\"R1\",\"timestamp\":1.2,\"encodedDataLength\":40}}");
                        // A save that fails.
                        await Send(stream, "{\"method\":\"Network.requestWillBeSent\",\"params\":{\"requestId\":\"R2\",\"type\":\"Fetch\",\"timestamp\":2.0,\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/index.jsp\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/jsp/webemr/save.jsp\",\"method\":\"POST\"}}}");
                        await Send(stream, "{\"method\":\"Network.loadingFailed\",\"params\":{\"requestId\":\"R2\",\"timestamp\":2.5}}");
                    }
                }
            } catch { }
        }
        private async Task<string?> ReadMessage(System.Net.Sockets.NetworkStream stream) {
            byte[] header = new byte[2];
            if (!await Fill(stream, header)) return null;
            // Opcode 8 is a close frame and ends serving.
            if ((header[0] & 0x0f) == 8) return null;
            long length = header[1] & 0x7f;
            if (length == 126) { var more = new byte[2]; if (!await Fill(stream, more)) return null; length = (more[0] << 8) | more[1]; }
            else if (length == 127) { var more = new byte[8]; if (!await Fill(stream, more)) return null; length = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(more); }
            byte[] mask = new byte[4];
            if ((header[1] & 0x80) != 0 && !await Fill(stream, mask)) return null;
            byte[] payload = new byte[length];
            if (!await Fill(stream, payload)) return null;
            // When the frame is unmasked, the mask stays all zero and the XOR leaves the payload
            // unchanged.
            for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
            return System.Text.Encoding.UTF8.GetString(payload);
        }
        private async Task<bool> Fill(System.Net.Sockets.NetworkStream stream, byte[] buffer) {
            int read = 0;
            while (read < buffer.Length) { int count = await stream.ReadAsync(buffer.AsMemory(read), stopping.Token); if (count == 0) return false; read += count; }
            return true;
        }
        private async Task Send(System.Net.Sockets.NetworkStream stream, string text) {
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(text);
            // 0x81 marks a final text frame. The two length forms cover payloads up to 65535
            // bytes.
            byte[] header = payload.Length < 126 ? [0x81, (byte)payload.Length] : [0x81, 126, (byte)(payload.Length >> 8), (byte)payload.Length];
            await stream.WriteAsync(header, stopping.Token); await stream.WriteAsync(payload, stopping.Token);
        }
        /// <summary>
        /// Cancelling stopping ends the accept loop and any reads in progress.
        /// </summary>
        public void Dispose() { stopping.Cancel(); listener.Stop(); }
    }
}
