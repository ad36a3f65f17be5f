/*
 * Runs one Windows Forms setup program in one of five modes chosen by command-line flag: a
 * self-test, an update, an uninstall, a detached remove worker, or, by default, the install
 * dialog. The work itself is done by SetupActions; Edition gives each channel's paths, names and
 * registry key, and InstallationRecord is the JSON state that is persisted. Uninstall starts a
 * temporary copy of this executable with --remove-worker and its own process id, so the copy can
 * wait for this process to exit before deleting files. The update mode reopens the launcher
 * whatever the update's outcome.
 */
using System.Text.Json;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Runs before any form is created, since SetCompatibleTextRenderingDefault must be called
        // before the first window exists.
        ApplicationConfiguration.Initialize();
        // The self-test throws on the first failed check, so an unhandled exception means failure
        // and the temp file below means success.
        if (args.Contains("--self-test"))
        {
            var state = new InstallationRecord("staging", true);
            // Round-trips a record through JSON to confirm the ProcessCdp flag survives
            // serialization.
            if (!JsonSerializer.Deserialize<InstallationRecord>(JsonSerializer.Serialize(state)).ProcessCdp)
            {
                throw new Exception("Launch mode persistence failed");
            }
            // A record written without Version must read back with a null Version, and a stamped
            // Version must round-trip unchanged.
            if (JsonSerializer.Deserialize<InstallationRecord>("{\"Profile\":\"production\",\"ProcessCdp\":true}").Version != null
                || JsonSerializer.Deserialize<InstallationRecord>(JsonSerializer.Serialize(state with { Version = "2026.10.05.3+abcdef0" })).Version is not "2026.10.05.3+abcdef0")
            {
                throw new Exception("Installed version persistence failed");
            }
            // IsDowngrade is true only when the first version is later than the second. Build
            // counters compare as numbers, so .10 beats .9 and .100000 beats .1, while the date
            // parts outrank the counter: 2026.10.05.100002 is not later than 2026.10.06.1. A
            // .dirty suffix on an otherwise equal version, a null first version and an unstamped
            // "1.1.0" all count as no downgrade.
            if (!SetupActions.IsDowngrade("2026.10.05.3+abcdef0", "2026.10.05.2+1234567")
                || !SetupActions.IsDowngrade("2026.10.05.10+abcdef0", "2026.10.05.9+1234567")
                || SetupActions.IsDowngrade("2026.10.05.3+abcdef0", "2026.10.05.3+abcdef0.dirty")
                || SetupActions.IsDowngrade("2026.09.30.9+abcdef0", "2026.10.01.1+1234567")
                || SetupActions.IsDowngrade("1.1.0", "2026.10.01.1+1234567")
                || SetupActions.IsDowngrade(null, "2026.10.01.1+1234567")
                || !SetupActions.IsDowngrade("2026.10.05.100000+abcdef0", "2026.10.05.1+1234567")
                || !SetupActions.IsDowngrade("2027.01.01.1+abcdef0", "2026.12.31.9+1234567")
                || !SetupActions.IsDowngrade("2026.10.05.3+abcdef0.dirty", "2026.10.05.2+1234567")
                || SetupActions.IsDowngrade("2026.10.05.100002+abcdef0", "2026.10.06.1+1234567")
                || SetupActions.IsDowngrade("2026.10.05.1000002+abcdef0", "2026.10.06.1+1234567"))
            {
                throw new Exception("Downgrade check failed");
            }

            // Side-by-side installation, per-user.
            var production = Edition.Production;
            Edition[] editions = [production, Edition.Staging];
            if (production.InstallDir != Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norlevia")
                || production.UninstallKey != @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DravaTiaLauncher"
                || production.DisplayName != "Norlevia eCW Launcher" || production.ShortcutName != "Norlevia eCW" || production.CheckName != "Check Norlevia installation")
            {
                throw new Exception("Per-user install path failed");
            }
            // Both channels must differ in install folder, uninstall key, display name and all six
            // links, so they can sit side by side.
            if (production.Profile != "production" || Edition.Staging.Profile != "staging"
                || editions.Select(e => e.InstallDir).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2
                || editions.Select(e => e.UninstallKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2
                || editions.Select(e => e.DisplayName).Distinct().Count() != 2
                || editions.SelectMany(e => e.Links).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 6
                || Edition.For("production") != production || Edition.For("staging") != Edition.Staging)
            {
                throw new Exception("Side-by-side channels failed");
            }

            // A setup knows only its own channel, so stamping that is anything else must fail.
            foreach (var wrong in new[] { "", "Production", "dev" })
            {
                try
                {
                    Edition.For(wrong);
                }
                catch (InvalidOperationException)
                {
                    // The expected exception moves on to the next bad name; reaching the throw
                    // below means For accepted it.
                    continue;
                }
                throw new Exception("A setup stamped '" + wrong + "' was given an installation.");
            }
            // Evaluates Current so that any exception it raises fails the self-test.
            _ = SetupActions.Current;

            // The build's own version must count as stamped, while the plain "1.1.0" and
            // "1.0.0+b0210d1" must not.
            if (!SetupActions.Stamped(SetupActions.BuildVersion) || SetupActions.Stamped("1.1.0")
                || SetupActions.Stamped("1.0.0+b0210d1"))
            {
                throw new Exception("Setup version was not stamped by the build: " + SetupActions.BuildVersion);
            }

            // Registration is the current user's: the uninstall key must be under HKCU.
            using (var hive = SetupActions.UserRegistry())
            {
                if (!hive.Name.StartsWith("HKEY_CURRENT_USER"))
                {
                    throw new Exception("Uninstall registration is not per-user");
                }
            }
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "ZalviVo-self-test.txt"),
                "PASS: shortcut launch mode, side-by-side channels, per-user paths and registry scope, "
                    + $"process-mode persistence, the downgrade check, and the {SetupActions.Channel} "
                    + $"build version {SetupActions.BuildVersion}; installs as {SetupActions.Current.DisplayName}.");
            return;
        }

        if (args.Contains("--update"))
        {
            // Finds the launcher's process id. For "--update --parent 4120" it yields 4120; a
            // missing or non-numeric value passes 0 to ApplyUpdate.
            var parent = Array.IndexOf(args, "--parent");
            // The named event exists under the channel's profile for as long as this block runs,
            // so other processes in the session can detect an update in progress by that name.
            using (new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\DravaTiaUpdating-" + SetupActions.Current.Profile))
            using (var wait = new Form
            {
                Text = "Norlevia",
                Width = 340,
                Height = 120,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ControlBox = false
            })
            {
                wait.Controls.Add(new Label { Text = "Updating Norlevia. It opens again by itself in a moment.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                // Refresh paints the label before ApplyUpdate blocks the UI thread, and with no
                // control box the dialog cannot be closed until the update returns.
                wait.Shown += (_, _) =>
                {
                    wait.Refresh();
                    SetupActions.ApplyUpdate(parent >= 0 && int.TryParse(args.ElementAtOrDefault(parent + 1), out var parentId) ? parentId : 0);
                    wait.Close();
                };
                Application.Run(wait);
            }
            // Reached after the dialog closes, so the launcher reopens whether the update succeeded
            // or failed.
            SetupActions.OpenLauncher();
            return;
        }

        if (args.Contains("--remove-worker"))
        {
            try
            {
                var parent = Array.IndexOf(args, "--parent");
                if (parent >= 0 && int.TryParse(args.ElementAtOrDefault(parent + 1), out var parentId))
                {
                    // Waits at most 15 seconds for the uninstalling process to exit.
                    // GetProcessById throws ArgumentException when that process has already gone,
                    // which is ignored, and removal goes ahead after a timeout too.
                    try { System.Diagnostics.Process.GetProcessById(parentId).WaitForExit(15000); } catch (ArgumentException) { }
                }
                // This worker runs from the temp copy, which is why the message says that copy
                // stays behind.
                MessageBox.Show(SetupActions.Remove() + " The temporary uninstaller remains in your Windows temporary folder.", "ZalviVo");
            }
            catch (Exception failure)
            {
                MessageBox.Show(failure.Message, "Norlevia uninstall failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }
        if (args.Contains("--uninstall"))
        {
            if (MessageBox.Show($"Remove {SetupActions.Current.DisplayName}? Close eCW and Norlevia first.", "Uninstall Norlevia", MessageBoxButtons.OKCancel) != DialogResult.OK)
            {
                return;
            }
            try
            {
                // Files cannot be removed while this process is inside the folder.
                SetupActions.RequireClosed();
                // A unique name per run, so an earlier leftover helper never blocks the copy.
                var helper = Path.Combine(Path.GetTempPath(), "NorleviaUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, helper);
                // The helper gets this process's id so it can wait for this process to exit before
                // removing the folder.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper,
                    "--remove-worker --parent " + Environment.ProcessId) { UseShellExecute = true });
            }
            catch (Exception failure)
            {
                MessageBox.Show(failure.Message, "ZalviVo");
            }
            return;
        }
        var edition = SetupActions.Current;
        var form = new Form
        {
            Text = "Install " + edition.DisplayName + " " + SetupActions.BuildVersion,
            Width = 600,
            Height = 300,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false
        };
        // Staging gets an explicit warning that it is a test build installed beside production.
        var summary = edition == Edition.Staging
            ? "Install the STAGING Norlevia eCW launcher: Norlevia's test build, for Norlevia's testers. "
                + "It connects to Norlevia's test servers, and installs beside the production launcher as \"" + edition.ShortcutName + "\"."
            : "Install Norlevia eCW Launcher for your Windows account.";
        var label = new Label
        {
            Left = 24,
            Top = 20,
            Width = 540,
            Height = 150,
            Text = summary + "\n\nRequires the eCW vendor plugin and Microsoft Edge WebView2 Runtime.\n"
                + "Close eCW and Norlevia before continuing.\nNo administrator access required."
        };
        // Replacing the other channel's installation is the one thing worth saying out loud.
        string? installed = null;
        // An unreadable or malformed state file is ignored and leaves installed null, so no
        // replacement warning is shown.
        try
        {
            if (File.Exists(edition.StateFile))
            {
                installed = JsonSerializer.Deserialize<InstallationRecord>(File.ReadAllText(edition.StateFile))?.Profile;
            }
        }
        catch
        {
        }
        // Warns only when the recorded profile differs from this setup's channel.
        if (installed != null && installed != edition.Profile)
        {
            label.Text += $"\n\nThis replaces the {installed} installation here with {edition.Profile}. "
                + "The staging launcher installs separately.";
        }
        var install = new Button { Left = 24, Top = 190, Width = 160, Height = 38, Text = "Install" };
        install.Click += (_, _) => {
            // Disabling the button stops a second click from starting a parallel install while
            // this one runs on the UI thread.
            install.Enabled = false;
            form.UseWaitCursor = true;
            try
            {
                // --allow-downgrade is passed through so Install can accept an older build on
                // request.
                SetupActions.Install(args.Contains("--allow-downgrade"), false);
                MessageBox.Show($"Installation complete. Open {edition.ShortcutName} from the desktop as your normal Windows user. After eCW opens, run {edition.CheckName} from the Start menu.", "ZalviVo");
                form.Close();
            }
            catch (Exception failure)
            {
                MessageBox.Show(failure.Message, "Installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Re-enabled only on failure so the user can retry; on success the form closes
                // instead.
                install.Enabled = true;
            }
            finally
            {
                // Clears the wait cursor on both paths, success and failure.
                form.UseWaitCursor = false;
            }
        };
        form.Controls.AddRange([label, install]);
        Application.Run(form);
    }
}

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Applies visual styles, GDI+ text rendering off by default and system-aware DPI scaling, for
    /// every form in the process.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
