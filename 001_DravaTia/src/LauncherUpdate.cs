using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps the launcher on the latest release of its channel. The release
/// record is read every four hours; a newer setup is downloaded, resuming a
/// partial download, and kept only if its hash is the record's and, where
/// releases are signed, its signature is the publisher's. A waiting setup is
/// checked again and started at the next start, at most once a day.
/// </summary>
internal sealed class LauncherUpdate
{
    /// <summary>
    /// Failures in a row before the page is told there is trouble.
    /// </summary>
    private const int FailuresBeforeNotice = 3;

    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EveryCheck = TimeSpan.FromHours(4);
    private static readonly TimeSpan AfterFailure = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StallWait = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(5);

    /// <summary>The largest release record ever read.</summary>
    private const int MaxRecordBytes = 4096;

    /// <summary>The largest setup ever downloaded.</summary>
    private const long MaxSetupBytes = 1L << 30;

    private readonly HttpClient http;

    private readonly object gate = new();

    private readonly string folder;

    private readonly string feed;

    private readonly string channel;

    /// <summary>The version this launcher is running; an update never rolls back.</summary>
    private readonly string running;

    /// <summary>Whether signatures are checked; false only for a throwaway key.</summary>
    private readonly bool signed;

    private readonly Func<DateTime> now;

    private LauncherRelease? ready;

    /// <summary>True once a failure is handed to the page.</summary>
    private volatile bool failed;

    private bool installing;

    private int failures;

    private string stage = "check";

    /// <summary>A ready release, if there is one. Safe to read from anywhere.</summary>
    internal LauncherRelease? Ready
    {
        get { lock (gate) { return this.ready; } }
    }

    /// <summary>False once updating has failed in a way the page should show.</summary>
    internal bool Handled
    {
        get { return !this.failed; }
    }

    /// <summary>True for a launcher below the published minimum, which must not be used at all.</summary>
    internal bool Required
    {
        get { return NeedsToInstall(this.Ready); }
    }

    private bool NeedsToInstall(LauncherRelease? release)
    {
        return release != null
            && release.Minimum != null
            && LauncherRelease.Compare(this.running, release.Minimum) < 0;
    }

    /// <summary>
    /// Starts setup for the downloaded release. Injected so a test can watch
    /// for it.
    /// </summary>
    internal Func<string, bool> StartSetup { get; init; } = RunSetup;

    internal LauncherUpdate(
        string folder,
        string feed,
        string channel,
        string running,
        bool signed,
        Func<DateTime>? now = null)
    {
        this.folder = folder;
        this.feed = feed;
        this.channel = channel;
        this.running = running;
        this.signed = signed;
        this.now = now ?? (() => DateTime.UtcNow);
        this.http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// The updater this launcher should run, if it should at all: only for
    /// the installed copy of a released build started with --process-cdp, with
    /// a feed and an install folder in its profile, and no companion debug port.
    /// </summary>
    internal static LauncherUpdate? For(Options options)
    {
        LauncherProfile profile = options.Profile;
        string? feed = profile.ReleaseFeed;
        string? installFolder = profile.InstallFolder;
        if (feed is null || installFolder is null || !options.ProcessCdp
            || options.CompanionDebugPort is not null
            || !LauncherRelease.IsReleased(LauncherLog.Version))
        {
            return null;
        }

        string location = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            installFolder);
        string? directory = Path.GetDirectoryName(Application.ExecutablePath);
        if (directory is null || !string.Equals(directory, location, StringComparison.OrdinalIgnoreCase))
        {
            // Not the installed copy, or not the profile's installation.
            return null;
        }

        return new LauncherUpdate(
            Path.Combine(profile.StorageDirectory, "update"),
            feed,
            LauncherProfile.BuildChannel,
            LauncherLog.Version,
            profile.SignedReleases);
    }

    /// <summary>
    /// The day of the last attempt at installing, by the version tried. It
    /// keeps one attempt from being repeated at every start and every check.
    /// </summary>
    private string AttemptFile => Path.Combine(this.folder, "attempt.txt");

    /// <summary>The release record of the downloaded setup, written once it has passed.</summary>
    private string RecordFile => Path.Combine(this.folder, "ready.json");

    private string PartialFile(LauncherRelease release) =>
        Path.Combine(this.folder, release.Sha256 + ".partial");

    private string SetupFile(LauncherRelease release) =>
        Path.Combine(this.folder, "ZalviVo-" + release.Sha256[..16] + ".exe");

