using System.Reflection;

/// <summary>
/// Where one launcher profile points: the hosted Companion page, its release feed and install
/// folder, and the eCW address, which comes from the practice saved at sign-in.
/// </summary>
internal sealed record LauncherProfile(
    string Name,
    string SidecarOrigin,
    string? ReleaseFeed,
    string? InstallFolder,
    bool SignedReleases,
    string EcwOrigin = "")
{
    /// <summary>The channel stamped into this build; an unstamped build is a dev build.</summary>
    internal static readonly string BuildChannel = typeof(LauncherProfile).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "NorleviaChannel")?.Value is { Length: > 0 } stamped ? stamped : "dev";

    internal static LauncherProfile Dev { get; } = new("dev", "https://companion.test", null, null, false);

    internal static LauncherProfile Staging { get; } = new("staging", "https://staging.launcher.example",
        "https://launcher.example/releases/staging/", "Norlevia Staging", true);

    internal static LauncherProfile Production { get; } = new("production", "https://companion.launcher.example",
        "https://launcher.example/releases/production/", "Norlevia", true);

    /// <summary>The eCW app page on the practice's address.</summary>
    public string EcwUrl => EcwOrigin + EcwTargets.AppPath;

    /// <summary>
    /// Everything this profile keeps: its logs, practice.json, window.json, update/, the sign-out
    /// marker and the Companion's WebView2 data.
    /// </summary>
    public string StorageDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravaTiaLauncher", Name);

    /// <summary>The profiles a channel may run, its default first.</summary>
    internal static IReadOnlyList<LauncherProfile> ForChannel(string channel) => channel switch
    {
        "production" => [Production],
        "staging" => [Staging, Dev],
        _ => [Dev, Staging, Production],
    };

    internal static LauncherProfile Resolve(string name, string channel) =>
        ForChannel(channel).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown profile {name} for the {channel} launcher.");
}
