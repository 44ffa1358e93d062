/*
 * Tracks one leave request through its states. Complete records the outcome of a leave call, and
 * an accepted call stays Pending until Confirm marks it Requested or TickPending times it out.
 * Rejected, failed and timed-out calls add a failure and clear the request, so a new hold can
 * start. Release clears state but keeps the count, while Reset also zeroes it.
 */
namespace SelroTra.ReturnToLobbyAnyway
{
    public enum LeaveCallResult
    {
        NotReady,
        Threw,
        Accepted
    }

    public sealed class ReturnRequestState
    {
        private float pendingSeconds;

        public bool Requested { get; private set; }
        public bool Pending { get; private set; }
        public int FailureCount { get; private set; }
        public float PendingSeconds => pendingSeconds;
        /// <summary>
        /// Holding is allowed only when no request is pending or confirmed.
        /// </summary>
        public bool CanHold => !Requested && !Pending;

        public bool ShouldDraw(bool eligible)
        {
            return eligible && !Requested;
        }

        public void Complete(LeaveCallResult result)
        {
            // Accepted only starts the pending timer; Requested stays unchanged until Confirm.
            if (result == LeaveCallResult.Accepted)
            {
                Pending = true;
                pendingSeconds = 0f;
                return;
            }

            Pending = false;
            pendingSeconds = 0f;
            Requested = false;
            FailureCount++;
        }

        public void Confirm()
        {
            Pending = false;
            pendingSeconds = 0f;
            Requested = true;
        }

        /// <summary>
        /// Advances the pending-request timer and times it out (counting a failure and
        /// allowing a retry) once it is reached. Returns true if it timed out.
        /// </summary>
        public bool TickPending(float deltaSeconds, float timeoutSeconds)
        {
            if (!Pending) return false;
            // Zero, negative, NaN or infinite deltas add nothing, but a timeout already reached
            // still fires; with a timeout of 0, the first tick times out.
            if (deltaSeconds > 0f && !float.IsNaN(deltaSeconds) && !float.IsInfinity(deltaSeconds))
            {
                pendingSeconds += deltaSeconds;
            }
            if (pendingSeconds < timeoutSeconds) return false;
            Pending = false;
            pendingSeconds = 0f;
            Requested = false;
            FailureCount++;
            return true;
        }

        public void Release()
        {
            Requested = false;
            Pending = false;
            pendingSeconds = 0f;
        }

        public void Reset()
        {
            Requested = false;
            Pending = false;
            pendingSeconds = 0f;
            FailureCount = 0;
        }
    }
}
