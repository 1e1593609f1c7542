/*
 * Gives every node reachable from the root a vertical band with a depth-first walk. The root
 * starts at band 0. Each child gets its parent's band plus a step from the edge's Δv, and Y is set
 * to band times BandHeightPx.
 */
namespace DeltaVMap.Layout;

// Band (y) assignment: each child sits below its parent by a step derived from the edge's Δv;
// hub links add no step.
internal static class BandLayout
{
    public static void AssignBands(LayoutTree tree, LayoutConfig cfg)
    {
        tree.Root.Band = 0;
        tree.Root.Y = 0;
        Assign(tree.Root, cfg);
    }

    // recursive walk over the child nodes.
    private static void Assign(LayoutNode node, LayoutConfig cfg)
    {
        foreach (LayoutEdge edge in node.Out)
        {
            LayoutNode child = edge.To;
            int step = edge.IsHubLink ? 0 : BandStep(edge.Dv, cfg);
            // A child's band is always taken from its parent's current band, so a node reached
            // again is overwritten by the later visit.
            child.Band = node.Band + step;
            child.Y = child.Band * cfg.BandHeightPx;
            Assign(child, cfg);
        }
    }

    // round(dv / quantum), clamped to [MinBandStep, MaxBandStep]; NaN or non-positive dv pin to
    // the minimum step.
    private static int BandStep(double dv, LayoutConfig cfg)
    {
        // Checked before dividing so NaN never reaches the cast to int.
        if (double.IsNaN(dv) || dv <= 0)
        {
            return cfg.MinBandStep;
        }
        // With a quantum of 1000, dv 2500 gives 2.5, which rounds away from zero to 3, and dv 2400
        // gives 2. Both are then clamped.
        int step = (int)Math.Round(dv / cfg.BandQuantumDv, MidpointRounding.AwayFromZero);
        if (step < cfg.MinBandStep)
        {
            step = cfg.MinBandStep;
        }
        if (step > cfg.MaxBandStep)
        {
            step = cfg.MaxBandStep;
        }
        return step;
    }
}
