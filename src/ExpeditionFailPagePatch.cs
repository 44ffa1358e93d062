using CellMenu;
using HarmonyLib;

namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// Both settlement pages are observed after each of their Update calls.
/// </summary>
[HarmonyPatch(typeof(CM_PageExpeditionFail), "Update")]
internal static class ExpeditionFailPagePatch
{
    /// <summary>
    /// Runs after every native Update of the fail page. Whichever page updated last in a frame
    /// becomes the tracker's Current.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(CM_PageExpeditionFail __instance)
    {
        SettlementPageTracker.Observe(__instance);
    }
}

[HarmonyPatch(typeof(CM_PageExpeditionSuccess), "Update")]
internal static class ExpeditionSuccessPagePatch
{
    /// <summary>
    /// The same hook for the success page; only one Current is kept for both page types.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(CM_PageExpeditionSuccess __instance)
    {
        SettlementPageTracker.Observe(__instance);
    }
}
