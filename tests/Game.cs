// The game set up on the stand-in for each test, and the route panel run a frame at a time.
using Brutal.ImGuiApi;
using DeltaVMap.Render;
using KSA;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeltaVMap.Tests;

internal sealed class Game
{
    /// <summary>
    /// The home star of the Sol system; its System is assigned in the constructor, once every body
    /// it refers to exists.
    /// </summary>
    public readonly StellarBody Sun = new() { Id = "Sun", Mu = 1.327e20, MeanRadius = 6.96e8 };
    public readonly Celestial Earth, Moon, Mars;
    public readonly RoutePanel Panel = new();

    public Game()
    {
        Earth = new Celestial { Id = "Earth", Mu = 3.986e14, MeanRadius = 6.371e6, SurfacePressure = 101325, AtmosphereHeight = 7e4, Parent = Sun, Orbit = new Orbit(1.496e11) };
        Moon = new Celestial { Id = "Moon", Mu = 4.905e12, MeanRadius = 1.737e6, Parent = Earth, Orbit = new Orbit(3.844e8) };
        Mars = new Celestial { Id = "Mars", Mu = 4.283e13, MeanRadius = 3.39e6, Parent = Sun, Orbit = new Orbit(2.279e11) };
        // Rogue has no Orbit, unlike the other bodies of Sol.
        var rogue = new Celestial { Id = "Rogue", Mu = 1e9, MeanRadius = 5e4, Parent = Sun };
        var proxima = new StellarBody { Id = "Proxima", Mu = 1.6e19, MeanRadius = 1.07e8 };
        var proximaB = new Celestial { Id = "ProximaB", Mu = 5e14, MeanRadius = 7.2e6, Parent = proxima, Orbit = new Orbit(7.3e9) };
        Sun.System = new StellarSystem { Id = "Sol", Bodies = [Sun, Earth, Moon, Mars, rogue], HomeBody = Earth };
        proxima.System = new StellarSystem { Id = "Far", Position = 4e16, Bodies = [proxima, proximaB], HomeBody = proximaB };
        Universe.Systems = [Sun.System, proxima.System];
        Universe.CurrentSystem = Sun.System;
        // Universe, Program, the planner windows and the editor history are static and outlive
        // each test, so every Game resets them; the assembly attribute keeps tests from sharing
        // them at once.
        Program.ControlledVehicle = null;
        Program.Editor = null;
        // Time only moves forward between tests, so no test starts at the same time as the one
        // before.
        Program.PlayerTime += 100;
        VehicleMissionPlannerWindow.IsOpen = false;
        TransferPlannerWindow.IsOpen = false;
        VehicleEditor.History.Clear();
    }

    public static VehicleMissionPlan Plan(string body, VehicleMissionTrip trip = VehicleMissionTrip.OneWay,
        VehicleMissionArrival arrival = VehicleMissionArrival.Orbit) => new()
    {
        Destination = VehicleMissionDestination.Body, BodyId = body, Arrival = arrival, Trip = trip,
        Stay = new UniverseTime(2 * 86400), Home = "Earth",
    };

    /// <summary>A two-seat lander in low orbit of Earth with two stages and a month of supplies, flown.</summary>
    public Vehicle Lander(VehicleMissionPlan plan, bool crewed = true)
    {
        var lander = new Vehicle { Id = "Lander", Parent = Earth, Orbit = new Orbit(6.571e6) };
        Part cabin = lander.Parts.Add(new Part().With(new Control()));
        // Non-zero kitten hashes make both seats count as crew; uncrewed, every forecast is
        // infinite and the zone gets no mission verdict.
        if (crewed) cabin.Seats = [new IVASeat { AssignedKittenHash = new KeyHash(1) }, new IVASeat { AssignedKittenHash = new KeyHash(2) }];
        lander.Parts.Zones = [new HabitatZone { Parts = [cabin], Volume = 8 }];
        // Indexed Air, Scrubber, Water, Food. For two kittens, water runs out first: 10000 / 2 /
        // 1.9e-3 ≈ 2.63e6 s. Air gets the cabin's 8 × 8.7 = 69.6 mol added, so it lasts ≈ 2.78e6
        // s.
        lander.Parts.Moles = new SupplyStore { States = [1600, 1500, 10000, 3200] };
        // Assigning the array bumps StagedDv.Revision. Stage 0 carries both stages, 16500 kg wet,
        // giving 320·g0·ln(16500/7500) ≈ 2474 m/s; stage 1 gets ≈ 2629 m/s.
        lander.Parts.SequenceList.Sequences =
        [
            new Sequence { Number = 0, Thrust = 6e4, IspVacuum = 320, IspSeaLevel = 280, PropellantMass = 9000, DryMass = 2000 },
            new Sequence { Number = 1, Thrust = 2e4, IspVacuum = 340, IspSeaLevel = 250, PropellantMass = 3000, DryMass = 2500 },
        ];
        lander.Parts.VehicleMission = plan;
        plan?.EnsureSteps(Earth);
        Program.ControlledVehicle = lander;
        return lander;
    }

    /// <summary>An uncrewed probe in low orbit of Mars, running a 40 W load off its battery.</summary>
    public Vehicle Probe()
    {
        var probe = new Vehicle { Id = "Probe", Parent = Mars, Orbit = new Orbit(3.69e6) };
        // The 3.6e6 J charge is what makes the consumer count as switched on, and at 40 W it lasts
        // 9e4 s.
        probe.Parts.Add(new Part().With(new Control()).With(new Battery { Charge = 3.6e6 }).With(new PowerConsumer { Watts = 40 }));
        Program.ControlledVehicle = probe;
        return probe;
    }

    /// <summary>One frame: the panel toggled or a body picked, then what it drew.</summary>
    public List<string> Frame(bool toggled = false, string hover = null)
    {
        ImGui.NewFrame();
        // Each frame sees a later time, 2 s on.
        Program.PlayerTime += 2;
        Panel.Frame(new OverlayResult(toggled, hover));
        return [.. ImGui.Lines];
    }

    /// <summary>Presses a button, then draws the frame after, which shows its outcome.</summary>
    public List<string> Press(string label, string hover = null)
    {
        ImGui.Press(label);
        // The press is used up by this frame, and only this frame gets the hover.
        Frame(hover: hover);
        return Frame();
    }

    /// <summary>
    /// When the key is missing, IndexOf gives -1 and this returns the first line.
    /// </summary>
    public static string After(List<string> lines, string key) => lines[lines.IndexOf(key) + 1];
}
