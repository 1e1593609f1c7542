#nullable enable
using System.Reflection;
using HarmonyLib;
using KSA;

namespace DeltaVMap.Core;

/// <summary>
///     Gates flight's tree reads on KSA's derived-data flush. _derivedDirty is the per-tree word of derived-data classes
///     KSA still has pending.
/// </summary>
internal static class DerivedGate
{
    /// <summary>
    ///     The OR-ed derived-data classes pending on a tree, the classes the caller is about to read. An empty intersection
    ///     means the read is still sound this frame.
    /// </summary>
    internal static bool HasPending(PartTree tree, DerivedData inputs)
    {
        // Without the field nothing is reported pending, so reads go ahead rather than waiting
        // forever.
        if (DerivedDirty == null)
        {
            LogHelper.WarnOnce("derived-dirty", "[DvMap] PartTree._derivedDirty not found, flight reads no longer wait for the derived-data flush.");
            return false;
        }
        // For example, pending A|B checked against inputs B leaves B, so the read waits. Inputs C
        // alone leave zero.
        return (DerivedDirty(tree) & inputs) != 0;
    }

    private static AccessTools.FieldRef<PartTree, DerivedData>? Bind()
    {
        FieldInfo? field = AccessTools.DeclaredField(typeof(PartTree), "_derivedDirty");
        // Binds only to an instance field of exactly DerivedData type, and any other shape yields
        // null.
        return field != null && field.FieldType == typeof(DerivedData) && !field.IsStatic ? AccessTools.FieldRefAccess<PartTree, DerivedData>(field) : null;
    }

    /// <summary>
    /// Bound once, when the class is first touched, so reflection is not repeated on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<PartTree, DerivedData>? DerivedDirty = Bind();
}
