/// <summary>
/// Decides when to shut down after the eCW page disappears. ShouldExit starts a timer the first
/// time an attached session reports no page and returns true once that gap reaches the grace
/// period; a present page or a detached state resets the timer. IsRelevant picks which CDP targets
/// count as that page. SelfTest runs both against fixed cases and throws on a mismatch.
/// </summary>
internal sealed class EcwLifetime
{
    private readonly TimeSpan grace;
    /// <summary>
    /// Time the page was first seen missing in the current unbroken absence; null while a page is
    /// present or the session is detached.
    /// </summary>
    private TimeSpan? missingSince;

    public EcwLifetime(TimeSpan grace) => this.grace = grace;

    public bool ShouldExit(bool attached, bool pagePresent, TimeSpan now)
    {
        if (!attached || pagePresent)
        {
            missingSince = null;
            return false;
        }

        missingSince ??= now;
        // With a 10-second grace, a page first missing at 42 gives false at 51 and true at 52.
        return now - missingSince.Value >= grace;
    }

    /// <summary>
    /// A page target counts if its id is already attached, or if its absolute URL has the same
    /// scheme, host and port as the profile's eCW origin.
    /// </summary>
    public static bool IsRelevant(
        CdpTarget target,
        LauncherProfile profile,
        IEnumerable<string> attachedIds
    ) =>
        target.Type == "page"
        && (
            attachedIds.Contains(target.Id)
            || (Uri.TryCreate(target.Url, UriKind.Absolute, out var uri)
                && uri.GetLeftPart(UriPartial.Authority) == profile.EcwOrigin)
        );

    public static void SelfTest()
    {
        var lifetime = new EcwLifetime(TimeSpan.FromSeconds(10));
        bool Check(bool attached, bool present, int seconds) =>
            lifetime.ShouldExit(attached, present, TimeSpan.FromSeconds(seconds));

        if (
            Check(false, false, 0)
            || Check(false, false, 30)
            || Check(true, false, 31)
            || Check(true, false, 40)
            || Check(true, true, 41)
            || Check(true, false, 42)
            || Check(true, false, 51)
            || !Check(true, false, 52)
        )
        {
            throw new Exception("eCW shutdown grace-period test failed.");
        }

        var staging = LauncherProfile.Staging with
        {
            EcwOrigin = "https://sandbox.eclinicalweb.com",
        };
        var target = new CdpTarget("attached", "page", "about:blank", null);
        if (
            !IsRelevant(target, staging, ["attached"])
            || IsRelevant(target with { Id = "other" }, staging, ["attached"])
            || IsRelevant(target with { Type = "iframe" }, staging, ["attached"])
            || !IsRelevant(target with { Id = "replacement", Url = staging.EcwUrl }, staging, [])
        )
        {
            throw new Exception("eCW target lifetime test failed.");
        }
    }
}
