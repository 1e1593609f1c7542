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
