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
