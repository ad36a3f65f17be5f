/*
 * Checks the capture's rules against fixed inputs and throws at the first one broken, through
 * Check. It starts with the pure helpers: path, key and token templating, shaping of JSON, XML,
 * form and multipart bodies, and address decryption. Next it drives PageRecorder instances with
 * hand-written DevTools events, using local write and call delegates that collect records and
 * return fixed answers. Last it runs DebugCapture over LauncherLog in a fresh temporary folder,
 * changing recording ids, tickets, confirmation, free space and debugging sessions one at a time.
 * Many steps depend on earlier ones: the shared written list is read from its end, and one capture
 * is carried through the on, off and handover checks. The folder is deleted whether or not a check
 * threw.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;


internal sealed partial class DebugCapture
{
    /// <summary>Checks the templating, shaping and recording rules against known inputs and throws on the first one that fails.</summary>
    internal static void SelfTest()
    {
        // Every check is one boolean. Its message, often with the actual value appended, becomes
        // the exception text, so the first failure ends SelfTest.
        static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        // A call delegate that never answers, for recorders whose checks need neither post data
        // nor bodies.
        static Task<JsonElement?> Nothing(string method, object parameters) => Task.FromResult<JsonElement?>(null);

        // Path templating: a path with nothing variable comes back unchanged, a numeric segment
        // becomes {n}, and a UUID segment becomes {id}.
        Check(TemplatePath("/mobiledoc/jsp/webemr/getRxSummary.jsp") == "/mobiledoc/jsp/webemr/getRxSummary.jsp", "a plain path changed");
        Check(TemplatePath("/mobiledoc/emr/api/patient/7654321/notes") == "/mobiledoc/emr/api/patient/{n}/notes", "a number was kept");
        Check(TemplatePath("/x/0f9e8d7c-6b5a-4f3e-9d2c-0b1a2f3e4d5c/y") == "/x/{id}/y", "a uuid was kept");
        // A space, whether escaped or raw, makes the whole segment {x}, at the end of a path as
        // well as in the middle.
        Check(TemplatePath("/x/Jane%20Doe/y") == "/x/{x}/y" && TemplatePath("/x/Jane Doe") == "/x/{x}", "an escaped name was kept");
        // Query, fragment and ";jsessionid" parameter are all dropped from the path. A digit run
        // inside a word becomes {n}, so "page12.jsp" gives "page{n}.jsp".
        Check(TemplatePath("/a/page12.jsp;jsessionid=ABC123?PatientId=7654321#x") == "/a/page{n}.jsp", "a query, session or digits were kept");
        // Null and empty both template to "/".
        Check(TemplatePath(null) == "/" && TemplatePath("") == "/", "an empty path is not the root");
        // All fifty segments keep their slashes, so templating sets no bound on the number of
        // segments.
        Check(TemplatePath("/" + string.Join('/', Enumerable.Repeat("seg", 50))).Count(ch => ch == '/') == 50, "a path's parts were dropped");
        // KeyOf keeps ordinary names as written, including "@"-prefixed attribute names and
        // namespace-prefixed ones.
        Check(KeyOf("nEncounterId") == "nEncounterId" && KeyOf("@status") == "@status" && KeyOf("soap:Body") == "soap:Body", "a name changed");
        // A key made only of digits is {n}, whatever its length.
        Check(KeyOf("7654321") == "{n}" && KeyOf("12") == "{n}", "a number key was kept");
        // Digit runs inside a key become {n} while the letters and dots stay, so "E11.9" gives
        // "E{n}.9". "line1" is expected to stay whole.
        Check(KeyOf("E11.9") == "E{n}.9" && KeyOf("line1") == "line1" && KeyOf("@code12") == "@code{n}", "digits in a key: " + KeyOf("E11.9"));

        // For Token, the twelve-character mixed-case word with digits reads as an id and becomes
        // {id}. The eleven-character one keeps its letters and turns each digit run into {n}.
        // Constant-style and plain words stay. Each expected value must also be a fixed point of
        // Token, so templating twice changes nothing.
        foreach ((string word, string expected) in new[]
                 {
                     ("Ab3cDe4fGh5i", "{id}"), ("Ab3cDe4fGh5", "Ab{n}cDe{n}fGh{n}"), ("ABcdefghijkl", "ABcdefghijkl"), ("ABCDabcdefgh", "{id}"),
                     ("01ARZ3NDEKTSV4RRFFQ69G5FAV", "{id}"), ("PATIENT_ENCOUNTER_ID", "PATIENT_ENCOUNTER_ID"), ("AB1CD2EF3g", "AB{n}CD{n}EF{n}g"),
                 })
        {
            Check(Token(word) == expected && Token(expected) == expected, "random-looking " + word + ": " + Token(word));
        }

        // A long segment of repeated letter-digit pairs with a file suffix becomes {x}. An
        // "@"-prefixed name with capitals stays as it is.
        Check(TemplatePath("/x/file-" + string.Concat(Enumerable.Repeat("g1", 45)) + ".pdf") == "/x/{x}" && KeyOf("@ICDResponse") == "@ICDResponse", "a part past the Engine's bound, or an attribute's name");
        // Built from MapKeys segments of 99 letters each, so the path is longer than
        // MaxShapeNodes. The next check expects it back unchanged.
        string longPath = "/" + string.Join('/', Enumerable.Repeat(new string('g', 99), MapKeys)) + "/ICDResponseForPatientNotes";
        // A trailing newline makes a segment {x}, even one that would otherwise be a plain word.
        // The long plain path is kept whole.
        Check(TemplatePath("/x/abcdef0123456789\n") == "/x/{x}" && TemplatePath("/x/status\n") == "/x/{x}" && TemplatePath(longPath) == longPath && longPath.Length > MaxShapeNodes, "a newline, or a long path: " + TemplatePath(longPath).Length);
        // Mixed templating cases. Digits and then a UUID glued to a word give "patient{n}{id}". A
        // sixteen-letter mixed-case run is {id} both alone and in a path. Hyphen-separated numbers
        // each become {n}. A key with a newline is {key}. TagOf lower-cases tag names and rejects
        // numbers, and VocabularyWord lower-cases plain words and rejects ones with digits.
        // Templating an already templated token or path changes nothing.
        Check(Token("patient12345678a0f9e8d7-c6b5-4af3-a9d2-c0b1a2f3e4d5") == "patient{n}{id}" && Token("xGhKJmQwZpLsRtUv") == "{id}" && TemplatePath("/fhir/Encounter/xGhKJmQwZpLsRtUv") == "/fhir/Encounter/{id}" && Token("patient-7") == "patient-{n}" && TemplatePath("/export/1950-2-1.pdf") == "/export/{n}-{n}-{n}.pdf" && KeyOf("status\n") == "{key}" && KeyOf("line1") == "line1" && TagOf("H1") == "h1" && TagOf("7654321") == null && VocabularyWord("Tab") == "tab" && VocabularyWord("row2") == null && Token("getRxSummaryDetails") == "getRxSummaryDetails" && KeyOf("{id}_entry") == "{id}_entry" && Token(Token("a0f9e8d7c6b5a4f3e9-and-b0f9e8d7c6b5a4f3e9")) == "{id}-and-{id}" && TemplatePath(TemplatePath("/x/12/y")) == "/x/{n}/y", "templating: " + Token("patient12345678a0f9e8d7-c6b5-4af3-a9d2-c0b1a2f3e4d5") + " " + TemplatePath("/export/1950-2-1.pdf"));
        // A hex run glued to the end of a word becomes {id} after the word part. "row12" followed
        // by hex gives "row{id}", so the leading digits are absorbed into the id rather than
        // becoming {n}.
        Check(Token("patienta0f9e8d7c6b5a4f3e") == "patient{id}" && Token("row12a0f9e8d7c6b5a4f3") == "row{id}" && Token(Token("row12a0f9e8d7c6b5a4f3")) == "row{id}" && KeyOf("patient12abcdefabcdefabcd") == "patient{id}" && TemplatePath("/x/patienta0f9e8d7c6b5a4f3e/y") == "/x/patient{id}/y", "a hex id glued to a word: " + Token("patienta0f9e8d7c6b5a4f3e"));
        // Hex ids are replaced after separators such as "_" and "-", in keys and in tokens. A long
        // camel-case word with no hex run is kept.
        Check(KeyOf("a0f9e8d7-c6b5-4af3-a9d2-c0b1a2f3e4d5") == "{id}" && KeyOf("row_abcdef01abcdef23") == "row_{id}" && Token("doc-a0f9e8d7-c6b5-4af3-a9d2-c0b1a2f3e4d5") == "doc-{id}" && Token("addEventListener") == "addEventListener", "a hex id in a key or word: " + KeyOf("row_abcdef01abcdef23") + " " + Token("doc-a0f9e8d7-c6b5-4af3-a9d2-c0b1a2f3e4d5"));
        // Empty segments and a trailing slash are dropped, so "//a//b/" gives "/a/b". A hex id
        // inside a file name keeps the prefix and the suffix around {id}.
        Check(TemplatePath("//a//b/") == "/a/b" && TemplatePath("/x/doc-abcdef0123456789.pdf") == "/x/doc-{id}.pdf", "empty segments or a hex id in a path: " + TemplatePath("//a//b/"));
        // Keys that look like data become {key}: ones with a space, an e-mail-like value, a date,
        // a short prefix with digits, an empty key, or 64 letters in a row.
        Check(KeyOf("Jane Doe") == "{key}" && KeyOf("jane@example.com") == "{key}" && KeyOf("2026-10-22") == "{key}" && KeyOf("pt12345") == "{key}" && KeyOf("") == "{key}" && KeyOf(new string('a', 64)) == "{key}", "a data key was kept");
        // Token returns null, not a placeholder, for text that is not a word, including the empty
        // string.
        Check(Token("btnSave") == "btnSave" && Token("row123") == "row{n}" && Token("Jane Doe") == null && Token("") == null, "a word was misread");
        // QueryKeys keeps first appearances in order and drops repeats, and a key that is not a
        // name becomes {key}. Four pairs give three names.
        Check(QueryKeys("?PatientId=7654321&encId=1&Jane+Doe=x&PatientId=2").SequenceEqual(new[] { "PatientId", "encId", "{key}" }), "query keys");

        // In this body, the first part's content contains "name=" and a whole Content-Disposition
        // line. Only the two headers that directly follow a boundary may count.
        string multipart = "--b7\r\nContent-Disposition: form-data; name=\"file1\"; filename=\"Jane_Doe_record.pdf\"\r\nContent-Type: application/pdf\r\n\r\nUploaded note says name=\"Jones\"\r\nContent-Disposition: form-data; name=\"Smith\"\r\n--b7\r\nContent-Disposition: form-data; name=\"doc\"\r\n\r\nJane\r\n--b7--\r\n";
        // Exactly the two header names are expected, in order.
        Check(MultipartKeys("multipart/form-data; boundary=b7", multipart).SequenceEqual(new[] { "file1", "doc" }), "multipart keys: " + string.Join(',', MultipartKeys("multipart/form-data; boundary=b7", multipart)));
        // Harder cases: a filename containing "; name=", and a boundary glued to text inside a
        // part's content, which is followed by a header-like line.
        string trickyMultipart = "--b7\r\nContent-Disposition: form-data; name=\"file\"; filename=\"report; name=Jane_Doe\"\r\n\r\nx\r\n--b7\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nsee --b7Content-Disposition: form-data; name=\"Smith\"\r\n\r\nJane\r\n--b7--\r\n";
        // The same two keys are expected with or without a trailing "--b7junk" part after the
        // closing boundary, so neither that part nor the glued boundary adds a key.
        Check(MultipartKeys("multipart/form-data; boundary=b7", trickyMultipart + "--b7junk\r\nContent-Disposition: form-data; name=\"Smith\"\r\n\r\n").SequenceEqual(new[] { "file", "note" }) && MultipartKeys("multipart/form-data; boundary=b7", trickyMultipart).SequenceEqual(new[] { "file", "note" }), "tricky multipart keys: " + string.Join(',', MultipartKeys("multipart/form-data; boundary=b7", trickyMultipart)));
        // BodyOf accepts a quoted boundary parameter. A multipart type with no boundary yields no
        // keys at all.
        Check(BodyOf("multipart/form-data; boundary=\"b7\"", multipart).Item2.SequenceEqual(new[] { "file1", "doc" }) && MultipartKeys("multipart/form-data", multipart).Count == 0, "a multipart body without its boundary was read");

        // One object covering every scalar type, a list of records, an empty list, and an object
        // whose keys are ids.
        JsonNode? shapedJson = Shape(Parse("{\"name\":\"Jane Doe\",\"dob\":\"1950-04-12\",\"age\":76,\"active\":true,\"none\":null, \"rows\":[{\"id\":7654321,\"code\":\"E11.9\"},{\"id\":1}],\"empty\":[],\"byId\":{\"1001\":{\"a\":1},\"1002\":{\"a\":2},\"1003\":{},\"1004\":{},\"x\":1}}"));
        // Scalars become their JSON type names. A list becomes [count, merged item shape], and an
        // empty one [0,null]. byId's five members, four numeric keys plus "x", fold into one {map}
        // entry holding the count and the records' shape.
        Check(Text(shapedJson) == "{\"name\":\"string\",\"dob\":\"string\",\"age\":\"number\",\"active\":\"boolean\",\"none\":\"null\",\"rows\":[2,{\"id\":\"number\",\"code\":\"string\"}],\"empty\":[0,null],\"byId\":{\"{map}\":[5,{\"a\":\"number\"}]}}", "a JSON shape: " + Text(shapedJson));
        // Four records of one shape under name keys become a {map}, even when their fields come in
        // other orders. Three like records keep their names, and so do four parts of unlike
        // shapes.
        Check(Text(Shape(Parse("{\"Smith\":{\"age\":1},\"Jones\":{\"age\":2},\"Doe\":{\"age\":3},\"Roe\":{\"age\":4}}"))) == "{\"{map}\":[4,{\"age\":\"number\"}]}" && Text(Shape(Parse("{\"billing\":{\"a\":1},\"shipping\":{\"a\":1},\"home\":{\"a\":1}}"))) == "{\"billing\":{\"a\":\"number\"},\"shipping\":{\"a\":\"number\"},\"home\":{\"a\":\"number\"}}" && Text(Shape(Parse("{\"vitals\":{\"a\":1},\"labs\":{\"b\":1},\"meds\":{\"c\":1},\"notes\":[]}"))).Contains("vitals") && Text(Shape(Parse("{\"Smith\":{\"age\":1,\"sex\":\"f\"},\"Jones\":{\"sex\":\"f\",\"age\":2},\"Doe\":{\"age\":3,\"sex\":\"f\"},\"Roe\":{\"age\":4,\"sex\":\"f\"}}"))).StartsWith("{\"{map}\":[4,"), "records keyed by names");
        Check(Text(Shape(Parse("{\"a\":[1],\"b\":[2],\"c\":[3],\"d\":[4],\"e\":[5]}"))) == "{\"{map}\":[5,[1,\"number\"]]}" && Text(Shape(Parse(""))) == "{\"{map}\":[5,{\"x\":\"number\"}]}" && Text(Shape(Parse(""))).StartsWith("{\"{map}\":[4,"), "the map rule's edges");
        // MapKeys children, each holding four elements that carry MapKeys attributes apiece, may
        // produce no more "string" leaves than MaxShapeNodes.
        Check(Text(XmlShape("<r>" + string.Concat(Enumerable.Range(0, MapKeys).Select(i =>
                  $"<c{(char)('a' + i % 26)}{(char)('a' + i / 26)}>" + string.Concat(Enumerable.Range(0, 4).Select(j =>
                      $"<l{j}x " + string.Join(' ', Enumerable.Range(0, MapKeys).Select(k => $"a{(char)('a' + k % 26)}{(char)('a' + k / 26)}=\"v\"")) + "/>")) +
                  $"</c{(char)('a' + i % 26)}{(char)('a' + i / 26)}>")) + "</r>")).Split("\"string\"", StringSplitOptions.None).Length - 1 <= MaxShapeNodes, "XML attributes outran the node budget");

        // Twenty distinct elements nested around one text node.
        string deepXml = string.Concat(Enumerable.Range(0, 20).Select(i => $"<e{(char)('a' + i)}>")) + "x" + string.Concat(Enumerable.Range(0, 20).Reverse().Select(i => $"</e{(char)('a' + i)}>"));
        // The shape may open at most 34 braces, so XML depth is bounded.
        Check(Text(XmlShape(deepXml)).Count(ch => ch == '{') <= 34, "an XML shape was not bounded in depth: " + Text(XmlShape(deepXml)));
        // Forty-one distinct scalar keys make a map even without record values:
        // {"{map}":[41,"number"]}.
        Check(Text(Shape(Parse("{" + string.Join(',', Enumerable.Range(0, 41).Select(i => $"\"k{i}\":1")) + "}"))) == "{\"{map}\":[41,\"number\"]}", "a wide object was not a map");
        // The shape of a wide input must stay under 20,000 characters of text.
        Check(Text(Shape(Parse(WideJson(3)))).Length < 20000, "a shape was not bounded in size");
        // Thirty elements of thirty children each must also shape to under 20,000 characters.
        Check(Text(XmlShape("<r>" + string.Concat(Enumerable.Range(0, 30).Select(i => $"<a{i}>" + string.Concat(Enumerable.Range(0, 30).Select(j => $"<b{j}><c/></b{j}>")) + $"</a{i}>")) + "</r>")).Length < 20000, "an XML shape was not bounded in size");
        // A chain of twenty single keys loses its leaf type, so depth is bounded before the leaf
        // is reached.
        Check(!Text(Shape(Parse(string.Concat(Enumerable.Repeat("{\"a\":", 20)) + "1" + new string('}', 20)))).Contains("number"), "a shape was not bounded in depth");

        // Has a declaration, attributes, a repeated element (once with content, once empty) and
        // text-only leaves.
        JsonNode? rxShape = XmlShape("<?xml version=\"1.0\"?><rx status=\"ok\"><item code=\"E11\"><name>Jane</name></item><item/><note>x</note></rx>");
        // The declaration is skipped. Attributes become "@"-prefixed string members, repeats
        // become [count, merged shape], and text-only elements are "string".
        Check(Text(rxShape) == "{\"rx\":{\"@status\":\"string\",\"item\":[2,{\"@code\":\"string\",\"name\":\"string\"}],\"note\":\"string\"}}", "an XML shape: " + Text(rxShape));

        // Fifty-six distinct leaf children of one element must all stay, each under its own name.
        string immunization = "<Immunization>" + string.Concat(Enumerable.Range(0, 56).Select(i => $"<f{Letters(i)}>1</f{Letters(i)}>")) + "</Immunization>";
        JsonElement immunizationShape = Parse(Text(XmlShape(immunization))).GetProperty("Immunization");
        Check(immunizationShape.EnumerateObject().Count() == 56, "an element's children were dropped: " + Text(XmlShape(immunization)));

        // Ten thousand distinct empty children go past the node budget.
        JsonNode? xmlPastBudget = XmlShape("<r>" + string.Concat(Enumerable.Range(0, 10000).Select(i => "<x" + Letters(i) + "/>")) + "</r>");
        // The shape gains a "{cut}":"cut" member, and Nodes must land above 3,990 and at or below
        // 8,000.
        Check(Text(xmlPastBudget).Contains("\"{cut}\":\"cut\"") && Nodes(xmlPastBudget) <= 8000 && Nodes(xmlPastBudget) > 3990, "an XML shape past its budget: " + Nodes(xmlPastBudget));
        // 300 rows of 20 distinct fields each give 6,000 names, past the JSON node budget.
        JsonNode? jsonPastBudget = Shape(Parse("{\"rows\":[" + string.Join(',', Enumerable.Range(0, 300).Select(i => "{" + string.Join(',', Enumerable.Range(0, 20).Select(j => "\"f" + Letters(i * 20 + j) + "\":1")) + "}")) + "]}"));
        // This must be cut the same way as the XML case, within 8,000 nodes.
        Check(Text(jsonPastBudget).Contains("\"{cut}\":\"cut\"") && Nodes(jsonPastBudget) <= 8000, "a JSON shape past its budget: " + Nodes(jsonPastBudget));

        // Inputs for the depth checks: MapKeys nested single keys, MapKeys nested levels of three
        // like records plus a fourth key, and MapKeys nested XML elements.
        JsonNode? deepJson = Shape(Parse(string.Concat(Enumerable.Repeat("{\"a\":", MapKeys)) + "1" + new string('}', MapKeys)));
        JsonNode? deepMaps = Shape(Parse(string.Concat(Enumerable.Repeat("{\"A\":{\"x\":1},\"B\":{\"x\":1},\"C\":{\"x\":1},\"D\":", MapKeys)) + "1" + new string('}', MapKeys)));
        JsonNode? deepElements = XmlShape(string.Concat(Enumerable.Range(0, MapKeys).Select(_ => "<e><e/>")) + string.Concat(Enumerable.Repeat("</e>", MapKeys)));

        // Ladder(d) nests d levels. The "1" of each level holds a one-item list with the next
        // level, and "2" to "4" are numbers, so every level offers four numeric keys to the map
        // rule. Ladder(0) is "1".
        static string Ladder(int depth)
        {
            if (depth != 0)
            {
                return "{\"1\":[" + Ladder(depth - 1) + "],\"2\":1,\"3\":1,\"4\":1}";
            }
            return "1";
        }

        // XmlLadder(d) nests d elements, each with one hex-named child holding the next level and
        // four more hex-named empty siblings. XmlLadder(0) is an empty element.
        static string XmlLadder(int depth)
        {
            if (depth != 0)
            {
                return "<e><abcdef0123456789a0>" + XmlLadder(depth - 1) + "</abcdef0123456789a0><abcdef0123456789a0/><abcdef0123456789a1/><abcdef0123456789a2/><abcdef0123456789a3/></e>";
            }
            return "<v/>";
        }

        // All three deep shapes must stay within 33 levels as Depth counts them, and the
        // single-key chain must show a cut.
        Check(Text(deepJson).Contains("\"cut\"") && Depth(deepJson) <= 33 && Depth(deepMaps) <= 33 && Depth(deepElements) <= 33, $"a shape past its depth: {Depth(deepJson)}, {Depth(deepMaps)}, {Depth(deepElements)}");
        // List items merge: their keys are united, a null item is counted but adds no fields, and
        // nested lists merge the same way. Four items give [4, ...], and [null, {...}] gives [2,
        // ...].
        Check(Text(Shape(Parse("[{\"a\":1},{\"b\":\"x\"},null,{\"a\":2,\"c\":[{\"d\":1},{\"e\":true}]}]"))) == "[4,{\"a\":\"number\",\"b\":\"string\",\"c\":[2,{\"d\":\"number\",\"e\":\"boolean\"}]}]" && Text(Shape(Parse("[null,{\"a\":1}]"))) == "[2,{\"a\":\"number\"}]", "a list's items were not taken together: " + Text(Shape(Parse("[{\"a\":1},{\"b\":\"x\"},null,{\"a\":2,\"c\":[{\"d\":1},{\"e\":true}]}]"))));
        // A map in a later list item, after an empty object, must still hide its keys.
        string laterMap = Text(Shape(Parse("[{},{\"Smith\":{\"age\":1},\"Jones\":{\"age\":2},\"Doe\":{\"age\":3},\"Roe\":{\"age\":4}}]")));
        Check(laterMap == "[2,{\"{map}\":[4,{\"age\":\"number\"}]}]" && !laterMap.Contains("Smith"), "a later item's surnames were kept: " + laterMap);
        // Two maps in one list merge into one {map} whose record shape unites "age" and "extra".
        Check(Text(Shape(Parse("[{\"Smith\":{\"age\":1},\"Jones\":{\"age\":2},\"Doe\":{\"age\":3},\"Roe\":{\"age\":4}},{\"Ames\":{\"extra\":true},\"Bell\":{\"extra\":true},\"Cole\":{\"extra\":true},\"Dunn\":{\"extra\":true}}]"))) == "[2,{\"{map}\":[4,{\"age\":\"number\",\"extra\":\"boolean\"}]}]", "a later map's structure went unsaid");

        // Two record sizes for the budget cases: five fields of size four, and three fields of
        // size thirteen.
        foreach ((int count, int size) in new[] { (5, 4), (3, 13) })
        {
            string budgetRecords = Text(Shape(Parse($"[{{}},{{\"Smith\":{RecordJson(count, size)},\"Jones\":{RecordJson(count, size)},\"Doe\":{RecordJson(count, size)},\"Roe\":{RecordJson(count, size)}}}]")));
            // Whatever the budget cuts, none of the four name keys may survive, and the map must
            // appear.
            Check(!budgetRecords.Contains("Smith") && !budgetRecords.Contains("Jones") && !budgetRecords.Contains("Doe") && !budgetRecords.Contains("Roe") && budgetRecords.Contains("{map}"), $"names kept where the budget ran out ({count}x{size}): " + budgetRecords.Substring(0, Math.Min(budgetRecords.Length, 200)));
        }

        // Twenty ladder levels in JSON and fifteen in XML, both past the depth bound.
        JsonNode? ladderShape = Shape(Parse(Ladder(20)));
        JsonNode? xmlLadderShape = XmlShape(XmlLadder(15));
        // Both must stay within 33 levels and both must show a cut.
        Check(Depth(ladderShape) <= 33 && Depth(xmlLadderShape) <= 33 && Text(ladderShape).Contains("cut") && Text(xmlLadderShape).Contains("cut"), $"levels past the Engine's: {Depth(ladderShape)}, {Depth(xmlLadderShape)}");

        // Map lists at depths 14 to 19 must each stay within 33 levels.
        foreach (JsonNode? mapList in Enumerable.Range(14, 6).Select(depth => Shape(Parse(MapListJson(depth)))))
        {
            string mapListText = Text(mapList);
            Check(Depth(mapList) <= 33, $"a map's list past the Engine's depth: {Depth(mapList)} " + mapListText.Substring(mapListText.Length - 60));
        }

        // At depth 17 the map falls on the last level and is written as {"{map}":"cut"}.
        string lastLevel = Text(Shape(Parse(MapListJson(17))));
        Check(lastLevel.Contains("{\"{map}\":\"cut\"}"), "a map at the last level: " + lastLevel.Substring(lastLevel.Length - 60));

        // With 10 to 21 wrapper levels (twice as many keys deep in JSON), four name-keyed records
        // at the bottom may never show a name, even where depth cuts the shape.
        foreach (int levels in Enumerable.Range(10, 12))
        {
            string xmlNames = Text(XmlShape("<outer>" + string.Concat(Enumerable.Repeat("<e>", levels)) + "<Smith><age>1</age></Smith><Jones><age>2</age></Jones><Doe><age>3</age></Doe><Roe><age>4</age></Roe>" + string.Concat(Enumerable.Repeat("</e>", levels)) + "</outer>"));
            string jsonNames = Text(Shape(Parse(string.Concat(Enumerable.Repeat("{\"e\":", levels * 2)) + "{\"Smith\":{\"age\":1},\"Jones\":{\"age\":2},\"Doe\":{\"age\":3},\"Roe\":{\"age\":4}}" + new string('}', levels * 2))));
            Check(!xmlNames.Contains("Smith") && !jsonNames.Contains("Smith"), $"names kept past the depth ({levels}): " + xmlNames.Substring(xmlNames.Length - 80) + " " + jsonNames.Substring(jsonNames.Length - 80));
        }

        (string Name, int Turn)[] people = [("Smith", 0), ("Jones", 1), ("Doe", 0), ("Roe", 2)];
        // Every record has the same three fields, rotated by Turn, so field order differs while
        // the shape stays the same. The PadJson(11) values, and PadXml(11) in XML, make records
        // large enough to reach the shape budget.
        string rotatedJson = "{" + string.Join(',', people.Select(person => "\"" + person.Name + "\":{" + string.Join(',', Enumerable.Range(0, 3).Select(i => (i + person.Turn) % 3).Select(i => "\"f" + Letters(i) + "\":" + PadJson(11))) + "}")) + "}";
        string rotatedXml = "<r>" + string.Concat(people.Select(person => "<" + person.Name + ">" + string.Concat(Enumerable.Range(0, 3).Select(i => (i + person.Turn) % 3).Select(i => $"<f{Letters(i)}>{PadXml(11)}</f{Letters(i)}>")) + "</" + person.Name + ">")) + "</r>";
        // The rotated records are tried as a later list item, as a bare object and as XML. Each
        // must become a map and lose the names.
        foreach (string rotated in new[] { Text(Shape(Parse("[{}," + rotatedJson + "]"))), Text(Shape(Parse(rotatedJson))), Text(XmlShape(rotatedXml)) })
        {
            Check(rotated.Contains("{map}") && !rotated.Contains("Smith") && !rotated.Contains("Jones") && !rotated.Contains("Roe"), "rotated records past the budget kept their names: " + rotated.Substring(0, Math.Min(rotated.Length, 200)));
        }

        // An empty list beside lists of one record still joins the map, and the merged list keeps
        // the record's shape.
        Check(Text(Shape(Parse("{\"Smith\":[],\"Jones\":[{\"x\":1}],\"Doe\":[{\"x\":2}],\"Roe\":[{\"x\":3}]}"))) == "{\"{map}\":[4,[0,{\"x\":\"number\"}]]}", "like records beside an empty list were not a map: " + Text(Shape(Parse("{\"Smith\":[],\"Jones\":[{\"x\":1}],\"Doe\":[{\"x\":2}],\"Roe\":[{\"x\":3}]}"))));

        // Pairs of lists that differ only in item order: mixed scalar types, a list beside an
        // object, one field with three types, and null beside the string "cut".
        foreach ((string ordered, string reordered) in new[]
                 {
                     ("[1,\"a\"]", "[\"a\",1]"), ("[[1],{\"a\":1}]", "[{\"a\":1},[1]]"),
                     ("[{\"f\":\"x\"},{\"f\":1},{\"f\":true}]", "[{\"f\":true},{\"f\":1},{\"f\":\"x\"}]"), ("[null,\"cut\"]", "[\"cut\",null]"),
                 })
        {
            // Both orders must give the same shape text.
            Check(Text(Shape(Parse(ordered))) == Text(Shape(Parse(reordered))), "items in another order, another shape: " + Text(Shape(Parse(ordered))) + " " + Text(Shape(Parse(reordered))));
        }

        // Records whose lists hold the same items in different orders must still form one map.
        string orderedLists = Text(Shape(Parse("{\"Smith\":[{},{\"f\":\"x\"},{\"f\":1}],\"Jones\":[{},{\"f\":1},{\"f\":\"x\"}],\"Brown\":[{},{\"f\":\"x\"},{\"f\":1}],\"Patel\":[{},{\"f\":1},{\"f\":\"x\"}]}")));
        Check(orderedLists.StartsWith("{\"{map}\":[4,") && !orderedLists.Contains("Smith") && !orderedLists.Contains("Patel"), "records whose lists are ordered otherwise kept their names: " + orderedLists);

        // pad is reused by the next checks to make items big enough to meet the budget.
        string pad = PadJson(11);
        foreach ((string firstTemplate, string secondTemplate) in new[]
                 {
                     ("[{\"f\":1},{\"pad\":PAD,\"f\":\"x\"}]", "[{\"f\":1},{\"f\":\"x\",\"pad\":PAD}]"),
                     ("[{\"g\":{\"f\":1}},{\"pad\":PAD,\"g\":{\"f\":1,\"h\":2}}]", "[{\"g\":{\"f\":1}},{\"g\":{\"f\":1,\"h\":2},\"pad\":PAD}]"),
                     ("[{\"f\":1},{\"pad\":PAD,\"f\":{\"x\":1}}]", "[{\"f\":1},{\"f\":{\"x\":1},\"pad\":PAD}]"),
                 })
        {
            // "PAD" is replaced as text, so each pair differs only in whether the pad comes before
            // or after the other field.
            string firstList = firstTemplate.Replace("PAD", pad);
            string secondList = secondTemplate.Replace("PAD", pad);
            // Records alternate between the two layouts, so merging meets the pad in different
            // places. The names must still be hidden.
            string merged = Text(Shape(Parse($"{{\"Smith\":{secondList},\"Jones\":{firstList},\"Brown\":{secondList},\"Patel\":{firstList}}}")));
            Check(merged.StartsWith("{\"{map}\":[4,") && !merged.Contains("Smith") && !merged.Contains("Patel"), "records merged past a budget kept their names: " + merged.Substring(0, Math.Min(merged.Length, 160)));
        }

        // A list holding only the pad value.
        string bigList = "[" + pad + "]";
        // The big list may not crowd out the object: both orders must shape the same and must
        // include "ok":"boolean".
        Check(Text(Shape(Parse("[" + bigList + ",{\"ok\":true}]"))) == Text(Shape(Parse("[{\"ok\":true}," + bigList + "]"))) && Text(Shape(Parse("[" + bigList + ",{\"ok\":true}]"))).Contains("\"ok\":\"boolean\""), "an object after a big list was cut: " + Text(Shape(Parse("[" + bigList + ",{\"ok\":true}]"))));

        // Builds a list with the big list first or last.
        string ListsWithBigList(bool bigFirst) => bigFirst ? "[[" + pad + "],{\"ok\":true}]" : "[{\"ok\":true},[" + pad + "]]";
        // Records alternate between the two orders, and the result must still be a map.
        string bigListFirst = Text(Shape(Parse($"{{\"Smith\":{ListsWithBigList(true)},\"Jones\":{ListsWithBigList(false)},\"Brown\":{ListsWithBigList(true)},\"Patel\":{ListsWithBigList(false)}}}")));
        Check(bigListFirst.StartsWith("{\"{map}\":[4,") && !bigListFirst.Contains("Smith") && !bigListFirst.Contains("Patel"), "records whose lists hold a big list before an object kept their names: " + bigListFirst.Substring(0, Math.Min(bigListFirst.Length, 160)));
        // Each record's second item has one field no other record has. Such sparse fields must
        // merge into a map rather than keep the names.
        string sparse = Text(Shape(Parse("{\"Smith\":[{\"code\":\"a\"},{\"code\":\"b\",\"dose\":1}],\"Jones\":[{\"code\":\"a\"},{\"code\":\"b\",\"route\":\"oral\"}],\"Brown\":[{\"code\":\"a\"},{\"code\":\"b\",\"unit\":\"mg\"}],\"Patel\":[{\"code\":\"a\"},{\"code\":\"b\",\"frequency\":\"daily\"}]}")));
        Check(sparse.StartsWith("{\"{map}\":[4,") && !sparse.Contains("Smith") && !sparse.Contains("Patel"), "sparse lists kept their names: " + sparse);
        // An empty record beside three like ones still joins the map.
        Check(Text(Shape(Parse("{\"Smith\":{},\"Jones\":{\"x\":1},\"Doe\":{\"x\":2},\"Roe\":{\"x\":3}}"))) == "{\"{map}\":[4,{\"x\":\"number\"}]}", "like records beside an empty one were not a map");

        // Records with the pad before or after a nested object, placed three "w" levels down.
        string RecordWithPad(bool padFirst) => padFirst ? "{\"pad\":" + pad + ",\"f\":{\"x\":1}}" : "{\"f\":{\"x\":1},\"pad\":" + pad + "}";
        string nestedRecords = Text(Shape(Parse($"{{\"w\":{{\"w\":{{\"w\":{{\"Smith\":{RecordWithPad(true)},\"Jones\":{RecordWithPad(false)},\"Brown\":{RecordWithPad(true)},\"Patel\":{RecordWithPad(false)}}}}}}}}}")));
        string blankShape = Text(Shape(Parse("")));
        Check(!nestedRecords.Contains("Smith") && !nestedRecords.Contains("Patel") && !blankShape.Contains("Smith") && !blankShape.Contains("Patel"), "records whose parts were cut or made a map kept their names: " + nestedRecords.Substring(0, Math.Min(nestedRecords.Length, 120)) + " " + blankShape);
        // Records whose lists differ only in length, and whose note is null in some and a string
        // in others, count as one shape.
        string countedRecords = Text(Shape(Parse("{\"Smith\":{\"meds\":[{\"n\":1}],\"note\":null},\"Jones\":{\"meds\":[{\"n\":1},{\"n\":2}],\"note\":\"x\"},\"Doe\":{\"meds\":[],\"note\":\"y\"},\"Roe\":{\"meds\":[{\"n\":3},{\"n\":4},{\"n\":5}],\"note\":null}}")));
        Check(countedRecords.StartsWith("{\"{map}\":[4,") && !countedRecords.Contains("Smith"), "records of one shape but their counts kept their names: " + countedRecords);
        // These all must become maps: parts sharing a key but differing in one field, lists of
        // one-field records, XML elements each with one distinct child, and pairs of empty
        // repeats.
        Check(Text(Shape(Parse("{\"patient\":{\"id\":1,\"name\":\"x\"},\"provider\":{\"id\":1,\"npi\":\"x\"},\"facility\":{\"id\":1,\"address\":\"x\"},\"payer\":{\"id\":1,\"plan\":\"x\"}}"))).StartsWith("{\"{map}\":[4,") && Text(Shape(Parse("{\"vitals\":[{\"a\":1}],\"labs\":[{\"b\":1}],\"meds\":[{\"c\":1}],\"notes\":[{\"d\":1}]}"))).StartsWith("{\"{map}\":[4,") && Text(XmlShape("<r><a><x/></a><b><y/></b><c><z/></c><d><w/></d></r>")).StartsWith("{\"r\":{\"{map}\":[4,") && Text(XmlShape("<r><a/><a/><b/><b/><c/><c/><d/><d/></r>")).StartsWith("{\"r\":{\"{map}\":[4,"), "parts of one kind were not a map");
        Check(Text(Shape(Parse("{\"A\":{\"x\":1},\"B\":{\"x\":1},\"C\":{\"x\":1},\"D\":[1]}"))).Contains("\"D\"") && Text(Shape(Parse(""))).Contains("\"A\"") && Text(XmlShape("<r><a><x/></a><b><y/></b><c><z/></c><d>text</d></r>")).Contains("\"a\"") && Text(XmlShape("<r><a><x/></a><b><y/></b><c><z/></c><d/><d/></r>")).Contains("\"a\"") && Text(XmlShape("<r><a><x/></a><b><y/></b><c><z/></c><d><w/></d><d><w/></d></r>")).Contains("\"a\""), "parts of mixed kinds were a map");

        // Four parts, one an empty list and three lists of one-field records.
        string[] parts = ["\"vitals\":[]", "\"labs\":[{\"test\":1}]", "\"meds\":[{\"drug\":1}]", "\"notes\":[{\"text\":\"x\"}]"];
        // Joins the parts in the given order and shapes the result.
        string Ordered(int[] order) => Text(Shape(Parse("{" + string.Join(',', order.Select(i => parts[i])) + "}")));
        // Three orders of the same parts must all become a map, so the rule does not depend on
        // which part comes first.
        Check(new[] { new[] { 0, 1, 2, 3 }, new[] { 1, 0, 2, 3 }, new[] { 3, 2, 1, 0 } }.Select(Ordered).All(shaped => shaped.StartsWith("{\"{map}\":[4,") && !shaped.Contains("vitals")), "the same parts in another order, another rule");
        Check(Text(Shape(Parse("[0,{\"details\":{\"error\":\"x\"}}]"))) == "[2,{\"details\":{\"error\":\"string\"}}]" && Text(Shape(Parse(""))).Contains("\"x\":\"number\""), "a record after a number went unsaid: " + Text(Shape(Parse("[0,{\"details\":{\"error\":\"x\"}}]"))));

        // Name-keyed XML children that share one child element.
        string xmlRecords = Text(XmlShape("<patients><Smith><age>1</age></Smith><Jones><age>2</age></Jones><Doe><age>3</age></Doe><Roe><age>4</age></Roe></patients>"));
        // They become a map, and an XML leaf is "string" even when its text is a number.
        Check(xmlRecords == "{\"patients\":{\"{map}\":[4,{\"age\":\"string\"}]}}", "XML children named by data were kept: " + xmlRecords);
        // Repeated XML elements merge. Attribute, child and text-only instances all count toward
        // the total, while a text-only instance adds no members.
        Check(Text(XmlShape("<r><i a=\"1\"/><i><b>x</b></i><i>text</i></r>")) == "{\"r\":{\"i\":[3,{\"@a\":\"string\",\"b\":\"string\"}]}}" && Text(XmlShape("<r><i>text</i><i a=\"1\"/></r>")) == "{\"r\":{\"i\":[2,{\"@a\":\"string\"}]}}", "an element's repeats were not taken together: " + Text(XmlShape("<r><i a=\"1\"/><i><b>x</b></i><i>text</i></r>")));
        // A document with a DOCTYPE gives no shape at all, so its entity declarations are never
        // expanded.
        Check(XmlShape("<!DOCTYPE x [<!ENTITY e SYSTEM \"file:///etc/passwd\">]><x>&e;</x>") == null, "an XML document type was read");
        // A body labelled text/html that parses as JSON is still shaped as JSON.
        Check(Text(BodyOf("text/html", "{\"a\":[1]}").Item1) == "{\"a\":[1,\"number\"]}", "JSON answered as text/html was not read");
        // Markup that is not XML data is not shaped.
        Check(BodyOf("text/html", "<html><body>Jane</body></html>").Item1 == null, "a page was shaped");
        // A URL-encoded form yields its keys in order and no values.
        Check(BodyOf("application/x-www-form-urlencoded", "PatientId=7654321&name=Jane").Item2.SequenceEqual(new[] { "PatientId", "name" }), "form keys");

        // A SOAP envelope with namespace prefixes, an xsi:type attribute and a CDATA section, to
        // be sent inside a form field named FormData.
        string envelope = "<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"x\"><Body><m:NOOP xmlns:m=\"NOOP\"><encounter xsi:type=\"xsd:string\"><id>30678</id><complaint><![CDATA[Jane Doe has a cough]]></complaint></encounter></m:NOOP></Body></S:Envelope>";
        (JsonNode?, List<string>?) soapFirst = BodyOf("text/plain", "FormData=" + Uri.EscapeDataString(envelope) + "&nCount=1");
        (JsonNode?, List<string>?) soapAfter = BodyOf("text/plain", "nCount=1&FormData=" + WebUtility.UrlEncode(envelope));
        // The same envelope after another field, encoded with WebUtility.UrlEncode (spaces as
        // '+'), must shape the same as when it comes first. Keys keep field order.
        Check(soapAfter.Item2!.SequenceEqual(new[] { "nCount", "FormData" }) && Text(soapAfter.Item1) == Text(BodyOf("text/plain", "FormData=" + Uri.EscapeDataString(envelope)).Item1), "a SOAP field after another, encoded as a form encodes it: " + Text(soapAfter.Item1));
        // The shape drops namespace prefixes from element and attribute names, shows CDATA as
        // "string", and keeps no values.
        Check(soapFirst.Item2!.SequenceEqual(new[] { "FormData", "nCount" }) && Text(soapFirst.Item1) == "{\"Envelope\":{\"Body\":{\"NOOP\":{\"encounter\":{\"@type\":\"string\",\"id\":\"string\",\"complaint\":\"string\"}}}}}", "a plain-text form's SOAP field: " + Text(soapFirst.Item1));
        (JsonNode?, List<string>?) soapForm = BodyOf("application/x-www-form-urlencoded; charset=UTF-8", "FormData=" + Uri.EscapeDataString(envelope));
        // Under a form content type with a charset parameter, the field shapes the same as under
        // text/plain.
        Check(soapForm.Item2!.SequenceEqual(new[] { "FormData" }) && Text(soapForm.Item1) == Text(soapFirst.Item1), "a form's SOAP field: " + Text(soapForm.Item1));

        (JsonNode? formShape, List<string>? formKeys) = BodyOf("application/x-www-form-urlencoded", "FormData=Jane+Doe&x=1");
        // A FormData field that is not XML, and another field carrying markup, give keys but no
        // shape.
        Check(formShape == null && formKeys!.SequenceEqual(new[] { "FormData", "x" }) && BodyOf("application/x-www-form-urlencoded", "note=" + Uri.EscapeDataString("<b>Jane Doe</b>")).Item1 == null, "a form's field that is no eCW SOAP envelope was shaped");
        (JsonNode?, List<string>?) escaped = BodyOf("text/html", "&lt;?xml version=&#34;1.0&#34;?&gt;\n&lt;SOAP-ENV:Envelope xmlns:SOAP-ENV=&#34;x&#34;&gt;&lt;SOAP-ENV:Body&gt;&lt;return&gt;&lt;status&gt;success&lt;/status&gt;&lt;/return&gt;&lt;/SOAP-ENV:Body&gt;&lt;/SOAP-ENV:Envelope&gt;");
        // An HTML-escaped SOAP response, declaration included, must be unescaped and shaped with
        // its prefixes dropped.
        Check(Text(escaped.Item1) == "{\"Envelope\":{\"Body\":{\"return\":{\"status\":\"string\"}}}}", "XML answered escaped: " + Text(escaped.Item1));
        // The same holds for escaped XML with no declaration.
        Check(Text(BodyOf("text/html", "&lt;return&gt;&lt;status&gt;success&lt;/status&gt;&lt;/return&gt;").Item1) == "{\"return\":{\"status\":\"string\"}}", "XML answered escaped, with no declaration");
        // Free text, a form with an empty key, forms whose fields are not an envelope, and escaped
        // markup that is not XML must all give neither a shape nor keys.
        Check(new[]
              {
                  ("text/plain", "Jane Doe has a cough"), ("text/plain", "=x"), ("text/plain", "HIV=positive"), ("text/plain", "HIV=positive&note=Jane"),
                  ("text/plain", "FormData=Jane Doe"), ("text/plain", "FormData=%3Cb%3EJane"), ("text/plain", "note=" + Uri.EscapeDataString("<b>Jane Doe</b>")),
                  ("text/html", "&lt;b&gt;Jane"),
              }.All(body => BodyOf(body.Item1, body.Item2) is (null, null)), "plain text that is no eCW form, or no XML");
        // MimeOf lower-cases the type and drops parameters after ';'. A value with a space but no
        // ';' gives null.
        Check(MimeOf("Application/JSON; charset=utf-8") == "application/json" && MimeOf("text/plain name=x") == null, "a mime type");

        string key = "0f1e2d3c4b5a6978";
        string iv = "8796a5b4c3d2e1f0";
        // EncryptForTest builds an address that DecryptAddress must turn back into the exact text
        // with the same pair.
        string encrypted = EncryptForTest("/mobiledoc/jsp/catalog/xml/rx/getRxAndDx.jsp?EncounterId=282349&PatientId=99001", key, iv);
        Check(DecryptAddress(encrypted, [(key, iv)]) == "/mobiledoc/jsp/catalog/xml/rx/getRxAndDx.jsp?EncounterId=282349&PatientId=99001", "an address was not decrypted");
        // A wrong key and text that is not base64 both give null instead of throwing.
        Check(DecryptAddress(encrypted, [("ffffffffffffffff", iv)]) == null && DecryptAddress("not base64!", [(key, iv)]) == null, "a wrong key decrypted");
        // EncryptedPart returns the unescaped query value of an encrypted address, and null for an
        // ordinary page address.
        Check(EncryptedPart(new Uri("https://e.test/mobiledoc/encreq/bflcontroller?qpqg19=" + Uri.EscapeDataString(encrypted) + "&endq=yes")) == encrypted && EncryptedPart(new Uri("https://e.test/mobiledoc/jsp/x.jsp")) == null, "the encrypted part");

        // Collects every record of the main recorder as its kind plus serialized JSON. Many later
        // checks read the last entry.
        var written = new List<(string Kind, string Json)>();
        // Logs, in order, every method the recorder asks for.
        var calls = new List<string>();
        void Written(string kind, Dictionary<string, object> fields) => written.Add((kind, JsonSerializer.Serialize(fields)));
        Task<JsonElement?> Answer(string method, object parameters)
        {
            calls.Add(method);
            // Post data and a response body come back for any request, so the values inside them
            // must never appear in a record.
            JsonElement? answer = method switch
            {
                "Network.getRequestPostData" => Parse("{\"postData\":\"PatientId=7654321&note=Jane+Doe\"}"),
                "Network.getResponseBody" => Parse("{\"body\":\"{\\\"patients\\\":[{\\\"name\\\":\\\"Jane Doe\\\",\\\"mrn\\\":\\\"7654321\\\"}]}\",\"base64Encoded\":false}"),
                _ => null,
            };
            return Task.FromResult(answer);
        }

        // Target "T1" on a page whose origin matches the request addresses below.
        PageRecorder recorder = new("T1", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp", Written, Answer);
        // Each event is awaited in full, so its records exist before the next check reads them.
        void Handle(string method, string json) => recorder.Handle(method, Parse(json)).Wait();

        // A same-origin XHR POST with form content and hasPostData, but no inline postData, so the
        // recorder must ask for the body.
        Handle("Network.requestWillBeSent", "{\"requestId\":\"1\",\"type\":\"XHR\",\"frameId\":\"F2\",\"timestamp\":10.0, \"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/rx/12345/rx.jsp\", \"request\":{\"url\":\"https://ecw.test/mobiledoc/jsp/webemr/getRx.jsp?PatientId=7654321&encId=9\",\"method\":\"post\", \"headers\":{\"Content-Type\":\"application/x-www-form-urlencoded\"},\"hasPostData\":true}, \"initiator\":{\"type\":\"script\",\"stack\":{\"callFrames\":[{\"url\":\"https://ecw.test/js/bundle_2.js\"}]}}}");
        // The response is labelled text/html, yet the body Answer returns is JSON.
        Handle("Network.responseReceived", "{\"requestId\":\"1\",\"response\":{\"status\":200,\"mimeType\":\"text/html\"}}");
        Handle("Network.loadingFinished", "{\"requestId\":\"1\",\"timestamp\":10.412,\"encodedDataLength\":180}");
        // Only the end of a request writes its record, so exactly one record exists now.
        Check(written.Count == 1 && written[0].Kind == "ecw.request", "an eCW request was not recorded");
        JsonElement request = Parse(written[0].Json);
        // 10.0 to 10.412 gives 412 ms. The frame's numeric segment becomes {n}, and "post" is
        // upper-cased. Query and form keep names only, and the response keeps types only.
        Check(request.GetProperty("path").GetString() == "/mobiledoc/jsp/webemr/getRx.jsp"
              && request.GetProperty("frame").GetString() == "/mobiledoc/jsp/webemr/rx/{n}/rx.jsp"
              && request.GetProperty("method").GetString() == "POST"
              && request.GetProperty("by").GetString() == "ecw"
              && request.GetProperty("status").GetInt32() == 200
              && request.GetProperty("duration_ms").GetInt64() == 412
              && request.GetProperty("bytes").GetInt64() == 180
              && request.GetProperty("type").GetString() == "xhr"
              && request.GetProperty("query").GetRawText() == "[\"PatientId\",\"encId\"]"
              && request.GetProperty("form").GetRawText() == "[\"PatientId\",\"note\"]"
              && request.GetProperty("response").GetRawText() == "{\"patients\":[1,{\"name\":\"string\",\"mrn\":\"string\"}]}"
              && !request.GetProperty("encrypted").GetBoolean(), "the request's structure: " + written[0].Json);
        // No value from the address, the post data, the body or the frame path may appear.
        Check(!written[0].Json.Contains("Jane") && !written[0].Json.Contains("7654321") && !written[0].Json.Contains("12345"), "a value reached a record: " + written[0].Json);

        // A request to another origin and a same-origin script are both dropped in Sent, so their
        // finish events find nothing.
        Handle("Network.requestWillBeSent", "{\"requestId\":\"2\",\"type\":\"XHR\",\"request\":{\"url\":\"https://cdn.example/x.json\",\"method\":\"GET\"}}");
        Handle("Network.requestWillBeSent", "{\"requestId\":\"3\",\"type\":\"Script\",\"request\":{\"url\":\"https://ecw.test/js/a.js\",\"method\":\"GET\"}}");
        Handle("Network.loadingFinished", "{\"requestId\":\"2\",\"timestamp\":11}");
        Handle("Network.loadingFinished", "{\"requestId\":\"3\",\"timestamp\":11}");
        Check(written.Count == 1, "another site's request, or a script, was recorded");

        // A Document in frame "T1", the recorder's own target, writes a screen record at once,
        // before the request ends.
        Handle("Network.requestWillBeSent", "{\"requestId\":\"4\",\"type\":\"Document\",\"frameId\":\"T1\",\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/index.jsp\", \"request\":{\"url\":\"https://ecw.test/mobiledoc/jsp/webemr/index.jsp?TrUserId=55\",\"method\":\"GET\"}}");
        Check(written[^1].Kind == "ecw.screen" && Parse(written[^1].Json).GetProperty("top").GetBoolean() && Parse(written[^1].Json).GetProperty("frame").GetString() == "/mobiledoc/jsp/webemr/index.jsp", "a screen");
        Handle("Network.loadingFinished", "{\"requestId\":\"4\",\"timestamp\":12,\"encodedDataLength\":90000}");
        // Ending it must not ask for a body. After the two calls made for request 1, no
        // getResponseBody may follow.
        Check(!calls.Skip(2).Contains("Network.getResponseBody"), "a page's HTML was read");

        // The initiator stack names a bridge script, and the check expects the other "by" label
        // for it.
        Handle("Network.requestWillBeSent", "{\"requestId\":\"5\",\"type\":\"XHR\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/x.jsp\",\"method\":\"GET\"}, \"initiator\":{\"type\":\"script\",\"stack\":{\"callFrames\":[{\"url\":\"norlevia-cdp-bridge.js\"}]}}}");
        Handle("Network.loadingFailed", "{\"requestId\":\"5\",\"timestamp\":13}");
        // A failed load is written with status 0.
        Check(Parse(written[^1].Json).GetProperty("by").GetString() == "norlevia" && Parse(written[^1].Json).GetProperty("status").GetInt32() == 0, "Norlevia's failed request");

        // An encrypted address in query form. The finish reports 10,485,761 bytes, one past
        // MaxBody.
        Handle("Network.requestWillBeSent", "{\"requestId\":\"6\",\"type\":\"XHR\",\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/index.jsp\", \"request\":{\"url\":\"https://ecw.test/mobiledoc/encreq/bflcontroller?qpqg19=" + Uri.EscapeDataString(encrypted) + "&endq=yes\",\"method\":\"POST\"}}");
        Handle("Network.loadingFinished", "{\"requestId\":\"6\",\"timestamp\":14,\"encodedDataLength\":10485761}");
        JsonElement encryptedRequest = Parse(written[^1].Json);
        // The record carries the decrypted path and query names and encrypted true. It has no
        // query value, and its response is cut without the body being asked for.
        Check(encryptedRequest.GetProperty("path").GetString() == "/mobiledoc/jsp/catalog/xml/rx/getRxAndDx.jsp"
              && encryptedRequest.GetProperty("query").GetRawText() == "[\"EncounterId\",\"PatientId\"]"
              && encryptedRequest.GetProperty("encrypted").GetBoolean()
              && !written[^1].Json.Contains("282349")
              && encryptedRequest.GetProperty("response").GetString() == "cut", "an encrypted address: " + written[^1].Json);
        // No record may contain the key text.
        Check(!written.Any(entry => entry.Json.Contains(key)), "eCW's key was written");

        // The encrypted text is a relative address. The record resolves it against the document
        // URL's directory, which gives ".../rx/getRx.jsp".
        string relative = EncryptForTest("getRx.jsp?PatientId=7654321", key, iv);
        Handle("Network.requestWillBeSent", "{\"requestId\":\"8\",\"type\":\"XHR\",\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/rx/index.jsp\", \"request\":{\"url\":\"https://ecw.test/mobiledoc/encreq/bflcontroller?qpqg19=" + Uri.EscapeDataString(relative) + "&endq=yes\",\"method\":\"smith\"}}");
        Handle("Network.loadingFinished", "{\"requestId\":\"8\",\"timestamp\":15}");
        // The method "smith" is not one of the known verbs, so it is written as "OTHER".
        Check(Parse(written[^1].Json).GetProperty("path").GetString() == "/mobiledoc/jsp/webemr/rx/getRx.jsp" && Parse(written[^1].Json).GetProperty("method").GetString() == "OTHER", "a relative address, or a method: " + written[^1].Json);

        (string Path, string Encrypted) pathForm = Enumerable.Range(0, 400)
            .Select(i => "/mobiledoc/jsp/" + new string((char)('a' + i % 26), 1 + i / 26) + ".jsp")
            .Select(path => (Path: path, Encrypted: EncryptForTest(path, key, iv)))
            .First(pair => pair.Encrypted.Contains('+'));
        // Of up to 400 short paths, the first whose encrypted form contains '+' is sent as a path
        // segment, with the '+' left raw.
        Handle("Network.requestWillBeSent", "{\"requestId\":\"9\",\"type\":\"XHR\",\"documentURL\":\"https://ecw.test/mobiledoc/jsp/webemr/index.jsp\", \"request\":{\"url\":\"https://ecw.test/mobiledoc/encreq/" + pathForm.Encrypted + "\",\"method\":\"GET\"}}");
        Handle("Network.loadingFinished", "{\"requestId\":\"9\",\"timestamp\":16}");
        // The '+' must be read as itself, not as a space, for decryption to give the path back.
        Check(Parse(written[^1].Json).GetProperty("path").GetString() == pathForm.Path, "a path-form address with a +: " + written[^1].Json);

        // The body answer holds over ten million numbers, while the finish event reports only
        // 1,024 bytes.
        PageRecorder oversized = new("T1", "https://ecw.test/", Written, (method, _) => Task.FromResult<JsonElement?>(method == "Network.getResponseBody" ? Parse("{\"body\":\"[" + string.Join(',', Enumerable.Repeat("1", 10485770)) + "]\",\"base64Encoded\":false}") : null));
        oversized.Handle("Network.requestWillBeSent", Parse("{\"requestId\":\"10\",\"type\":\"XHR\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/big.jsp\",\"method\":\"GET\"}}")).Wait();
        oversized.Handle("Network.loadingFinished", Parse("{\"requestId\":\"10\",\"timestamp\":1,\"encodedDataLength\":1024}")).Wait();
        // The cut must come from the body's real size, not the reported transfer size.
        Check(Parse(written[^1].Json).GetProperty("response").GetString() == "cut", "a body bigger than its bound was shaped, or went unsaid");

        var abandoned = new List<Dictionary<string, object>>();
        PageRecorder left = new("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.request")
            {
                abandoned.Add(fields);
            }
        }, Nothing);
        // Sends an XHR GET with the given timestamp, formatted invariantly so that a comma decimal
        // separator cannot break the JSON.
        void Send(int id, double time) => left.Handle("Network.requestWillBeSent", Parse($"{{\"requestId\":\"{id}\",\"type\":\"XHR\",\"timestamp\":{time.ToString(CultureInfo.InvariantCulture)},\"request\":{{\"url\":\"https://ecw.test/x.jsp\",\"method\":\"GET\"}}}}")).Wait();
        // Five hundred requests, all sent at 100 seconds.
        for (int i = 0; i < 500; i++)
        {
            Send(i, 100);
        }
        // At 150 the bound is 150 − 120 = 30, and 100 is not below it, so none is let go.
        Send(500, 150);
        Check(left.Pending == 501 && abandoned.Count == 0, "a request still young was let go");
        // At 260 the bound is 140. The 500 requests from 100 are abandoned, the one from 150 stays
        // and the new one joins it, leaving 2.
        Send(501, 260);
        Check(left.Pending == 2 && abandoned.Count == 500 && abandoned.All(fields => fields["abandoned"] is true && !fields.ContainsKey("status") && fields["path"] as string == "/x.jsp"), "requests let go were not written as abandoned: " + left.Pending + " " + abandoned.Count);
        // Abandon writes the two still waiting, for 502 records in all.
        left.Abandon();
        Check(left.Pending == 0 && abandoned.Count == 502, "requests still waiting at the end were not written");

        var gaps = new List<(string Kind, Dictionary<string, object> Fields)>();
        void Gapped(string kind, Dictionary<string, object> fields) => gaps.Add((kind, fields));
        // A gap is written with its fields as given, and lost stays a long.
        new PageRecorder("T1", "https://ecw.test/", Gapped, Nothing).Gap("events", "queue_full", 37L, null);
        Check(gaps.Count == 1 && gaps[0].Kind == "ecw.gap" && gaps[0].Fields["what"] as string == "events" && gaps[0].Fields["reason"] as string == "queue_full" && gaps[0].Fields["lost"] is 37L, "a gap was not said");

        var waiting = new List<Dictionary<string, object>>();
        PageRecorder waitingRecorder = new("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.request")
            {
                waiting.Add(fields);
            }
        }, Nothing);
        // 100,000 distinct keys, used as a form body here and as a query string below.
        string manyFields = string.Join('&', Enumerable.Range(0, 100000).Select(i => "f" + Letters(i) + "=1"));
        for (int i = 0; i < 20; i++)
        {
            // The post data is inline, so Nothing is never asked.
            waitingRecorder.Handle("Network.requestWillBeSent", Parse(JsonSerializer.Serialize(new { requestId = $"W{i}", type = "XHR", request = new { url = "https://ecw.test/mobiledoc/save.jsp", method = "POST", postData = manyFields, headers = new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" } } }))).Wait();
        }
        waitingRecorder.Abandon();
        // Under MaxKept, early requests keep all 100,000 keys, while later ones are cut to a "cut"
        // body with no form. Both kinds must appear among the twenty.
        Check(waiting.Count == 20
              && waiting.Any(fields => fields["form"] is List<string> { Count: 100000 })
              && waiting.Any(fields => fields.TryGetValue("body", out object? body) && body is JsonValue value && value.GetValue<string>() == "cut" && !fields.ContainsKey("form")),
              "waiting requests kept their bodies past their bound: " + string.Join(",", waiting.Select(fields => fields.ContainsKey("form") ? "f" : "c")));

        var queried = new List<Dictionary<string, object>>();
        PageRecorder queryRecorder = new("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.request")
            {
                queried.Add(fields);
            }
        }, Nothing);
        for (int i = 0; i < 20; i++)
        {
            // The same keys as a query string on GETs.
            queryRecorder.Handle("Network.requestWillBeSent", Parse(JsonSerializer.Serialize(new { requestId = $"Q{i}", type = "XHR", request = new { url = "https://ecw.test/mobiledoc/find.jsp?" + manyFields, method = "GET" } }))).Wait();
        }
        queryRecorder.Abandon();
        // Early requests keep 100,000 names and later ones get just {cut}. A GET never has a body.
        Check(queried.Count == 20
              && queried.Any(fields => fields["query"] is List<string> { Count: 100000 })
              && queried.Any(fields => fields["query"] is List<string> names && names.SequenceEqual(new[] { "{cut}" }))
              && queried.All(fields => !fields.ContainsKey("body")),
              "waiting requests kept their query names past their bound: " + string.Join(",", queried.Select(fields => (fields["query"] as List<string>)?.Count)));

        // 250,000 "/segment" parts make a 2,000,000-character path. Size gives 4,000,024 for it
        // and the same for the frame, so each request costs about 8 MB. Four fit under MaxKept's
        // 33,554,432, and later ones are cut.
        string waitingPath = string.Concat(Enumerable.Repeat("/segment", 250000));
        var pathed = new List<Dictionary<string, object>>();
        PageRecorder pathRecorder = new("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.request")
            {
                pathed.Add(fields);
            }
        }, (method, _) => Task.FromResult<JsonElement?>(method == "Network.getRequestPostData" ? Parse("{\"postData\":\"alpha=1&beta=2\"}") : null));
        for (int i = 0; i < 20; i++)
        {
            pathRecorder.Handle("Network.requestWillBeSent", Parse(JsonSerializer.Serialize(new { requestId = $"P{i}", type = "XHR", documentURL = "https://ecw.test" + waitingPath, request = new { url = "https://ecw.test" + waitingPath, method = "POST", hasPostData = true, headers = new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" } } }))).Wait();
        }
        for (int i = 0; i < 20; i++)
        {
            // Each end writes its record. No body is answered, so the records carry no response.
            pathRecorder.Handle("Network.loadingFinished", Parse($"{{\"requestId\":\"P{i}\",\"encodedDataLength\":0}}")).Wait();
        }
        List<Dictionary<string, object>> cutPaths = pathed.Where(fields => fields["path"] as string == "/{cut}").ToList();
        // Every cut record must show /{cut} for both path and frame, a "cut" body and no form.
        Check(pathed.Count == 20
              && pathed.Any(fields => fields["path"] as string == waitingPath)
              && cutPaths.Count > 0
              && cutPaths.All(fields => fields["frame"] as string == "/{cut}" && fields["body"] is JsonValue body && body.GetValue<string>() == "cut" && !fields.ContainsKey("form")),
              "waiting requests kept their paths past their bound: " + string.Join(",", pathed.Select(fields => (fields["path"] as string)?.Length)));

        var thrown = new List<Dictionary<string, object>>();
        PageRecorder throwing = new("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.request")
            {
                thrown.Add(fields);
            }
        }, (_, _) => throw new OperationCanceledException());
        // A GET asks nothing while it is sent, so the throw comes only when its body is asked for
        // at the end.
        throwing.Handle("Network.requestWillBeSent", Parse("{\"requestId\":\"X1\",\"type\":\"XHR\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/x.jsp\",\"method\":\"GET\"}}")).Wait();
        throwing.Handle("Network.responseReceived", Parse("{\"requestId\":\"X1\",\"response\":{\"status\":200,\"mimeType\":\"application/json\"}}")).Wait();
        // The check below expects the exception to be absorbed into a "cut" response, not to reach
        // this catch.
        try
        {
            throwing.Handle("Network.loadingFinished", Parse("{\"requestId\":\"X1\",\"timestamp\":1,\"encodedDataLength\":100}")).Wait();
        }
        catch
        {
        }
        Check(thrown.Count == 1 && thrown[0].TryGetValue("response", out object? thrownResponse) && thrownResponse is JsonValue thrownValue && thrownValue.GetValue<string>() == "cut", "a request whose answer could not be asked for went unsaid");

        gaps.Clear();
        // One click and one {"lost":7} item. The click is written, and the loss becomes a gap with
        // reason page_buffer.
        new PageRecorder("T1", "https://ecw.test/", Gapped, Nothing).Clicks(Parse("[{\"frame\":\"/a\",\"tag\":\"button\"},{\"lost\":7}]"));
        Check(gaps.Count == 2 && gaps[1].Kind == "ecw.gap" && gaps[1].Fields["reason"] as string == "page_buffer" && gaps[1].Fields["lost"] is 7L, "the page's lost clicks went unsaid");

        gaps.Clear();
        DateTime clickedAt = DateTime.UtcNow.AddSeconds(-20);
        // The loss item's own time becomes the gap's "at", and the order of items is kept: gap
        // first, then the click.
        new PageRecorder("T1", "https://ecw.test/", Gapped, Nothing).Clicks(Parse($"[{{\"lost\":4,\"at\":\"{clickedAt:O}\"}},{{\"frame\":\"/a\",\"tag\":\"button\",\"at\":\"{clickedAt:O}\"}}]"));
        Check(gaps.Count == 2 && gaps[0].Kind == "ecw.gap" && gaps[0].Fields["at"] is DateTime gapAt && gapAt == clickedAt && gaps[1].Kind == "ecw.click", "the page's lost clicks were said at another time: " + string.Join(" | ", gaps.Select(g => g.Kind)));

        var unread = new List<Dictionary<string, object>>();
        PageRecorder unreadRecorder = new("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.request")
            {
                unread.Add(fields);
            }
        }, Nothing);
        // hasPostData is set, but the call answers nothing.
        unreadRecorder.Handle("Network.requestWillBeSent", Parse("{\"requestId\":\"U1\",\"type\":\"XHR\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/fax.jsp\",\"method\":\"POST\",\"hasPostData\":true}}")).Wait();
        unreadRecorder.Handle("Network.loadingFinished", Parse("{\"requestId\":\"U1\",\"timestamp\":1,\"encodedDataLength\":10}")).Wait();
        // The body must still be shown, as "cut".
        Check(unread.Count == 1 && unread[0]["body"] is JsonValue unreadBody && unreadBody.GetValue<string>() == "cut", "a body never had went unsaid: " + (unread.Count > 0 ? JsonSerializer.Serialize(unread[0]) : "nothing"));

        PageRecorder unreadable = new("T1", "https://ecw.test/", Written, Nothing);
        // An encrypted query value that no pair decrypts.
        unreadable.Handle("Network.requestWillBeSent", Parse("{\"requestId\":\"7\",\"type\":\"XHR\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/encreq/bflcontroller?qpqg19=AAAAAAAAAAAAAAAAAAAAAA%3D%3D\",\"method\":\"GET\"}}")).Wait();
        unreadable.Handle("Network.loadingFinished", Parse("{\"requestId\":\"7\",\"timestamp\":1}")).Wait();
        // The segment is then kept only as {x}.
        Check(Parse(written[^1].Json).GetProperty("path").GetString() == "/mobiledoc/encreq/{x}", "an unreadable address was kept");

        // Two events under one id, the second carrying a 302 redirectResponse that ends the first
        // hop. Frame F9 is not the target, so no screen is written.
        Handle("Network.requestWillBeSent", "{\"requestId\":\"8\",\"type\":\"Document\",\"frameId\":\"F9\",\"request\":{\"url\":\"https://ecw.test/a.jsp\",\"method\":\"GET\"}}");
        Handle("Network.requestWillBeSent", "{\"requestId\":\"8\",\"type\":\"Document\",\"frameId\":\"F9\",\"request\":{\"url\":\"https://ecw.test/b.jsp\",\"method\":\"GET\"}, \"redirectResponse\":{\"status\":302,\"mimeType\":\"text/html\"}}");
        Check(written.Any(entry => entry.Kind == "ecw.request" && Parse(entry.Json).GetProperty("path").GetString() == "/a.jsp" && Parse(entry.Json).GetProperty("status").GetInt32() == 302), "a redirect's first hop");

        int writtenBeforeClick = written.Count;
        // A click with an id, a name, a role, three classes and text, followed by an item with no
        // tag and a bare string. The check further down expects one record from them.
        recorder.Clicks(Parse("[{\"frame\":\"/mobiledoc/jsp/webemr/rx/12345/rx.jsp\",\"tag\":\"button\",\"element_id\":\"btnSave77\",\"name\":\"save\", \"classes\":[\"btn\",\"Jane Doe\",\"row1234\"],\"role\":\"button\",\"input_type\":\"\",\"text\":\"Jane Doe\"},{\"frame\":\"/x\"},\"junk\"]"));

        var stampedClicks = new List<Dictionary<string, object>>();
        new PageRecorder("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.click")
            {
                stampedClicks.Add(fields);
            }
        }, Nothing).Clicks(Parse(""));
        Check(stampedClicks.Count == 1 && stampedClicks[0]["tag"] as string == "h1" && stampedClicks[0]["at"] is DateTime stampedAt && stampedAt == new DateTime(2026, 10, 22, 3, 14, 58, 250, DateTimeKind.Utc) && stampedAt.Kind == DateTimeKind.Utc, "a click's own time, or its tag");

        // Ten well-formed classes must all stay.
        var classed = new List<Dictionary<string, object>>();
        new PageRecorder("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.click")
            {
                classed.Add(fields);
            }
        }, Nothing).Clicks(Parse("[{\"frame\":\"/a\",\"tag\":\"div\",\"classes\":[" + string.Join(',', Enumerable.Range(0, 10).Select(i => "\"c-" + Letters(i) + "\"")) + "]}]"));
        Check(classed.Count == 1 && classed[0]["classes"] is List<string> { Count: 10 }, "a click's classes were cut");
        // A hundred form keys must all stay.
        List<string>? manyKeys = BodyOf("application/x-www-form-urlencoded", string.Join('&', Enumerable.Range(0, 100).Select(i => "field" + Letters(i) + "=1"))).Item2;
        Check(manyKeys != null && manyKeys.Count == 100, "a form's keys were cut");

        // A response of 1,500,000 numbers, under MaxBody, reported as 3,000,000 bytes.
        var big = new List<Dictionary<string, object>>();
        PageRecorder bigRecorder = new("T1", "https://ecw.test/", (kind, fields) =>
        {
            if (kind == "ecw.request")
            {
                big.Add(fields);
            }
        }, (method, _) => Task.FromResult<JsonElement?>(method == "Network.getResponseBody" ? Parse("{\"body\":\"[" + string.Join(',', Enumerable.Repeat("1", 1500000)) + "]\",\"base64Encoded\":false}") : null));
        // A FormData field holding a 100,000-character XML element, well under the body bound.
        string bigSave = "FormData=" + Uri.EscapeDataString("<x>" + new string('a', 100000) + "</x>") + "&nCount=1";
        bigRecorder.Handle("Network.requestWillBeSent", Parse(JsonSerializer.Serialize(new { requestId = "B1", type = "XHR", request = new { url = "https://ecw.test/mobiledoc/save.jsp", method = "POST", postData = bigSave, headers = new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" } } }))).Wait();
        bigRecorder.Handle("Network.responseReceived", Parse("{\"requestId\":\"B1\",\"response\":{\"status\":200,\"mimeType\":\"application/json\"}}")).Wait();
        bigRecorder.Handle("Network.loadingFinished", Parse("{\"requestId\":\"B1\",\"timestamp\":1,\"encodedDataLength\":3000000}")).Wait();
        // Both the field's XML and the long response must be shaped, not cut.
        Check(big.Count == 1 && big[0]["form"] is List<string> { Count: 2 } && Text(big[0]["body"] as JsonNode) == "{\"x\":\"string\"}" && Text(big[0]["response"] as JsonNode) == "[1500000,\"number\"]", "a big save or answer was not read: " + (big.Count > 0 ? JsonSerializer.Serialize(big[0]) : "nothing"));

        // 1,500,000 numbers are read. 5,242,890 numbers are 10,485,781 characters, over MaxBody.
        // 5,242,890 'é' are only 5,242,894 characters but 10,485,784 UTF-8 bytes, so they must be
        // cut by byte count.
        foreach ((int length, bool read, bool accented) in new[] { (1500000, true, false), (5242890, false, false), (5242890, false, true) })
        {
            var fetched = new List<Dictionary<string, object>>();
            string sent = accented ? "[\"" + new string('é', length) + "\"]" : "[" + string.Join(',', Enumerable.Repeat("1", length)) + "]";
            PageRecorder saving = new("T1", "https://ecw.test/", (kind, fields) =>
            {
                if (kind == "ecw.request")
                {
                    fetched.Add(fields);
                }
            }, (method, _) => Task.FromResult<JsonElement?>(method == "Network.getRequestPostData" ? Parse(JsonSerializer.Serialize(new { postData = sent })) : null));
            saving.Handle("Network.requestWillBeSent", Parse("{\"requestId\":\"F1\",\"type\":\"XHR\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/save.jsp\",\"method\":\"POST\",\"hasPostData\":true,\"headers\":{\"Content-Type\":\"application/json\"}}}")).Wait();
            saving.Handle("Network.loadingFinished", Parse("{\"requestId\":\"F1\",\"encodedDataLength\":0}")).Wait();
            Check(fetched.Count == 1 && Text(fetched[0]["body"] as JsonNode) == (read ? $"[{length},\"number\"]" : "\"cut\"") && (!accented || sent.Length <= 10485760L), $"a save of {sent.Length} characters asked for: " + (fetched.Count > 0 ? Text(fetched[0]["body"] as JsonNode) : "nothing"));
        }

        // The two large answers exceed 10,485,760 UTF-8 bytes whether sent plain or as base64.
        // 1,000,000 'é' (2,000,004 bytes) is shaped either way.
        string accentedAnswer = "[\"" + new string('é', 5242890) + "\"]";
        string numbersAnswer = "[" + string.Join(',', Enumerable.Repeat("1", 5242890)) + "]";
        string smallAccented = "[\"" + new string('é', 1000000) + "\"]";
        foreach ((string answerText, bool base64, string expected) in new[]
                 {
                     (numbersAnswer, false, "\"cut\""),
                     (accentedAnswer, false, "\"cut\""),
                     (Convert.ToBase64String(Encoding.UTF8.GetBytes(accentedAnswer)), true, "\"cut\""),
                     (smallAccented, false, "[1,\"string\"]"),
                     (Convert.ToBase64String(Encoding.UTF8.GetBytes(smallAccented)), true, "[1,\"string\"]"),
                 })
        {
            var compressed = new List<Dictionary<string, object>>();
            PageRecorder answering = new("T1", "https://ecw.test/", (kind, fields) =>
            {
                if (kind == "ecw.request")
                {
                    compressed.Add(fields);
                }
            }, (method, _) => Task.FromResult<JsonElement?>(method == "Network.getResponseBody" ? Parse(JsonSerializer.Serialize(new { body = answerText, base64Encoded = base64 })) : null));
            answering.Handle("Network.requestWillBeSent", Parse("{\"requestId\":\"Z1\",\"type\":\"XHR\",\"request\":{\"url\":\"https://ecw.test/mobiledoc/x.jsp\",\"method\":\"GET\"}}")).Wait();
            answering.Handle("Network.responseReceived", Parse("{\"requestId\":\"Z1\",\"response\":{\"status\":200,\"mimeType\":\"application/json\"}}")).Wait();
            // 40,000 reported bytes is under MaxBody, so each outcome comes from the decoded body
            // itself.
            answering.Handle("Network.loadingFinished", Parse("{\"requestId\":\"Z1\",\"encodedDataLength\":40000}")).Wait();
            Check(compressed.Count == 1 && Text(compressed[0]["response"] as JsonNode) == expected, $"a compressed answer of {answerText.Length} characters (base64 {base64}): " + (compressed.Count > 0 ? Text(compressed[0]["response"] as JsonNode) : "nothing"));
        }

        int manyClicks = 0;
        // 1,200 clicks in one list must all be written, none dropped.
        new PageRecorder("T1", "https://ecw.test/", (kind, _) =>
        {
            if (kind == "ecw.click")
            {
                manyClicks++;
            }
        }, Nothing).Clicks(Parse("[" + string.Join(',', Enumerable.Repeat("{\"frame\":\"/a\",\"tag\":\"button\"}", 1200)) + "]"));
        Check(manyClicks == 1200, "clicks drained: " + manyClicks);
        // In the earlier click, digits in the frame and element id are replaced. The class with a
        // space is dropped and "row1234" becomes "row{n}". Empty input_type and the text are left
        // out, and the tagless item and the string give nothing.
        Check(written.Count == writtenBeforeClick + 1 && written[^1].Kind == "ecw.click" && written[^1].Json == "{\"frame\":\"/mobiledoc/jsp/webemr/rx/{n}/rx.jsp\",\"tag\":\"button\",\"role\":\"button\",\"element_id\":\"btnSave{n}\",\"name\":\"save\",\"classes\":[\"btn\",\"row{n}\"]}", "a click: " + written[^1].Json);

        var screens = new List<(string Kind, Dictionary<string, object> Fields)>();
        // Two screen items from the page: one with a route and top true, one with an empty route
        // and top false.
        new PageRecorder("T1", "https://ecw.test/", (kind, fields) => screens.Add((kind, fields)), Nothing).Clicks(Parse("[{\"screen\":true,\"at\":\"2026-10-22T03:14:59.500Z\",\"frame\":\"/mobiledoc/jsp/webemr/index.jsp\",\"route\":\"/mobiledoc/jsp/webemr/progressnotes/12345/Jane%20Doe\",\"top\":true},{\"screen\":true,\"frame\":\"/mobiledoc/jsp/webemr/rx/12345/a.jsp\",\"route\":\"\",\"top\":false}]"));
        // The route is templated like a path, and an empty route is left out. The "at" string
        // becomes a UTC DateTime, and screen items carry no tag.
        Check(screens.Count == 2
              && screens.All(s => s.Kind == "ecw.screen")
              && screens[0].Fields["frame"] as string == "/mobiledoc/jsp/webemr/index.jsp"
              && screens[1].Fields["frame"] as string == "/mobiledoc/jsp/webemr/rx/{n}/a.jsp"
              && screens[0].Fields["route"] as string == "/mobiledoc/jsp/webemr/progressnotes/{n}/{x}"
              && screens[0].Fields["top"] is true
              && screens[0].Fields["at"] is DateTime screenAt && screenAt == new DateTime(2026, 10, 22, 3, 14, 59, 500, DateTimeKind.Utc)
              && !screens[1].Fields.ContainsKey("route")
              && screens[1].Fields["top"] is false
              && !screens[1].Fields.ContainsKey("tag"),
              "a screen by its route: " + string.Join(" | ", screens.Select(s => string.Join(",", s.Fields.Select(f => f.Key + "=" + f.Value?.ToString())))));

        // A fresh folder under the temp path, so runs never share log files.
        string folder = Path.Combine(Path.GetTempPath(), "norlevia-debug-capture-test-" + Guid.NewGuid().ToString("N"));
        // Recording ids are GUID strings. A non-GUID id is tried below and leaves recording off.
        string recording = "0f8fad5b-d9cb-469f-a165-70867728950e";
        string nextRecording = "7c9e6679-7425-40de-944b-e07fc1f90ae7";
        try
        {
            // The log clock is fixed, so every record lands in the same day's file.
            DateTime now = new(2026, 10, 22, 3, 0, 0, DateTimeKind.Utc);
            // epoch and confirmed are read by the confirmation callback each time it is asked, so
            // changing them acts at once.
            long epoch = 1;
            bool confirmed = true;
            // The callback answers true only while confirmed and only for the current epoch. The
            // last argument is null here, while later captures pass a free-space function.
            DebugCapture capture = new(new LauncherLog(folder, () => now, "debug", "kind", long.MaxValue, false), asked => confirmed && asked == epoch, null);
            // While off, Write creates no file.
            capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            Check(!File.Exists(capture.Log.PathFor(now)), "a recording that is off wrote");
            // No id, a non-GUID id, and no ticket each leave it off.
            capture.Set(true, "companion", null, 1);
            capture.Set(true, "companion", "Jane Doe", 1);
            capture.Set(true, "companion", recording, null);
            Check(!capture.On, "a recording went on without its id or its ticket");
            capture.Set(true, "companion", recording, 1);
            Check(capture.On, "a recording under the current ticket did not start");
            // The record brings its own kind and source. The check expects the kind given to Write
            // and the source "launcher" instead.
            capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a", ["kind"] = "forged", ["source"] = "x" }, recording, 1);
            capture.Write("ecw.click", new Dictionary<string, object> { ["frame"] = "/a", ["tag"] = "button" }, recording, 1);
            LauncherLog.Page page = capture.Log.Read(null, 200, 49152, 1048576);
            // seq counts records in the file from 1, each record carries recording_id, and the
            // file is named from the "debug" prefix and the clock's day.
            Check(page.Events.Count == 2
                  && page.Events[0].GetProperty("kind").GetString() == "ecw.screen"
                  && page.Events[0].GetProperty("source").GetString() == "launcher"
                  && page.Events[1].GetProperty("seq").GetInt64() == 2
                  && page.Events[1].GetProperty("recording_id").GetString() == recording
                  && Path.GetFileName(capture.Log.PathFor(now)) == "debug-20261022.jsonl", "the recording's file");
            // A log with another prefix in the same folder keeps its own file, so each side reads
            // only its own events.
            new LauncherLog(folder, () => now, "launcher", "action", LauncherLog.MaxFileBytes, false).Append("app.start", "ok", null);
            Check(capture.Log.Read(null, 200, 49152, 1048576).Events.Count == 2 && new LauncherLog(folder, () => now, "launcher", "action", LauncherLog.MaxFileBytes, false).Read(null, 200, 49152, 1048576).Events.Count == 1, "the two logs mixed");

            // Raising epoch revokes ticket 1. The next write under it turns capture off and writes
            // nothing.
            epoch = 2;
            capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/r" }, recording, 1);
            Check(!capture.On && capture.Log.Read(null, 200, 49152, 1048576).Events.Count == 2, "a recording outlived a revocation");
            // Ticket 1 is now refused.
            capture.Set(true, "companion", recording, 1);
            Check(!capture.On, "a stale ticket started a recording");
            // On asks the callback each time it is read: false while unconfirmed, true once
            // confirmed again.
            capture.Set(true, "companion", recording, 2);
            confirmed = false;
            Check(!capture.On, "a recording ran before its practice's eCW was confirmed");
            confirmed = true;
            Check(capture.On, "a recording under the new ticket did not resume");
            // A record still tagged with epoch 1 is dropped, even though recording has resumed.
            capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/revoked" }, recording, 1);
            Check(capture.Log.Read(null, 200, 49152, 1048576).Events.Count == 2, "a record of a revoked epoch was written after it resumed");
            // After switching to nextRecording, a late record of the old one is dropped and only
            // the new one's record is written.
            capture.Set(true, "companion", nextRecording, 2);
            capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/late" }, recording, 2);
            capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/c" }, nextRecording, 2);
            List<JsonElement> afterHandover = capture.Log.Read(null, 200, 49152, 1048576).Events;
            Check(afterHandover.Count == 3 && afterHandover[^1].GetProperty("recording_id").GetString() == nextRecording && afterHandover[^1].GetProperty("frame").GetString() == "/c", "a late record moved to the next recording");
            capture.Set(false, "companion", null, null);
            capture.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/b" }, nextRecording, 2);
            Check(capture.Log.Read(null, 200, 49152, 1048576).Events.Count == 3 && !capture.On, "a recording turned off wrote");

            // Tracking while off attaches nothing.
            capture.Track([("T8", "https://ecw.test/", "ws://127.0.0.1:9222/devtools/page/T8")]);
            Check(capture.sessions.IsEmpty, "a page was attached while off");
            capture.Set(true, "companion", recording, 2);
            // Only a loopback debugging address may be attached.
            capture.Track([("T9", "https://ecw.test/", "ws://198.51.100.7:9222/devtools/page/T9")]);
            Check(capture.sessions.IsEmpty, "a remote debugging address was attached");
            capture.Set(false, "companion", null, null);

            // A listener that accepts but never answers, so a session exists without ever
            // connecting.
            TcpListener silent = new(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                string address = $"ws://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/devtools/page/T1";
                capture.Set(true, "companion", recording, 2);
                capture.Track([("T1", "https://ecw.test/", address)]);
                // Sessions are keyed by target id and carry their recording.
                Check(capture.sessions.TryGetValue("T1", out Session? attached) && attached.Recording == recording, "a page was not attached");
                // wanted is changed under gate so that Track sees another recording and must
                // replace the session.
                lock (capture.gate)
                {
                    capture.wanted = (nextRecording, 2L);
                }
                capture.Track([("T1", "https://ecw.test/", address)]);
                Check(capture.sessions.TryGetValue("T1", out Session? replaced) && replaced.Recording == nextRecording, "a session of another recording was kept");
                // A new epoch must make Track replace the session once more.
                epoch = 3;
                lock (capture.gate)
                {
                    capture.wanted = (nextRecording, 3L);
                }
                capture.Track([("T1", "https://ecw.test/", address)]);
                Check(capture.sessions.TryGetValue("T1", out Session? renewed) && renewed.Epoch == 3, "a session of a revoked epoch was kept");
                // Turning off must remove every session.
                capture.Set(false, "companion", null, null);
                Check(capture.sessions.IsEmpty, "a session outlived the recording");
            }
            finally
            {
                silent.Stop();
            }

            TcpListener unanswering = new(IPAddress.Loopback, 0);
            unanswering.Start();
            // ConnectTimeout is static. It is saved, shortened to 200 ms for this check, and
            // restored in finally.
            TimeSpan connectTimeout = ConnectTimeout;
            Check(connectTimeout == TimeSpan.FromSeconds(10), "the connect timeout is " + connectTimeout);
            try
            {
                ConnectTimeout = TimeSpan.FromMilliseconds(200);
                capture.Set(true, "companion", nextRecording, 3);
                capture.Track([("T2", "https://ecw.test/", $"ws://127.0.0.1:{((IPEndPoint)unanswering.LocalEndpoint).Port}/devtools/page/T2")]);
                // Waits up to four seconds for the session that never connects to be removed.
                for (int wait = 0; wait < 40 && !capture.sessions.IsEmpty; wait++)
                {
                    Thread.Sleep(100);
                }
                Check(capture.sessions.IsEmpty, "a session that never connected stayed");
                capture.Set(false, "companion", null, null);
            }
            finally
            {
                ConnectTimeout = connectTimeout;
                unanswering.Stop();
            }

            using (FakeDebuggingPeer peer = new(false))
            {
                // A capture whose confirmation always passes, writing to its own subfolder.
                DebugCapture live = new(new LauncherLog(Path.Combine(folder, "live"), () => now, "debug", "kind", long.MaxValue, false), _ => true, null);
                live.Set(true, "companion", recording, 1);
                // Attached to the peer, the session's request must come through with its response
                // shape, status and recording id.
                live.Track([("P1", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp", peer.Address("P1"))]);
                for (int wait = 0; wait < 50 && live.Log.Read(null, 200, 49152, 1048576).Events.All(e => e.GetProperty("kind").GetString() != "ecw.request"); wait++)
                {
                    Thread.Sleep(100);
                }
                JsonElement liveRequest = live.Log.Read(null, 200, 49152, 1048576).Events.FirstOrDefault(e => e.GetProperty("kind").GetString() == "ecw.request");
                Check(liveRequest.ValueKind == JsonValueKind.Object
                      && liveRequest.GetProperty("path").GetString() == "/mobiledoc/jsp/webemr/getRx.jsp"
                      && liveRequest.GetProperty("response").GetRawText() == "{\"rows\":[1,{\"id\":\"number\"}]}"
                      && liveRequest.GetProperty("status").GetInt32() == 200
                      && liveRequest.GetProperty("recording_id").GetString() == recording,
                      "a page's request through its session: " + (liveRequest.ValueKind == JsonValueKind.Object ? liveRequest.GetRawText() : "none"));
                // Network.enable and Runtime.evaluate must be asked for, and Runtime.enable never.
                Check(peer.Methods.Contains("Network.enable") && !peer.Methods.Contains("Runtime.enable") && peer.Methods.Contains("Runtime.evaluate"), "the session asked: " + string.Join(',', peer.Methods.Distinct()));
                // Waits until the click and both requests are written.
                for (int wait = 0; wait < 50 && live.Log.Read(null, 200, 49152, 1048576).Events.Count(e => e.GetProperty("kind").GetString() is "ecw.click" or "ecw.request") < 3; wait++)
                {
                    Thread.Sleep(100);
                }
                List<JsonElement> liveEvents = live.Log.Read(null, 200, 49152, 1048576).Events;
                JsonElement liveClick = liveEvents.FirstOrDefault(e => e.GetProperty("kind").GetString() == "ecw.click");
                Check(liveClick.ValueKind == JsonValueKind.Object
                      && liveClick.GetProperty("element_id").GetString() == "btnSave{n}"
                      && liveClick.GetProperty("tag").GetString() == "button"
                      && !liveClick.TryGetProperty("role", out _)
                      && liveClick.GetProperty("frame").GetString() == "/mobiledoc/jsp/webemr/rx/{n}/a.jsp"
                      && liveClick.GetProperty("recording_id").GetString() == recording,
                      "a page's click through its session: " + (liveClick.ValueKind == JsonValueKind.Object ? liveClick.GetRawText() : "none"));
                // The peer's failed save is written with status 0.
                Check(liveEvents.Any(e => e.GetProperty("kind").GetString() == "ecw.request" && e.GetProperty("path").GetString() == "/mobiledoc/jsp/webemr/save.jsp" && e.GetProperty("status").GetInt32() == 0 && e.GetProperty("method").GetString() == "POST"), "a failed request through its session");
                // Re-attaching under nextRecording replaces the session. After 1.5 s the
                // replacement must still be there, so the old session's end does not remove the
                // new one.
                live.Set(true, "companion", nextRecording, 1);
                live.Track([("P1", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp", peer.Address("P1"))]);
                Thread.Sleep(1500);
                Check(live.sessions.TryGetValue("P1", out Session? successor) && successor.Recording == nextRecording, "the old session's end let go of its replacement");
                live.Set(false, "companion", null, null);
            }

            using (FakeDebuggingPeer blindPeer = new(true))
            {
                DebugCapture blind = new(new LauncherLog(Path.Combine(folder, "blind"), () => now, "debug", "kind", long.MaxValue, false), _ => true, null);
                // The blind peer's session must end without evaluating anything.
                blind.Set(true, "companion", recording, 1);
                blind.Track([("P2", "https://ecw.test/", blindPeer.Address("P2"))]);
                for (int wait = 0; wait < 50 && !blind.sessions.IsEmpty; wait++)
                {
                    Thread.Sleep(100);
                }
                Check(blind.sessions.IsEmpty && blindPeer.Methods.Contains("Network.enable") && !blindPeer.Methods.Contains("Runtime.evaluate"), "a session went on without its Network domain");
                blind.Set(false, "companion", null, null);
            }

            DebugCapture stamps = new(new LauncherLog(Path.Combine(folder, "stamps"), () => now, "debug", "kind", long.MaxValue, false), _ => true, null);
            stamps.Set(true, "companion", recording, 1);
            // A click 30 seconds old keeps its own "at", while one a day old gets the log clock's
            // time instead.
            DateTime halfMinuteAgo = DateTime.UtcNow.AddSeconds(-30);
            stamps.Write("ecw.click", new Dictionary<string, object> { ["tag"] = "button", ["at"] = halfMinuteAgo }, recording, 1);
            stamps.Write("ecw.click", new Dictionary<string, object> { ["tag"] = "button", ["at"] = DateTime.UtcNow.AddDays(-1) }, recording, 1);
            List<JsonElement> stamped = stamps.Log.Read(null, 200, 49152, 1048576).Events;
            Check(stamped.Count == 2 && stamped[0].GetProperty("at").GetString() == halfMinuteAgo.ToString("O") && stamped[1].GetProperty("at").GetString() == now.ToString("O"), "a click's time: " + stamped[0].GetProperty("at").GetString());

            // A 600-byte file cap: fewer than six lines fit, and every line written is a record,
            // with no other line among them.
            DebugCapture tiny = new(new LauncherLog(Path.Combine(folder, "tiny"), () => now, "debug", "kind", 600L, false), _ => true, null);
            tiny.Set(true, "companion", recording, 1);
            for (int i = 0; i < 6; i++)
            {
                tiny.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            }
            string[] tinyLines = File.ReadAllLines(tiny.Log.PathFor(now));
            Check(tinyLines.All(line => line.Contains("\"kind\":\"ecw.screen\"")) && tinyLines.Length < 6, "a full day's line among the records");

            long free = 100;
            // Space is asked before every write. 100 bytes is below MinFreeBytes, so the three
            // writes are dropped and counted.
            DebugCapture disk = new(new LauncherLog(Path.Combine(folder, "disk"), () => now, "debug", "kind", long.MaxValue, false), _ => true, () => free) { SpaceAskedEvery = TimeSpan.Zero };
            disk.Set(true, "companion", recording, 1);
            for (int i = 0; i < 3; i++)
            {
                disk.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            }
            Check(!File.Exists(disk.Log.PathFor(now)), "a recording wrote to a full disk");
            free = MinFreeBytes;
            // With space back, a gap for the 3 lost records comes before the click, with
            // consecutive seq and the click's "at".
            disk.Write("ecw.click", new Dictionary<string, object> { ["frame"] = "/b", ["tag"] = "button", ["at"] = halfMinuteAgo }, recording, 1);
            List<JsonElement> diskEvents = disk.Log.Read(null, 200, 49152, 1048576).Events;
            Check(diskEvents.Count == 2
                  && diskEvents[0].GetProperty("kind").GetString() == "ecw.gap"
                  && diskEvents[0].GetProperty("lost").GetInt64() == 3
                  && diskEvents[0].GetProperty("reason").GetString() == "disk"
                  && diskEvents[0].GetProperty("what").GetString() == "records"
                  && diskEvents[0].GetProperty("recording_id").GetString() == recording
                  && diskEvents[1].GetProperty("frame").GetString() == "/b"
                  && diskEvents[1].GetProperty("seq").GetInt64() == diskEvents[0].GetProperty("seq").GetInt64() + 1
                  && diskEvents[0].GetProperty("at").GetString() == halfMinuteAgo.ToString("O")
                  && diskEvents[1].GetProperty("at").GetString() == halfMinuteAgo.ToString("O"),
                  "a recording's pause on a full disk: " + string.Join(" | ", diskEvents.Select(e => e.GetRawText())));

            long bytesFree = MinFreeBytes;
            // Space is asked every hour or every 2,000 bytes. After it drops, only a few more
            // lines may follow before the next question stops writing, so there are fewer than 20
            // lines and 5,000 bytes in all.
            DebugCapture flood = new(new LauncherLog(Path.Combine(folder, "flood"), () => now, "debug", "kind", long.MaxValue, false), _ => true, () => bytesFree) { SpaceAskedEvery = TimeSpan.FromHours(1), SpaceAskedEveryBytes = 2000 };
            flood.Set(true, "companion", recording, 1);
            for (int i = 0; i < 10; i++)
            {
                flood.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            }
            bytesFree = 100;
            for (int i = 0; i < 40; i++)
            {
                flood.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            }
            int floodLines = File.ReadAllLines(flood.Log.PathFor(now)).Length;
            Check(floodLines >= 10 && floodLines < 20 && flood.Log.Written < 5000, $"a flood written past the disk floor: {floodLines} lines, {flood.Log.Written} bytes");

            bool canSay = false;
            // The space function throws until canSay is set.
            DebugCapture unknown = new(new LauncherLog(Path.Combine(folder, "unknown"), () => now, "debug", "kind", long.MaxValue, false), _ => true, () =>
            {
                if (!canSay)
                {
                    throw new IOException("no answer");
                }
                return MinFreeBytes;
            }) { SpaceAskedEvery = TimeSpan.Zero };
            unknown.Set(true, "companion", recording, 1);
            unknown.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            // Unknown space stops writing as a full disk does. The loss is then written with
            // reason space_unknown, which LostCategory files as "unavailable".
            Check(!File.Exists(unknown.Log.PathFor(now)), "a recording wrote where the disk could not say how much it had");
            canSay = true;
            unknown.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/b" }, recording, 1);
            List<JsonElement> unknownEvents = unknown.Log.Read(null, 200, 49152, 1048576).Events;
            Check(unknownEvents.Count == 2 && unknownEvents[0].GetProperty("reason").GetString() == "space_unknown" && unknownEvents[0].GetProperty("lost").GetInt64() == 1 && LostCategory("space_unknown") == "unavailable", "a disk that could not say went unsaid: " + string.Join(" | ", unknownEvents.Select(e => e.GetRawText())));

            long spaceNow = 100;
            // One record is lost to low space before this recording is turned off.
            DebugCapture handover = new(new LauncherLog(Path.Combine(folder, "handover"), () => now, "debug", "kind", long.MaxValue, false), _ => true, () => spaceNow) { SpaceAskedEvery = TimeSpan.Zero };
            handover.Set(true, "companion", recording, 1);
            handover.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            handover.Set(false, "companion", null, null);
            spaceNow = MinFreeBytes;
            handover.Set(true, "companion", "1f8fad5b-d9cb-469f-a165-70867728950e", 1);
            handover.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/b" }, "1f8fad5b-d9cb-469f-a165-70867728950e", 1);
            List<JsonElement> handoverEvents = handover.Log.Read(null, 200, 49152, 1048576).Events;
            // The next recording must not start with the previous one's gap.
            Check(handoverEvents.Count == 1 && handoverEvents[0].GetProperty("kind").GetString() == "ecw.screen" && handoverEvents[0].GetProperty("recording_id").GetString() == "1f8fad5b-d9cb-469f-a165-70867728950e", "a recording's losses were said as the next one's: " + string.Join(" | ", handoverEvents.Select(e => e.GetRawText())));

            LauncherLog flakyLog = new(Path.Combine(folder, "flaky"), () => now, "debug", "kind", long.MaxValue, false);
            DebugCapture flaky = new(flakyLog, _ => true, () => MinFreeBytes);
            flaky.Set(true, "companion", recording, 1);
            // A directory at the log file's path makes the next two writes fail.
            Directory.CreateDirectory(flakyLog.PathFor(now));
            flaky.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            flaky.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/a" }, recording, 1);
            Directory.Delete(flakyLog.PathFor(now));
            // Once the path is free, a gap with reason write and lost 2 comes before the record.
            flaky.Write("ecw.screen", new Dictionary<string, object> { ["frame"] = "/c" }, recording, 1);
            List<JsonElement> flakyEvents = flakyLog.Read(null, 200, 49152, 1048576).Events;
            Check(flakyEvents.Count == 2 && flakyEvents[0].GetProperty("kind").GetString() == "ecw.gap" && flakyEvents[0].GetProperty("lost").GetInt64() == 2 && flakyEvents[0].GetProperty("reason").GetString() == "write" && flakyEvents[1].GetProperty("frame").GetString() == "/c", "refused writes were not said: " + string.Join(" | ", flakyEvents.Select(e => e.GetRawText())));
        }
        finally
        {
            // Cleanup failures are ignored, so they cannot hide an exception from a check.
            try
            {
                Directory.Delete(folder, true);
            }
            catch
            {
            }
        }
    }
}
