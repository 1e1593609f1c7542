/*
 * Builds a polyline for every outgoing edge of every node from the snapped centres of parent and
 * child, so GridSnap's SnappedX and SnappedY, plus node widths, must be set first. With wraps,
 * PlaceTrunks fixes one vertical trunk per wrapping parent. Edges into wrap rows 1 and up run
 * along the parent's row to that trunk, drop by the row's offset, then take the usual corner into
 * the child. Spring mode uses straight two-point lines instead.
 */
using System.Collections.Generic;

namespace DeltaVMap.Layout
{
    internal static class EdgeRouter
    {
        // Polyline from the snapped parent to each child: along the parent's row, a diagonal
        // corner of up to edgeDiagonalPx, then straight into the child.
        // wraps carry the row gutters; each wrap's trunk is placed here, against the whole assembled tree.
        public static void Route(LayoutTree tree, LayoutConfig cfg, IReadOnlyList<LayoutWrap>? wraps = null)
        {
            // spring draws every edge as a straight line
            bool spring = cfg.Mode == LayoutMode.Spring;
            // With no wraps, byParent stays null, the lookup below is skipped and every window is
            // null, so all edges route directly.
            Dictionary<string, LayoutWrap>? byParent = wraps != null && wraps.Count > 0
                ? PlaceTrunks(tree, cfg, wraps) : null;

            foreach (LayoutNode node in tree.Nodes)
            {
                LayoutWrap? window = null;
                byParent?.TryGetValue(node.Id, out window);
                for (int lane = 0; lane < node.Out.Count; lane++)
                {
                    LayoutEdge edge = node.Out[lane];
                    // Lane is the edge's index in its parent's Out list. DvStart is reset to 0 on
                    // every call, and only the wrapped branch raises it.
                    edge.Lane = lane;
                    edge.DvStart = 0;
                    LayoutPoint from = new LayoutPoint(edge.From.SnappedX, edge.From.SnappedY);
                    LayoutPoint to = new LayoutPoint(edge.To.SnappedX, edge.To.SnappedY);
                    if (spring)
                        edge.Polyline = StraightLine(edge);
                    else if (window != null && edge.To.WrapRow >= 1)
                    {
                        // Row 0 of a wrap is routed directly, while deeper rows drop by
                        // RowDy[WrapRow]: from.Y 100 and RowDy[2] 240 put the trunk point at
                        // (TrunkX, 340).
                        LayoutPoint trunk = new LayoutPoint(window.TrunkX, from.Y + window.RowDy[edge.To.WrapRow]);
                        // BuildPolyline always keeps its first point, so the trunk point lands at
                        // index 2, which is the index DvStart refers to.
                        var polyline = new List<LayoutPoint> { from, new LayoutPoint(window.TrunkX, from.Y) };
                        polyline.AddRange(BuildPolyline(trunk, to, cfg.EdgeDiagonalPx));
                        edge.Polyline = polyline;
                        edge.DvStart = 2; // dv reads from where the drawn chord starts
                    }
                    else
                        edge.Polyline = BuildPolyline(from, to, cfg.EdgeDiagonalPx);
                }
            }
        }

        // one trunk per wrap, half the gutter left of the lanes hanging off its parent,
        // snapped down to the grid
        private static Dictionary<string, LayoutWrap> PlaceTrunks(LayoutTree tree, LayoutConfig cfg,
            IReadOnlyList<LayoutWrap> wraps)
        {
            // Keyed by ParentId, so if two wraps share a parent the later one in the list wins.
            var byParent = new Dictionary<string, LayoutWrap>();
            foreach (LayoutWrap w in wraps)
                byParent[w.ParentId] = w;
            foreach (LayoutNode node in tree.Nodes)
            {
                if (!byParent.TryGetValue(node.Id, out LayoutWrap? w)) continue;
                // cumulative-down wraps count every lane, not only transfers
                bool cumDown = w.Mode == LayoutMode.CumulativeDown;
                // If no lane qualifies, left stays positive infinity and TrunkX comes out infinite
                // too.
                double left = double.PositiveInfinity;
                foreach (LayoutEdge e in node.Out)
                {
                    if (e.IsHubLink && e.To.WrapRow < 0) continue;
                    if (e.Class != EdgeClass.Transfer && !cumDown) continue;
                    foreach (LayoutNode sub in LayoutTree.PreOrder(e.To))
                        left = System.Math.Min(left, sub.SnappedX - sub.Width / 2.0);
                }
                double grid = cfg.GridPx;
                // With left 130, gutter 40 and grid 20, (130 - 20) / 20 = 5.5 is floored to 5, so
                // TrunkX is 100. The 1e-9 keeps a quotient that should be a whole number but lands
                // just below it from being floored one cell too far left.
                w.TrunkX = System.Math.Floor((left - w.GutterPx / 2.0) / grid + 1e-9) * grid;
                w.Trunk = new[] { new LayoutPoint(node.SnappedX, node.SnappedY),
                                  new LayoutPoint(w.TrunkX, node.SnappedY),
                                  new LayoutPoint(w.TrunkX, node.SnappedY + w.RowDy[^1]) };
            }
            return byParent;
        }

        private static IReadOnlyList<LayoutPoint> StraightLine(LayoutEdge edge) => new[]
        {
            new LayoutPoint(edge.From.SnappedX, edge.From.SnappedY),
            new LayoutPoint(edge.To.SnappedX, edge.To.SnappedY),
        };

        internal static IReadOnlyList<LayoutPoint> BuildPolyline(LayoutPoint from, LayoutPoint to, double diagonalPx)
        {
            double parentX = from.X, parentY = from.Y, childX = to.X, childY = to.Y;
            double dx = childX - parentX;
            double dy = childY - parentY;
            // The corner is limited by diagonalPx and by both offsets: from (0,0) to (100,60) with
            // 20 gives (0,0), (80,0), (100,20), (100,60).
            double diagonal = System.Math.Min(diagonalPx, System.Math.Min(System.Math.Abs(dx), System.Math.Abs(dy)));
            double stepX = System.Math.Sign(dx);
            double stepY = System.Math.Sign(dy);

            var points = new List<LayoutPoint>(4);
            AddPoint(points, new LayoutPoint(parentX, parentY));
            // When dx or dy is zero, the diagonal is zero and these middle points coincide with an
            // end, so AddPoint leaves a two-point line.
            AddPoint(points, new LayoutPoint(childX - stepX * diagonal, parentY));
            AddPoint(points, new LayoutPoint(childX, parentY + stepY * diagonal));
            AddPoint(points, new LayoutPoint(childX, childY));
            return points;
        }

        private static void AddPoint(List<LayoutPoint> points, LayoutPoint p)
        {
            if (points.Count > 0)
            {
                LayoutPoint last = points[^1];
                if (System.Math.Abs(last.X - p.X) < 1e-6 && System.Math.Abs(last.Y - p.Y) < 1e-6) return;
            }
            points.Add(p);
        }
    }
}
