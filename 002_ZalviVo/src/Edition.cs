/*
 * Describes each release channel's names and derives its per-user paths and uninstall key path.
 * For maps a stamped channel string to one of two fixed instances. The computed properties then
 * build the install folder, the state file, the update folder and the shortcut paths from that
 * instance's fields.
 */
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZalviVo;

/// <summary>One channel's identity. The folders differ so staging can sit
/// next to production without either launcher noticing the other.</summary>
[SupportedOSPlatform("windows")]
internal sealed record Edition(
    string Profile, string Folder, string RegistryName,
    string DisplayName, string ShortcutName, string CheckName,
    string Download)
{
    internal static readonly Edition Production = new(
        "production",
        Folder: "Norlevia",
        RegistryName: "DravaTiaLauncher",
        DisplayName: "Norlevia eCW Launcher",
        ShortcutName: "Norlevia eCW",
        CheckName: "Check Norlevia installation",
        Download: "launcher.example/download");

    internal static readonly Edition Staging = new(
        "staging",
        Folder: "Norlevia Staging",
        RegistryName: "DravaTiaLauncherStaging",
        DisplayName: "Norlevia eCW Launcher (staging)",
        ShortcutName: "Norlevia eCW (staging)",
        CheckName: "Check Norlevia installation (staging)",
        Download: "the staging launcher's download link");

    /// <summary>
    /// Both editions share this Start-menu folder under the user's Programs folder.
    /// </summary>
    internal static readonly string MenuDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Norlevia");

    /// <summary>
    /// The match is exact and case-sensitive, so "Staging", an empty string or any other value
    /// throws.
    /// </summary>
    internal static Edition For(string channel) => channel switch
    {
        "production" => Production,
        "staging" => Staging,
        _ => throw new InvalidOperationException(
            $"This setup was not stamped with a channel ('{channel}'); build it with installer/Build-Installer.ps1."),
    };

    /// <summary>
    /// For example, production resolves to LocalApplicationData\Norlevia and staging to
    /// LocalApplicationData\Norlevia Staging.
    /// </summary>
    internal string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Folder);

    internal string StateFile => Path.Combine(InstallDir, "installation.json");

    /// <summary>The launcher keeps its downloaded updates here.</summary>
    internal string UpdateDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DravaTiaLauncher", Profile, "update");

    /// <summary>
    /// This is a relative key path, and no registry hive is chosen here; staging yields
    /// ...\Uninstall\DravaTiaLauncherStaging.
    /// </summary>
    internal string UninstallKey =>
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + RegistryName;

    /// <summary>
    /// Two Start-menu entries plus one desktop entry, with only the main shortcut duplicated on the
    /// desktop.
    /// </summary>
    internal string[] Links => [
        Path.Combine(MenuDir, ShortcutName + ".lnk"),
        Path.Combine(MenuDir, CheckName + ".lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName + ".lnk"),
    ];
}
