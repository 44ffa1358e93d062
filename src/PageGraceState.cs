/*
 * Smooths page probes for one page instance at a time. A healthy or gone reading passes straight
 * through and updates memory, while a read failure falls back to the last healthy probe, marked
 * stale, for up to the grace window. After the window the failure is reported as expired, which
 * the presence policy treats as grounds to clear. A probe for a different instance id wipes all
 * memory first.
 */
namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// Bounded monotonic-time memory for transient Unity exceptions. Owned by the adapter sampler,
/// never by Harmony original/postfix callbacks.
/// </summary>
public sealed class PageGraceState
{
    private int pageId;
    private bool hasPage;
    private bool hasLastGood;
    private PageProbe lastGood;
    private bool failing;
    private float failureSince;

    public PageProbe Evaluate(int pageInstanceId, PageProbe raw, float now)
    {
        // A new instance id drops the old page's last-good probe, so a failure on the new page can
        // never borrow the previous page's state.
        if (!hasPage || pageId != pageInstanceId)
        {
            pageId = pageInstanceId;
            hasPage = true;
            hasLastGood = false;
            lastGood = default;
            failing = false;
            failureSince = 0f;
        }

        switch (raw.Presence)
        {
            case PagePresence.Active:
            case PagePresence.Inactive:
                lastGood = raw;
                hasLastGood = true;
                failing = false;
                failureSince = 0f;
                return raw;
            // A missing or destroyed page is final, so there is nothing to fall back to on a later
            // failure.
            case PagePresence.NoPage:
            case PagePresence.Destroyed:
                hasLastGood = false;
                failing = false;
                failureSince = 0f;
                return raw;
            case PagePresence.ReadFailed:
                // Only the first failure in a run records its start, so the window is measured
                // from when failures began and not from each sample. Example with a 1-second
                // window: failures at 10.0, 10.5 and 11.2 give elapsed 0, 0.5 and 1.2, so the
                // first two return the stale last-good probe and the third returns FailedExpired.
                if (!failing)
                {
                    failing = true;
                    failureSince = now;
                }
                float elapsed = now - failureSince;
                if (hasLastGood && elapsed <= PagePresencePolicy.ReadFailureGraceSeconds)
                    return lastGood.AsStale();
                // Without a last-good probe, a failure inside the window is a plain Failed and not
                // yet expired.
                return elapsed > PagePresencePolicy.ReadFailureGraceSeconds
                    ? PageProbe.FailedExpired
                    : PageProbe.Failed;
            default:
                return raw;
        }
    }

    /// <summary>
    /// The page is forgotten as well, so the next Evaluate starts fresh even for the same id.
    /// </summary>
    public void Reset()
    {
        hasPage = false;
        hasLastGood = false;
        lastGood = default;
        failing = false;
        failureSince = 0f;
    }
}
