/*
 * Finds the visual tree's node for a mission goal's body and wanted end, trying state kinds in a
 * fixed order for each end, and reports the end that the found node actually stands for.
 */
using DeltaVMap.Dv;
using DeltaVMap.Model;

namespace DeltaVMap.Mission;

// The node a mission goal points at. When the wanted state of the body is
// missing, a nearby state of the same body stands in, and the end returned
// is that of the node found.
// Pure: the goal in, a reachable node out, testable without a game process behind it.
internal static class MissionRouteResolver
{
    internal static (StateNode Node, RouteEnd End)? Resolve(VisualTree tree, in MissionRouteGoal goal)
    {
        var id = goal.BodyId;
        if (string.IsNullOrEmpty(id)) return null;

        // Example: a Surface goal on a body with no Surface node gets its LowOrbit node, and
        // Resolve then returns End Orbit.
        // Each end tries its own node kind first, then falls back. A surface goal on a body with no
        // surface node settles for orbit, then intercept.
        var node = goal.End switch
        {
            RouteEnd.Surface => tree.FindBodyNode(id, StateKind.Surface) ??
                                tree.FindBodyNode(id, StateKind.LowOrbit) ??
                                tree.FindBodyNode(id, StateKind.Intercept),
            RouteEnd.Flyby => tree.FindBodyNode(id, StateKind.Intercept) ??
                              tree.FindBodyNode(id, StateKind.LowOrbit),
            _ => tree.FindBodyNode(id, StateKind.LowOrbit) ??
                 tree.FindBodyNode(id, StateKind.Intercept)
        };
        // Where we end follows what we reached, not what was asked for: a body with
        // no orbit node falls back to its intercept node, which is reported as a flyby.
        return node == null ? null : (node, EndOf(node.Kind));
    }

    /// <summary>
    /// Surface and Intercept have their own ends; LowOrbit and any other kind give Orbit.
    /// Any kind other than surface or intercept counts as orbit.
    /// </summary>
    internal static RouteEnd EndOf(StateKind kind) => kind switch
    {
        StateKind.Surface => RouteEnd.Surface,
        StateKind.Intercept => RouteEnd.Flyby,
        _ => RouteEnd.Orbit
    };
}
