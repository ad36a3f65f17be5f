using System.Text.Json.Serialization;

namespace ZalviVo;

/// <summary>The launcher reads this back to know its profile and whether to
/// start eCW with --process-cdp, so the two products never import each other.</summary>
internal record InstallationRecord(
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("processCdp")] bool ProcessCdp = true,
    [property: JsonPropertyName("version")] string? Version = null);
