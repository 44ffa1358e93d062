/*
 * Keeps the latest master read and the last definite Guest or Master answer, which Unknown reads
 * never overwrite. Observe updates both before passing them to
 * MasterVisibilityPolicy.TreatAsMaster, and DescribeFallback reports which case applied.
 */
namespace SelroTra.ReturnToLobbyAnyway
{
    public sealed class MasterState
    {
        public MasterReadResult LastRead { get; private set; } = MasterReadResult.Unknown;
        public bool HasTrusted { get; private set; }
        public bool TrustedIsMaster { get; private set; }
        public int FailedReads { get; private set; }

        public bool Observe(MasterReadResult read)
        {
            LastRead = read;
            // For example, Master followed by Unknown leaves TrustedIsMaster true and raises
            // FailedReads to 1.
            if (read == MasterReadResult.Unknown)
            {
                FailedReads++;
            }
            else
            {
                HasTrusted = true;
                TrustedIsMaster = read == MasterReadResult.Master;
            }

            return MasterVisibilityPolicy.TreatAsMaster(read, HasTrusted, TrustedIsMaster);
        }

        public string DescribeFallback()
        {
            if (LastRead != MasterReadResult.Unknown) return "read";
            if (!HasTrusted) return "unknown, no trusted history, treated as guest";
            return TrustedIsMaster ? "unknown, keeping last trusted master" : "unknown, keeping last trusted guest";
        }
    }
}
