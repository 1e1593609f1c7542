// Stand-in for the game (KSA): vessels, part trees, modules, stages, life support and the editor,
// computing plainly from the parts what the game would compute.
using Brutal.Numerics;

namespace KSA;

public sealed class Vehicle : Astronomical, IOrbiter
{
    public PartTree Parts = new();
    public IParentBody Parent { get; set; }
    public Orbit Orbit { get; set; }
    public bool Landed;
    public double Latitude;
    public IEnumerable<IVASeat> Crew => Parts.Parts.SelectMany(p => p.Seats);
}

[Flags]
public enum DerivedData { None = 0, Modules = 1, AtmosphereReady = 2, PressuredStages = 4 }

public readonly record struct ModuleCount(int NumModules);

public sealed class ModuleList(IEnumerable<Module> modules)
{
    public IEnumerable<T> Get<T>() => modules.OfType<T>();
}

public sealed class PartTree
{
    // What derived data the game still has to work out for this tree.
    private DerivedData _derivedDirty = DerivedData.None;
    public List<Part> Parts = [];
    public VehicleMissionPlan VehicleMission;
    public bool HasUnsavedChanges;
    public SupplyStore Moles;
    public HabitatZone[] Zones = [];
    public SequenceList SequenceList = new();

    public int Count => Parts.Count;
    public ModuleList Modules => new(Parts.SelectMany(p => p.Modules.All));
    public ModuleCount Controls => new(Modules.Get<Control>().Count());
    public HabitatZone[] EnsureHabitatZones() => Zones;

    public Part Add(Part part)
    {
        Parts.Add(part);
        part.Tree = this;
        return part;
    }

    /// <summary>The assembly's box: the parts stacked along X, as wide as the widest.</summary>
    public (double3, double3) ComputeBoundingBoxAsmb()
    {
        double width = Parts.Count == 0 ? 0 : Parts.Max(p => p.Diameter);
        return (new double3(0, -width / 2, -width / 2), new double3(Parts.Sum(p => p.Length), width / 2, width / 2));
    }
}

public sealed class Part
{
    public PartTree Tree;
    public double Diameter = 1, Length = 1;
    public List<IVASeat> Seats = [];
    public readonly PartModules Modules = new();

    public Part With(Module module)
    {
        module.Parent = this;
        Modules.All.Add(module);
        return this;
    }
}

public sealed class PartModules
{
    public readonly List<Module> All = [];
    public IEnumerable<T> Get<T>() => All.OfType<T>();
}

public abstract class Module
{
    public Part Parent;
}

public sealed class Control : Module { }

public sealed class Battery : Module
{
    public double Charge; // J
}

public sealed class PowerSupply : Module
{
    public double Watts;
}

public enum PowerHold { None, Boot, Failed, StormFailure }

public enum PowerSwitchMode { On, Off }

public sealed class PowerConsumer : Module
{
    public double Watts;
    public bool PowerSwitch = true;
    public PowerSwitchMode Mode;
    public PowerHold Hold;

    /// <summary>Switched on, not held down, and with charge or supply aboard to run on.</summary>
    public bool IsSwitchedOn()
    {
        if (Mode == PowerSwitchMode.Off || Hold is PowerHold.Failed or PowerHold.StormFailure) return false;
        var modules = Parent.Tree.Modules;
        return modules.Get<Battery>().Any(b => b.Charge > 0) || modules.Get<PowerSupply>().Any(s => s.Watts > 0);
    }
}

public readonly record struct KeyHash(ulong Value)
{
    public static KeyHash Zero => default;
}

public sealed class IVASeat
{
    public KeyHash AssignedKittenHash;
}

/// <summary>A crewed volume: its parts and its air volume in m³.</summary>
public sealed class HabitatZone
{
    public List<Part> Parts = [];
    public double Volume;

    public static HabitatZone FindZone(PartTree tree, Part part) =>
        tree.Zones.FirstOrDefault(z => z.Parts.Contains(part));
}

public enum MissionSupply { Air, Scrubber, Water, Food }

/// <summary>The moles of each supply aboard, indexed by MissionSupply.</summary>
public sealed class SupplyStore
{
    public double[] States = new double[4];
}

/// <summary>How long each supply lasts a zone's crew, in seconds, indexed by MissionSupply.</summary>
public sealed record LifeSupportForecast(int Crew, double[] Seconds);

public static class LifeSupport
{
    /// <summary>Moles a kitten uses a second: oxygen, CO2 scrubbed, water, food.</summary>
    public static readonly double[] UsePerKitten = [3.0e-4, 2.7e-4, 1.9e-3, 6.0e-4];

    /// <summary>The oxygen in the cabins' air, 8.7 mol to the m³.</summary>
    public static double GetFlightAir(PartTree tree) => tree.Zones.Sum(z => z.Volume) * 8.7;

    /// <summary>Each zone's share of the stores, by its crew, against that crew's use.</summary>
    public static void ComputeZoneForecasts(PartTree tree, double[] states, object crewPlan, bool inEditor,
        double flightAir, List<LifeSupportForecast> forecasts)
    {
        int Crew(HabitatZone z) => z.Parts.Sum(p => p.Seats.Count(s => s.AssignedKittenHash != KeyHash.Zero));
        int total = tree.Zones.Sum(Crew);
        foreach (HabitatZone zone in tree.Zones)
        {
            int crew = Crew(zone);
            var seconds = new double[4];
            for (int s = 0; s < 4; s++)
            {
                double store = states[s] + (s == (int)MissionSupply.Air ? flightAir : 0);
                seconds[s] = crew == 0 ? double.PositiveInfinity : store / total / UsePerKitten[s];
            }
            forecasts.Add(new LifeSupportForecast(crew, seconds));
        }
    }
}

