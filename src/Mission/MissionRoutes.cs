/*
 * Converts mission data into the map planner's route goal and back into mission writes.
 * DefaultRoute reads a snapshot and prefers its step goal, through GoalOf, over the plain
 * destination fields. IsMissionRoute tells whether a planned route matches that goal, while KeyOf
 * and ShouldApply decide from snapshot identities when the selection should follow the mission.
 * PlanFor and StopFor build the MissionWrite for a chosen target, using ArrivalOf to map route
 * ends back to arrivals.
 */
using System;

namespace DeltaVMap.Mission;

/// <summary>
/// Derives a mission's map route, and the writes a destination pick makes,
/// as plain values and pure logic.
/// </summary>
internal static class MissionRoutes
{
    /// <summary>
    /// Bounds that PlanFor clamps a chosen interstellar cruise speed into.
    /// </summary>
    public const double MinCruiseSpeedC = 0.001;
    /// <summary>The highest cruise speed a plan carries, as a fraction of c: just under 0.9</summary>
    public const double MaxCruiseSpeedC = 0.8999999999999999d;

	/// <summary>One day: the stay used when the given one is not a finite number</summary>
	public const double DefaultStaySeconds = 86400.0;

    /// <summary>
    /// The route the MAP shows for this mission. Null for no mission, a Custom
    /// route or a completed one. A return trip that has arrived heads home to
    /// the home body's orbit (null without a home body); a low-orbit mission
    /// aims at the home body's orbit; otherwise the destination body, at the
    /// end matching its arrival (Flyby, Surface for a landing, else Orbit).
    /// </summary>
    public static MissionRouteGoal? DefaultRoute(MissionSnapshot? mission, string homeBodyId)
    {
        if (mission is not { } goal)
        {
            return null;
        }

        // A worked ride speaks for the whole plan, built-in and edited alike: the game's own
        // epoch planning writes its own decisions into this table when an edit is placed.
        if (goal.Steps is { } steps)
        {
            // A step goal returns whatever GoalOf gives, null included, so the Custom, Star and
            // Completed checks below never apply to it.
            return GoalOf(steps);
        }

        if (goal.Custom || goal.Destination == MissionGoal.Star || goal.Completed)
        {
            return null;
        }

        // A return trip that's at its destination is now on its way home.
        if (goal.Arrived
            && goal.Return)
        {
            // An arrived return mission heads home: an empty return body falls back to homeBodyId,
            // and with both empty there is no goal.
            string bodyId = string.IsNullOrEmpty(goal.ReturnBodyId) ? homeBodyId : goal.ReturnBodyId;

            return string.IsNullOrEmpty(bodyId)
                ? null
                : new MissionRouteGoal(bodyId, RouteEnd.Orbit, false, true);
        }

        // This test must come after the arrived-return check. An arrived low-orbit return mission
        // therefore gets the way-home goal with Return false, not the outbound home-orbit goal
        // with Return true.
        if (goal.Destination == MissionGoal.LowOrbit)
        {
            // Uses the same fallback as the return case, but keeps the mission's Return flag and
            // leaves the last argument false.
            string bodyId = string.IsNullOrEmpty(goal.LowOrbitBodyId) ? homeBodyId : goal.LowOrbitBodyId;

            return string.IsNullOrEmpty(bodyId)
                ? null
                : new MissionRouteGoal(bodyId, RouteEnd.Orbit, goal.Return, false);
        }

        // A Body mission without a body id has nowhere to aim, so no route is shown rather than a
        // goal with an empty id.
        if (string.IsNullOrEmpty(goal.BodyId))
        {
            return null;
        }

        // The end at the destination follows how the mission arrives there.
        // Land maps to Surface and Flyby to Flyby, and every other arrival becomes Orbit, the
        // reverse of ArrivalOf.
        var end = goal.Arrival switch
        {
            RouteArrival.Land => RouteEnd.Surface,
            RouteArrival.Flyby => RouteEnd.Flyby,
            _ => RouteEnd.Orbit,
        };

        // This is the outbound leg, so WayHome stays false even when Return is set.
        return new MissionRouteGoal(goal.BodyId, end, goal.Return, false);
    }

    /// <summary>
    /// The current mission goal as the planner's own goal, read straight from a ride table
    /// row: home and low-orbit rows are way-home plans at any body, an arrival or stop row
    /// aims at its body ending where its arrivals end. Null when the ride has no current goal.
    /// </summary>
    public static MissionRouteGoal? GoalOf(in MissionStepGoal steps)
    {
        if (string.IsNullOrEmpty(steps.BodyId))
        {
            return null;
        }

        // Only WayHome sets the last argument to true; Completed and any other kind give null.
        return steps.Kind switch
        {
            StepGoalKind.Stop => new MissionRouteGoal(steps.BodyId, steps.End, steps.Return, false),
            StepGoalKind.WayHome => new MissionRouteGoal(steps.BodyId, RouteEnd.Orbit, false, true),
            StepGoalKind.LowOrbit => new MissionRouteGoal(steps.BodyId, RouteEnd.Orbit, steps.Return, false),
            _ => null,
        };
    }

