/*
 * Follows which settlement page and anchor are current across repeated Observe calls, counting new
 * pages and anchor swaps within one page.
 */
namespace SelroTra.ReturnToLobbyAnyway
{
    public sealed class SettlementSession
    {
        private bool hasPage;
        private int pageId;
        private int anchorId;

        public int PageRevision { get; private set; }
        public int AnchorChanges { get; private set; }

        public bool Observe(int currentPageId, int currentAnchorId)
        {
            // The first call always counts as a new page; a new page also adopts its anchor
            // without adding to AnchorChanges.
            if (!hasPage || pageId != currentPageId)
            {
                hasPage = true;
                pageId = currentPageId;
                anchorId = currentAnchorId;
                PageRevision++;
                return true;
            }

            if (anchorId != currentAnchorId)
            {
                anchorId = currentAnchorId;
                AnchorChanges++;
            }
            return false;
        }

        public static bool IsPageChange(int previousPageId, int currentPageId)
        {
            return previousPageId != currentPageId;
        }
    }
}
