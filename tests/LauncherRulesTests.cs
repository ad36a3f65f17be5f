/*
 * Tests of the launcher's update rules and of the origin binding the bridge waits for. Each update
 * test builds LauncherUpdate over a fresh temporary folder and a FakeFeed serving a random
 * 200,000-byte setup with a release record. The updater runs as version 2026.10.05.1 on the
 * staging channel, with unsigned checks and a fixed clock. StartSetup is replaced so a started
 * setup is only recorded. The origin tests drive EcwOriginBinding through tickets and a saved
 * practice.json, checking the answer each accept gives and whether the bridge is allowed.
 */
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>The rules the update job and the bridge rest on.</summary>
public sealed class LauncherRulesTests : IDisposable
{
    /// <summary>
    /// A clean stamped version: dot-separated numbers, then +commit. A release is newer when its
    /// numbers compare above these.
    /// </summary>
    private const string Running = "2026.10.05.1+abcdef0";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "launcher-rules-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Random bytes give each test a hash of its own, so a file holding these bytes can only have
    /// come from this download.
    /// </summary>
    private readonly byte[] setup = RandomNumberGenerator.GetBytes(200_000);
    private readonly LauncherUpdate.FakeFeed feed = new();
    /// <summary>
    /// Paths handed to StartSetup, in order, so nothing is launched.
    /// </summary>
    private readonly List<string> started = [];

    public LauncherRulesTests() => feed.Setup = setup;

    public void Dispose()
    {
        feed.Dispose();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Each call builds a new updater over the same folder, so a second one sees only what the
    /// first left on disk.
    /// </summary>
    private LauncherUpdate Updater() =>
        new(Path.Combine(folder, "update"), feed.Address, "staging", Running, signed: false,
            () => new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc))
        {
            StartSetup = path =>
            {
                started.Add(path);
                return true;
            }
        };

    [Fact]
    public async Task ANewerReleaseComesDownIsCheckedAndGoesToSetupAtTheNextStart()
    {
        feed.Record = LauncherUpdate.Record("2026.10.06.2+1234567", setup);
        var update = Updater();
        await update.CheckOnce(CancellationToken.None);
        Assert.Equal("2026.10.06.2+1234567", update.Ready?.Version);
        // After a successful check the release is ready and handled, and with no minimum in the
        // record it is not required.
        Assert.True(update.Handled);
        Assert.False(update.Required);

        // A new updater, as at the next start, finds the downloaded setup and hands it to
        // StartSetup exactly once, and the bytes handed over equal the feed's.
        Assert.True(await Updater().InstallWaitingAtStart(CancellationToken.None));
        Assert.Equal(setup, File.ReadAllBytes(Assert.Single(started)));
    }

    [Fact]
    public void ReleaseRecordsAreThisChannelsStampedReleasesOnly()
    {
        var hash = LauncherUpdate.Hash(setup);
        // Builds a record's JSON text. The defaults give a valid staging release, and each
        // argument breaks one rule.
        string Record(string version = "2026.10.06.2+1234567", string channel = "staging", string? sha = null, string extra = "") =>
            $"{{\"version\":\"{version}\",\"channel\":\"{channel}\",\"sha256\":\"{sha ?? hash}\"{extra}}}";

        // Extra fields such as built are ignored, and a parsed minimum is kept.
        Assert.Equal(new LauncherRelease("2026.10.06.2+1234567", hash, "2026.10.06.1"),
            LauncherRelease.Parse(Record(extra: ",\"minimum\":\"2026.10.06.1\",\"built\":\"x\""), "staging"));
        // A minimum that is not a version reads as null, while the release itself still parses.
        Assert.Null(LauncherRelease.Parse(Record(extra: ",\"minimum\":\"soon\""), "staging")!.Minimum);
        // Refused, in order: another channel, a dirty stamp, a version ending in an escaped
        // newline, a version of another shape, an uppercase hash, a short hash, then JSON that is
        // an array, cut off, or empty.
        foreach (var refused in new[]
        {
            Record(channel: "production"), Record("2026.10.06.2+1234567.dirty"), Record("2026.10.06.2+1234567\\n"),
            Record("1.0.0+1234567"), Record(sha: hash.ToUpperInvariant()), Record(sha: "abc"), "[]", "{", "",
        })
        {
            Assert.Null(LauncherRelease.Parse(refused, "staging"));
        }
        var release = new LauncherRelease("2026.10.06.2+1234567", hash, null);
        // A release written with ToJson parses back to an equal one on the same channel.
        Assert.Equal(release, LauncherRelease.Parse(release.ToJson("staging"), "staging"));
    }

    [Fact]
    public void VersionsCompareByTheirNumbersAndOnlyCleanStampsAreReleases()
    {
        // Each dot-separated part compares as a number: 10 is above 9, 09 is below 10, a part too
        // large for a long still orders, leading zeros are ignored, and the +commit part does not
        // count.
        Assert.True(LauncherRelease.Compare("2026.10.05.10+abcdef0", "2026.10.05.9+1234567") > 0);
        Assert.True(LauncherRelease.Compare("2026.09.30.9+abcdef0", "2026.10.01.1+1234567") < 0);
        Assert.True(LauncherRelease.Compare("2026.10.05.100000000000000000000", "2026.10.05.99") > 0);
        Assert.Equal(0, LauncherRelease.Compare("2026.10.06.2+1234567", "2026.10.06.02"));
        // IsReleased accepts only a clean stamp like Running: no .dirty suffix, not null, and not
        // a 1.0.0 version.
        Assert.True(LauncherRelease.IsReleased(Running));
        Assert.False(LauncherRelease.IsReleased(Running + ".dirty"));
        Assert.False(LauncherRelease.IsReleased(null));
        Assert.False(LauncherRelease.IsReleased("1.0.0+abcdef0"));
    }

