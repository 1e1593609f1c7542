using KSA;

namespace DeltaVMap.Dv;

/// <summary>The elliptic/hyperbolic verdicts a craft can be in, and the map states of a body it routes between.</summary>
internal enum StateKind
{
    Elliptic,
    Hyperbolic,
    Open,
    Surface,
    LowOrbit,
    Transfer,
    Intercept
}

/// <summary>
///     The classification a propagated leg is printed with.
/// </summary>
internal readonly struct ClassifiedState
{
    /// <summary>
    /// Callers passing only kind and radius never mark an open cruise.
    /// </summary>
    public ClassifiedState(StateKind kind, double radius, bool isOpenCruise = false)
    {
        Kind = kind;
        Radius = radius;
        IsOpenCruise = isOpenCruise;
    }

    public readonly StateKind Kind;
    public readonly double Radius;
    public readonly bool IsOpenCruise;
}
