/*
 * Draws a button that opens the stock Hohmann transfer planner toward the route's target, followed
 * by a hint on whether stock lists that target from the current orbit. Draw skips everything for
 * unsuitable routes or targets, and keeps the hint text across calls.
 */
using Brutal.ImGuiApi;
using DeltaVMap.Core;
using DeltaVMap.Route;
using KSA;

namespace DeltaVMap.Render;

/// <summary>
/// Hands the panel's target to stock's own Hohmann planner.
/// </summary>
internal sealed class StockPlannerButton
{
    /// <summary>
    /// Hint text kept for the vehicle, parent and target below. It is rebuilt only when one of the
    /// three changes, so IsHohmannTarget is not queried on every call.
    /// </summary>
    private string _hintText = "";
    private Vehicle? _hintVehicle;
    private IParentBody? _hintParent;
    private Astronomical? _hintTarget;

    /// <summary>Draw the panel button, and open the stock planner on the Hohmann transfer.</summary>
    public void Draw(RouteSummary summary)
    {
        try
        {
            if (Program.Editor != null || summary.IsEmpty || summary.Interstellar != null)
            {
                return;
            }

            Vehicle? vehicle = ControlledCraft.VehicleWithParent();
            // Targets that are vehicles, are not orbiters, or are the body the vehicle orbits get
            // no button. Only orbiting bodies that are not vehicles go to the planner.
            // The body the craft already orbits is not offered as a destination.
            if (vehicle == null || summary.Target.Body is Vehicle ||
                summary.Target.Body is not IOrbiter || summary.Target.Body.Id == vehicle.Parent.Id)
            {
                return;
            }

            ImGui.Separator();

            if (ConsoleWidgets.Button("OPEN STOCK TRANSFER PLANNER".AsSpan()))
            {
                StockPlannerBridge.OpenHohmann(vehicle, summary.Target.Body);
            }

            // When the Hohmann plan is not available, show setup guidance instead of the kept
            // hint.
            // Without Hohmann support, the player picks the plan type by hand, and no hint is
            // cached.
            if (!StockPlannerBridge.IsHohmannAvailable)
            {
                ImGui.TextWrapped(
                    "Set PLAN TYPE to Hohmann there.");

                return;
            }

            IParentBody departureParent = vehicle.Parent;
            // The hint is rebuilt only when the vehicle, parent or target changes, so
            // IsHohmannTarget is not queried every frame.
            if (vehicle != _hintVehicle || departureParent != _hintParent || summary.Target.Body != _hintTarget)
            {
                _hintVehicle = vehicle;
                _hintParent = departureParent;
                _hintTarget = summary.Target.Body;
                _hintText = StockPlannerBridge.IsHohmannTarget(vehicle, summary.Target.Body)
                    ? "Opens on the Hohmann plan to " + summary.Target.Body.Id + "."
                    : "Opens on the Hohmann plan. Stock does not list " + summary.Target.Body.Id +
                      " from this orbit, pick the destination there.";
            }

            ImGui.TextWrapped(_hintText);
        }
        catch (Exception e)
        {
            // Draw runs every frame, so a repeating failure is logged once under this key.
            LogHelper.WarnOnce("stock-planner-button", $"[DvMap] Could not draw the stock planner button: {e.Message}");
        }
    }
}