    /// <summary>The arrival a map <see cref="RouteEnd"/> stands for (Orbit and unknown → Orbit)</summary>
    public static RouteArrival ArrivalOf(RouteEnd end) => end switch
    {
        RouteEnd.Surface => RouteArrival.Land,
        RouteEnd.Flyby => RouteArrival.Flyby,
        _ => RouteArrival.Orbit,
    };

    /// <summary>
    /// True when the MAP shows the mission's own route: the goal's body and trip
    /// direction, at the end the map shows for the goal (or the goal's own end
    /// when the map shows none).
    /// </summary>
    public static bool IsMissionRoute(
        MissionRouteGoal? goal,
        RouteEnd? goalEndOnMap,
        string targetBodyId,
        RouteEnd end,
        bool returnTrip)
    {
        if (goal is not { } mission)
        {
            return false;
        }

        // goalEndOnMap, when given, replaces the goal's own end. Example: goal Mars Surface with
        // no return and the map showing Orbit: a Mars Orbit route with returnTrip false matches,
        // and a Mars Surface route does not.
        return string.Equals(mission.BodyId, targetBodyId, StringComparison.Ordinal)
            && mission.Return == returnTrip
            && end == (goalEndOnMap ?? mission.End);
    }

    /// <summary>The key read back from the mission's inputs</summary>
    public static MissionKey KeyOf(object tree, MissionSnapshot? mission)
    {
        if (mission is not { } goal)
        {
            // No mission keys as Star with an empty body and all flags false, and null ids become
            // empty strings, so null and empty compare equal.
            return new MissionKey(tree, MissionGoal.Star, "", RouteArrival.Orbit, false, false, false, false);
        }

        return new MissionKey(tree, goal.Destination, goal.BodyId ?? "",
            goal.Arrival, goal.Return, goal.Custom,
            goal.Arrived, goal.Completed, goal.ReturnBodyId ?? "", goal.LowOrbitBodyId ?? "", goal.StepsHash, goal.DoneSteps, goal.Edited);
    }

    /// <summary>
    /// Whether the last reconcile should write its selection: a completed mission cannot take
    /// another goal (the life support keeps an open choice from an earlier one on screen), nothing
    /// yet selected opens with the mission, and once an identity change is settled, do not
    /// overwrite another tab's selection.
    /// </summary>
    /// <remarks>
    /// Whether the current mission adopts the map this update: only with life
    /// support on; for a completed mission only when the selection came from the
    /// mission; on opening with nothing chosen; when the same tree's mission
    /// changes its destination, body, arrival, return or custom flag; or when
    /// the tree, arrival or completion changes and the selection is the
    /// mission's own (or there is none).
    /// </remarks>
    public static bool ShouldApply(
        MissionKey? previous,
        MissionKey current,
        bool opening,
        bool hasSelection,
        bool selectionFromMission,
        bool lifeSupport)
    {
        // Acting on a mission belongs to life support alone: a ride the opened tab never
        // received would otherwise drive writes as a mouse ride belongs to its tab.
        if (!lifeSupport)
        {
            return false;
        }

        if (current.Completed)
        {
            // A completed mission only moves a selection that came from the mission itself.
            // A completed mission only re-aims a selection it made itself.
            return hasSelection && selectionFromMission;
        }

        // Opening with nothing chosen seeds the mission route.
        if (opening && !hasSelection)
        {
            return true;
        }

        if (previous is not { } before)
        {
            return false;
        }

        // A settled change (the next goal, a new mission at the same gate) moves
        // the selection, but only while it still shows a mission plan. The epoch
        // counter counts misses too, so a finished ride the tab has not noticed
        // reads as settled-different next to the current one: without the shown
        // plan, that settles as the later ride's answer and overwrites the tab's
        // own search.
        bool sameMission = before.Tree == current.Tree;
        // StepsHash counts only when both keys have one, so a table appearing or vanishing is not
        // a goal change; ReturnBodyId, LowOrbitBodyId and Edited play no part here.
        // The same tree's mission changed what it is aiming at.
        bool goalChanged =
            before.Destination != current.Destination || !string.Equals(before.BodyId, current.BodyId, StringComparison.Ordinal)
            || before.Arrival != current.Arrival || before.Return != current.Return
            || before.Custom != current.Custom
            || before.StepsHash is int was && current.StepsHash is int now && was != now;

        // Example: same tree, DoneSteps going from 2 to 3 with the goal unchanged, and a selection
        // the player made: the progress change alone is not applied, whereas with no selection or
        // a mission-made one it is.
        // A new tree or a state change, leaving a player's own pick alone.
        return (sameMission && goalChanged) || ((!sameMission
            || before.Arrived != current.Arrived
            || before.DoneSteps != current.DoneSteps
            || before.Completed != current.Completed)
            && (!hasSelection || selectionFromMission));
    }

