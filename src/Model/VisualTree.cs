using System.Collections.Generic;
using DeltaVMap.Dv;
using KSA;

namespace DeltaVMap.Model;

/// <summary>A state of a body on the map.</summary>
internal sealed record StateNode(Astronomical Body, StateKind Kind);

/// <summary>The map's states of the bodies it can route to.</summary>
internal sealed class VisualTree
{
    private readonly List<StateNode> _nodes = [];

    /// <summary>Every body of every system but one with no orbit: its low orbit and intercept, and the surface of a body that has one.</summary>
    internal VisualTree(IEnumerable<StellarSystem> systems)
    {
        foreach (StellarSystem system in systems)
        {
            foreach (Astronomical body in system.Bodies)
            {
                // A body with no orbit has no place on the map to route to.
                if (body is Celestial { Orbit: null }) continue;
                if (body is not StellarBody) _nodes.Add(new StateNode(body, StateKind.Surface));
                _nodes.Add(new StateNode(body, StateKind.LowOrbit));
                _nodes.Add(new StateNode(body, StateKind.Intercept));
            }
        }
    }

    internal StateNode? FindBodyNode(string bodyId, StateKind kind) =>
        _nodes.Find(n => n.Kind == kind && n.Body.Id == bodyId);
}

internal static class SystemGraph
{
    /// <summary>A star or barycenter: a hub of the map with no orbit of its own to time from.</summary>
    internal static bool IsHubOnlyBody(Astronomical body) => body is not IOrbiter;
}
