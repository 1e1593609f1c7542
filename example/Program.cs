// The start: a small stand-in system and two vessels, the route panel run a frame at a time, and
// what each frame draws printed. Each step picks a route or presses what the panel shows.
using Brutal.ImGuiApi;
using DeltaVMap.Render;
using KSA;

// The bodies take SI units: Mu in m³/s², radii and orbit sizes in metres. Each Orbit here keeps
// the default eccentricity of 0, so it is circular and bound.
var sun = new StellarBody { Id = "Sun", Mu = 1.327e20, MeanRadius = 6.96e8 };
var earth = new Celestial { Id = "Earth", Mu = 3.986e14, MeanRadius = 6.371e6, SurfacePressure = 101325, AtmosphereHeight = 7e4, Parent = sun, Orbit = new Orbit(1.496e11) };
var moon = new Celestial { Id = "Moon", Mu = 4.905e12, MeanRadius = 1.737e6, Parent = earth, Orbit = new Orbit(3.844e8) };
var mars = new Celestial { Id = "Mars", Mu = 4.283e13, MeanRadius = 3.39e6, SurfacePressure = 600, AtmosphereHeight = 4e4, Parent = sun, Orbit = new Orbit(2.279e11) };
var proxima = new StellarBody { Id = "Proxima", Mu = 1.6e19, MeanRadius = 1.07e8 };
var proximaB = new Celestial { Id = "ProximaB", Mu = 5e14, MeanRadius = 7.2e6, Parent = proxima, Orbit = new Orbit(7.3e9) };
// A rogue moonlet with no orbit: the map has no route to it.
var rogue = new Celestial { Id = "Rogue", Mu = 1e9, MeanRadius = 5e4, Parent = sun };
// Rogue is listed among Sol's bodies, but VisualTree skips a Celestial whose Orbit is null, so
// hovering or routing to it finds no node.
var home = new StellarSystem { Id = "Sol", Bodies = [sun, earth, moon, mars, rogue], HomeBody = earth };
// Position is the system's distance in metres. An interstellar time divides the 4.0e16 m gap by
// the cruise speed, about 1.33e9 s or some 42 years at 0.1 c.
var far = new StellarSystem { Id = "Alpha Centauri", Position = 4.0e16, Bodies = [proxima, proximaB], HomeBody = proximaB };
// Universe.SystemOf walks a body's parents up to a star and reads its System. Without these two
// lines every body would map to null, and no pair would count as interstellar.
sun.System = home;
proxima.System = far;
Universe.Systems = [home, far];
// FindInSystem searches CurrentSystem first, and a goal body must lie in it for the panel to count
// the goal as known.
Universe.CurrentSystem = home;

// A crewed lander in low orbit of Earth, planned for the Moon and back.
var lander = new Vehicle { Id = "Lander", Parent = earth, Orbit = new Orbit(6.371e6 + 2e5) };
var cabin = lander.Parts.Add(new Part { Diameter = 2.5, Length = 3 }.With(new Control()));
cabin.Seats = [new IVASeat { AssignedKittenHash = new KeyHash(1) }, new IVASeat { AssignedKittenHash = new KeyHash(2) }];
lander.Parts.Add(new Part { Diameter = 2.5, Length = 4 });
lander.Parts.Zones = [new HabitatZone { Parts = [cabin], Volume = 8 }];
lander.Parts.Moles = new SupplyStore { States = [1600, 1500, 10000, 3200] };
lander.Parts.SequenceList.Sequences =
[
    new Sequence { Number = 0, Thrust = 6e4, IspVacuum = 320, IspSeaLevel = 280, PropellantMass = 9000, DryMass = 2000 },
    new Sequence { Number = 1, Thrust = 2e4, IspVacuum = 340, IspSeaLevel = 250, PropellantMass = 3000, DryMass = 2500 },
];
lander.Parts.VehicleMission = new VehicleMissionPlan
{
    Destination = VehicleMissionDestination.Body, BodyId = "Moon", Arrival = VehicleMissionArrival.Land,
    Trip = VehicleMissionTrip.Return, Stay = new UniverseTime(2 * 86400), Home = "Earth",
};
// The Destination, BodyId, Arrival and Trip setters each clear Steps, so EnsureSteps must run
// after them. Here it writes Transfer Moon, Land Moon, Stay Moon, Transfer Earth, Land Earth.
lander.Parts.VehicleMission.EnsureSteps(earth);

// An uncrewed probe in low orbit of Mars on its battery.
var probe = new Vehicle { Id = "Probe", Parent = mars, Orbit = new Orbit(3.39e6 + 3e5) };
probe.Parts.Add(new Part().With(new Control()).With(new Battery { Charge = 3.6e6 }).With(new PowerConsumer { Watts = 40 }));
// Kepler-22b is in no system, so FindInSystem gives null for it. No EnsureSteps call follows, so
// this plan's Steps stay empty.
probe.Parts.VehicleMission = new VehicleMissionPlan { Destination = VehicleMissionDestination.Body, BodyId = "Kepler-22b", Home = "Earth" };
// A crewless rover landed on the Moon with no mission, and a rocket in the editor bound for Rogue.
var rover = new Vehicle { Id = "Rover", Parent = moon, Landed = true };
rover.Parts.Add(new Part().With(new Control()));
var editor = new VehicleEditor();
editor.EditingSpace.Parts.Add(new Part().With(new Control()));
editor.EditingSpace.Parts.SequenceList.Sequences =
    [new Sequence { Number = 0, Thrust = 4e5, IspVacuum = 450, IspSeaLevel = 380, PropellantMass = 60000, DryMass = 6000 }];
