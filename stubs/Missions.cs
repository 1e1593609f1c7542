// Stand-in for the game (KSA): the vessel's mission plan, its steps, timing and delta-v, the
// Mission Planner and Transfer Planner windows, computed plainly from the bodies and the stages.
using Brutal.Numerics;

namespace KSA;

/// <summary>
/// The quick-plan setters clear the plan's steps, and EnsureSteps or PlanFromHere rebuilds them
/// through WriteQuickPlan: each visit becomes a Transfer, the arrival step and a Stay unless it is
/// a flyby, and a return trip ends with a Land home, usually after a Transfer there. Timing and
/// delta-v both go through Kepler.Pair. ComputeLegs times a Hohmann transfer around the bodies'
/// nearest common parent, and a trip between systems takes the gap between system positions at the
/// clamped cruise speed. Compute adds up the ascent, transfer, capture and landing burns step by
/// step, and sets UnknownAt at the first body that find cannot resolve. Opening either planner
/// window only sets fields, the transfer planner's target among them.
/// </summary>
public enum VehicleMissionDestination { None, LowOrbit, Body }
public enum VehicleMissionArrival { Orbit, Land, Flyby }
public enum VehicleMissionTrip { OneWay, Return }
public enum MissionStepKind { Transfer, Orbit, Land, Flyby, AtmoEntry, Stay }
public enum VehicleMissionStartSituation { Launch, Landed, Orbit, Flyby }
public enum VehicleMissionSnapshotStatus { Ok, Leaving, NotInOrbit }
public enum VehicleMissionBodyRelation { None, Orbit, Interstellar }

public sealed class VehicleMissionStep(MissionStepKind kind, string body)
{
    public MissionStepKind Kind = kind;
    public string Body = body;
    public UniverseTime? DoneAt;
}

public sealed class VehicleMissionStart
{
    public string Body = "";
    public VehicleMissionStartSituation Situation;
    public double Periapsis, Eccentricity;
    public Radians Latitude;
}

/// <summary>
/// The vessel's mission: the quick plan (destination, arrival, trip) and the steps made from it.
/// Changing the quick plan drops the steps; EnsureSteps writes them again.
/// </summary>
public sealed class VehicleMissionPlan
{
    private VehicleMissionDestination _destination;
    private string _bodyId = "";
    private VehicleMissionArrival _arrival;
    private VehicleMissionTrip _trip;
    public VehicleMissionDestination Destination { get => _destination; set { _destination = value; Steps.Clear(); } }
    public string BodyId { get => _bodyId; set { _bodyId = value; Steps.Clear(); } }
    public VehicleMissionArrival Arrival { get => _arrival; set { _arrival = value; Steps.Clear(); } }
    public VehicleMissionTrip Trip { get => _trip; set { _trip = value; Steps.Clear(); } }
    public double CruiseSpeedC = 0.1;
    public bool Custom, Edited;
    public UniverseTime? ArrivedAt, LeftAt, ReturnedAt;
    public VehicleMissionStart Start;
    public List<VehicleMissionStep> Steps { get; private set; } = [];
    public UniverseTime Stay;
    public string Home = "";

    public void EnsureSteps(IParentBody home)
    {
        if (Steps.Count == 0) VehicleMissionSteps.WriteQuickPlan(this, home);
    }

    public VehicleMissionPlan Clone()
    {
        var copy = (VehicleMissionPlan)MemberwiseClone();
        copy.Steps = [.. Steps];
        return copy;
    }
}

public static class VehicleMissionSteps
{
    public static IParentBody FindInSystem(string id)
    {
        var systems = Universe.Systems.OrderBy(s => s != Universe.CurrentSystem);
        return systems.SelectMany(s => s.Bodies).FirstOrDefault(b => b.Id == id) as IParentBody;
    }

    public static IParentBody FindHome(VehicleMissionPlan plan) =>
        FindInSystem(plan.Home) ?? Universe.CurrentSystem?.HomeBody;

    public static IParentBody FindReturn(VehicleMissionPlan plan) =>
        plan.Trip == VehicleMissionTrip.Return ? FindHome(plan) : null;

    public static string FindStartId(VehicleMissionPlan plan, IParentBody home) =>
        plan.Start?.Body is { Length: > 0 } start ? start : home.Id;

