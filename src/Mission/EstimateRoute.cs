using KSA;

namespace DeltaVMap.Mission
{
    /// <summary>
    /// A delta-v estimate's route: the origin and how the craft starts
    /// there (with the origin's orbit radius where one is known), the
    /// target and how it is reached, whether the craft returns, and the
    /// cruise speed an interstellar trip is priced at.
    /// </summary>
    internal readonly record struct EstimateRoute(
        Astronomical Origin,
        EstimateStart Start,
        double OriginRadius,
        Astronomical Target,
        RouteArrival Arrival,
        bool ReturnTrip,
        double CruiseSpeedC);
}
