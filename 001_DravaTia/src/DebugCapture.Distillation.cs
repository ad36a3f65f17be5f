using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// The distillation put through Debug. Clicks NAME the controls; request bodies are read
/// into shapes -- what a body is made of, never what it holds.
/// </summary>
internal sealed partial class DebugCapture {
    /// <summary>Whether the node is a string value equal to <paramref name="expected"/>.</summary>
    private static bool IsStringValue(JsonNode node, string expected) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && text == expected;

    /// <summary>
    /// Reads XML into its shape over a DTD-refusing, resolver-free, 20 MB-capped reader.
    /// Always a shape, never the data: every scalar is the type it holds, a repeated element
    /// its element once over -- the count riding along.
    /// </summary>
    internal static JsonNode? XmlShape(string text) {
        // The reader forbids DTDs, resolves nothing external and stops past 20971520 characters
        // (20 MB), so entity expansion or a huge body ends in the catch and returns null rather
        // than hanging or fetching.
        try {
            var settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = 20971520,
            };
            using var reader = XmlReader.Create(new StringReader(text), settings);
            var root = XDocument.Load(reader).Root;
            if (root == null) return null;
            var nodes = 1;
            // The node count starts at 1 because the root itself is counted before its shape is
            // built.
            return new JsonObject { [KeyOf(root.Name.LocalName)] = XmlShapeOf(root, 1, ref nodes) };
        } catch { return null; }  // not XML a machine can read -- the caller says so
    }

    /// <summary>
    /// One element's shape: "string" for one without children or attributes, and otherwise a
    /// mirror of its structure, every child once under its name; a repeated child arrives as
    /// [count, the child's merged shape] (<see cref="Merge"/>). Attributes come first, under
    /// "@"-prefixed names.
    /// </summary>
    private static JsonNode XmlShapeOf(XElement element, int depth, ref int nodes) {
        // Past either cap the subtree becomes the word "cut", which keeps an oversized or deeply
        // nested document from growing an unbounded shape.
        if (++nodes > MaxShapeNodes || depth > MaxShapeDepth) return "cut";
        var children = element.Elements().ToList();
        var attributes = element.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration).ToList();
        if (children.Count == 0 && attributes.Count == 0) return "string";
        var names = new List<string>();
        var values = new List<JsonNode>();
        var allRecords = true; var allLists = true;
        foreach (var group in children.GroupBy(child => child.Name.LocalName)) {
            var same = group.ToList();
            // A repeated group gets its own counter, starting at 1 for the wrapping [count, shape]
            // array, so its merged shape is capped separately from the element's total.
            var count = same.Count > 1 ? 1 : 0;
            // A repeated child sits one level deeper than a single one (3 against 2) because the
            // array around it adds a level to the output.
            JsonNode merged = XmlShapeOf(same[0], depth + (same.Count > 1 ? 3 : 2), ref count);
            foreach (var sibling in same.Skip(1)) {
                // Each further sibling is shaped with a fresh counter; only the merge into the
                // first one is charged to the group's count.
                var siblingNodes = 0;
                merged = Merge(merged, XmlShapeOf(sibling, depth + 3, ref siblingNodes), ref count);
            }
            names.Add(KeyOf(group.Key));
            // Three <item> children become [3, merged shape]; one child stands as its own shape,
            // with no array.
            values.Add(same.Count > 1 ? new JsonArray { same.Count, merged } : merged);
            // Stays true only while every group is a single child that has children or attributes
            // of its own, which is one of the two cases passed to Keyed as uniform.
            allRecords &= same.Count == 1 && (same[0].HasElements || same[0].Attributes()
                .Any(attribute => !attribute.IsNamespaceDeclaration));
            allLists &= same.Count > 1;
        }
        var shape = new JsonObject();
        foreach (var attribute in attributes) {
            var name = KeyOf($"@{attribute.Name.LocalName}");
            if (shape.ContainsKey(name)) continue;
            // When the budget runs out among the attributes, the shape is cut and returned at
            // once, with no children added.
            if (nodes >= MaxShapeNodes) { Cut(shape, ref nodes); return shape; }
            ++nodes; shape[name] = depth + 1 > MaxShapeDepth ? "cut" : "string";
        }
        if (names.Count == 0) return shape;
        // Keyed receives int.MaxValue as its limit, so here only the depth and the node budget
        // bound the children.
        var keyed = (JsonObject)Keyed(names, values, allRecords || allLists, int.MaxValue, depth, ref nodes);
        // an attribute already holding a name keeps it
        foreach (var (name, child) in keyed.ToList()) {
            // Each child node is detached before it is attached to shape; a JsonNode can have only
            // one parent.
            keyed.Remove(name);
            if (!shape.ContainsKey(name)) shape[name] = child;
        }
        return shape;
    }

    /// <summary>
    /// A request body's shape, and the field names of a form body: urlencoded and multipart
    /// bodies by their fields, JSON and XML by their structure, an HTML-escaped XML body once
    /// decoded, and a plain-text body that reads as key=value pairs as a form. Anything else
    /// answers nothing, never a thrown exception.
    /// </summary>
    internal static (JsonNode? shape, List<string>? keys) BodyOf(string contentType, string body) {
        // Empty or whitespace bodies return (null, null) before the content type is looked at.
        if (string.IsNullOrWhiteSpace(body)) return (null, null);
        var mime = (contentType ?? "").ToLowerInvariant();
        if (mime.Contains("x-www-form-urlencoded")) return (FormDataShape(body), FormKeys(body));
        // Multipart bodies give field names only, never a shape.
        if (mime.Contains("multipart/")) return (null, MultipartKeys(contentType, body));
        var trimmed = body.TrimStart();
        // A body that starts with { or [ is tried as JSON whatever its content type says; if it
        // does not parse, the XML and form checks below still run.
        if (mime.Contains("json") || trimmed.StartsWith('{') || trimmed.StartsWith('[')) {
            try {
                // MaxDepth 64 makes deeply nested JSON throw JsonException instead of recursing
                // without bound.
                using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 64 });
                return (Shape(document.RootElement), null);
            } catch (JsonException) { }
        }
        if (mime.Contains("xml") || trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)) {
            return (XmlShape(body), null);
        }
        // A body that starts with &lt; is XML that was HTML-escaped; it is shaped only when
        // decoding yields a leading '<'.
        if (trimmed.StartsWith("&lt;", StringComparison.Ordinal)) {
            var decoded = WebUtility.HtmlDecode(trimmed);
            if (decoded.TrimStart().StartsWith('<')) return (XmlShape(decoded), null);
        }
        // text/plain is read like x-www-form-urlencoded when it carries the key=value shape;
        // any other text ends here
        if (mime.Length == 0 || mime.StartsWith("text/plain", StringComparison.Ordinal)) {
            // A content type that is empty or text/plain is read as a form only when it matches
            // the key=value pattern, and still returns nothing when no FormData field holds
            // readable XML.
            if (PlainForm.IsMatch(trimmed)) {
                var form = FormDataShape(trimmed);
                if (form != null) return (form, FormKeys(trimmed));
            }
        }
        return (null, null);
    }

    /// <summary>
    /// The shape of the XML a form body carries in its FormData field, if any.
    /// </summary>
    private static JsonNode? FormDataShape(string body) {
        foreach (var pair in body.Split('&')) {
            var split = pair.Split('=', 2);
            // Only the FormData field is read; a pair that has no '=' is skipped.
            if (split is not [{ } field, { } escaped] || field != "FormData") continue;
            var unescaped = Unescaped(escaped);
            if (unescaped.TrimStart().StartsWith('<')) {
                var shape = XmlShape(unescaped);
                if (shape != null) return shape;
            }
        }
        return null;
    }

    private static string Unescaped(string value) {
        // '+' becomes a space before unescaping, as form encoding requires; a malformed escape
        // gives "", which the '<' check then rejects.
        try { return Uri.UnescapeDataString(value.Replace('+', ' ')); }
        catch { return ""; }
    }

    /// <summary>
    /// A content type without its parameters, lower-cased -- only when it is one of the
    /// types <see cref="Mime"/> accepts.
    /// </summary>
    internal static string? MimeOf(string? mime) {
        var type = (mime ?? "").Split(';')[0].Trim().ToLowerInvariant();
        return Mime.IsMatch(type) ? type : null;
    }

    /// <summary>
    /// The encrypted address an eCW request carries, if the request is one at all: the value
    /// of the qpqg19 query key, or else the rest of the path after /mobiledoc/encreq/ -- the
    /// two controller endpoints are plain paths.
    /// </summary>
    internal static string? EncryptedPart(Uri url) {
        const string tail = "/mobiledoc/encreq/";
        var at = url.AbsolutePath.IndexOf(tail, StringComparison.Ordinal);
        if (at < 0) return null;
        foreach (var pair in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var split = pair.Split('=', 2);
            // The qpqg19 value wins over the path; a bare qpqg19 with no '=' does not count.
            if (split[0] == "qpqg19" && split.Length == 2) return Unescaped(split[1]);
        }
        var rest = url.AbsolutePath[(at + tail.Length)..];
        return rest is not ("" or "bflcontroller" or "controller") ? Unescaped(rest) : null;
    }

    /// <summary>
    /// AES-CBC decryption, without padding, with each key+iv pair in turn; the first
    /// decryption that reads as a path or a URL is the address.
    /// </summary>
    internal static string? DecryptAddress(string encrypted, IEnumerable<(string Key, string Iv)> keys) {
        byte[] cipher;
        // A '+' may arrive as a space once a query has been decoded, so spaces are turned back
        // before the Base64 is read.
        try { cipher = Convert.FromBase64String(encrypted.Replace(' ', '+')); }
        catch (FormatException) { return null; }
        // With no padding mode, only whole 16-byte blocks are decrypted: 37 bytes decrypt as 32,
        // and anything under 16 bytes returns null.
        var block = cipher.Length - cipher.Length % 16;  // full blocks only
        if (block == 0) return null;
        foreach (var (key, iv) in keys) {
            try {
                var keyBytes = System.Text.Encoding.Latin1.GetBytes(key);
                var ivBytes = System.Text.Encoding.Latin1.GetBytes(iv);
                // A pair is skipped unless its key is 16, 24 or 32 bytes and its IV is 16 bytes
                // after Latin-1 encoding, since AES accepts nothing else.
                if (keyBytes.Length is not (16 or 24 or 32) || ivBytes.Length != 16) continue;
                using var aes = System.Security.Cryptography.Aes.Create();
                aes.Key = keyBytes;
                var plain = System.Text.Encoding.UTF8
                    .GetString(aes.DecryptCbc(cipher.AsSpan(0, block), ivBytes,
                        System.Security.Cryptography.PaddingMode.None))
                    .TrimEnd(' ');
                // A wrong key gives bytes that decode to control characters, so any character
                // below 32 or equal to 127 rejects the pair.
                if (plain.Length == 0 || plain.Any(ch => ch is < (char)32 or (char)127)) continue;
                if (!plain.StartsWith('/') && !plain.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    && !Regex.IsMatch(plain, @"^\.{0,2}/?[\w.\-]+(/|\?|\.jsp|\.go|$)")) continue;
                return plain;
            } catch (System.Security.Cryptography.CryptographicException) { }
        }
        return null;
    }

    /// <summary>
    /// The counterpart of <see cref="DecryptAddress"/>: the path padded with spaces to whole
    /// blocks and encrypted with the pair.
    /// </summary>
    internal static string EncryptForTest(string path, string key, string iv) {
        // Padding always adds at least one space, so a 16-character path grows to 32.
        var padded = path + new string(' ', 16 - path.Length % 16);
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = System.Text.Encoding.Latin1.GetBytes(key);
        return Convert.ToBase64String(aes.EncryptCbc(System.Text.Encoding.UTF8.GetBytes(padded),
            System.Text.Encoding.Latin1.GetBytes(iv), System.Security.Cryptography.PaddingMode.None));
    }

    /// <summary>
    /// Both values are JSON-serialized before they are spliced in, so they reach the script as
    /// quoted string literals.
    /// </summary>
    internal static string Observer(string token, string origin) => $$"""
        ((token, origin) => {
          const w = window;
          const existing = w.__norleviaDebugCapture;
          if (location.origin !== origin) { if (existing) existing.stop(); return []; }
          if (existing && existing.token === token) return existing.drain();
          if (existing) existing.stop();
          const buffer = []; const watched = new WeakSet(); const routes = new WeakMap(); let docs = []; let stopped = false; let drained = Date.now();
          // A page that clicks itself in a loop could fill eCW's memory: past a number, or a
          // size, no clinician reaches between two drains -- a control of thousands of classes
          // clicked in a loop is all size -- counted, and said with the next.
          // Its size as its words' characters, each class a string of its own besides.
          const runaway = 100000, runawayChars = 16 * 1024 * 1024; let lost = 0, chars = 0;
          const keep = (entry) => { let size = 64;
            for (const value of Object.values(entry)) size += Array.isArray(value) ? value.reduce((n, word) => n + String(word).length + 16, 0) : String(value).length;
            if (buffer.length >= runaway || chars + size > runawayChars) { lost++; return; }
            // What was lost before it said before it, at its time: never after what came later.
            if (lost) { buffer.push({ lost, at: entry.at }); chars += 64; lost = 0; }
            chars += size; buffer.push(entry) };
          const record = (event) => { if (stopped) return; if (buffer.length >= runaway) { lost++; return; } try {
            const target = event.target && event.target.closest
              ? event.target.closest('a,button,input,select,textarea,label,[role],[onclick],li,td,th') || event.target : event.target;
            if (!target || !target.tagName) return;
            const doc = target.ownerDocument || document;
            keep({ at: new Date().toISOString(), frame: doc.location ? doc.location.pathname : '',
              tag: target.tagName.toLowerCase(), element_id: target.id || '', name: target.getAttribute('name') || '',
              classes: Array.prototype.slice.call(target.classList || []), role: target.getAttribute('role') || '',
              input_type: target.tagName === 'INPUT' ? (target.type || '') : '' });
          } catch (e) {} };
          // `url`, when an event says where it went: a screen left again before its event is
          // heard is still the one it names -- its path and its route -- not the page's address by then.
          const where = (doc, url) => { try { if (stopped || !doc || !doc.location) return;
            if (/^(about|data|blob|javascript):$/.test(doc.location.protocol || '')) return; // an empty frame is no screen
            let path = doc.location.pathname, hash = String(doc.location.hash || '');
            if (typeof url === 'string') { try { const named = new URL(url, doc.location.href); path = named.pathname; hash = named.hash } catch (e) {} }
            const route = hash.replace(/^#!?/, '').split('?')[0];
            const now = path + '#' + route;
            if (routes.get(doc) === now) return;
            routes.set(doc, now);
            keep({ screen: true, at: new Date().toISOString(), frame: path, route, top: doc === document });
          } catch (e) {} };
          const moved = (event) => { try { where(event.target && event.target.document, event.type === 'hashchange' ? event.newURL : undefined) } catch (e) {} };
          const listen = (doc, on) => { try { const view = doc.defaultView; if (!view || !view.addEventListener) return;
            for (const type of ['hashchange', 'popstate']) on ? view.addEventListener(type, moved, true) : view.removeEventListener(type, moved, true) } catch (e) {} };
          const loaded = (event) => { if (stopped) return; try {
            const frame = event.target;
            if (frame && /^(IFRAME|FRAME)$/.test(frame.tagName || '')) walk(frame.contentDocument);
          } catch (e) {} };
          const walk = (doc) => { try { if (stopped || !doc) return;
            if (!watched.has(doc)) { watched.add(doc); doc.addEventListener('click', record, true); doc.addEventListener('load', loaded, true); listen(doc, true); docs.push(doc); }
            where(doc);
            for (const frame of doc.querySelectorAll('iframe,frame')) { try { walk(frame.contentDocument) } catch (e) {} }
          } catch (e) {} };
          const reachable = () => { const found = new Set(); const visit = (doc) => { try { if (!doc || found.has(doc)) return; found.add(doc);
            for (const frame of doc.querySelectorAll('iframe,frame')) { try { visit(frame.contentDocument) } catch (e) {} } } catch (e) {} };
            visit(document); return found };
          const prune = () => { const now = reachable(); docs = docs.filter((doc) => { if (now.has(doc)) return true;
            try { doc.removeEventListener('click', record, true); doc.removeEventListener('load', loaded, true) } catch (e) {}
            listen(doc, false); watched.delete(doc); return false }) };
          const api = {
            token,
            drain: () => { drained = Date.now(); prune(); walk(document); const out = buffer.splice(0, buffer.length); chars = 0; if (lost) { out.push({ lost }); lost = 0; } return out },
            stop: () => { stopped = true; clearInterval(timer);
              for (const doc of docs) { try { doc.removeEventListener('click', record, true); doc.removeEventListener('load', loaded, true) } catch (e) {} listen(doc, false) }
              docs = []; buffer.length = 0; chars = 0; if (w.__norleviaDebugCapture === api) delete w.__norleviaDebugCapture; return [] },
          };
          const timer = setInterval(() => { if (Date.now() - drained > 15000) { api.stop(); return } prune(); walk(document) }, 2000);
          w.__norleviaDebugCapture = api;
          walk(document);
          return [];
        })(__TOKEN__, __ORIGIN__)
        """.Replace("__TOKEN__", JsonSerializer.Serialize(token)).Replace("__ORIGIN__", JsonSerializer.Serialize(origin));

    /// <summary>
    /// Stops only the observer that holds this token; with another token, or none, it returns an
    /// empty array.
    /// </summary>
    internal static string StopObserver(string token) => $$"""
        (w => w.__norleviaDebugCapture && w.__norleviaDebugCapture.token === {{JsonSerializer.Serialize(token)}} ? w.__norleviaDebugCapture.stop() : [])(window)
        """;
}