    public static string FindReturnId(VehicleMissionPlan plan, IParentBody home) => (FindReturn(plan) ?? home).Id;

    public static double LowOrbitAltitude(IParentBody body) =>
        ((body as MassiveBody)?.AtmosphereHeight ?? 0) + 0.05 * body.MeanRadius;

    /// <summary>The steps of the quick plan: out to the body, the arrival and stay, and the way home.</summary>
    public static void WriteQuickPlan(VehicleMissionPlan plan, IParentBody home)
    {
        var steps = plan.Steps;
        steps.Clear();
        string start = FindStartId(plan, home);
        if (plan.Destination == VehicleMissionDestination.LowOrbit)
        {
            steps.Add(new(MissionStepKind.Orbit, start));
            steps.Add(new(MissionStepKind.Stay, start));
        }
        else if (plan.Destination == VehicleMissionDestination.Body)
            AddVisit(steps, steps.Count, plan.BodyId, plan.Arrival);
        if (plan.Destination != VehicleMissionDestination.None && plan.Trip == VehicleMissionTrip.Return)
        {
            // A low orbit mission comes down from its orbit: a trip home only when home is elsewhere.
            if (plan.Destination != VehicleMissionDestination.LowOrbit || start != home.Id)
                steps.Add(new(MissionStepKind.Transfer, home.Id));
            steps.Add(new(MissionStepKind.Land, home.Id));
        }
    }

    /// <summary>Adds a visit before the trip home, or at the end when there is none.</summary>
    public static void InsertDestination(VehicleMissionPlan plan, IParentBody home, string bodyId,
        VehicleMissionArrival arrival, int index)
    {
        plan.EnsureSteps(home);
        var steps = plan.Steps;
        if (index < 0)
        {
            index = steps.FindLastIndex(s => s.Kind == MissionStepKind.Transfer);
            if (index < 0 || steps[index].Body != home.Id) index = steps.Count;
            // A low orbit mission's bare Land home takes its trip home back once it has a stop.
            if (index == steps.Count && index > 0 && steps[^1].Kind == MissionStepKind.Land && steps[^1].Body == home.Id)
                steps.Insert(--index, new(MissionStepKind.Transfer, home.Id));
        }
        AddVisit(steps, index, bodyId, arrival);
    }

    private static void AddVisit(List<VehicleMissionStep> steps, int at, string body, VehicleMissionArrival arrival)
    {
        var kind = arrival switch
        {
            VehicleMissionArrival.Land => MissionStepKind.Land,
            VehicleMissionArrival.Flyby => MissionStepKind.Flyby,
            _ => MissionStepKind.Orbit,
        };
        steps.Insert(at, new(MissionStepKind.Transfer, body));
        steps.Insert(at + 1, new(kind, body));
        if (kind != MissionStepKind.Flyby) steps.Insert(at + 2, new(MissionStepKind.Stay, body));
    }
}

public static class VehicleMissionProgress
{
    public static VehicleMissionBodyRelation FindRelation(IParentBody home, string bodyId) =>
        VehicleMissionSteps.FindInSystem(bodyId) is not { } body ? VehicleMissionBodyRelation.None
        : Universe.SystemOf(body) == Universe.SystemOf(home) ? VehicleMissionBodyRelation.Orbit
        : VehicleMissionBodyRelation.Interstellar;
}

public struct VehicleMissionFix
{
    public IParentBody Body;
    public Orbit Orbit;
    public bool Landed;
    public double Latitude;
}

public readonly record struct VehicleMissionSnapshot(VehicleMissionSnapshotStatus Status, VehicleMissionStartSituation Situation);

public static class VehicleMissionStarts
{
    public static VehicleMissionFix ReadFix(Vehicle vehicle, UniverseTime time) =>
        new() { Body = vehicle.Parent, Orbit = vehicle.Orbit, Landed = vehicle.Landed, Latitude = vehicle.Latitude };

