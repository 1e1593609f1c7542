using System;
using KSA;

namespace DeltaVMap.Dv;

/// <summary>
/// WetMass is the full stage, BurnedMass its propellant, WetMass - BurnedMass the dry mass, and
/// DeltaV = ve·ln(wet/dry).
/// </summary>
internal static class RocketPropellant
{
    /// <summary>
    ///     The fraction of a stage's own propellant the Tsiolkovsky equation spends across a velocity of the given size, one
    ///     within the stage's DeltaV, in its closed form.
    /// </summary>
    public static double BurnedShare(in StageMass stage, double dv)
    {
        if (dv >= stage.DeltaV)
        {
            return 1;
        }
        // The negated test sends zero, negatives and NaN to no burn.
        if (!(dv > 0))
        {
            return 0;
        }
        double massFraction = (stage.WetMass - stage.BurnedMass) / stage.WetMass;
        // With f = dry/wet, the share is (1 - f^(dv/DeltaV))/(1 - f). For example, wet 10 and
        // burned 5 give f = 0.5, and dv = DeltaV/2 gives 0.586. When f falls outside (0, 1) the
        // share is linear instead.
        return massFraction > 0 && massFraction < 1 ? (1d - Math.Pow(massFraction, dv / stage.DeltaV)) / (1d - massFraction) : dv / stage.DeltaV;
    }

    /// <summary>
    ///     The log of the mass ratio the Tsiolkovsky equation gives one velocity past the stage's own.
    /// </summary>
    public static double Log10MassRatio(in StageMass stage, double extraDv)
    {
        double dryMass = stage.WetMass - stage.BurnedMass;
        // DeltaV / ln(wet/dry) is the exhaust velocity. Dividing the total velocity by it gives
        // the natural log of the mass ratio, and dividing by ln 10 converts that to base 10.
        return dryMass > 0 && stage.BurnedMass > 0 && stage.DeltaV > 0
            ? (stage.DeltaV + extraDv) / (stage.DeltaV / Math.Log(stage.WetMass / dryMass)) / Math.Log(10)
            : double.PositiveInfinity;
    }

    /// <summary>The propellant mass the Tsiolkovsky equation spends on one velocity off the state its burn starts from.</summary>
    public static double ExtraPropellant(in StageMass stage, double extraDv)
    {
        double dryMass = stage.WetMass - stage.BurnedMass;
        // The dry mass times e^(total velocity/ve) is the wet mass needed, and the stage's WetMass
        // is taken from it. With extraDv 0 this gives zero.
        return dryMass > 0 && stage.BurnedMass > 0 && stage.DeltaV > 0
            ? dryMass * Math.Exp((stage.DeltaV + extraDv) / (stage.DeltaV / Math.Log(stage.WetMass / dryMass))) - stage.WetMass
            : double.PositiveInfinity;
    }
}
