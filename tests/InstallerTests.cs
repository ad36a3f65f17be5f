/*
 * Tests of the setup program's install, removal, self-test and update paths, run against the real
 * per-user registry and folders of the machine running them. The constructor makes a fresh working
 * folder, makes it the current directory and clears anything an earlier test left. Dispose clears
 * again, restores the old directory and deletes the folder. Prepare lays down the two things setup
 * checks for before it writes anything. Tests that need setup or the installed launcher as a whole
 * program start it as a child process under mono through Run, then check its exit code, its files
 * or its standard output.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

// The installer's jobs share the user's folders, registry and working folder: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets a working folder of its own, where setup looks for the vendor plugin under its
/// Windows path and puts its Start menu folder. HOME is the test run's own (see the README).
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Prepare writes a "pv" version under this key and Clean deletes it. Without it, Install
    /// refuses with a message naming the WebView2 Runtime, as InstallRefusesBeforeWritingAnything
    /// checks.
    /// </summary>
    private const string RuntimeKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    /// <summary>
    /// Read when the instance is created, before the constructor changes the current directory, so
    /// Dispose can put it back.
    /// </summary>
    private readonly string previous = Environment.CurrentDirectory;
    /// <summary>
    /// A new GUID for each test instance keeps working folders apart; the N format gives 32 hex
    /// digits with no dashes.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), "zalvivo-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read once per test; its InstallDir, Links, StateFile and UninstallKey are what Clean removes
    /// and what the tests inspect.
    /// </summary>
    private readonly Edition edition = SetupActions.Current;

    public InstallerTests()
    {
        Directory.CreateDirectory(work);
        // Set before Clean and any Prepare call, because setup finds the vendor plugin and puts
        // its Start menu folder relative to the current directory.
        Environment.CurrentDirectory = work;
        // Makes sure the desktop folder exists under whatever HOME the test run was given.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // Clears leftovers from an earlier test or a failed run before this test starts.
        Clean();
    }

    public void Dispose()
    {
        // The previous directory is restored before the working folder is deleted, so the process
        // never keeps a current directory that no longer exists.
        Clean();
        Environment.CurrentDirectory = previous;
        Directory.Delete(work, true);
    }

    private void Clean()
    {
        // InstallDir is deleted only if it exists, and both registry deletes pass false so a
        // missing key is not an error.
        if (Directory.Exists(edition.InstallDir)) Directory.Delete(edition.InstallDir, true);
        foreach (var link in edition.Links) File.Delete(link);
        using var registry = SetupActions.UserRegistry();
        registry.DeleteSubKeyTree(edition.UninstallKey, false);
        registry.DeleteSubKeyTree(RuntimeKey, false);
    }

    /// <summary>A machine ready for setup: the vendor plugin and the WebView2 runtime's version.</summary>
    internal static void Prepare(bool plugin = true, bool runtime = true)
    {
        // Both prerequisites are laid down by default. With runtime: false the registry version is
        // left out, so Install fails at the runtime check.
        if (plugin) File.WriteAllText(SetupActions.Vendor, "");
        if (runtime)
        {
            using var registry = SetupActions.UserRegistry();
            using var client = registry.CreateSubKey(RuntimeKey);
            client.SetValue("pv", "120.0.2210.91");
        }
    }

    /// <summary>
    /// True when neither the installation record nor any link exists; used to show that a refused
    /// Install left nothing behind.
    /// </summary>
    private bool NothingWritten() => !File.Exists(edition.StateFile) && !edition.Links.Any(File.Exists);

    internal static Process Run(string exe, string arguments, string folder)
    {
        // Runs the program under mono. The executable path is quoted so spaces in the temp path
        // survive, and the arguments are appended exactly as given.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        };
        // TMPDIR sends the child's temporary files into the working folder, which Dispose deletes.
        start.EnvironmentVariables["TMPDIR"] = folder;
        // Standard output is redirected, so a caller that wants it must read it. The launcher test
        // reads it to the end before waiting.
        return Process.Start(start)!;
    }

    /// <summary>
    /// The tests reference the setup assembly, so its location on disk is the setup executable to
    /// launch.
    /// </summary>
    private static string Setup => typeof(SetupActions).Assembly.Location;

    [Fact]
    public void SelfTestOfTheStampedBuildPassesAndAnUnstampedSetupIsRefused()
    {
        // The self-test writes its verdict to ZalviVo-self-test.txt in the working folder. Success
        // means exit code 0 within one minute and a file that starts with PASS:.
        using var run = Run(Setup, "--self-test", work);
        Assert.True(run.WaitForExit(60_000));
        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith("PASS:", File.ReadAllText(Path.Combine(work, "ZalviVo-self-test.txt")));
        // An empty stamp must not resolve to an edition, and a plain 1.0.0 version with a commit
        // suffix does not count as stamped.
        Assert.Throws<InvalidOperationException>(() => Edition.For(""));
        Assert.False(SetupActions.Stamped("1.0.0+b0210d1"));
    }

    [Fact]
    public void TheInstallWindowOpensTitledWithEditionAndVersion()
    {
        using var run = Run(Setup, "", work);
        try
        {
            // xwininfo prints window names in double quotes, so including the quotes makes the
            // match cover the whole title.
            var title = $"\"Install {edition.DisplayName} {SetupActions.BuildVersion}\"";
            var shown = false;
            // Polls up to 60 times at half-second steps, about 30 seconds in all, until a window
            // with the title shows.
            for (var i = 0; i < 60 && !shown; i++)
            {
                Thread.Sleep(500);
                using var windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true })!;
                shown = windows.StandardOutput.ReadToEnd().Contains(title);
            }
            Assert.True(shown);
        }
        finally
        {
            // The window does not close on its own, so the process is killed whether or not the
            // title was found.
            run.Kill();
        }
    }

    [Fact]
    public void InstallRefusesBeforeWritingAnything()
    {
        // With neither prerequisite present, the plugin is reported first; adding only the plugin
        // moves the refusal to the runtime.
        Assert.Contains("vendor plugin", Assert.Throws<InvalidOperationException>(() => SetupActions.Install()).Message);
        Prepare(runtime: false);
        Assert.Contains("WebView2 Runtime", Assert.Throws<InvalidOperationException>(() => SetupActions.Install()).Message);
        Assert.True(NothingWritten());

        // Both prerequisites are present now, but a DravaTia.exe already in InstallDir with no
        // installation record is refused as unmanaged.
        Prepare();
        Directory.CreateDirectory(edition.InstallDir);
        File.WriteAllText(Path.Combine(edition.InstallDir, "DravaTia.exe"), "");
        Assert.Contains("unmanaged", Assert.Throws<InvalidOperationException>(() => SetupActions.Install()).Message);
        Assert.True(NothingWritten());
    }

    [Fact]
    public void InstallPutsEverythingInPlaceAndRefusesAnOlderBuildUnlessAllowed()
    {
        Prepare();
        SetupActions.Install();

        // The record must carry the edition's profile, ProcessCdp true and this build's version,
        // compared together as one tuple.
        var record = JsonSerializer.Deserialize<InstallationRecord>(File.ReadAllText(edition.StateFile))!;
        Assert.Equal((edition.Profile, true, SetupActions.BuildVersion), (record.Profile, record.ProcessCdp, record.Version));
        // The launcher is written from setup's embedded resource; equal lengths show it was
        // written whole.
        using (var launcher = typeof(SetupActions).Assembly.GetManifestResourceStream("DravaTia.exe")!)
            Assert.Equal(launcher.Length, new FileInfo(Path.Combine(edition.InstallDir, "DravaTia.exe")).Length);
        Assert.True(File.Exists(Path.Combine(edition.InstallDir, "ZalviVo.exe")));
        Assert.All(edition.Links, link => Assert.Contains("Arguments=", File.ReadAllText(link)));
        // Every link has an Arguments= line, and the first link's arguments begin with
        // --process-cdp.
        Assert.Contains("Arguments=--process-cdp", File.ReadAllText(edition.Links[0]));
        using (var registry = SetupActions.UserRegistry())
        using (var key = registry.OpenSubKey(edition.UninstallKey)!)
            Assert.Equal(SetupActions.BuildVersion, key.GetValue("DisplayVersion"));
        // The installed launcher runs: each of its self-tests says PASS or FAIL.
        using (var launcher = Run(Path.Combine(edition.InstallDir, "DravaTia.exe"), "--self-test", work))
        {
            // Output is read to the end before waiting, so a full pipe cannot block the launcher
            // while the test waits for it to exit.
            var said = launcher.StandardOutput.ReadToEnd();
            Assert.True(launcher.WaitForExit(180_000));
            // Each named self-test must print a line of its own at the start of a line, either
            // "PASS: name" or "FAIL: name: " followed by a reason. Only LauncherLog is required to
            // pass.
            foreach (var name in new[] { "LauncherLog", "EcwLifetime", "EcwTargets", "ProcessCdpLaunch", "WindowPlacement", "WebAuthSelfTest", "LauncherUpdate", "DebugCapture" })
                Assert.Matches($"(?m)^(PASS: {name}|FAIL: {name}: )", said);
            Assert.Contains("PASS: LauncherLog", said);
        }

        // A newer version installed, by the record or else by the uninstall entry.
        File.WriteAllText(edition.StateFile, JsonSerializer.Serialize(record with { Version = "2099.01.01.1+abcdef0" }));
        Assert.Contains("--allow-downgrade", Assert.Throws<InvalidOperationException>(() => SetupActions.Install()).Message);
        // With the record's version null, a newer DisplayVersion in the uninstall entry must still
        // block the install.
        File.WriteAllText(edition.StateFile, JsonSerializer.Serialize(record with { Version = null }));
        using (var registry = SetupActions.UserRegistry())
        using (var key = registry.CreateSubKey(edition.UninstallKey))
            key.SetValue("DisplayVersion", "2099.01.01.1+abcdef0");
        Assert.Throws<InvalidOperationException>(() => SetupActions.Install());
        // The refused install must leave the newer version in place, in either the record or the
        // registry.
        Assert.Contains("2099.01.01.1", File.ReadAllText(edition.StateFile) + ReadDisplayVersion());
        // allowDowngrade lets the older build overwrite, and DisplayVersion goes back to this
        // build's version.
        SetupActions.Install(allowDowngrade: true);
        Assert.Equal(SetupActions.BuildVersion, ReadDisplayVersion());
    }

    /// <summary>
    /// Returns null when the uninstall key or its DisplayVersion value is missing, which is how the
    /// removal test sees the key is gone.
    /// </summary>
    private string? ReadDisplayVersion()
    {
        using var registry = SetupActions.UserRegistry();
        using var key = registry.OpenSubKey(edition.UninstallKey);
        return key?.GetValue("DisplayVersion") as string;
    }

    [Fact]
    public void RemoveTakesEverythingAwayOnlyWithTheInstallationRecord()
    {
        Prepare();
        SetupActions.Install();
        // The record's text is kept so it can be put back after showing that Remove refuses to run
        // without it.
        var record = File.ReadAllText(edition.StateFile);
        File.Delete(edition.StateFile);
        Assert.Equal("Installation record not found; no files were removed.",
            Assert.Throws<InvalidOperationException>(() => SetupActions.Remove()).Message);
        // The refused Remove deleted nothing.
        Assert.True(File.Exists(Path.Combine(edition.InstallDir, "DravaTia.exe")));

        File.WriteAllText(edition.StateFile, record);
        // An update folder is made so the test can see Remove clear it too.
        Directory.CreateDirectory(edition.UpdateDir);
        SetupActions.Remove();
        Assert.False(Directory.Exists(edition.InstallDir));
        Assert.False(Directory.Exists(edition.UpdateDir));
        Assert.False(Directory.Exists(SetupActions.MenuDir));
        Assert.DoesNotContain(edition.Links, File.Exists);
        Assert.Null(ReadDisplayVersion());
    }

    [Fact]
    public void AnUpdateWithNothingInstallableWritesItsFailureBesideSetupAndCloses()
    {
        // Setup runs under the name ZalviVo.exe from the working folder. With --update --parent 0
        // and nothing to install, it writes the failing exception's type name to
        // install-failed.txt in that folder.
        var copy = Path.Combine(work, "ZalviVo.exe");
        File.Copy(Setup, copy);
        using var run = Run(copy, "--update --parent 0", work);
        Assert.True(run.WaitForExit(60_000));
        Assert.Equal("InvalidOperationException", File.ReadAllText(Path.Combine(work, "install-failed.txt")));
    }
}
