/*
 * Drives the companion window end to end through the private Companion helper. The helper starts a
 * CompanionWindowHost for a fresh profile, finds the CompanionWindow it opened among the
 * application's open forms, and runs every read or action on the window's own thread through
 * Invoke. Page traffic is copied by serializing request JSON into the web core, then polling its
 * posted messages until a reply with the matching id appears, so Ask, Ticket and SetOrigin block
 * for up to about ten seconds. The tests cover the collapsed floater, opening it when signed in or
 * out, bounds saved across a restart, the origin-ticket handshake that gates the bridge, and the
 * order of steps in a logout.
 */
using System.Reflection;
using System.Text.Json;

/// <summary>
/// The Companion window opened through CompanionWindowHost as the launcher opens it, over the
/// WebView2 stand-in: page messages go in through ReceiveFromPage and come out in PostedToPage.
/// </summary>
public class CompanionWindowTests
{
    /// <summary>
    /// Windows sends these two messages when a move or resize loop begins and ends. The tests
    /// replay them through WndProc, so the window sees a drag without a real mouse.
    /// </summary>
    private const int EnterSizeMove = 0x0231, ExitSizeMove = 0x0232;

    /// <summary>
    /// The collapsed floater must be smaller than the expanded minimum in both dimensions. Its
    /// Region must exclude the corner point (0,0) but include the midpoint, which is what a round
    /// clip inside the bounds gives.
    /// </summary>
    [Fact]
    public void TheFloaterShowsRoundAndClosed()
    {
        using var companion = Companion.Open(NewProfile());
        // All five values are read in one Invoke, so they describe the window at one moment on its
        // own thread.
        var (visible, expanded, size, corner, centre) = companion.On(() =>
        {
            var w = companion.Window;
            return (w.Visible, w.IsExpanded, w.Size, w.Region!.IsVisible(0, 0), w.Region.IsVisible(w.Width / 2, w.Height / 2));
        });
        Assert.True(visible);
        Assert.False(expanded);
        Assert.True(size.Width < WindowPlacement.Minimum.Width && size.Height < WindowPlacement.Minimum.Height);
        Assert.False(corner);
        Assert.True(centre);
    }

    [Fact]
    public void AFloaterClickOpensOverASignedInEcwAndOtherwiseSaysWhy()
    {
        using var companion = Companion.Open(NewProfile());
        // While signed out, a floater click leaves the window collapsed and shows the notice
        // instead. The same call after SetSignedIn(true) expands the window to at least
        // WindowPlacement.Minimum and clears the notice.
        companion.Host.SetSignedIn(false);
        Assert.Equal((false, true), companion.On(() =>
        {
            companion.Window.OpenFromFloater();
            return (companion.Window.IsExpanded, companion.Window.SignedOutNoticeShown);
        }));
        companion.Host.SetSignedIn(true);
        var (expanded, notice, size) = companion.On(() =>
        {
            companion.Window.OpenFromFloater();
            return (companion.Window.IsExpanded, companion.Window.SignedOutNoticeShown, companion.Window.Size);
        });
        Assert.True(expanded);
        Assert.False(notice);
        Assert.True(size.Width >= WindowPlacement.Minimum.Width && size.Height >= WindowPlacement.Minimum.Height);
    }

    [Fact]
    public void ADragIsSavedAndComesBackAtTheNextStart()
    {
        // The same profile is reused for the second Companion, so both windows use the same
        // storage directory and the same bounds file.
        var profile = NewProfile();
        Rectangle held;
        using (var companion = Companion.Open(profile))
        {
            var window = companion.Window;
            held = companion.On(() =>
            {
                window.SetExpanded(true);
                // A click on an edge that moves nothing saves nothing.
                Send(window, EnterSizeMove);
                Send(window, ExitSizeMove);
                // The flush must report success within ten seconds. Because no file exists
                // afterwards, the empty enter/exit pair queued no save.
                Assert.True(window.FlushBounds(TimeSpan.FromSeconds(10)));
                Assert.False(File.Exists(window.BoundsFile));
                var start = window.Bounds;
                Send(window, EnterSizeMove);
                // The window is moved by (20,10) and shrunk by (60,40) inside the size-move loop.
                // Every field then differs from the start, so the exit message has a real change
                // to save.
                window.Bounds = new Rectangle(start.X + 20, start.Y + 10, start.Width - 60, start.Height - 40);
                Send(window, ExitSizeMove);
                return window.Bounds;
            });
            // This second flush, outside the earlier Invoke, lets the save started by ExitSizeMove
            // finish before WindowPlacement.Read reads the file back.
            Assert.True(companion.On(() => window.FlushBounds(TimeSpan.FromSeconds(10))));
            Assert.Equal(held, WindowPlacement.Read(companion.Window.BoundsFile));
        }
        // The window must start expanded here: the collapsed floater is smaller than
        // WindowPlacement.Minimum, so only the expanded window can show the held bounds.
        using var next = Companion.Open(profile, startExpanded: true);
        Assert.Equal(held, next.On(() => next.Window.Bounds));
    }

