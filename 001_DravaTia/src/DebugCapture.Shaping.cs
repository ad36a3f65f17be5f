using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Shaping: a JSON body as what it is made of. Every scalar is its type, a list is
/// [count, its items' merged shape], and an object of records of one kind -- or named by its
/// data -- is a map, {"{map}": [count, merged]}, its names never kept.
/// </summary>
internal sealed partial class DebugCapture {
    /// <summary>Past this many keys an object is a map whatever its values.</summary>
    internal const int MapKeys = 40;

    /// <summary>The nodes one shape may hold before the rest of it is cut.</summary>
    internal const int MaxShapeNodes = 4000;

    /// <summary>The depth past which a shape is cut; an object's values sit two below it.</summary>
    internal const int MaxShapeDepth = 32;

    /// <summary>A JSON value's shape.</summary>
    internal static JsonNode? Shape(JsonElement element) {
        var nodes = 0;
        return ShapeOf(element, 1, ref nodes);
    }

    /// <summary>
    /// One value's shape, each child with a count of its own, as XML children have; the object
    /// or list holding them charges what they add to its own count.
    /// </summary>
    private static JsonNode ShapeOf(JsonElement element, int depth, ref int nodes) {
        if (++nodes > MaxShapeNodes || depth > MaxShapeDepth) return "cut";
        switch (element.ValueKind) {
            case JsonValueKind.Object: {
                var names = new List<string>();
                var values = new List<JsonNode>();
                foreach (var property in element.EnumerateObject()) {
                    var own = 0;
                    names.Add(KeyOf(property.Name));
                    values.Add(ShapeOf(property.Value, depth + 2, ref own));
                }
                return Keyed(names, values, true, MapKeys, depth, ref nodes);
            }
            case JsonValueKind.Array: {
                // The first item is charged to the list's count, which starts at 1 for the list
                // itself; later items are shaped fresh and only their merge is charged.
                var length = 0;
                var count = 1;
                JsonNode? merged = null;
                foreach (var item in element.EnumerateArray()) {
                    length++;
                    if (merged == null) { merged = ShapeOf(item, depth + 1, ref count); continue; }
                    var own = 0;
                    merged = Merge(merged, ShapeOf(item, depth + 1, ref own), ref count);
                }
                return new JsonArray { length, merged };
            }
            case JsonValueKind.String: return "string";
            case JsonValueKind.Number: return "number";
            case JsonValueKind.True or JsonValueKind.False: return "boolean";
            default: return "null";
        }
    }

    /// <summary>
    /// Two shapes as one, the same whichever comes first: an object takes in the other's keys
    /// (a map takes in a named object's values), an empty object, a list, a scalar or null gives
    /// way to an object, two lists merge their items and keep the smaller count, and of two
    /// scalars the wider type stands. What it adds is charged to <paramref name="nodes"/>.
    /// </summary>
    internal static JsonNode Merge(JsonNode a, JsonNode b, ref int nodes) {
        if (a is JsonObject left && b is JsonObject right) return MergeObjects(left, right, ref nodes);
        if (a is JsonArray first && b is JsonArray second && first.Count == 2 && second.Count == 2) {
            var count = Math.Min((int)first[0]!, (int)second[0]!);
            JsonNode? items = first[1] == null ? Detached(second[1]) : second[1] == null ? Detached(first[1])
                : Merge(first[1]!, second[1]!, ref nodes);
            return new JsonArray { count, items };
        }
        return Detached(Rank(b) > Rank(a) ? b : a)!;
    }

