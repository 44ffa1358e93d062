/*
 * Counts the items whose owner, as given by ownerOf, equals ownerId under ordinal comparison; a
 * null sequence, a null selector or an empty ownerId gives 0.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.ReturnToLobbyAnyway
{
    public static class OwnedPatchCountPolicy
    {
        public static int Count<T>(IEnumerable<T> patches, Func<T, string> ownerOf, string ownerId)
        {
            if (patches == null || ownerOf == null || string.IsNullOrEmpty(ownerId)) return 0;
            int count = 0;
            foreach (T patch in patches)
            {
                if (string.Equals(ownerOf(patch), ownerId, StringComparison.Ordinal)) count++;
            }
            return count;
        }
    }
}