public enum MissionSupplyVerdict { None, Enough, Short }

public readonly record struct ZoneMission(MissionSupplyVerdict Verdict, MissionSupply FirstSupply, UniverseTime ShortBy);

public static class MissionSupplies
{
    /// <summary>For each crewed zone, the supply that runs out first against the whole trip.</summary>
    public static void Compute(PartTree tree, HabitatZone[] zones, List<LifeSupportForecast> forecasts,
        ref MissionLegs budgets, List<ZoneMission> missions)
    {
        missions.Clear();
        double trip = budgets.Out.Seconds() + budgets.Stay.Seconds() + budgets.Back.Seconds();
        foreach (LifeSupportForecast forecast in forecasts)
        {
            if (forecast.Crew == 0)
            {
                missions.Add(default);
                continue;
            }
            int first = Array.IndexOf(forecast.Seconds, forecast.Seconds.Min());
            double lasts = forecast.Seconds[first];
            missions.Add(lasts < trip
                ? new ZoneMission(MissionSupplyVerdict.Short, (MissionSupply)first, new UniverseTime(trip - lasts))
                : new ZoneMission(MissionSupplyVerdict.Enough, (MissionSupply)first, default));
        }
    }

    /// <summary>The zone short by the most, else the first with enough; -1 when none has a verdict.</summary>
    public static int FindShortest(List<ZoneMission> missions)
    {
        int best = -1;
        for (int i = 0; i < missions.Count; i++)
        {
            ZoneMission m = missions[i];
            if (m.Verdict == MissionSupplyVerdict.None) continue;
            if (best < 0 || m.Verdict == MissionSupplyVerdict.Short
                && (missions[best].Verdict != MissionSupplyVerdict.Short || m.ShortBy.Seconds() > missions[best].ShortBy.Seconds()))
                best = i;
        }
        return best;
    }
}

/// <summary>A stage: engines and tanks that fire together; Number 0 fires first.</summary>
public sealed class Sequence
{
    public int Number;
    public double Thrust, IspVacuum, IspSeaLevel, PropellantMass, DryMass;
}

public sealed class SequenceList
{
    private Sequence[] _sequences = [];

    public Sequence[] Sequences
    {
        get => _sequences;
        set
        {
            _sequences = value;
            StagedDv.Revision++;
        }
    }
}

/// <summary>Counts changes of any craft's stages.</summary>
public static class StagedDv
{
    public static int Revision;
}

public readonly record struct StageMass(double DeltaV, double WetMass, double BurnedMass);

public struct SequencePerformance
{
    public double DeltaV, Thrust, WetMass;
    public float Isp;
}

public struct SequencePressureRating
{
    public float Thrust, ExhaustSpeed;
}

public sealed class SequencePlannerResult
{
    public SequencePerformance[] Sequences = [];
    public float[] Pressures = [];
    public SequencePressureRating[] Ratings = [];
}

/// <summary>Each stage's rocket-equation delta-v, and its thrust and exhaust speed at each pressure.</summary>
public sealed class SequencePerformanceList(PartTree tree)
{
    private const double G0 = 9.80665, SeaLevel = 101325;
    private float[] _pressures = [];
    private bool _pending = true;
    public SequencePlannerResult Planner = new();

    public void RequestPlannerPressures(Span<float> pressures, bool flight)
    {
        _pressures = pressures.ToArray();
        _pending = true;
    }

    public void RecomputePlannerIfPending()
    {
        if (!_pending) return;
        _pending = false;
        Sequence[] s = tree.SequenceList.Sequences;
        int width = _pressures.Length;
        var result = new SequencePlannerResult
        {
            Sequences = new SequencePerformance[s.Length],
            Pressures = _pressures,
            Ratings = new SequencePressureRating[s.Length * (width + 1)],
        };
        for (int i = 0; i < s.Length; i++)
        {
            double wet = s.Skip(i).Sum(q => q.DryMass + q.PropellantMass);
            result.Sequences[i] = new SequencePerformance
            {
                DeltaV = s[i].IspVacuum * G0 * Math.Log(wet / (wet - s[i].PropellantMass)),
                Thrust = s[i].Thrust,
                WetMass = wet,
                Isp = (float)s[i].IspVacuum,
            };
            for (int p = -1; p < width; p++)
            {
                double isp = p < 0 ? s[i].IspVacuum
                    : s[i].IspVacuum - (s[i].IspVacuum - s[i].IspSeaLevel) * Math.Min(1, _pressures[p] / SeaLevel);
                result.Ratings[i * (width + 1) + p + 1] = new SequencePressureRating
                {
                    Thrust = (float)(s[i].Thrust * isp / s[i].IspVacuum),
                    ExhaustSpeed = (float)(isp * G0),
                };
            }
        }
        Planner = result;
    }
}

public enum EditorHistoryAction { SetMission }

public sealed class EditingSpace
{
    public PartTree Parts = new();
}

/// <summary>The vehicle editor: the craft being built, its launch site and its undo history.</summary>
public sealed class VehicleEditor
{
    public EditingSpace EditingSpace = new();
    public double LaunchLatitude;
    public static readonly List<(EditorHistoryAction Action, VehicleMissionPlan Before)> History = [];
    private static VehicleMissionPlan _before;

    public Radians FindLaunchLatitude(IParentBody home) => new(LaunchLatitude);

    public static void SyncHistoryBeforeEditFor(PartTree tree) => _before = tree.VehicleMission?.Clone();

    public static void MarkHistoryStepFor(PartTree tree, EditorHistoryAction action) => History.Add((action, _before));
}
