/*
 * Holds the pure formulas of the mission Δv estimate: exhaust speed as g0 x Isp, an elliptical
 * frontal area from the stack's bounding box, an engine's rated-to-vacuum share, flat indices into
 * per-sequence rating blocks, and the two display lines. Each rating block is one vacuum entry
 * followed by one entry per pressure. With 3 pressure ratings, sequence 2 starts at index 8 and
 * its pressures sit at 9 to 11.
 */
namespace DeltaVMap.Mission;

// Pure helpers of the mission Δv estimate: no game types and no I/O.
internal static class StockEstimateMath
{
    // Standard gravity of the rocket equation.
    public const double StandardGravity = 9.80665;

    // The Short line renders once the shortfall reaches this width.
    public const double ShortThreshold = 0.5;

    // Exhaust speed from a rated specific impulse: g0 x Isp.
    public static double ExhaustSpeed(float isp) => isp * StandardGravity;

    // Frontal area of the stack from the Y/Z AABB cross section: pi*w*h/4 with
    // w = maxY-minY and h = maxZ-minZ; 0 for a degenerate (line or point) AABB rather than a throw.
    public static double FrontalArea(double minY, double maxY, double minZ, double maxZ)
    {
        double width = maxY - minY;
        double height = maxZ - minZ;
        // The negated comparisons also send a NaN width or height to 0. For example, w = 2 and h =
        // 1 give pi*2*1/4 ≈ 1.571, the area of an ellipse with those axes.
        return !(width > 0) || !(height > 0) ? 0.0 : Math.PI * width * height / 4;
    }

    // An engine's share of its rating: rated/vacuum, 1 when the vacuum rating is not positive.
    public static double Share(float rated, float vacuum) =>
        vacuum > 0 ? rated / (double)vacuum : 1.0;

    // Index of the vacuum rating in a sequence's rating block:
    // index = sequence * (pressure rating count + 1).
    public static int VacuumRatingIndex(int sequence, int pressureCount) =>
        sequence * (pressureCount + 1);

    // Index of the pressure-dependent rating at a pressure:
    // index = sequence * (pressure rating count + 1) + pressure + 1.
    public static int PressureRatingIndex(int sequence, int pressure, int pressureCount) =>
        sequence * (pressureCount + 1) + pressure + 1;

    // The two stock-estimate lines: "MISSION PLANNER ESTIMATE ~X M/S" always, and
    // "SHORT BY ~Y M/S" only while shown.
    public static string NeededLine(double needed) =>
        "MISSION PLANNER ESTIMATE ~" + Core.Format.DvNumber(needed) + " M/S";

    // The Short half is shown once shortBy reaches ShortThreshold.
    public static bool ShowsShort(double shortBy) => shortBy >= ShortThreshold;

    /// <summary>
    /// Uses the same DvNumber formatting as NeededLine. ShowsShort(0.5) is true while
    /// ShowsShort(0.49) is false.
    /// </summary>
    public static string ShortLine(double shortBy) =>
        "SHORT BY ~" + Core.Format.DvNumber(shortBy) + " M/S";
}
