namespace DeltaVMap.Mission;

using KSA;
using Brutal.Numerics;
using DeltaVMap.Ui;

/// <summary>
/// The plan page's destination selection.
/// </summary>
internal readonly record struct MissionRouteGoal(
    string? BodyId, RouteEnd End, bool Return, bool WayHome);