editor.EditingSpace.Parts.VehicleMission = new VehicleMissionPlan { Destination = VehicleMissionDestination.Body, BodyId = "Rogue", Home = "Earth" };

// One panel serves every step, so its open flag, target and options carry from frame to frame
// until a toggle closes it.
var panel = new RoutePanel();
KSA.Program.ControlledVehicle = lander;
ShowMission(lander.Parts);
Step("Open the panel: the route follows the lander's mission; the Moon and back is short of delta-v", toggled: true);
Step("Pick Mars on the map: the mission line gives way to MISSION ROUTE", hover: "Mars");
// Press only queues the label. The next Step's NewFrame turns it into a press, and the first
// button or box drawn with that shown label consumes it, so each press comes before the Step it
// belongs to.
ImGui.Press("MISSION ROUTE");
Step("Press MISSION ROUTE");
Step("The route is the mission's again");
// ProximaB's star lies in Alpha Centauri, so the route is interstellar and its leg uses the cruise
// speed times LightSpeed.
Step("Pick ProximaB in the other system: RETURN TRIP, timed at the cruise speed", hover: "ProximaB");
ImGui.Press("RETURN TRIP");
Step("Untick RETURN TRIP");
Step("The next frame times it one way");
Step("Pick the Moon: one way it has enough supplies and delta-v", hover: "Moon");
// The input is keyed by its full label, ## id included, as InputDouble receives it. The typed -3
// applies on the next frame.
ImGui.SetInput("##DvmStay", -3);
Step("Type a stay of -3 days");
Step("The stay is kept at 0");
// A star gets LowOrbit and Intercept nodes but no Surface node, so hovering the Sun still selects
// its low orbit.
Step("Pick the Sun: the write is refused", hover: "Sun");
ImGui.Press("SET AS MISSION");
Step("Pick Mars and press SET AS MISSION", hover: "Mars");
ShowMission(lander.Parts);
Step("The route now reads as the mission's");
ImGui.Press("ADD AS STOP");
Step("Pick the Moon and press ADD AS STOP", hover: "Moon");
ShowMission(lander.Parts);
ImGui.Press("REPLACE MISSION");
Step("Press REPLACE MISSION");
ShowMission(lander.Parts);
ImGui.Press("CLOSE MISSION PLANNER");
Step("Press CLOSE MISSION PLANNER");
ImGui.Press("OPEN STOCK TRANSFER PLANNER");
Step("Pick Mars and press OPEN STOCK TRANSFER PLANNER", hover: "Mars");
Console.WriteLine($"   (Transfer Planner open: {TransferPlannerWindow.IsOpen}, on {TransferPlannerWindow.Target?.Id})");
// A toggle while the panel is open clears its target, mission key and summary, and resets the
// mission section and the estimate line.
Step("Close the panel", toggled: true);

KSA.Program.ControlledVehicle = probe;
Step("Control the probe, whose mission body is in no system, and open the panel", toggled: true);
Step("Pick Earth: the probe's battery drains before the trip ends", hover: "Earth");
probe.Parts.Parts[0].With(new PowerSupply { Watts = 100 });
Step("A solar panel is added: the probe's power no longer drains");
Step("Close the panel", toggled: true);

KSA.Program.ControlledVehicle = rover;
// The panel opens first and then takes Earth as its target, both in this same frame.
Step("Control the rover, which has no mission, and pick Earth", toggled: true, hover: "Earth");
Step("Close the panel", toggled: true);

// With no controlled vehicle, the editor's part tree is the one in use. With Editor set,
// VehicleMissionPicker routes mission edits through the editor's history calls.
KSA.Program.ControlledVehicle = null;
KSA.Program.Editor = editor;
ShowMission(editor.EditingSpace.Parts);
Step("In the editor, bound for Rogue, which the map has no route to", toggled: true);
ImGui.Press("SET AS MISSION");
Step("Pick Mars and press SET AS MISSION", hover: "Mars");
ShowMission(editor.EditingSpace.Parts);
Console.WriteLine($"   (Editor undo steps: {VehicleEditor.History.Count})");


// NewFrame clears the last frame's lines and makes the queued presses and inputs this frame's.
// Then the clock moves on by one, the panel draws, and the recorded lines are printed.
void Step(string what, bool toggled = false, string hover = null)
{
    ImGui.NewFrame();
    KSA.Program.PlayerTime += 1;
    panel.Frame(new OverlayResult(toggled, hover));
    Console.WriteLine($"== {what}");
    foreach (string line in ImGui.Lines) Console.WriteLine("   " + line);
    Console.WriteLine($"   (Mission Planner open: {VehicleMissionPlannerWindow.IsOpen})");
}

void ShowMission(PartTree tree)
{
    // The stay prints in days with one decimal, so the lander's 172800 s reads 2 d. Steps print as
    // kind and body, separated by commas.
    VehicleMissionPlan plan = tree.VehicleMission;
    Console.WriteLine($"** Mission: {plan.Destination} {plan.BodyId} {plan.Arrival} {plan.Trip}, stay {plan.Stay.Seconds() / 86400:0.#} d, "
        + $"steps {string.Join(", ", plan.Steps.Select(step => step.Kind + " " + step.Body))}");
}
