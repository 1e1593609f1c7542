using System;
using KSA;

namespace DeltaVMap.Mission;

/// <summary>
/// A plain value copy of the active mission, so route planning works from
/// data rather than straight off the simulation.
/// </summary>
internal readonly record struct MissionSnapshot(
	MissionGoal Destination,
	string BodyId,
	RouteArrival Arrival,
	bool Return,
	double StaySeconds,
	double CruiseSpeedC,
	bool Custom,
	bool Arrived,
	bool Returned = false)
{
	/// <summary>
	/// The mission's *full trip*: out to a body destination and back again.
	/// Only a return mission that has returned counts; a Custom route never does.
	/// </summary>
	public bool Completed => Destination == MissionGoal.Body && !Custom && Return && Returned;
}

/// <summary>
/// Where mission mode needs the MAP pointed: a body and the end to aim it at,
/// whether the trip returns, and whether the route is the way home.
/// </summary>
internal readonly record struct MissionRouteGoal(string BodyId, RouteEnd End, bool Return, bool WayHome);

/// <summary>
/// Derives a mission's map route, and the writes a destination pick makes,
/// as plain values and pure logic.
/// </summary>
internal static class MissionRoutes
{
	/// <summary>The lowest cruise speed a plan carries, as a fraction of c</summary>
	public const double MinCruiseSpeedC = 0.001;

	/// <summary>The highest cruise speed a plan carries, as a fraction of c: just under 0.9</summary>
	public const double MaxCruiseSpeedC = 0.8999999999999999;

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
		// One pattern rejects null, Custom, None and Completed missions. Completed can only be
		// true for a Body destination, so a low-orbit mission is never treated as completed here.
		if (mission is not { Custom: false, Destination: not MissionGoal.None, Completed: false } m) return null;
		// A return trip that's at its destination is now on its way home.
		if (m is { Arrived: true, Return: true })
			return string.IsNullOrEmpty(homeBodyId)
				? null
				: new MissionRouteGoal(homeBodyId, RouteEnd.Orbit, false, true);
		// This test must come after the arrived-return check. An arrived low-orbit return mission
		// therefore gets the way-home goal with Return false, not the outbound home-orbit goal
		// with Return true.
		if (m.Destination == MissionGoal.LowOrbit)
		{
			// A low-orbit mission stays at the home body.
			return string.IsNullOrEmpty(homeBodyId)
				? null
				: new MissionRouteGoal(homeBodyId, RouteEnd.Orbit, m.Return, false);
		}
		// A Body mission without a body id has nowhere to aim, so no route is shown rather than a
		// goal with an empty id.
		if (string.IsNullOrEmpty(m.BodyId)) return null;
		// The end at the destination follows how the mission arrives there.
		RouteEnd end = m.Arrival switch
		{
			RouteArrival.Flyby => RouteEnd.Flyby,
			RouteArrival.Land => RouteEnd.Surface,
			_ => RouteEnd.Orbit,
		};
		// This is the outbound leg, so WayHome stays false even when Return is set.
		return new MissionRouteGoal(m.BodyId, end, m.Return, false);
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
		MissionRouteGoal? goal, RouteEnd? goalEndOnMap, string targetBodyId, RouteEnd end, bool returnTrip) =>
		goal is { } g
		&& string.Equals(g.BodyId, targetBodyId, StringComparison.Ordinal)
		&& g.Return == returnTrip
		&& end == (goalEndOnMap ?? g.End);

	/// <summary>The key read back from the mission's inputs</summary>
	public static MissionKey KeyOf(object? tree, MissionSnapshot? mission) =>
		mission is not { } m
			? new MissionKey(tree, MissionGoal.None, "", RouteArrival.Orbit, false, false, false, false)
			: new MissionKey(tree, m.Destination, m.BodyId ?? "", m.Arrival, m.Return, m.Custom, m.Arrived, m.Completed);

	/// <summary>
	/// Whether the current mission adopts the map this update: only with life
	/// support on; for a completed mission only when the selection came from the
	/// mission; on opening with nothing chosen; when the same tree's mission
	/// changes its destination, body, arrival, return or custom flag; or when
	/// the tree, arrival or completion changes and the selection is the
	/// mission's own (or there is none).
	/// </summary>
	public static bool ShouldApply(
		MissionKey? previous, MissionKey current, bool opening, bool hasSelection, bool selectionFromMission, bool lifeSupport) =>
		lifeSupport && (
		// A completed mission only re-aims a selection it made itself.
		current.Completed ? hasSelection && selectionFromMission :
		// Opening with nothing chosen seeds the mission route.
		opening && !hasSelection
		|| (previous is { } p && (
			// The same tree's mission changed what it is aiming at.
			(p.Tree == current.Tree
				&& (p.Destination != current.Destination || !string.Equals(p.BodyId, current.BodyId, StringComparison.Ordinal) || p.Arrival != current.Arrival || p.Return != current.Return || p.Custom != current.Custom))
			// A new tree or a state change, leaving a player's own pick alone.
			|| ((p.Tree != current.Tree || p.Arrived != current.Arrived || p.Completed != current.Completed)
				&& (!hasSelection || selectionFromMission))))
	);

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
			return new MissionWrite(MissionGoal.LowOrbit, "", RouteArrival.Orbit, returnTrip, stay, null);
		// Outside interstellar, or without a speed, no cruise is written.
		double? cruise = interstellar && !double.IsNaN(cruiseSpeedC)
			? Math.Clamp(cruiseSpeedC, MinCruiseSpeedC, MaxCruiseSpeedC)
			: null;
		// Any cruise written here is already clamped. For example, 0.95 becomes MaxCruiseSpeedC
		// and 0.0 becomes 0.001. Positive infinity also clamps to the top, since only NaN is
		// turned away.
		return new MissionWrite(MissionGoal.Body, targetBodyId, ArrivalOf(end), returnTrip, stay, cruise);
	}

	/// <summary>The stay at the destination: at least zero, <see cref="DefaultStaySeconds"/> when not finite.</summary>
	public static double NormalizeStay(double seconds) =>
		double.IsFinite(seconds) ? Math.Max(0.0, seconds) : DefaultStaySeconds;
}

/// <summary>What a mission's picker click writes.</summary>
internal readonly record struct MissionWrite(
	MissionGoal Destination, string BodyId, RouteArrival Arrival, bool Return, double StaySeconds, double? CruiseSpeedC);

/// <summary>
/// The mission's identity for <see cref="MissionRoutes.ShouldApply"/>: its
/// tree, its route inputs, and its Arrived and Completed states.
/// </summary>
internal readonly record struct MissionKey(
	object? Tree,
	MissionGoal Destination,
	string BodyId,
	RouteArrival Arrival,
	bool Return,
	bool Custom,
	bool Arrived,
	bool Completed);