    [Fact]
    public void ARestartAnswerShowsItsWholeText()
    {
        var profile = NewProfile();
        Directory.CreateDirectory(profile.StorageDirectory);
        // The stored origin differs from the one SetOrigin will send. Accepting the change
        // therefore needs a restart, and the status row must then show the whole instruction.
        File.WriteAllText(Path.Combine(profile.StorageDirectory, "practice.json"), """{"origin":"https://old-ecw.test"}""");
        using var companion = Companion.Open(profile);
        var result = companion.SetOrigin(companion.Ticket());
        Assert.True(result.GetProperty("accepted").GetBoolean());
        Assert.True(result.GetProperty("restartRequired").GetBoolean());
        // StatusRow yields text, visibility, height, width and font together, and the nested
        // deconstruction splits them after one Invoke.
        var (expanded, (text, visible, height, width, font)) = companion.On(() => (companion.Window.IsExpanded, companion.Window.StatusRow));
        Assert.True(expanded);
        Assert.True(visible);
        Assert.Contains("Close eCW and Norlevia, then open Norlevia again", text);
        // The row is tall enough when its height covers the text word-wrapped at the row's own
        // width with unlimited height, so no line of the instruction is clipped.
        Assert.True(height >= companion.On(() =>
            TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height));
        // Although the origin was accepted, a change that needs a restart leaves the bridge
        // closed.
        Assert.False(companion.Practice.BridgeAllowed);
    }

    [Fact]
    public void TheBridgeAnswersOnlyOnceTheAddressIsConfirmed()
    {
        using var companion = Companion.Open(NewProfile());
        // With no confirmed origin, Forward's gate takes its refusal branch, so the reply carries
        // the launcher_target_missing diagnostic and the bridged count stays at zero.
        var early = companion.Ask("read-open-encounter", channel: "dravatia-request");
        Assert.Equal("launcher_target_missing", early.GetProperty("diagnostic").GetProperty("category").GetString());
        Assert.Equal(0, companion.Bridged);
        var ticket = companion.Ticket();
        // The ticket given to the page is the binding's current one, so SetOrigin with it is
        // accepted. With no stored origin, no restart is needed.
        Assert.Equal(companion.Practice.Ticket, ticket);
        var result = companion.SetOrigin(ticket);
        Assert.True(result.GetProperty("accepted").GetBoolean());
        Assert.False(result.GetProperty("restartRequired").GetBoolean());
        Assert.True(companion.Practice.BridgeAllowed);
        Assert.Equal("https://ecw.eclinicalweb.com", companion.Practice.Origin);
        var read = companion.Ask("read-open-encounter", channel: "dravatia-request");
        Assert.Equal("bridge-ok", read.GetProperty("result").GetString());
        Assert.Equal(1, companion.Bridged);
    }

    [Fact]
    public void ATicketFromBeforeASignInStartedIsRefused()
    {
        var profile = NewProfile();
        using var companion = Companion.Open(profile);
        var ticket = companion.Ticket();
        // Navigating the web core to the sidecar's sign-in path starts a sign-in, which moves
        // Practice.Ticket on. Until polls until the ticket differs from the one read before.
        companion.On(() => companion.Window.WebCore.Navigate(profile.SidecarOrigin + "/.auth/login/aad"));
        Companion.Until(() => companion.Practice.Ticket != ticket);
        // The earlier ticket is now stale, so the origin is refused outright: no restart flag, the
        // bridge stays closed and Origin stays null.
        var result = companion.SetOrigin(ticket);
        Assert.False(result.GetProperty("accepted").GetBoolean());
        Assert.False(result.GetProperty("restartRequired").GetBoolean());
        Assert.False(companion.Practice.BridgeAllowed);
        Assert.Null(companion.Practice.Origin);
    }

