namespace DeltaVMap.Mission;

using DeltaVMap.Ui;

/// <summary>
/// The goal of the current mission step.
/// </summary>
internal readonly record struct MissionStepGoal(
    StepGoalKind Kind, string? BodyId, RouteEnd End, bool Return, int StopNumber = 0, int StopCount = 0);
