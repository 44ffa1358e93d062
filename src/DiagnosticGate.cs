using System.Collections.Generic;

namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// A hard ceiling on diagnostic log traffic. Emitting only on a <i>change</i> is not enough on its
/// own: a genuine change can still flip every frame and burst. This caps both the total emission
/// count and the number of distinct signatures, so it bounds the worst case rather than hoping the
/// dedup logic is right.
/// </summary>
public sealed class DiagnosticGate
{
    private readonly int maxEmits;
    private readonly int maxSignatures;
    private readonly HashSet<string> seen = new();
    private bool suppressionNoticeTaken;

    public DiagnosticGate(int maxEmits = 32, int maxSignatures = 128)
    {
        // Limits below 1 are raised to 1, so every gate lets at least one message through.
        this.maxEmits = maxEmits < 1 ? 1 : maxEmits;
        this.maxSignatures = maxSignatures < 1 ? 1 : maxSignatures;
    }

    public int Emitted { get; private set; }

    public bool Suppressed { get; private set; }

    public bool CanEmit => !Exhausted;

    /// <summary>
    /// A signature is added only when it is emitted, so seen.Count always equals Emitted. The
    /// signature cap matters only when it is below maxEmits; new(16, 64) is exhausted after 16
    /// emits.
    /// </summary>
    public bool Exhausted => Emitted >= maxEmits || seen.Count >= maxSignatures;

    /// <summary>True if this signature has not been logged before and we are still under budget.</summary>
    public bool ShouldEmit(string? signature)
    {
        if (Exhausted)
        {
            // Any attempt after the budget is exhausted marks the gate as suppressed.
            Suppressed = true;
            return false;
        }
        // Null or empty signatures and repeats are refused without using any budget.
        if (string.IsNullOrEmpty(signature))
            return false;
        if (!seen.Add(signature!))
            return false;

        Emitted++;
        return true;
    }

    /// <summary>
    /// Returns true at most once, and only after exhaustion, so a caller can log a single "further
    /// output suppressed" notice.
    /// </summary>
    public bool TakeSuppressionNotice()
    {
        if (!Exhausted || suppressionNoticeTaken)
            return false;
        suppressionNoticeTaken = true;
        Suppressed = true;
        return true;
    }
}
