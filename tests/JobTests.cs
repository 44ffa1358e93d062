/*
 * Drives the loaded plug-in through its jobs on a settlement page built by the host player. Each
 * test starts as an online guest in a lobby after a failed expedition, shows a page, advances
 * frames with Host.RunSeconds, and checks the clone row, its label and the log. The constructor
 * marks the log length so Loaded.Since reads only this test's lines. Dispose destroys the page so
 * that its behaviours leave the frame loop before the next test. Hold puts the cursor on the clone
 * and keeps the main button down for a span of frames; Release lifts the button for one frame.
 */
using System;
using System.IO;
using CellMenu;
using SelroTra.ReturnToLobbyAnyway;
using SNetwork;
using TMPro;
using UnityEngine;
using Xunit;

// The tracker, the session and the log gates are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReturnToLobbyAnyway.Tests;

/// <summary>The plug-in, loaded once per test run as the loader does, with the log it writes.</summary>
internal static class Loaded
{
    /// <summary>
    /// Console output is redirected into this writer before the plug-in loads, so every message
    /// from load onward collects here for the whole run.
    /// </summary>
    internal static readonly StringWriter Log = new();

    /// <summary>
    /// A static constructor runs once, on first use of Loaded, so Load is called a single time
    /// however many tests run.
    /// </summary>
    static Loaded()
    {
        Console.SetOut(Log);
        new Plugin().Load();
    }

    /// <summary>The log written since the given length of it.</summary>
    internal static string Since(int mark) => Log.ToString()[mark..];
}

