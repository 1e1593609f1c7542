/*
 * xUnit tests drive the route panel through a Game harness. Each test builds a fresh Game and
 * gives it a lander or probe with an optional mission plan. Frame renders one frame and returns
 * its text lines: a toggled frame opens or closes the panel, and hover picks the target body.
 * Press clicks a labelled button and returns the lines that follow, and the tests check those
 * lines along with what was written to the VehicleMissionPlan, the planner windows or the editor
 * history. Targets are only routed after a toggled frame has opened the panel, so most tests do
 * that before hovering.
 */
using KSA;

namespace DeltaVMap.Tests;

public class RoutePanelTests
{
    [Fact]
    public void OpeningFollowsTheMissionAndMissionRouteReturnsToIt()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return, VehicleMissionArrival.Land));

        // Opening with no hover shows the vessel's own mission. Hovering Mars then retargets
        // Summary to Mars and offers a button back to the mission route.
        Assert.Contains("THE VESSEL'S MISSION: MOON, LAND, RETURN", game.Frame(toggled: true));
        List<string> mars = game.Frame(hover: "Mars");
        Assert.Same(game.Mars, game.Panel.Summary.Target.Body);
        Assert.Contains("[MISSION ROUTE]", mars);

        // Pressing the route button returns Summary's target to the plan's body, the Moon.
        Assert.Contains("THE VESSEL'S MISSION: MOON, LAND, RETURN", game.Press("MISSION ROUTE"));
        Assert.Same(game.Moon, game.Panel.Summary.Target.Body);

        game = new Game();
        // A LowOrbit plan has no body id, so the mission line names the Home body instead, as in
        // "EARTH LOW ORBIT".
        game.Lander(new VehicleMissionPlan { Destination = VehicleMissionDestination.LowOrbit, Trip = VehicleMissionTrip.Return, Home = "Earth" });
        Assert.Contains("THE VESSEL'S MISSION: EARTH LOW ORBIT, RETURN", game.Frame(toggled: true));
    }

    [Fact]
    public void ClosingThePanelDrawsNothingAndForgetsTheRoute()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon"));
        game.Frame(toggled: true, hover: "Mars");

        // A second toggled frame closes the panel and clears Summary. A later hover without
        // reopening then draws nothing.
        Assert.Empty(game.Frame(toggled: true));
        Assert.Null(game.Panel.Summary);
        Assert.Empty(game.Frame(hover: "Mars"));
    }
}

public class MissionReadTests
{
    /// <summary>
    /// Two goals the map cannot route: a name outside the system, and a body with no route. In both
    /// cases the goal's note replaces the mission-route button, on opening and while another body
    /// is hovered.
    /// </summary>
    [Theory]
    [InlineData("Kepler-22b", "THE MISSION GOES TO KEPLER-22B, WHICH IS NOT IN THIS SYSTEM")]
    [InlineData("Rogue", "THE MAP HAS NO ROUTE TO THE MISSION BODY ROGUE")]
    public void AGoalOffTheMapShowsItsNoteInsteadOfMissionRoute(string body, string note)
    {
        var game = new Game();
        game.Lander(Game.Plan(body));

        Assert.Contains(note, game.Frame(toggled: true));
        List<string> mars = game.Frame(hover: "Mars");
        Assert.Contains(note, mars);
        Assert.DoesNotContain("[MISSION ROUTE]", mars);
    }

    [Fact]
    public void AVesselWithNoMissionShowsTheRouteWithNoMissionRowAndADayOfStay()
    {
        var game = new Game();
        game.Lander(null);

        // With no plan, the opened panel holds only the planner button. The stay defaults to 1.0
        // day, and ADD AS STOP is withheld because there is no mission to extend.
        Assert.Equal(["[OPEN MISSION PLANNER]"], game.Frame(toggled: true));
        List<string> mars = game.Frame(hover: "Mars");
        Assert.DoesNotContain(mars, line => line.StartsWith("THE ") || line == "[MISSION ROUTE]");
        Assert.Contains("STAY AT DESTINATION 1.0", mars);
        Assert.Contains("[SET AS MISSION]", mars);
        Assert.DoesNotContain("[ADD AS STOP]", mars);
    }

