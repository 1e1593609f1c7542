namespace DeltaVMap.Mission
{
    internal static class PowerMath
    {
        public static (DrainKind Kind, double Seconds) Forecast(bool hasBattery, double chargeJoules,
            double drawWatts, double supplyWatts)
        {
            if (!hasBattery) return (DrainKind.Unpowered, 0);
            double net = drawWatts - supplyWatts;
            // Surplus supply wins over an empty battery. For example, 3600 J at a net 2 W drains
            // in 1800 s.
            if (net <= 0) return (DrainKind.NotDraining, double.PositiveInfinity);
            if (chargeJoules <= 0) return (DrainKind.EmptyAlready, 0);
            return (DrainKind.Draining, chargeJoules / net);
        }
    }
}
