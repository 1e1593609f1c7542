namespace DeltaVMap.Mission;

using DeltaVMap.Ui;

/// <summary>
/// State of the mission selection and its progress, as read by the plan page.
/// </summary>
/// <remarks>
/// A plain value copy of the active mission, so route planning works from
/// data rather than straight off the simulation.
/// </remarks>
internal readonly record struct MissionSnapshot(
    MissionGoal Destination,
    string? BodyId,
    RouteArrival Arrival,
    bool Return,
    double CruiseSpeedC,
    bool Custom,
    bool Arrived,
    bool Returned = false,
    string? ReturnBodyId = null,
    string? LowOrbitBodyId = null,
    bool Edited = false,
    MissionStepGoal? Steps = null,
    int? StepsHash = null,
    int DoneSteps = 0,
    double StaySeconds = 0)
{
    /// <summary>Whether the run reached its end: the step goal's completed state when
    /// steps are set, otherwise the return leg of a body mission.</summary>
    /// <remarks>
    /// The mission's *full trip*: out to a body destination and back again.
    /// Only a return mission that has returned counts; a Custom route never does.
    /// </remarks>
    public bool Completed => Steps is { } steps
        ? steps.Kind == StepGoalKind.Completed
        : (Destination == MissionGoal.Body && !Custom && Return && Returned);
}
