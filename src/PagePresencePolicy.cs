namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// Interprets raw page probes. Stale last-known-good state is scoped to this MonoBehaviour
/// Update sampler; it must never become a Postfix/activity-lifecycle authority.
/// </summary>
public static class PagePresencePolicy
{
    /// <summary>
    /// How long a transient read failure may fall back to the last healthy state before it expires.
    /// </summary>
    public const float ReadFailureGraceSeconds = 1f;

    /// <summary>
    /// Only a destroyed page or an expired read failure clears. NoPage and a failure still inside
    /// the grace window leave the state in place.
    /// </summary>
    public static bool ShouldClear(PageProbe probe) =>
        probe.Presence == PagePresence.Destroyed
        || (probe.Presence == PagePresence.ReadFailed && probe.ReadFailureExpired);

    /// <summary>
    /// Only an inactive page is recoverable.
    /// </summary>
    public static bool IsRecoverable(PagePresence presence) =>
        presence == PagePresence.Inactive;

    /// <summary>
    /// Diagnostic labels only. Any enum value not listed maps to "unknown" instead of throwing.
    /// </summary>
    public static string Describe(PagePresence presence) => presence switch
    {
        PagePresence.Active => "active",
        PagePresence.Inactive => "inactive",
        PagePresence.ReadFailed => "page-read-failed",
        PagePresence.Destroyed => "page-gone",
        PagePresence.NoPage => "no-page",
        _ => "unknown",
    };
}
