/// <summary>The launcher's start.</summary>
internal static class App
{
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
            if (WebAuthSelfTest.Run().GetAwaiter().GetResult() != 0)
                throw new Exception("The Companion's web sign-in checks failed; the reason is written above.");
        }),
        ("LauncherUpdate", LauncherUpdate.SelfTest),
        ("DebugCapture", DebugCapture.SelfTest),
    ];

    [STAThread]
    internal static int Main(string[] args)
    {
        if (args.Contains("--help"))
        {
            Console.WriteLine(Usage);
            return 0;
        }
        if (args.Contains("--self-test")) return SelfTest();
        try
        {
            Options.Parse(args);
        }
        catch (ArgumentException error)
        {
            LauncherNotice.Show(error.Message);
            return 2;
        }
        LauncherNotice.Show("This launcher cannot start eCW yet.");
        return 1;
    }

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
}
