/*
 * Shows a hold-to-leave button beside the wait-for-host text on the expedition fail and success
 * pages, only for online guests. Harmony postfixes on each page's Update feed
 * SettlementPageTracker, which stores the page and its waiting text and bumps Revision when either
 * changes. ReturnLobbyButton.Update reads that shared state every frame. It resets its hold on a
 * new Revision, checks VisibilityPolicy, places the rect and drives HoldController from the mouse.
 * When the hold completes, it calls the lobby leave once. OnGUI only draws the rect computed in
 * Update, with a percent label from ButtonTextPolicy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;

namespace SelroTra.ReturnToLobbyAnyway;

public static class ButtonTextPolicy
{
    public const string ChineseLabel = "长按 1 秒返回大厅";
    public const string EnglishLabel = "HOLD TO RETURN TO LOBBY";

    /// <summary>
    /// Blank or null selects Chinese; input is trimmed and lowercased, so " EN-US " matches, while
    /// "zh" or "fr" do not.
    /// </summary>
    public static bool IsEnglish(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return false;
        }

        var normalized = language.Trim().ToLowerInvariant();
        return normalized == "en"
            || normalized == "en-us"
            || normalized == "en-gb"
            || normalized == "english";
    }

    /// <summary>
    /// Percent is clamped to 0..100, and English is also used when no CJK font exists; for example
    /// ("zh", 130, false) gives "HOLD TO RETURN TO LOBBY  (100%)".
    /// </summary>
    public static string Label(string language, int percent, bool cjkFontAvailable)
    {
        var clamped = percent < 0 ? 0 : (percent > 100 ? 100 : percent);
        var text = IsEnglish(language) || !cjkFontAvailable ? EnglishLabel : ChineseLabel;
        return text + "  (" + clamped + "%)";
    }
}

/// <summary>
/// Tracks the active settlement page and the text that tells a guest to wait
/// for the host.
/// </summary>
internal static class SettlementPageTracker
{
    internal static CM_PageBase Page { get; private set; }
    internal static TextMeshPro WaitingText { get; private set; }
    internal static int Revision { get; private set; }

    /// <summary>
    /// An inactive page is still recorded, but with no waiting text, so the button hides until the
    /// page becomes active again.
    /// </summary>
    internal static void Observe(CM_PageExpeditionFail page)
    {
        TextMeshPro waitingText = null;
        if (IsPageActive(page))
        {
            // Prefer the page's own return text; otherwise look for a visible
            // wait sentence among the page items.
            waitingText = page.m_returnToLobby_text;
            if (!IsTextVisible(waitingText))
            {
                waitingText = FindWaitingText(page);
            }
        }

        Set(page, waitingText);
    }

    /// <summary>
    /// The success page has no dedicated return text, so only the item scan is used.
    /// </summary>
    internal static void Observe(CM_PageExpeditionSuccess page)
    {
        TextMeshPro waitingText = IsPageActive(page) ? FindWaitingText(page) : null;
        Set(page, waitingText);
    }

    internal static void Clear()
    {
        Set(null, null);
    }

    /// <summary>
    /// All five checks must pass: the page's own m_isActive flag as well as Unity's enabled and
    /// hierarchy state.
    /// </summary>
    internal static bool IsPageActive(CM_PageBase page)
    {
        return page != null
            && page.isActiveAndEnabled
            && page.gameObject != null
            && page.gameObject.activeInHierarchy
            && page.m_isActive;
    }

    internal static bool IsTextVisible(TextMeshPro text)
    {
        return text != null
            && text.enabled
            && text.gameObject != null
            && text.gameObject.activeInHierarchy
            && !string.IsNullOrWhiteSpace(text.text);
    }

    /// <summary>
    /// Instance IDs are compared, with null counting as 0. Observing the same page and text every
    /// frame leaves Revision unchanged, while any switch or clear increments it, which tells the
    /// button to drop hold progress.
    /// </summary>
    private static void Set(CM_PageBase page, TextMeshPro text)
    {
        var pageId = page == null ? 0 : page.GetInstanceID();
        var textId = text == null ? 0 : text.GetInstanceID();
        var currentPageId = Page == null ? 0 : Page.GetInstanceID();
        var currentTextId = WaitingText == null ? 0 : WaitingText.GetInstanceID();

        Page = page;
        WaitingText = text;
        if (pageId != currentPageId || textId != currentTextId)
        {
            Revision++;
        }
    }

    /// <summary>
    /// Returns the first visible matching text in item order; entries that are null or not castable
    /// to CM_Item are skipped.
    /// </summary>
    private static TextMeshPro FindWaitingText(CM_PageBase page)
    {
        var items = page.m_allItems;
        if (items == null)
        {
            return null;
        }

        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i] == null ? null : items[i].TryCast<CM_Item>();
            if (item == null)
            {
                continue;
            }

            var texts = item.GetTexts();
            if (texts == null)
            {
                continue;
            }

            for (var j = 0; j < texts.Length; j++)
            {
                var text = texts[j];
                if (IsTextVisible(text) && IsWaitingCopy(text.text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// English copy needs "wait" and "host" plus "lobby" or "return", ignoring case; "Waiting for
    /// host to return to lobby" matches, "Waiting for host" does not. The Chinese check likewise
    /// needs one fragment from each of its three groups. A match in either language is enough.
    /// </summary>
    private static bool IsWaitingCopy(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var englishWaiting = value.IndexOf("wait", StringComparison.OrdinalIgnoreCase) >= 0
            && value.IndexOf("host", StringComparison.OrdinalIgnoreCase) >= 0
            && (value.IndexOf("lobby", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("return", StringComparison.OrdinalIgnoreCase) >= 0);

        var chineseWaiting = value.Contains("等待")
            && (value.Contains("厅主") || value.Contains("房主") || value.Contains("主机"))
            && (value.Contains("大厅") || value.Contains("返回") || value.Contains("送回"));

        return englishWaiting || chineseWaiting;
    }
}

[HarmonyPatch(typeof(CM_PageExpeditionFail), nameof(CM_PageExpeditionFail.Update))]
internal static class ExpeditionFailPagePatch
{
    /// <summary>
    /// Running after every page Update keeps the tracker current each frame that the page updates.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(CM_PageExpeditionFail __instance)
    {
        SettlementPageTracker.Observe(__instance);
    }
}

[HarmonyPatch(typeof(CM_PageExpeditionSuccess), nameof(CM_PageExpeditionSuccess.Update))]
internal static class ExpeditionSuccessPagePatch
{
    [HarmonyPostfix]
    private static void Postfix(CM_PageExpeditionSuccess __instance)
    {
        SettlementPageTracker.Observe(__instance);
    }
}

public sealed partial class ReturnLobbyButton : MonoBehaviour
{
    private const float HoldSeconds = 1f;
    private const float ButtonWidth = 300f;
    private const float ButtonHeight = 54f;
    private const float GapFromLabel = 14f;
    private const int ButtonFontSize = 19;
    private static readonly string[] CjkFontNames =
    {
        "Microsoft YaHei UI",
        "Microsoft YaHei",
        "SimHei",
        "SimSun",
        "Noto Sans CJK SC"
    };

    /// <summary>
    /// cjkFont decides between Chinese and English copy in OnGUI; buttonStyle is built once and
    /// then reused while fontResolved is true.
    /// </summary>
    private static Font cjkFont;
    private static GUIStyle buttonStyle;
    private static bool fontResolved;
    private static bool fontLogged;

    private Rect buttonRect;
    private readonly HoldController hold = new(HoldSeconds);
    private bool visible;
    private bool pointerStartedInside;
    private bool leaveRequested;
    /// <summary>
    /// Revision starts at 0 and only increases, so -1 forces the first Update to run the reset
    /// branch.
    /// </summary>
    private int observedRevision = -1;

    /// <summary>
    /// Il2CppInterop constructs injected components through this pointer constructor.
    /// </summary>
    public ReturnLobbyButton(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        // This runs before the visibility and hold logic so a new page or text never inherits
        // progress or a finished request from the previous one.
        if (observedRevision != SettlementPageTracker.Revision)
        {
            observedRevision = SettlementPageTracker.Revision;
            hold.Reset();
            pointerStartedInside = false;
            leaveRequested = false;
        }

        visible = CanShowButton() && TryPlaceBesideWaitingText(
            SettlementPageTracker.WaitingText,
            out buttonRect);

        if (!visible)
        {
            pointerStartedInside = false;
            // Ticking with false resets progress while hidden, so reappearing starts from zero.
            hold.Tick(false, false, 0f);
            return;
        }

        var position = Input.mousePosition;
        // IMGUI coordinates are top-left; Input.mousePosition is bottom-left.
        var imguiPointer = new Vector2(position.x, Screen.height - position.y);
        var insideButton = buttonRect.Contains(imguiPointer);
        // Only a press that began on the button counts; pressing elsewhere and dragging onto it
        // does not start a hold.
        if (Input.GetMouseButtonDown(0))
        {
            pointerStartedInside = insideButton;
        }

        var mouseDown = Input.GetMouseButton(0);
        var eligible = mouseDown && pointerStartedInside && insideButton && !leaveRequested;

        // Unscaled time keeps the one-second hold independent of the game's time scale. Once
        // leaveRequested is set, each Tick resets and cannot fire again until Revision changes.
        if (hold.Tick(!leaveRequested, eligible, Time.unscaledDeltaTime))
        {
            leaveRequested = true;
            LeaveCurrentLobby();
        }

        // Releasing the mouse forgets where the press started, so the next hold needs a fresh
        // press on the button.
        if (!mouseDown || Input.GetMouseButtonUp(0))
        {
            pointerStartedInside = false;
        }
    }

    private void OnGUI()
    {
        if (!visible || leaveRequested)
        {
            return;
        }

        var style = Style();

        // For example, progress 0.456 rounds to 46.
        var percent = Mathf.RoundToInt(hold.Progress * 100f);
        var language = Plugin.Language == null ? "zh" : Plugin.Language.Value;
        var label = ButtonTextPolicy.Label(language, percent, cjkFont != null);
        GUI.Button(buttonRect, label, style);
    }

    private static GUIStyle Style()
    {
        var font = CjkFont();
        // CjkFont() is called before the cache check on every draw. The style itself is built only
        // once, keeping the font chosen at that first build.
        if (buttonStyle != null && fontResolved)
        {
            return buttonStyle;
        }

        // When no skin is available, a plain style is used rather than the default button look.
        var style = GUI.skin == null ? new GUIStyle() : new GUIStyle(GUI.skin.button);
        style.alignment = TextAnchor.MiddleCenter;
        style.wordWrap = false;
        style.fontSize = ButtonFontSize;
        if (font != null)
        {
            style.font = font;
        }

        buttonStyle = style;
        fontResolved = true;
        return buttonStyle;
    }

    /// <summary>
    /// Only the first message is ever logged; later calls are dropped.
    /// </summary>
    private static void LogFontOnce(string message)
    {
        if (fontLogged)
        {
            return;
        }

        fontLogged = true;
        Plugin.Logger?.LogWarning(message);
    }

    private static bool CanShowButton()
    {
        var page = SettlementPageTracker.Page;
        var waitingText = SettlementPageTracker.WaitingText;
        var state = GameStateManager.CurrentStateName;
        // Only the fail and success game states count, and the tracked page must also still be
        // active.
        var settlementState = state == eGameStateName.ExpeditionFail
            || state == eGameStateName.ExpeditionSuccess;

        return VisibilityPolicy.ShouldShow(
            SNetwork.SNet.IsOnline,
            SNetwork.SNet.IsMaster,
            settlementState && SettlementPageTracker.IsPageActive(page),
            SettlementPageTracker.IsTextVisible(waitingText));
    }

    /// <summary>
    /// Anchors the button at the right-center of the text's local rect, projected to screen space.
    /// Width available is Screen.width - x - 14 - 16. For example, with width 1920 and x = 1500,
    /// 390 remains and the button is 300 wide; at x = 1700 only 190 remains, under the 210 minimum,
    /// so the button is hidden.
    /// </summary>
    private static bool TryPlaceBesideWaitingText(TextMeshPro text, out Rect rect)
    {
        rect = default;
        if (!SettlementPageTracker.IsTextVisible(text) || text.rectTransform == null)
        {
            return false;
        }

        var camera = CM_PageBase.Camera != null ? CM_PageBase.Camera : Camera.main;
        if (camera == null)
        {
            return false;
        }

        var waitingRect = text.rectTransform;
        var localRect = waitingRect.rect;
        var rightCenterWorld = waitingRect.TransformPoint(new Vector3(localRect.xMax, localRect.center.y, 0f));
        var screenPoint = camera.WorldToScreenPoint(rightCenterWorld);
        // A non-positive z means the point is behind the camera, so its screen position is
        // meaningless.
        if (screenPoint.z <= 0f)
        {
            return false;
        }

        var availableWidth = Screen.width - screenPoint.x - GapFromLabel - 16f;
        if (availableWidth < 210f)
        {
            return false;
        }

        rect = new Rect(
            screenPoint.x + GapFromLabel,
            Mathf.Clamp(Screen.height - screenPoint.y - (ButtonHeight * 0.5f), 16f, Screen.height - ButtonHeight - 16f),
            Mathf.Min(ButtonWidth, availableWidth),
            ButtonHeight);
        return true;
    }

    private static void LeaveCurrentLobby()
    {
        // Exceptions are logged instead of escaping Update, where they would repeat every frame.
        try
        {
            var lobbies = SNetwork.SNet.Lobbies;
            if (lobbies == null)
            {
                Plugin.Logger.LogError("Long-hold completed, but SNet.Lobbies was unavailable.");
                return;
            }

            lobbies.LeaveLobby();
            Plugin.Logger.LogInfo("Guest requested the native local lobby-leave flow.");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError("Native lobby leave failed: " + ex);
        }
    }
}

/// <summary>
/// Accumulates time only while both eligible and pressed; any release resets to zero. It fires
/// once, then returns false until Reset. With 1 s required and 0.4 s frames, elapsed goes 0.4, 0.8,
/// 1.2, and on the third tick it clamps to 1 and returns true.
/// </summary>
public sealed class HoldController
{
    private readonly float requiredSeconds;
    private float elapsedSeconds;
    private bool triggered;

    public HoldController(float requiredSeconds = 1f)
    {
        // The 0.01 floor keeps Progress from dividing by zero.
        this.requiredSeconds = Math.Max(0.01f, requiredSeconds);
    }

    public float Progress => Math.Min(1f, elapsedSeconds / requiredSeconds);
    public bool IsHolding => elapsedSeconds > 0f && !triggered;

    public bool Tick(bool eligible, bool pressed, float deltaSeconds)
    {
        if (!eligible || !pressed)
        {
            Reset();
            return false;
        }

        if (triggered)
        {
            return false;
        }

        // Non-positive, NaN or infinite deltas are ignored, so one bad frame cannot corrupt the
        // total or trigger early.
        if (deltaSeconds > 0f && !float.IsNaN(deltaSeconds) && !float.IsInfinity(deltaSeconds))
        {
            elapsedSeconds += deltaSeconds;
        }

        if (elapsedSeconds < requiredSeconds)
        {
            return false;
        }

        elapsedSeconds = requiredSeconds;
        triggered = true;
        return true;
    }

    public void Reset()
    {
        elapsedSeconds = 0f;
        triggered = false;
    }
}

public static class VisibilityPolicy
{
    public static bool ShouldShow(
        bool isOnline,
        bool isMaster,
        bool settlementPageActive,
        bool waitingLabelVisible)
    {
        // The button appears only for an online non-master player on an active settlement page
        // with the waiting text visible.
        return isOnline
            && !isMaster
            && settlementPageActive
            && waitingLabelVisible;
    }
}