/// <summary>One test a job of ../shared/jobs.md, run through the example's host player.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// This is the clone's idle label in the default Chinese setting at 0 percent. Tests compare
    /// against it to see that a hold was cancelled or rearmed.
    /// </summary>
    private const string Idle = "长按回大厅 (0%)";
    private readonly int mark;
    private CM_PageBase page = null!;

    public JobTests()
    {
        // The mark is taken before anything else, so that Since(mark) returns only what this test
        // caused.
        mark = Loaded.Log.ToString().Length;
        // Each test changes one of these flags to reach its case; the rest stay at this
        // guest-in-lobby baseline.
        SNet.IsOnline = true;
        SNet.IsInLobby = true;
        SNet.IsMaster = false;
        SNet.Lobbies = new SNet_LobbyManager();
        GameStateManager.CurrentStateName = eGameStateName.ExpeditionFail;
    }

    public void Dispose()
    {
        // Destroying the page tree removes its MonoBehaviours from EngineLoop, so a page left over
        // from this test cannot keep updating in the next one.
        if (page is not null)
            UnityEngine.Object.DestroyObject(page.gameObject);
    }

    private void Show(bool success = false)
    {
        page = Host.CreatePage(success);
        // A tenth of a second of frames lets the plug-in observe the page and add its clone before
        // any assertion.
        Host.RunSeconds(0.1f);
    }

    private CM_Item Row => Host.Row(page);

    /// <summary>The plug-in's clone: the third row under the page, after the native row and the waiting item.</summary>
    private CM_Item? Clone => page.transform.childCount > 2
        ? page.transform.GetChild(2).gameObject.GetComponent<CM_Item>()
        : null;

    private string Label => Clone!.GetTexts()[0].text;

    private TextMeshPro AddReturnText(string text)
    {
        var returnText = new GameObject().AddComponent<TextMeshPro>();
        returnText.transform.parent = page.transform;
        returnText.text = text;
        // The cast assumes the failure page that Show creates by default. The returned text is the
        // one now assigned to the page's field.
        return ((CM_PageExpeditionFail)page).m_returnToLobby_text = returnText;
    }

    private void Hold(float seconds)
    {
        // The cursor is placed on the clone before the button goes down, so the hold counts as
        // over the clone from its first frame.
        page.CursorWorldPosition = Host.ClonePosition(page);
        page.MainButtonStatus = true;
        Host.RunSeconds(seconds);
    }

    private void Release()
    {
        page.MainButtonStatus = false;
        Host.RunSeconds(Host.FrameSeconds);
    }

    [Fact]
    public void Load_PatchesBothSettlementPages()
    {
        string log = Loaded.Log.ToString();

        Assert.Contains("Loaded: guest-only hold-to-return patches are active.", log);
        Assert.Contains("patch state: fail.Update=pre:0,post:1 | success.Update=pre:0,post:1", log);
    }

    [Fact]
    public void Observe_TracksPageRowAndAnchor_AndClearsAnEditorPlaceholder()
    {
        page = Host.CreatePage(false);
        TextMeshPro returnText = AddReturnText("New Text");

        // One frame is enough for the placeholder "New Text" to be cleared and for the anchor to
        // fall to the page's waiting item.
        Host.RunSeconds(Host.FrameSeconds);

        SettlementObservation observed = SettlementPageTracker.Current;
        Assert.Same(page, observed.Page);
        Assert.Same(Row, observed.SourceItem);
        Assert.Equal("", returnText.text);
        Assert.Contains("Waiting for the host", observed.Anchor!.text);
    }

    [Fact]
    public void Observe_AnchorsToTheOwnReturnText_ThenStrongWaitingCopy_ThenTheNativeRow()
    {
        Show();
        TextMeshPro waiting = page.m_allItems[1].GetTexts()[0];
        Row.SetText("Please wait");
        Host.RunSeconds(Host.FrameSeconds);
        Assert.Same(waiting, SettlementPageTracker.Current.Anchor);

        TextMeshPro returnText = AddReturnText("Return to the lobby");
        Host.RunSeconds(Host.FrameSeconds);
        Assert.Same(returnText, SettlementPageTracker.Current.Anchor);

        ((CM_PageExpeditionFail)page).m_returnToLobby_text = null!;
        // With the return text unassigned and the waiting copy emptied, only the native row's own
        // text is left as an anchor.
        waiting.text = "";
        Host.RunSeconds(Host.FrameSeconds);
        Assert.Same(Row.GetTexts()[0], SettlementPageTracker.Current.Anchor);
    }

    [Fact]
    public void Guest_GetsACloneOfTheNativeRow_70UnitsBelow_WithItsOwnPressWiring()
    {
        page = Host.CreatePage(false);
        // The native row gets a press callback, a hover callback and a disabled collider. The
        // checks below then show that the clone was rewired rather than copied as it stands.
        var native = (Il2CppSystem.Action<int>)(_ => { });
        Row.SetOnBtnPressCallback(native);
        Row.OnBtnHoverChanged = (Il2CppSystem.Action<bool>)(_ => { });
        Row.m_collider.enabled = false;
        Host.RunSeconds(0.1f);

        CM_Item clone = Clone!;
        Assert.Same(Row.transform.parent, clone.transform.parent);
        Assert.Equal(-270f, clone.transform.position.y);
        Assert.NotNull(clone.OnBtnPressCallback);
        Assert.NotSame(native, clone.OnBtnPressCallback);
        Assert.Null(clone.OnBtnHoverChanged);
        Assert.True(clone.m_collider.enabled);
        Assert.Equal(Idle, Label);
    }

    [Fact]
    public void Host_GetsNoClone()
    {
        SNet.IsMaster = true;

        Show(success: true);

        Assert.Null(Clone);
    }

    [Fact]
    public void EnglishLanguage_LabelsTheCloneInEnglish()
    {
        // Spaces and mixed case in the setting still select English. The finally block restores
        // the static setting so later tests see the default.
        Plugin.Language.Value = " EN-us ";
        try
        {
            Show();

            Assert.Equal("HOLD TO LOBBY (0%)", Label);
        }
        finally
        {
            Plugin.Language.Value = "zh";
        }
    }

    [Fact]
    public void InactivePage_HidesTheClone_AndAnotherPageDestroysIt()
    {
        Show();
        CM_Item clone = Clone!;

        // Deactivating the page hides the clone on the next frame. Showing a second page and then
        // destroying the first destroys the old clone, while the new page's clone starts idle.
        page.gameObject.SetActive(false);
        Host.RunSeconds(Host.FrameSeconds);
        Assert.False(clone.gameObject.activeSelf);

        CM_PageBase first = page;
        Show(success: true);
        UnityEngine.Object.DestroyObject(first.gameObject);

        Assert.True(clone == null);
        Assert.Equal(Idle, Label);
    }

    [Fact]
    public void HoldingOneSecond_LeavesTheLobby()
    {
        Show();

        // Holding for 0.95 seconds shows 95 percent and stays in the lobby. Another 0.07 seconds
        // brings the total to 1.02, past the one-second requirement, and the leave runs.
        Hold(0.95f);
        Assert.True(SNet.IsInLobby);
        Assert.Equal("长按回大厅 (95%)", Label);

        Host.RunSeconds(0.07f);
        Assert.False(SNet.IsInLobby);
    }

    [Fact]
    public void ReleasingOrMovingOff_PartWay_CancelsAndStartsFromZero()
    {
        Show();

        // After 0.5 seconds, a release resets progress. The later 0.6 seconds would total 1.1 if
        // progress carried over, so staying in the lobby after the cursor moves off shows that the
        // count restarted.
        Hold(0.5f);
        Release();
        Assert.Equal(Idle, Label);

        Hold(0.6f);
        page.CursorWorldPosition = Vector3.zero;
        Host.RunSeconds(Host.FrameSeconds);
        Assert.Equal(Idle, Label);
        Assert.True(SNet.IsInLobby);
    }

    [Fact]
    public void ObservedLeave_IsConfirmed_AndTheButtonStaysHidden()
    {
        Show();

        // 1.05 seconds completes the hold. The extra 0.5 seconds gives the plug-in frames to see
        // the state change and log the confirmation, after which the clone stays hidden.
        Hold(1.05f);
        Host.RunSeconds(0.5f);

        Assert.Contains("Lobby leave confirmed (online=True inLobby=True", Loaded.Since(mark));
        Assert.False(Clone!.gameObject.activeSelf);
    }

    [Fact]
    public void UnconfirmedLeave_IsRolledBackAfterThreeSeconds()
    {
        // The test starts already out of the lobby. The leave is then expected to produce no
        // confirming change, so the pending label shows until the 3-second timeout rolls it back.
        SNet.IsInLobby = false;
        Show();

        Hold(1.02f);
        Release();
        Assert.Equal("正在返回大厅…", Label);

        Host.RunSeconds(3f);
        Assert.Contains("Native lobby leave failed or was not confirmed (not confirmed within 3s", Loaded.Since(mark));
        Assert.Equal(Idle, Label);
    }

    [Fact]
    public void NoLobbyManager_IsLogged_AndTheButtonRearmsAtOnce()
    {
        // With no lobby manager, the leave fails at once. No pending wait follows, and the idle
        // label returns right after the release.
        SNet.Lobbies = null!;
        Show();

        Hold(1.02f);
        Release();

        Assert.Contains("Native lobby leave failed or was not confirmed (SNet.Lobbies was null)", Loaded.Since(mark));
        Assert.Equal(Idle, Label);
    }
}
