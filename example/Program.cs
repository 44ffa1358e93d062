// Plays the host's part through the stand-ins in stubs/: the BepInEx loader loads the plug-in, the
// game shows one settlement page, and the player holds the plug-in's button with the page's cursor.
// Usage: dotnet run --project example -- [fail|success] [guest|host] [seconds]
using System;
using System.Globalization;
using CellMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SelroTra.ReturnToLobbyAnyway;
using SNetwork;
using TMPro;
using UnityEngine;

bool success = args.Length > 0 && args[0] == "success";
bool host = args.Length > 1 && args[1] == "host";
float seconds = args.Length > 2 ? float.Parse(args[2], CultureInfo.InvariantCulture) : 1.2f;

// As the loader: it creates the plug-in and calls Load; the config comes from BepInEx/config/.
new Plugin().Load();

// As the game: the local player is in an online lobby, on the expedition's end page.
SNet.IsOnline = true;
SNet.IsInLobby = true;
SNet.IsMaster = host;
SNet.Lobbies = new SNet_LobbyManager();
GameStateManager.CurrentStateName = success ? eGameStateName.ExpeditionSuccess : eGameStateName.ExpeditionFail;
CM_PageBase page = Host.CreatePage(success);

Host.RunSeconds(0.1f);
page.CursorWorldPosition = Host.ClonePosition(page);
page.MainButtonStatus = true;
Host.RunSeconds(seconds);
page.MainButtonStatus = false;
Host.RunSeconds(0.5f);

Console.WriteLine("Still in the lobby: " + SNet.IsInLobby);

/// <summary>The game's side: a settlement page and the engine's frames, 60 a second.</summary>
public static class Host
{
    public const float FrameSeconds = 1f / 60f;

    /// <summary>
    /// An active settlement page with its native return row (a text and a collider) and one item
    /// whose text asks the player to wait for the host.
    /// </summary>
    public static CM_PageBase CreatePage(bool success)
    {
        var pageObject = new GameObject();
        CM_PageBase page = success
            ? pageObject.AddComponent<CM_PageExpeditionSuccess>()
            : pageObject.AddComponent<CM_PageExpeditionFail>();
        page.m_isActive = true;

        CM_Item row = CreateItem(pageObject, new Vector3(0f, -200f, 0f), success ? "LEAVE EXPEDITION" : "RETURN TO LOBBY");
        row.m_collider = row.gameObject.AddComponent<BoxCollider2D>();
        row.m_collider.size = new Vector2(300f, 40f);
        CM_Item waiting = CreateItem(pageObject, new Vector3(0f, -120f, 0f), "Waiting for the host to return to the lobby");
        page.m_allItems = new Il2CppReferenceArray<CM_Item>(new[] { row, waiting });

        if (page is CM_PageExpeditionFail fail)
            fail.m_btnGoToLobby = row;
        else
            ((CM_PageExpeditionSuccess)page).m_btnLeaveExpedition = row;
        return page;
    }

    /// <summary>The page's native return row.</summary>
    public static CM_Item Row(CM_PageBase page) => page is CM_PageExpeditionFail fail
        ? fail.m_btnGoToLobby
        : ((CM_PageExpeditionSuccess)page).m_btnLeaveExpedition;

    /// <summary>Where the plug-in puts its clone: 70 units below the native row.</summary>
    public static Vector3 ClonePosition(CM_PageBase page) =>
        Row(page).transform.position + new Vector3(0f, -70f, 0f);

    public static void RunSeconds(float seconds)
    {
        for (int frame = (int)MathF.Round(seconds / FrameSeconds); frame > 0; frame--)
            EngineLoop.RunFrame(FrameSeconds);
    }

    private static CM_Item CreateItem(GameObject page, Vector3 position, string text)
    {
        var itemObject = new GameObject();
        itemObject.transform.parent = page.transform;
        itemObject.transform.localPosition = position;
        itemObject.AddComponent<TextMeshPro>().text = text;
        return itemObject.AddComponent<CM_Item>();
    }
}
