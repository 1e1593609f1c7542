/*
 * Immutable pair of a toggle flag and an optional hovered body id.
 */
namespace DeltaVMap.Render;

internal readonly struct OverlayResult
{
    public readonly bool Toggled;
    public readonly string? HoverBodyId;

    public OverlayResult(bool toggled, string? hoverBodyId)
    {
        Toggled = toggled;
        HoverBodyId = hoverBodyId;
    }
}