    [Fact]
    public async Task ALogoutRevokesTheAddressAndEndsEverySessionBeforeThePageIsTold()
    {
        var profile = NewProfile();
        using var companion = Companion.Open(profile);
        var window = companion.Window;
        companion.SetOrigin(companion.Ticket());
        Assert.True(companion.Practice.BridgeAllowed);
        // listing completes when the logout reaches its session-listing stage. resume keeps that
        // stage waiting until the test releases it, which freezes the logout halfway through.
        var listing = new TaskCompletionSource<bool>();
        var resume = new TaskCompletionSource<bool>();
        companion.On(() =>
        {
            var cookies = window.WebCore.CookieManager;
            // Three cookies carry auth-session names across two domains, and one has another name.
            // Only that last one is expected to survive the logout.
            foreach (var (name, domain) in new[] { ("AppServiceAuthSession", "companion.test"), ("AppServiceAuthSession1", "companion.test"),
                ("AppServiceAuthSession", "command-center.test"), ("trial-session", "companion.test") })
                cookies.AddOrUpdateCookie(cookies.CreateCookie(name, "synthetic", domain, "/"));
            // The hook is called with a reason and a stage for each step. Every other step passes
            // at once, and only the signed_out listing step waits on resume.
            window.WebSessionsHold = (reason, stage) =>
            {
                if (reason != "signed_out" || stage != "listing") return Task.CompletedTask;
                listing.TrySetResult(true);
                return resume.Task;
            };
            // Navigating to the logout path is what starts the revocation on the window's thread.
            window.WebCore.Navigate(profile.SidecarOrigin + "/.auth/logout");
        });
        // WhenAny returns the listing task only if the hold was reached within ten seconds.
        // Otherwise the delay wins and Assert.Same fails.
        Assert.Same(listing.Task, await Task.WhenAny(listing.Task, Task.Delay(TimeSpan.FromSeconds(10))));
        // Revoked at once and marked on disk, but the page hears of it only once the sessions are gone.
        Assert.False(companion.Practice.BridgeAllowed);
        Assert.True(File.Exists(window.SignOutMarker));
        Assert.Equal(0, companion.Revocations());
        // Released on the window's thread: under Mono every window thread after the first resumes
        // its awaits only when they complete on it.
        companion.On(() => resume.SetResult(true));
        // WebSessionsEnded is read on the window's thread and polled until the session teardown
        // has run to its end.
        Companion.Until(() => companion.On(() => window.WebSessionsEnded.IsCompleted));
        // Both auth-session names are gone from both domains, so trial-session must be the only
        // cookie left.
        var left = await companion.On(() => window.WebCore.CookieManager.GetCookiesAsync(""));
        Assert.Equal(new[] { "trial-session" }, left.Select(c => c.Name).ToArray());
        // Once the sessions are gone, the sign-out marker is removed and the page has received
        // exactly one revoked event.
        Assert.False(File.Exists(window.SignOutMarker));
        Assert.Equal(1, companion.Revocations());
        Assert.False(companion.Practice.BridgeAllowed);
    }

    /// <summary>
    /// A new GUID in each name keeps every test's profile distinct from every other's.
    /// </summary>
    private static LauncherProfile NewProfile() =>
        LauncherProfile.Dev with { Name = "companion-test-" + Guid.NewGuid().ToString("N") };

