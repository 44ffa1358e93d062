/*
 * Checks the plug-in's rule types on their own, without the engine or the host player. The rules
 * covered are the hold timer, the leave request and its confirmation, the master and page-presence
 * fallbacks, visibility and anchor choice, labels, native-hold percentages and milestones, the log
 * gate, patch counting, session revisions and guarded reads. Each test feeds chosen inputs,
 * including NaN, infinities, negatives, nulls and blank strings. It asserts both the result and
 * the state left behind, so the order of calls within a test matters.
 */
using System;
using SelroTra.ReturnToLobbyAnyway;
using Xunit;

namespace ReturnToLobbyAnyway.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// A single frame at 60 per second, used where only the flags a tick reports matter, not its
    /// length.
    /// </summary>
    private const float Frame = 1f / 60f;

    [Fact]
    public void HoldController_FiresOnceAfterTheRequiredTime_AndAnyGapRestarts()
    {
        // Trace for a one-second hold: 0.6 seconds, then a tick with the second flag false, resets
        // Progress to 0. Next, 0.6 is added, while NaN, infinity and -5 add nothing, so a further
        // 0.6 reaches 1.2 and fires with Progress clamped at 1. Another 5 seconds does not fire
        // again, and a false first flag resets Progress to 0.
        var hold = new HoldController(1f);
        Assert.False(hold.Tick(true, true, 0.6f));
        Assert.False(hold.Tick(true, false, Frame));
        Assert.Equal(0f, hold.Progress);

        Assert.False(hold.Tick(true, true, 0.6f));
        Assert.False(hold.Tick(true, true, float.NaN));
        Assert.False(hold.Tick(true, true, float.PositiveInfinity));
        Assert.False(hold.Tick(true, true, -5f));
        Assert.True(hold.Tick(true, true, 0.6f));
        Assert.Equal(1f, hold.Progress);
        Assert.False(hold.Tick(true, true, 5f));

        Assert.False(hold.Tick(false, true, Frame));
        Assert.Equal(0f, hold.Progress);
    }

    [Fact]
    public void ReturnRequestState_AcceptedLeaveWaits_ConfirmsOrTimesOut_OtherResultsRearm()
    {
        var request = new ReturnRequestState();
        // An accepted leave waits for confirmation. 2.9 seconds is inside the timeout, and 0.2
        // more makes 3.1, past it, so the request rearms and counts one failure.
        request.Complete(LeaveCallResult.Accepted);
        Assert.True(request.Pending);
        Assert.False(request.CanHold);
        Assert.True(request.ShouldDraw(true));
        Assert.False(request.TickPending(2.9f, LeaveConfirmationPolicy.TimeoutSeconds));
        Assert.True(request.TickPending(0.2f, LeaveConfirmationPolicy.TimeoutSeconds));
        Assert.True(request.CanHold);
        Assert.Equal(1, request.FailureCount);

        // NotReady and Threw rearm at once and each add a failure, taking the count from 1 to 3.
        request.Complete(LeaveCallResult.NotReady);
        request.Complete(LeaveCallResult.Threw);
        Assert.True(request.CanHold);
        Assert.Equal(3, request.FailureCount);

        // Once confirmed, the request is neither drawn nor holdable, and no amount of pending time
        // undoes that. Release rearms it but keeps the failure count, which only Reset clears.
        request.Complete(LeaveCallResult.Accepted);
        request.Confirm();
        Assert.False(request.ShouldDraw(true));
        Assert.False(request.CanHold);
        Assert.False(request.TickPending(10f, LeaveConfirmationPolicy.TimeoutSeconds));

        request.Release();
        Assert.True(request.CanHold);
        Assert.Equal(3, request.FailureCount);
        request.Reset();
        Assert.Equal(0, request.FailureCount);
    }

    [Fact]
    public void LeaveConfirmation_NeedsARealFall_OrAChangedKnownState()
    {
        // A fall of either flag from true to false confirms the leave, and so does a new state
        // name. An unchanged snapshot, an unknown after-snapshot, a null before-state or a blank
        // new state does not.
        var before = new LeaveSnapshot(true, true, "ExpeditionFail");
        Assert.True(LeaveConfirmationPolicy.IsConfirmed(before, new LeaveSnapshot(true, false, "ExpeditionFail")));
        Assert.True(LeaveConfirmationPolicy.IsConfirmed(before, new LeaveSnapshot(false, true, "ExpeditionFail")));
        Assert.True(LeaveConfirmationPolicy.IsConfirmed(before, new LeaveSnapshot(true, true, "Lobby")));
        Assert.False(LeaveConfirmationPolicy.IsConfirmed(before, before));
        Assert.False(LeaveConfirmationPolicy.IsConfirmed(before, new LeaveSnapshot(null, null, "unknown(read failed)")));
        Assert.False(LeaveConfirmationPolicy.IsConfirmed(new LeaveSnapshot(null, null, null!), before));
        Assert.False(LeaveConfirmationPolicy.StateChanged("A", " "));
        Assert.Equal("online=unknown inLobby=unknown state=unknown", LeaveSnapshot.Unknown.Describe());
    }

    [Fact]
    public void MasterState_AFailedReadKeepsTheLastTrustedRole_AndWithoutOneCountsAsGuest()
    {
        var master = new MasterState();
        // An Unknown read with no trusted history counts as guest. After a Master read, Unknown
        // keeps master; after a Guest read, it keeps guest. The three Unknown reads make
        // FailedReads 3.
        Assert.False(master.Observe(MasterReadResult.Unknown));
        Assert.Equal("unknown, no trusted history, treated as guest", master.DescribeFallback());

        Assert.True(master.Observe(MasterReadResult.Master));
        Assert.True(master.Observe(MasterReadResult.Unknown));
        Assert.Equal("unknown, keeping last trusted master", master.DescribeFallback());

        Assert.False(master.Observe(MasterReadResult.Guest));
        Assert.False(master.Observe(MasterReadResult.Unknown));
        Assert.Equal(3, master.FailedReads);
        // A fresh Guest read gives false, whatever the other two flags say.
        Assert.False(MasterVisibilityPolicy.TreatAsMaster(MasterReadResult.Guest, true, true));
    }

    [Fact]
    public void PageGrace_KeepsTheLastGoodStateForOneSecond_ThenExpiresAndClears()
    {
        // The times fit a one-second window counted from the first failure. A failure at 10.5 is
        // stale but visible, still at 11.5, and expired at 11.6, when the page may be cleared.
        var grace = new PageGraceState();
        var active = new PageProbe(PagePresence.Active, true, true, true);
        Assert.Equal(active, grace.Evaluate(1, active, 10f));

        PageProbe stale = grace.Evaluate(1, PageProbe.Failed, 10.5f);
        Assert.True(stale.Visible);
        Assert.True(stale.IsStale);
        Assert.True(grace.Evaluate(1, PageProbe.Failed, 11.5f).IsStale);
        Assert.False(PagePresencePolicy.ShouldClear(stale));

        PageProbe expired = grace.Evaluate(1, PageProbe.Failed, 11.6f);
        Assert.True(expired.ReadFailureExpired);
        Assert.True(PagePresencePolicy.ShouldClear(expired));

        // Another page starts with no memory, so a failure there is not covered by the old page.
        grace.Evaluate(1, active, 20f);
        PageProbe other = grace.Evaluate(2, PageProbe.Failed, 20.1f);
        Assert.False(other.IsStale);
        Assert.False(PagePresencePolicy.ShouldClear(other));

        // Destroyed clears at once. None does not clear, but it leaves no good state behind, so a
        // failure right after it is not stale.
        Assert.True(PagePresencePolicy.ShouldClear(grace.Evaluate(2, PageProbe.Destroyed, 20.2f)));
        Assert.False(PagePresencePolicy.ShouldClear(grace.Evaluate(2, PageProbe.None, 20.3f)));
        Assert.False(grace.Evaluate(2, PageProbe.Failed, 20.4f).IsStale);
    }

    [Fact]
    public void Visibility_ReportsTheFirstCauseThatHidesTheButton()
    {
        // Causes are checked in a fixed order: no page first, then the master flag, then a failed
        // read, destroyed, inactive and placement. Each line therefore reaches a different first
        // cause.
        Assert.Equal(HideCause.NoPage, VisibilityPolicy.Decide(true, PagePresence.NoPage, true));
        Assert.Equal(HideCause.MasterHidden, VisibilityPolicy.Decide(true, PagePresence.Active, true));
        Assert.Equal(HideCause.PageReadFailed, VisibilityPolicy.Decide(false, PagePresence.ReadFailed, true));
        Assert.Equal(HideCause.PageGone, VisibilityPolicy.Decide(false, PagePresence.Destroyed, true));
        Assert.Equal(HideCause.PageInactive, VisibilityPolicy.Decide(false, PagePresence.Inactive, true));
        Assert.Equal(HideCause.PlacementHidden, VisibilityPolicy.Decide(false, PagePresence.Active, false));
        Assert.Equal(HideCause.None, VisibilityPolicy.Decide(false, PagePresence.Active, true));
        // An absent page is expected and raises no warning. An empty detail is described as
        // unavailable.
        Assert.False(VisibilityPolicy.ShouldLogWarning(HideCause.NoPage));
        Assert.Equal("placement:unavailable", VisibilityPolicy.Describe(HideCause.PlacementHidden, ""));
    }

    [Fact]
    public void AnchorPolicy_ClassifiesWaitingCopy_AndKeepsItsPriority()
    {
        // Classify works on normalized text, so tags, line breaks, repeated spaces and case do not
        // matter. "Please wait" is only weak, while "Host" alone, a bare time and an over-long
        // text are none.
        Assert.Equal(WaitingCopyStrength.Strong, SettlementAnchorPolicy.Classify("<b>Waiting for\n the  Host</b>"));
        Assert.Equal(WaitingCopyStrength.Strong, SettlementAnchorPolicy.Classify("等待房主返回大厅"));
        Assert.Equal(WaitingCopyStrength.Weak, SettlementAnchorPolicy.Classify("Please wait"));
        Assert.Equal(WaitingCopyStrength.None, SettlementAnchorPolicy.Classify("Host"));
        Assert.Equal(WaitingCopyStrength.None, SettlementAnchorPolicy.Classify("wait 12:30"[4..]));
        Assert.Equal(WaitingCopyStrength.None, SettlementAnchorPolicy.Classify("wait " + new string('x', 240)));
        // Normalize drops whole tags and a trailing unclosed one, lowercases the text and
        // collapses whitespace.
        Assert.Equal("wait for host", SettlementAnchorPolicy.Normalize("<color=red>Wait\n  for</color> Host<i"));

        // ChooseAnchor takes the first true candidate in order. A true fifth argument sends it
        // straight to the native return button.
        Assert.Equal(AnchorCandidate.PageWaitingText, SettlementAnchorPolicy.ChooseAnchor(true, true, true, true));
        Assert.Equal(AnchorCandidate.ItemWaitingCopy, SettlementAnchorPolicy.ChooseAnchor(false, true, true, true));
        Assert.Equal(AnchorCandidate.PageWaitingTextSlot, SettlementAnchorPolicy.ChooseAnchor(false, false, true, true));
        Assert.Equal(AnchorCandidate.NativeReturnButton, SettlementAnchorPolicy.ChooseAnchor(false, false, false, true));
        Assert.Equal(AnchorCandidate.None, SettlementAnchorPolicy.ChooseAnchor(false, false, false, false));
        Assert.Equal(AnchorCandidate.NativeReturnButton, SettlementAnchorPolicy.ChooseAnchor(true, false, true, true, true));
    }

    [Fact]
    public void PlaceholderPolicy_MatchesOnlyAWholeKnownPlaceholder()
    {
        // Tags, surrounding and repeated spaces, and case are ignored, and the replacement is an
        // empty string. Any text around the placeholder stops the match and leaves the input
        // unchanged. Markup alone is not a placeholder.
        Assert.True(SettlementPlaceholderPolicy.TryGetReplacement(" <b>new   TEXT</b> ", out string replaced));
        Assert.Equal("", replaced);
        Assert.False(SettlementPlaceholderPolicy.TryGetReplacement("New Text here", out string kept));
        Assert.Equal("New Text here", kept);
        Assert.False(SettlementPlaceholderPolicy.IsPlaceholder("<b></b>"));
    }

    [Fact]
    public void ButtonText_OnlyTheFourEnglishSettingsGiveEnglish_AndThePercentIsClamped()
    {
        // English comes from "english", "en-gb", "en" and "en-us" once trimmed and lowercased.
        // "en-au" and a blank value give the default.
        Assert.True(ButtonTextPolicy.IsEnglish(" English "));
        Assert.True(ButtonTextPolicy.IsEnglish("EN-GB"));
        Assert.False(ButtonTextPolicy.IsEnglish("en-au"));
        Assert.False(ButtonTextPolicy.IsEnglish(" "));
        // The percent is clamped to 0 through 100. A false last argument gives the English label
        // even for "zh".
        Assert.Equal("HOLD TO LOBBY (100%)", ButtonTextPolicy.Label("en", 130, true));
        Assert.Equal("长按回大厅 (0%)", ButtonTextPolicy.Label("zh", -5, true));
        Assert.Equal("HOLD TO LOBBY (0%)", ButtonTextPolicy.Label("zh", 0, false));
        Assert.Equal("LEAVING LOBBY…", ButtonTextPolicy.PendingLabel("en-us", true));
    }

    [Fact]
    public void NativeHold_PercentsReasonsAndMilestones()
    {
        // 0.125 rounds to 13, so halves are not rounded to even. NaN and infinity give 0, and
        // values over 1 give 100.
        Assert.Equal(13, NativeHoldPolicy.Percent(0.125f));
        Assert.Equal(0, NativeHoldPolicy.Percent(float.NaN));
        Assert.Equal(0, NativeHoldPolicy.Percent(float.PositiveInfinity));
        Assert.Equal(100, NativeHoldPolicy.Percent(1.2f));

        // Reasons follow a fixed priority: a pending leave first, ineligibility next, then the
        // pointer leaving, and release last.
        Assert.Equal("pending-leave", NativeHoldPolicy.CancelReason(false, true, true, true));
        Assert.Equal("not-eligible", NativeHoldPolicy.CancelReason(false, false, true, true));
        Assert.Equal("pointer-left", NativeHoldPolicy.CancelReason(true, false, false, false));
        Assert.Equal("released", NativeHoldPolicy.CancelReason(true, false, true, false));
        Assert.True(NativeHoldPolicy.ShouldCancel(true, true, false));

        // The result is the highest milestone passed by the step, among the 25, 50 and 75 seen
        // here. 20 to 60 gives 50, and 10 to 80 gives 75. Reaching 25 from -1 counts, but starting
        // at 50 does not cross it again.
        Assert.Equal(50, NativeHoldPolicy.CrossedMilestone(20, 60));
        Assert.Equal(0, NativeHoldPolicy.CrossedMilestone(50, 60));
        Assert.Equal(75, NativeHoldPolicy.CrossedMilestone(10, 80));
        Assert.Equal(25, NativeHoldPolicy.CrossedMilestone(-1, 25));
    }

    [Fact]
    public void DiagnosticGate_EmitsEachSignatureOnce_WithinItsBudget_ThenOneNotice()
    {
        // With a budget of two signatures, an empty signature never emits and a repeat never
        // emits. A third distinct one is dropped and marks the gate suppressed, and its notice is
        // taken only once. A gate built with zeros still lets one signature through and is then
        // exhausted.
        var gate = new DiagnosticGate(2, 64);
        Assert.False(gate.ShouldEmit(""));
        Assert.True(gate.ShouldEmit("a"));
        Assert.False(gate.ShouldEmit("a"));
        Assert.False(gate.TakeSuppressionNotice());
        Assert.True(gate.ShouldEmit("b"));
        Assert.False(gate.ShouldEmit("c"));
        Assert.True(gate.Suppressed);
        Assert.True(gate.TakeSuppressionNotice());
        Assert.False(gate.TakeSuppressionNotice());

        var smallest = new DiagnosticGate(0, 0);
        Assert.True(smallest.ShouldEmit("only"));
        Assert.True(smallest.Exhausted);
    }

    [Fact]
    public void OwnedPatchCount_CountsOnlyThisOwnersPatches()
    {
        // Only exact, case-sensitive matches count, so two of the four owners match. A null list
        // or an empty owner gives 0.
        string[] owners = { "PribeFen.ReturnToLobbyAnyway", "other", "pribefen.returntolobbyanyway", "PribeFen.ReturnToLobbyAnyway" };
        Assert.Equal(2, OwnedPatchCountPolicy.Count(owners, o => o, "PribeFen.ReturnToLobbyAnyway"));
        Assert.Equal(0, OwnedPatchCountPolicy.Count<string>(null!, o => o, "PribeFen.ReturnToLobbyAnyway"));
        Assert.Equal(0, OwnedPatchCountPolicy.Count(owners, o => o, ""));
    }

    [Fact]
    public void SettlementSession_APageChangeIsARevision_AnAnchorChangeIsNot()
    {
        var session = new SettlementSession();
        // The first page counts as a revision. The same page with a new anchor only adds to
        // AnchorChanges. A new page with the same anchor raises PageRevision to 2 without another
        // anchor change.
        Assert.True(session.Observe(1, 10));
        Assert.False(session.Observe(1, 10));
        Assert.False(session.Observe(1, 11));
        Assert.Equal(1, session.AnchorChanges);
        Assert.True(session.Observe(2, 11));
        Assert.Equal(2, session.PageRevision);
        Assert.Equal(1, session.AnchorChanges);
    }

    [Fact]
    public void PageProbeRead_AThrowingOrMissingReadIsReportedNotThrown()
    {
        // A read that throws returns false with the flag set to false. A null read is reported the
        // same way rather than thrown.
        Assert.True(PageProbeReadPolicy.TryReadActiveFlag(() => true, out bool value));
        Assert.True(value);
        Assert.False(PageProbeReadPolicy.TryReadActiveFlag(() => throw new InvalidOperationException(), out value));
        Assert.False(value);
        Assert.False(PageProbeReadPolicy.TryReadActiveFlag(null!, out value));
    }
}
