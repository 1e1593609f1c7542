using KSA;

namespace DeltaVMap.Dv;

/// <summary>The slice of the propellant arithmetic a node-creation confirmation surfaces for one burn, per leg.</summary>
internal readonly struct PropellantNeed
{
    /// <param name="needed">The propellant the burn consumes at its extra velocity.</param>
    /// <param name="available">The propellant left over after it.</param>
    /// <param name="shortfallDv">The velocity the leg falls short by, zero while it fits.</param>
    /// <param name="extraPropellant">The mass of propellant past the leg's own tanks the velocity asks for.</param>
    /// <param name="log10MassRatio">The log of the mass ratio the Tsiolkovsky equation gives it, infinite without burnable mass.</param>
    public PropellantNeed(double needed, double available, double shortfallDv, double extraPropellant, double log10MassRatio)
    {
        // Values are stored as given, so an infinite Log10MassRatio passes through unchanged.
        Needed = needed;
        Available = available;
        ShortfallDv = shortfallDv;
        ExtraPropellant = extraPropellant;
        Log10MassRatio = log10MassRatio;
    }

    public readonly double Needed;
    public readonly double Available;
    public readonly double ShortfallDv;
    public readonly double ExtraPropellant;
    public readonly double Log10MassRatio;

    /// <summary>
    /// Only a positive shortfall fails. Zero fits, and so does NaN, because the test is negated.
    /// </summary>
    public bool Feasible => !(ShortfallDv > 0);
}