    [Fact]
    public void TheMissionLineCountsTheStopsOfTheSteps()
    {
        var game = new Game();
        Vehicle lander = game.Lander(Game.Plan("Mars"));
        // The lines below read Mars as stop 1 of 2 and Moon as stop 2 of 2, so this call places
        // the Moon after Mars.
        VehicleMissionSteps.InsertDestination(lander.Parts.VehicleMission, game.Earth, "Moon", VehicleMissionArrival.Land, -1);

        Assert.Contains("THE VESSEL'S MISSION: MARS, ORBIT, STOP 1 OF 2", game.Frame(toggled: true));
        // Setting DoneAt on the first three steps marks them done. The mission line then moves to
        // the second stop and the summary follows it to the Moon.
        foreach (VehicleMissionStep done in lander.Parts.VehicleMission.Steps[..3]) done.DoneAt = new UniverseTime(1);
        Assert.Contains("THE VESSEL'S MISSION: MOON, LAND, STOP 2 OF 2", game.Frame());
        Assert.Same(game.Moon, game.Panel.Summary.Target.Body);
    }
}

public class MissionTimeTests
{
    [Fact]
    public void TheStayTypedInDaysRetimesTheRouteAndANegativeOneIsZero()
    {
        var game = new Game();
        game.Lander(Game.Plan("Mars"));
        game.Frame(toggled: true);
        List<string> moon = game.Frame(hover: "Moon");
        Assert.Equal("2 D", Game.After(moon, "STAY"));
        Assert.Equal("4 D 23 H", Game.After(moon, "OUT"));

        // The ##DvmStay field is in days. The test renders one frame after setting it before
        // reading the retimed row.
        Brutal.ImGuiApi.ImGui.SetInput("##DvmStay", 30);
        game.Frame();
        Assert.Equal("30 D", Game.After(game.Frame(), "STAY"));

        // A negative stay is shown as 0.0. With no stay, TOTAL comes out equal to OUT.
        Brutal.ImGuiApi.ImGui.SetInput("##DvmStay", -3);
        game.Frame();
        List<string> none = game.Frame();
        Assert.Contains("STAY AT DESTINATION 0.0", none);
        Assert.Equal(Game.After(none, "OUT"), Game.After(none, "TOTAL"));
    }

    [Fact]
    public void AReturnTripWaitsForTheReturnWindow()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return));
        game.Frame(toggled: true);
        List<string> mars = game.Frame(hover: "Mars");

        // On a Return plan, the route to Mars waits after arrival for the return window before the
        // BACK leg starts. The checked return-trip toggle is not shown for this in-system target.
        Assert.Equal("258 D 20 H", Game.After(mars, "BACK"));
        Assert.Equal("1 Y 156 D after arrival", Game.After(mars, "RETURN WINDOW"));
        Assert.Contains("THE STAY WAITS FOR THE NEXT RETURN WINDOW", mars);
        Assert.DoesNotContain("[x] RETURN TRIP", mars);
    }

    [Fact]
    public void AnInterstellarRouteCruisesAndReturnTripTogglesTheWayBack()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return));
        game.Frame(toggled: true);
        // ProximaB is reached by cruising in a straight line. Because the plan is Return, the
        // toggle starts checked and a BACK time is shown.
        List<string> far = game.Frame(hover: "ProximaB");
        Assert.Contains("[x] RETURN TRIP", far);
        Assert.Contains("STRAIGHT LINE AT CRUISE SPEED", far);
        Assert.Equal("42 Y 112 D", Game.After(far, "BACK"));

        // Unchecking the toggle drops the BACK row from the route.
        List<string> oneWay = game.Press("RETURN TRIP");
        Assert.Contains("[ ] RETURN TRIP", oneWay);
        Assert.DoesNotContain("BACK", oneWay);
    }
}

