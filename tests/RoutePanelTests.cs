using KSA;

namespace DeltaVMap.Tests;

public class RoutePanelTests
{
    [Fact]
    public void OpeningFollowsTheMissionAndMissionRouteReturnsToIt()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon", VehicleMissionTrip.Return, VehicleMissionArrival.Land));

        Assert.Contains("THE VESSEL'S MISSION: MOON, LAND, RETURN", game.Frame(toggled: true));
        List<string> mars = game.Frame(hover: "Mars");
        Assert.Same(game.Mars, game.Panel.Summary.Target.Body);
        Assert.Contains("[MISSION ROUTE]", mars);

        Assert.Contains("THE VESSEL'S MISSION: MOON, LAND, RETURN", game.Press("MISSION ROUTE"));
        Assert.Same(game.Moon, game.Panel.Summary.Target.Body);
    }

    [Fact]
    public void ClosingThePanelDrawsNothingAndForgetsTheRoute()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon"));
        game.Frame(toggled: true, hover: "Mars");

        Assert.Empty(game.Frame(toggled: true));
        Assert.Null(game.Panel.Summary);
        Assert.Empty(game.Frame(hover: "Mars"));
    }
}

public class MissionReadTests
{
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

        Assert.Equal(["[OPEN MISSION PLANNER]"], game.Frame(toggled: true));
        List<string> mars = game.Frame(hover: "Mars");
        Assert.DoesNotContain(mars, line => line.StartsWith("THE ") || line == "[MISSION ROUTE]");
        Assert.Contains("STAY AT DESTINATION 1.0", mars);
        Assert.Contains("[SET AS MISSION]", mars);
    }

    [Fact]
    public void TheMissionLineCountsTheStopsOfTheSteps()
    {
        var game = new Game();
        Vehicle lander = game.Lander(Game.Plan("Mars"));
        VehicleMissionSteps.InsertDestination(lander.Parts.VehicleMission, game.Earth, "Moon", VehicleMissionArrival.Land, -1);

        Assert.Contains("THE VESSEL'S MISSION: MARS, ORBIT, STOP 1 OF 2", game.Frame(toggled: true));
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

        Brutal.ImGuiApi.ImGui.SetInput("##DvmStay", 30);
        game.Frame();
        Assert.Equal("30 D", Game.After(game.Frame(), "STAY"));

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
        List<string> far = game.Frame(hover: "ProximaB");
        Assert.Contains("[x] RETURN TRIP", far);
        Assert.Contains("STRAIGHT LINE AT CRUISE SPEED", far);
        Assert.Equal("42 Y 112 D", Game.After(far, "BACK"));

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

        Assert.Equal(footer, game.Frame(toggled: true)[^1]);
    }

    [Fact]
    public void AProbeOnItsBatteryDrainsUntilASupplyCoversTheLoad()
    {
        var game = new Game();
        Vehicle probe = game.Probe();
        game.Frame(toggled: true);
        Assert.Equal("PROBE POWER LASTS 1 D 1 H OF 259 D 20 H", game.Frame(hover: "Earth")[^1]);

        probe.Parts.Parts[0].With(new PowerSupply { Watts = 100 });
        Assert.Equal("PROBE POWER NOT DRAINING", game.Frame()[^1]);
    }

    [Fact]
    public void ACrewedVesselWithoutAHabitatHasNoFooter()
    {
        var game = new Game();
        game.Lander(Game.Plan("Moon")).Parts.Zones = [];
        game.Frame(toggled: true);

        Assert.DoesNotContain(game.Frame(hover: "Mars"), line => line.StartsWith("PROBE") || line.StartsWith("SUPPLIES"));
    }
}
