/*
 * Loads the plugin under BepInEx for IL2CPP. It binds the button language setting, registers the
 * button component with the IL2CPP runtime and attaches it, then applies the Harmony patches and
 * logs how many patches sit on each settlement page's Update. The static Logger and Language
 * fields are read later by the button code.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using SelroTra.ReturnToLobbyAnyway;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.ReturnToLobbyAnyway
{
    internal static class LegacyPluginInfo
    {
        internal const string Guid = "PribeFen.ReturnToLobbyAnyway";
        internal const string Name = "ReturnToLobbyAnyway";
        internal const string Version = "1.0.0";
    }
}

[BepInPlugin(LegacyPluginInfo.Guid, LegacyPluginInfo.Name, LegacyPluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    internal static ManualLogSource Logger;
    internal static ConfigEntry<string> Language;

    public override void Load()
    {
        Logger = Log;
        // The value is read each time the button draws, so a changed setting applies on the next
        // frame.
        Language = Config.Bind(
            "General",
            "Language",
            "zh",
            "Button copy. zh (default) = 长按 1 秒返回大厅, en = HOLD TO RETURN TO LOBBY. Chinese needs a CJK-capable system font; if none can be created the button falls back to English automatically.");

        // The injected type must be registered before AddComponent, because the IL2CPP runtime
        // cannot create a component type it does not know yet.
        ClassInjector.RegisterTypeInIl2Cpp<ReturnLobbyButton>();
        AddComponent<ReturnLobbyButton>();

        var harmony = new Harmony(LegacyPluginInfo.Guid);
        // PatchAll applies every HarmonyPatch class in this assembly, which includes the Update
        // postfixes on both settlement pages.
        harmony.PatchAll();

        Logger.LogInfo("Loaded: guest-only hold-to-return patches are active.");
        Logger.LogInfo("patch state: " + DescribePatches(harmony));
    }

    /// <summary>
    /// Reports how many prefixes and postfixes are attached to each settlement
    /// page's Update method.
    /// </summary>
    private static string DescribePatches(Harmony harmony)
    {
        // Catching here keeps a lookup failure in the diagnostics from escaping Load after
        // patching has already succeeded.
        try
        {
            return "fail.Update=" + Describe(harmony, typeof(CM_PageExpeditionFail))
                + " | success.Update=" + Describe(harmony, typeof(CM_PageExpeditionSuccess));
        }
        catch (System.Exception ex)
        {
            return "unavailable (" + ex.Message + ")";
        }
    }

    private static string Describe(Harmony harmony, System.Type page)
    {
        var original = AccessTools.Method(page, "Update");
        if (original == null)
        {
            return "target-missing";
        }

        // Harmony returns null when the method carries no patches at all, which is reported
        // separately from a missing method.
        var info = Harmony.GetPatchInfo(original);
        if (info == null)
        {
            return "no-patch-info";
        }

        // For example, a page with one postfix and no prefix yields "pre:0,post:1".
        return "pre:" + info.Prefixes.Count + ",post:" + info.Postfixes.Count;
    }
}
