namespace DeltaVMap.Layout
{
    internal static class BandLayout
    {
        // Root at band 0. A child's band = parent + round(dv / quantum), with hub links adding
        // no step and the step clamped to the configured range. Single pass per node.
        public static void AssignBands(LayoutTree tree, LayoutConfig cfg)
        {
            tree.Root.Band = 0;
            tree.Root.Y = 0;
            Assign(tree.Root, cfg);
        }

        private static void Assign(LayoutNode node, LayoutConfig cfg)
        {
            foreach (LayoutEdge edge in node.Out)
            {
                LayoutNode child = edge.To;
                // A child over a hub link shares its parent's band.
                int step = edge.IsHubLink ? 0 : BandStep(edge.Dv, cfg);
                child.Band = node.Band + step;
                child.Y = child.Band * cfg.BandHeightPx;
                Assign(child, cfg);
            }
        }

        private static int BandStep(double dv, LayoutConfig cfg)
        {
            // A NaN or non-positive dv still steps down by the minimum, never zero.
            if (double.IsNaN(dv) || dv <= 0) return cfg.MinBandStep;
            // For example, a quantum of 1000 and a dv of 2500 give 2.5, which rounds to 3 before
            // clamping.
            int step = (int)System.Math.Round(dv / cfg.BandQuantumDv, System.MidpointRounding.AwayFromZero);
            if (step < cfg.MinBandStep) step = cfg.MinBandStep;
            if (step > cfg.MaxBandStep) step = cfg.MaxBandStep;
            return step;
        }
    }
}
