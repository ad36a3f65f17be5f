/*
 * Chooses which browser debugger target to attach to by keeping only top-level pages whose origin
 * equals the configured origin and whose path is the app path. When exactly one such page exists,
 * Select takes it straight away. When there are several, Select runs a probe on each and accepts
 * one only if it alone reports a signed-in user and every probe answered. ProbeSignedIn is the
 * live probe: it evaluates SignedInExpression over a loopback debugger socket. CouldBe judges
 * whether the open https pages leave room for the configured origin, and SelfTest checks fixed
 * cases of both.
 */
using System.Net.WebSockets;
using System.Text.Json;

internal static class EcwTargets {
    /// <summary>
    /// Must stay lowercase, because SignedInExpression compares it against a lowercased pathname
    /// with ===.
    /// </summary>
    internal const string AppPath = "/mobiledoc/jsp/webemr/index.jsp";
    /// <summary>
    /// Evaluated inside the page, so it reads the page's live location rather than the debugger's
    /// target URL. The path ignores case, as in IsAppPage.
    /// </summary>
    internal const string SignedInExpression =
        "location.pathname.toLowerCase() === '" + AppPath + "' && " +
        "!!window.global?.TrUserId && !!window.global?.sessionDID";

    internal static bool IsAppPage(CdpTarget target, string ecwOrigin) =>
        target.Type == "page" &&
        Uri.TryCreate(target.Url, UriKind.Absolute, out var url) &&
        url.GetLeftPart(UriPartial.Authority) == ecwOrigin &&
        url.AbsolutePath.Equals(AppPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only page targets with absolute https URLs count. With none, as with only about:blank, the
    /// answer is true. Otherwise any origin equal to ecwOrigin, ignoring case, gives true, so a
    /// foreign page beside a matching login page still passes.
    /// </summary>
    internal static bool CouldBe(IEnumerable<CdpTarget> targets, string ecwOrigin) {
        var origins = targets.Where(t => t.Type == "page")
            .Select(t => Uri.TryCreate(t.Url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
                ? u.GetLeftPart(UriPartial.Authority) : null)
            .OfType<string>().ToArray();
        return origins.Length == 0 || origins.Contains(ecwOrigin, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Callers supply the probe so tests can answer without a browser. The returned counts are
    /// AppPages, SignedInPages and UnansweredPages.
    /// </summary>
    internal static async Task<EcwTargetChoice> Select(
            IReadOnlyList<CdpTarget> targets, string ecwOrigin,
            Func<CdpTarget, CancellationToken, Task<bool?>> probe, CancellationToken token) {
        var candidates = targets.Where(t => IsAppPage(t, ecwOrigin)).ToArray();
        if (candidates.Length == 0)
            return new EcwTargetChoice(null, "launcher_target_missing", 0, 0, 0);
        // A single app page is taken without probing, even if nobody is signed in; SignedInPages
        // stays 0.
        if (candidates.Length == 1)
            return new EcwTargetChoice(candidates[0], null, 1, 0, 0);
        var signedIn = new List<CdpTarget>();
        var unanswered = 0;
        foreach (var candidate in candidates) {
            // Probes run one after another. A null answer means no verdict and is counted, while
            // false simply drops the page.
            var result = await probe(candidate, token);
            if (result == null) unanswered++;
            else if (result.Value) signedIn.Add(candidate);
        }
        // Example: a=true and b=null give one signed-in page but one unanswered, so the result is
        // ambiguous with counts 2,1,1. Two false answers are also ambiguous, with 2,0,0.
        return signedIn.Count == 1 && unanswered == 0
            ? new EcwTargetChoice(signedIn[0], null, candidates.Length, 1, 0)
            : new EcwTargetChoice(null, "launcher_target_ambiguous", candidates.Length, signedIn.Count, unanswered);
    }

    internal static async Task<bool?> ProbeSignedIn(CdpTarget target, CancellationToken token) {
        // Only a loopback debugger endpoint is connected to; anything else yields null without
        // opening a socket.
        if (!Uri.TryCreate(target.WebSocketDebuggerUrl, UriKind.Absolute, out var endpoint) || !endpoint.IsLoopback)
            return null;
        try {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Connect and evaluate share a three-second limit that also ends when the caller's
            // token is cancelled.
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(endpoint, deadline.Token);
            var result = await new CdpClient(socket).Call("Runtime.evaluate",
                new { expression = SignedInExpression, returnByValue = true }, deadline.Token);
            // exceptionDetails means the expression itself threw inside the page.
            if (result.TryGetProperty("exceptionDetails", out _)) return null;
            // The expression uses !! and so normally yields a boolean; any other kind is treated
            // as no answer.
            return result.GetProperty("result").GetProperty("value").ValueKind switch {
                JsonValueKind.True => true, JsonValueKind.False => false, _ => null
            };
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            throw;
        } catch {
            return null;
        }
    }

    internal static void SelfTest() {
        EcwTargetChoice Run(IReadOnlyList<CdpTarget> targets, Dictionary<string, bool?> answers) {
            // Every probed id is recorded. The probe throws for an id absent from answers, and the
            // count check then requires as many probes as answers, so an empty answers map proves
            // no probe ran.
            var asked = new List<string>();
            var result = Select(targets, "https://ecw.test",
                (target, _) => {
                    asked.Add(target.Id);
                    if (!answers.TryGetValue(target.Id, out var result))
                        throw new Exception("An unexpected page was probed.");
                    return Task.FromResult(result);
                }, CancellationToken.None).GetAwaiter().GetResult();
            if (asked.Count != answers.Count)
                throw new Exception("eCW target probes did not match the candidates.");
            return result;
        }
        static CdpTarget target(string id, string url, string type = "page") =>
            new(id, type, url, "ws://127.0.0.1:9222/devtools/page/" + id);
        var login = target("login", "https://ecw.test/mobiledoc/jsp/webemr/login/newLogin.jsp");
        var other = target("other", "https://other-ecw.test/mobiledoc/jsp/webemr/index.jsp");
        var iframe = target("frame", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp", "iframe");
        var left = target("a", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp");
        var right = target("b", "https://ecw.test/MOBILEDOC/jsp/webemr/index.jsp?x=1");
        var blank = target("blank", "about:blank");
        if (!CouldBe([login], "https://ecw.test") || !CouldBe([login, other], "https://ecw.test") ||
                !CouldBe([other, login], "https://ecw.test") || !CouldBe([], "https://ecw.test") ||
                !CouldBe([blank], "https://ecw.test") || CouldBe([other], "https://ecw.test") ||
                CouldBe([other, blank], "https://ecw.test") || CouldBe([iframe, other], "https://ecw.test"))
            throw new Exception("An open eCW was judged wrongly as this practice's.");
        // A fragment on the app URL still counts as an app page.
        var suffixed = target("c", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp#tab");
        Expect(Run([login, other, iframe], new()),
            null, "launcher_target_missing", 0, 0, 0);
        Expect(Run([login, left, other], new()), "a", null, 1, 0, 0);
        Expect(Run([left, right], new() { ["a"] = false, ["b"] = true }), "b", null, 2, 1, 0);
        Expect(Run([left, right], new() { ["a"] = true, ["b"] = true }),
            null, "launcher_target_ambiguous", 2, 2, 0);
        Expect(Run([left, right], new() { ["a"] = true, ["b"] = null }),
            null, "launcher_target_ambiguous", 2, 1, 1);
        Expect(Run([left, right], new() { ["a"] = false, ["b"] = false }),
            null, "launcher_target_ambiguous", 2, 0, 0);
        Expect(Run([left, right, suffixed], new() { ["a"] = false, ["b"] = false, ["c"] = true }),
            "c", null, 3, 1, 0);
        // No ClientWebSocket is constructed for a non-loopback endpoint.
        if (ProbeSignedIn(new CdpTarget("remote", "page", "https://ecw.test/mobiledoc/jsp/webemr/index.jsp",
            "ws://10.0.0.5:9222/devtools/page/remote"), CancellationToken.None).GetAwaiter().GetResult() != null)
            throw new Exception("A non-loopback eCW target must not be probed.");
    }

    private static void Expect(EcwTargetChoice choice, string? id, string? category,
            int app, int signedIn, int unanswered) {
        // All five fields must match, and a missing target compares as a null id.
        if (choice.Target?.Id != id || choice.Category != category ||
                choice.AppPages != app || choice.SignedInPages != signedIn ||
                choice.UnansweredPages != unanswered)
            throw new Exception($"eCW target selection failed: {choice}");
    }
}

/// <summary>
/// In Select, Target is null exactly when Category names the reason, either
/// "launcher_target_missing" or "launcher_target_ambiguous".
/// </summary>
internal sealed record EcwTargetChoice(
    CdpTarget? Target, string? Category, int AppPages, int SignedInPages, int UnansweredPages);
