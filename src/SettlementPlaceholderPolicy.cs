/*
 * Recognizes default editor placeholder strings and offers Replacement for them. Both the input
 * and each known placeholder go through SettlementAnchorPolicy.Normalize, so matching ignores
 * case, tags and extra whitespace.
 */
namespace SelroTra.ReturnToLobbyAnyway
{
    public static class SettlementPlaceholderPolicy
    {
        public const string Replacement = "";
        private static readonly string[] KnownPlaceholders =
        {
            "Button text",
            "Header text",
            "Main text",
            "New Text",
            "Click Me",
            "No translation (id:41)"
        };

        public static int KnownCount => KnownPlaceholders.Length;

        public static bool IsPlaceholder(string value)
        {
            string normalized = Normalize(value);
            // Null, empty or tag-only input normalizes to empty and is never a placeholder.
            if (normalized.Length == 0) return false;
            for (int i = 0; i < KnownPlaceholders.Length; i++)
            {
                if (string.Equals(normalized, Normalize(KnownPlaceholders[i]), System.StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static bool TryGetReplacement(string current, out string replacement)
        {
            // replacement is set to current first, so callers get the input back when false is
            // returned.
            replacement = current;
            if (!IsPlaceholder(current)) return false;
            replacement = Replacement;
            return true;
        }

        public static string Normalize(string value)
        {
            return SettlementAnchorPolicy.Normalize(value);
        }
    }
}
