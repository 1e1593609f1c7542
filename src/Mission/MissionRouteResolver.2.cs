using DeltaVMap.Dv;
using DeltaVMap.Model;

namespace DeltaVMap.Mission;

// Pure: the goal in, a reachable node out, testable without a game process behind it.
internal static class MissionRouteResolver
{
   internal static (StateNode Node, RouteEnd End)? Resolve(VisualTree tree, in MissionRouteGoal goal)
   {
      string id = goal.BodyId;
      if (string.IsNullOrEmpty(id)) return null;

      // Each end tries its own node kind first, then falls back. A surface goal on a body with no
      // surface node settles for orbit, then intercept.
      StateNode terminal = goal.End switch
      {
         RouteEnd.Surface => tree.FindBodyNode(id, StateKind.Surface)
            ?? tree.FindBodyNode(id, StateKind.LowOrbit)
            ?? tree.FindBodyNode(id, StateKind.Intercept),
         RouteEnd.Flyby => tree.FindBodyNode(id, StateKind.Intercept)
            ?? tree.FindBodyNode(id, StateKind.LowOrbit),
         _ => tree.FindBodyNode(id, StateKind.LowOrbit)
            ?? tree.FindBodyNode(id, StateKind.Intercept),
      };
      if (terminal is null) return null;

      // Where we end follows what we reached, not what was asked for: a body with
      // no orbit node falls back to its intercept node, which is reported as a flyby.
      return (terminal, EndOf(terminal.Kind));
   }

   /// <summary>
   /// Any kind other than surface or intercept counts as orbit.
   /// </summary>
   internal static RouteEnd EndOf(StateKind kind) => kind switch
   {
      StateKind.Surface => RouteEnd.Surface,
      StateKind.Intercept => RouteEnd.Flyby,
      _ => RouteEnd.Orbit,
   };
}
