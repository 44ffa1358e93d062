/*
 * Turns each Update of the native fail or success settlement page into a SettlementObservation. It
 * reads the page's activity fields defensively, picks a text to anchor the label to and the native
 * action row, then stores the result as Current, feeds the page and anchor ids to the session, and
 * logs a deduplicated diagnostic line. A separate sampler path reads Current through ProbeCurrent,
 * which adds a cleared-page block and the grace window on top of a raw probe. Native reads are
 * wrapped so that an exception degrades to a default value or a failure state rather than escaping
 * into a Harmony postfix.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using CellMenu;

namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// A point-in-time read of the native settlement page's state, reduced to plain values.
/// </summary>
internal sealed class SettlementObservation
{
    internal CM_PageBase? Page;
    internal TextMeshPro? Anchor;

    /// <summary>
    /// Native action row of the page (its return or leave button).
    /// </summary>
    internal CM_Item? SourceItem;

    /// <summary>Unity isActiveAndEnabled, sampled per observation.</summary>
    internal bool ActiveAndEnabled;
    /// <summary>
    /// Raw reads of gameObject.activeInHierarchy, the m_isActive flag and the m_allItems length.
    /// Each falls back to false or 0 when its read throws.
    /// </summary>
    internal bool ActiveInHierarchy;
    internal bool ActiveFlag;
    internal int ItemCount;
    /// <summary>
    /// Names the chosen anchor candidate, or anchor-read-failed when resolving it threw.
    /// </summary>
    internal string AnchorSource = "none";

    /// <summary>Names the source row field, with a suffix when it was null or could not be read.</summary>
    internal string SourceLabel = "none";

    /// <summary>
    /// Why the placement should not be trusted this frame, empty when it can be.
    /// </summary>
    internal string HideReason = "";

    /// <summary>True while a page is present and no hide reason applies.</summary>
    internal bool PageVisible => Page != null && HideReason.Length == 0;

    /// <summary>
    /// The page copy targeted with an exact, self-owned placeholder has been cleared for this read.
    /// Diagnostic only: layout decisions stay owned by <see cref="SourceItem"/>.
    /// </summary>
    internal bool PlaceholderSuppressed;

    /// <summary>
    /// Diagnostic page identity. It is not the visibility authority.
    /// </summary>
    internal string PageLabel = "none";

    /// <summary>
    /// Free-form diagnostic text that anchor resolution, placeholder handling and source-row lookup
    /// append to. It only reaches the log.
    /// </summary>
    internal string Detail = "";

    /// <summary>
    /// Carries no page, so PageVisible is false and every other field keeps its default.
    /// </summary>
    internal static SettlementObservation Empty(string reason) => new() { HideReason = reason };
}

internal static class SettlementPageTracker
{
    /// <summary>
    /// Separate budgets: page observation lines may log up to 16 times across 64 distinct keys, and
    /// placeholder messages up to 4 times across 8.
    /// </summary>
    private static readonly DiagnosticGate PageGate = new(16, 64);
    private static readonly SettlementSession Session = new();
    private static readonly PageGraceState PageGrace = new();
    private static readonly DiagnosticGate PlaceholderGate = new(4, 8);

    /// <summary>
    /// Identity of the last page and text pair whose copy was a placeholder, so that text can still
    /// be recognised after it has been emptied.
    /// </summary>
    private static int placeholderPageId;
    private static int placeholderTextId;
    /// <summary>
    /// Instance id of the page that Clear removed. While it is nonzero, ProbeCurrent reports that
    /// page as failed instead of probing it.
    /// </summary>
    private static int clearedPageId;

    internal static SettlementObservation Current { get; private set; } =
        SettlementObservation.Empty("not-observed");

    internal static int PageRevision => Session.PageRevision;
    internal static int AnchorChanges => Session.AnchorChanges;

    /// <summary>
    /// Both overloads follow the same order: release a stale cleared-page block, read the base
    /// fields, resolve the anchor and source row only when the page reads as visible, then publish.
    /// </summary>
    internal static void Observe(CM_PageExpeditionFail page)
    {
        NoteObservedPage(page);
        var observation = Blank(page);
        if (observation.PageVisible)
        {
            observation.Anchor = ResolveFailAnchor(page, observation, out var source);
            observation.AnchorSource = source;
            observation.SourceItem = ResolveSourceItem(page, "m_btnGoToLobby", observation);
        }
        Apply(observation);
    }

    /// <summary>
    /// The success page has no page-level return text, so only item texts or the leave button can
    /// anchor.
    /// </summary>
    internal static void Observe(CM_PageExpeditionSuccess page)
    {
        NoteObservedPage(page);
        var observation = Blank(page);
        if (observation.PageVisible)
        {
            observation.Anchor = ResolveSuccessAnchor(page, observation, out var source);
            observation.AnchorSource = source;
            observation.SourceItem = ResolveSourceItem(page, "m_btnLeaveExpedition", observation);
        }
        Apply(observation);
    }

    internal static void Clear()
    {
        // Remember the cleared page so the sampler treats it as failed until a different page is observed.
        var cleared = Current?.Page is null ? 0 : IdOf(Current.Page);
        // Resetting grace means the next sample cannot fall back to the cleared page's last
        // healthy probe.
        PageGrace.Reset();
        // An id of 0 (no page or an unreadable id) leaves any earlier block in place.
        if (cleared != 0)
            clearedPageId = cleared;
        Apply(SettlementObservation.Empty("cleared"));
    }

    /// <summary>
    /// Visible only for Active presence; Failed, Destroyed and NoPage all read as not visible.
    /// </summary>
    internal static bool IsPageVisible(CM_PageBase? page) =>
        Probe(page).Visible;

    /// <summary>
    /// Reads exact instance presence every time. <c>activeAndEnabled</c> and
    /// <c>activeInHierarchy</c> together answer whether the page is visibly active;
    /// the internal <c>m_isActive</c> flag is a second independent native field.
    /// </summary>
    internal static PageProbe Probe(CM_PageBase? page)
    {
        if (page is null)
            return PageProbe.None;

        // The outer structure matters: a failed isActiveAndEnabled read must not become a default
        // false and then skip the independent m_isActive read below.
        if (!TryProbePresence(page, out var presence, out var activeAndEnabled, out var activeInHierarchy))
            return PageProbe.Failed;

        // A failed flag read still returns the presence result, with ActiveFlagRead false and
        // ActiveFlag false.
        var activeFlagRead = TryReadActiveFlag(page, out var activeFlag);
        return new PageProbe(presence, activeAndEnabled, activeInHierarchy, activeFlag, activeFlagRead);
    }

    /// <summary>
    /// Samples the current page plus monotonic grace state. This is the only probe entry used by the
    /// long-lived MonoBehaviour update path, so transient native read exceptions cannot affect
    /// Harmony after-callback execution.
    /// </summary>
    internal static PageProbe ProbeCurrent(float now)
    {
        // An id of 0 means no page or an unreadable id. The cleared-page check is then skipped and
        // the raw probe runs, giving NoPage for a null page.
        var page = Current?.Page;
        var id = IdOf(page);
        if (id != 0)
        {
            // Seeing a different page lifts the block. The same page stays Failed with no native
            // read and without passing through the grace state, so it never carries
            // ReadFailureExpired and ShouldClear does not act on it.
            if (clearedPageId != 0 && id != clearedPageId)
                clearedPageId = 0;
            if (id == clearedPageId)
                return PageProbe.Failed;
        }

        var probe = Probe(page);
        // The grace state is keyed by this id, so switching pages discards the earlier page's
        // memory.
        return PageGrace.Evaluate(id, probe, now);
    }

    /// <summary>
    /// Same release rule as ProbeCurrent, applied on the postfix path so that a new settlement page
    /// is not blocked by an earlier Clear.
    /// </summary>
    private static void NoteObservedPage(CM_PageBase page)
    {
        var id = IdOf(page);
        if (id != 0 && clearedPageId != 0 && id != clearedPageId)
            clearedPageId = 0;
    }

    private static bool TryProbePresence(CM_PageBase page, out PagePresence presence,
        out bool activeAndEnabled, out bool activeInHierarchy)
    {
        presence = PagePresence.NoPage;
        activeAndEnabled = false;
        activeInHierarchy = false;
        try
        {
            // A zero native pointer means the managed wrapper outlived its object. It is reported
            // as Destroyed, which ShouldClear acts on immediately.
            if (page.Pointer == System.IntPtr.Zero)
            {
                presence = PagePresence.Destroyed;
                return true;
            }

            activeAndEnabled = page.isActiveAndEnabled;
            var obj = page.gameObject;
            // Unity's == also reports a destroyed object as null, so either case counts as
            // Destroyed.
            if (obj == null)
            {
                presence = PagePresence.Destroyed;
                return true;
            }
            activeInHierarchy = obj.activeInHierarchy;
            // Active needs both reads to be true. For example, an enabled component under an
            // inactive parent gives Inactive, the only presence IsRecoverable accepts.
            presence = activeAndEnabled && activeInHierarchy
                ? PagePresence.Active
                : PagePresence.Inactive;
            return true;
        }
        catch (System.Exception)
        {
            // Presence is unknown after any exception; Probe turns this into Failed, which the
            // grace state may bridge.
            return false;
        }
    }

    private static bool TryReadActiveFlag(CM_PageBase page, out bool value)
    {
        value = false;
        try
        {
            // Kept independent: if isActiveAndEnabled throws, a healthy m_isActive=false/true can
            // still distinguish inactive/active instead of becoming a dangling read failure.
            value = page.m_isActive;
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Same as <see cref="IsPageVisible"/>; a page that cannot be read counts as not visible.
    /// </summary>
    internal static bool IsPageVisibleSafe(CM_PageBase? page) =>
        Probe(page).Visible;

    /// <summary>
    /// These Safe readers fill the diagnostic fields in Blank. A throw yields 0 or false, and a
    /// false activity read makes Blank mark the page inactive.
    /// </summary>
    private static int SafeItemCount(CM_PageBase page)
    {
        try
        {
            var items = page.m_allItems;
            return items is null ? 0 : items.Length;
        }
        catch (System.Exception) { return 0; }
    }


    private static bool SafeActiveAndEnabled(CM_PageBase page)
    {
        try { return page.isActiveAndEnabled; }
        catch (System.Exception) { return false; }
    }

    private static bool SafeActiveInHierarchy(CM_PageBase page)
    {
        // The null check on gameObject comes first, so a missing object reads false instead of
        // throwing.
        try { return page.gameObject != null && page.gameObject.activeInHierarchy; }
        catch (System.Exception) { return false; }
    }

    private static bool SafeActiveFlag(CM_PageBase page)
    {
        try { return page.m_isActive; }
        catch (System.Exception) { return false; }
    }

    /// <summary>
    /// Only an existing text whose object is active in the hierarchy can anchor; a throwing read
    /// counts as unusable.
    /// </summary>
    internal static bool IsAnchorUsable(TextMeshPro? text)
    {
        if (text == null)
            return false;
        try
        {
            return text.gameObject != null && text.gameObject.activeInHierarchy;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Also rejects a text whose current copy is a placeholder, so item scans can never pick one.
    /// </summary>
    internal static bool IsUsableAnchorText(TextMeshPro? text) =>
        IsAnchorUsable(text) && !SettlementPlaceholderPolicy.IsPlaceholder(SafeText(text));

    /// <summary>
    /// Only one pair is remembered, and a later placeholder replaces it. Ids of 0 are ignored so
    /// that an unreadable object never matches later.
    /// </summary>
    private static void RememberPlaceholderPageText(CM_PageBase page, TextMeshPro text)
    {
        var pageId = IdOf(page);
        var textId = IdOf(text);
        if (pageId == 0 || textId == 0)
            return;
        placeholderPageId = pageId;
        placeholderTextId = textId;
    }

    /// <summary>
    /// Lets the fail page recognise its own text slot after the copy was emptied, because the empty
    /// string alone no longer shows it held a placeholder.
    /// </summary>
    private static bool IsKnownPlaceholderPageText(CM_PageBase page, TextMeshPro text)
    {
        var pageId = IdOf(page);
        var textId = IdOf(text);
        return pageId != 0 && textId != 0 && pageId == placeholderPageId && textId == placeholderTextId;
    }

    /// <summary>
    /// Rewrites the text only when the policy recognises the copy and supplies a replacement.
    /// Otherwise the copy stays, but the text remains excluded as an anchor.
    /// </summary>
    private static void SuppressPlaceholderCopy(TextMeshPro text, string current, SettlementObservation observation)
    {
        if (text == null || !SettlementPlaceholderPolicy.IsPlaceholder(current))
            return;

        try
        {
            if (!SettlementPlaceholderPolicy.TryGetReplacement(current, out var replacement))
                return;

            // Only the exact observed copy is rewritten; the TextMeshPro type and the native source
            // row are left untouched.
            text.SetText(replacement, true);
            observation.PlaceholderSuppressed = true;
            observation.Detail += " placeholder-cleared";
            // Keyed by the exact copy, so each distinct placeholder is logged at most once, within
            // the gate's budget.
            if (PlaceholderGate.ShouldEmit("cleared:" + current))
            {
                Plugin.Logger?.LogInfo(
                    "[DIAG] cleared an exact TMP placeholder on the settlement page: \""
                    + Trim(current, 48) + "\" -> empty copy.");
            }
        }
        catch (System.Exception ex)
        {
            // Text ownership is best effort. The shared placeholder policy still excludes the text
            // as an anchor.
            observation.Detail += " placeholder-write-failed:" + Trim(ex.Message, 32);
            // Keyed by exception type, so repeated failures of the same kind log once.
            if (PlaceholderGate.ShouldEmit("failed:" + ex.GetType().Name))
            {
                Plugin.Logger?.LogWarning(
                    "[DIAG] the exact TMP placeholder could not be cleared (" + Trim(ex.Message, 48)
                    + "); it stays excluded as a placement anchor.");
            }
        }
    }

    /// <summary>Diagnostic only; not a layout or injection authority.</summary>
    internal static string DescribeVisibleTexts(CM_PageBase page, int limit)
    {
        // Quotes up to limit non-blank item texts in item order, each cut to 40 characters. A read
        // error is appended inside the brackets after any texts already written. Example: with
        // limit 2 and texts A, B, C the result is ["A","B"], and a limit of 0 gives [].
        if (page == null)
            return "[]";
        var sb = new System.Text.StringBuilder("[");
        var written = 0;
        try
        {
            var allItems = page.m_allItems;
            if (allItems is not null)
            {
                for (var i = 0; i < allItems.Length && written < limit; i++)
                {
                    // Null entries and items that are not CM_Item are skipped.
                    var item = allItems[i]?.TryCast<CM_Item>();
                    if (item == null)
                        continue;
                    var texts = item.GetTexts();
                    if (texts is null)
                        continue;
                    for (var j = 0; j < texts.Length && written < limit; j++)
                    {
                        var t = texts[j];
                        var value = SafeText(t);
                        if (t == null || string.IsNullOrWhiteSpace(value))
                            continue;
                        if (written > 0)
                            sb.Append(',');
                        sb.Append('"').Append(Trim(value, 40)).Append('"');
                        written++;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            sb.Append("read-error:").Append(Trim(ex.Message, 40));
        }
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// A null text, a null value or a throwing read all give an empty string, so callers can test
    /// for emptiness without their own error handling.
    /// </summary>
    internal static string SafeText(TextMeshPro? text)
    {
        if (text == null)
            return "";
        try { return text.text ?? ""; }
        catch (System.Exception) { return ""; }
    }

    /// <summary>
    /// Line breaks become spaces so each value stays on one log line. Longer values are cut to max
    /// characters plus an ellipsis: max 5 on "abcdefgh" gives "abcde...".
    /// </summary>
    internal static string Trim(string? value, int max)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        var normalized = value!.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return normalized.Length <= max ? normalized : normalized[..max] + "...";
    }

    /// <summary>
    /// The base fields are read every time, even for a hidden page, so the log key reflects them.
    /// The m_isActive flag is logged but never affects HideReason.
    /// </summary>
    private static SettlementObservation Blank(CM_PageBase? page)
    {
        var observation = new SettlementObservation();
        if (page == null)
        {
            observation.HideReason = "no-page";
            return observation;
        }

        observation.Page = page;
        observation.PageLabel = page.GetType().Name + "#" + IdOf(page);
        observation.ActiveAndEnabled = SafeActiveAndEnabled(page);
        observation.ActiveInHierarchy = SafeActiveInHierarchy(page);
        observation.ActiveFlag = SafeActiveFlag(page);
        observation.ItemCount = SafeItemCount(page);
        if (!observation.ActiveAndEnabled || !observation.ActiveInHierarchy)
            observation.HideReason = "page-inactive";
        return observation;
    }

    /// <summary>
    /// The page's own return text is preferred. A placeholder in it is remembered, cleared and then
    /// treated as empty so it cannot pass as real copy, while pageTextCandidateKnownPlaceholder
    /// still lets ChooseAnchor reserve that slot.
    /// </summary>
    private static TextMeshPro? ResolveFailAnchor(
        CM_PageExpeditionFail page, SettlementObservation observation, out string source)
    {
        source = SettlementAnchorPolicy.Describe(AnchorCandidate.None);
        try
        {
            var pageText = page.m_returnToLobby_text;
            var returnText = SafeText(pageText);
            observation.Detail = "returnToLobbyText=\"" + Trim(returnText, 48) + "\"";
            var pageTextIsPlaceholder = SettlementPlaceholderPolicy.IsPlaceholder(returnText);
            // An emptied text counts as a known placeholder only when it is the same page and text
            // instance remembered earlier.
            var pageTextCandidateKnownPlaceholder = pageTextIsPlaceholder
                || (returnText.Length == 0 && IsKnownPlaceholderPageText(page, pageText));
            if (pageTextIsPlaceholder)
            {
                RememberPlaceholderPageText(page, pageText);
                SuppressPlaceholderCopy(pageText, returnText, observation);
                returnText = "";
            }

            var waitingText = FindWaitingText(page);
            var goToLobbyText = FirstItemText(page.m_btnGoToLobby);
            var candidate = SettlementAnchorPolicy.ChooseAnchor(
                IsAnchorUsable(pageText) && !string.IsNullOrWhiteSpace(returnText),
                waitingText != null,
                IsAnchorUsable(pageText),
                goToLobbyText != null,
                pageTextCandidateKnownPlaceholder);
            // The PageWaitingText case is labelled by the copy it holds, so the log shows whether
            // the return text was waiting copy or ordinary return copy.
            source = candidate == AnchorCandidate.PageWaitingText
                ? (SettlementAnchorPolicy.IsWaitingCopy(returnText)
                    ? "page-waiting-text" : "page-return-text")
                : SettlementAnchorPolicy.Describe(candidate);

            switch (candidate)
            {
                case AnchorCandidate.PageWaitingText:
                    return pageText;

                case AnchorCandidate.ItemWaitingCopy:
                    return waitingText;

                case AnchorCandidate.PageWaitingTextSlot:
                    // Known placeholder slot that was cleared: keep reserving its own slot on this page.
                    return pageText;

                case AnchorCandidate.NativeReturnButton:
                    // The page text is unusable; anchor to the native return button's visible row.
                    return goToLobbyText;

                default:
                    observation.Detail += " anchor=none";
                    return null;
            }
        }
        catch (System.Exception ex)
        {
            // Any native read failure drops the anchor for this frame; Detail keeps whatever was
            // read before the throw.
            source = "anchor-read-failed";
            observation.Detail = observation.Detail + " anchor-read-failed:" + Trim(ex.Message, 40);
            return null;
        }
    }

    /// <summary>
    /// The success page offers no page-level text, so the first and third arguments are false and
    /// only item waiting copy or the leave button's text can be chosen.
    /// </summary>
    private static TextMeshPro? ResolveSuccessAnchor(
        CM_PageExpeditionSuccess page, SettlementObservation observation, out string source)
    {
        source = SettlementAnchorPolicy.Describe(AnchorCandidate.None);
        try
        {
            var waitingText = FindWaitingText(page);
            var leaveText = FirstItemText(page.m_btnLeaveExpedition);
            var candidate = SettlementAnchorPolicy.ChooseAnchor(
                false, waitingText != null, false, leaveText != null);
            source = SettlementAnchorPolicy.Describe(candidate);
            switch (candidate)
            {
                case AnchorCandidate.ItemWaitingCopy:
                    return waitingText;
                case AnchorCandidate.NativeReturnButton:
                    return leaveText;
                default:
                    observation.Detail += " anchor=none";
                    return null;
            }
        }
        catch (System.Exception ex)
        {
            source = "anchor-read-failed";
            observation.Detail = observation.Detail + " anchor-read-failed:" + Trim(ex.Message, 40);
            return null;
        }
    }

    /// <summary>
    /// Scans every item text in order and skips unusable or placeholder texts before classifying. A
    /// Strong match returns at once; otherwise the first Weak match is returned, or null when there
    /// is none.
    /// </summary>
    private static TextMeshPro? FindWaitingText(CM_PageBase page)
    {
        // No try here: a throw reaches the caller's anchor-read-failed handler.
        var allItems = page.m_allItems;
        if (allItems is null)
            return null;
        TextMeshPro? fallback = null;

        for (var i = 0; i < allItems.Length; i++)
        {
            var item = allItems[i]?.TryCast<CM_Item>();
            if (item == null)
                continue;
            var texts = item.GetTexts();
            if (texts is null)
                continue;
            for (var j = 0; j < texts.Length; j++)
            {
                var candidate = texts[j];
                if (!IsUsableAnchorText(candidate))
                    continue;

                // A strong waiting copy wins at once; the first weak one is kept as a fallback.
                var strength = SettlementAnchorPolicy.Classify(SafeText(candidate));
                if (strength == WaitingCopyStrength.Strong)
                    return candidate;
                if (strength == WaitingCopyStrength.Weak && fallback == null)
                    fallback = candidate;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Returns the first active, non-placeholder, non-blank text of the row, or null.
    /// </summary>
    private static TextMeshPro? FirstItemText(CM_Item? item)
    {
        if (item == null)
            return null;
        Il2CppReferenceArray<TextMeshPro> texts = item.GetTexts();
        if (texts is null)
            return null;

        for (var i = 0; i < texts.Length; i++)
        {
            var text = texts[i];
            if (IsUsableAnchorText(text) && !string.IsNullOrWhiteSpace(SafeText(text)))
                return text;
        }
        return null;
    }

    /// <summary>
    /// The field is chosen by the page's runtime type; name only labels the diagnostic. A page of
    /// neither type yields null with the (null) suffix.
    /// </summary>
    private static CM_Item? ResolveSourceItem(
        CM_PageBase page, string name, SettlementObservation observation)
    {
        try
        {
            observation.SourceLabel = name;

            CM_Item? item = null;
            if (page is CM_PageExpeditionFail fail)
                item = fail.m_btnGoToLobby;
            else if (page is CM_PageExpeditionSuccess success)
                item = success.m_btnLeaveExpedition;

            // Record the real row whether or not it was readable: an unavailable source row is a
            // genuine unanchorable case, and a null read must read as exactly that in the diagnostic.
            if (item == null)
                observation.SourceLabel = name + "(null)";
            return item;
        }
        catch (System.Exception ex)
        {
            observation.SourceLabel = name + "-read-failed";
            observation.Detail = observation.Detail + " " + name + "-read-failed:" + Trim(ex.Message, 32);
            return null;
        }
    }

    private static void Apply(SettlementObservation next)
    {
        // Current is replaced before the session and the log see it, so both agree with any reader
        // of Current for this frame.
        Current = next;
        Session.Observe(IdOf(next.Page), IdOf(next.Anchor));

        EmitPageObservation(next);
    }

    /// <summary>
    /// 0 stands for no object or an unreadable id, and the id checks in this class treat 0 as
    /// having no identity.
    /// </summary>
    private static int IdOf(UnityEngine.Object? value)
    {
        if (value == null)
            return 0;
        try
        {
            return value.GetInstanceID();
        }
        catch (System.Exception)
        {
            return 0;
        }
    }

    private static void EmitPageObservation(SettlementObservation observation)
    {
        // Once the budget is spent, the key is not built at all, which avoids string work on every
        // frame.
        if (!PageGate.CanEmit)
            return;

        // Live-read state fields are part of the dedupe key, so a state change is logged again
        // instead of being suppressed by the page and anchor ids alone.
        var state = ReturnLobbyButton.StateName();
        // Detail and SourceLabel are left out of the key, so a change only in those fields does
        // not produce a new line.
        var key = observation.PageLabel + "|" + observation.ActiveAndEnabled
            + "|" + observation.ActiveInHierarchy + "|" + observation.ActiveFlag
            + "|" + observation.ItemCount + "|" + observation.AnchorSource
            + "|" + observation.HideReason + "|" + observation.PlaceholderSuppressed
            + "|" + state;
        if (!PageGate.ShouldEmit(key))
            return;

        var sb = new System.Text.StringBuilder("[DIAG] settlement page observed: ");
        sb.Append(observation.PageLabel)
          .Append(" activeAndEnabled=").Append(observation.ActiveAndEnabled)
          .Append(" activeInHierarchy=").Append(observation.ActiveInHierarchy)
          .Append(" m_isActive=").Append(observation.ActiveFlag)
          .Append(" items=").Append(observation.ItemCount)
          .Append(" anchor=").Append(observation.AnchorSource)
          .Append(" source=").Append(observation.SourceLabel)
          .Append(" state=").Append(state)
          .Append(" online=").Append(ReturnLobbyButton.IsOnline())
          .Append(" master=").Append(ReturnLobbyButton.IsMaster());
        // The reason and detail appear only when non-empty, which keeps visible-page lines short.
        if (observation.HideReason.Length > 0)
            sb.Append(" reason=").Append(observation.HideReason);
        if (observation.Detail.Length > 0)
            sb.Append(' ').Append(observation.Detail);
        Plugin.Logger?.LogInfo(sb.ToString());
    }
}
