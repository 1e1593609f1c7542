using DeltaVMap.Mission;

namespace DeltaVMap.Render;

/// <summary>The scene's mission state</summary>
internal readonly record struct MissionContext(
	MissionHost? Host,
	MissionSnapshot? Mission,
	MissionRouteGoal? Goal,
	RouteEnd? GoalEndOnMap,
	bool GoalOnMap,
	bool GoalBodyKnown);
