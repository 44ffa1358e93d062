using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.ReturnToLobbyAnyway;

[BepInPlugin(PluginGuid, PluginInfo.Name, PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// This id is also the Harmony instance id, and DescribePatches counts patches by it as owner.
    /// Changing it changes which patches are reported as this plugin's.
    /// </summary>
    private const string PluginGuid = PluginInfo.Guid;

    internal static BepInEx.Logging.ManualLogSource Logger = null!;
    // Simplified Chinese is the default button copy; English stays selectable.
    internal static ConfigEntry<string> Language = null!;

    public override void Load()
    {
        Logger = Log;
        // ButtonTextPolicy.IsEnglish interprets the value. Anything not recognised as English,
        // including blank, gives the Chinese copy.
        Language = Config.Bind(
            "General",
            "Language",
            "zh",
            "Button copy. zh (default) = 长按回大厅, en = HOLD TO LOBBY. The label is drawn with the "
                + "game's own TMP font, so CJK copy needs no extra font.");

        // A MonoBehaviour type must be registered on the IL2CPP side before it can be added as a component.
        ClassInjector.RegisterTypeInIl2Cpp<ReturnLobbyButton>();
        AddComponent<ReturnLobbyButton>();

        var harmony = new Harmony(PluginGuid);
        harmony.PatchAll();
        Logger.LogInfo("Loaded: guest-only hold-to-return patches are active.");
        // Verification aid, kept because a silent "patched but never fires" failure is otherwise
        // indistinguishable from "feature does not exist".
        Logger.LogInfo("patch state: " + DescribePatches(harmony));
    }

    /// <summary>
    /// Runs after PatchAll. A reflection failure here only degrades the log line and never aborts
    /// Load.
    /// </summary>
    private static string DescribePatches(Harmony harmony)
    {
        try
        {
            return "fail.Update=" + Describe(harmony, typeof(CellMenu.CM_PageExpeditionFail))
                + " | success.Update=" + Describe(harmony, typeof(CellMenu.CM_PageExpeditionSuccess));
        }
        catch (System.Exception ex)
        {
            return $"unavailable ({ex.Message})";
        }
    }

    /// <summary>
    /// Each page has exactly one postfix of this plugin, so a healthy result is "pre:0,post:1".
    /// "target-missing" means the type has no Update; "no-patch-info" means Harmony holds nothing
    /// for it.
    /// </summary>
    private static string Describe(Harmony harmony, System.Type page)
    {
        var original = AccessTools.Method(page, "Update");
        if (original is null)
            return "target-missing";
        var info = Harmony.GetPatchInfo(original);
        if (info is null)
            return "no-patch-info";
        var pre = OwnedPatchCountPolicy.Count(info.Prefixes, p => p.owner, PluginGuid);
        var post = OwnedPatchCountPolicy.Count(info.Postfixes, p => p.owner, PluginGuid);
        return $"pre:{pre},post:{post}";
    }
}
