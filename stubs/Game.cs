// Stand-in for the game itself (its CellMenu pages and items, SNetwork and GameStateManager): not the
// game, only the members the plug-in calls, with public state that a host player sets.
#nullable disable
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace CellMenu
{
    /// <summary>A cell-menu row: its texts are the TextMeshPro components on it and below it.</summary>
    public class CM_Item : MonoBehaviour
    {
        public BoxCollider2D m_collider;
        public bool m_isHovering;
        public UnityEvent m_onBtnPress = new();
        public Il2CppSystem.Action<int> OnBtnPressCallback;
        public Il2CppSystem.Action<bool> OnBtnHoverChanged;

        public Il2CppReferenceArray<TextMeshPro> GetTexts() =>
            new(gameObject.GetComponentsInChildren<TextMeshPro>().ToArray());

        /// <summary>Writes the item's first text.</summary>
        public void SetText(string text)
        {
            Il2CppReferenceArray<TextMeshPro> texts = GetTexts();
            if (texts.Length > 0)
                texts[0].SetText(text, true);
        }

        public void SetOnBtnPressCallback(Il2CppSystem.Action<int> callback) => OnBtnPressCallback = callback;

        public void SetButtonEnabled(bool enabled)
        {
            if (m_collider != null)
                m_collider.enabled = enabled;
        }

        /// <summary>The stand-in lays out no text, so the collider keeps its size.</summary>
        public void UpdateColliderOffset() { }
    }

    public class CM_PageBase : MonoBehaviour
    {
        public bool m_isActive;
        public Il2CppReferenceArray<CM_Item> m_allItems;

        /// <summary>The player's cell-menu cursor, set by the host.</summary>
        public Vector3 CursorWorldPosition { get; set; }

        /// <summary>Whether the player's main button is down, set by the host.</summary>
        public bool MainButtonStatus { get; set; }
    }

    public class CM_PageExpeditionFail : CM_PageBase
    {
        public TextMeshPro m_returnToLobby_text;
        public CM_Item m_btnGoToLobby;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }

    public class CM_PageExpeditionSuccess : CM_PageBase
    {
        public CM_Item m_btnLeaveExpedition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }
}

namespace SNetwork
{
    public static class SNet
    {
        public static bool IsMaster { get; set; }
        public static bool IsOnline { get; set; }
        public static bool IsInLobby { get; set; }
        public static SNet_LobbyManager Lobbies { get; set; }
    }

    public class SNet_LobbyManager
    {
        /// <summary>Leaves the lobby the local player is in.</summary>
        public void LeaveLobby() => SNet.IsInLobby = false;
    }
}

public enum eGameStateName
{
    Lobby,
    ExpeditionFail,
    ExpeditionSuccess
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; set; }
}