    /// <summary>
    /// The mission write a Plan for Selection must make for its target, with a start already in
    /// hand: departing the mission's start body decodes as a way home with the return switch
    /// off, the game's own nowhere-to-go plan. Everything else keeps the last selected
    /// arrival and return trip, with interstellar cruise applied only when it was chosen.
    /// </summary>
    public static MissionWrite PlanFor(
        string targetBodyId,
        string startBodyId,
        string homeBodyId,
        RouteEnd end,
        bool returnTrip,
        bool interstellar,
        double cruiseSpeedC)
    {
        // The non-empty start check keeps an empty target and empty start from ever matching here.
        if (!string.IsNullOrEmpty(startBodyId)
            && string.Equals(targetBodyId, startBodyId, StringComparison.Ordinal)
            && string.Equals(targetBodyId, homeBodyId, StringComparison.Ordinal))
        {
            return new MissionWrite(MissionGoal.WayHome, "", RouteArrival.Orbit, returnTrip, null);
        }

        // Example: interstellar with 1.5 clamps to MaxCruiseSpeedC and 0 to MinCruiseSpeedC; NaN,
        // or a plan that is not interstellar, writes no cruise speed.
        double? cruise = interstellar && !double.IsNaN(cruiseSpeedC)
            ? Math.Clamp(cruiseSpeedC, MinCruiseSpeedC, MaxCruiseSpeedC)
            : null;

        return new MissionWrite(MissionGoal.Body, targetBodyId, ArrivalOf(end), returnTrip, cruise);
    }

	/// <summary>
	/// What a click on the destination picker writes. A target equal to
	/// <paramref name="homeBodyId"/> is the low-orbit destination with the
	/// return toggle and no cruise speed; any other target is a Body trip with
	/// the picked end's arrival, the return toggle and, when interstellar, the
	/// clamped cruise speed. The stay is always normalized and written.
	/// </summary>
	public static MissionWrite PlanFor(
		string targetBodyId, string homeBodyId, RouteEnd end, bool returnTrip,
		bool interstellar, double staySeconds, double cruiseSpeedC)
	{
		// The stay is normalized before the home-body branch so that both writes carry it. For
		// example, -5 becomes 0, and NaN or infinity becomes 86400.
		double stay = NormalizeStay(staySeconds);
		// The empty-home guard stops an empty target from matching an empty home id and becoming a
		// low-orbit write. Ordinal comparison matches the body checks in DefaultRoute and
		// IsMissionRoute.
		if (!string.IsNullOrEmpty(homeBodyId) && string.Equals(targetBodyId, homeBodyId, StringComparison.Ordinal))
			return new MissionWrite(MissionGoal.LowOrbit, "", RouteArrival.Orbit, returnTrip, null, stay);
		// Outside interstellar, or without a speed, no cruise is written.
		double? cruise = interstellar && !double.IsNaN(cruiseSpeedC)
			? Math.Clamp(cruiseSpeedC, MinCruiseSpeedC, MaxCruiseSpeedC)
			: null;
		// Any cruise written here is already clamped. For example, 0.95 becomes MaxCruiseSpeedC
		// and 0.0 becomes 0.001. Positive infinity also clamps to the top, since only NaN is
		// turned away.
		return new MissionWrite(MissionGoal.Body, targetBodyId, ArrivalOf(end), returnTrip, cruise, stay);
	}

	/// <summary>The stay at the destination: at least zero, <see cref="DefaultStaySeconds"/> when not finite.</summary>
	public static double NormalizeStay(double seconds) =>
		double.IsFinite(seconds) ? Math.Max(0.0, seconds) : DefaultStaySeconds;

    /// <summary>
    /// The mission write for a stop at the target body, ending the way the given leg ends,
    /// with no return trip and no cruise speed.
    /// </summary>
    public static MissionWrite StopFor(string targetBodyId, RouteEnd end)
    {
        return new MissionWrite(MissionGoal.Body, targetBodyId, ArrivalOf(end), false, null);
    }
}
