using System.Diagnostics;
using System.Text.RegularExpressions;

internal static class ProcessCdpLaunch
{
    internal const string Variable = "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS";

    /// <summary>
    /// Each Process returned holds a handle, so all are disposed before answering; only the array
    /// length is used afterwards.
    /// </summary>
    internal static bool EcwRunning()
    {
        var found = Process.GetProcessesByName("WinProjectE");
        foreach (var process in found)
            process.Dispose();
        return found.Length != 0;
    }

    // CloseMainWindow asks each window to close, so ECW's own handler gets to
    // save its state.  A process without a window or handler is left to the
    // caller.
    internal static bool CloseEcw()
    {
        // Ends true if at least one window accepted the close request; the |= keeps an earlier
        // success when later processes have no window.
        bool closing = false;
        foreach (var process in Process.GetProcessesByName("WinProjectE"))
        {
            using (process)
            {
                // CloseMainWindow throws InvalidOperationException when the process has already
                // exited, so that process is skipped and the loop continues.
                try { closing |= process.CloseMainWindow(); }
                catch (InvalidOperationException) { }
            }
        }
        return closing;
    }

    // Mutate only the copied environment in StartInfo, never the parent's.
    internal static void Configure(ProcessStartInfo launch, int port)
    {
        // Port 0 and values above 65535 cannot be TCP ports, and they are rejected before
        // StartInfo is touched.
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        launch.UseShellExecute = false;
        launch.CreateNoWindow = true;
        // A missing variable counts as empty, so the result then holds only the new switches.
        if (!launch.Environment.TryGetValue(Variable, out string? inherited))
            inherited = "";
        // .NET's StartInfo.Environment is initially the parent's environment.
        // Remove inherited target selectors, including an explicit empty address,
        // without changing the parent or other WebView2 processes.
        string retained = Regex.Replace(
            inherited ?? "",
            @"(?i)(?:^|\s)--remote-debugging-(?:port|address)(?:=(?:""[^""]*""|'[^']*'|\S+)|\s+\S+)",
            "");
        retained = retained.Trim();
        // Anything left that still names a debugging switch is refused.
        if (retained.Contains("--remote-debugging-", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Cannot safely interpret inherited debugging arguments. Review " + Variable + ".");
        launch.Environment[Variable] = (retained + $" --remote-debugging-port={port} --remote-debugging-address=127.0.0.1").Trim();
    }

    /// <summary>The process-local output and the option checks.</summary>
    internal static void SelfTest()
    {
        // Captured first so the later comparison proves Configure wrote only to the StartInfo
        // copy.
        string? parent = Environment.GetEnvironmentVariable(Variable);
        // UseShellExecute starts true so the check can show Configure turned it off; the file is
        // never started.
        var launch = new ProcessStartInfo("unused.exe") { UseShellExecute = true };
        launch.Environment[Variable] = "--foo=bar --remote-debugging-port=9222 --remote-debugging-address=0.0.0.0";
        Configure(launch, 9333);
        if (launch.UseShellExecute || !launch.CreateNoWindow || launch.Environment[Variable] != "--foo=bar --remote-debugging-port=9333 --remote-debugging-address=127.0.0.1")
            throw new Exception("Process-local CDP configuration failed.");
        if (Environment.GetEnvironmentVariable(Variable) != parent)
            throw new Exception("Parent environment changed.");
        if (!Options.Parse(["--process-cdp"], null).ProcessCdp || Options.Parse([], null).ProcessCdp)
            throw new Exception("Process CDP option failed.");
        // This must throw ArgumentException; reaching the final throw means the attach-only
        // combination was accepted.
        try { Options.Parse(["--process-cdp", "--no-launch"], null); }
        catch (ArgumentException) { return; }
        throw new Exception("Attach-only process CDP was accepted.");
    }
}