    /// <summary>Landed, or in an orbit that clears the air; an open orbit is leaving.</summary>
    public static VehicleMissionSnapshot Classify(ref VehicleMissionFix fix)
    {
        if (fix.Landed) return new(VehicleMissionSnapshotStatus.Ok, VehicleMissionStartSituation.Landed);
        if (fix.Orbit == null || !fix.Orbit.IsBound())
            return new(VehicleMissionSnapshotStatus.Leaving, VehicleMissionStartSituation.Flyby);
        double floor = fix.Body.MeanRadius + ((fix.Body as MassiveBody)?.AtmosphereHeight ?? 0);
        return fix.Orbit.Periapsis < floor
            ? new(VehicleMissionSnapshotStatus.NotInOrbit, VehicleMissionStartSituation.Orbit)
            : new(VehicleMissionSnapshotStatus.Ok, VehicleMissionStartSituation.Orbit);
    }

    public static VehicleMissionStart ToStart(ref VehicleMissionFix fix, VehicleMissionStartSituation situation) => new()
    {
        Body = fix.Body.Id,
        Situation = situation,
        Periapsis = fix.Orbit?.Periapsis ?? fix.Body.MeanRadius,
        Eccentricity = fix.Orbit?.Eccentricity ?? 0,
        Latitude = new Radians(fix.Latitude),
    };

    public static void PlanFromHere(VehicleMissionPlan plan, VehicleMissionStart start, IParentBody home)
    {
        plan.Start = start;
        VehicleMissionSteps.WriteQuickPlan(plan, home);
    }
}

public static class MissionTransfer
{
    /// <summary>Sets a new destination in flight, and forgets the arrival recorded at the old one.</summary>
    public static void Retarget(VehicleMissionPlan plan, string bodyId)
    {
        plan.Destination = bodyId.Length == 0 ? VehicleMissionDestination.None : VehicleMissionDestination.Body;
        plan.BodyId = bodyId;
        plan.ArrivedAt = null;
    }
}

/// <summary>The edit the Mission Planner wraps a change of plan in: in the editor, one undo step.</summary>
public static class VehicleMissionPicker
{
    public static void BeginEdit(PartTree tree)
    {
        if (Program.Editor != null) VehicleEditor.SyncHistoryBeforeEditFor(tree);
    }

    public static void EndEdit(PartTree tree)
    {
        if (Program.Editor != null) VehicleEditor.MarkHistoryStepFor(tree, EditorHistoryAction.SetMission);
        tree.HasUnsavedChanges = true;
    }
}

public static class VehicleMissionPlannerWindow
{
    public static bool IsOpen;
    public static void Open() => IsOpen = true;
    public static void Toggle() => IsOpen = !IsOpen;
}

public enum TransferPlanType { Hohmann, Lambert }

public static class TransferPlannerWindow
{
    public static bool IsOpen;
    public static Astronomical Target;
    public static TransferPlanType PlanType = TransferPlanType.Hohmann;

    public static bool HasPlanType(TransferPlanType type) => PlanType == type;

    /// <summary>Stock lists the moons of the body the vessel orbits and that body's siblings.</summary>
    public static bool ListsTarget(Vehicle vehicle, Astronomical target, TransferPlanType type) =>
        target is IOrbiter o && (o.Parent == vehicle.Parent || vehicle.Parent is IOrbiter p && o.Parent == p.Parent);

    public static void Open(Vehicle vehicle, Astronomical target, TransferPlanType type)
    {
        IsOpen = true;
        Target = target;
    }
}

public enum MissionLegsStatus { OK, DoesNotReturnToParent, Unknown, Planned = OK }

public struct MissionLegs
{
    public MissionLegsStatus Status;
    public UniverseTime Out, Stay, Back, ReturnWait;

    public static MissionLegs FromSeconds(MissionLegsStatus status, double outSeconds, double stay, double back, double wait) =>
        new() { Status = status, Out = new(outSeconds), Stay = new(stay), Back = new(back), ReturnWait = new(wait) };
}

/// <summary>Mission times: Hohmann transfers in a system, a straight line at cruise speed between two.</summary>
public static class MissionTiming
{
    public static bool IsInterstellar(IParentBody a, IParentBody b) => Universe.SystemOf(a) != Universe.SystemOf(b);

