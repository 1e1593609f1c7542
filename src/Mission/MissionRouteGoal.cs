namespace DeltaVMap.Mission;

using DeltaVMap.Ui;

/// <summary>
/// The plan page's destination selection.
/// </summary>
/// <remarks>
/// Where mission mode needs the MAP pointed: a body and the end to aim it at,
/// whether the trip returns, and whether the route is the way home.
/// </remarks>
internal readonly record struct MissionRouteGoal(
    string? BodyId, RouteEnd End, bool Return, bool WayHome);
