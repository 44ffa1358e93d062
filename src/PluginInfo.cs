/*
 * Declares the three-state master read result and the plugin's identifier, name and version
 * constants.
 */
namespace SelroTra.ReturnToLobbyAnyway
{
    public enum MasterReadResult { Unknown, Guest, Master }

    internal static class PluginInfo
    {
        internal const string Guid = "PribeFen.ReturnToLobbyAnyway";
        internal const string Name = "ReturnToLobbyAnyway";
        internal const string Version = "1.0.5";
    }
}
