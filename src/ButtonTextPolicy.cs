using System;

namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// Contract for the label drawn on the native settlement rows (the native buttons are untouched).
/// One HOLD-TO-RETURN action means one name: it turns into "正在返回大厅…"/"LEAVING LOBBY…" once held.
/// </summary>
public static class ButtonTextPolicy
{
    public const string ChineseLabel = "长按回大厅";
    public const string EnglishLabel = "HOLD TO LOBBY";

    public const string ChinesePendingLabel = "正在返回大厅…";
    public const string EnglishPendingLabel = "LEAVING LOBBY…";

    /// <summary>
    /// Matching ignores case and surrounding spaces, and only the four listed values select
    /// English.
    /// </summary>
    public static bool IsEnglish(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return false;

        var normalized = language!.Trim().ToLowerInvariant();
        return normalized is "en" or "en-us" or "en-gb" or "english";
    }

    /// <summary>
    /// Chinese is used unless English is configured or no CJK-capable font is available.
    /// </summary>
    public static string Label(string? language, int percent, bool cjkFontAvailable)
    {
        // Clamped to 0..100. For example, 130 gives "HOLD TO LOBBY (100%)" and -5 gives "(0%)".
        if (percent < 0) percent = 0;
        if (percent > 100) percent = 100;

        // A missing CJK-capable font forces English even when zh is configured, so the Chinese
        // copy is never drawn without glyphs.
        var label = IsEnglish(language) || !cjkFontAvailable ? EnglishLabel : ChineseLabel;
        return $"{label} ({percent}%)";
    }

    public static string PendingLabel(string? language, bool cjkFontAvailable) =>
        IsEnglish(language) || !cjkFontAvailable ? EnglishPendingLabel : ChinesePendingLabel;
}
