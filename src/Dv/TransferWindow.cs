using System;

namespace DeltaVMap.Dv;

/// <summary>
///     The phase and rate algebra for co-orbital transfers, parameterised on the two orbital angular velocities.
///     Callers hand over whichever bodies their study concerns, so the same arithmetic serves a departure window from the
///     parking orbit and a synodic period between any two bodies.
/// </summary>
internal static class TransferWindow
{
    public const double TwoPi = 2.0 * Math.PI;

    /// <summary>The target's travelled phase angle at the Hohmann departure instant.</summary>
    public static double TargetPhaseAngle(double aSource, double aTarget, bool retrograde)
    {
        // The target's travel during the transfer half-orbit is π((a1+a2)/(2·a2))^1.5, and π minus
        // that is the lead. For example, a1 = 1 and a2 = 1.524 give about 0.774 rad.
        double travelled = Math.PI * (1.0 - Math.Pow((aSource + aTarget) / (2.0 * aTarget), 1.5));
        // Retrograde measures the lead the other way round, taking it from 2π.
        return retrograde ? TwoPi - ToOrbitAngle(travelled) : ToOrbitAngle(travelled);
    }

    /// <summary>
    ///     The synodic rate: the target's angular rate less the source's, or their sum when retrograde.
    ///     `periodSource` of zero means the source body has no angular rate.
    /// </summary>
    public static double SynodicRate(double periodSource, double periodTarget, bool retrograde)
    {
        // A zero source period gives zero rate instead of dividing by zero, leaving the target's
        // rate alone.
        double source = periodSource != 0 ? TwoPi / periodSource : 0.0;
        double target = TwoPi / periodTarget;
        // For example, source period 1 and target 2, prograde, give π - 2π = -π, so SynodicPeriod
        // is 2.
        return retrograde ? target + source : target - source;
    }

    /// <summary>The seconds between recurrences of the transfer geometry, positive by construction.</summary>
    public static double SynodicPeriod(double periodSource, double periodTarget, bool retrograde)
        => TwoPi / Math.Abs(SynodicRate(periodSource, periodTarget, retrograde));

    /// <summary>Seconds until the relative phase where it crosses the transfer target.</summary>
    /// <param name="offset">A fixed phase advance the crossing sits behind before it counts.</param>
    /// <param name="wrap">False to report the next crossing measured along the rate alone rather than by going around the orbit.</param>
    public static double TimeToWindowSeconds(
        double currentPhase,
        double targetPhase,
        double synodicRate,
        double offset = 0,
        bool wrap = true)
    {
        // The offset moves the target phase, so the crossing counts only after the extra advance.
        double advance = currentPhase - (targetPhase + offset);
        if (wrap)
        {
            // The sign flip measures the remaining angle along the rate's direction. C# % keeps
            // the dividend's sign, so a negative remainder is lifted into [0, 2π) below. For
            // example, a positive rate with current 1 and target 1.5 leaves 0.5 rad.
            advance = (synodicRate > 0 ? -advance : advance) % TwoPi;
            if (advance < 0)
            {
                advance += TwoPi;
            }
        }
        // Without wrap the raw difference is used and may exceed one turn. A zero rate gives
        // infinity, or NaN when the advance is also zero.
        return Math.Abs(advance / synodicRate);
    }

    /// <summary>The eccentricity of the hyperbola the parking orbit's patch point enters, read off its speed past the body.</summary>
    /// <param name="muBody">The central body's gravitational parameter.</param>
    public static double EjectionEccentricity(double vInf, double rPark, double muBody) => 1.0 + rPark * vInf * vInf / muBody;

    /// <summary>The true anomaly off the departure asymptote where the hyperbola meets the parking orbit.</summary>
    /// <param name="muBody">The central body's gravitational parameter.</param>
    public static double EjectionAngle(double vInf, double rPark, double muBody)
    {
        double eccentricity = EjectionEccentricity(vInf, rPark, muBody);
        // For positive inputs e is at least 1, so Acos lands in [π/2, π]. For example, r·v∞²/μ = 1
        // gives e = 2 and 2π/3.
        return Math.Acos(-1 / eccentricity);
    }

    /// <summary>
    ///     The angular offset of the patch-point burn from the craft's phase: the ejection angle taken back from zero when
    ///     outward, from π otherwise.
    /// </summary>
    public static double EjectionBurnOffset(double ejectionAngle, bool outward) => (outward ? 0.0 : Math.PI) - ejectionAngle;

    /// <summary>An orbit angle or a difference of two, reduced into [-π, π].</summary>
    private static double ToOrbitAngle(double inRadians) => ToDeviationAngle(inRadians);

    /// <summary>A directed angle reduced into [-π, π].</summary>
    private static double ToDeviationAngle(double inRadians)
    {
        // % keeps the dividend's sign, leaving (-2π, 2π), so at most one shift of 2π brings it
        // into range.
        double wrapped = inRadians % TwoPi;
        if (wrapped < -Math.PI)
        {
            return wrapped + TwoPi;
        }
        return wrapped > Math.PI ? wrapped - TwoPi : wrapped;
    }
}
