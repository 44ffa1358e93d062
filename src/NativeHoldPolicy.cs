/*
 * Pure helpers for a hold-to-confirm button. They decide whether a hold continues, turn progress
 * into a whole percent and a label, name why a hold was cancelled, and report 25-percent steps as
 * they are crossed.
 */
namespace SelroTra.ReturnToLobbyAnyway
{
    public static class NativeHoldPolicy
    {
        public const int MilestoneStep = 25;

        public static bool ShouldHold(bool canHold, bool hovered, bool pressed)
        {
            return canHold && hovered && pressed;
        }

        public static bool ShouldCancel(bool canHold, bool hovered, bool pressed)
        {
            return !ShouldHold(canHold, hovered, pressed);
        }

        public static int Percent(float progress)
        {
            // NaN and infinite progress give 0 here, because NaN would fail both range checks
            // below and reach the cast.
            if (float.IsNaN(progress) || float.IsInfinity(progress)) return 0;
            if (progress <= 0f) return 0;
            if (progress >= 1f) return 100;
            // Rounds half up: 0.125 gives 12.5 + 0.5 = 13.
            return (int)(progress * 100f + 0.5f);
        }

        public static string ProgressLabel(string language, float progress)
        {
            return ButtonTextPolicy.Label(language, Percent(progress), true);
        }

        public static string GateSignature(string signature, int pageId)
        {
            return signature + "@" + pageId;
        }

        public static string CancelReason(bool canHold, bool pending, bool hovered, bool pressed)
        {
            // The checks run in this order, so an ineligible hold reports pending-leave or
            // not-eligible even if the pointer also left.
            if (!canHold) return pending ? "pending-leave" : "not-eligible";
            if (!hovered) return "pointer-left";
            if (!pressed) return "released";
            return "none";
        }

        public static int CrossedMilestone(int previousPercent, int percent)
        {
            int previous = previousPercent < 0 ? 0 : previousPercent;
            int current = percent < 0 ? 0 : percent > 100 ? 100 : percent;
            if (current <= previous) return 0;
            // Rounds down to a step and reports only the highest one. Previous 20 and percent 57
            // give 50; previous 55 and percent 60 give 50, which is not above 55, so the result is
            // 0.
            int milestone = (current / MilestoneStep) * MilestoneStep;
            return milestone > previous ? milestone : 0;
        }
    }
}
