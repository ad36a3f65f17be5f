/*
 * Installs, updates and removes Norlevia, registering it in the current user's registry. Install
 * first checks that eCW and Norlevia are closed, that the vendor plugin and WebView2 runtime are
 * present, and that the target folder is neither a link nor an unmanaged copy. It then compares
 * build numbers to refuse downgrades. Next it backs up the setup copy, state file, shortcuts and
 * uninstall values to a temporary folder and writes the new ones, moving the staged launcher into
 * place last; any failure restores the backups. ApplyUpdate runs Install in update mode once its
 * parent process exits, and Remove deletes what Install created.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Microsoft.Win32;

static partial class SetupActions
{
    /// <summary>
    /// Read from the assembly's metadata; an assembly without the key yields an empty channel,
    /// which is still passed to Edition.For.
    /// </summary>
    internal static readonly string Channel = typeof(SetupActions).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "NorleviaChannel")?.Value ?? "";
    internal static readonly string BuildVersion = typeof(SetupActions).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
    /// <summary>
    /// Evaluated on every access, so each caller gets a fresh edition for the fixed channel.
    /// </summary>
    internal static Edition Current => Edition.For(Channel);
    internal static readonly string Vendor = @"C:\ProgramData\eClinicalWorks\plugin\eCWUrlLaunch.exe";
    internal const string LaunchArguments = "--process-cdp";

    /// <summary>
    /// Accepts a four-digit, two-digit, two-digit and build number, then "+", seven lowercase hex
    /// digits and an optional ".dirty" suffix.
    /// </summary>
    internal static bool Stamped(string version) => Regex.IsMatch(version, @"^\d{4}\.\d{2}\.\d{2}\.\d+\+[0-9a-f]{7}(\.dirty)?$");

    internal static (long Date, long Build) ReleaseNumber(string version)
    {
        // The date groups are joined into one number and the build has at most 18 digits so it
        // fits in a long. For example, "1234.56.78.9+abc1234" gives (12345678, 9). Any other text
        // gives (0, 0).
        var match = Regex.Match(version ?? "", @"^(\d{4})\.(\d{2})\.(\d{2})\.(\d{1,18})(\+|$)");
        return !match.Success ? (0L, 0L) :
            (long.Parse($"{match.Groups[1].Value}{match.Groups[2].Value}{match.Groups[3].Value}"), long.Parse(match.Groups[4].Value));
    }

    /// <summary>
    /// Tuples compare Date first, then Build. For example, installed "1234.56.78.10" gives
    /// (12345678, 10) and candidate "1234.56.78.9" gives (12345678, 9), so the result is true. A
    /// null or unparsable installed version gives (0, 0), which is never a downgrade.
    /// </summary>
    internal static bool IsDowngrade(string installed, string candidate) =>
        ReleaseNumber(installed).CompareTo(ReleaseNumber(candidate)) > 0;

    internal static string MenuDir => Edition.MenuDir;

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    internal static RegistryKey UserRegistry() =>
        RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

    internal static void RequireClosed()
    {
        // Both process names are checked, and either one running blocks setup.
        foreach (var name in new[] { "WinProjectE", "DravaTia" })
        {
            var processes = Process.GetProcessesByName(name);
            try
            {
                // The handles are disposed in the finally block even when this throws.
                if (processes.Length > 0) throw new InvalidOperationException(
                    "Close eCW and Norlevia before installing or uninstalling. Unsaved work will not be closed automatically.");
            }
            finally { foreach (var p in processes) p.Dispose(); }
        }
    }

    internal static bool RuntimePresent()
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var client = root.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
                if (Version.TryParse(client?.GetValue("pv") as string, out var version) && version.Major > 0) return true;
            }
        return false;
    }

    internal static void Shortcut(string installDir, string path, string target, string arguments, string description)
    {
        // Property and method invocation both go through the late-bound shell
        // type.
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.Arguments = arguments;
        link.WorkingDirectory = installDir;
        link.Description = description;
        // Icon index 0 of the launcher, whether or not the launcher exists yet.
        link.IconLocation = Path.Combine(installDir, "DravaTia.exe") + ",0";
        link.Save();
        // Released only after Save so the shortcut is written before the COM objects go away.
        if (Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
        if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
    }

    internal static void Install(bool allowDowngrade = false, bool updating = false)
    {
        var edition = Current;
        var installDir = edition.InstallDir;

        if (!updating) RequireClosed();
        if (!File.Exists(Vendor)) throw new InvalidOperationException($"Install the eCW vendor plugin first. Expected: {Vendor}");
        if (!RuntimePresent()) throw new InvalidOperationException("Microsoft Edge WebView2 Runtime was not detected. Install the Evergreen Runtime from Microsoft, then rerun setup.");
        Directory.CreateDirectory(installDir);
        // Checked after CreateDirectory so that an existing link at the path is seen too.
        if ((File.GetAttributes(installDir) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("The installation folder cannot be a junction or symbolic link.");

        using var registry = UserRegistry();
        var existing = File.Exists(edition.StateFile) ? JsonSerializer.Deserialize<InstallationRecord>(File.ReadAllText(edition.StateFile)) : null;
        // A launcher or setup copy without a state record means files this setup did not write, so
        // nothing is overwritten.
        if (existing is null && (File.Exists(Path.Combine(installDir, "DravaTia.exe")) || File.Exists(Path.Combine(installDir, "ZalviVo.exe"))))
            throw new InvalidOperationException("This folder contains an unmanaged Norlevia installation. Move those files to a backup folder before using setup.");
        // An update reads the version from the installed launcher's file. Otherwise it comes from the state
        // record, falling back to the uninstall entry's DisplayVersion.
        var currentVersion = updating ? FileVersionInfo.GetVersionInfo(Path.Combine(installDir, "DravaTia.exe")).ProductVersion :
            existing?.Version;
        if (currentVersion is null)
        {
            using var uninstall = registry.OpenSubKey(edition.UninstallKey);
            currentVersion = uninstall?.GetValue("DisplayVersion") as string;
        }
        // With no version from any source, the (0, 0) comparison lets a first install proceed.
        if (!allowDowngrade && IsDowngrade(currentVersion, BuildVersion))
            throw new InvalidOperationException($"A newer Norlevia ({currentVersion}) is already installed; this setup is {BuildVersion}. Download the current setup from {edition.Download}, or run this one with --allow-downgrade to replace it anyway.");
        var record = new InstallationRecord(edition.Profile, true, BuildVersion);

        // Stage under unique names, capture the old registration, then
        // replace the files. Every late fault restores the previous setup,
        // state, shortcuts and uninstall metadata.
        var backupDir = Path.Combine(Path.GetTempPath(), "ZalviVo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backupDir);
        var files = new[] { "ZalviVo.exe", "installation.json" };
        var links = edition.Links;
        // Shortcuts are saved by index so the rollback can put each one back at the same path.
        for (var i = 0; i < links.Length; i++) if (File.Exists(links[i])) File.Copy(links[i], Path.Combine(backupDir, $"link-{i}"));
        using var oldRegistration = registry.OpenSubKey(edition.UninstallKey);
        // Each value keeps its registry kind so that DWord entries are restored as DWord, not as
        // strings.
        var oldValues = oldRegistration?.GetValueNames().ToDictionary(n => n, n => (oldRegistration.GetValue(n), oldRegistration.GetValueKind(n)));
        // The launcher is not backed up: the old one stays untouched until the final move, so a
        // failure before it leaves the old launcher in place.
        foreach (var file in files) if (File.Exists(Path.Combine(installDir, file))) File.Copy(Path.Combine(installDir, file), Path.Combine(backupDir, file));

        var incoming = Path.Combine(installDir, "DravaTia.exe.new");
        try
        {
            // The embedded launcher is written under a ".new" name and flushed to disk before
            // anything it replaces is changed.
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("DravaTia.exe")!)
            using (var destination = File.Create(incoming)) { source.CopyTo(destination); destination.Flush(true); }
            // The running setup becomes the uninstaller named in UninstallString.
            File.Copy(Application.ExecutablePath, Path.Combine(installDir, "ZalviVo.exe"), true);
            File.WriteAllText(edition.StateFile, JsonSerializer.Serialize(record));
            Directory.CreateDirectory(MenuDir);

            var launcher = Path.Combine(installDir, "DravaTia.exe");
            // The code indexes links 0 to 2 directly, so Edition.Links must hold at least three
            // paths.
            Shortcut(installDir, links[0], launcher, LaunchArguments, "Open eCW with Norlevia Companion (" + edition.Profile + ")");
            // cmd /k keeps the console open after the check; start /b /wait runs the launcher in
            // that console and waits for it to exit.
            Shortcut(installDir, links[1], Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                "/k \"start \"\" /b /wait \"" + launcher + "\" --check-install\"", "Check the Norlevia connection to eCW");
            Shortcut(installDir, links[2], launcher, LaunchArguments, "Open " + edition.ShortcutName);
            using var registration = registry.CreateSubKey(edition.UninstallKey)!;
            registration.SetValue("DisplayName", edition.DisplayName);
            registration.SetValue("Publisher", "Norlevia");
            registration.SetValue("DisplayVersion", BuildVersion);
            registration.SetValue("InstallLocation", installDir);
            registration.SetValue("DisplayIcon", launcher);
            registration.SetValue("UninstallString", "\"" + Path.Combine(installDir, "ZalviVo.exe") + "\" --uninstall");
            registration.SetValue("NoModify", 1, RegistryValueKind.DWord);
            registration.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            // A waiting Norlevia may still hold the executable.
            Retrying(() => File.Move(incoming, launcher, true));
        }
        catch
        {
            // A file with no backup did not exist before this install, so it is deleted rather
            // than left half-written.
            foreach (var file in files) { var backup = Path.Combine(backupDir, file); var target = Path.Combine(installDir, file); if (File.Exists(backup)) File.Copy(backup, target, true); else File.Delete(target); }
            for (var i = 0; i < links.Length; i++) { var backup = Path.Combine(backupDir, $"link-{i}"); if (File.Exists(backup)) File.Copy(backup, links[i], true); else File.Delete(links[i]); }
            // The key is cleared and then rebuilt only if it existed, so a failed first install
            // leaves no uninstall entry.
            registry.DeleteSubKeyTree(edition.UninstallKey, false);
            if (oldValues is not null)
            {
                using var restored = registry.CreateSubKey(edition.UninstallKey)!;
                foreach (var value in oldValues) restored.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
            }
            throw;
        }
        finally { File.Delete(incoming); foreach (var f in Directory.GetFiles(backupDir)) File.Delete(f); Directory.Delete(backupDir); }
        // The shell notification is best effort, so a failure here cannot undo a finished install.
        try { SHChangeNotify(0x08000000, 0, 0, 0); }
        catch (Exception) { }
    }

    internal static void ApplyUpdate(int parent)
    {
        // Waits up to 30 seconds for the parent to exit; an ArgumentException, such as for a
        // parent already gone, is ignored.
        if (parent > 0) try { using var p = Process.GetProcessById(parent); p.WaitForExit(30000); } catch (ArgumentException) { }
        // Update mode skips RequireClosed and reads the current version from the installed
        // launcher.
        try { Install(false, true); }
        catch (Exception exception)
        {
            try
            {
                // Only the exception's type name is recorded, next to the running executable; a
                // failure to write it is ignored.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath)!, "install-failed.txt"), exception.GetType().Name);
            }
            catch (Exception) { }
        }
    }

    internal static void OpenLauncher()
    {
        var installDir = Current.InstallDir;
        try
        {
            // The process handle is disposed right away, so the call does not wait for the
            // launcher, and start failures are ignored.
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(installDir, "DravaTia.exe"), LaunchArguments)
            { UseShellExecute = true, WorkingDirectory = installDir });
        }
        catch (Exception) { }
    }

    internal static string Remove()
    {
        var edition = Current;
        var installDir = edition.InstallDir;
        // Running instances are checked before the record and before any file is deleted.
        RequireClosed();
        // Without the state record the folder is not treated as managed, so nothing is removed.
        if (!File.Exists(edition.StateFile)) throw new InvalidOperationException("Installation record not found; no files were removed.");
        if ((File.GetAttributes(installDir) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Installation directory is a reparse point; removal refused.");

        using var registry = UserRegistry();
        // File.Delete raises no error for files that are already missing, so a partial install can
        // still be removed.
        foreach (var name in new[] { "DravaTia.exe", "ZalviVo.exe", "installation.json" }) File.Delete(Path.Combine(installDir, name));
        // The update folder is deleted with everything in it, unlike the install folder.
        if (Directory.Exists(edition.UpdateDir)) Directory.Delete(edition.UpdateDir, true);
        foreach (var link in edition.Links) File.Delete(link);
        registry.DeleteSubKeyTree(edition.UninstallKey, false);
        // The menu and installation folders are removed only when empty.
        if (Directory.Exists(MenuDir) && !Directory.EnumerateFileSystemEntries(MenuDir).Any()) Directory.Delete(MenuDir);
        if (!Directory.EnumerateFileSystemEntries(installDir).Any()) Directory.Delete(installDir);
        return "Norlevia removed. WebView2 policies and user settings were preserved.";
    }
}
