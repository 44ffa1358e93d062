namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// Exact activity state of a settlement page, sampled in a plugin-owned MonoBehaviour Update.
/// This is page instance state, not Animator state and not text heuristics.
/// </summary>
public readonly struct PageProbe
{
    /// <summary>
    /// Optional flags default to a fresh, fully read probe: m_isActive read, not stale, not
    /// expired. Only the grace state and the sentinels below pass other values.
    /// </summary>
    public PageProbe(
        PagePresence presence,
        bool activeAndEnabled,
        bool activeInHierarchy,
        bool activeFlag,
        bool activeFlagRead = true,
        bool isStale = false,
        bool readFailureExpired = false)
    {
        Presence = presence;
        ActiveAndEnabled = activeAndEnabled;
        ActiveInHierarchy = activeInHierarchy;
        ActiveFlag = activeFlag;
        ActiveFlagRead = activeFlagRead;
        IsStale = isStale;
        ReadFailureExpired = readFailureExpired;
    }

    public PagePresence Presence { get; }
    public bool ActiveAndEnabled { get; }
    public bool ActiveInHierarchy { get; }
    public bool ActiveFlag { get; }
    public bool ActiveFlagRead { get; }
    public bool IsStale { get; }

    /// <summary>True only for a read failure beyond the short grace window.</summary>
    public bool ReadFailureExpired { get; }

    /// <summary>Presence fields were read, independently of the m_isActive flag read.</summary>
    public bool HasFlags =>
        Presence == PagePresence.Active || Presence == PagePresence.Inactive;

    /// <summary>
    /// Only Active counts as visible. A stale copy of an active probe still reads as visible, which
    /// lets a page survive a brief read failure.
    /// </summary>
    public bool Visible => Presence == PagePresence.Active;

    /// <summary>
    /// Keeps presence and flags and marks the copy stale. ReadFailureExpired falls back to false,
    /// because a stale copy is only handed out inside the grace window.
    /// </summary>
    public PageProbe AsStale() => new(
        Presence, ActiveAndEnabled, ActiveInHierarchy, ActiveFlag, ActiveFlagRead, true);

    /// <summary>
    /// The sentinels carry ActiveFlagRead=true from the default even though nothing was read, so
    /// only Presence tells them apart.
    /// </summary>
    public static PageProbe None { get; } = new(PagePresence.NoPage, false, false, false);

    public static PageProbe Failed { get; } = new(PagePresence.ReadFailed, false, false, false);

    /// <summary>A read failure that has outlived the grace window.</summary>
    public static PageProbe FailedExpired { get; } =
        new(PagePresence.ReadFailed, false, false, false, true, false, true);

    public static PageProbe Destroyed { get; } = new(PagePresence.Destroyed, false, false, false);
}
