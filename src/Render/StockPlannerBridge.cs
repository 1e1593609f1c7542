using KSA;

namespace DeltaVMap.Render;

/// <summary>The game's stock transfer planner, opened on its Hohmann plan.</summary>
internal static class StockPlannerBridge
{
    internal static bool IsHohmannAvailable => TransferPlannerWindow.HasPlanType(TransferPlanType.Hohmann);

    /// <summary>Whether stock lists the target as a Hohmann destination from the vessel's orbit.</summary>
    internal static bool IsHohmannTarget(Vehicle vehicle, Astronomical target) =>
        TransferPlannerWindow.ListsTarget(vehicle, target, TransferPlanType.Hohmann);

    internal static void OpenHohmann(Vehicle vehicle, Astronomical target) =>
        TransferPlannerWindow.Open(vehicle, target, TransferPlanType.Hohmann);
}
