/*
 * Checks DebugCapture, which turns captured page traffic into shapes of names and types that keep
 * no values. The tests cover body shaping for JSON and XML, the map and cut rules, and the
 * templating of paths, keys and tokens. They also cover PageRecorder, which follows network
 * protocol events by request id and writes one record per finished, redirected or abandoned
 * request. The capture gate writes to a LauncherLog only under the active recording id and an
 * epoch its predicate accepts, and it reports lost records as gap events. Recorders are driven by
 * calling Handle and waiting on it, while the last test attaches to a live debugging peer and
 * polls the log.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public class DebugCaptureTests
{
    /// <summary>
    /// Set turns capture on with this id, while text that is not a GUID in the same place leaves
    /// capture off.
    /// </summary>
    private const string Recording = "0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// A fixed clock makes the log file's name and the entry times predictable.
    /// </summary>
    private static readonly DateTime Now = new(2026, 10, 22, 3, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Parse, Shape and Text in sequence give the text that every shape assertion below compares
    /// against.
    /// </summary>
    private static string Shaped(string json) => DebugCapture.Text(DebugCapture.Shape(DebugCapture.Parse(json)));

    private static void Handle(DebugCapture.PageRecorder recorder, string method, string json) =>
        recorder.Handle(method, DebugCapture.Parse(json)).Wait();

    /// <summary>
    /// A send function that answers nothing, so a recorder built with it never gets a response
    /// body.
    /// </summary>
    private static Task<JsonElement?> Nothing(string method, object parameters) => Task.FromResult<JsonElement?>(null);

    /// <summary>
    /// Reads the logged events from the start of the log, with fixed limits on what is read.
    /// </summary>
    private static List<JsonElement> Events(DebugCapture capture) => capture.Log.Read(null, 200, 49152, 1048576).Events;

    private static void InFolder(Action<string> test)
    {
        // Each test gets its own temporary folder, deleted afterwards. A failed delete is
        // swallowed, so cleanup never hides the test's own result.
        string folder = Path.Combine(Path.GetTempPath(), "debug-capture-tests-" + Guid.NewGuid().ToString("N"));
        try { test(folder); }
        finally { try { Directory.Delete(folder, true); } catch { } }
    }

    [Fact]
    public void AJsonBodyIsItsRecordsAsAMapAndItsListsMerged()
    {
        (JsonNode? shape, List<string>? keys) = DebugCapture.BodyOf("application/json",
            "{\"patients\":{\"Smith\":{\"mrn\":\"7654321\",\"dob\":\"1950-04-12\"},\"Jones\":{\"dob\":\"1961-01-02\",\"mrn\":\"1234567\"},\"Doe\":{\"mrn\":\"1\"},\"Roe\":{}},"
            + "\"notes\":[{\"text\":\"Jane has a cough\"},null,{\"text\":\"x\",\"signed\":true}],\"billing\":{\"a\":1},\"home\":{\"a\":2},\"count\":3}");
        Assert.Null(keys);
        Assert.Equal("{\"patients\":{\"{map}\":[4,{\"mrn\":\"string\",\"dob\":\"string\"}]},\"notes\":[3,{\"text\":\"string\",\"signed\":\"boolean\"}],"
            + "\"billing\":{\"a\":\"number\"},\"home\":{\"a\":\"number\"},\"count\":\"number\"}", DebugCapture.Text(shape));
    }

    [Fact]
    public void AnXmlBodyIsItsElementsAttributesAndRepeats()
    {
        // Attributes become @-prefixed fields, and the four differently named children of patients
        // become a map. The two rx elements, one of them empty, merge into [2, ...], text content
        // is shaped as string, and the XML declaration leaves no trace.
        string xml = "<?xml version=\"1.0\"?><chart id=\"7654321\"><patients><Smith><age>76</age></Smith><Jones><age>61</age></Jones><Doe><age>1</age></Doe><Roe><age>2</age></Roe></patients>"
            + "<rx code=\"E11\"><name>Metformin</name></rx><rx/><note>Jane Doe</note></chart>";
        Assert.Equal("{\"chart\":{\"@id\":\"string\",\"patients\":{\"{map}\":[4,{\"age\":\"string\"}]},\"rx\":[2,{\"@code\":\"string\",\"name\":\"string\"}],\"note\":\"string\"}}",
            DebugCapture.Text(DebugCapture.BodyOf("application/xml", xml).shape));
    }

    [Fact]
    public void AShapePastItsBudgetOrItsDepthIsCutAndKeepsNoName()
    {
        // 300 records with 20 field names each, every index distinct, give 6000 names and overflow
        // the shape budget. The merged record gets a {cut} marker instead of the names, and the
        // text stays under 100000 characters.
        string rows = "[" + string.Join(",", Enumerable.Range(0, 300).Select(i =>
            "{" + string.Join(",", Enumerable.Range(0, 20).Select(j => $"\"f{DebugCapture.Letters(i * 20 + j)}\":1")) + "}")) + "]";
        string wide = Shaped(rows);
        Assert.Contains("\"{cut}\":\"cut\"", wide);
        Assert.True(wide.Length < 100000, "a shape past its budget kept growing: " + wide.Length);

        // At 14, 15 and 16 levels of nesting, the inner record with four named entries is cut
        // instead of shaped, and none of its key names appear.
        foreach (int levels in new[] { 14, 15, 16 })
        {
            string deep = Shaped(string.Concat(Enumerable.Repeat("{\"e\":", levels)) + "{\"Smith\":{\"age\":1},\"Jones\":{\"age\":2},\"Doe\":{\"age\":3},\"Roe\":{\"age\":4}}" + new string('}', levels));
            Assert.DoesNotContain("Smith", deep);
            Assert.Contains("cut", deep);
        }
    }

    [Fact]
    public void TheMapRuleTakesFourLikeRecordsAndNoMixOrFewer()
    {
        // Five like records make a map even when one of them is empty.
        Assert.Equal("{\"{map}\":[5,{\"x\":\"number\"}]}", Shaped("{\"Smith\":{\"x\":1},\"Jones\":{\"x\":2},\"Doe\":{},\"Roe\":{\"x\":4},\"Poe\":{\"x\":5}}"));
        // Arrays of like records count as well: the empty array merges as [0, ...] with the three
        // others, and the map counts 4.
        Assert.Equal("{\"{map}\":[4,[0,{\"x\":\"number\"}]]}", Shaped("{\"Smith\":[],\"Jones\":[{\"x\":1}],\"Doe\":[{\"x\":2}],\"Roe\":[{\"x\":3}]}"));
        // Three records are too few for the map rule, so all three names stay.
        Assert.Equal("{\"billing\":{\"a\":\"number\"},\"shipping\":{\"a\":\"number\"},\"home\":{\"a\":\"number\"}}", Shaped("{\"billing\":{\"a\":1},\"shipping\":{\"a\":1},\"home\":{\"a\":1}}"));
        // A mix of two records, an array and a string is not merged, so the names stay.
        Assert.Contains("\"A\"", Shaped("{\"A\":{\"x\":1},\"B\":{\"x\":1},\"C\":[1],\"D\":\"x\"}"));
        // Keys that are data make a map whatever the values are.
        Assert.Equal("{\"{map}\":[4,\"number\"]}", Shaped("{\"1001\":1,\"1002\":2,\"1003\":3,\"1004\":4}"));
        // Arrays merge unlike items: a number and a record give [2, record].
        Assert.Equal("[2,{\"x\":\"number\"}]", Shaped("[1,{\"x\":1}]"));
        // The order of the items does not change an array's merged shape.
        Assert.Equal(Shaped("[[1],{\"a\":1},\"x\"]"), Shaped("[\"x\",{\"a\":1},[1]]"));
    }

    [Fact]
    public void PathsKeysAndWordsKeepNoValue()
    {
        // Numeric segments become {n}, the GUID becomes {id} and the other text segment becomes
        // {x}. The ;jsessionid parameter, the query and the fragment are dropped, and templating a
        // template changes nothing.
        string path = DebugCapture.TemplatePath("/mobiledoc/emr/api/patient/7654321/notes/0f9e8d7c-6b5a-4f3e-9d2c-0b1a2f3e4d5c/Jane%20Doe;jsessionid=ABC?PatientId=1#top");
        Assert.Equal("/mobiledoc/emr/api/patient/{n}/notes/{id}/{x}", path);
        Assert.Equal(path, DebugCapture.TemplatePath(path));
        // Query keys keep the order in which they first appear, with no duplicates. A key
        // containing a space becomes {key}, and a numeric key becomes {n}.
        Assert.Equal(new[] { "PatientId", "encId", "{key}", "{n}" }, DebugCapture.QueryKeys("?PatientId=7654321&encId=1&Jane+Doe=x&12=3&PatientId=2"));
        // KeyOf replaces data-like keys (an email, a date, letters followed by digits) with {key}
        // and a GUID with {id}. It masks only the leading digit run in E11.9 and leaves plain and
        // namespaced names unchanged.
        Assert.Equal(new[] { "{key}", "{key}", "{key}", "{id}", "E{n}.9", "line1", "soap:Body" },
            new[] { "jane@example.com", "2026-10-22", "pt12345", "a0f9e8d7-c6b5-4af3-a9d2-c0b1a2f3e4d5", "E11.9", "line1", "soap:Body" }.Select(DebugCapture.KeyOf));
        // Token keeps a word with a trailing counter as btnSave{n} and a camel-case name as it is.
        // It gives {id} for random-looking strings, null for text with a space, and row{id} when a
        // long mixed tail follows a word.
        Assert.Equal(new[] { "btnSave{n}", "{id}", "getRxSummaryDetails", null, "row{id}", "{id}" },
            new[] { "btnSave77", "xGhKJmQwZpLsRtUv", "getRxSummaryDetails", "Jane Doe", "row12a0f9e8d7c6b5a4f3", "01ARZ3NDEKTSV4RRFFQ69G5FAV" }.Select(DebugCapture.Token));
        // Multipart keys come only from the name parameter of each part's Content-Disposition
        // header. A name= inside the quoted filename or inside a part body is ignored.
        Assert.Equal(new[] { "file", "note" }, DebugCapture.MultipartKeys("multipart/form-data; boundary=\"b7\"",
            "--b7\r\nContent-Disposition: form-data; name=\"file\"; filename=\"Jane; name=Doe.pdf\"\r\n\r\nJane\r\n--b7\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nsee name=\"Smith\"\r\n--b7--\r\n"));
    }

    [Fact]
    public void ARequestIsWrittenAsItsNamesAndShapes()
    {
        var written = new List<(string Kind, Dictionary<string, object> Fields)>();
        string answer = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"rows\":[{\"name\":\"Jane Doe\"}]}"));
        // The send function answers Network.getResponseBody with a base64-encoded JSON body, which
        // the recorder must decode before shaping it.
        var recorder = new DebugCapture.PageRecorder("T1", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp", (kind, fields) => written.Add((kind, fields)),
            (method, _) => Task.FromResult<JsonElement?>(method == "Network.getResponseBody" ? DebugCapture.Parse("{\"body\":\"" + answer + "\",\"base64Encoded\":true}") : null));
        // The record is written only after loadingFinished, and the frame's numeric folder is
        // templated to {n}.
        Handle(recorder, "Network.requestWillBeSent", "{\"requestId\":\"1\",\"type\":\"Fetch\",\"timestamp\":5.0,\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/rx/12345/rx.jsp\","
            + "\"request\":{\"url\":\"https://ecw.test/mobiledoc/jsp/webemr/save.jsp?PatientId=7654321\",\"method\":\"put\",\"postData\":\"{\\\"note\\\":\\\"Jane Doe\\\"}\",\"headers\":{\"content-type\":\"application/json\"}}}");
        Handle(recorder, "Network.responseReceived", "{\"requestId\":\"1\",\"response\":{\"status\":201,\"mimeType\":\"application/json\"}}");
        Handle(recorder, "Network.loadingFinished", "{\"requestId\":\"1\",\"timestamp\":5.25,\"encodedDataLength\":64}");
        (string kind, Dictionary<string, object> fields) = Assert.Single(written);
        Assert.Equal("ecw.request", kind);
        // The method is upper-cased, duration_ms is (5.25 − 5.0) s = 250, bytes is
        // encodedDataLength, and both body and response are shapes, so no value appears.
        Assert.Equal("{\"path\":\"/mobiledoc/jsp/webemr/save.jsp\",\"frame\":\"/mobiledoc/jsp/webemr/rx/{n}/rx.jsp\",\"method\":\"PUT\",\"by\":\"ecw\",\"type\":\"fetch\",\"status\":201,"
            + "\"duration_ms\":250,\"bytes\":64,\"query\":[\"PatientId\"],\"body\":{\"note\":\"string\"},\"response\":{\"rows\":[1,{\"name\":\"string\"}]},\"encrypted\":false}", JsonSerializer.Serialize(fields));
    }

    [Fact]
    public void AnEncryptedAddressIsReadWithEcwsPairAndAnAnswerPastTenMegabytesIsCutUnread()
    {
        // The address is encrypted with a fixed pair of values, and the recorder must recover the
        // page name and query keys from it.
        string secret = DebugCapture.EncryptForTest("getRx.jsp?EncounterId=282349&PatientId=99001", "0f302ba7fce5c04c", "87829e7e88491879");
        var asked = new List<string>();
        var written = new List<Dictionary<string, object>>();
        var recorder = new DebugCapture.PageRecorder("T1", "https://ecw.test/", (_, fields) => written.Add(fields), (method, parameters) => { asked.Add(method); return Nothing(method, parameters); });
        Handle(recorder, "Network.requestWillBeSent", "{\"requestId\":\"6\",\"type\":\"XHR\",\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/rx/index.jsp\","
            + "\"request\":{\"url\":\"https://ecw.test/mobiledoc/encreq/bflcontroller?qpqg19=" + Uri.EscapeDataString(secret) + "&endq=yes\",\"method\":\"GET\"}}");
        // 10485761 is one byte past 10 × 1024 × 1024, so the response is recorded as cut and its
        // body is never asked for, which leaves asked empty.
        Handle(recorder, "Network.loadingFinished", "{\"requestId\":\"6\",\"timestamp\":14,\"encodedDataLength\":10485761}");
        Dictionary<string, object> fields = Assert.Single(written);
        // The decrypted page name resolves against the document's folder rather than the encrypted
        // request's, giving /mobiledoc/jsp/webemr/rx/getRx.jsp.
        Assert.Equal("/mobiledoc/jsp/webemr/rx/getRx.jsp", fields["path"]);
        Assert.Equal(new[] { "EncounterId", "PatientId" }, (List<string>)fields["query"]);
        Assert.Equal(true, fields["encrypted"]);
        Assert.Equal("cut", ((JsonValue)fields["response"]).GetValue<string>());
        Assert.Empty(asked);
    }

    [Fact]
    public void APostBodyPastTenMegabytesInUtf8IsCut()
    {
        var written = new List<Dictionary<string, object>>();
        // 5242890 é characters take two bytes each in UTF-8, which is 10485780 bytes plus 4 for
        // the brackets and quotes. That is past 10485760, although the string has only about five
        // million characters.
        string body = "[\"" + new string('é', 5242890) + "\"]";
        var recorder = new DebugCapture.PageRecorder("T1", "https://ecw.test/", (_, fields) => written.Add(fields), Nothing);
        recorder.Handle("Network.requestWillBeSent", DebugCapture.Parse(JsonSerializer.Serialize(new
        {
            requestId = "F1", type = "XHR",
            request = new { url = "https://ecw.test/save.jsp", method = "POST", postData = body, headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" } },
        }))).Wait();
        // No finishing event arrives, so the single record is written only when Abandon flushes
        // the pending request.
        recorder.Abandon();
        Assert.Equal("cut", ((JsonValue)Assert.Single(written)["body"]).GetValue<string>());
    }

    [Fact]
    public void ARecorderSaysScreensRedirectsAndWhatItLetGo()
    {
        var written = new List<(string Kind, Dictionary<string, object> Fields)>();
        var asked = new List<string>();
        var recorder = new DebugCapture.PageRecorder("T1", "https://ecw.test/", (kind, fields) => written.Add((kind, fields)), (method, parameters) => { asked.Add(method); return Nothing(method, parameters); });
        string Sent(string id, string type, string frame, string url, double time, string extra = "") =>
            $"{{\"requestId\":\"{id}\",\"type\":\"{type}\",\"frameId\":\"{frame}\",\"timestamp\":{time.ToString(CultureInfo.InvariantCulture)},\"request\":{{\"url\":\"{url}\",\"method\":\"GET\"}}{extra}}}";
        // The document request in the recorder's own frame T1 is written as an ecw.screen record
        // with top true, and no document load asks for its body.
        Handle(recorder, "Network.requestWillBeSent", Sent("D1", "Document", "T1", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp?TrUserId=55", 100));
        Handle(recorder, "Network.loadingFinished", "{\"requestId\":\"D1\",\"timestamp\":100.2,\"encodedDataLength\":90000}");
        Handle(recorder, "Network.requestWillBeSent", Sent("A", "Document", "F9", "https://ecw.test/a.jsp", 100.5));
        // A second requestWillBeSent with the same id and a redirectResponse closes the first hop
        // as a 302 request record and starts b.jsp under id A.
        Handle(recorder, "Network.requestWillBeSent", Sent("A", "Document", "F9", "https://ecw.test/b.jsp", 100.7, ",\"redirectResponse\":{\"status\":302}"));
        Handle(recorder, "Network.requestWillBeSent", Sent("X", "XHR", "F9", "https://ecw.test/x.jsp", 101));
        // Y arrives about 200 seconds after the others. By then b.jsp and X have been let go as
        // abandoned records without a status, while Y alone stays pending.
        Handle(recorder, "Network.requestWillBeSent", Sent("Y", "XHR", "F9", "https://ecw.test/y.jsp", 300));

        Assert.Equal("ecw.screen", written[0].Kind);
        Assert.Equal("/mobiledoc/jsp/webemr/index.jsp", written[0].Fields["frame"]);
        Assert.Equal(true, written[0].Fields["top"]);
        Assert.DoesNotContain("Network.getResponseBody", asked);
        Assert.Contains(written, entry => entry.Kind == "ecw.request" && entry.Fields["path"] as string == "/a.jsp" && entry.Fields["status"] is 302);
        var letGo = written.Where(entry => entry.Fields.ContainsKey("abandoned")).ToList();
        Assert.Equal(new[] { "/b.jsp", "/x.jsp" }, letGo.Select(entry => (string)entry.Fields["path"]).OrderBy(p => p));
        Assert.All(letGo, entry => Assert.False(entry.Fields.ContainsKey("status")));
        Assert.Equal(1, recorder.Pending);
        // Abandon writes Y last and leaves nothing pending.
        recorder.Abandon();
        Assert.Equal(0, recorder.Pending);
        Assert.Equal("/y.jsp", written[^1].Fields["path"]);
    }

    [Fact]
    public void WaitingRequestsPastTheirBoundKeepNoNames()
    {
        var written = new List<Dictionary<string, object>>();
        var recorder = new DebugCapture.PageRecorder("T1", "https://ecw.test/", (_, fields) => written.Add(fields), Nothing);
        // Each form body carries 100000 distinct keys, and twenty such requests wait at once.
        string form = string.Join("&", Enumerable.Range(0, 100000).Select(i => "f" + DebugCapture.Letters(i) + "=1"));
        for (int i = 0; i < 20; i++)
        {
            recorder.Handle("Network.requestWillBeSent", DebugCapture.Parse(JsonSerializer.Serialize(new
            {
                requestId = $"W{i}", type = "XHR",
                request = new { url = "https://ecw.test/mobiledoc/save.jsp?PatientId=1", method = "POST", postData = form, headers = new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" } },
            }))).Wait();
        }
        recorder.Abandon();
        // A request within the bound keeps its full key list. Those past it lose path, query and
        // body to {cut} markers, so no names remain from them.
        Assert.Contains(written, fields => fields["form"] is List<string> { Count: 100000 } && fields["path"] as string == "/mobiledoc/save.jsp");
        var cut = written.Where(fields => !fields.ContainsKey("form")).ToList();
        Assert.NotEmpty(cut);
        Assert.All(cut, fields =>
        {
            Assert.Equal("/{cut}", fields["path"]);
            Assert.Equal(new[] { "{cut}" }, (List<string>)fields["query"]);
            Assert.Equal("cut", ((JsonValue)fields["body"]).GetValue<string>());
        });
    }

    [Fact]
    public void ClicksDrainedFromThePageAreNamedAndTheirLossSaid()
    {
        var written = new List<(string Kind, Dictionary<string, object> Fields)>();
        new DebugCapture.PageRecorder("T1", "https://ecw.test/", (kind, fields) => written.Add((kind, fields)), Nothing).Clicks(DebugCapture.Parse(
            "[{\"frame\":\"/mobiledoc/jsp/webemr/rx/12345/rx.jsp\",\"tag\":\"H1\",\"at\":\"2026-10-22T03:14:58.250Z\",\"element_id\":\"btnSave77\",\"classes\":[\"btn\",\"Jane Doe\"]},"
            + "{\"lost\":3},{\"frame\":\"/x\",\"text\":\"Jane Doe\"}]"));
        // The tag is lower-cased, the time is parsed as UTC, the element id is templated and the
        // class containing a space is dropped. The entry with only text writes nothing, and lost:3
        // becomes an ecw.gap with reason page_buffer.
        Assert.Equal(new[] { "ecw.click", "ecw.gap" }, written.Select(entry => entry.Kind));
        Dictionary<string, object> click = written[0].Fields;
        Assert.Equal("h1", click["tag"]);
        Assert.Equal(new DateTime(2026, 10, 22, 3, 14, 58, 250, DateTimeKind.Utc), click["at"]);
        Assert.Equal("btnSave{n}", click["element_id"]);
        Assert.Equal(new[] { "btn" }, (List<string>)click["classes"]);
        Assert.Equal(3L, written[1].Fields["lost"]);
        Assert.Equal("page_buffer", written[1].Fields["reason"]);
    }

    [Fact]
    public void ARecordingWritesOnlyUnderItsIdAndItsCurrentTicket() => InFolder(folder =>
    {
        long epoch = 1;
        // The predicate accepts only the current epoch, so raising epoch revokes every ticket
        // already handed out.
        var capture = new DebugCapture(new LauncherLog(folder, () => Now, "debug", "kind", long.MaxValue, false), asked => asked == epoch, null);
        // Text that is not a GUID is refused as a recording id.
        capture.Set(true, "companion", "Jane Doe", 1);
        Assert.False(capture.On);
        capture.Set(true, "companion", Recording, 1);
        Assert.True(capture.On);
        // The forged kind field does not replace the record's kind, as the read-back shows.
        capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a", ["kind"] = "forged" }, Recording, 1);
        // Raising the epoch turns capture off at once. Writes and a Set with the old ticket stay
        // refused until Set brings ticket 2, and a later write still carrying ticket 1 is dropped.
        epoch = 2;
        Assert.False(capture.On);
        capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/revoked" }, Recording, 1);
        capture.Set(true, "companion", Recording, 1);
        Assert.False(capture.On);
        capture.Set(true, "companion", Recording, 2);
        capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/stale" }, Recording, 1);
        capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/b" }, Recording, 2);
        // Once capture is off, writes are dropped even with the current ticket.
        capture.Set(false, "companion", null, null);
        capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/off" }, Recording, 2);

        List<JsonElement> events = Events(capture);
        Assert.Equal(new[] { "/a", "/b" }, events.Select(e => e.GetProperty("frame").GetString()));
        Assert.All(events, e => Assert.Equal("ecw.screen", e.GetProperty("kind").GetString()));
        // Sequence numbers count only records actually written, so the two kept events are 1 and
        // 2.
        Assert.Equal(new long[] { 1, 2 }, events.Select(e => e.GetProperty("seq").GetInt64()));
        Assert.All(events, e => Assert.Equal(Recording, e.GetProperty("recording_id").GetString()));
        // The log file name is built from the prefix and the clock's day.
        Assert.Equal("debug-20261022.jsonl", Path.GetFileName(capture.Log.PathFor(Now)));
    });

    [Fact]
    public void RecordsLostToAFullDiskAreSaidAsOneGapBeforeTheNext() => InFolder(folder =>
    {
        long free = 100;
        // With SpaceAskedEvery at zero, every write checks free space. 100 bytes is below
        // MinFreeBytes, so the first two writes are dropped and no file is created.
        var capture = new DebugCapture(new LauncherLog(folder, () => Now, "debug", "kind", long.MaxValue, false), _ => true, () => free) { SpaceAskedEvery = TimeSpan.Zero };
        capture.Set(true, "companion", Recording, 1);
        capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, Recording, 1);
        capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, Recording, 1);
        Assert.False(File.Exists(capture.Log.PathFor(Now)));
        free = DebugCapture.MinFreeBytes;
        // Once space returns, the two lost records are written as one gap just before the click,
        // and the gap takes the click's at time rather than the clock's.
        DateTime clicked = DateTime.UtcNow.AddSeconds(-10);
        capture.Write("ecw.click", new Dictionary<string, object> { ["frame"] = "/b", ["tag"] = "button", ["at"] = clicked }, Recording, 1);

        List<JsonElement> events = Events(capture);
        Assert.Equal(new[] { "ecw.gap", "ecw.click" }, events.Select(e => e.GetProperty("kind").GetString()));
        Assert.Equal("disk", events[0].GetProperty("reason").GetString());
        Assert.Equal("records", events[0].GetProperty("what").GetString());
        Assert.Equal(2, events[0].GetProperty("lost").GetInt64());
        Assert.All(events, e => Assert.Equal(clicked.ToString("O"), e.GetProperty("at").GetString()));
        // The gap and the click are numbered 1 and 2, so the lost records used no numbers.
        Assert.Equal(new long[] { 1, 2 }, events.Select(e => e.GetProperty("seq").GetInt64()));
    });

    [Fact]
    public void ALiveSessionRecordsAPagesRequestsAndClicks() => InFolder(folder =>
    {
        // The debugging peer serves page P1 at its Address, and Track attaches the capture to it.
        using var peer = new DebugCapture.FakeDebuggingPeer(false);
        var capture = new DebugCapture(new LauncherLog(folder, () => Now, "debug", "kind", long.MaxValue, false), _ => true, null);
        capture.Set(true, "companion", Recording, 1);
        capture.Track([("P1", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp", peer.Address("P1"))]);
        // Polls for up to ten seconds until three click or request events are logged, then turns
        // capture off.
        for (int wait = 0; wait < 100 && Events(capture).Count(e => e.GetProperty("kind").GetString() is "ecw.click" or "ecw.request") < 3; wait++)
        {
            Thread.Sleep(100);
        }
        capture.Set(false, "companion", null, null);

        List<JsonElement> events = Events(capture);
        // Exactly one request was answered with 200, and its response was shaped. save.jsp is
        // logged with status 0.
        JsonElement answered = Assert.Single(events, e => e.GetProperty("kind").GetString() == "ecw.request" && e.GetProperty("status").GetInt32() == 200);
        Assert.Equal("/mobiledoc/jsp/webemr/getRx.jsp", answered.GetProperty("path").GetString());
        Assert.Equal("{\"rows\":[1,{\"id\":\"number\"}]}", answered.GetProperty("response").GetRawText());
        Assert.Contains(events, e => e.GetProperty("kind").GetString() == "ecw.request" && e.GetProperty("path").GetString() == "/mobiledoc/jsp/webemr/save.jsp" && e.GetProperty("status").GetInt32() == 0);
        JsonElement click = Assert.Single(events, e => e.GetProperty("kind").GetString() == "ecw.click");
        Assert.Equal("btnSave{n}", click.GetProperty("element_id").GetString());
        // The click carries its templated element id and no role field.
        Assert.False(click.TryGetProperty("role", out _));
        Assert.All(events, e => Assert.Equal(Recording, e.GetProperty("recording_id").GetString()));
        // Tracking enables network events but never runtime events.
        Assert.Contains("Network.enable", peer.Methods);
        Assert.DoesNotContain("Runtime.enable", peer.Methods);
    });
}
