/*
 * Turns one page's DevTools Network events into request records that keep paths, names and shapes
 * but no values. Handle routes each event by its method. Sent keeps only same-origin XHR, Fetch
 * and Document requests and parks each as a Request in the requests table, keyed by requestId. The
 * request leaves the table when Finished runs, when it fails, when a redirect follows it or when
 * it is abandoned, and Say then writes it through the write delegate. The call delegate is the
 * only way back to the browser, and it is used to ask for post data and response bodies. The kept
 * counter mirrors the Kept cost of every parked request, so a removal must go through Take or be
 * followed by a reset, as in Abandon.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class DebugCapture {
    /// <summary>
    /// One page's requests, from the Network events its session hears, written as one
    /// ecw.request each when it ends -- its path, names and shapes, never its values.
    /// </summary>
    internal sealed partial class PageRecorder {
        /// <summary>A body past this many bytes is said as "cut", never read.</summary>
        private const long MaxBody = 10L * 1024 * 1024;

        /// <summary>What the requests still waiting may hold between them.</summary>
        private const long MaxKept = 32L * 1024 * 1024;

        /// <summary>A request this long unanswered on the page's clock is let go.</summary>
        private const double AbandonAfterSeconds = 120;

        /// <summary>
        /// The page's encreq key pairs, as [[key, iv], ...]. Assumed: the page keeps them in
        /// window.encreqKeys; anything else reads as none.
        /// </summary>
        internal const string ReadKeysScript = "(() => { try { const keys = window.encreqKeys; return Array.isArray(keys) ? keys : []; } catch (e) { return []; } })()";

        /// <summary>
        /// These verbs are recorded as they are. Any other method, after upper-casing, is written
        /// as "OTHER", so a made-up verb such as "smith" never reaches a record.
        /// </summary>
        private static readonly HashSet<string> Methods = new(StringComparer.Ordinal) {
            "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS",
        };

        /// <summary>
        /// Compared with a Document request's frameId. Only a match writes the top-level screen
        /// record.
        /// </summary>
        private readonly string targetId;
        /// <summary>
        /// Scheme, host and port of the page, lower-cased when read from text. Sent drops any
        /// request from another origin, and an empty origin drops them all.
        /// </summary>
        private readonly string origin;
        /// <summary>
        /// Receives a record kind and its fields. Every record this class makes goes out through
        /// it.
        /// </summary>
        private readonly Action<string, Dictionary<string, object>> write;
        /// <summary>
        /// Sends a DevTools method with its parameters and returns the result or null. Callers
        /// catch what it throws, so a failed call only costs a body, which is then written as
        /// "cut".
        /// </summary>
        private readonly Func<string, object, Task<JsonElement?>> call;
        /// <summary>
        /// Holds the requests between requestWillBeSent and their end, keyed by the protocol's
        /// requestId with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, Request> requests = new(StringComparer.Ordinal);
        /// <summary>
        /// Sum of the Kept cost of every request in the table, in the rough byte units of Size.
        /// Sent checks it against MaxKept before it keeps names or a body.
        /// </summary>
        private long kept;

        /// <summary>The pairs encrypted addresses are read with; eCW's own pair until the page says others.</summary>
        private List<(string Key, string Iv)> keys = [("0f1e2d3c4b5a6978", "8796a5b4c3d2e1f0")];
        private DateTime keysReadAt = DateTime.MinValue;

        internal PageRecorder(string targetId, string pageUrl, Action<string, Dictionary<string, object>> write,
            Func<string, object, Task<JsonElement?>> call) {
            this.targetId = targetId;
            // The origin is computed once and is readonly, so every later request is compared with
            // the page address given here.
            origin = OriginOf(pageUrl);
            this.write = write;
            this.call = call;
        }

        /// <summary>The requests still waiting for their end.</summary>
        internal int Pending => requests.Count;

        /// <summary>Takes one Network event.</summary>
        internal async Task Handle(string method, JsonElement parameters) {
            // Every case looks the id up. Events for requests that Sent declined to keep find
            // nothing and are ignored.
            var id = Text(parameters, "requestId");
            switch (method) {
                case "Network.requestWillBeSent":
                    await Sent(id, parameters);
                    break;
                case "Network.responseReceived":
                    // A response only annotates a request that is still waiting. Finished later
                    // writes this status and chooses the body shaper by this mime.
                    if (requests.TryGetValue(id, out var answered) && parameters.TryGetProperty("response", out var response)) {
                        answered.Status = Whole(response, "status");
                        answered.Mime = MimeOf(Text(response, "mimeType"));
                    }
                    break;
                case "Network.loadingFinished":
                    // Take removes the request and its cost before the body is fetched, so kept no
                    // longer counts it while Finished awaits.
                    if (Take(id) is { } finished) await Finished(id, finished, parameters);
                    break;
                case "Network.loadingFailed":
                    // A failed load is written with status 0 and its end time, but with no byte
                    // count and no response.
                    if (Take(id) is { } failed) Say(failed, 0, Seconds(parameters), null, null);
                    break;
            }
        }

        /// <summary>Writes every request still waiting, as abandoned.</summary>
        internal void Abandon() {
            // Abandoned records carry no status, duration, bytes or response. Clearing the table
            // and zeroing kept together keeps kept equal to the sum of the waiting costs.
            foreach (var request in requests.Values.ToList()) Say(request, null, null, null, null, abandoned: true);
            requests.Clear();
            kept = 0;
        }

        /// <summary>Says that <paramref name="lost"/> of <paramref name="what"/> went unrecorded, and why.</summary>
        internal void Gap(string what, string reason, long lost, DateTime? at = null) {
            var fields = new Dictionary<string, object> { ["what"] = what, ["reason"] = reason, ["lost"] = lost };
            // "at" is added only when a moment is given, so a gap otherwise carries no time of its
            // own.
            if (at is { } moment) fields["at"] = moment;
            write("ecw.gap", fields);
        }

        private async Task Sent(string id, JsonElement parameters) {
            // This is null when the event has no numeric timestamp. Such a request gets a NaN
            // Start below and is never let go by age.
            var time = Seconds(parameters);
            // A newer request lets go of those older than the bound on the same clock.
            if (time is { } now) {
                // Requests sent at 100, with a new one at 260, are older than 260 − 120 = 140 and
                // are written as abandoned, while one sent at 150 stays. A NaN Start never
                // compares as less. The list is copied because Take changes the table.
                foreach (var (waitingId, waiting) in requests.Where(pair => pair.Value.Start < now - AbandonAfterSeconds).ToList()) {
                    Take(waitingId);
                    Say(waiting, null, null, null, null, abandoned: true);
                }
            }
            // A redirect ends the hop before it under the same id, with the redirect's status.
            if (parameters.TryGetProperty("redirectResponse", out var redirect) && Take(id) is { } hop) {
                Say(hop, Whole(redirect, "status"), time, null, null);
            }
            if (!parameters.TryGetProperty("request", out var request)) return;
            var type = Text(parameters, "type");
            // Only these three resource types are recorded. Scripts, images and all other types
            // stop here.
            if (type is not ("XHR" or "Fetch" or "Document")) return;
            var address = Text(request, "url");
            // An address past what Uri reads is still the page's own; its parts are then read
            // from the text.
            var from = Uri.TryCreate(address, UriKind.Absolute, out var url) ? url.GetLeftPart(UriPartial.Authority) : Parts(address).Origin;
            // The comparison is exact and ordinal, so a different scheme or port counts as another
            // site.
            if (from != origin || origin.Length == 0) return;
            var documentUrl = Text(parameters, "documentURL");
            // A screen is written only for a document in the page's own target frame. Its path is
            // templated from the raw address, even when Address would decrypt that address.
            if (type == "Document" && Text(parameters, "frameId") == targetId) {
                write("ecw.screen", new Dictionary<string, object> { ["frame"] = TemplatePath(url?.AbsolutePath ?? Parts(address).Path), ["top"] = true });
            }
            // Address works from the parsed Uri and the document URL. A text-only address is
            // templated directly and is never marked encrypted.
            var (path, query, encrypted) = url != null ? await Address(url, documentUrl)
                : (TemplatePath(Parts(address).Path), QueryKeys(Parts(address).Query), false);
            var verb = Text(request, "method").ToUpperInvariant();
            // Start is NaN when the event had no timestamp, and Say then leaves out duration_ms.
            var waitingRequest = new Request {
                Method = Methods.Contains(verb) ? verb : "OTHER", Path = path, Frame = TemplatePath(Parts(documentUrl).Path),
                By = IsNorlevia(parameters) ? "norlevia" : "ecw", Type = type.ToLowerInvariant(), Query = query,
                Encrypted = encrypted, Start = time ?? double.NaN, ContentType = Header(request, "Content-Type"),
            };
            // Inline post data is used as it is. Otherwise hasPostData alone says a body exists,
            // and that body must be asked for.
            var posted = request.TryGetProperty("postData", out var postData) && postData.ValueKind == JsonValueKind.String ? postData.GetString() : null;
            waitingRequest.HasPostData = posted != null
                || request.TryGetProperty("hasPostData", out var hasPostData) && hasPostData.ValueKind == JsonValueKind.True;
            // Cost before any body. For a path "/a.jsp", Size gives 2·6 + 24 = 36, and the frame
            // and each query name are counted the same way.
            var cost = Size(path) + Size(waitingRequest.Frame) + query.Sum(Size);
            // A body is fetched and shaped only while the names alone still fit under MaxKept.
            if (kept + cost <= MaxKept && waitingRequest.HasPostData) {
                if (posted == null) {
                    try {
                        // A thrown call is swallowed and leaves posted null, so the body is later
                        // written as "cut".
                        var answer = await call("Network.getRequestPostData", new { requestId = id });
                        posted = answer is { } body && body.TryGetProperty("postData", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
                    } catch { }
                }
                if (posted != null) {
                    waitingRequest.BodyTaken = true;
                    // The bound is on UTF-8 bytes, not characters. 5,242,890 'é' characters are
                    // 10,485,780 bytes, which is past MaxBody.
                    if (Encoding.UTF8.GetByteCount(posted) > MaxBody) waitingRequest.Body = "cut";
                    else (waitingRequest.Body, waitingRequest.Form) = BodyOf(waitingRequest.ContentType ?? "", posted);
                    // Each shape node is charged 48 and each form key its Size, so a body counts
                    // against MaxKept as well.
                    cost += Nodes(waitingRequest.Body) * 48 + (waitingRequest.Form?.Sum(Size) ?? 0);
                }
            }
            // Past the bound on what waiting requests hold, a request keeps no names at all.
            if (kept + cost > MaxKept) {
                waitingRequest.Path = waitingRequest.Frame = "/{cut}";
                waitingRequest.Query = ["{cut}"];
                waitingRequest.Form = null;
                waitingRequest.Body = waitingRequest.HasPostData ? "cut" : null;
                cost = 256;
            }
            // Post data that existed but was never taken, because it was over budget, unreadable
            // or refused, is still shown as "cut".
            if (waitingRequest.HasPostData && !waitingRequest.BodyTaken) waitingRequest.Body = "cut";
            // The same cost is stored on the request and added to kept, so Take subtracts exactly
            // what was added.
            waitingRequest.Kept = cost;
            kept += cost;
            requests[id] = waitingRequest;
        }

        private async Task Finished(string id, Request request, JsonElement parameters) {
            // A missing or non-integer encodedDataLength counts as 0. Only this transfer size
            // decides the early cut.
            var bytes = parameters.TryGetProperty("encodedDataLength", out var length) && length.TryGetInt64(out var count) ? count : 0;
            JsonNode? response = null;
            // A document's HTML is never read.
            if (request.Type != "document") {
                if (bytes > MaxBody) response = "cut";
                else {
                    try {
                        var answer = await call("Network.getResponseBody", new { requestId = id });
                        if (answer is { } body && body.TryGetProperty("body", out var content) && content.ValueKind == JsonValueKind.String) {
                            var text = content.GetString() ?? "";
                            var base64 = body.TryGetProperty("base64Encoded", out var encoded) && encoded.ValueKind == JsonValueKind.True;
                            // Base64 text that does not decode gives null and is cut. Decoded
                            // bytes are read as UTF-8 before shaping.
                            var raw = base64 ? TryBase64(text) : null;
                            // An answer of 5,242,890 'é' characters is 10,485,784 UTF-8 bytes,
                            // above MaxBody's 10,485,760, so it is cut whatever encodedDataLength
                            // said.
                            if (base64 ? raw == null || raw.Length > MaxBody : Encoding.UTF8.GetByteCount(text) > MaxBody) response = "cut";
                            else response = BodyOf(request.Mime ?? "", raw != null ? Encoding.UTF8.GetString(raw) : text).shape;
                        }
                    } catch { response = "cut"; }
                }
            }
            // The status is whatever responseReceived stored, or 0 if no response event arrived.
            Say(request, request.Status, Seconds(parameters), bytes, response);
        }

        private Request? Take(string id) {
            // An unknown id returns null, so callers test the result with `is { }` and otherwise
            // do nothing.
            if (!requests.TryGetValue(id, out var request)) return null;
            requests.Remove(id);
            // Every removal goes through here, so kept stays the sum of the waiting requests'
            // costs.
            kept -= request.Kept;
            return request;
        }

        private void Say(Request request, int? status, double? end, long? bytes, JsonNode? response, bool abandoned = false) {
            var fields = new Dictionary<string, object> {
                ["path"] = request.Path, ["frame"] = request.Frame, ["method"] = request.Method, ["by"] = request.By, ["type"] = request.Type,
            };
            // An abandoned record has no status field at all, while a failed one has status 0.
            if (abandoned) fields["abandoned"] = true;
            else fields["status"] = status ?? 0;
            // A Start of 10.0 and an end of 10.412 give round(0.412 × 1000) = 412 ms.
            if (end is { } finish && !double.IsNaN(request.Start)) fields["duration_ms"] = (long)Math.Round((finish - request.Start) * 1000);
            if (bytes is { } size) fields["bytes"] = size;
            // query and encrypted are always written, so every record carries both, even when the
            // query is empty.
            fields["query"] = request.Query;
            if (request.Form != null) fields["form"] = request.Form;
            if (request.Body != null) fields["body"] = request.Body;
            if (response != null) fields["response"] = response;
            fields["encrypted"] = request.Encrypted;
            write("ecw.request", fields);
        }

        /// <summary>An address's origin, path and query, read from its text.</summary>
        private static (string Origin, string Path, string Query) Parts(string address) {
            var scheme = address.IndexOf("://", StringComparison.Ordinal);
            if (scheme < 0) return ("", "", "");
            var path = address.IndexOfAny(['/', '?', '#'], scheme + 3);
            if (path < 0) path = address.Length;
            // The query starts at the first '?' or '#' after the path, so an address with only a
            // fragment gets an empty query.
            var query = address.IndexOfAny(['?', '#'], path);
            if (query < 0) query = address.Length;
            var fragment = address.IndexOf('#', query);
            if (fragment < 0) fragment = address.Length;
            return (address[..path].ToLowerInvariant(), address[path..query], address[query..fragment]);
        }

        /// <summary>
        /// This is the same rule Sent applies to request addresses, so the page origin and request
        /// origins are compared in one form.
        /// </summary>
        private static string OriginOf(string address) =>
            Uri.TryCreate(address, UriKind.Absolute, out var url) ? url.GetLeftPart(UriPartial.Authority) : Parts(address).Origin;

        private static string? Header(JsonElement request, string name) {
            // Header names match case-insensitively, and the first string value wins. A missing or
            // non-object headers field gives null.
            if (!request.TryGetProperty("headers", out var headers) || headers.ValueKind != JsonValueKind.Object) return null;
            foreach (var header in headers.EnumerateObject()) {
                if (header.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && header.Value.ValueKind == JsonValueKind.String) return header.Value.GetString();
            }
            return null;
        }

        /// <summary>
        /// The event's timestamp in seconds, or null when it is missing or not a number.
        /// </summary>
        private static double? Seconds(JsonElement parameters) =>
            parameters.TryGetProperty("timestamp", out var time) && time.ValueKind == JsonValueKind.Number ? time.GetDouble() : null;

        /// <summary>
        /// Returns 0 when the field is missing or not a 32-bit integer, so an unreadable status is
        /// written like that of a failed load.
        /// </summary>
        private static int Whole(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;

        /// <summary>Roughly what a kept string weighs.</summary>
        private static long Size(string text) => 2L * text.Length + 24;
    }
}