    public static MissionLegs ComputeLegs(IParentBody from, IParentBody to, VehicleMissionArrival arrival,
        VehicleMissionTrip trip, double stay)
    {
        if (Kepler.Pair(from, to) is not var (centre, r1, r2, a, b))
            return new MissionLegs { Status = MissionLegsStatus.Unknown };
        double outSeconds = from == to ? 0 : Kepler.HohmannTime(Kepler.Mu(centre), r1, r2);
        if (trip == VehicleMissionTrip.OneWay)
            return MissionLegs.FromSeconds(MissionLegsStatus.OK, outSeconds, arrival == VehicleMissionArrival.Flyby ? 0 : stay, 0, 0);
        if (arrival == VehicleMissionArrival.Flyby)
            return MissionLegs.FromSeconds(MissionLegsStatus.DoesNotReturnToParent, outSeconds, 0, 0, 0);
        // Two bodies around one parent line up again once a synodic period.
        double wait = 0, stayLeg = stay;
        if (a != null && b != null)
        {
            double synodic = 1 / Math.Abs(1 / Kepler.Period(a) - 1 / Kepler.Period(b));
            wait = (synodic - outSeconds % synodic) % synodic;
            stayLeg = wait + Math.Ceiling(Math.Max(0, stay - wait) / synodic) * synodic;
        }
        return MissionLegs.FromSeconds(MissionLegsStatus.OK, outSeconds, stayLeg, outSeconds, wait);
    }

    public static MissionLegs ComputeInterstellarLegs(IParentBody from, IParentBody to, VehicleMissionArrival arrival,
        VehicleMissionTrip trip, double stay, double cruiseSpeedC)
    {
        double cruise = Math.Abs(Universe.SystemOf(from).Position - Universe.SystemOf(to).Position) / Kepler.Cruise(cruiseSpeedC);
        if (trip == VehicleMissionTrip.OneWay)
            return MissionLegs.FromSeconds(MissionLegsStatus.OK, cruise, arrival == VehicleMissionArrival.Flyby ? 0 : stay, 0, 0);
        return arrival == VehicleMissionArrival.Flyby
            ? MissionLegs.FromSeconds(MissionLegsStatus.DoesNotReturnToParent, cruise, 0, 0, 0)
            : MissionLegs.FromSeconds(MissionLegsStatus.OK, cruise, stay, cruise, 0);
    }
}

public readonly record struct VehicleMissionStage(int Number, double DeltaV, double Thrust, double WetMass, double ExhaustSpeed);
public readonly record struct VehicleMissionStageRating(double ThrustShare, double ExhaustShare);
public readonly record struct VehicleMissionDeltaVInputs(double Scale, Radians LaunchLatitude, double FrontalArea, double CruiseSpeedC);

public readonly ref struct VehicleMissionStageSet(ReadOnlySpan<VehicleMissionStage> stages, ReadOnlySpan<float> pressures,
    ReadOnlySpan<VehicleMissionStageRating> ratings)
{
    public readonly ReadOnlySpan<VehicleMissionStage> Stages = stages;
    public readonly ReadOnlySpan<float> Pressures = pressures;
    public readonly ReadOnlySpan<VehicleMissionStageRating> Ratings = ratings;
}

public sealed class VehicleMissionDeltaVResult
{
    public double Needed, Short;
    public int UnknownAt = -1;

    public void Clear()
    {
        Needed = Short = 0;
        UnknownAt = -1;
    }
}

public static class VehicleMissionStock
{
    public static double GetMarginScale(int marginPercent) => 1 + marginPercent / 100.0;
}

/// <summary>The plan's delta-v: patched-conic Hohmann burns from low orbit to low orbit, launches and landings.</summary>
public static class VehicleMissionDeltaV
{
    private const double SeaLevel = 101325;

    private static double Pressure(IParentBody body) => (body as MassiveBody)?.SurfacePressure ?? 0;

    /// <summary>The surface pressures the plan launches or lands at.</summary>
    public static void CollectPressures(VehicleMissionPlan plan, Func<string, IParentBody> find, List<float> pressures)
    {
        pressures.Clear();
        var start = find(plan.Start?.Body is { Length: > 0 } s ? s : plan.Home);
        if (start != null && (plan.Start == null || plan.Start.Situation is VehicleMissionStartSituation.Launch or VehicleMissionStartSituation.Landed))
            pressures.Add((float)Pressure(start));
        foreach (var step in plan.Steps)
            if (step.Kind == MissionStepKind.Land && find(step.Body) is { } body && !pressures.Contains((float)Pressure(body)))
                pressures.Add((float)Pressure(body));
    }

