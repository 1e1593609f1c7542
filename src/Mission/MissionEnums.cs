namespace DeltaVMap.Mission;

/// <summary>How a route ends at its target; the map's orbit end is the body's low orbit.</summary>
internal enum RouteEnd { Orbit, Surface, Flyby, LowOrbit = Orbit }

internal enum RouteArrival { Orbit, Land, Flyby }

/// <summary>A line's tone. The two versions of the panel name the same tones twice.</summary>
internal enum MissionTone { Normal, Muted, Positive, Pending, Danger, Good = Positive, Bad = Danger, Warning = Pending, Error = Danger }

/// <summary>A mission's destination; the way home from the home body is its stock low orbit mission.</summary>
internal enum MissionGoal { None, LowOrbit, Body, Star, WayHome = LowOrbit }

/// <summary>A probe core's state, worst last: the panel shows the worst of several cores.</summary>
internal enum ProbeState { None, Powered, Rebooting, StormStandby, SwitchedOff, Unpowered, Failed }

internal enum DrainKind { None, Draining, Empty, NoBattery, NotDraining = None }

internal enum StepGoalKind { None, Stop, WayHome, LowOrbit, Completed }

internal enum MissionTimesStatus { Unknown, Planned, FlybyReturnUnavailable }

internal enum MissionRowKind { Readout, Status }

internal enum SupplyKind { Air, Scrubber, Water, Food }

internal enum EstimateStart { Surface, Orbit, Vessel }

internal enum HandoffAction { Replace, AddStop, TogglePlanner }
