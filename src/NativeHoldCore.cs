using System;

namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// Owns the countdown used by the cloned native return button. Time is caller-driven so the
/// policy can be tested without Unity; the plugin advances it with unscaled frame deltas.
/// </summary>
public sealed class HoldController
{
    private readonly float requiredSeconds;
    private float elapsedSeconds;
    private bool triggered;

    public HoldController(float requiredSeconds = 1f)
    {
        // The 0.01 floor keeps Progress from dividing by zero or by a negative value. With the
        // 1-second default the floor never applies.
        this.requiredSeconds = Math.Max(0.01f, requiredSeconds);
    }

    public float Progress => Math.Min(1f, elapsedSeconds / requiredSeconds);

    public bool IsHolding => elapsedSeconds > 0f && !triggered;

    /// <summary>Returns true exactly once when a clear press completes the required hold.</summary>
    public bool Tick(bool eligible, bool pressed, float deltaSeconds)
    {
        // Any release or loss of eligibility resets progress, so separate short presses never add
        // up to one hold.
        if (!eligible || !pressed)
        {
            Reset();
            return false;
        }

        // Stays triggered while the press continues, so one press fires at most once, until a
        // release resets it.
        if (triggered)
        {
            return false;
        }

        // Non-positive, NaN and infinite deltas are ignored, so a bad frame cannot finish or
        // corrupt the hold.
        if (deltaSeconds > 0f && !float.IsNaN(deltaSeconds) && !float.IsInfinity(deltaSeconds))
        {
            elapsedSeconds += deltaSeconds;
        }

        if (elapsedSeconds < requiredSeconds)
        {
            return false;
        }

        // Clamped so Progress reads exactly 1 after firing. For example, 61 frames of 1/60 s stop
        // at 1.0, not 1.0167.
        elapsedSeconds = requiredSeconds;
        triggered = true;
        return true;
    }

    public void Reset()
    {
        elapsedSeconds = 0f;
        triggered = false;
    }
}

/// <summary>Native lobby facts sampled immediately before and after the single engine leave call.</summary>
public readonly struct LeaveSnapshot
{
    public LeaveSnapshot(bool? online, bool? inLobby, string state)
    {
        Online = online;
        InLobby = inLobby;
        // A null state becomes empty, so Describe prints unknown and StateChanged treats it as
        // blank.
        State = state ?? string.Empty;
    }

    public bool? Online { get; }
    public bool? InLobby { get; }
    public string State { get; }

    public static LeaveSnapshot Unknown => new(null, null, string.Empty);

    public string Describe() =>
        "online=" + (Online.HasValue ? Online.Value.ToString() : "unknown") +
        " inLobby=" + (InLobby.HasValue ? InLobby.Value.ToString() : "unknown") +
        " state=" + (State.Length == 0 ? "unknown" : State);
}

/// <summary>Decides whether a leave call that reported success actually left the lobby.</summary>
public static class LeaveConfirmationPolicy
{
    /// <summary>
    /// Pending frames count unscaled time, so a leave with no observed change is rolled back after
    /// 3 seconds.
    /// </summary>
    public const float TimeoutSeconds = 3f;

    /// <summary>
    /// One confirmed change is enough: InLobby falling, Online falling, or any observed
    /// change of the game state name.
    /// </summary>
    public static bool IsConfirmed(LeaveSnapshot before, LeaveSnapshot now)
    {
        // Both sides must be real reads. A null before or after, from a failed read, never
        // confirms.
        if (before.InLobby is true && now.InLobby is false)
        {
            return true;
        }

        if (before.Online is true && now.Online is false)
        {
            return true;
        }

        return StateChanged(before.State, now.State);
    }

    public static bool StateChanged(string before, string after)
    {
        // A blank name on either side is never taken as a change.
        if (string.IsNullOrWhiteSpace(before) || string.IsNullOrWhiteSpace(after))
        {
            return false;
        }

        // A read failure cannot be evidence of a leave, in either direction.
        if (before.StartsWith("unknown", StringComparison.Ordinal)
            || after.StartsWith("unknown", StringComparison.Ordinal))
        {
            return false;
        }

        // Compared ordinally, so any different valid name counts: "A" to "B" confirms, while "A"
        // to "A" or "A" to "unknown(...)" does not.
        return !string.Equals(before, after, StringComparison.Ordinal);
    }
}

/// <summary>
/// Fail-closed master gate: a Master read means master and a Guest read means guest; an
/// unreadable provider keeps the last trusted state.
/// </summary>
public static class MasterVisibilityPolicy
{
    public static bool TreatAsMaster(MasterReadResult read, bool hasTrustedState, bool trustedMaster)
    {
        // A definite read always wins. An Unknown read gives master only when a trusted state
        // exists and that state was master.
        return read switch
        {
            MasterReadResult.Guest => false,
            MasterReadResult.Master => true,
            _ => hasTrustedState && trustedMaster,
        };
    }
}
