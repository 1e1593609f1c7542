namespace DeltaVMap.Mission;

using KSA;
using DeltaVMap.Ui;

/// <summary>
/// A single mission step as shown on the plan page.
/// </summary>
internal readonly record struct MissionStepView(MissionStepKind Kind, string? BodyId, bool Done);