public class FooterTests
{
    [Theory]
    [InlineData("Moon", "SUPPLIES ENOUGH")]
    [InlineData("Mars", "WATER SHORT BY 2 Y 278 D")]
    public void TheSuppliesFooterWeighsTheStoresAgainstTheTrip(string body, string footer)
    {
        var game = new Game();
        game.Lander(Game.Plan(body, VehicleMissionTrip.Return));

        // The footer is always the last line ([^1]). The same Return plan fits the stores for the
        // Moon but leaves water short for Mars.
        Assert.Equal(footer, game.Frame(toggled: true)[^1]);
    }

    [Fact]
    public void AProbeOnItsBatteryDrainsUntilASupplyCoversTheLoad()
    {
        var game = new Game();
        Vehicle probe = game.Probe();
        game.Frame(toggled: true);
        // With only a battery, the probe's footer compares how long its power lasts against the
        // route's duration.
        Assert.Equal("PROBE POWER LASTS 1 D 1 H OF 259 D 20 H", game.Frame(hover: "Earth")[^1]);

        // A 100 W PowerSupply on the first part covers the load. The next frame, still hovering
        // Earth, reports no drain.
        probe.Parts.Parts[0].With(new PowerSupply { Watts = 100 });
        Assert.Equal("PROBE POWER NOT DRAINING", game.Frame()[^1]);
    }

    [Fact]
    public void ACrewedVesselWithoutAHabitatHasNoFooter()
    {
        var game = new Game();
        // Emptying Zones leaves a crewed vessel with no habitat. Neither the probe footer nor the
        // supplies footer applies to it.
        game.Lander(Game.Plan("Moon")).Parts.Zones = [];
        game.Frame(toggled: true);

        Assert.DoesNotContain(game.Frame(hover: "Mars"), line => line.StartsWith("PROBE") || line.StartsWith("SUPPLIES"));
    }
}

public class MissionWriteTests
{
    [Fact]
    public void SetAsMissionWritesTheRouteThatThenReadsAsTheMissions()
    {
        var game = new Game();
        Vehicle lander = game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return, VehicleMissionArrival.Land));
        game.Frame(toggled: true);
        game.Frame(hover: "Mars");
        // The 30-day stay typed here is written as 30 × 86400 = 2,592,000 seconds in plan.Stay.
        Brutal.ImGuiApi.ImGui.SetInput("##DvmStay", 30);
        game.Frame();

        List<string> after = game.Press("SET AS MISSION");
        VehicleMissionPlan plan = lander.Parts.VehicleMission;
        // Destination, body, arrival, trip and stay are compared as one tuple, so any field that
        // differs fails the check.
        Assert.Equal((VehicleMissionDestination.Body, "Mars", VehicleMissionArrival.Orbit, VehicleMissionTrip.Return, 30 * 86400d),
            (plan.Destination, plan.BodyId, plan.Arrival, plan.Trip, plan.Stay.Seconds()));
        Assert.Contains("THE VESSEL'S MISSION: MARS, ORBIT, RETURN", after);
        // After the write, the hovered route matches the mission, so the write button is no longer
        // offered.
        Assert.DoesNotContain("[SET AS MISSION]", after);
    }

    [Fact]
    public void InTheEditorTheWriteIsOneUndoStep()
    {
        var game = new Game();
        var editor = new VehicleEditor();
        editor.EditingSpace.Parts.Add(new Part());
        editor.EditingSpace.Parts.VehicleMission = Game.Plan("Moon");
        // Setting Program.Editor puts the panel in editor mode. The write then goes to
        // EditingSpace.Parts rather than a vessel in flight.
        Program.Editor = editor;
        game.Frame(toggled: true);
        game.Frame(hover: "Mars");

        game.Press("SET AS MISSION");
        Assert.Equal("Mars", editor.EditingSpace.Parts.VehicleMission.BodyId);
        // Assert.Single requires exactly one history entry. Its Before keeps the replaced plan's
        // body, Moon.
        Assert.Equal("Moon", Assert.Single(VehicleEditor.History).Before.BodyId);
        Assert.True(editor.EditingSpace.Parts.HasUnsavedChanges);
    }

    [Theory]
    [InlineData("Sun", "STOCK MISSIONS CANNOT TARGET THE HOME STAR")]
    [InlineData("Comet", "STOCK MISSIONS CANNOT TARGET A BODY ON AN OPEN ORBIT")]
    public void ATargetTheMissionCannotTakeShowsWhyInsteadOfTheWrite(string body, string refusal)
    {
        var game = new Game();
        // The Comet is added to the current system with an orbit that the refusal calls open.
        Universe.CurrentSystem.Bodies.Add(new Celestial { Id = "Comet", Mu = 1e9, MeanRadius = 5e3, Parent = game.Sun, Orbit = new Orbit(-1e11, 1.2) });
        game.Lander(Game.Plan("Moon"));
        game.Frame(toggled: true);
        List<string> lines = game.Frame(hover: body);

        Assert.Contains(refusal, lines);
        Assert.DoesNotContain("[SET AS MISSION]", lines);
    }
}

