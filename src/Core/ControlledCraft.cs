using System;

namespace DeltaVMap.Core;

/// <summary>
/// Reads of the vehicle KSA is currently flying or showing, kept in one place so every caller
/// applies the same parent and editor rules.
/// </summary>
internal static class ControlledCraft
{
    /// <summary>
    ///     Returns the active ship only when it still has its parent edge, discarding one KSA tears off an exceeded kinematic
    ///     limit mid-flight. Editing and cinematic shells occupy the same slot with a null parent.
    /// </summary>
    /// <remarks>A failing read of the controlled vehicle is logged once and reported as no vehicle.</remarks>
    internal static KSA.Vehicle VehicleWithParent()
    {
        try
        {
            KSA.Vehicle vehicle = KSA.Program.ControlledVehicle;
            return vehicle?.Parent != null ? vehicle : null;
        }
        catch (Exception e)
        {
            // The fixed key keeps a repeating failure to a single log entry.
            LogHelper.WarnOnce("controlled-vehicle", $"[DvMap] Could not read the controlled vehicle: {e.Message}");
            return null;
        }
    }

    /// <summary>Returns the tree that describes the active build, flight over editing over none.</summary>
    /// <param name="vehicle">The controlled vehicle when there is one, null while editing.</param>
    internal static KSA.PartTree ResolveTree(out KSA.Vehicle vehicle)
    {
        vehicle = KSA.Program.ControlledVehicle;
        // Unlike VehicleWithParent, any controlled vehicle wins here, even one with no parent. The
        // editor's tree is used only when nothing is controlled, and null results when neither
        // exists.
        return vehicle != null ? vehicle.Parts : KSA.Program.Editor?.EditingSpace?.Parts;
    }
}
