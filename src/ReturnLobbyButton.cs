/*
 * Puts a hold-to-leave button on the settlement page by cloning one of the page's own CM_Item
 * buttons and running it from Update each frame. Update reads the SettlementPageTracker
 * observation and probe and the master read, then decides whether the button may show. If it may,
 * Update also settles a pending leave or drives the clone through DriveButton. DriveButton
 * hit-tests the cursor, reads the page's main button and feeds the HoldController. When a hold
 * completes, DriveButton snapshots SNet state and calls LeaveLobby once. Later frames confirm that
 * call with LeaveConfirmationPolicy or let it time out. A new page revision destroys the clone and
 * resets both the hold and the request, and every log line is first offered to a static
 * DiagnosticGate under a signature string.
 */
using System;
using CellMenu;
using SNetwork;
using UnityEngine;

namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// A clone of the settlement page's own CM_Item. The clone's inherited press wiring is cleared,
/// OnBtnPressCallback is pointed at our own, and holding the button leaves the lobby through
/// SNetwork.SNet.Lobbies.LeaveLobby().
/// </summary>
public sealed partial class ReturnLobbyButton : MonoBehaviour
{
    /// <summary>
    /// Passed to the HoldController, so the main button must be held over the clone for one second
    /// of unscaled time before the leave call fires.
    /// </summary>
    private const float HoldSeconds = 1f;
    /// <summary>
    /// EmitSample runs on the first five driven frames after a clone is created, because
    /// sampledFrames is zeroed on every create and destroy.
    /// </summary>
    private const int SampleFrames = 5;
    /// <summary>
    /// Added to the clone's localPosition, so the clone sits 70 units below the source button in
    /// the shared parent's local space.
    /// </summary>
    private static readonly Vector3 CloneOffset = new(0f, -70f, 0f);
    /// <summary>
    /// The gates are static, so all component instances share them, and each topic has its own
    /// gate. Report checks CanEmit on VisibilityGate and logs one notice once that gate stops
    /// accepting signatures.
    /// </summary>
    private static readonly DiagnosticGate VisibilityGate = new(32, 128);
    private static readonly DiagnosticGate LeaveGate = new(8, 16);
    private static readonly DiagnosticGate MasterGate = new(4, 16);
    private static readonly DiagnosticGate ButtonGate = new(24, 64);
    /// <summary>
    /// Static, so the master history fed by IsMaster carries across frames, pages and instances.
    /// </summary>
    private static readonly MasterState MasterReads = new();

    /// <summary>
    /// button and buttonObject both refer to the current clone, and DestroyButton nulls them
    /// together.
    /// </summary>
    private CM_Item? button;
    private GameObject? buttonObject;
    /// <summary>
    /// Instance ID of the page the clone was made for, or 0 when there is no clone. EnsureButton
    /// compares it with the current page to decide whether to reuse the clone.
    /// </summary>
    private int buttonPageId;
    private readonly HoldController hold = new(HoldSeconds);
    /// <summary>
    /// Holds the leave lifecycle: whether a hold may start, whether an accepted leave awaits
    /// confirmation, and whether the leave was confirmed. It is reset on page change and released
    /// when the page stops being eligible.
    /// </summary>
    private readonly ReturnRequestState request = new();
    private bool visible;
    private bool hovered;
    private bool pressed;
    /// <summary>
    /// Any tracker revision other than -1 on the first frame sends Update through the page-changed
    /// reset.
    /// </summary>
    private int observedPageRevision = -1;
    private int sampledFrames;
    /// <summary>
    /// Both delegates are kept in fields so they stay referenced while the clone holds the
    /// callback. pressCallback is the Il2Cpp delegate converted from managedPress.
    /// </summary>
    private Action<int>? managedPress;
    private Il2CppSystem.Action<int>? pressCallback;
    /// <summary>
    /// Baseline taken just before LeaveLobby, and every pending frame compares a fresh snapshot
    /// against it.
    /// </summary>
    private LeaveSnapshot attemptSnapshot;

    // Percent of the last label put on the clone; -1 before any label was applied.
    private int shownPercent = -1;
    /// <summary>
    /// Reset on create, on destroy and after a failed SetText, so the next label that differs from
    /// it is written to the clone again.
    /// </summary>
    private string shownLabel = "";

    // Diagnostics only.
    private string buttonState = "none";
    private string buttonWorld = "none";

    /// <summary>
    /// Pointer constructor that lets the Il2Cpp runtime wrap the native component instance.
    /// </summary>
    public ReturnLobbyButton(IntPtr pointer) : base(pointer) { }

    internal static bool IsMaster()
    {
        // The returned value comes from MasterReads.Observe rather than from the raw read. An
        // Unknown read therefore still yields an answer, and that answer is logged as a fallback.
        MasterReadResult read = ReadMaster();
        bool value = MasterReads.Observe(read);
        if (read == MasterReadResult.Unknown)
        {
            LogMasterReadFallback(value);
        }

        return value;
    }