public class PlannerHandoffTests
{
    [Fact]
    public void ReplaceMissionWritesThePlanFromHereAndOpensThePlanner()
    {
        var game = new Game();
        Vehicle lander = game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return, VehicleMissionArrival.Land));
        game.Frame(toggled: true);
        game.Frame(hover: "Mars");

        // REPLACE MISSION writes a Mars plan that starts from Earth orbit. It keeps Return, so the
        // steps end with a transfer and landing at Earth, and the stock planner is opened.
        List<string> after = game.Press("REPLACE MISSION");
        VehicleMissionPlan plan = lander.Parts.VehicleMission;
        Assert.True(VehicleMissionPlannerWindow.IsOpen);
        Assert.Equal(("Mars", "Earth", VehicleMissionStartSituation.Orbit), (plan.BodyId, plan.Start.Body, plan.Start.Situation));
        Assert.Equal("Transfer Mars, Orbit Mars, Stay Mars, Transfer Earth, Land Earth",
            string.Join(", ", plan.Steps.Select(step => step.Kind + " " + step.Body)));
        Assert.Contains("THE VESSEL'S MISSION: MARS, ORBIT, RETURN", after);
        Assert.Contains("[CLOSE MISSION PLANNER]", after);

        // The home body from its own orbit is the stock low orbit mission.
        game.Frame(hover: "Earth");
        game.Press("REPLACE MISSION");
        // `plan` was captured before this second press, so the assertion relies on the press
        // updating that same plan object.
        Assert.Equal("LowOrbit: Orbit Earth, Stay Earth, Land Earth",
            plan.Destination + ": " + string.Join(", ", plan.Steps.Select(step => step.Kind + " " + step.Body)));
    }

    [Fact]
    public void AddAsStopPutsTheBodyBeforeTheTripHome()
    {
        var game = new Game();
        Vehicle lander = game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return, VehicleMissionArrival.Land));
        game.Frame(toggled: true);
        game.Frame(hover: "Mars");

        // The Mars steps are inserted after the Moon stay and before the transfer back to Earth.
        game.Press("ADD AS STOP");
        Assert.True(VehicleMissionPlannerWindow.IsOpen);
        Assert.Equal("Transfer Moon, Land Moon, Stay Moon, Transfer Mars, Orbit Mars, Stay Mars, Transfer Earth, Land Earth",
            string.Join(", ", lander.Parts.VehicleMission.Steps.Select(step => step.Kind + " " + step.Body)));
    }

    [Fact]
    public void ThePlannerButtonOpensAndClosesTheStockPlanner()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon"));
        game.Frame(toggled: true);

        // The planner button's label flips with the window's open state.
        Assert.Contains("[CLOSE MISSION PLANNER]", game.Press("OPEN MISSION PLANNER"));
        Assert.True(VehicleMissionPlannerWindow.IsOpen);
        Assert.Contains("[OPEN MISSION PLANNER]", game.Press("CLOSE MISSION PLANNER"));
        Assert.False(VehicleMissionPlannerWindow.IsOpen);
    }

    [Fact]
    public void TheHandoffIsRefusedForTheHomeBodyFromElsewhereAndForAnEditedPlan()
    {
        var game = new Game();
        Vehicle probe = game.Probe();
        probe.Parts.VehicleMission = Game.Plan("Moon");
        game.Frame(toggled: true);
        // For a probe, hovering the home body offers a refusal note instead of REPLACE MISSION.
        List<string> home = game.Frame(hover: "Earth");
        Assert.Contains("REPLACE MISSION DOES NOT TAKE THE HOME BODY, A RETURN TRIP GOES THERE", home);
        Assert.DoesNotContain("[REPLACE MISSION]", home);

        // Once the plan is marked Edited, REPLACE MISSION is withheld, but adding a stop is still
        // allowed.
        probe.Parts.VehicleMission.Edited = true;
        List<string> edited = game.Frame(hover: "Mars");
        Assert.DoesNotContain("[REPLACE MISSION]", edited);
        Assert.Contains("[ADD AS STOP]", edited);
    }
}