    /// <summary>Hands a window message to the window as Windows would.</summary>
    private static void Send(CompanionWindow window, int message) =>
        typeof(CompanionWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(window, [Message.Create(window.Handle, message, IntPtr.Zero, IntPtr.Zero)]);

    /// <summary>
    /// Owns one running host and its window for the length of a test. Dispose releases the host,
    /// which is why every test opens a Companion with using.
    /// </summary>
    private sealed class Companion : IDisposable
    {
        /// <summary>
        /// Counts requests that reached the gate's allowed branch. It is changed with Interlocked
        /// and read with Volatile, because Forward is called by the host rather than by the test
        /// thread.
        /// </summary>
        private int bridged;
        /// <summary>
        /// Numbers each Ask, so reply ids stay unique within one Companion.
        /// </summary>
        private int asked;

        private Companion(LauncherProfile profile, bool startExpanded)
        {
            // The binding keeps its origin in practice.json under the profile's storage directory,
            // the same file the restart test writes before opening.
            Practice = new EcwOriginBinding(Path.Combine(profile.StorageDirectory, "practice.json"));
            // The bridge goes through the practice's gate, as the launcher's does.
            Task<JsonElement> Forward(JsonElement request, CancellationToken _) => Practice.Gate(
                _ =>
                {
                    // Only the allowed branch counts a request and answers bridge-ok. The refused
                    // branch below answers with the diagnostic the early-request assertion looks
                    // for.
                    Interlocked.Increment(ref bridged);
                    return Json(new { channel = "dravatia-response", id = request.GetProperty("id").GetString(), result = "bridge-ok" });
                },
                () => Json(new
                {
                    channel = "dravatia-response", id = request.GetProperty("id").GetString(), error = "refused",
                    diagnostic = new { category = "launcher_target_missing" },
                }));
            // Every other request is answered with trustedCompanion = true. The cancellation
            // source and startExpanded are passed straight to the host.
            Host = new CompanionWindowHost(profile, Forward, _ => Json(new { trustedCompanion = true }), Practice,
                new CancellationTokenSource(), startExpanded);
            // Wait returns false if StartAsync has not finished within twenty seconds, and the
            // constructor then fails.
            Assert.True(Host.StartAsync().Wait(TimeSpan.FromSeconds(20)));
            var boundsFile = Path.Combine(profile.StorageDirectory, WindowPlacement.FileName);
            // Other windows may be open, so the window is chosen by its bounds file path, which is
            // unique to this profile. Single throws if none or more than one window matches.
            Window = Application.OpenForms.OfType<CompanionWindow>().Single(w => w.BoundsFile == boundsFile);
        }

        internal CompanionWindowHost Host { get; }
        internal CompanionWindow Window { get; }
        internal EcwOriginBinding Practice { get; }
        internal int Bridged => Volatile.Read(ref bridged);

        internal static Companion Open(LauncherProfile profile, bool startExpanded = false) => new(profile, startExpanded);

        /// <summary>
        /// Both On overloads run their delegate on the window's thread through Invoke and block
        /// until it returns. This overload casts Invoke's object result back to T.
        /// </summary>
        internal T On<T>(Func<T> read) => (T)Window.Invoke(read);

        internal void On(Action act) => Window.Invoke(act);

        /// <summary>Posts a request as the page does and waits for the reply with its id.</summary>
        internal JsonElement Ask(string operation, object? input = null, string channel = "norlevia-launcher-request")
        {
            // An id such as ecw-origin-ticket-3 ties each reply to its own request, even while
            // earlier replies remain in PostedToPage.
            var id = operation + "-" + Interlocked.Increment(ref asked);
            var message = JsonSerializer.Serialize(new { channel, id, operation, input });
            On(() => Window.WebCore.ReceiveFromPage(message));
            JsonElement reply = default;
            // The assignment inside the predicate keeps the matching reply. A default JsonElement
            // has ValueKind Undefined, so polling continues until an object with this id has been
            // posted.
            Until(() => (reply = Posted().FirstOrDefault(m => m.TryGetProperty("id", out var given) && given.GetString() == id))
                .ValueKind == JsonValueKind.Object);
            return reply;
        }

        /// <summary>
        /// Ticket reads result.ticket from the reply, and SetOrigin sends that number back with the
        /// origin as a page would.
        /// </summary>
        internal long Ticket() => Ask("ecw-origin-ticket").GetProperty("result").GetProperty("ticket").GetInt64();

        internal JsonElement SetOrigin(long ticket, string origin = "https://ecw.eclinicalweb.com") =>
            Ask("set-ecw-origin", new { origin, ticket }).GetProperty("result");

        /// <summary>
        /// Counts revoked events among everything posted so far, so the result is a running total
        /// rather than the change since the last call.
        /// </summary>
        internal int Revocations() => Posted().Count(m =>
            m.TryGetProperty("event", out var name) && name.GetString() == "ecw-origin-revoked");

        /// <summary>
        /// The posted list is copied on the window's thread and parsed on the caller's. Each call
        /// parses every message again.
        /// </summary>
        private List<JsonElement> Posted() =>
            On(() => Window.WebCore.PostedToPage.ToList()).Select(json => JsonDocument.Parse(json).RootElement).ToList();

        internal static void Until(Func<bool> done)
        {
            // Polls at most 200 times with 50 ms sleeps, about ten seconds, then checks once more
            // so a late success still passes.
            for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        private static Task<JsonElement> Json(object value) => Task.FromResult(JsonSerializer.SerializeToElement(value));

        public void Dispose() => Host.Dispose();
    }
}
