using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>One release record of the feed: <c>version.json</c>.</summary>
internal sealed record LauncherRelease(string Version, string Sha256, string? Minimum)
{
    private static readonly Regex ReleasedPattern = new(@"^\d{4}\.\d{2}\.\d{2}\.\d+\+[0-9a-f]{7}\z");
    private static readonly Regex MinimumPattern = new(@"^\d{4}\.\d{2}\.\d{2}\.\d+(\+[0-9a-f]{7})?\z");
    private static readonly Regex HashPattern = new(@"^[0-9a-f]{64}\z");

    /// <summary>A stamped build that is not dirty: <c>yyyy.MM.dd.N+abcdef0</c>.</summary>
    internal static bool IsReleased(string? version) => version is not null && ReleasedPattern.IsMatch(version);

    /// <summary>The record, or null when it is not a release of this channel in every part.</summary>
    internal static LauncherRelease? Parse(string text, string channel)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("channel", out var stamped) || stamped.ValueKind != JsonValueKind.String || stamped.GetString() != channel
                || !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String || !IsReleased(version.GetString())
                || !root.TryGetProperty("sha256", out var hash) || hash.ValueKind != JsonValueKind.String || !HashPattern.IsMatch(hash.GetString()!))
            {
                return null;
            }
            // A minimum of the wrong shape is no minimum; the release itself still stands.
            string? minimum = root.TryGetProperty("minimum", out var floor) && floor.ValueKind == JsonValueKind.String
                && MinimumPattern.IsMatch(floor.GetString()!) ? floor.GetString() : null;
            return new LauncherRelease(version.GetString()!, hash.GetString()!, minimum);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Orders versions by their numbers, part by part; what follows '+' is ignored.</summary>
    internal static int Compare(string a, string b)
    {
        string[] left = a.Split('+')[0].Split('.'), right = b.Split('+')[0].Split('.');
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            string x = i < left.Length ? left[i].TrimStart('0') : "", y = i < right.Length ? right[i].TrimStart('0') : "";
            var order = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
            if (order != 0) return Math.Sign(order);
        }
        return 0;
    }

    internal string ToJson(string channel) => JsonSerializer.Serialize(new Dictionary<string, string?>
    {
        ["version"] = Version,
        ["channel"] = channel,
        ["sha256"] = Sha256,
        ["minimum"] = Minimum,
    });
}
