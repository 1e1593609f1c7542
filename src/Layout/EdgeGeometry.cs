/*
 * Locates the Δv label on a routed edge. DvSegment picks the segment index, DvSegmentMidpoint
 * averages that segment's two endpoints, and DvChord spans from DvStart to the final point. They
 * read Polyline and DvStart as routing left them.
 */
namespace DeltaVMap.Layout;

// Geometry of an edge's Δv leg: the label anchors on the leg of the polyline that carries the
// edge's Δv. In GravityWell mode a Transfer-class edge's leg starts at DvStart; otherwise it is
// the polyline's last segment.
internal static class EdgeGeometry
{
    // The effort-bearing leg's index (a segment from point i to point i+1).
    public static int DvSegment(LayoutEdge edge, LayoutMode mode)
    {
        if (mode == LayoutMode.GravityWell && edge.Class == EdgeClass.Transfer)
        {
            return edge.DvStart;
        }
        // Count - 2 is the start index of the final segment, so a two-point line gives 0.
        return edge.Polyline.Count - 2;
    }

    public static LayoutPoint DvSegmentMidpoint(LayoutEdge edge, LayoutMode mode)
    {
        IReadOnlyList<LayoutPoint> pts = edge.Polyline;
        int seg = DvSegment(edge, mode);
        // The midpoint indexes seg + 1, so the chosen segment must have both endpoints in the
        // polyline.
        return new LayoutPoint((pts[seg].X + pts[seg + 1].X) / 2, (pts[seg].Y + pts[seg + 1].Y) / 2);
    }

    // The point at DvStart and the polyline's last point.
    public static (LayoutPoint From, LayoutPoint To) DvChord(LayoutEdge edge)
    {
        IReadOnlyList<LayoutPoint> pts = edge.Polyline;
        return (pts[edge.DvStart], pts[^1]);
    }

}
