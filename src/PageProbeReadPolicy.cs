namespace SelroTra.ReturnToLobbyAnyway;

/// <summary>
/// Contains the page boundary's exception-safety contract in a runtime-unit-testable shape. It does
/// not inspect Unity or IL2CPP objects; adapter code passes native field reads as delegates.
/// </summary>
public static class PageProbeReadPolicy
{
    /// <summary>Reads the page flag best-effort and never lets a throwing native read escape.</summary>
    public static bool TryReadActiveFlag(System.Func<bool> read, out bool value)
    {
        // Value is false on every failure path, including a null delegate. Callers must check the
        // return value, not value.
        value = false;
        if (read is null)
            return false;
        try
        {
            value = read();
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}