    private static JsonNode MergeObjects(JsonObject left, JsonObject right, ref int nodes) {
        if (left.Count == 0) return Detached(right)!;
        if (right.Count == 0) return Detached(left)!;
        var leftMap = left.ContainsKey("{map}");
        var rightMap = right.ContainsKey("{map}");
        if (leftMap || rightMap) {
            // Once mapped, names are never kept: a named object joins a map as its values, a
            // record among the others.
            return new JsonObject { ["{map}"] = Merge(MapValue(left), MapValue(right), ref nodes) };
        }
        var shape = (JsonObject)left.DeepClone();
        foreach (var (name, value) in right) {
            if (value == null) continue;
            if (shape.TryGetPropertyValue(name, out var existing) && existing != null) {
                shape[name] = Merge(existing, value, ref nodes);
                continue;
            }
            if (nodes >= MaxShapeNodes) { Cut(shape, ref nodes); break; }
            nodes += Nodes(value);
            shape[name] = value.DeepClone();
        }
        return shape;
    }

    /// <summary>A map's value, or a named object said as one: [its key count, its values merged].</summary>
    private static JsonNode MapValue(JsonObject shape) {
        if (shape.TryGetPropertyValue("{map}", out var value) && value != null) return value;
        var ignored = 0;
        JsonNode? merged = null;
        foreach (var (_, child) in shape) {
            if (child == null) continue;
            merged = merged == null ? Detached(child) : Merge(merged, child, ref ignored);
        }
        return new JsonArray { shape.Count, merged };
    }

    private static int Rank(JsonNode node) => node switch {
        JsonObject => 7,
        JsonArray => 6,
        _ => node.GetValue<string>() switch { "cut" => 5, "string" => 4, "number" => 3, "boolean" => 2, _ => 1 },
    };

    private static JsonNode? Detached(JsonNode? node) => node?.Parent == null ? node : node.DeepClone();

    /// <summary>
    /// An object from its names and their shapes. It is a map when it has more than
    /// <paramref name="limit"/> keys, or at least four and either a name that is data ({n},
    /// {id}, {key}) or -- when <paramref name="uniform"/> -- values that are all records (objects)
    /// or all lists, a cut value being of any kind. Otherwise its names are kept while the
    /// budget lasts, then "{cut}". Past the depth, names are never kept.
    /// </summary>
    internal static JsonNode Keyed(List<string> names, List<JsonNode> values, bool uniform, int limit, int depth, ref int nodes) {
        var shape = new JsonObject();
        if (names.Count == 0) return shape;
        var mapped = names.Count > limit
            || names.Count >= 4 && (names.Any(name => name.Contains('{')) || uniform && OneKind(values));
        if (mapped) {
            // The merged shape sits three below the object, inside the [count, shape] list.
            if (depth + 3 > MaxShapeDepth) { nodes++; shape["{map}"] = "cut"; return shape; }
            var merged = values[0];
            nodes += Nodes(merged);
            foreach (var value in values.Skip(1)) merged = Merge(merged, value, ref nodes);
            nodes += 2;
            shape["{map}"] = new JsonArray { names.Count, Detached(merged) };
            return shape;
        }
        // The values were shaped two below the object; past the depth they were all cut.
        if (depth + 2 > MaxShapeDepth) { Cut(shape, ref nodes); return shape; }
        for (var i = 0; i < names.Count; i++) {
            if (shape.TryGetPropertyValue(names[i], out var existing) && existing != null) {
                shape[names[i]] = Merge(existing, values[i], ref nodes);
                continue;
            }
            if (nodes >= MaxShapeNodes) { Cut(shape, ref nodes); break; }
            nodes += Nodes(values[i]);
            shape[names[i]] = Detached(values[i]);
        }
        return shape;
    }

    private static bool OneKind(List<JsonNode> values) {
        if (!values.All(value => value is not JsonValue || IsStringValue(value, "cut"))) return false;
        return values.All(value => value is not JsonArray) || values.All(value => value is not JsonObject);
    }

    /// <summary>Marks the shape as cut where its budget ran out.</summary>
    internal static void Cut(JsonObject shape, ref int nodes) {
        if (shape.ContainsKey("{cut}")) return;
        nodes++;
        shape["{cut}"] = "cut";
    }
}
