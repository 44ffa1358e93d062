/// <summary>
/// Decides whether the button is shown and, if it is not, which single cause hid it, then says
/// whether that cause deserves a warning and turns it into a log string. Decide checks causes in a
/// fixed order and reports the first that matches. ShouldShow is a simpler yes-or-no form that
/// takes a boolean page flag.
/// </summary>
public enum PagePresence
{
    NoPage,
    ReadFailed,
    Destroyed,
    Inactive,
    Active
}

namespace SelroTra.ReturnToLobbyAnyway
{
    public enum HideCause
    {
        None,
        MasterHidden,
        NoPage,
        PageGone,
        PageInactive,
        PageReadFailed,
        PlacementHidden
    }

    public static class VisibilityPolicy
    {
        public static bool ShouldShow(bool isMaster, bool settlementPageActive, bool placementAvailable)
        {
            return !isMaster && settlementPageActive && placementAvailable;
        }

        public static HideCause Decide(bool isMaster, PagePresence page, bool placementAvailable)
        {
            // NoPage is checked before isMaster, so a master with no page reports no-page and logs
            // no warning; once a page is present, master outranks every page state.
            if (page == PagePresence.NoPage) return HideCause.NoPage;
            if (isMaster) return HideCause.MasterHidden;
            if (page == PagePresence.ReadFailed) return HideCause.PageReadFailed;
            if (page == PagePresence.Destroyed) return HideCause.PageGone;
            if (page == PagePresence.Inactive) return HideCause.PageInactive;
            if (!placementAvailable) return HideCause.PlacementHidden;
            return HideCause.None;
        }

        // NoPage is routine: the button exists only on the settlement page, so its absence
        // is not worth a warning. None means the button is shown, so nothing is hidden.
        public static bool ShouldLogWarning(HideCause cause)
        {
            return cause != HideCause.NoPage && cause != HideCause.None;
        }

        public static string Describe(HideCause cause, string placementReason)
        {
            switch (cause)
            {
                case HideCause.MasterHidden: return "master-hidden";
                case HideCause.NoPage: return "no-page";
                case HideCause.PageGone: return "page-gone";
                case HideCause.PageInactive: return "page-inactive";
                case HideCause.PageReadFailed: return "page-read-failed";
                case HideCause.PlacementHidden:
                    // A null or empty placementReason is written as placement:unavailable.
                    return "placement:" + (string.IsNullOrEmpty(placementReason) ? "unavailable" : placementReason);
                default: return "eligible";
            }
        }
    }
}