    public static void Compute(VehicleMissionPlan plan, IParentBody home, Func<string, IParentBody> find,
        VehicleMissionStageSet stages, ref VehicleMissionDeltaVInputs inputs, VehicleMissionDeltaVResult result)
    {
        result.Clear();
        var situation = plan.Start?.Situation ?? VehicleMissionStartSituation.Launch;
        IParentBody at = plan.Start?.Body is { Length: > 0 } s ? find(s) : home;
        if (at == null)
        {
            result.UnknownAt = 0;
            return;
        }
        double needed = 0;
        bool grounded = situation is VehicleMissionStartSituation.Launch or VehicleMissionStartSituation.Landed;
        double vinf = 0;
        for (int i = 0; i < plan.Steps.Count; i++)
        {
            var step = plan.Steps[i];
            IParentBody body = find(step.Body);
            if (body == null)
            {
                result.UnknownAt = i;
                return;
            }
            switch (step.Kind)
            {
                case MissionStepKind.Orbit when grounded:
                    needed += Ascent(at);
                    grounded = false;
                    break;
                case MissionStepKind.Transfer:
                    if (grounded) needed += Ascent(at);
                    grounded = false;
                    if (MissionTiming.IsInterstellar(at, body))
                    {
                        needed += 2 * Kepler.Cruise(inputs.CruiseSpeedC);
                        vinf = 0;
                    }
                    else if (Kepler.Pair(at, body) is var (centre, r1, r2, a, b) && at != body)
                    {
                        double mu = Kepler.Mu(centre);
                        double v1 = Math.Abs(Math.Sqrt(mu / r1) * (Math.Sqrt(2 * r2 / (r1 + r2)) - 1));
                        double v2 = Math.Abs(Math.Sqrt(mu / r2) * (1 - Math.Sqrt(2 * r1 / (r1 + r2))));
                        needed += a == null ? v1 : Oberth(at, v1);
                        vinf = b == null ? 0 : v2;
                        if (b == null) needed += v2;
                    }
                    at = body;
                    break;
                case MissionStepKind.Orbit:
                    needed += Oberth(at, vinf);
                    vinf = 0;
                    break;
                case MissionStepKind.Land:
                    // Air brakes the fall; without it the descent is flown down from low orbit.
                    needed += Pressure(at) > 0 ? 0 : Oberth(at, vinf) + Kepler.Circular(at, Kepler.LowOrbitRadius(at));
                    vinf = 0;
                    grounded = true;
                    break;
            }
        }
        result.Needed = needed * inputs.Scale;
        result.Short = Math.Max(0, result.Needed - Available(stages, Pressure(find(plan.Home) ?? home)));
    }

    /// <summary>To low orbit, with a tenth more for gravity and the air's drag at its pressure.</summary>
    private static double Ascent(IParentBody body) =>
        Kepler.Circular(body, Kepler.LowOrbitRadius(body)) * (1.1 + 0.1 * Pressure(body) / SeaLevel);

    /// <summary>The burn in low orbit that leaves (or captures) with this excess speed; none without it.</summary>
    private static double Oberth(IParentBody body, double vinf)
    {
        double r = Kepler.LowOrbitRadius(body);
        return vinf == 0 ? 0 : Math.Sqrt(vinf * vinf + 2 * Kepler.Mu(body) / r) - Math.Sqrt(Kepler.Mu(body) / r);
    }

    /// <summary>The stages' delta-v, the first at its exhaust speed in the launch body's air.</summary>
    private static double Available(VehicleMissionStageSet set, double launchPressure)
    {
        double total = 0;
        int width = set.Pressures.Length;
        for (int i = 0; i < set.Stages.Length; i++)
        {
            double share = 1;
            int p = set.Pressures.IndexOf((float)launchPressure);
            if (i == 0 && p >= 0 && width > 0) share = set.Ratings[i * width + p].ExhaustShare;
            total += set.Stages[i].DeltaV * share;
        }
        return total;
    }
}
