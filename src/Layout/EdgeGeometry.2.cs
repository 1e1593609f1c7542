using System.Collections.Generic;

namespace DeltaVMap.Layout
{
    // edge geometry, read from an edge's own polyline so it tracks
    // whatever the router drew (including wrap detours) without a second source of truth
    internal static class EdgeGeometry
    {
        // the one hop that stands for this edge in the dv view:
        // gravity well puts the real dv on the transfer's out hop
        public static int DvSegment(LayoutEdge edge, LayoutMode mode) =>
            mode == LayoutMode.GravityWell && edge.Class == EdgeClass.Transfer
                ? edge.DvStart : edge.Polyline.Count - 2;

        public static LayoutPoint DvSegmentMidpoint(LayoutEdge edge, LayoutMode mode)
        {
            IReadOnlyList<LayoutPoint> p = edge.Polyline;
            int s = DvSegment(edge, mode);
            // Hop s runs from p[s] to p[s + 1]. For an unwrapped four-point polyline, s is 2, the
            // hop into the child.
            return new LayoutPoint((p[s].X + p[s + 1].X) / 2, (p[s].Y + p[s + 1].Y) / 2);
        }

        // a wrapped edge reads from where its drawn part starts rather than off its vertical trunk
        public static (LayoutPoint DownA, LayoutPoint DownB) DvChord(LayoutEdge edge)
        {
            IReadOnlyList<LayoutPoint> p = edge.Polyline;
            // DvStart is 0 for unwrapped edges, so the chord spans the whole edge. Wrapped edges
            // start at index 2, the trunk point.
            return (p[edge.DvStart], p[^1]);
        }
    }
}
