/*
 * Classifies on-screen text as copy asking the player to wait, rated stronger when it also names
 * the host, and picks the settlement page element to anchor to by a fixed priority. Text is
 * normalized first: anything between angle brackets is dropped, letters are lowercased and
 * whitespace is collapsed. It is then checked for length and letter count, and matched by ordinal
 * substring against the two word lists. The Describe overloads turn both enums into short strings.
 */
using System.Collections.Generic;
using System.Text;

namespace SelroTra.ReturnToLobbyAnyway
{
    public enum WaitingCopyStrength
    {
        None,
        Weak,
        Strong
    }

    public enum AnchorCandidate
    {
        None,
        PageWaitingText,
        ItemWaitingCopy,
        PageWaitingTextSlot,
        NativeReturnButton
    }

    public static class SettlementAnchorPolicy
    {
        /// <summary>
        /// Normalized text longer than this, or shorter than two characters, is never classed as
        /// waiting copy.
        /// </summary>
        public const int MaxCopyLength = 240;

        /// <summary>
        /// Entries are matched as ordinal substrings of normalized, lowercased text, so an entry
        /// with uppercase letters could never match, and a short stem matches every longer word
        /// that contains it.
        /// </summary>
        private static readonly string[] WaitWords = new[]
        {
            "wait", "等待", "待機", "待机", "お待ち", "待って", "대기", "기다",
            //ru/fr/de/es/pt/it/pl/tr: wait
            "ожида", "attente", "warten", "espera", "aguard", "attesa", "czek", "beklen",
            "en attendant", "waiting"
        };

        /// <summary>
        /// Checked only after a wait word has matched; any hit here upgrades the result from Weak
        /// to Strong.
        /// </summary>
        private static readonly string[] HostWords = new[]
        {
            "host", "master", "leader", "廳主", "厅主", "房主", "主機", "主机",
            "室主", "隊長", "队长", "ホスト", "호스트",
            //ru/fr/de/es/pt/it/pl/tr: room-owner category
            "хост", "хозяин", "hôte", "hote", "anfitri", "gospodarz",
            "ev sahibi", "sunucu", "oda sahibi"
        };

        public static WaitingCopyStrength Classify(string value)
        {
            string lower = Normalize(value);
            if (lower.Length < 2 || lower.Length > MaxCopyLength) return WaitingCopyStrength.None;
            if (IsMostlyDigitsOrPunctuation(lower)) return WaitingCopyStrength.None;
            if (!ContainsAny(lower, WaitWords)) return WaitingCopyStrength.None;
            // Example: "Waiting for the <b>Host</b>" normalizes to "waiting for the host", which
            // matches "wait" and then "host", so the result is Strong.
            return ContainsAny(lower, HostWords) ? WaitingCopyStrength.Strong : WaitingCopyStrength.Weak;
        }

        public static bool IsWaitingCopy(string value)
        {
            return Classify(value) != WaitingCopyStrength.None;
        }

        public static string Describe(WaitingCopyStrength strength)
        {
            switch (strength)
            {
                case WaitingCopyStrength.Weak: return "weak";
                case WaitingCopyStrength.Strong: return "strong";
                default: return "none";
            }
        }

        public static AnchorCandidate ChooseAnchor(
            bool pageWaitingTextUsable,
            bool itemWaitingCopyFound,
            bool pageWaitingTextSlotUsable,
            bool nativeReturnButtonUsable)
        {
            // The first usable candidate wins, in this order; when every flag is false the result
            // is None.
            if (pageWaitingTextUsable) return AnchorCandidate.PageWaitingText;
            if (itemWaitingCopyFound) return AnchorCandidate.ItemWaitingCopy;
            if (pageWaitingTextSlotUsable) return AnchorCandidate.PageWaitingTextSlot;
            if (nativeReturnButtonUsable) return AnchorCandidate.NativeReturnButton;
            return AnchorCandidate.None;
        }

        public static AnchorCandidate ChooseAnchor(
            bool pageWaitingTextUsable,
            bool itemWaitingCopyFound,
            bool pageWaitingTextSlotUsable,
            bool nativeReturnButtonUsable,
            bool pageTextIsPlaceholder)
        {
            // A literal uGUI editor placeholder is not usable onboarding copy even if its
            // role/asset slot is otherwise healthy; use an item copy or the safer native button.
            if (pageTextIsPlaceholder)
            {
                pageWaitingTextUsable = false;
                pageWaitingTextSlotUsable = false;
            }
            // The item copy and native button flags pass through unchanged.
            return ChooseAnchor(pageWaitingTextUsable, itemWaitingCopyFound, pageWaitingTextSlotUsable, nativeReturnButtonUsable);
        }

        public static string Describe(AnchorCandidate candidate)
        {
            switch (candidate)
            {
                case AnchorCandidate.PageWaitingText: return "page-waiting-text";
                case AnchorCandidate.ItemWaitingCopy: return "item-waiting-copy";
                case AnchorCandidate.PageWaitingTextSlot: return "page-waiting-text-slot";
                case AnchorCandidate.NativeReturnButton: return "page-return-button";
                default: return "none";
            }
        }

        public static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var builder = new StringBuilder(value.Length);
            bool insideTag = false;
            // Tags are removed by skipping from each '<' to the next '>', so a lone '<' hides the
            // rest of the string and a lone '>' is simply dropped.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '<') { insideTag = true; continue; }
                if (c == '>') { insideTag = false; continue; }
                if (insideTag) continue;
                // Every whitespace character becomes a plain space, so CollapseSpaces only has to
                // look for ' '.
                builder.Append(char.IsWhiteSpace(c) ? ' ' : char.ToLowerInvariant(c));
            }

            return CollapseSpaces(builder.ToString());
        }

        private static string CollapseSpaces(string value)
        {
            var builder = new StringBuilder(value.Length);
            bool previousSpace = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == ' ')
                {
                    // A space is kept only after a non-space, so leading spaces are skipped and
                    // each run shrinks to one; Trim then removes a trailing space.
                    if (!previousSpace && builder.Length > 0) builder.Append(c);
                    previousSpace = true;
                    continue;
                }
                previousSpace = false;
                builder.Append(c);
            }
            return builder.ToString().Trim();
        }

        private static bool IsMostlyDigitsOrPunctuation(string text)
        {
            int letters = 0;
            foreach (char c in text)
            {
                // Only letters count, so "1:23!" with none, or "a1" with one, is rejected by
                // Classify.
                if (char.IsLetter(c)) letters++;
            }
            return letters < 2;
        }

        private static bool ContainsAny(string text, IReadOnlyList<string> words)
        {
            for (int i = 0; i < words.Count; i++)
            {
                // Ordinal search applies no culture rules, which is why the text must already be
                // lowercased.
                if (text.IndexOf(words[i], System.StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
    }
}
