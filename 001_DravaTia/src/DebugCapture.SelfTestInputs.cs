using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>What the self-test reads and builds its inputs with.</summary>
internal sealed partial class DebugCapture {
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>A JSON text's root, detached from its document.</summary>
    internal static JsonElement Parse(string json) {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>A shape as compact JSON; nothing at all is "null".</summary>
    internal static string Text(JsonNode? node) => node?.ToJsonString(Compact) ?? "null";

    /// <summary>The i-th name of letters alone: a, b, ..., z, aa, ab, ...</summary>
    internal static string Letters(int i) {
        var name = "";
        for (i++; i > 0; i /= 26) { i--; name = (char)('a' + i % 26) + name; }
        return name;
    }

    /// <summary>The nodes in a shape: each object, list and value once.</summary>
    internal static int Nodes(JsonNode? node) => node switch {
        null => 0,
        JsonObject shape => 1 + shape.Sum(pair => Nodes(pair.Value)),
        JsonArray list => 1 + list.Sum(Nodes),
        _ => 1,
    };

    /// <summary>How deep a shape's objects and lists nest.</summary>
    internal static int Depth(JsonNode? node) => node switch {
        JsonObject shape => 1 + shape.Select(pair => Depth(pair.Value)).DefaultIfEmpty(0).Max(),
        JsonArray list => 1 + list.Select(Depth).DefaultIfEmpty(0).Max(),
        _ => 0,
    };

    /// <summary>Objects of MapKeys + 1 keys nested <paramref name="levels"/> deep.</summary>
    internal static string WideJson(int levels) => levels == 0 ? "1"
        : "{" + string.Join(",", Enumerable.Range(0, MapKeys + 1).Select(i => $"\"k{Letters(i)}\":" + WideJson(levels - 1))) + "}";

    /// <summary>A record of <paramref name="count"/> fields, each a pad <paramref name="size"/> wide.</summary>
    internal static string RecordJson(int count, int size) =>
        "{" + string.Join(",", Enumerable.Range(0, count).Select(i => $"\"r{Letters(i)}\":" + PadJson(size))) + "}";

    /// <summary>
    /// <paramref name="depth"/> maps of lists, each level four keys whose values are lists, the
    /// next level inside the first.
    /// </summary>
    internal static string MapListJson(int depth) => depth == 0 ? "1"
        : "{\"A\":[" + MapListJson(depth - 1) + "],\"B\":[],\"C\":[],\"D\":[]}";

    /// <summary>
    /// Four levels of named fields, <paramref name="width"/> to an object, the last of each a
    /// list so that no level is a map: (width - 1)^4 values, past any one budget from 9 on.
    /// </summary>
    internal static string PadJson(int width) => Pad(4, width);

    private static string Pad(int levels, int width) => levels == 0 ? "1"
        : "{" + string.Join(",", Enumerable.Range(0, width).Select(j => $"\"p{Letters(j)}\":" + (j == width - 1 ? "[1]" : Pad(levels - 1, width)))) + "}";

    /// <summary>The XML counterpart of <see cref="PadJson"/>, the last child of each level text.</summary>
    internal static string PadXml(int width) => PadElements(4, width);

    private static string PadElements(int levels, int width) => levels == 0 ? "x"
        : string.Concat(Enumerable.Range(0, width).Select(j => $"<p{Letters(j)}>" + (j == width - 1 ? "x" : PadElements(levels - 1, width)) + $"</p{Letters(j)}>"));
}
