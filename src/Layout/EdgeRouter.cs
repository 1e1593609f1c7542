/*
 * Builds every edge's drawn path from the snapped node centers. Route first lets PlaceTrunks
 * position one vertical trunk per wrapped parent. It then walks each node's outgoing edges and
 * resets their lane and Δv start. Each edge then gets a straight line, a trunk-bundled path or an
 * elbow from BuildPolyline. GridSnap must already have set SnappedX and SnappedY, because every
 * point here is read from them.
 */
namespace DeltaVMap.Layout;

// Routes each edge's polyline between the snapped endpoint centers. Walks the node array in
// order, and every node's Out in declaration order. Spring mode draws straight two-point lines;
// wrap children route through their parent's shared trunk; all other edges get an elbow polyline.
internal static class EdgeRouter
{
    public static void Route(LayoutTree tree, LayoutConfig cfg, IReadOnlyList<LayoutWrap>? wraps = null)
    {
        bool spring = cfg.Mode == LayoutMode.Spring;
        // Built only when wraps are given. Null skips both trunk placement and the wrap branch
        // below.
        Dictionary<string, LayoutWrap>? wrapByParent =
            wraps is { Count: > 0 } ? PlaceTrunks(tree, cfg, wraps) : null;

        foreach (LayoutNode node in tree.Nodes)
        {
            LayoutWrap? wrap = null;
            // Leaves wrap null when this node is no wrap parent, so its edges fall through to the
            // elbow branch.
            wrapByParent?.TryGetValue(node.Id, out wrap);
            for (int i = 0; i < node.Out.Count; i++)
            {
                LayoutEdge edge = node.Out[i];
                // Lane is the edge's position in Out. DvStart is reset on every pass so that only
                // the wrap branch moves it.
                edge.Lane = i;
                edge.DvStart = 0;
                LayoutPoint from = new(edge.From.SnappedX, edge.From.SnappedY);
                LayoutPoint to = new(edge.To.SnappedX, edge.To.SnappedY);

                if (spring)
                {
                    edge.Polyline = StraightLine(edge);
                }
                else if (wrap != null && edge.To.WrapRow >= 1)
                {
                    // bundled wrap children: parent -> trunk corner, along the shared trunk to
                    // the node's row corner, then the elbow polyline to the node.
                    LayoutPoint rowCorner = new(wrap.TrunkX, from.Y + wrap.RowDy[edge.To.WrapRow]);
                    // The path starts with the parent center and the trunk corner at the parent's
                    // height. BuildPolyline then starts at the row corner, so the vertical trunk
                    // run lies between points 1 and 2.
                    List<LayoutPoint> path = [from, new(wrap.TrunkX, from.Y)];
                    path.AddRange(BuildPolyline(rowCorner, to, cfg.EdgeDiagonalPx));
                    edge.Polyline = path;
                    // Point 2 is the row corner, where the elbow to the child begins. EdgeGeometry
                    // reads it as the start of the Δv leg in GravityWell mode.
                    edge.DvStart = 2;
                }
                else
                {
                    edge.Polyline = BuildPolyline(from, to, cfg.EdgeDiagonalPx);
                }
            }
        }
    }

