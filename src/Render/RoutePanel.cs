/*
 * The route panel around the MISSION block: the game calls Frame once per frame with what the map
 * overlay reports. It holds the selected target and the route options, builds the route summary
 * from where the vessel is to that target, draws the mission rows, the stock estimate lines and the
 * stock planner button, and then carries out what those asked for.
 */
using DeltaVMap.Dv;
using DeltaVMap.Mission;
using DeltaVMap.Model;
using DeltaVMap.Route;
using KSA;

namespace DeltaVMap.Render;

internal sealed class RoutePanel
{
    // The speed of light in m/s: a cruise speed over it is a fraction of c.
    internal const double LightSpeed = 299792458d;

    // The stock plan's cruise speed, as a fraction of c, for a vessel with no mission.
    private const double DefaultCruiseC = 0.1;

    private readonly MissionSection _mission = new();
    private readonly StockPlannerButton _plannerButton = new();
    private readonly RouteOptions _options = new();
    private StateNode? _target;
    private bool _open;
    private bool _targetFromMission;
    private MissionKey? _missionKey;

    public RouteSummary? Summary { get; private set; }

    public void Frame(in OverlayResult overlay)
    {
        // The toggle opens and closes the panel; a closed panel forgets its route.
        bool opening = overlay.Toggled && !_open;
        if (overlay.Toggled && _open)
        {
            _open = false;
            _target = null;
            _missionKey = null;
            Summary = null;
            _mission.Reset();
            StockEstimateLine.Reset();
        }
        _open |= opening;
        if (!_open) return;

        var tree = new VisualTree(Universe.Systems);
        if (overlay.HoverBodyId is { } picked
            && (tree.FindBodyNode(picked, StateKind.LowOrbit) ?? tree.FindBodyNode(picked, StateKind.Intercept)) is { } node)
        {
            _target = node;
            _targetFromMission = false;
        }

        MissionHost? host = MissionReader.ResolveHost();
        MissionSnapshot? snapshot = host is { } h ? MissionReader.Read(h.Tree) : null;
        MissionRouteGoal? goal = MissionRoutes.DefaultRoute(snapshot, MissionReader.HomeBodyId() ?? "");
        var onMap = goal is { } g ? MissionRouteResolver.Resolve(tree, in g) : null;
        bool known = goal?.BodyId is { } goalId && VehicleMissionSteps.FindInSystem(goalId) is { } goalBody
            && Universe.SystemOf(goalBody) == Universe.CurrentSystem;
        var context = new MissionContext(host, snapshot, goal, onMap?.End, onMap != null, known);

        // The selection follows the mission when it opens with none, or when the mission moves on.
        if (host is { } current)
        {
            MissionKey key = MissionRoutes.KeyOf(current.Tree, snapshot);
            if (MissionRoutes.ShouldApply(_missionKey, key, opening, _target != null, _targetFromMission,
                    Universe.Rules.LifeSupport))
            {
                SelectGoal(goal, onMap);
            }
            _missionKey = key;
        }

        Summary = BuildSummary(host, snapshot);
        InterstellarSection? leg = Summary?.Interstellar;
        _mission.Update(Summary, _options, leg, in context);
        if (Summary is { IsEmpty: false } summary)
        {
            _mission.DrawBody();
            StockEstimateLine.Draw(summary, _options, leg);
            _plannerButton.Draw(summary);
        }
        else
        {
            _mission.DrawNoRoute();
        }
        _mission.DrawFooterLine();

        // The summary is built afresh each frame, so changed options re-plan on the next one.
        if (_mission.MissionRouteRequested)
        {
            SelectGoal(goal, onMap);
        }
        _mission.WriteRequestedMission();
        _mission.RunRequestedHandoff();
    }

    private void SelectGoal(MissionRouteGoal? goal, (StateNode Node, RouteEnd End)? onMap)
    {
        if (goal is not { } g || onMap is not { } found) return;
        _target = found.Node;
        _targetFromMission = true;
        _options.ShowReturnTrip = g.Return;
    }

    // From the vessel's place, or in the editor from where the mission sets off, to the target.
    private RouteSummary? BuildSummary(MissionHost? host, MissionSnapshot? snapshot)
    {
        if (_target is not { } target || host is not { } at) return null;

        RouteState origin;
        if (at.InEditor)
        {
            if (MissionReader.StartBody(at.Tree) is not Astronomical start) return null;
            origin = new RouteState(start, StateKind.Surface, false, double.NaN);
        }
        else
        {
            Vehicle vehicle = at.Vehicle;
            origin = new RouteState((Astronomical)vehicle.Parent, vehicle.Landed ? StateKind.Surface : StateKind.LowOrbit,
                true, vehicle.Landed ? double.NaN : vehicle.Orbit?.SemiMajorAxis ?? double.NaN);
        }

        InterstellarSection? leg = null;
        if (MissionTiming.IsInterstellar((IParentBody)origin.Body, (IParentBody)target.Body))
        {
            // A vessel on an open orbit of its star is already on the way out.
            bool inTransit = !at.InEditor && at.Vehicle.Parent is StellarBody && at.Vehicle.Orbit?.IsBound() == false;
            leg = new InterstellarSection((snapshot?.CruiseSpeedC ?? DefaultCruiseC) * LightSpeed, inTransit);
        }

        return new RouteSummary(origin, new RouteState(target.Body, target.Kind, false, double.NaN), leg);
    }
}
