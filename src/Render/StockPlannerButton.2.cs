using System;
using Brutal.ImGuiApi;
using DeltaVMap.Core;
using DeltaVMap.Route;
using KSA;

namespace DeltaVMap.Render
{
    /// Hands the panel's target to stock's own Hohmann planner.
    internal sealed class StockPlannerButton
    {
        private Vehicle? _hintVehicle;
        private IParentBody? _hintParent;
        private Astronomical? _hintTarget;
        private string _hintText = "";

        public void Draw(RouteSummary summary)
        {
            try
            {
                if (Program.Editor != null)
                    return;
                if (summary.IsEmpty || summary.Interstellar != null)
                    return;
                Vehicle? vehicle = ControlledCraft.VehicleWithParent();
                if (vehicle == null)
                    return;
                Astronomical target = summary.Target.Body;

                // Only orbiting bodies that are not vehicles go to the planner.
                if (target is Vehicle || target is not IOrbiter)
                    return;
                // The body the craft already orbits is not offered as a destination.
                if (target.Id == vehicle.Parent.Id)
                    return;

                ImGui.Separator();
                if (ConsoleWidgets.Button("OPEN STOCK TRANSFER PLANNER"))
                    StockPlannerBridge.OpenHohmann(vehicle, target);

                // Without Hohmann support, the player picks the plan type by hand, and no hint is
                // cached.
                if (!StockPlannerBridge.IsHohmannAvailable)
                {
                    ImGui.TextWrapped("Set PLAN TYPE to Hohmann there.");
                    return;
                }

                IParentBody parent = vehicle.Parent;
                // The hint is rebuilt only when the vehicle, parent or target changes, so
                // IsHohmannTarget is not queried every frame.
                if (vehicle != _hintVehicle || parent != _hintParent || target != _hintTarget)
                {
                    _hintVehicle = vehicle;
                    _hintParent = parent;
                    _hintTarget = target;
                    _hintText = StockPlannerBridge.IsHohmannTarget(vehicle, target)
                        ? $"Opens on the Hohmann plan to {target.Id}."
                        : $"Opens on the Hohmann plan. Stock does not list {target.Id} from this orbit, pick the destination there.";
                }
                ImGui.TextWrapped(_hintText);
            }
            catch (Exception ex)
            {
                // Draw runs every frame, so a repeating failure is logged once under this key.
                LogHelper.WarnOnce("stock-planner-button", $"[DvMap] Could not draw the stock planner button: {ex.Message}");
            }
        }
    }
}
