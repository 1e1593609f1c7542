// Stand-in for the game (KSA): star systems, bodies, orbits and time, plainly from their input.
namespace KSA;

public interface IParentBody
{
    string Id { get; }
    double MeanRadius { get; }
}

public interface IOrbiter
{
    IParentBody Parent { get; }
    Orbit Orbit { get; }
}

/// <summary>A Kepler orbit: its semi-major axis (negative when open) and eccentricity.</summary>
public sealed class Orbit(double semiMajorAxis, double eccentricity = 0)
{
    public double SemiMajorAxis = semiMajorAxis;
    public double Eccentricity = eccentricity;
    public double Periapsis => SemiMajorAxis * (1 - Eccentricity);
    public bool IsBound() => Eccentricity < 1 && SemiMajorAxis > 0;
}

public abstract class Astronomical
{
    public string Id { get; init; } = "";
}

/// <summary>A body of a system: Mu is its gravity parameter (m³/s²).</summary>
public abstract class MassiveBody : Astronomical, IParentBody
{
    public double Mu;
    public double MeanRadius { get; init; }
    public double SurfacePressure;
    public double AtmosphereHeight;
}

public sealed class StellarBody : MassiveBody
{
    public StellarSystem System = null!;
}

public sealed class Celestial : MassiveBody, IOrbiter
{
    public IParentBody Parent { get; init; } = null!;
    public Orbit Orbit { get; init; } = null!;
}

/// <summary>A star system, at a distance in metres from the first one.</summary>
public sealed class StellarSystem
{
    public string Id = "";
    public double Position;
    public List<Astronomical> Bodies = [];
    public IParentBody HomeBody = null!;
}

public static class Universe
{
    public static List<StellarSystem> Systems = [];
    public static StellarSystem CurrentSystem;
    public static double ElapsedSeconds;
    public static readonly GameRules Rules = new();

    public static UniverseTime GetElapsedTime() => new(ElapsedSeconds);

    /// <summary>The system a body lies in: that of the star its parent chain ends at.</summary>
    public static StellarSystem SystemOf(IParentBody body)
    {
        while (body is IOrbiter { Parent: { } parent }) body = parent;
        return (body as StellarBody)?.System;
    }
}

public sealed class GameRules
{
    public bool LifeSupport = true;
}

public readonly struct UniverseTime(double seconds)
{
    private readonly double _seconds = seconds;
    public double Seconds() => _seconds;
    /// <summary>A time past what the clock can count.</summary>
    public bool IsSaturated() => !(Math.Abs(_seconds) < 1e15);
}

public static class Program
{
    public static Vehicle ControlledVehicle;
    public static VehicleEditor Editor;
    public static double PlayerTime;
    public static double GetPlayerTime() => PlayerTime;
}

public sealed class GameSettings
{
    public static GameSettings Current = new();
    public SimulationSettings Simulation = new();
}

public sealed class SimulationSettings
{
    public int VehicleMissionDeltaVMargin = 10;
}

/// <summary>Orbit mechanics the stand-in's timing and delta-v share.</summary>
internal static class Kepler
{
    public const double LightSpeed = 299792458d;

    /// <summary>The cruise speed in m/s, kept to the range a stock mission plans: 0.001 c to just under 0.9 c.</summary>
    public static double Cruise(double speedC) => Math.Clamp(speedC, 0.001, 0.8999999999999999) * LightSpeed;

    public static double LowOrbitRadius(IParentBody body) =>
        body.MeanRadius + VehicleMissionSteps.LowOrbitAltitude(body);

    public static double Mu(IParentBody body) => (body as MassiveBody)?.Mu ?? 0;

    public static double Circular(IParentBody body, double radius) => Math.Sqrt(Mu(body) / radius);

    public static double HohmannTime(double mu, double r1, double r2) =>
        Math.PI * Math.Sqrt(Math.Pow((r1 + r2) / 2, 3) / mu);

    public static double Period(IOrbiter orbiter) =>
        2 * Math.PI * Math.Sqrt(Math.Pow(orbiter.Orbit.SemiMajorAxis, 3) / Mu(orbiter.Parent));

    /// <summary>
    /// The two orbits a transfer runs between around the bodies' nearest common parent: each side is
    /// the body's ancestor that orbits it, or the low orbit when the body is that parent.
    /// </summary>
    public static (IParentBody Centre, double R1, double R2, IOrbiter A, IOrbiter B)? Pair(IParentBody from, IParentBody to)
    {
        var chain = new List<IParentBody>();
        for (IParentBody b = from; b != null; b = (b as IOrbiter)?.Parent) chain.Add(b);
        IOrbiter b2 = null;
        for (IParentBody b = to; b != null; b2 = b as IOrbiter, b = (b as IOrbiter)?.Parent)
        {
            int at = chain.IndexOf(b);
            if (at < 0) continue;
            IOrbiter a = at > 0 ? (IOrbiter)chain[at - 1] : null;
            return (b, a?.Orbit.SemiMajorAxis ?? LowOrbitRadius(b), b2?.Orbit.SemiMajorAxis ?? LowOrbitRadius(b), a, b2);
        }
        return null;
    }
}