    // Places each wrap's trunk on the grid, half a gutter left of the leftmost node edge of the
    // parent's bundled subtrees, and records the trunk's three corner points.
    private static Dictionary<string, LayoutWrap> PlaceTrunks(LayoutTree tree, LayoutConfig cfg, IReadOnlyList<LayoutWrap> wraps)
    {
        Dictionary<string, LayoutWrap> wrapByParent = new();
        foreach (LayoutWrap wrap in wraps)
        {
            wrapByParent[wrap.ParentId] = wrap;
        }

        foreach (LayoutNode node in tree.Nodes)
        {
            if (!wrapByParent.TryGetValue(node.Id, out LayoutWrap? wrap))
            {
                continue;
            }

            double minLeft = double.PositiveInfinity;
            bool cumulativeDown = wrap.Mode == LayoutMode.CumulativeDown;
            foreach (LayoutEdge edge in node.Out)
            {
                // Hub links count only when their target has a wrap row. Backbone edges count only
                // when the wrap's mode is CumulativeDown.
                if (edge.IsHubLink && edge.To.WrapRow < 0)
                {
                    continue;
                }
                if (edge.Class == EdgeClass.Backbone && !cumulativeDown)
                {
                    continue;
                }
                // Every node of the child's subtree is measured, not just the child, so the trunk
                // sits left of the whole bundle.
                foreach (LayoutNode n in LayoutTree.PreOrder(edge.To))
                {
                    minLeft = Math.Min(minLeft, n.SnappedX - n.Width / 2);
                }
            }

            double pitch = cfg.GridPx;
            // With minLeft 130, gutter 40 and pitch 32, (130 - 20) / 32 = 3.44 floors to 3,
            // putting the trunk at 96. The 1e-9 keeps an exact multiple from flooring a cell too
            // low through float error.
            wrap.TrunkX = Math.Floor((minLeft - wrap.GutterPx / 2) / pitch + 1e-9) * pitch;
            // The third corner drops from the parent's height by the last RowDy entry.
            wrap.Trunk = new LayoutPoint[]
            {
                new(node.SnappedX, node.SnappedY),
                new(wrap.TrunkX, node.SnappedY),
                new(wrap.TrunkX, node.SnappedY + wrap.RowDy[wrap.RowDy.Count - 1]),
            };
        }
        return wrapByParent;
    }

    // A two-point line from center to center.
    private static IReadOnlyList<LayoutPoint> StraightLine(LayoutEdge edge)
        => [new(edge.From.SnappedX, edge.From.SnappedY), new(edge.To.SnappedX, edge.To.SnappedY)];

    // Elbow polyline from the snapped start to the snapped end: a horizontal run, a diagonal of at
    // most diagonalPx signed toward the end, then a vertical run. Coincident points are dropped.
    internal static IReadOnlyList<LayoutPoint> BuildPolyline(LayoutPoint from, LayoutPoint to, double diagonalPx)
    {
        double x1 = from.X, y1 = from.Y, x2 = to.X, y2 = to.Y;
        double dx = x2 - x1;
        double dy = y2 - y1;
        // Capping t by both |dx| and |dy| keeps the 45-degree diagonal from overshooting either
        // axis. From (0,0) to (100,40) with diagonalPx 30, t is 30 and the points are (0,0),
        // (70,0), (100,30), (100,40).
        double t = Math.Min(diagonalPx, Math.Min(Math.Abs(dx), Math.Abs(dy)));
        // When dx or dy is 0, t is 0 and the middle points fall on the endpoints, so AddPoint
        // drops them. For example, (0,0) to (100,0) yields just two points.
        double sx = Math.Sign(dx);
        double sy = Math.Sign(dy);

        List<LayoutPoint> points = new(4);
        AddPoint(points, new LayoutPoint(x1, y1));
        AddPoint(points, new LayoutPoint(x2 - sx * t, y1));
        AddPoint(points, new LayoutPoint(x2, y1 + sy * t));
        AddPoint(points, new LayoutPoint(x2, y2));
        return points;
    }

    // Drops a point equal (within float noise) to the previous one so grid-aligned endpoints give a
    // two-point polyline and the degenerate endpoint-equal case stays a single segment.
    private static void AddPoint(List<LayoutPoint> points, LayoutPoint p)
    {
        if (points.Count > 0)
        {
            LayoutPoint last = points[^1];
            // The 1e-6 tolerance absorbs floating-point drift from the sign and offset arithmetic.
            if (Math.Abs(last.X - p.X) < 1e-6 && Math.Abs(last.Y - p.Y) < 1e-6)
            {
                return;
            }
        }
        points.Add(p);
    }
}