    private static MasterReadResult ReadMaster()
    {
        try
        {
            // A thrown read maps to Unknown, not Guest, so a failed read stays distinguishable
            // from a real guest read.
            return SNet.IsMaster ? MasterReadResult.Master : MasterReadResult.Guest;
        }
        catch (Exception)
        {
            return MasterReadResult.Unknown;
        }
    }

    private static void LogMasterReadFallback(bool master)
    {
        // The signature joins the fallback description with the resulting value, so the gate sees
        // a new signature whenever either one changes.
        if (!MasterGate.ShouldEmit(MasterReads.DescribeFallback() + "|" + master))
        {
            return;
        }

        Plugin.Logger?.LogWarning(
            "[DIAG] SNet.IsMaster could not be read (" +
            MasterReads.DescribeFallback() + "); the button is not hidden by a failed read (master=" +
            master +
            ").");
    }

    /// <summary>
    /// Used only in the Report diagnostics line, and a thrown read shows there as false.
    /// </summary>
    internal static bool IsOnline()
    {
        try
        {
            return SNet.IsOnline;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Diagnostics only: it reports whether SNet.Lobbies could be read as non-null.
    /// </summary>
    internal static bool HasLobbyManager()
    {
        try
        {
            return SNet.Lobbies != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// On failure it returns text starting with "unknown", and LeaveConfirmationPolicy.StateChanged
    /// never counts such text as a state change.
    /// </summary>
    internal static string StateName()
    {
        try
        {
            return GameStateManager.CurrentStateName.ToString();
        }
        catch (Exception exception)
        {
            return "unknown(" + SettlementPageTracker.Trim(exception.Message, 40) + ")";
        }
    }

    // Nullable so a failed read keeps its own value and can never reach "InLobby became true".
    private static bool? SafeOnline()
    {
        try { return SNet.IsOnline; } catch (Exception) { return null; }
    }

    /// <summary>
    /// Like SafeOnline, a thrown read becomes null. IsConfirmed only matches true before and false
    /// after, so null on either side never confirms a leave.
    /// </summary>
    private static bool? SafeInLobby()
    {
        try { return SNet.IsInLobby; } catch (Exception) { return null; }
    }

    private static LeaveSnapshot ReadLeaveSnapshot() =>
        new(SafeOnline(), SafeInLobby(), StateName());

    private void Update()
    {
        int revision = SettlementPageTracker.PageRevision;
        // A page change tears down the clone and clears the hold and request before anything else
        // runs, so no progress or pending leave carries over to the new page.
        if (observedPageRevision != revision)
        {
            observedPageRevision = revision;
            DestroyButton("page-changed");
            hold.Reset();
            request.Reset();
        }

        // SettlementPageTracker owns observation. This component only consumes its result per frame.
        SettlementObservation? observation = SettlementPageTracker.Current;
        // Probed with real time since startup, so pausing or time scaling does not affect the
        // staleness check.
        PageProbe probe = SettlementPageTracker.ProbeCurrent(Time.realtimeSinceStartup);
        bool master = IsMaster();
        CM_Item? source = observation?.SourceItem;
        // The clone can only be built from a source item the tracker found on a probe that is both
        // visible and not stale.
        bool scanReady = probe.Visible && !probe.IsStale && IsAlive(source);

        HideCause cause = VisibilityPolicy.Decide(master, probe.Presence, scanReady);
        bool baseEligible = cause == HideCause.None;
        // Clearing the tracker happens after this frame's probe and observation were read, so the
        // rest of this frame still works with them.
        if (PagePresencePolicy.ShouldClear(probe))
        {
            SettlementPageTracker.Clear();
        }

        // When the page stops being eligible, the request is released and the hold reset before
        // hiding, so a half-finished hold never resumes later.
        if (!baseEligible)
        {
            request.Release();
            hold.Reset();
            HideButton("not-eligible:" + VisibilityPolicy.Describe(cause, "no-source"));
        }
        else if (request.Pending)
        {
            // Confirm only on an observed function/state change (next frames). Timeout rolls back.
            LeaveSnapshot now = ReadLeaveSnapshot();
            // Example: before InLobby=true and now InLobby=false confirms the leave. Before state
            // "A" and now state "B" also confirms, as long as neither state reads as unknown.
            if (LeaveConfirmationPolicy.IsConfirmed(attemptSnapshot, now))
            {
                request.Confirm();
                ReportLeaveConfirmed(attemptSnapshot, now);
            }
            else if (request.TickPending(Time.unscaledDeltaTime, LeaveConfirmationPolicy.TimeoutSeconds))
            {
                // Reached when TickPending signals that the 3-second confirmation window ran out.
                // The failure is logged with both snapshots, and the hold is reset so a fresh hold
                // starts from zero.
                ReportLeaveAttempt(
                    false,
                    "not confirmed within " + LeaveConfirmationPolicy.TimeoutSeconds +
                    "s (" + attemptSnapshot.Describe() + " -> " + now.Describe() + ")");
                hold.Reset();
            }
        }

        // The request state has the final say on drawing, on top of baseEligible.
        visible = request.ShouldDraw(baseEligible);

        // The && short-circuit means EnsureButton, and so any cloning, only runs on frames where
        // the button is to be drawn.
        bool cloneReady = visible && EnsureButton(observation);
        // Report runs before the early return, so frames without a clone are reported too.
        Report(observation, probe, cause, master);
        if (!cloneReady)
        {
            HideButton(visible ? "no-clone:" + buttonState : "not-drawn");
            // Resetting the hold here keeps progress from surviving frames in which the clone was
            // not driven.
            hold.Reset();
            ApplyLabel();
            return;
        }

        // observation is non-null and ready here (EnsureButton required the source item).
        DriveButton(observation!.Page);
    }

    /// <summary>
    /// Destroying the component also removes the clone and detaches its callback.
    /// </summary>
    private void OnDestroy()
    {
        DestroyButton("component-destroyed");
    }

    /// <summary>
    /// Per-frame order: read hover and press, log transitions, take a sample, note progress before
    /// the tick, tick the hold, report any cancel, update the label, then fire the leave if the
    /// hold triggered.
    /// </summary>
    private void DriveButton(CM_PageBase page)
    {
        // Hover is hit-tested against the clone's collider rather than read from m_isHovering.
        bool hoversButton = ReadHover(page);
        bool buttonHeld = ReadPressed(page);
        // Hover and press changes are logged only on transitions, compared against the previous
        // frame's stored values.
        if (hoversButton != hovered)
        {
            hovered = hoversButton;
            if (ButtonGate.ShouldEmit(Gate("hover:" + hovered)))
            {
                Plugin.Logger?.LogInfo(
                    "[DIAG] native button hover=" + hovered + " mainButton=" + pressed +
                    " (hover comes from m_collider.OverlapPoint, not m_isHovering).");
            }
        }

        if (buttonHeld != pressed)
        {
            pressed = buttonHeld;
            if (ButtonGate.ShouldEmit(Gate("main:" + pressed)))
            {
                Plugin.Logger?.LogInfo(
                    "[DIAG] cell menu main button=" + pressed + " hover=" + hovered +
                    " hold=" + hold.Progress.ToString("F2") + "s.");
            }
        }

        if (sampledFrames < SampleFrames)
        {
            EmitSample(page);
        }

        // Uses this frame's hover and press. A frame that no longer holds while progress is still
        // above zero means the hold just broke, because Tick resets on that same frame.
        bool wasHolding = NativeHoldPolicy.ShouldHold(request.CanHold, hovered, pressed);
        float progressBefore = hold.Progress;
        // Eligibility is CanHold and hovered together, and Tick resets when either is false or the
        // button is up. At 60 fps each tick adds about 0.0167 s, so frame 60 reaches 1 s and
        // returns true once. Later pressed frames return false until a release resets the hold.
        bool triggered = hold.Tick(request.CanHold && hovered, pressed, Time.unscaledDeltaTime);
        if (!wasHolding && progressBefore > 0f)
        {
            ReportHoldCancelled(progressBefore);
        }

        ApplyLabel();
        if (!triggered)
        {
            return;
        }

        // Taken before the call, so the baseline shows the state before the leave.
        attemptSnapshot = ReadLeaveSnapshot();
        LeaveCallResult result = LeaveCurrentLobby();
        request.Complete(result);
        // Only a non-accepted call resets the hold, which clears triggered so a still-held button
        // starts counting again from zero. After an accepted call, triggered stays set and blocks
        // a second call while the button is held.
        if (result != LeaveCallResult.Accepted)
        {
            hold.Reset();
        }

        // A second label update here lets the pending label appear on the same frame as the leave
        // call.
        ApplyLabel();
        if (ButtonGate.ShouldEmit(Gate("hold-complete:" + result)))
        {
            Plugin.Logger?.LogInfo(
                "[DIAG] native button hold completed after " + HoldSeconds + "s (hover=" + hovered +
                ", mainButton=" + pressed + ", holdActive=" + wasHolding + ", leave=" + result + ").");
        }
    }

    private void ReportHoldCancelled(float progressBefore)
    {
        // The reason comes from the request and input state after the tick, and the gate signature
        // includes it so each kind of cancel can log separately.
        string reason = NativeHoldPolicy.CancelReason(
            request.CanHold,
            request.Pending,
            hovered,
            pressed);
        if (!ButtonGate.ShouldEmit(Gate("hold-cancel:" + reason)))
        {
            return;
        }

        Plugin.Logger?.LogInfo(
            "[DIAG] native button hold cancelled (" + reason + ") at " +
            NativeHoldPolicy.Percent(progressBefore) + "% (hover=" + hovered +
            ", mainButton=" + pressed + ", canHold=" + request.CanHold +
            ", pending=" + request.Pending + ").");
    }

    /// <summary>Clone the page's own CM_Item once per page and keep it. No-clone if impossible.</summary>
    private bool EnsureButton(SettlementObservation? observation)
    {
        // Without a live source item no clone can be made, and any existing clone is kept
        // untouched.
        CM_Item? source = observation?.SourceItem;
        if (!IsAlive(source))
        {
            buttonState = "no-source";
            return false;
        }

        // A live clone made for this same page is reused. If HideButton deactivated it, it is
        // reactivated instead of rebuilt.
        int pageId = IdOf(observation!.Page);
        if (IsAlive(button) && IsAlive(buttonObject) && buttonPageId == pageId)
        {
            if (!buttonObject!.activeSelf)
            {
                buttonObject.SetActive(true);
                if (ButtonGate.ShouldEmit(Gate("reshow")))
                {
                    Plugin.Logger?.LogInfo("[DIAG] native button shown again on page " + pageId + ".");
                }
            }

            buttonState = "ready";
            return true;
        }

        // Anything else, such as a clone for another page or a destroyed clone, is torn down
        // before a fresh clone is made.
        DestroyButton("stale-clone");
        bool created = CreateButton(source!, pageId, observation);
        buttonState = created ? "ready" : "clone-failed";
        return created;
    }

    private bool CreateButton(CM_Item source, int pageId, SettlementObservation? observation)
    {
        try
        {
            // Parented like the source, so the clone shares its layout space and the page's cursor
            // space.
            GameObject clone = Instantiate(source.gameObject, source.transform.parent);
            if (clone == null)
            {
                LogButtonProblem("clone-null", "the page's own CM_Item could not be instantiated");
                return false;
            }

            CM_Item? item = clone.GetComponent<CM_Item>();
            if (item == null)
            {
                // A clone without CM_Item is destroyed right away, so no stray copy stays on the
                // page.
                UnityEngine.Object.DestroyObject(clone);
                LogButtonProblem("clone-not-cm-item", "the clone carries no CM_Item component");
                return false;
            }

            // The fields point at the new clone before wiring starts, so the DestroyButton in the
            // catch block can remove a partly set-up clone.
            buttonObject = clone;
            button = item;
            buttonPageId = pageId;
            shownLabel = "";
            shownPercent = -1;
            sampledFrames = 0;
            hovered = false;
            pressed = false;

            // The clone inherits the source button's press wiring. Clear that wiring and attach
            // only our own callback.
            ClearInheritedPressWiring(item);
            // The Il2Cpp delegate is converted from the stored managed delegate, so both stay
            // referenced in fields while the clone holds the callback.
            managedPress = OnNativeButtonPressed;
            pressCallback = managedPress;
            item.SetOnBtnPressCallback(pressCallback);

            // The collider must be enabled, because ReadHover hit-tests it with OverlapPoint.
            bool collider = EnableCollider(item);
            EnableInteractable(item);
            Transform transform = item.transform;
            transform.localPosition += CloneOffset;
            // Read after the offset is applied, so the logged world position is where the clone
            // ends up.
            buttonWorld = DescribePosition(transform.position);
            clone.SetActive(true);
            // shownLabel was just cleared, so the first progress label is written right away.
            ApplyLabel();

            if (ButtonGate.ShouldEmit(Gate("create")))
            {
                Plugin.Logger?.LogInfo(
                    "[DIAG] native button cloned from " +
                    (observation == null ? "unknown" : observation.SourceLabel) + ": page=" +
                    (observation == null ? "none" : observation.PageLabel) + " pageId=" + pageId +
                    " localOffset=(" + CloneOffset.x + "," + CloneOffset.y + "," + CloneOffset.z +
                    ") worldPos=" + buttonWorld + " colliderEnabled=" + collider +
                    " bounds=" + DescribeBounds(item) + " activeInHierarchy=" +
                    DescribeActive(clone) + " sourceActive=" + DescribeActive(source.gameObject) +
                    " sourceEnabled=" + DescribeEnabled(source) +
                    " hold=" + HoldSeconds + "s text=\"" + SettlementPageTracker.Trim(shownLabel, 32) +
                    "\" (inherited m_onBtnPress listeners cleared, our callback attached).");
            }

            return true;
        }
        catch (Exception exception)
        {
            LogButtonProblem("clone-error", exception.GetType().Name + ": " + exception.Message);
            // DestroyButton detaches the callback, destroys any instantiated clone already stored,
            // and resets every per-clone field.
            DestroyButton("clone-error");
            return false;
        }
    }

    private bool EnableCollider(CM_Item item)
    {
        try
        {
            BoxCollider2D? collider = item.m_collider;
            if (collider == null)
            {
                LogButtonProblem("collider-missing", "the clone has no m_collider, so the cell-menu cursor cannot hit-test it");
                return false;
            }

            collider.enabled = true;
            // Reads enabled back after setting it, so the return value shows whether the change
            // held.
            return collider.enabled;
        }
        catch (Exception exception)
        {
            LogButtonProblem("collider-enable-failed", exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    private void EnableInteractable(CM_Item item)
    {
        try
        {
            // A failure here is only logged, and creation still goes on.
            item.SetButtonEnabled(true);
        }
        catch (Exception exception)
        {
            LogButtonProblem("set-enabled-failed", exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>The clone inherits the page button's press wiring; replace it, do not run it.</summary>
    private void ClearInheritedPressWiring(CM_Item item)
    {
        try
        {
            // Two separate try blocks, so a failure clearing the UnityEvent listeners does not
            // stop the callback fields from being cleared.
            UnityEngine.Events.UnityEvent? inherited = item.m_onBtnPress;
            inherited?.RemoveAllListeners();
        }
        catch (Exception exception)
        {
            LogButtonProblem("listener-clear-failed", exception.GetType().Name + ": " + exception.Message);
        }

        try
        {
            item.OnBtnPressCallback = null;
            item.OnBtnHoverChanged = null;
        }
        catch (Exception exception)
        {
            LogButtonProblem("callback-clear-failed", exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void OnNativeButtonPressed(int id)
    {
        // Only logs. The leave is fired by the hold in DriveButton, never by this press callback.
        if (!ButtonGate.ShouldEmit(Gate("press:" + id)))
        {
            return;
        }

        Plugin.Logger?.LogInfo(
            "[DIAG] native button press callback fired (id=" + id +
            "); the hold controller owns the action and no native handler was triggered.");
    }

    /// <summary>
    /// Hit-test the page's cursor world position against the clone's collider.
    /// </summary>
    private bool ReadHover(CM_PageBase page)
    {
        try
        {
            // The component re-enables a disabled collider before testing, so hover keeps working
            // if something else switches it off.
            if (page == null || !IsAlive(button))
            {
                return false;
            }

            BoxCollider2D? collider = button!.m_collider;
            if (collider == null)
            {
                LogButtonProblem("hover-collider-missing", "the clone has no m_collider, so hover can never be hit-tested");
                return false;
            }
            if (!collider.enabled)
            {
                collider.enabled = true;
                LogButtonProblem("hover-collider-reenabled", "m_collider.enabled was false; re-enabled for the cell-menu cursor");
            }

            Vector3 cursorPosition = page.CursorWorldPosition;
            // Only the cursor's x and y go into the 2D overlap test; z is dropped.
            return collider.OverlapPoint(new UnityEngine.Vector2(cursorPosition.x, cursorPosition.y));
        }
        catch (Exception exception)
        {
            LogButtonProblem("hover-read-failed", exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    private bool ReadPressed(CM_PageBase page)
    {
        try
        {
            // The page's main button status is the press signal, so any press anywhere on the page
            // counts. DriveButton's hover condition ties it to the clone.
            return page != null && page.MainButtonStatus;
        }
        catch (Exception exception)
        {
            LogButtonProblem("press-read-failed", exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    private void EmitSample(CM_PageBase page)
    {
        // The counter goes up before the gate check, so a suppressed sample still uses up one of
        // the sample frames.
        sampledFrames++;
        if (!ButtonGate.ShouldEmit(Gate("sample:" + sampledFrames)))
        {
            return;
        }

        string sampledCursor = "unreadable";
        try
        {
            sampledCursor = DescribePosition(page == null
                ? Vector3.zero
                : page.CursorWorldPosition);
        }
        catch (Exception exception)
        {
            sampledCursor = "failed(" + exception.GetType().Name + ")";
        }

        string nativeHover = "unreadable";
        try
        {
            nativeHover = IsAlive(button) ? button!.m_isHovering.ToString() : "none";
        }
        catch (Exception exception)
        {
            nativeHover = "failed(" + exception.GetType().Name + ")";
        }

        Plugin.Logger?.LogInfo(
            "[DIAG] native button sample #" + sampledFrames +
            ": cursorWorld=" + sampledCursor +
            " mainButton=" + pressed + " hover=" + hovered +
            " m_isHovering=" + nativeHover +
            " colliderEnabled=" + DescribeColliderEnabled(button) +
            " bounds=" + DescribeBounds(button) +
            " activeInHierarchy=" + DescribeActive(buttonObject) +
            " (m_isHovering is diagnostic only; hover uses m_collider.OverlapPoint).");
    }

    private void ApplyLabel()
    {
        if (!IsAlive(button))
        {
            return;
        }

        // Falls back to "zh" when no language setting is available.
        string language = Plugin.Language?.Value ?? "zh";
        int percent = NativeHoldPolicy.Percent(hold.Progress);
        // While a leave awaits confirmation, the pending label replaces the progress label.
        string label = request.Pending
            ? ButtonTextPolicy.PendingLabel(language, true)
            : NativeHoldPolicy.ProgressLabel(language, hold.Progress);

        // Skipping an unchanged label avoids calling SetText and UpdateColliderOffset every frame.
        if (label == shownLabel)
        {
            return;
        }

        // Worked out against the last shown percent before shownPercent is updated, so a milestone
        // is only noted when a label change moves past it.
        int crossed = NativeHoldPolicy.CrossedMilestone(shownPercent, percent);
        try
        {
            button!.SetText(label);
            button.UpdateColliderOffset();
        }
        catch (Exception exception)
        {
            // Clearing shownLabel makes the next frame try the same text again.
            shownLabel = "";
            LogButtonProblem("set-text-failed", exception.GetType().Name + ": " + exception.Message);
            return;
        }

        shownLabel = label;
        shownPercent = percent;

        if (crossed > 0 && ButtonGate.ShouldEmit(Gate("milestone:" + crossed)))
        {
            Plugin.Logger?.LogInfo(
                "[DIAG] native button hold progress " + crossed + "% (" +
                NativeHoldPolicy.ProgressLabel(language, crossed / 100f) + ").");
        }
    }

    /// <summary>
    /// Deactivates rather than destroys, so EnsureButton can bring back the same clone on the same
    /// page.
    /// </summary>
    private void HideButton(string reason)
    {
        if (!IsAlive(buttonObject))
        {
            buttonState = "none";
            return;
        }

        try
        {
            if (buttonObject!.activeSelf)
            {
                buttonObject.SetActive(false);
                if (ButtonGate.ShouldEmit(Gate("hide:" + reason)))
                {
                    Plugin.Logger?.LogInfo("[DIAG] native button hidden (" + reason + ").");
                }
            }
        }
        catch (Exception exception)
        {
            LogButtonProblem("hide-failed", exception.GetType().Name + ": " + exception.Message);
        }

        buttonState = "hidden";
    }

    private void DestroyButton(string reason)
    {
        // Captured before anything is destroyed, and used afterwards to choose between the
        // destroyed and none button states.
        bool hadButton = IsAlive(buttonObject);
        if (IsAlive(button))
        {
            // Detach our callback before dropping the managed references to it.
            try
            {
                button!.SetOnBtnPressCallback(null);
            }
            catch (Exception exception)
            {
                LogButtonProblem("callback-detach-failed", exception.GetType().Name + ": " + exception.Message);
            }
        }

        // The delegate fields are dropped only after the callback is detached from the clone.
        managedPress = null;
        pressCallback = null;

        if (hadButton)
        {
            try
            {
                UnityEngine.Object.DestroyObject(buttonObject);
            }
            catch (Exception exception)
            {
                LogButtonProblem("destroy-failed", exception.GetType().Name + ": " + exception.Message);
            }

            if (ButtonGate.ShouldEmit(Gate("destroy:" + reason)))
            {
                Plugin.Logger?.LogInfo("[DIAG] native button destroyed (" + reason + ").");
            }
        }

        // The per-clone fields go back to their starting values, so the next EnsureButton builds a
        // fresh clone. buttonPageId 0 matches what IdOf returns for a dead page.
        button = null;
        buttonObject = null;
        buttonPageId = 0;
        shownLabel = "";
        shownPercent = -1;
        buttonWorld = "none";
        sampledFrames = 0;
        hovered = false;
        pressed = false;
        buttonState = hadButton ? "destroyed" : "none";
    }

    /// <summary>
    /// The page instance ID goes into every button signature, so the same event on a new page gets
    /// its own signature.
    /// </summary>
    private string Gate(string signature) =>
        NativeHoldPolicy.GateSignature(signature, buttonPageId);

    /// <summary>Log a button problem once per (page, problem) pair - the page re-evaluates many times a second.</summary>
    private void LogButtonProblem(string signature, string message)
    {
        if (!ButtonGate.ShouldEmit(Gate("problem:" + signature)))
        {
            return;
        }

        // The message is logged only when the gate accepts the signature.
        Plugin.Logger?.LogWarning(
            "[DIAG] native button " + signature + " (" + message +
            "); this frame's button is hidden and rebuilt on the next eligible frame.");
    }

    /// <summary>
    /// Like the other Describe helpers below, every read sits in a try block and falls back to
    /// text, so building a diagnostics line cannot throw.
    /// </summary>
    private static string DescribeColliderEnabled(CM_Item? item)
    {
        try
        {
            BoxCollider2D? collider = item == null ? null : item.m_collider;
            return collider == null ? "no-collider" : collider.enabled.ToString();
        }
        catch (Exception exception)
        {
            return "unreadable(" + exception.GetType().Name + ")";
        }
    }

    private static string DescribeBounds(CM_Item? item)
    {
        try
        {
            BoxCollider2D? collider = item == null ? null : item.m_collider;
            if (collider == null)
            {
                return "no-collider";
            }
            Bounds bounds = collider.bounds;
            return "center=" + DescribePosition(bounds.center) + "size=" + DescribePosition(bounds.size);
        }
        catch (Exception exception)
        {
            return "unreadable(" + exception.GetType().Name + ")";
        }
    }

    private static string DescribeActive(GameObject? value)
    {
        try
        {
            return value == null ? "none" : value.activeInHierarchy.ToString();
        }
        catch (Exception exception)
        {
            return "unreadable(" + exception.GetType().Name + ")";
        }
    }

    private static string DescribeEnabled(CM_Item? item)
    {
        try
        {
            return item == null ? "none" : item.enabled.ToString();
        }
        catch (Exception exception)
        {
            return "unreadable(" + exception.GetType().Name + ")";
        }
    }

    private static string DescribePosition(Vector3 position)
    {
        try
        {
            return "(" + position.x + "," + position.y + "," + position.z + ")";
        }
        catch (Exception)
        {
            return "unreadable";
        }
    }

    /// <summary>True only for an object that is there and not destroyed; a read that throws is not alive.</summary>
    private static bool IsAlive(UnityEngine.Object? value)
    {
        // Unity's overloaded equality makes a destroyed object compare equal to null, so destroyed
        // clones count as not alive.
        try { return value != null; } catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns 0 for a dead object or a failed read, the same value DestroyButton stores as no
    /// page.
    /// </summary>
    private static int IdOf(UnityEngine.Object? value)
    {
        if (!IsAlive(value))
        {
            return 0;
        }

        try { return value!.GetInstanceID(); } catch (Exception) { return 0; }
    }

    private void Report(
        SettlementObservation? observation,
        PageProbe probe,
        HideCause cause,
        bool master)
    {
        // Once VisibilityGate stops accepting, a single suppression notice is logged and the line
        // is never built.
        if (!VisibilityGate.CanEmit)
        {
            if (VisibilityGate.TakeSuppressionNotice())
            {
                Plugin.Logger?.LogInfo(
                    "[DIAG] settlement diagnostics stopped after " + VisibilityGate.Emitted +
                    " distinct situations; further evaluations are not logged.");
            }
            return;
        }

        // Hidden wins whenever the page is not visible or any hide cause exists. Otherwise a
        // confirmed leave shows as LEAVING, an awaiting one as PENDING, and the rest as VISIBLE.
        string outcome = !probe.Visible || cause != HideCause.None
            ? "HIDDEN"
            : request.Requested ? "LEAVING" : request.Pending ? "PENDING" : "VISIBLE";
        string state = StateName();
        string rawPage = observation == null || string.IsNullOrEmpty(observation.PageLabel)
            ? "none"
            : observation.PageLabel;
        // A destroyed page caches an empty label and a dead Unity object reads as null:
        // the stale flag, not the raw label, is what decides the diagnostics layout.
        bool observedOnce = observation != null && observation.Page != null;
        // True when a page was seen before but this frame's probe is stale or its flags are
        // unreadable. The page, item, anchor and source values are then marked as last observed.
        bool frameUnknown = observedOnce && (probe.IsStale || !probe.HasFlags);
        string pageLabel = frameUnknown ? "last-observed(" + rawPage + ")" : rawPage;
        int rawItems = observation == null ? 0 : observation.ItemCount;
        string items = frameUnknown ? "last-observed(" + rawItems + ")" : rawItems.ToString();
        string rawAnchor = observation == null || string.IsNullOrEmpty(observation.AnchorSource)
            ? "none"
            : observation.AnchorSource;
        string anchorSource = frameUnknown && rawAnchor != "none"
            ? "last-observed:" + rawAnchor
            : rawAnchor;
        string rawSource = observation == null || string.IsNullOrEmpty(observation.SourceLabel)
            ? "none"
            : observation.SourceLabel;
        string sourceLabel = frameUnknown && rawSource != "none"
            ? "last-observed:" + rawSource
            : rawSource;
        string reason = VisibilityPolicy.Describe(cause, "no-source");
        // Every reported field is part of the signature, so a change in any of them makes a new
        // signature for the gate.
        string signature = outcome + "|" + pageLabel + "|" + anchorSource + "|" +
            reason + "|" + sourceLabel + "|" + items + "|" + state + "|" + master +
            "|" + MasterReads.LastRead +
            "|" + request.Requested + "|" + request.Pending + "|" + request.FailureCount;
        if (!VisibilityGate.ShouldEmit(signature))
        {
            return;
        }

        var line = new System.Text.StringBuilder("[DIAG] settlement page ");
        line.Append(outcome).Append(": state=").Append(state).Append(" master=").Append(master)
            .Append(" masterRead=").Append(MasterReads.LastRead).Append(" online=").Append(IsOnline())
            .Append(" lobbies=").Append(HasLobbyManager()).Append(" page=").Append(pageLabel);
        if (probe.HasFlags)
        {
            line.Append(" flags(activeAndEnabled=").Append(probe.ActiveAndEnabled)
                .Append(",activeInHierarchy=").Append(probe.ActiveInHierarchy)
                .Append(",m_isActive=")
                .Append(probe.ActiveFlagRead ? probe.ActiveFlag.ToString() : "unreadable");
            if (probe.IsStale)
            {
                line.Append(",stale=True");
            }
            line.Append(')');
        }
        else if (observedOnce)
        {
            line.Append(" flags(unreadable:").Append(PagePresencePolicy.Describe(probe.Presence)).Append(')');
        }
        line.Append(" items=").Append(items)
            .Append(" anchor=").Append(anchorSource)
            .Append(" anchorChanges=").Append(SettlementPageTracker.AnchorChanges);
        // Anchor text is read only on a fresh, visible frame, so a page that is not visible is not
        // read for text.
        if (probe.Visible && !probe.IsStale && observation != null && observation.Anchor != null)
        {
            line.Append(" \"").Append(SettlementPageTracker.Trim(
                SettlementPageTracker.SafeText(observation.Anchor), 40)).Append('"');
        }
        line.Append(" source=").Append(sourceLabel)
            .Append(" button=").Append(buttonState).Append(" hover=").Append(hovered)
            .Append(" mainButton=").Append(pressed)
            .Append(" percent=").Append(shownPercent)
            .Append(" world=").Append(buttonWorld);

        if (outcome == "VISIBLE")
        {
            line.Append(" text=\"").Append(SettlementPageTracker.Trim(shownLabel, 40)).Append('"');
        }
        else
        {
            // LEAVING and PENDING replace the policy reason, which would read None on those
            // frames.
            string displayReason = outcome == "LEAVING"
                ? "leave-confirmed"
                : outcome == "PENDING"
                    ? "leave-accepted-awaiting-confirmation"
                    : reason;
            line.Append(" why=").Append(displayReason);
            // Visible texts are gathered only when the page is fresh. Otherwise the line notes
            // that they were skipped.
            if (probe.Visible && !probe.IsStale)
            {
                line.Append(" texts=").Append(SettlementPageTracker.DescribeVisibleTexts(
                    observation == null ? null : observation.Page, 6));
            }
            else
            {
                line.Append(" texts=skipped(page-unavailable)");
            }

            if (observation != null && !string.IsNullOrEmpty(observation.Detail))
            {
                if (frameUnknown)
                {
                    line.Append(" detail=observed-time:").Append(observation.Detail);
                }
                else
                {
                    line.Append(' ').Append(observation.Detail);
                }
            }
        }

        string message = line.ToString();
        // Only hidden outcomes whose cause VisibilityPolicy marks for warning are logged as
        // warnings, and all other lines are logged as info.
        if (outcome == "HIDDEN" && VisibilityPolicy.ShouldLogWarning(cause))
        {
            Plugin.Logger?.LogWarning(message);
        }
        else
        {
            Plugin.Logger?.LogInfo(message);
        }
    }

    /// <summary>
    /// Accepted only means LeaveLobby returned without throwing. Whether the lobby was actually
    /// left is decided on later frames by LeaveConfirmationPolicy.
    /// </summary>
    private static LeaveCallResult LeaveCurrentLobby()
    {
        try
        {
            SNet_LobbyManager? lobbies = SNet.Lobbies;
            if (lobbies != null)
            {
                lobbies.LeaveLobby();
                ReportLeaveAttempt(true, "");
                return LeaveCallResult.Accepted;
            }

            ReportLeaveAttempt(false, "SNet.Lobbies was null");
            return LeaveCallResult.NotReady;
        }
        catch (Exception exception)
        {
            ReportLeaveAttempt(false, exception.GetType().Name + ": " + exception.Message);
            return LeaveCallResult.Threw;
        }
    }

    private static void ReportLeaveConfirmed(LeaveSnapshot before, LeaveSnapshot after)
    {
        // Both snapshot descriptions are part of the signature, so each distinct before-and-after
        // pair can log its own confirmation.
        string signature = "confirmed|" + before.Describe() + "->" + after.Describe();
        if (!LeaveGate.ShouldEmit(signature))
        {
            return;
        }

        Plugin.Logger?.LogInfo(
            "Lobby leave confirmed (" + before.Describe() + " -> " + after.Describe() +
            "); the button stays hidden on this settlement page.");
    }

    private static void ReportLeaveAttempt(bool accepted, string reason)
    {
        if (accepted)
        {
            // Accepted attempts share the single signature "ok", while failures are signed by
            // their reason.
            if (!LeaveGate.ShouldEmit("ok"))
            {
                return;
            }

            Plugin.Logger?.LogInfo(
                "Guest requested the native local lobby-leave flow; waiting for the game to confirm it.");
            return;
        }

        if (!LeaveGate.ShouldEmit("fail|" + reason))
        {
            return;
        }

        Plugin.Logger?.LogError(
            "Native lobby leave failed or was not confirmed (" + reason +
            "); the button rearmed so the guest can retry.");
    }
}
