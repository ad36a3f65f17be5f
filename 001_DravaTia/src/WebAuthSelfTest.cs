/*
 * Checks a CompanionWindow's web-session mode end to end, once for each of three launcher
 * profiles, and returns 0 only when every profile passes. Each profile run gets its own STA thread
 * with a WinForms message loop. The WebView's requests are answered in-process from memory, and a
 * TaskCompletionSource carries the exit code back to the caller. When the window raises
 * ApplicationReady, one long scripted sequence drives the page by posting messages and polling
 * with Until. Shared locals such as responseHeld, bridged and the form's WebSessionsHold hook let
 * the test pause responses and clean-up stages to force particular race orderings.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class WebAuthSelfTest
{
    /// <summary>
    /// Page served for any extension.html request. At load it copies the
    /// 'veda-explicitly-signed-out' localStorage value into window.signedOutAtLoad. Its message
    /// listener turns each same-origin response into a window global that the test polls:
    /// bridgeResult, bridgeRefused keyed by request id (holding the diagnostic category),
    /// originTicket, launcherResult, and a launcherEvents counter for origin-revoked events.
    /// popupReady is the one value accepted from the dashboard's origin.
    /// </summary>
    private const string Fixture = """
<html><body><script>window.signedOutAtLoad=localStorage.getItem('veda-explicitly-signed-out');</script><div id="root"><div class="companion-toolbar-actions"><span class="account-menu">Account</span></div></div>
<script>window.addEventListener('message', e=>{if(e.origin===location.origin&&e.data.channel==='dravatia-response')window.bridgeResult=e.data.result;if(e.origin===location.origin&&e.data.channel==='dravatia-response'&&e.data.error)(window.bridgeRefused||={})[e.data.id]=e.data.diagnostic?.category;if(e.origin===location.origin&&e.data.channel==='norlevia-launcher-response'&&e.data.id==='ticket')window.originTicket=e.data.result.ticket;if(e.origin===location.origin&&e.data.channel==='norlevia-launcher-response'&&e.data.id==='origin')window.launcherResult=e.data.result;if(e.origin===location.origin&&e.data.channel==='norlevia-launcher-event'&&e.data.event==='ecw-origin-revoked')window.launcherEvents=(window.launcherEvents||0)+1;if(e.origin==='https://command-center.test'&&e.data.popupReady)window.popupReady=true;});</script>
</body></html>
""";

    /// <summary>
    /// Profiles run strictly one after another; after the first failure the remaining profiles are
    /// not started at all.
    /// </summary>
    public static async Task<int> Run()
    {
        // Runs once per launcher profile; a failure in any profile fails the run.
        foreach (LauncherProfile profile in new[] { LauncherProfile.Dev, LauncherProfile.Staging, LauncherProfile.Production })
        {
            // Each profile builds a fresh thread, window and temporary origin directory, so
            // nothing carries over from one profile to the next.
            if (await RunProfile(profile) != 0)
                return 1;
        }

        return 0;
    }

    /// <summary>
    /// Returns at once with a task that the worker thread completes. That thread owns the form, the
    /// message loop and all the state the test steps share.
    /// </summary>
    private static Task<int> RunProfile(LauncherProfile selectedProfile)
    {
        // Continuations run asynchronously, so the awaiting caller never resumes inline on this UI
        // thread while it is still inside TrySetResult.
        var done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // WinForms and WebView2 need a single-threaded apartment with its own message loop; the
        // thread is set to STA before it is started.
        var thread = new Thread(() =>
        {
            using var cancellation = new CancellationTokenSource();
            CompanionWindow? form = null;
            // Set only by the granted branch of the bridge gate. It must still be false after the
            // early refused request and true by the end of the sequence.
            bool bridged = false;
            // Read by the form through ForegroundScopeOverride; the minimize/restore check flips
            // it through the setter it is given.
            bool ecwForeground = true;
            // Keeps the scripted sequence to at most one run per window, even if ApplicationReady
            // is raised again.
            bool readied = false;
            // The GUID in "N" format is 32 hex digits with no hyphens, so concurrent or repeated
            // runs never share a directory. The finally block deletes it.
            string originDirectory = Path.Combine(Path.GetTempPath(), "norlevia-web-auth-origin-" + Guid.NewGuid().ToString("N"));
            // One binding object is shared by the bridge executor, the form and the test's
            // assertions on Origin, BridgeAllowed and Ticket, all backed by practice.json in the
            // temporary directory.
            var practice = new EcwOriginBinding(Path.Combine(originDirectory, "practice.json"));
            void UnhandledUiException(object sender, ThreadExceptionEventArgs e)
            {
                Console.Error.WriteLine(e.Exception);
                // TrySetResult means the first recorded outcome wins; a later success or failure
                // cannot overwrite it.
                done.TrySetResult(1);
                form?.Close();
            }
            // Exceptions on the UI thread are routed to the handler above,
            // which records the failure and retires the window so the run
            // stops. The handler is removed in the finally block below.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += UnhandledUiException;
            // The record 'with' copy leaves selectedProfile untouched. Only the name and the
            // sidecar origin change, so every Companion request resolves to a host the in-memory
            // handler answers.
            var profile = selectedProfile with
            {
                Name = "web-auth-self-test-" + selectedProfile.Name,
                SidecarOrigin = "https://web-companion.test",
            };
            (string Path, Task Task)? responseHeld = null;
            try
            {
                Application.EnableVisualStyles();
                // Bridge executor given to the form. It routes through practice.Gate: the first
                // delegate answers bridge-ok and sets bridged, while the second builds a refusal
                // whose diagnostic category the page stores in window.bridgeRefused. Both replies
                // echo the request's id.
                async Task<JsonElement> Execute(JsonElement request, CancellationToken token)
                {
                    return await practice.Gate(
                        _ =>
                        {
                            bridged = true;
                            return Task.FromResult(JsonSerializer.SerializeToElement(new
                            {
                                channel = "dravatia-response",
                                id = request.GetProperty("id").GetString(),
                                result = "bridge-ok",
                            }));
                        },
                        () => Task.FromResult(JsonSerializer.SerializeToElement(new
                        {
                            channel = "dravatia-response",
                            id = request.GetProperty("id").GetString(),
                            error = "refused",
                            diagnostic = new { category = "launcher_target_missing" },
                        })));
                }

                // Companion verification is a constant answer here, so the test does not depend on
                // any outside check.
                Task<JsonElement> Verify(CancellationToken _)
                    => Task.FromResult(JsonSerializer.SerializeToElement(new { trustedCompanion = true }));

                // Every request is answered from memory: the fixture stands in
                // for the hosted page, and the sign-in routes get small
                // synthetic pages. Popups are served the same way.
                void AnswerRequests(CoreWebView2 core)
                {
                    // The wildcard filter over all contexts and source kinds sends every request,
                    // popups included, through the handler below, so nothing reaches the network.
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                    core.WebResourceRequested += async (_, e) =>
                    {
                        // An exception from this async event handler surfaces on the UI thread's
                        // synchronization context. There the ThreadException handler records a
                        // failure and closes the window.
                        if (e.Request.Headers.Contains("Authorization"))
                            throw new Exception("Host added bearer authentication in web-session mode.");
                        // An ordinal substring match, so a query string after the callback path
                        // still counts as the callback.
                        bool callback = e.Request.Uri.Contains("/.auth/login/aad/callback", StringComparison.Ordinal);
                        // A held route is answered only once the test releases
                        // it; the deferral keeps the request open meanwhile.
                        Task? held = responseHeld is { } hold
                            && new Uri(e.Request.Uri).AbsolutePath.EndsWith(hold.Path, StringComparison.Ordinal)
                            ? hold.Task
                            : null;
                        // The deferral must be taken before the first await. Otherwise WebView2
                        // carries on as soon as the handler returns, before any response is set.
                        CoreWebView2Deferral? deferral = held == null ? null : e.GetDeferral();
                        if (held != null)
                            await held;
                        // Three bodies: the page for extension.html, a cookie-setting page for the
                        // sign-in callback, and a dashboard page for everything else. A
                        // non-callback sign-in popup therefore also shows "Dashboard", which the
                        // renewal step relies on.
                        string body = e.Request.Uri.Contains("/extension.html", StringComparison.Ordinal)
                            ? Fixture
                            : callback
                            ? "<html><body>Signed in<script>document.cookie='AppServiceAuthSession2=issued-at-callback; path=/; secure';</script></body></html>"
                            : "<html><title>Command Center</title><body>Dashboard</body></html>";
                        try
                        {
                            // no-store keeps every request coming back through this handler. The
                            // callback response adds an HttpOnly AppServiceAuthSession2 cookie,
                            // which is how a sidecar session count moves from 1 to 2 in the
                            // sign-in steps.
                            e.Response = core.Environment.CreateWebResourceResponse(
                                new MemoryStream(Encoding.UTF8.GetBytes(body)), 200, "OK",
                                "Content-Type: text/html\r\nCache-Control: no-store\r\n" +
                                (callback ? "Set-Cookie: AppServiceAuthSession2=issued-at-callback; Path=/; Secure; HttpOnly\r\n" : ""));
                            // Completing the deferral releases a held request. Requests that were
                            // not held have no deferral to complete.
                            deferral?.Complete();
                        }
                        // A request outliving the window's teardown can no
                        // longer be answered; no one is waiting for it.
                        catch (Exception) when (held != null) { }
                    };
                }

                // The window and each popup stay fully transparent and out of the taskbar, so the
                // test runs without visible windows.
                form = new(profile, Execute, Verify, practice, cancellation)
                {
                    Opacity = 0,
                    ShowInTaskbar = false,
                    ForegroundScopeOverride = () => ecwForeground,
                    ConfigureBrowser = AnswerRequests,
                    ConfigureWebPopup = popup =>
                    {
                        popup.Opacity = 0;
                        popup.ShowInTaskbar = false;
                        popup.ConfigureBrowser = AnswerRequests;
                    },
                    ApplicationReady = async () =>
                    {
                        // See readied: a second ApplicationReady returns before any step runs
                        // again.
                        if (readied)
                            return;
                        readied = true;
                        try
                        {
                        // The core captured here belongs to the first WebView. Steps that run
                        // after RecreateWebOwned read form.WebCore instead.
                        var core = form.WebCore;
                        WindowSelfTest.VerifyMinimizeRestore(form, value => ecwForeground = value);
                        WindowSelfTest.VerifyResizeKept(form);
                        // ExecuteScriptAsync returns the result as JSON text, so a boolean comes
                        // back as true and a string comes back wrapped in quotes, as in
                        // "\"bridge-ok\"".
                        if (await core.ExecuteScriptAsync("window.parent === window") != "true")
                            throw new Exception("Companion is still framed.");
                        if (core.Source.Contains("norlevia-native-auth", StringComparison.Ordinal)) throw new Exception("Native auth marker present.");
                        // A bridge request sent before any target origin is confirmed must be
                        // refused with the launcher_target_missing category and must not reach the
                        // granted branch.
                        await core.ExecuteScriptAsync("window.postMessage({channel:'dravatia-request', id:'early', operation:'read-open-encounter'}, location.origin);");
                        await Until(async () => await core.ExecuteScriptAsync("window.bridgeRefused?.early") == "\"launcher_target_missing\"");
                        if (bridged) throw new Exception("The bridge reached eCW before the eCW address was confirmed.");
                        // Confirming an origin takes two steps: request a ticket, then send
                        // set-ecw-origin with that ticket. Acceptance must not ask for a restart.
                        await core.ExecuteScriptAsync("window.postMessage({channel:'norlevia-launcher-request', id:'ticket', operation:'ecw-origin-ticket'}, location.origin);");
                        await Until(async () => await core.ExecuteScriptAsync("typeof window.originTicket") == "\"number\"");
                        await core.ExecuteScriptAsync("window.postMessage({channel:'norlevia-launcher-request', id:'origin', operation:'set-ecw-origin', input:{origin:'https://ecw.eclinicalweb.com', ticket:window.originTicket}}, location.origin);");
                        await Until(async () => await core.ExecuteScriptAsync("window.launcherResult?.accepted === true && window.launcherResult.restartRequired === false") == "true");
                        // The page's acknowledgement alone is not enough; the shared binding must
                        // also hold the new origin and allow the bridge.
                        if (practice.Origin != "https://ecw.eclinicalweb.com" || !practice.BridgeAllowed)
                            throw new Exception("The Companion's eCW address did not reach the launcher.");
                        // With the origin confirmed, the same bridge operation now reaches the
                        // granted branch and the fixture records bridge-ok.
                        await core.ExecuteScriptAsync("window.postMessage({channel:'dravatia-request', id:'read', operation:'read-open-encounter'}, location.origin); chrome.webview.postMessage({channel:'native-auth',id:'bad',operation:'token'});");
                        await Until(async () => await core.ExecuteScriptAsync("window.bridgeResult") == "\"bridge-ok\"");
                        // The shared partition must authenticate both top-level and a
                        // separately-origin popup while its HTTP-only cookie stays opaque.
                        var cookie = core.CookieManager.CreateCookie("trial-session", "synthetic-session", "web-companion.test", "/");
                        cookie.IsHttpOnly = true;
                        cookie.IsSecure = true;
                        core.CookieManager.AddOrUpdateCookie(cookie);
                        // Opening the named dashboard window must produce exactly one tracked
                        // popup whose core has been created.
                        await core.ExecuteScriptAsync("window.dashboard=window.open('https://command-center.test/', 'norlevia-command-center');");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 1 && form.WebPopups[0].Core != null));
                        var child = form.WebPopups[0];
                        await Until(async () => await child.Core.ExecuteScriptAsync("document.body?.textContent") == "\"Dashboard\"");
                        if (child.Core.Source != "https://command-center.test/") throw new Exception("Dashboard did not open on its separate origin.");
                        // The dashboard runs on another origin and must have neither web messaging
                        // nor host objects.
                        if (child.Core.Settings.IsWebMessageEnabled || child.Core.Settings.AreHostObjectsAllowed)
                            throw new Exception("Dashboard has native bridge access.");
                        // A plain-http popup and a popup opened from inside the dashboard must
                        // both be refused. Refusal is judged by the popup count still being 1
                        // after a fixed 250 ms wait.
                        await core.ExecuteScriptAsync("window.unsafePopup=window.open('http://command-center.test/', 'unsafe-popup');");
                        await child.Core.ExecuteScriptAsync("window.nestedPopup=window.open('https://web-companion.test/', 'nested-popup');");
                        await Task.Delay(250);
                        if (form.WebPopups.Count != 1) throw new Exception("Unsafe or untrusted popup was opened.");
                        // Read through the popup's own cookie manager: seeing the sidecar cookie
                        // there shows the popup uses the same browser profile.
                        var cookies = await child.Core.CookieManager.GetCookiesAsync(profile.SidecarOrigin);
                        if (!cookies.Any(c => c.Name == "trial-session" && c.Value == "synthetic-session"))
                            throw new Exception("Dashboard does not share browser session.");
                        // HttpOnly keeps the cookie out of document.cookie even though the store
                        // shares it.
                        if (await child.Core.ExecuteScriptAsync("document.cookie.includes('trial-session')") != "false")
                            throw new Exception("HTTP-only cookie visible to scripts.");
                        // The popup posts to its opener with the sidecar origin as target; the
                        // fixture accepts popupReady only from the dashboard's origin.
                        await child.Core.ExecuteScriptAsync("window.opener.postMessage({popupReady:true}, 'https://web-companion.test');");
                        await Until(async () => await core.ExecuteScriptAsync("window.popupReady") == "true");
                        // Deleting through one core must become visible through the other; the
                        // poll allows for the store updating asynchronously.
                        core.CookieManager.DeleteCookiesWithDomainAndPath("trial-session", "web-companion.test", "/");
                        await Until(async () => !(await child.Core.CookieManager.GetCookiesAsync(profile.SidecarOrigin))
                            .Any(c => c.Name == "trial-session"));
                        // Opening a window under the dashboard's name again must
                        // not open a second launcher window.
                        await core.ExecuteScriptAsync("window.open('https://command-center.test/', 'norlevia-command-center');");
                        await Task.Delay(250);
                        // Reference equality proves the existing popup object was reused rather
                        // than replaced.
                        if (form.WebPopups.Count != 1 || !ReferenceEquals(form.WebPopups[0], child))
                            throw new Exception(
                                "Re-opening the dashboard's name opened another launcher window " +
                                "(WebView2Feedback#2284 no longer holds).");
                        // The dashboard is raised by name from behind the
                        // Companion; the foreground is only checked when this
                        // test's window actually held it.
                        form.Activate();
                        bool holdsForeground = EcwWindowTracker.GetForegroundWindow() == form.Handle;
                        // showWindow returns a promise of whether a window with that name was
                        // shown; the result is parked on window so it can be polled.
                        await core.ExecuteScriptAsync(
                            "window.norleviaLauncher.showWindow('norlevia-command-center').then(shown => window.behindShown = shown);");
                        await Until(async () =>
                            await core.ExecuteScriptAsync("window.behindShown") == "true");
                        if (holdsForeground && EcwWindowTracker.GetForegroundWindow() != child.Handle)
                            throw new Exception(
                                "Raising the dashboard from behind another window did not bring it to the front.");
                        form.Activate();
                        // The dashboard raised from the minimized state
                        child.WindowState = FormWindowState.Minimized;
                        await core.ExecuteScriptAsync(
                            "window.norleviaLauncher.showWindow('norlevia-command-center').then(shown => window.dashboardShown = shown); "
                            + "window.norleviaLauncher.showWindow('not-open').then(shown => window.otherShown = shown);");
                        await Until(async () =>
                            await core.ExecuteScriptAsync("window.dashboardShown") == "true"
                            && await core.ExecuteScriptAsync("window.otherShown") == "false");
                        if (child.WindowState != FormWindowState.Normal)
                            throw new Exception(
                                "Raising the dashboard left it minimized.");
                        if ((holdsForeground
                                && EcwWindowTracker.GetForegroundWindow() != child.Handle))
                            throw new Exception(
                                "Raising the minimized dashboard did not bring it to the front.");
                        // When the test never held the foreground, the front checks are skipped
                        // and reported as skipped rather than failed.
                        if (!holdsForeground)
                            Console.WriteLine(
                                "SKIP: dashboard front check; this self-test did not hold the foreground.");
                        // The control forgets a closed window.
                        await child.Core.ExecuteScriptAsync("window.close()");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 0));
                        await core.ExecuteScriptAsync(
                            "window.norleviaLauncher.showWindow('norlevia-command-center').then(shown => window.closedShown = shown);");
                        await Until(async () => await core.ExecuteScriptAsync("window.closedShown") == "false");
                        // By this point the granted bridge reply must have come through at least
                        // once.
                        if (!bridged) throw new Exception("Bridge/authentication separation failed.");
                        // Counts only the cookies CompanionWindow treats as Easy Auth session
                        // cookies; HasCookie below looks for one name.
                        async Task<int> SessionCookies(string origin)
                            => (await core.CookieManager.GetCookiesAsync(origin))
                                .Count(c => CompanionWindow.IsEasyAuthSession(c.Name));
                        // Reads form.WebCore at each call rather than the captured core, so it
                        // stays correct after the WebView is recreated.
                        async Task<bool> HasCookie(string origin, string name)
                            => (await form!.WebCore.CookieManager.GetCookiesAsync(origin))
                                .Any(c => c.Name == name);
                        // Session cookies the test plants directly into the shared store, standing
                        // for sessions that already exist.
                        void AddSessionCookie(string host, string name)
                        {
                            var session = core.CookieManager.CreateCookie(name, "synthetic-session", host, "/");
                            session.IsHttpOnly = true;
                            session.IsSecure = true;
                            core.CookieManager.AddOrUpdateCookie(session);
                        }
                        // Clears the page's originTicket and launcherResult first, so the polls
                        // cannot succeed on values left by an earlier confirmation. It waits for
                        // the ticket to match the binding, then for the bridge to be allowed.
                        async Task ConfirmEcwOrigin()
                        {
                            await core.ExecuteScriptAsync("window.originTicket=null;window.postMessage({channel:'norlevia-launcher-request', id:'ticket', operation:'ecw-origin-ticket'}, location.origin);");
                            await Until(async () => await core.ExecuteScriptAsync("window.originTicket") == practice.Ticket.ToString());
                            await core.ExecuteScriptAsync("window.launcherResult=null;window.postMessage({channel:'norlevia-launcher-request', id:'origin', operation:'set-ecw-origin', input:{origin:'https://ecw.eclinicalweb.com', ticket:window.originTicket}}, location.origin);");
                            await Until(() => Task.FromResult(practice.BridgeAllowed));
                        }
                        // Two session cookies on the dashboard host and one on the sidecar host,
                        // so the counts start at 2 and 1.
                        AddSessionCookie("command-center.test", "AppServiceAuthSession");
                        AddSessionCookie("command-center.test", "AppServiceAuthSession1");
                        AddSessionCookie("web-companion.test", "AppServiceAuthSession");
                        await Until(async () => await SessionCookies("https://command-center.test/") == 2 && await SessionCookies(profile.SidecarOrigin) == 1);
                        await core.ExecuteScriptAsync("window.open('https://command-center.test/', 'norlevia-command-center');");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 1 && form.WebPopups[0].Core != null));
                        // A popup sign-in revokes the eCW address and ends the
                        // dashboard's session while keeping the new one.
                        await core.ExecuteScriptAsync("window.signInPopup=window.open('https://web-companion.test/.auth/login/aad/callback', 'sign-in');");
                        await Until(async () => await core.ExecuteScriptAsync("window.launcherEvents") == "1");
                        if (practice.BridgeAllowed)
                            throw new Exception("A popup sign-in left the eCW bridge confirmed.");
                        if (form.WebPopups.Count != 1 || await SessionCookies("https://command-center.test/") != 0)
                            throw new Exception("The page was told to relay before the dashboard's session had ended.");
                        if (form.WebPopups[0].WindowName != "sign-in"
                            || await SessionCookies(profile.SidecarOrigin) != 2)
                            throw new Exception("A popup sign-in closed the wrong window or ended the Companion's new session.");
                        // Once the sign-in popup is closed, the origin is confirmed again by hand,
                        // so the next step starts from an allowed bridge.
                        await core.ExecuteScriptAsync("window.signInPopup.close()");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 0));
                        await core.ExecuteScriptAsync("window.postMessage({channel:'norlevia-launcher-request', id:'ticket', operation:'ecw-origin-ticket'}, location.origin);");
                        await Until(async () => await core.ExecuteScriptAsync("window.originTicket") == practice.Ticket.ToString());
                        await core.ExecuteScriptAsync("window.launcherResult=null;window.postMessage({channel:'norlevia-launcher-request', id:'origin', operation:'set-ecw-origin', input:{origin:'https://ecw.eclinicalweb.com', ticket:window.originTicket}}, location.origin);");
                        await Until(() => Task.FromResult(practice.BridgeAllowed));
                        // A sign-in popup that never lands still revokes the bridge.
                        await core.ExecuteScriptAsync("window.abandonedPopup=window.open('https://web-companion.test/.auth/login/aad', 'sign-in-2');");
                        await Until(() => Task.FromResult(!practice.BridgeAllowed));
                        await core.ExecuteScriptAsync("window.abandonedPopup.close()");
                        await Until(async () => await core.ExecuteScriptAsync("window.launcherEvents") == "2");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 0));
                        // Two sign-in popups: the one that lands must not close
                        // or be closed by the other.
                        await core.ExecuteScriptAsync("window.renewalPopup=window.open('https://web-companion.test/.auth/login/aad', 'renewal');");
                        await Until(async () => form.WebPopups.Count == 1
                            && form.WebPopups[0].Core is { } renewal
                            && await renewal.ExecuteScriptAsync(
                                "document.body?.textContent") == "\"Dashboard\"");
                        await core.ExecuteScriptAsync("window.blueSkyPopup=window.open('https://web-companion.test/.auth/login/aad/callback', 'blue-sky');");
                        await Until(async () => await core.ExecuteScriptAsync("window.launcherEvents") == "3");
                        // After the third event, a 250 ms wait gives any cascade time to show.
                        // Only the landed popup may remain, and no further event may arrive.
                        await Task.Delay(250);
                        if (form.WebPopups.Count != 1 || form.WebPopups[0].WindowName != "blue-sky"
                            || await core.ExecuteScriptAsync("window.launcherEvents") != "3")
                            throw new Exception("Closing one sign-in popup cascaded into the one that landed.");
                        await core.ExecuteScriptAsync("window.blueSkyPopup.close()");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 0));
                        await ConfirmEcwOrigin();
                        // A sign-out whose clean-up is held after listing its
                        // cookies: a confirmation made meanwhile must not keep
                        // the bridge once the clean-up finishes.
                        var signOutListed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        var signOutResume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        Task HoldSignOutListed(string reason, string stage)
                        {
                            if (reason != "signed_out" || stage != "listed")
                                return Task.CompletedTask;
                            signOutListed.TrySetResult();
                            return signOutResume.Task;
                        }
                        form.WebSessionsHold = HoldSignOutListed;
                        await core.ExecuteScriptAsync("window.signOutPopup=window.open('https://web-companion.test/.auth/logout', 'sign-out');");
                        await Until(() => Task.FromResult(!practice.BridgeAllowed));
                        await core.ExecuteScriptAsync("window.signOutPopup.close()");
                        await Until(() => Task.FromResult(signOutListed.Task.IsCompleted && form.WebPopups.Count == 0));
                        // This confirmation lands while the sign-out clean-up is paused. The
                        // revoked event must not be sent yet, so the count stays at 3 until
                        // release.
                        await ConfirmEcwOrigin();
                        if (await core.ExecuteScriptAsync("window.launcherEvents") != "3")
                            throw new Exception("The page was told to relay before the sign-out's cookies were gone.");
                        // Releasing the clean-up sends the fourth event and must cancel the
                        // confirmation made during the pause, leaving the bridge disallowed.
                        signOutResume.SetResult();
                        await Until(async () => await core.ExecuteScriptAsync("window.launcherEvents") == "4");
                        form.WebSessionsHold = null;
                        if (practice.BridgeAllowed)
                            throw new Exception("A /me relay made while a sign-out's cookies were going confirmed eCW after it.");
                        // A finished sign-out leaves no sidecar session cookies and removes its
                        // marker file.
                        await Until(async () =>
                            await SessionCookies(profile.SidecarOrigin) == 0 && !File.Exists(form.SignOutMarker));
                        AddSessionCookie("web-companion.test", "AppServiceAuthSession");
                        AddSessionCookie("command-center.test", "AppServiceAuthSession");
                        await Until(async () => await SessionCookies(profile.SidecarOrigin) == 1
                            && await SessionCookies("https://command-center.test/") == 1);
                        await core.ExecuteScriptAsync("window.open('https://command-center.test/', 'norlevia-command-center');");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 1));
                        // The sign-in's clean-up is held while the callback
                        // issues its own cookies; they must survive it.
                        var signInListing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        var signInResume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        var callbackIssue = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        Task HoldSignIn(string reason, string stage)
                        {
                            if (reason != "sign_in" || stage != "listing")
                                return Task.CompletedTask;
                            signInListing.TrySetResult();
                            return signInResume.Task;
                        }
                        form.WebSessionsHold = HoldSignIn;
                        responseHeld = ("/.auth/login/aad/callback", callbackIssue.Task);
                        core.Navigate(profile.SidecarOrigin + "/.auth/login/aad/callback");
                        await Until(() => Task.FromResult(signInListing.Task.IsCompleted && form.WebPopups.Count == 0));
                        // While the callback is held only the earlier sidecar cookie exists. A
                        // count other than 1 means the callback's cookie arrived early.
                        if (await SessionCookies(profile.SidecarOrigin) != 1)
                            throw new Exception("The callback's session landed before the test let it.");
                        callbackIssue.SetResult();
                        await Until(async () => await SessionCookies(profile.SidecarOrigin) == 2);
                        signInResume.SetResult();
                        // WebSessionsEnded completing marks the end of the clean-up, so removing
                        // the hook and the held route afterwards cannot affect it.
                        await Until(() => Task.FromResult(form.WebSessionsEnded.IsCompleted));
                        form.WebSessionsHold = null;
                        responseHeld = null;
                        await Until(async () => await SessionCookies("https://command-center.test/") == 0);
                        await Task.Delay(250);
                        if (await SessionCookies(profile.SidecarOrigin) != 2)
                            throw new Exception(
                                "A page sign-in deleted the session its callback issued while the clean-up ran.");
                        // A sign-out from the Companion page ends both sessions
                        // and removes its mark.
                        AddSessionCookie("command-center.test", "AppServiceAuthSession");
                        await core.ExecuteScriptAsync("window.open('https://command-center.test/', 'norlevia-command-center');");
                        await Until(() => Task.FromResult(form.WebPopups.Count == 1));
                        // A top-level logout must close the dashboard popup, clear both hosts'
                        // session cookies and remove the marker.
                        core.Navigate(profile.SidecarOrigin + "/.auth/logout?post_logout_redirect_uri=%2Fsigned-out.html");
                        await Until(async () =>
                            form.WebPopups.Count == 0 && !File.Exists(form.SignOutMarker)
                            && await SessionCookies("https://command-center.test/") == 0
                            && await SessionCookies(profile.SidecarOrigin) == 0);
                        AddSessionCookie("web-companion.test", "AppServiceAuthSession");
                        await Until(async () => await SessionCookies(profile.SidecarOrigin) == 1);
                        // The sign-out's clean-up is held while a sign-in lands;
                        // the sign-out must still win once released.
                        var lateListing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        var lateResume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        Task HoldSignOut(string reason, string stage)
                        {
                            if (reason != "signed_out" || stage != "listing")
                                return Task.CompletedTask;
                            lateListing.TrySetResult();
                            return lateResume.Task;
                        }
                        form.WebSessionsHold = HoldSignOut;
                        core.Navigate(profile.SidecarOrigin + "/.auth/logout?post_logout_redirect_uri=%2Fsigned-out.html");
                        await Until(() => Task.FromResult(lateListing.Task.IsCompleted));
                        var signOutCleanUp = form.WebSessionsEnded;
                        if (!File.Exists(form.SignOutMarker))
                            throw new Exception("A sign-out under way left no mark on disk.");
                        // The sign-in callback issues AppServiceAuthSession2 while the sign-out is
                        // paused, and the paused clean-up must not finish on its own meanwhile.
                        core.Navigate(profile.SidecarOrigin + "/.auth/login/aad/callback");
                        await Until(() => HasCookie(profile.SidecarOrigin, "AppServiceAuthSession2"));
                        if (signOutCleanUp.IsCompleted)
                            throw new Exception("The sign-out's clean-up was not held.");
                        lateResume.SetResult();
                        // Once released, the sign-out removes every sidecar session cookie,
                        // including the one the racing sign-in issued.
                        await Until(() => Task.FromResult(signOutCleanUp.IsCompleted && form.WebSessionsEnded.IsCompleted));
                        form.WebSessionsHold = null;
                        await Until(async () =>
                            await SessionCookies(profile.SidecarOrigin) == 0 && !File.Exists(form.SignOutMarker));
                        // Clearing the signed-out flag lets the next step prove that the launcher
                        // sets it again.
                        await core.ExecuteScriptAsync("localStorage.removeItem('veda-explicitly-signed-out')");
                        AddSessionCookie("web-companion.test", "AppServiceAuthSession");
                        AddSessionCookie("command-center.test", "AppServiceAuthSession");
                        await Until(async () => await HasCookie(profile.SidecarOrigin, "AppServiceAuthSession")
                            && await SessionCookies("https://command-center.test/") == 1);
                        // A sign-out popup whose response is held: a sign-in
                        // racing it must not keep the session, and the page
                        // must be told to stay signed out.
                        var signOutA = new TaskCompletionSource(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        responseHeld = ("/.auth/logout", signOutA.Task);
                        var ticket = practice.Ticket;
                        await core.ExecuteScriptAsync("window.signOutA=window.open('https://web-companion.test/.auth/logout', 'sign-out-a');");
                        await Until(() => Task.FromResult(
                            form.WebPopups.Count == 1 && practice.Ticket != ticket && File.Exists(form.SignOutMarker)));
                        // A sign-in navigation made during the held sign-out must close the popup,
                        // remove the marker and leave no session on either host.
                        core.Navigate(profile.SidecarOrigin + "/.auth/login/aad/callback");
                        await Until(async () =>
                            form.WebPopups.Count == 0 && !File.Exists(form.SignOutMarker)
                            && !await HasCookie(profile.SidecarOrigin, "AppServiceAuthSession")
                            && await SessionCookies("https://command-center.test/") == 0);
                        // The page itself never ran this sign-out, yet its signed-out flag must
                        // read "1".
                        if (await form.WebCore.ExecuteScriptAsync("localStorage.getItem('veda-explicitly-signed-out')") != "\"1\"")
                            throw new Exception("A sign-out the Companion page did not run left it free to sign the previous person back in.");
                        signOutA.TrySetResult();
                        responseHeld = null;
                        AddSessionCookie("web-companion.test", "AppServiceAuthSession");
                        await Until(() => HasCookie(profile.SidecarOrigin, "AppServiceAuthSession"));
                        // A mark that cannot be written as a file: the sign-out
                        // still ends the session.
                        Directory.CreateDirectory(form.SignOutMarker);
                        var unmarked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        responseHeld = ("/.auth/logout", unmarked.Task);
                        ticket = practice.Ticket;
                        core.Navigate(profile.SidecarOrigin + "/.auth/logout");
                        await Until(async () => practice.Ticket != ticket
                            && !await HasCookie(profile.SidecarOrigin, "AppServiceAuthSession"));
                        // The one-second wait keeps the directory in place for a while after the
                        // sign-out takes effect, before it is removed and the held response is
                        // released.
                        await Task.Delay(1000);
                        Directory.Delete(form.SignOutMarker);
                        unmarked.TrySetResult();
                        responseHeld = null;
                        await Until(() => Task.FromResult(!File.Exists(form.SignOutMarker)
                            && !Directory.Exists(form.SignOutMarker)));
                        // A mark held open by another reader is still replaced.
                        File.WriteAllText(form.SignOutMarker, "earlier");
                        using (new FileStream(form.SignOutMarker, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            await core.ExecuteScriptAsync("window.signOutD=window.open('https://web-companion.test/.auth/logout', 'sign-out-d');");
                            await Until(() => Task.FromResult(MarkerSays(form.SignOutMarker, "done")));
                            await core.ExecuteScriptAsync("window.signOutD.close()");
                        }
                        // Deleted only after the reader's stream is disposed.
                        File.Delete(form.SignOutMarker);
                        await Until(() => Task.FromResult(form.WebPopups.Count == 0));
                        AddSessionCookie("web-companion.test", "AppServiceAuthSession");
                        AddSessionCookie("command-center.test", "AppServiceAuthSession");
                        await Until(async () => await HasCookie(profile.SidecarOrigin, "AppServiceAuthSession")
                            && await SessionCookies("https://command-center.test/") == 1);
                        // A sign-out that is never answered, across a re-creation
                        // of the WebView: no page loads until it has finished.
                        var neverAnswered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        responseHeld = ("/.auth/logout", neverAnswered.Task);
                        await core.ExecuteScriptAsync("localStorage.removeItem('veda-explicitly-signed-out')");
                        ticket = practice.Ticket;
                        core.Navigate(profile.SidecarOrigin + "/.auth/logout");
                        await Until(() => Task.FromResult(practice.Ticket != ticket && File.Exists(form.SignOutMarker)));
                        string? pageAtResume = null;
                        // Records which page the new WebView shows when the resumed sign-out
                        // reaches "listing". Anything but about:blank means the page loaded too
                        // early.
                        Task RecordPageAtResume(string reason, string stage)
                        {
                            if (reason == "signed_out_resumed" && stage == "listing")
                                pageAtResume = form.WebCore.Source;
                            return Task.CompletedTask;
                        }
                        form.WebSessionsHold = RecordPageAtResume;
                        await form.RecreateWebOwned();
                        form.WebSessionsHold = null;
                        neverAnswered.TrySetResult();
                        responseHeld = null;
                        if (pageAtResume != "about:blank")
                            throw new Exception("The Companion page loaded before a pending sign-out had ended its sessions.");
                        await Until(async () => !File.Exists(form.SignOutMarker)
                            && !(await form.WebCore.CookieManager.GetCookiesAsync(""))
                                .Any(c => CompanionWindow.IsEasyAuthSession(c.Name)));
                        // The page that loads after the resumed sign-out must start with its
                        // signed-out flag already set to "1".
                        if (await form.WebCore.ExecuteScriptAsync("window.signedOutAtLoad") != "\"1\"")
                            throw new Exception(
                                "The Companion page after a sign-out the launcher finished loaded free to sign the previous person back in.");
                        // An owed sign-out that cannot finish keeps every page away.
                        File.WriteAllText(form.SignOutMarker, DateTime.UtcNow.ToString("O"));
                        form.WebSessionsHold = (reason, _) => reason == "signed_out_resumed"
                            ? Task.FromException(new IOException("A synthetic cookie store failure."))
                            : Task.CompletedTask;
                        await form.RecreateWebOwned();
                        form.WebSessionsHold = null;
                        // After the failed clean-up the WebView must stay on about:blank with the
                        // marker kept. A second recreation without the hook must finish the
                        // sign-out, remove the marker and load extension.html.
                        if (form.WebCore.Source != "about:blank" || !File.Exists(form.SignOutMarker))
                            throw new Exception("A Companion page loaded although its owed sign-out could not finish.");
                        await form.RecreateWebOwned();
                        await Until(() => Task.FromResult(!File.Exists(form.SignOutMarker)
                            && form.WebCore.Source.Contains("/extension.html", StringComparison.Ordinal)));
                        Console.WriteLine("PASS: " +
                            "top-level Companion, eCW round trip, eCW address relay, isolated cross-origin dashboard, dashboard raised by name, blocked unsafe popups, shared HTTP-only session, popup opener/close, session removal, and the dashboard's session ended at sign-in and sign-out, the new Companion session kept, no cascade between sign-in popups, and a sign-out that always wins: over a racing sign-in, when its popup is closed by another clean-up, without a mark on disk, across a restart before the page loads, leaving the page signed out, and no page at all while it cannot finish.");
                        // Success is reported only after every step above has completed without
                        // throwing.
                        done.TrySetResult(0);
                        }
                        catch (Exception exception)
                        {
                            Console.Error.WriteLine(exception);
                            done.TrySetResult(1);
                        }
                        finally
                        {
                            // Closing the form ends Application.Run whether the sequence passed or
                            // failed.
                            form?.Close();
                        }
                    },
                };
                // A WinForms timer ticks on the UI thread, giving the whole run a 60-second limit
                // on top of each Until poll's own limit of about five seconds.
                using var timeout = new System.Windows.Forms.Timer { Interval = 60000 };
                timeout.Tick += (_, _) =>
                {
                    Console.Error.WriteLine("Web-auth test timed out.");
                    done.TrySetResult(1);
                    form.Close();
                };
                // The timer starts before Initialize, so a hang during initialization also fails
                // the run. An initialization error is recorded and closes the window.
                form.Shown += async (_, _) =>
                {
                    try
                    {
                        timeout.Start();
                        await form.Initialize();
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine(exception);
                        done.TrySetResult(1);
                        form.Close();
                    }
                };
                // Blocks this thread until the form closes.
                Application.Run(form);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                done.TrySetResult(1);
            }
            finally
            {
                // If nothing recorded a result before the loop ended, this records a failure;
                // otherwise TrySetResult leaves the earlier result unchanged.
                form?.Dispose();
                Application.ThreadException -= UnhandledUiException;
                done.TrySetResult(1);
                try
                {
                    // Recursive delete removes practice.json along with the directory.
                    Directory.Delete(originDirectory, recursive: true);
                }
                catch
                {
                    // Best effort: the directory is temporary.
                }
            }
        });
        // Must be set before Start; the apartment cannot change once the thread runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    // Whether the marker file holds the given text; a file that cannot be read yet does not.
    private static bool MarkerSays(string path, string text)
    {
        // Trim ignores surrounding whitespace, so a file holding "done" followed by a newline
        // matches "done". A missing or locked file throws an IOException and counts as false.
        try { return File.ReadAllText(path).Trim() == text; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Polls up to 100 times, waiting 50 ms after each false result (about five seconds plus the
    /// predicate's own time), then fails with a generic exception.
    /// </summary>
    private static async Task Until(Func<Task<bool>> predicate)
    {
        for (int i = 0; i < 100; i++)
        {
            if (await predicate())
                return;
            await Task.Delay(50);
        }
        throw new Exception("Expected browser state did not arrive.");
    }
}
