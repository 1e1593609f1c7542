using DeltaVMap.Dv;
using KSA;

namespace DeltaVMap.Route;

/// <summary>One end of a route: the body, the state there, and whether it is where the vessel is now.</summary>
internal readonly record struct RouteState(Astronomical Body, StateKind Kind, bool IsYouAreHere, double RadiusFromBody);

/// <summary>The interstellar leg of a route: its cruise speed in m/s, and whether the vessel is on it now.</summary>
internal sealed record InterstellarSection(double CurrentCruiseSpeed, bool InTransit);

/// <summary>A planned route from the origin to the target; interstellar when they lie in two systems.</summary>
internal sealed record RouteSummary(RouteState Origin, RouteState Target, InterstellarSection? Interstellar)
{
    public bool IsEmpty => Origin.Body is null || Target.Body is null;
}

/// <summary>The route panel's options; the panel's checkboxes write into the fields by ref.</summary>
internal sealed class RouteOptions
{
    public bool ShowReturnTrip;
}