    [Fact]
    public async Task AMinimumAboveThisLauncherRequiresTheUpdate()
    {
        // A minimum of 2026.10.06.1 is above Running's 2026.10.05.1, so the update is required.
        // The second record's minimum of 2026.10.05.1 is not above it.
        feed.Record = LauncherUpdate.Record("2026.10.06.2+1234567", setup, minimum: "2026.10.06.1");
        var update = Updater();
        await update.CheckOnce(CancellationToken.None);
        Assert.True(update.Required);

        // Removing the folder keeps the second updater from finding the first download.
        Directory.Delete(folder, true);
        feed.Record = LauncherUpdate.Record("2026.10.06.2+1234567", setup, minimum: "2026.10.05.1");
        update = Updater();
        await update.CheckOnce(CancellationToken.None);
        Assert.False(update.Required);
    }

    [Fact]
    public async Task AnInterruptedDownloadCarriesOnAndASetupOfAnotherHashIsRefused()
    {
        feed.Record = LauncherUpdate.Record("2026.10.06.2+1234567", setup);
        var release = LauncherRelease.Parse(feed.Record, "staging")!;
        Directory.CreateDirectory(Path.Combine(folder, "update"));
        // Leaves the first 50,000 bytes as the release hash plus .partial, the way a broken-off
        // download would.
        File.WriteAllBytes(Path.Combine(folder, "update", release.Sha256 + ".partial"), setup.AsSpan(0, 50_000).ToArray());
        var update = Updater();
        await update.CheckOnce(CancellationToken.None);
        // The feed saw a request resuming at byte 50000, and the finished file still passed its
        // hash check.
        Assert.Equal("50000", feed.LastRange);
        Assert.NotNull(update.Ready);

        Directory.Delete(folder, true);
        // The feed now serves 1,000 other bytes while its record still names the old hash, so the
        // download must be refused and no ZalviVo- file kept.
        feed.Setup = RandomNumberGenerator.GetBytes(1_000);
        update = Updater();
        await update.CheckOnce(CancellationToken.None);
        Assert.Null(update.Ready);
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "update"), "ZalviVo-*"));
    }

    /// <summary>
    /// Wraps a string as a JSON element, the shape Gate returns from either branch.
    /// </summary>
    private static Task<JsonElement> Answer(string text) => Task.FromResult(JsonSerializer.SerializeToElement(text));

    [Fact]
    public async Task TheOriginIsConfirmedOnlyWithTheCurrentTicketAndTheBridgeWaitsForIt()
    {
        var practice = new EcwOriginBinding(Path.Combine(folder, "practice.json"));
        // A new binding has no confirmed origin, so Gate takes its refused branch.
        Assert.Equal("\"refused\"", (await practice.Gate(_ => Answer("bridged"), () => Answer("refused"))).GetRawText());
        // A ticket taken before Revoke is stale afterwards. Plain http is refused even with the
        // current ticket, and https with it confirms.
        var stale = practice.Ticket;
        practice.Revoke();
        Assert.Equal(EcwOriginAnswer.Stale, practice.Accept("https://ecw.example", stale));
        Assert.Equal(EcwOriginAnswer.Refused, practice.Accept("http://ecw.example", practice.Ticket));
        Assert.Equal(EcwOriginAnswer.Confirmed, practice.Accept("https://ecw.example", practice.Ticket));
        Assert.True(practice.IsCurrent(practice.Ticket));
        // Once the origin is confirmed, Gate calls the bridge branch.
        Assert.Equal("\"bridged\"", (await practice.Gate(_ => Answer("bridged"), () => Answer("refused"))).GetRawText());

        // Revoking closes the bridge but keeps the saved origin: a new binding over the same file
        // still reads it.
        practice.Revoke();
        Assert.False(practice.BridgeAllowed);
        Assert.Equal("https://ecw.example", new EcwOriginBinding(Path.Combine(folder, "practice.json")).Origin);
    }

    [Fact]
    public void AnotherPracticeAsksForARestartAndAnUnsavedOneCannotBeActedOn()
    {
        var path = Path.Combine(folder, "practice.json");
        // A first binding saves one.example as the practice.
        Assert.Equal(EcwOriginAnswer.Confirmed, new EcwOriginBinding(path).Accept("https://one.example", 1));
        var practice = new EcwOriginBinding(path);
        // A different origin on a binding loaded from that file is saved, but it asks for a
        // restart and leaves the bridge closed.
        Assert.Equal(EcwOriginAnswer.RestartRequired, practice.Accept("https://two.example", practice.Ticket));
        Assert.False(practice.BridgeAllowed);
        Assert.Equal("https://two.example", new EcwOriginBinding(path).Origin);

        // The folder itself is given as the file path, so the origin cannot be saved and even a
        // first accept answers RestartUnsaved.
        var unsaved = new EcwOriginBinding(folder);
        Assert.Equal(EcwOriginAnswer.RestartUnsaved, unsaved.Accept("https://one.example", unsaved.Ticket));
        Assert.False(unsaved.BridgeAllowed);
    }
}