public class StockEstimateTests
{
    [Fact]
    public void TheEstimateSaysByHowMuchTheStagesFallShort()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return, VehicleMissionArrival.Land));
        List<string> lines = game.Frame(toggled: true);

        // When the stages fall short, the estimate row is followed by the shortfall.
        Assert.Equal("SHORT BY ~7,595 M/S", Game.After(lines, "MISSION PLANNER ESTIMATE ~12,389 M/S"));
    }

    [Fact]
    public void ACraftWithEnoughGetsTheEstimateAlone()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon"));
        List<string> lines = game.Frame(toggled: true);

        Assert.Contains("MISSION PLANNER ESTIMATE ~4,300 M/S", lines);
        // With enough capacity, only the estimate appears.
        Assert.DoesNotContain(lines, line => line.StartsWith("SHORT BY"));
    }

    [Fact]
    public void AVesselOnItsWayOutOfTheSystemHasNoEstimate()
    {
        var game = new Game();
        Vehicle lander = game.Lander(Game.Plan("Moon"));
        // Reparenting to the Sun with this orbit puts the lander on its way out of the system. The
        // MISSION row stays, but the estimate is dropped.
        lander.Parent = game.Sun;
        lander.Orbit = new Orbit(-1e12, 1.5);
        game.Frame(toggled: true);

        List<string> far = game.Frame(hover: "ProximaB");
        Assert.Contains("MISSION", far);
        Assert.DoesNotContain(far, line => line.StartsWith("MISSION PLANNER ESTIMATE"));
    }
}

public class StockPlannerButtonTests
{
    [Fact]
    public void TheButtonOpensTheStockTransferPlannerOnTheTarget()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon"));
        game.Frame(toggled: true);
        List<string> mars = game.Frame(hover: "Mars");
        // When stock lists the target, the hint names it and the press opens TransferPlannerWindow
        // on Mars.
        Assert.Equal("Opens on the Hohmann plan to Mars.", Game.After(mars, "[OPEN STOCK TRANSFER PLANNER]"));

        game.Press("OPEN STOCK TRANSFER PLANNER");
        Assert.True(TransferPlannerWindow.IsOpen);
        Assert.Same(game.Mars, TransferPlannerWindow.Target);
    }

    [Fact]
    public void ATargetStockDoesNotListGetsTheOtherHint()
    {
        var game = new Game();
        game.Probe();
        game.Frame(toggled: true);

        // When stock does not list the target from the probe's orbit, the hint tells the player to
        // pick the destination in the planner.
        Assert.Equal("Opens on the Hohmann plan. Stock does not list Moon from this orbit, pick the destination there.",
            Game.After(game.Frame(hover: "Moon"), "[OPEN STOCK TRANSFER PLANNER]"));
    }

    [Fact]
    public void NoButtonForTheBodyTheVesselOrbitsNorInTheEditor()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon"));
        game.Frame(toggled: true);
        // No button is shown for the body the vessel orbits, and none while Program.Editor is set.
        Assert.DoesNotContain("[OPEN STOCK TRANSFER PLANNER]", game.Frame(hover: "Earth"));

        Program.Editor = new VehicleEditor();
        Assert.DoesNotContain("[OPEN STOCK TRANSFER PLANNER]", game.Frame(hover: "Mars"));
    }
}
