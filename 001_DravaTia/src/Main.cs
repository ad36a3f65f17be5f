/*
 * Picks one of four paths from the arguments: --help prints the usage, --self-test runs every
 * self-test, --check-install prints a report, and any other start runs the launcher. A run first
 * asks a launcher of the same profile and session over a named pipe to come forward, and ends at
 * once when one answers. Otherwise it starts the log and any update, builds the practice binding,
 * the eCW connection, the debug capture and the Companion window, and then polls eCW once a second
 * until its page stays gone. Companion requests pass through the binding's gate into eCW's page
 * over a CDP WebSocket, and each one is marked with the sign-in ticket it ran under.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Json;

/// <summary>The launcher's start.</summary>
internal static class App
{
    /// <summary>
    /// Printed for --help. The startup-timeout range and the default endpoint given here are only
    /// text; Options.Parse does the actual checking.
    /// </summary>
    private const string Usage = """
        DravaTia [--process-cdp | --no-launch] [--profile NAME] [--launcher PATH] [--cdp-url URL]
                 [--startup-timeout SECONDS] [--companion-debug-port PORT]
        DravaTia --check-install | --self-test | --help

          --process-cdp           start eCW with its debugging port for this launcher only
          --no-launch             attach to an eCW that is already running
          --profile NAME          the launcher profile (default: the channel's first)
          --launcher PATH         eCW's URL launcher (default: the vendor plugin)
          --cdp-url URL           eCW's debugging endpoint (default: http://127.0.0.1:9222)
          --startup-timeout SECS  how long to wait for eCW's page, 1-3600 (default: 120)
          --companion-debug-port  the Companion's own debugging port (staging only)
          --check-install         report what is found of the installation and of eCW
          --self-test             run the launcher's self-tests
        """;

    /// <summary>How long eCW's page may be gone before the launcher ends with it.</summary>
    internal static TimeSpan Grace { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Every self-test this launcher holds, by name.</summary>
    private static readonly (string Name, Action Run)[] SelfTests =
    [
        ("LauncherLog", LauncherLog.SelfTest),
        ("EcwLifetime", EcwLifetime.SelfTest),
        ("EcwTargets", EcwTargets.SelfTest),
        ("ProcessCdpLaunch", ProcessCdpLaunch.SelfTest),
        ("WindowPlacement", WindowPlacement.SelfTest),
        ("WebAuthSelfTest", () =>
        {
            // The web sign-in checks return an exit code rather than throwing, so any nonzero code
            // is turned into a failure that SelfTest can count.
            if (WebAuthSelfTest.Run().GetAwaiter().GetResult() != 0)
                throw new Exception("The Companion's web sign-in checks failed; the reason is written above.");
        }),
        ("LauncherUpdate", LauncherUpdate.SelfTest),
        ("DebugCapture", DebugCapture.SelfTest),
    ];

    /// <summary>
    /// With -1 (the parent process) this attaches to the console of whatever started the program,
    /// so WriteLine output reaches cmd.exe.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Main stays synchronous and blocks on its tasks so the thread stays the single-threaded
    /// apartment that WinForms message boxes and windows need.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        // A Windows program has no console of its own: what it prints goes to the one it was started
        // from (the installer's "Check" shortcut runs it in cmd.exe). Elsewhere the console is there.
        try { AttachConsole(-1); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }
        // --help is found anywhere in the arguments and is handled before parsing, so it still
        // exits 0 when the other arguments are invalid.
        if (args.Contains("--help"))
        {
            Console.WriteLine(Usage);
            return 0;
        }
        if (args.Contains("--self-test")) return SelfTest();
        // --check-install is removed from the arguments before Installed and Options.Parse see
        // them, so it changes only what happens after a successful parse.
        var check = args.Contains("--check-install");
        Options options;
        try
        {
            options = Options.Parse(Installed(args.Where(a => a != "--check-install").ToArray()));
        }
        catch (ArgumentException error)
        {
            // Exit code 2 marks bad arguments, apart from 1 for a failed run. A check prints only
            // to the console, while a normal start also shows a message box.
            if (check) Console.WriteLine(error.Message); else LauncherNotice.Show(error.Message);
            return 2;
        }
        if (check) return CheckInstall(options).GetAwaiter().GetResult();
        return Run(options).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A failing test is counted and reported, and the next test still runs. The exit code is 0
    /// only when every test passed.
    /// </summary>
    private static int SelfTest()
    {
        var failed = 0;
        foreach (var (name, run) in SelfTests)
        {
            try
            {
                run();
                Console.WriteLine("PASS: " + name);
            }
            catch (Exception error)
            {
                failed++;
                Console.WriteLine($"FAIL: {name}: {error.Message}");
            }
        }
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// The folder of the running executable, where setup's installation.json is looked for.
    /// </summary>
    private static string Home => Path.GetDirectoryName(Application.ExecutablePath)!;

    /// <summary>
    /// An installed copy takes its profile from setup's installation.json beside it, unless the
    /// start names one, and its process mode when the start names neither --process-cdp nor --no-launch.
    /// </summary>
    internal static string[] Installed(string[] args)
    {
        // A missing or unreadable record, malformed JSON or a missing "profile" key leaves the
        // arguments as they were given, apart from any mode flag already added.
        try
        {
            using var record = JsonDocument.Parse(File.ReadAllText(Path.Combine(Home, "installation.json")));
            // The record's processCdp is used only when the start names neither mode. For example,
            // ["--no-launch"] stays as it is, while [] with processCdp true becomes
            // ["--process-cdp"].
            if (!args.Any(a => a is "--process-cdp" or "--no-launch")
                && record.RootElement.TryGetProperty("processCdp", out var processCdp) && processCdp.ValueKind == JsonValueKind.True)
                args = ["--process-cdp", .. args];
            // The --profile flag is matched case-insensitively, and the profile the start names
            // wins over the record's.
            if (args.Any(a => a.Equals("--profile", StringComparison.OrdinalIgnoreCase))) return args;
            // When "profile" is absent, GetProperty throws KeyNotFoundException. Because args was
            // already reassigned, the catch returns it with any --process-cdp added above.
            return ["--profile", record.RootElement.GetProperty("profile").GetString()!, .. args];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException)
        {
            return args;
        }
    }

    /// <summary>The pipe of this profile's running launcher, one per Windows session (Remote Desktop users each have one).</summary>
    private static string PipeName(LauncherProfile profile) => $"DravaTia-{Process.GetCurrentProcess().SessionId}-{profile.Name}";

    /// <summary>Asks a launcher of this profile that is already running to come forward.</summary>
    private static bool Forwarded(LauncherProfile profile)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName(profile), PipeDirection.InOut);
        try
        {
            // Waits up to half a second. No running launcher means a TimeoutException, which
            // counts as not forwarded.
            pipe.Connect(500);
            // Byte 1 asks the running launcher to surface its window. Only a reply of 1 means it
            // did; 0, or end of stream (-1), lets this start go on.
            pipe.WriteByte(1);
            pipe.Flush();
            return pipe.ReadByte() == 1;
        }
        catch (Exception error) when (error is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>Answers later starts: each brings the window forward, or hears that it is gone.</summary>
    private static async Task AnswerLaterStarts(LauncherProfile profile, CompanionWindowHost host, CancellationToken token)
    {
        // The server allows one instance at a time. Each pass makes a fresh pipe, answers one
        // caller, then disposes the pipe before the next pass.
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName(profile), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Disposing the pipe on cancellation ends a wait for a connection that would
                // otherwise never return.
                using var stopping = token.Register(pipe.Dispose);
                await pipe.WaitForConnectionAsync(token);
                // Continuations run asynchronously, so the Surface callbacks do not go on to run
                // this loop on the window's thread.
                var answer = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Any byte other than 1 leaves the answer unset. The wait below then times out,
                // and the TimeoutException is caught and retried after 500 ms.
                if (pipe.ReadByte() == 1) host.Surface(() => answer.TrySetResult(1), () => answer.TrySetResult(0));
                pipe.WriteByte(await answer.Task.WaitAsync(TimeSpan.FromSeconds(5), token));
                pipe.Flush();
            }
            catch (Exception error) when (error is IOException or TimeoutException && !token.IsCancellationRequested)
            {
                // A pipe that could not be made or answered is tried again after a moment, not at once.
                await Task.Delay(500, token);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // After cancellation, any failure, including the disposed pipe, ends the loop
                // quietly.
                return;
            }
        }
    }

    /// <summary>
    /// The order matters: forwarding comes before logging, an update waiting to install comes
    /// before any window opens, and the window is up before the pipe answers or eCW is watched.
    /// </summary>
    internal static async Task<int> Run(Options options)
    {
        var profile = options.Profile;
        // A start that a running launcher answered ends here with 0, before it opens the log or
        // anything else.
        if (Forwarded(profile)) return 0;
        // The machine-id file sits in the shared DravaTiaLauncher folder, not in the profile's own
        // directory.
        LauncherLog.Start(profile.StorageDirectory, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravaTiaLauncher", "machine-id"));
        LauncherLog.Event("app.start", "ok", new { profile = profile.Name, process_cdp = options.ProcessCdp, no_launch = options.NoLaunch });
        using var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        // A null update means no update runs for these options.
        var update = LauncherUpdate.For(options);
        // True means a waiting update was handed over to install at start, so this process ends
        // instead of opening the window.
        if (update is not null && await update.InstallWaitingAtStart(token))
        {
            LauncherLog.Event("app.stop", "ok", new { reason = "update" });
            return 0;
        }
        // The update loop runs beside the watch and is awaited only after cancellation.
        var updating = update?.RunAsync(token);

        var practice = new EcwOriginBinding(Path.Combine(profile.StorageDirectory, "practice.json"));
        var eCW = new EcwConnection(options, practice);
        // The capture writes its own "debug" log in the profile directory. It gets
        // practice.IsCurrent to check that a recording's ticket is still confirmed, and a function
        // for the drive's free space.
        var capture = new DebugCapture(new LauncherLog(profile.StorageDirectory, prefix: "debug", recordKey: "kind", deletesSent: true),
            practice.IsCurrent, () => new DriveInfo(Path.GetPathRoot(profile.StorageDirectory)!).AvailableFreeSpace);
        // Each Companion request goes to eCW.Forward with the shared capture. The host shares the
        // cancellation source that Run cancels when watching ends.
        using var host = new CompanionWindowHost(profile, (request, ask) => eCW.Forward(request, capture, ask),
            eCW.Recover, practice, cancellation, browserArguments: options.CompanionBrowserArguments, update: update);
        try
        {
            // If the window cannot start, the run is logged as failed at the window stage and
            // exits with 1, before eCW is watched.
            await host.StartAsync();
        }
        catch (Exception error)
        {
            LauncherLog.Event("app.stop", "failed", new { stage = "window", category = LauncherLog.CategoryOf(error) });
            return 1;
        }
        // Answering starts only after the window exists, so Surface has a window to bring forward.
        var answering = AnswerLaterStarts(profile, host, token);
        // Returns only when eCW's page has been gone for the grace, a start failed, or the token
        // was cancelled.
        var outcome = await eCW.Watch(host, capture, token);
        // Turns the recording off with "launcher" as its source and no recording id or ticket.
        capture.Set(false, "launcher", null, null);
        // Cancelling stops the pipe loop, the update loop and any request still using the token.
        cancellation.Cancel();
        LauncherLog.Event("app.stop", outcome == 0 ? "ok" : "failed", new { reason = eCW.Ended });
        // Closes the window before waiting for the background tasks to finish.
        host.Dispose();
        // Both tasks are expected to end in cancellation, which is not a failure here.
        try { await Task.WhenAll(answering, updating ?? Task.CompletedTask); } catch (OperationCanceledException) { }
        return outcome;
    }

    /// <summary>What --check-install prints: the installation, the launcher and eCW as found.</summary>
    internal static async Task<int> CheckInstall(Options options)
    {
        // Each check prints one line, OK or CHECK, and any CHECK makes the exit code 1.
        var problems = 0;
        void Say(bool good, string line)
        {
            if (!good) problems++;
            Console.WriteLine((good ? "OK    " : "CHECK ") + line);
        }
        var installed = File.Exists(Path.Combine(Home, "installation.json"));
        Say(installed, installed ? $"Installed in {Home}, profile {options.Profile.Name}." : $"{Home} holds no installation.json.");
        Say(LauncherRelease.IsReleased(LauncherLog.Version), $"Launcher {LauncherLog.Version} ({LauncherProfile.BuildChannel}).");
        Say(File.Exists(options.Launcher), $"eCW vendor plugin: {options.Launcher}.");
        // Builds a binding only to read practice.json; nothing is confirmed or saved.
        var origin = new EcwOriginBinding(Path.Combine(options.Profile.StorageDirectory, "practice.json")).Origin;
        Say(origin is not null, origin is null ? "No practice yet: sign in to Norlevia once." : $"Practice eCW address: {origin}.");
        var running = ProcessCdpLaunch.EcwRunning();
        Say(running, running ? "eCW is running." : "eCW is not running.");
        // A null list means the debugging endpoint did not answer within its three seconds, or
        // answered with something that could not be read.
        var targets = await EcwConnection.List(options.CdpUrl, CancellationToken.None);
        if (targets is null) Say(false, $"No eCW debugging endpoint at {options.CdpUrl}.");
        else if (origin is not null && !EcwTargets.CouldBe(targets, origin)) Say(false, "The eCW that is open is another practice's.");
        else if (origin is not null)
        {
            // The page is probed only when an address is known and the open eCW could belong to
            // it.
            var choice = await EcwTargets.Select(targets, origin, EcwTargets.ProbeSignedIn, CancellationToken.None);
            Say(choice.Target is not null, choice.Target is not null ? "eCW's page is found." : $"eCW's page is not found: {LauncherLog.EcwCategory(choice.Category!)}.");
        }
        return problems == 0 ? 0 : 1;
    }
}

/// <summary>
/// eCW as this launcher sees it: started or attached to, its app page, and the bridge that runs
/// the Companion's requests in that page.
/// </summary>
internal sealed class EcwConnection(Options options, EcwOriginBinding practice)
{
    /// <summary>
    /// BridgeSource is passed as a method, and each call to it yields a script with a new sourceURL
    /// marker.
    /// </summary>
    private readonly EcwSession session = new(options, new EcwBridgeState(BridgeSource));
    /// <summary>
    /// Replaced in Watch by a copy carrying the practice's eCW address, which Launch, Select and
    /// Recover then use.
    /// </summary>
    private LauncherProfile profile = options.Profile;
    /// <summary>
    /// Volatile because Watch and Recover write it while Companion requests read it on other
    /// threads.
    /// </summary>
    private volatile CdpTarget? page;
    private volatile bool signedIn;
    /// <summary>
    /// The latest target list, kept for the practice binding's OnScreen check.
    /// </summary>
    private IReadOnlyList<CdpTarget> seen = [];

    /// <summary>Why watching ended, for the log.</summary>
    internal string Ended { get; private set; } = "window_closed";

    /// <summary>
    /// The bridge: a function of the request, run in eCW's page. The marker names its script, so
    /// the debug capture tells the launcher's own requests from eCW's.
    /// </summary>
    private static string BridgeSource() => $$"""
        (function (request) {
        //# sourceURL=norlevia-cdp-bridge-{{Guid.NewGuid():N}}.js
            switch (request.operation) {
                case 'current-user-id': return window.global && window.global.TrUserId != null ? String(window.global.TrUserId) : null;
                default: throw new Error('unsupported operation');
            }
        })
        """;

    /// <summary>The targets of eCW's debugging endpoint, or null when it does not answer.</summary>
    internal static async Task<IReadOnlyList<CdpTarget>?> List(string cdpUrl, CancellationToken token)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var answer = await http.GetAsync(cdpUrl.TrimEnd('/') + "/json/list", token);
            return JsonSerializer.Deserialize<List<CdpTarget>>(await answer.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        }
        catch (Exception error) when (error is HttpRequestException or JsonException or TaskCanceledException && !token.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts eCW through its URL launcher. With --process-cdp it gets this launcher's debugging
    /// port; an eCW already open was started without it, so it is asked to close first.
    /// </summary>
    private async Task<bool> Launch(CancellationToken token)
    {
        // Only with --process-cdp does an eCW that is already open have to close, because it was
        // started without this launcher's debugging port.
        if (options.ProcessCdp && ProcessCdpLaunch.EcwRunning())
        {
            if (MessageBox.Show("eCW is open. Norlevia opens eCW itself, so it closes eCW first. Save your work in eCW, then choose OK.",
                    "Norlevia", MessageBoxButtons.OKCancel) != DialogResult.OK)
            {
                Ended = "ecw_open";
                return false;
            }
            ProcessCdpLaunch.CloseEcw();
            // Checks up to 30 times, one second apart, for eCW to exit.
            for (var i = 0; i < 30 && ProcessCdpLaunch.EcwRunning(); i++) await Task.Delay(1000, token);
            if (ProcessCdpLaunch.EcwRunning())
            {
                Ended = "ecw_open";
                LauncherNotice.Show("eCW is still open. Close eCW, then open Norlevia again.");
                return false;
            }
        }
        // The URL launcher is given the practice's eCW app URL through the shell.
        var start = new ProcessStartInfo(options.Launcher, profile.EcwUrl) { UseShellExecute = true };
        if (options.ProcessCdp) ProcessCdpLaunch.Configure(start, new Uri(options.CdpUrl).Port);
        try
        {
            // The started process is not followed; its handle is released at once.
            Process.Start(start)?.Dispose();
            LauncherLog.Event("ecw.launch", "ok");
            return true;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Ended = "launch_failed";
            LauncherLog.Event("ecw.launch", "failed", new { category = LauncherLog.CategoryOf(error) });
            LauncherNotice.Show("Norlevia could not start eCW. Check that the eCW plugin is installed: " + options.Launcher);
            return false;
        }
    }

    /// <summary>
    /// Waits for the practice and eCW's page, then follows eCW until its page has been gone for
    /// the grace: its sign-in, its window and the pages a recording follows.
    /// </summary>
    internal async Task<int> Watch(CompanionWindowHost host, DebugCapture capture, CancellationToken token)
    {
        try
        {
            // The practice's address comes from the Norlevia sign-in the first time.
            while (practice.Origin is null) await Task.Delay(1000, token);
            // The address is read once here, after the first sign-in has saved it.
            profile = options.Profile with { EcwOrigin = practice.Origin };
            // A page's word about the address is accepted only if the targets last seen could
            // belong to that address.
            practice.OnScreen = origin => EcwTargets.CouldBe(seen, origin);
            // --no-launch skips starting eCW and attaches to whatever is already open.
            if (!options.NoLaunch && !await Launch(token)) return 1;
            var clock = Stopwatch.StartNew();
            var lifetime = new EcwLifetime(App.Grace);
            string[] attached = [];
            while (true)
            {
                // An endpoint that does not answer counts as no targets, so it runs down the grace
                // like a closed eCW.
                var targets = await List(options.CdpUrl, token) ?? [];
                seen = targets;
                // The page is chosen again only when none is held or its id has left the list.
                if (page is null || !targets.Any(t => t.Id == page.Id))
                {
                    var choice = await EcwTargets.Select(targets, profile.EcwOrigin, EcwTargets.ProbeSignedIn, token);
                    page = choice.Target;
                    if (page is not null)
                    {
                        // Once a page has been attached, the startup timeout below no longer
                        // applies, even after that page goes.
                        attached = [page.Id];
                        LauncherLog.Event("ecw.attach", "ok", new { pages = choice.AppPages });
                    }
                    else if (attached.Length == 0 && clock.Elapsed.TotalSeconds > options.StartupTimeoutSeconds)
                    {
                        // This tells an eCW that is open for another practice apart from one whose
                        // page was not found.
                        var elsewhere = !EcwTargets.CouldBe(targets, profile.EcwOrigin);
                        Ended = elsewhere ? "other_practice" : "not_found";
                        LauncherLog.Event("ecw.attach", "failed", new { category = elsewhere ? "other" : LauncherLog.EcwCategory(choice.Category!) });
                        LauncherNotice.Show(elsewhere
                            ? "The eCW that is open is another practice's. Close it, then open Norlevia again."
                            : "Norlevia could not find eCW. Sign in to eCW, then open Norlevia again.");
                        return 1;
                    }
                }
                // The relevant targets decide both what the capture follows and whether eCW still
                // counts as open.
                var relevant = targets.Where(t => EcwLifetime.IsRelevant(t, profile, attached)).ToList();
                // The sign-in is probed on every pass; without a page it is false, and Run then
                // refuses requests.
                signedIn = page is { } current && await EcwTargets.ProbeSignedIn(current, token) == true;
                host.SetSignedIn(signedIn);
                host.BindEcwWindow(EcwWindowTracker.Find());
                // The capture is told about every relevant target on each pass.
                capture.Track(relevant.Select(t => (t.Id, t.Url, t.WebSocketDebuggerUrl)));
                if (lifetime.ShouldExit(attached.Length > 0, relevant.Count > 0, clock.Elapsed))
                {
                    Ended = "ecw_closed";
                    return 0;
                }
                // Polls once a second.
                await Task.Delay(1000, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation is a normal end and returns 0.
            return 0;
        }
    }

    /// <summary>
    /// One Companion request, run only while the practice is confirmed: in eCW's page through the
    /// bridge; or by the launcher: "debug-capture" turns the recording on or off under this ticket,
    /// and "read-log" reads the next page of the launcher's log or the recording's.
    /// </summary>
    internal async Task<JsonElement> Forward(JsonElement request, DebugCapture capture, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        // The id is cloned so it stays valid for the answer after the request's document is
        // released.
        var id = request.TryGetProperty("id", out var given) ? given.Clone() : default;
        string? category = null, detail = null, error = "refused";
        // Reads category and error when it is called, so it reflects whatever the gate or the
        // catch set before.
        JsonElement Refusal() => JsonSerializer.SerializeToElement(new { channel = "dravatia-response", id, error, diagnostic = new { category } });
        // The gate runs the request with the current ticket only while the practice is confirmed;
        // otherwise the refusal branch answers.
        var answer = await practice.Gate(async ticket =>
        {
            try
            {
                return JsonSerializer.SerializeToElement(new { channel = "dravatia-response", id, result = await Run(request, capture, ticket, token) });
            }
            catch (Exception failure) when (failure is not OperationCanceledException || !token.IsCancellationRequested)
            {
                (category, detail) = failure switch
                {
                    EcwRefusal refusal => (refusal.Category, refusal.Detail),
                    OperationCanceledException or TimeoutException => ("launcher_page_response_timeout", "timeout"),
                    WebSocketException or IOException => ("launcher_connection_failure", null),
                    _ => ("launcher_cdp_failure", null),
                };
                // A request that failed in eCW's page, or found no page, answers "failed", which the
                // Companion recovers once; a refusal stays "refused".
                if (Local(request) is null && (failure is not EcwRefusal || detail is null && category == "launcher_target_missing")) error = "failed";
                // For example, a missing page with no detail becomes "failed", while
                // "ecw_not_signed_in" stays "refused". The launcher's own operations always stay
                // "refused".
                return Refusal();
            }
        }, () =>
        {
            // An unconfirmed practice is reported as a missing target, and its error stays
            // "refused".
            category = "launcher_target_missing";
            return Task.FromResult(Refusal());
        });
        // Only requests that go to eCW's page are logged; debug-capture and read-log are not.
        if (Local(request) is null)
        {
            LauncherLog.Event(LauncherLog.EcwAction(request), category is null ? "ok" : "failed",
                new { category = category is null ? null : LauncherLog.EcwCategory(category, detail), duration_ms = clock.ElapsedMilliseconds });
        }
        return answer;
    }

    /// <summary>The operations the launcher answers itself rather than eCW's page.</summary>
    private static string? Local(JsonElement request) =>
        request.TryGetProperty("operation", out var operation) && operation.ValueKind == JsonValueKind.String
            && operation.GetString() is "debug-capture" or "read-log" ? operation.GetString() : null;

    private async Task<JsonElement?> Run(JsonElement request, DebugCapture capture, long ticket, CancellationToken token)
    {
        // Without "input" the element is default, so reading "on" or "log" from it throws and the
        // request fails as launcher_cdp_failure.
        var input = request.TryGetProperty("input", out var given) ? given : default;
        switch (Local(request))
        {
            case "debug-capture":
                // The recording is tied to the ticket the gate passed, so it belongs to this
                // sign-in.
                capture.Set(input.GetProperty("on").GetBoolean(), "companion",
                    input.TryGetProperty("recordingId", out var recording) ? recording.GetString() : null, ticket);
                return JsonSerializer.SerializeToElement(new { on = capture.On });
            case "read-log":
                // The page sends a log on by pages: each read names what it has sent, and a
                // recording's days that are wholly sent are deleted before the next page is read.
                var log = input.TryGetProperty("log", out var which) && which.GetString() == "debug" ? capture.Log : LauncherLog.Current!;
                // A missing cursor reads from the start.
                var sent = input.TryGetProperty("cursor", out var cursor) ? cursor.Deserialize<LauncherLog.Cursor>() : null;
                // Deleting before reading means the days the cursor covers are gone before the
                // next page is built.
                log.DeleteRead(sent);
                return JsonSerializer.SerializeToElement(log.Read(sent));
        }
        // Refusals here happen before any connection to eCW is made.
        var target = page ?? throw new EcwRefusal("launcher_target_missing");
        if (!signedIn) throw new EcwRefusal("launcher_target_missing", "ecw_not_signed_in");
        // Only a loopback debugger address is connected to.
        if (!Uri.TryCreate(target.WebSocketDebuggerUrl, UriKind.Absolute, out var endpoint) || !endpoint.IsLoopback)
            throw new EcwRefusal("launcher_target_missing");
        // The 15-second deadline is linked to the run's token. When it fires, Forward reports a
        // timeout, because the run's token is not cancelled.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(endpoint, deadline.Token);
        // The bridge's function source is followed by the raw request in parentheses, so the page
        // calls the function at once with the request as its argument; a promise is awaited and
        // the result is returned by value.
        var result = await new CdpClient(socket).Call("Runtime.evaluate", new
        {
            expression = session.Bridge.Source + "(" + request.GetRawText() + ")",
            awaitPromise = true,
            returnByValue = true,
        }, deadline.Token);
        // A script error inside the page, such as an unsupported operation, arrives as
        // exceptionDetails rather than as an exception here.
        if (result.TryGetProperty("exceptionDetails", out _)) throw new EcwRefusal("launcher_evaluation_failure");
        // A result with no value, such as undefined, is answered as null.
        return result.GetProperty("result").TryGetProperty("value", out var value) ? value.Clone() : null;
    }

    /// <summary>
    /// The Companion's call after a failed request: eCW's page is chosen again and the bridge
    /// renewed. The Companion is trusted with eCW only while a page is there.
    /// </summary>
    internal async Task<JsonElement> Recover(CancellationToken token)
    {
        // One recovery runs at a time; later callers wait for it.
        await session.Bridge.RecoveryGate.WaitAsync(token);
        try
        {
            var choice = await EcwTargets.Select(await List(options.CdpUrl, token) ?? [], profile.EcwOrigin, EcwTargets.ProbeSignedIn, token);
            page = choice.Target;
            // The bridge is renewed even when no page was found.
            session.Bridge.Rotate();
            LauncherLog.Recovery("ecw.recover", choice.Target is null ? "failed" : "ok",
                new { category = choice.Category is null ? null : LauncherLog.EcwCategory(choice.Category) }, error: choice.Target is null);
            // The Companion is told whether a page is held, which is what it is trusted with.
            return JsonSerializer.SerializeToElement(new { trustedCompanion = page is not null });
        }
        finally
        {
            session.Bridge.RecoveryGate.Release();
        }
    }

    /// <summary>
    /// A failure the launcher chose, carrying the category and optional detail that Forward
    /// reports.
    /// </summary>
    private sealed class EcwRefusal(string category, string? detail = null) : Exception
    {
        internal string Category => category;
        internal string? Detail => detail;
    }
}