    /// <summary>
    /// Keeps checking until shutdown. The first check waits for the rest of
    /// startup, so the launcher's start is never held up by it.
    /// </summary>
    internal async Task RunAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(FirstCheck, token).ConfigureAwait(false);
            while (true)
            {
                TimeSpan wait = await this.CheckOnce(token).ConfigureAwait(false);
                await Task.Delay(wait, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One check, timed by whether it worked: four hours while all is well,
    /// five minutes after a failure. Three failures in a row are handed to
    /// the page, and checks go back to every four hours.
    /// </summary>
    internal async Task<TimeSpan> CheckOnce(CancellationToken token)
    {
        try
        {
            await this.Check(token).ConfigureAwait(false);
            this.failures = 0;
            return EveryCheck;
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            || !token.IsCancellationRequested)
        {
            LauncherLog.Event(
                "app.update",
                "failed",
                new
                {
                    stage = this.stage,
                    category = LauncherLog.CategoryOf(exception)
                });
            this.failures++;
            if (this.failures < FailuresBeforeNotice)
            {
                return AfterFailure;
            }
            this.failed = true;
            return EveryCheck;
        }
    }

    /// <summary>
    /// Reads the latest release record and, for a newer release not yet
    /// tried today, downloads and checks its setup.
    /// </summary>
    private async Task Check(CancellationToken token)
    {
        this.stage = "check";
        LauncherRelease latest = await this.ReadRelease(token).ConfigureAwait(false);
        LauncherRelease? waiting = this.Ready;
        if (waiting != null && waiting.Version == latest.Version)
        {
            this.failed = false;
            return;
        }
        if (this.Ready != null)
        {
            // Put back, or replaced by a newer release: never offered again.
            this.Forget();
        }
        if (LauncherRelease.Compare(latest.Version, this.running) <= 0)
        {
            // Not newer than this launcher; an update only ever goes forward.
            this.Forget();
            this.failed = false;
            return;
        }
        if (this.AttemptedToday(latest.Version))
        {
            // Already tried today; not again until tomorrow.
            this.failed = true;
            return;
        }
        LauncherRelease? whole = this.ReadWaiting();
        if (whole?.Version == latest.Version && File.Exists(this.SetupFile(whole)))
        {
            // This release has already come down, from an earlier check or
            // from the start of this one; do not fetch it again.
            this.Offer(whole);
            return;
        }

        Directory.CreateDirectory(this.folder);
        this.stage = "download";
        LauncherLog.Event("app.update", "started", new { stage = this.stage });
        await this.Download(latest, token).ConfigureAwait(false);
        string setup = this.SetupFile(latest);
        File.Move(this.PartialFile(latest), setup, overwrite: true);

        this.stage = "verify";
        if (!await this.HashMatches(latest, token).ConfigureAwait(false)
            || !await this.SignatureHolds(latest, token).ConfigureAwait(false))
        {
            File.Delete(setup);
            throw new UpdateRefused();
        }
        lock (this.gate)
        {
            if (this.installing)
            {
                return;
            }
            this.WriteRecord(latest);
            this.ready = latest;
        }
        this.failed = false;
        LauncherLog.Event("app.update", "ok", new { stage = this.stage });
    }

    /// <summary>Offers a release that has already come down.</summary>
    private void Offer(LauncherRelease release)
    {
        lock (this.gate)
        {
            this.ready = release;
        }
        this.failed = false;
    }

    /// <summary>
    /// Fetches the release record. Any wrong answer is a failure, so nothing
    /// of a feed that is not this one is ever acted on.
    /// </summary>
    private async Task<LauncherRelease> ReadRelease(CancellationToken token)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(StallWait);
        using HttpRequestMessage request = new(HttpMethod.Get, this.feed + "version.json");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await this.http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using Stream body = await response.Content
            .ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        byte[] bytes = new byte[MaxRecordBytes + 1];
        int length = 0;
        int read;
        while (length < bytes.Length
            && (read = await body.ReadAsync(bytes.AsMemory(length), deadline.Token)
                .ConfigureAwait(false)) > 0)
        {
            length += read;
        }
        if (length > MaxRecordBytes)
        {
            throw new JsonException("version.json is larger than any release record");
        }
        return LauncherRelease.Parse(Encoding.UTF8.GetString(bytes, 0, length), this.channel)
            ?? throw new JsonException("version.json is not this channel's release");
    }

    /// <summary>
    /// Downloads the setup to a partial file, resuming one already there. The
    /// whole file is not trusted by its size alone: the hash is checked before
    /// anything runs the file. Each read must come within a minute, however
    /// long the whole download takes.
    /// </summary>
    private async Task Download(LauncherRelease release, CancellationToken token)
    {
        string file = this.PartialFile(release);
        foreach (string stale in Directory.GetFiles(this.folder, "*.partial")
            .Append(this.RecordFile))
        {
            if (!string.Equals(stale, file, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(stale);
            }
        }
        if (Directory.GetFiles(this.folder, "ZalviVo-*.exe") is { Length: > 0 } offered)
        {
            // Setups left from a release already installed or replaced,
            // including one whose hash failed: none is run again.
            foreach (string stale in offered)
            {
                TryDelete(stale);
            }
        }
        long existing = File.Exists(file) ? new FileInfo(file).Length : 0;
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(StallWait);
        using HttpRequestMessage request = new(HttpMethod.Get, this.feed + "ZalviVo.exe");
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }
        using HttpResponseMessage response = await this.http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token).ConfigureAwait(false);
        if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The partial file already holds all there is; the hash check
            // decides whether it is the setup.
            return;
        }
        response.EnsureSuccessStatusCode();
        bool resumed = response.StatusCode == HttpStatusCode.PartialContent;
        if (resumed
            && response.Content.Headers.ContentRange?.From != existing)
        {
            // Where the server begins cannot be read from where this stopped.
            throw new HttpRequestException("The download did not carry on where it stopped.");
        }
        using Stream body = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using FileStream output = new(file, resumed ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 81920, useAsync: true);
        long length = resumed ? existing : 0;
        // A block at a time, written out as it comes; the whole setup is
        // never held in memory.
        byte[] buffer = new byte[81920];
        while (true)
        {
            deadline.CancelAfter(StallWait);
            int read = await body.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            length += read;
            if (length > MaxSetupBytes)
            {
                throw new InvalidOperationException("The download is larger than any setup.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token).ConfigureAwait(false);
        }
    }

    /// <summary>Whether the downloaded setup is the one named, before it has run.</summary>
    private async Task<bool> HashMatches(LauncherRelease release, CancellationToken token)
    {
        return await Task.Run(async () =>
        {
            string file = this.SetupFile(release);
            if (!File.Exists(file))
            {
                return false;
            }
            using FileStream read = new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            string actual = Convert.ToHexString(
                await SHA256.HashDataAsync(read, token).ConfigureAwait(false)).ToLowerInvariant();
            if (string.Equals(actual, release.Sha256, StringComparison.Ordinal))
            {
                return true;
            }
            LauncherLog.Event("app.update", "refused", new { stage = "verify", category = "invalid_response" });
            return false;
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the downloaded setup is still this publisher's. The hash does
    /// not cover this: it only says the same bytes arrived as were named.
    /// </summary>
    private async Task<bool> SignatureHolds(LauncherRelease release, CancellationToken token)
    {
        if (!this.signed || await Task.Run(
            () => ReleaseSignature.IsNorlevia(this.SetupFile(release)),
            token).ConfigureAwait(false))
        {
            return true;
        }
        LauncherLog.Event("app.update", "refused", new { stage = "verify", category = "refused" });
        return false;
    }

    /// <summary>
    /// Before anything opens: if a ready release for a newer version still
    /// checks out against its record, setup starts. A failed attempt is not
    /// repeated the same day. Times out rather than hold up the launcher's
    /// start for a feed that is slow today.
    /// </summary>
    internal async Task<bool> InstallWaitingAtStart(CancellationToken token)
    {
        try
        {
            this.NoteInstallOutcome();
            LauncherRelease? waiting = this.ReadWaiting();
            if (waiting is null || this.AttemptedToday(waiting.Version))
            {
                return false;
            }
            if (LauncherRelease.Compare(waiting.Version, this.running) <= 0)
            {
                this.Forget();
                return false;
            }
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(StartWait);
            LauncherRelease? latest = null;
            try
            {
                latest = await this.ReadRelease(deadline.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException
                || !token.IsCancellationRequested)
            {
                // The feed cannot be reached just now; the waiting release is
                // used as it is.
            }
            if (latest != null && latest.Version != waiting.Version)
            {
                this.Forget();
                return false;
            }
            lock (this.gate)
            {
                this.ready = waiting;
            }
            // One last look that the file is as named, before it is run.
            return await this.StillGoodAsync(token).ConfigureAwait(false) && this.Install();
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            || !token.IsCancellationRequested)
        {
            LauncherLog.Event(
                "app.update",
                "failed",
                new { stage = "install", category = LauncherLog.CategoryOf(exception) });
            return false;
        }
    }

    /// <summary>Whether what is ready still checks out, with a last hash check of the file.</summary>
    internal async Task<bool> StillGoodAsync(CancellationToken token)
    {
        LauncherRelease? release = this.Ready;
        if (release is null)
        {
            return false;
        }
        if (await this.HashMatches(release, token).ConfigureAwait(false))
        {
            return true;
        }
        this.Forget();
        this.failed = true;
        return false;
    }

    /// <summary>
    /// Starts the downloaded setup, once, noting the attempt first so it is
    /// not repeated the same day. Returns whether setup was started.
    /// </summary>
    internal bool Install()
    {
        lock (this.gate)
        {
            LauncherRelease? release = this.ready;
            if (release is null || this.installing)
            {
                return false;
            }
            File.WriteAllText(this.AttemptFile, release.Version + " " + this.Today);
            this.installing = this.StartSetup(this.SetupFile(release));
            LauncherLog.Event(
                "app.update",
                this.installing ? "started" : "failed",
                new { stage = "install", update = new { required = this.NeedsToInstall(release) } });
            return this.installing;
        }
    }

    /// <summary>
    /// Starts setup with --update and --parent this process.
    /// </summary>
    private static bool RunSetup(string path)
    {
        ProcessStartInfo start = new(
            path,
            $"--update --parent {Environment.ProcessId}")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path)!
        };
        using Process? process = Process.Start(start);
        return process is not null;
    }

    private string Today => this.now().ToString("yyyy-MM-dd");

    private (string Version, string Day)? Attempt()
    {
        try
        {
            string[] parts = File.ReadAllText(this.AttemptFile).Trim().Split(' ');
            return parts is [var version, var day]
                && LauncherRelease.IsReleased(version)
                    ? (version, day)
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private bool AttemptedToday(string version)
    {
        return this.Attempt() is { Version: var seen, Day: var day } && seen == version && day == this.Today;
    }

    /// <summary>
    /// At the start after an attempt: it worked if this launcher now runs
    /// the version tried, and failed if a newer version tried today is not
    /// what runs.
    /// </summary>
    private void NoteInstallOutcome()
    {
        if (this.Attempt() is not ({ } version, var day))
        {
            return;
        }
        if (version == this.running)
        {
            LauncherLog.Event("app.update", "ok", new { stage = "install" });
            TryDelete(this.AttemptFile);
            return;
        }
        if (LauncherRelease.Compare(version, this.running) > 0 && day == this.Today)
        {
            LauncherLog.Event("app.update", "failed", new { stage = "install" });
        }
    }

    private LauncherRelease? ReadWaiting()
    {
        try
        {
            return LauncherRelease.Parse(File.ReadAllText(this.RecordFile), this.channel);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Written to a new file and moved over the old one, so a record is
    /// never half written.
    /// </summary>
    private void WriteRecord(LauncherRelease release)
    {
        string temporary = this.RecordFile + ".new";
        File.WriteAllText(temporary, release.ToJson(this.channel));
        File.Move(temporary, this.RecordFile, overwrite: true);
    }

    /// <summary>
    /// Removes everything about a release: taken back from the feed, replaced
    /// by a newer one, or one that did not check out.
    /// </summary>
    private void Forget()
    {
        lock (this.gate)
        {
            if (this.installing)
            {
                // Its setup is running; the folder is left alone.
                return;
            }
            this.ready = null;

            try
            {
                if (Directory.Exists(this.folder))
                {
                    Directory.Delete(this.folder, recursive: true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Proves the record, the versions' order and the update paths against a
    /// feed that stands in for the real one. Each case starts in a fresh, empty
    /// folder; the feed carries over. No release is changed: both the
    /// feed and the setup it offers are made up for the test.
    /// </summary>
    internal static void SelfTest()
    {
        string releaseHash = new('a', 64);
        string fixture =
            "{\"version\":\"2026.10.06.2+1234567\",\"channel\":\"staging\",\"sha256\":\""
            + releaseHash
            + "\",\"built\":\"x\",\"bridge\":\"y\"}";

        LauncherRelease? parsed = LauncherRelease.Parse(fixture, "staging");
        if (parsed is null
            || parsed.Version != "2026.10.06.2+1234567"
            || parsed.Minimum != null)
        {
            throw new Exception("A release record was refused.");
        }
        foreach (string bad in new[]
        {
            fixture.Replace("\"staging\"", "\"production\""),
            fixture.Replace("+1234567", "+1234567.dirty"),
            fixture.Replace("+1234567", "+1234567\\n"),
            fixture.Replace("2026.10.06.2+1234567", "1.0.0+1234567"),
            fixture.Replace(releaseHash, releaseHash.ToUpperInvariant()),
            fixture.Replace(releaseHash, "abc"),
            fixture.Replace("\"sha256\"", "\"hash\""),
            "[]",
            "not json",
            ""
        })
        {
            if (LauncherRelease.Parse(bad, "staging") is not null)
            {
                throw new Exception("A record that is not this channel's release was accepted: " + bad);
            }
        }
        parsed = LauncherRelease.Parse(
            fixture.Replace("{\"version\"", "{\"minimum\":\"soon\",\"version\""),
            "staging");
        if (parsed is not { Minimum: null })
        {
            throw new Exception("A minimum of the wrong shape was kept.");
        }

        // Versions compare part by part, so build ten sorts above build
        // nine, and what follows the + is not compared.
        if (LauncherRelease.Compare("2026.10.05.10+abcdef0", "2026.10.05.9+1234567") <= 0
            || LauncherRelease.Compare("2026.09.30.9+abcdef0", "2026.10.01.1+1234567") >= 0
            || LauncherRelease.Compare("2026.10.06.2+1234567", "2026.10.06.2") != 0)
        {
            throw new Exception("Release versions did not compare part by part.");
        }

        string root = Path.Combine(Path.GetTempPath(), "norlevia-launcher-update-test-" + Guid.NewGuid().ToString("N"));
        byte[] setup = RandomNumberGenerator.GetBytes(300_000);
        DateTime day = new(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
        using FakeFeed feed = new()
        {
            Setup = setup,
            Record = Record("2026.10.06.2+1234567", setup)
        };
        Task.Run(async () =>
        {
            List<string> started = [];
            CancellationToken none = CancellationToken.None;
            LauncherUpdate Make(string running = "2026.10.05.1+abcdef0", bool starts = true) =>
                new(root, feed.Address, "staging", running, signed: false, () => day)
                {
                    StartSetup = path =>
                    {
                        started.Add(path);
                        return starts;
                    }
                };
            async Task Fresh(Func<Task> test)
            {
                Directory.CreateDirectory(root);
                try { await test().ConfigureAwait(false); }
                finally { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); }
            }

            await Fresh(async () =>
            {
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                if (update.Ready?.Version != "2026.10.06.2+1234567"
                    || !update.Handled
                    || update.Required
                    || !File.ReadAllBytes(update.SetupFile(update.Ready)).SequenceEqual(setup))
                {
                    throw new Exception("A newer release did not come down and pass.");
                }
                int reads = feed.SetupReads;
                await update.CheckOnce(none);
                LauncherUpdate next = Make("");
                await next.CheckOnce(none);
                if (feed.SetupReads != reads || next.Ready?.Version != "2026.10.06.2+1234567")
                {
                    throw new Exception("A waiting update was fetched again.");
                }
                feed.Record = Record("2026.10.05.1+abcdef0", setup);
                await next.CheckOnce(none);
                if (next.Ready is not null || File.Exists(next.RecordFile) || Directory.Exists(root))
                {
                    throw new Exception("A release taken back stayed waiting.");
                }
            });

            await Fresh(async () =>
            {
                feed.Record = Record("2026.10.06.2+1234567", setup);
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                string older = update.SetupFile(update.Ready!);
                byte[] newer = RandomNumberGenerator.GetBytes(1_000);
                feed.Setup = newer;
                feed.Record = Record("2026.10.07.1+7654321", newer);
                await update.CheckOnce(none);
                if (update.Ready?.Version != "2026.10.07.1+7654321" || File.Exists(older))
                {
                    throw new Exception("A newer release did not replace the one waiting.");
                }

                // A setup attempted today is not offered again, and is gone
                // once a newer release has come down.
                feed.Setup = setup;
                feed.Record = Record("2026.10.06.2+1234567", setup);
                await update.CheckOnce(none);
                string left = update.SetupFile(update.Ready!);
                await File.WriteAllTextAsync(
                    update.AttemptFile,
                    $"2026.10.06.2+1234567 {day:yyyy-MM-dd}",
                    none);
                LauncherUpdate kept = Make("");
                await kept.CheckOnce(none);
                feed.Setup = newer;
                feed.Record = Record("2026.10.07.1+7654321", newer);
                await kept.CheckOnce(none);
                if (kept.Ready?.Version != "2026.10.07.1+7654321" || File.Exists(left))
                {
                    throw new Exception("A failed attempt's setup outlived the next release.");
                }
                feed.Setup = setup;
            });

            await Fresh(async () =>
            {
                feed.Record = Record("2026.10.06.2+1234567", setup);
                LauncherUpdate update = Make("");
                LauncherRelease release = LauncherRelease.Parse(feed.Record, "staging")!;
                await File.WriteAllBytesAsync(
                    update.PartialFile(release),
                    setup[..100_000],
                    none);
                await update.CheckOnce(none);
                if (feed.LastRange != "100000"
                    || update.Ready is null
                    || !File.ReadAllBytes(update.SetupFile(release)).SequenceEqual(setup))
                {
                    throw new Exception("An interrupted download did not carry on.");
                }
            });

            await Fresh(async () =>
            {
                feed.HonoursRange = false;
                LauncherUpdate update = Make("");
                LauncherRelease release = LauncherRelease.Parse(feed.Record, "staging")!;
                await File.WriteAllBytesAsync(
                    update.PartialFile(release),
                    setup[..100_000],
                    none);
                await update.CheckOnce(none);
                feed.HonoursRange = true;
                if (update.Ready is null
                    || !File.ReadAllBytes(update.SetupFile(release)).SequenceEqual(setup))
                {
                    throw new Exception("A whole answer to a range was added to the partial.");
                }
            });

            await Fresh(async () =>
            {
                LauncherUpdate update = Make("");
                LauncherRelease release = LauncherRelease.Parse(feed.Record, "staging")!;
                await File.WriteAllBytesAsync(update.PartialFile(release), setup, none);
                await update.CheckOnce(none);
                if (update.Ready is null)
                {
                    throw new Exception("A download already complete did not finish.");
                }
            });

            await Fresh(async () =>
            {
                feed.Record = Record("2026.10.06.2+1234567", [1]);
                LauncherUpdate update = Make("");
                if (await update.CheckOnce(none) != AfterFailure
                    || update.Ready is not null
                    || !update.Handled)
                {
                    throw new Exception("A failed hash was offered, or told the page at once.");
                }
                if (Directory.GetFiles(root).Length != 0)
                {
                    throw new Exception("A failed hash left its download.");
                }
                await update.CheckOnce(none);
                if (await update.CheckOnce(none) != EveryCheck || update.Handled)
                {
                    throw new Exception("Repeated failures did not hand over to the page's notice.");
                }

                // One that works puts the page back, and a feed that comes
                // and goes never reads as three in a row.
                feed.Record = Record("2026.10.06.2+1234567", setup);
                await update.CheckOnce(none);
                if (!update.Handled || update.Ready is null)
                {
                    throw new Exception("An update that worked after failing did not take back from the page.");
                }
                feed.Down = true;
                await update.CheckOnce(none);
                await update.CheckOnce(none);
                await update.CheckOnce(none); // handed over
                if (update.Handled)
                {
                    throw new Exception("Repeated failures with one ready did not hand over.");
                }
                feed.Down = false;
                await update.CheckOnce(none);
                if (!update.Handled)
                {
                    throw new Exception("A feed that came back left the page's notice over a ready update.");
                }
                feed.Down = true;
                await update.CheckOnce(none);
                await update.CheckOnce(none);
                feed.Down = false;
                await update.CheckOnce(none); // resets the count
                feed.Down = true;
                await update.CheckOnce(none);
                await update.CheckOnce(none);
                feed.Down = false;
                if (!update.Handled)
                {
                    throw new Exception("Failures apart were counted as in a row.");
                }
            });

            await Fresh(async () =>
            {
                // A newer release whose setup fails its hash leaves nothing
                // on offer, not even the release it replaced.
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                feed.Record = Record("2026.10.07.1+7654321", RandomNumberGenerator.GetBytes(1_000));
                feed.Setup = [1];
                await update.CheckOnce(none);
                feed.Setup = setup;
                if (update.Ready is not null)
                {
                    throw new Exception("A release no longer the latest stayed on offer.");
                }
                feed.Record = Record("2026.10.06.2+1234567", setup);
            });

            await Fresh(async () =>
            {
                // An attempt at an older release today does not hold back a
                // newer one.
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                await File.WriteAllTextAsync(
                    update.AttemptFile,
                    $"2026.10.06.2+1234567 {day:yyyy-MM-dd}",
                    none);
                byte[] broken = RandomNumberGenerator.GetBytes(1_000);
                feed.Setup = broken;
                feed.Record = Record("2026.10.07.1+7654321", broken);
                LauncherUpdate next = Make("");
                await next.CheckOnce(none);
                feed.Setup = setup;
                feed.Record = Record("2026.10.06.2+1234567", setup);
                if (next.Ready?.Version != "2026.10.07.1+7654321" || !next.Handled)
                {
                    throw new Exception("A new release was held back by an attempt at an older one.");
                }
            });

            await Fresh(async () =>
            {
                feed.Down = true;
                LauncherUpdate update = Make("");
                if (await update.CheckOnce(none) != AfterFailure || update.Ready is not null)
                {
                    throw new Exception("A feed that is down was not retried soon.");
                }
                feed.Down = false;
            });

            await Fresh(async () =>
            {
                feed.Record = Record("2026.10.05.1+abcdef0", setup);
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                if (update.Ready is not null || !update.Handled)
                {
                    throw new Exception("An older release was offered.");
                }
            });

            await Fresh(async () =>
            {
                feed.Record = Record("2026.10.06.2+1234567", setup, minimum: "2026.10.06.1");
                LauncherUpdate required = Make("");
                await required.CheckOnce(none);
                if (!required.Required)
                {
                    throw new Exception("A launcher below the minimum was not told it must update.");
                }
            });

            await Fresh(async () =>
            {
                feed.Record = Record("2026.10.06.2+1234567", setup, minimum: "2026.10.05.1");
                LauncherUpdate at = Make("");
                await at.CheckOnce(none);
                if (at.Required)
                {
                    throw new Exception("A launcher at the minimum was told it must update.");
                }
            });

            feed.Record = Record("2026.10.06.2+1234567", setup);

            await Fresh(async () =>
            {
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                started.Clear();
                if (!await Make("").InstallWaitingAtStart(none)
                    || started.Count != 1
                    || started[0] != update.SetupFile(update.Ready!))
                {
                    throw new Exception("A waiting update did not go in at the next start.");
                }
                LauncherUpdate again = Make("");
                if (await again.InstallWaitingAtStart(none) || started.Count != 1)
                {
                    throw new Exception("An attempt that failed was repeated at the next start.");
                }
                await again.CheckOnce(none);
                if (again.Handled || again.Ready is not null)
                {
                    throw new Exception("An attempt that failed was offered again the same day.");
                }
                day = day.AddDays(1);
                if (!await Make("").InstallWaitingAtStart(none) || started.Count != 2)
                {
                    throw new Exception("An attempt that failed yesterday was not tried again.");
                }
                day = day.AddDays(-1);
                await Make("").CheckOnce(none);
                if (Directory.Exists(root))
                {
                    throw new Exception("An installed update was left on disk.");
                }
            });

            await Fresh(async () =>
            {
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                await File.WriteAllBytesAsync(update.SetupFile(update.Ready!), [1], none);
                started.Clear();
                if (await update.StillGoodAsync(none)
                    || update.Install()
                    || started.Count != 0
                    || update.Handled
                    || update.Ready is not null
                    || Directory.Exists(root))
                {
                    throw new Exception("A setup that changed after it was checked was kept, or run.");
                }
                LauncherUpdate next = Make("");
                if (await next.InstallWaitingAtStart(none))
                {
                    throw new Exception("A refused setup was run at the next start.");
                }
            });

            await Fresh(async () =>
            {
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                await File.WriteAllBytesAsync(update.SetupFile(update.Ready!), [1], none);
                started.Clear();
                if (await Make("").InstallWaitingAtStart(none) || started.Count != 0)
                {
                    throw new Exception("A setup that changed after it was checked was run at a start.");
                }
            });

            await Fresh(async () =>
            {
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                started.Clear();
                if (!update.Install() || update.Install() || started.Count != 1)
                {
                    throw new Exception("Setup was started twice.");
                }
            });

            await Fresh(async () =>
            {
                // A release taken back while its setup waited must not be
                // installed at the next start.
                LauncherUpdate update = Make("");
                await update.CheckOnce(none);
                feed.Record = Record("2026.10.05.1+abcdef0", setup);
                started.Clear();
                if (await Make("").InstallWaitingAtStart(none)
                    || started.Count != 0
                    || Directory.Exists(root))
                {
                    throw new Exception("A release taken back was installed at a start.");
                }
                feed.Record = Record("2026.10.06.2+1234567", setup);
            });

            await Fresh(async () =>
            {
                await Make("").CheckOnce(none);
                feed.Down = true;
                started.Clear();
                if (!await Make("").InstallWaitingAtStart(none) || started.Count != 1)
                {
                    throw new Exception("A waiting update needed the feed to install.");
                }
                feed.Down = false;
            });

            await Fresh(async () =>
            {
                LauncherUpdate update = Make("", starts: false);
                await update.CheckOnce(none);
                started.Clear();
                if (update.Install() || update.Ready is null)
                {
                    throw new Exception("A setup that did not start ended the update.");
                }
                if (update.Install() || started.Count != 2)
                {
                    throw new Exception("A setup that did not start could not be tried again.");
                }
                if (await Make("").InstallWaitingAtStart(none) || started.Count != 2)
                {
                    throw new Exception("A setup that would not start held up the next start.");
                }
            });
        }).GetAwaiter().GetResult();
        ReleaseSignature.SelfTest();
    }

    /// <summary>The hash a release record names for the given setup bytes.</summary>
    internal static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>A record for the test setup, on the staging channel unless told otherwise.</summary>
    internal static string Record(string version, byte[] setup, string channel = "staging", string? minimum = null) =>
        new LauncherRelease(version, Hash(setup), minimum).ToJson(channel);

    private sealed class UpdateRefused : InvalidOperationException
    {
    }

    /// <summary>
    /// A feed that stands in for the real one in the test: the record and the
    /// setup, answered over HTTP, able to go down and to ignore a range. A
    /// real HTTP server lets the launcher's own client and its resumed
    /// downloads be the ones that are tested.
    /// </summary>
    internal sealed class FakeFeed : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource stop = new();

        internal string Address => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        internal string Record = "";
        internal byte[] Setup = [];
        internal bool Down;
        internal bool HonoursRange = true;
        internal int SetupReads;
        internal string? LastRange;

        internal FakeFeed()
        {
            this.listener.Start();
            Task.Run(async () =>
            {
                while (!this.stop.IsCancellationRequested)
                {
                    try
                    {
                        using TcpClient caller = await this.listener.AcceptTcpClientAsync(this.stop.Token);
                        using NetworkStream stream = caller.GetStream();
                        StringBuilder head = new();
                        byte[] one = new byte[1];
                        while (!head.ToString().EndsWith("\r\n\r\n")
                            && await stream.ReadAsync(one, this.stop.Token) > 0)
                        {
                            head.Append((char)one[0]);
                        }
                        await stream.WriteAsync(this.Answer(head.ToString()), this.stop.Token);
                    }
                    catch (IOException)
                    {
                    }
                }
            }, default);
        }

        private byte[] Answer(string head)
        {
            Match range = Regex.Match(head, @"(?im)^Range: bytes=([0-9]+)-\r$");
            if (this.Down)
            {
                return Reply("503 Service Unavailable", "", []);
            }
            if (head.StartsWith("GET /version.json"))
            {
                return Reply("200 OK", "", Encoding.UTF8.GetBytes(this.Record));
            }
            this.SetupReads++;
            this.LastRange = range.Success ? range.Groups[1].Value : null;
            if (!range.Success || !this.HonoursRange)
            {
                return Reply("200 OK", "", this.Setup);
            }
            int offered = int.Parse(range.Groups[1].Value);
            return offered < this.Setup.Length
                ? Reply(
                    "206 Partial Content",
                    $"Content-Range: bytes {offered}-{this.Setup.Length - 1}/{this.Setup.Length}\r\n",
                    this.Setup[offered..])
                : Reply("416 Range Not Satisfiable", "", []);
        }

        private static byte[] Reply(string status, string headers, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\n{headers}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            byte[] all = new byte[head.Length + body.Length];
            head.CopyTo(all, 0);
            body.CopyTo(all, head.Length);
            return all;
        }

        public void Dispose()
        {
            this.stop.Cancel();
            this.listener.Stop();
            this.stop.Dispose();
        }
    }
}
