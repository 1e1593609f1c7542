/*
 * Moves every node onto a whole grid cell, with no two nodes sharing one. Each node's X and Y are
 * first rounded to a column and row. Nodes are then visited in row, column, then ordinal Id order:
 * the first node to claim a cell keeps it, and any later clash moves to the nearest free cell.
 * SnappedX and SnappedY are then set from the final cell.
 */
using System.Collections.Generic;

namespace DeltaVMap.Layout
{
    internal static class GridSnap
    {
        public static void Snap(LayoutTree tree, LayoutConfig cfg)
        {
            double grid = cfg.GridPx;
            foreach (LayoutNode node in tree.Nodes)
            {
                // Midpoints round away from zero, so X 30 on a 20 px grid gives column 2 and -30
                // gives -2.
                node.Col = (int)System.Math.Round(node.X / grid, System.MidpointRounding.AwayFromZero);
                node.Row = (int)System.Math.Round(node.Y / grid, System.MidpointRounding.AwayFromZero);
            }

            var nodes = new List<LayoutNode>(tree.Nodes);
            nodes.Sort((a, b) =>
            {
                int byRow = a.Row.CompareTo(b.Row);
                if (byRow != 0) return byRow;
                int byCol = a.Col.CompareTo(b.Col);
                if (byCol != 0) return byCol;
                return string.CompareOrdinal(a.Id, b.Id);
            });

            // The set grows as nodes are placed, so a node moved by an earlier clash blocks its
            // new cell for everyone after it.
            var occupied = new HashSet<(int col, int row)>();
            foreach (LayoutNode node in nodes)
            {
                (int col, int row) cell = (node.Col, node.Row);
                if (occupied.Contains(cell)) cell = FindNearestFree(cell, occupied);
                node.Col = cell.col;
                node.Row = cell.row;
                occupied.Add(cell);
                node.SnappedX = node.Col * grid;
                node.SnappedY = node.Row * grid;
            }
        }

        // Expanding ring search (Chebyshev radius r) around the clash; ties broken deterministically:
        // closest-first, then |dy| minimal (along-row preferred), then dy ascending, then dx ascending.
        private static (int col, int row) FindNearestFree(
            (int col, int row) cell, HashSet<(int col, int row)> occupied)
        {
            for (int radius = 1; radius <= 1024; radius++)
            {
                (int col, int row)? best = null;
                int bestRank = int.MaxValue;
                for (int dr = -radius; dr <= radius; dr++)
                    for (int dc = -radius; dc <= radius; dc++)
                    {
                        if (System.Math.Max(System.Math.Abs(dr), System.Math.Abs(dc)) != radius) continue;
                        (int col, int row) candidate = (cell.col + dc, cell.row + dr);
                        if (occupied.Contains(candidate)) continue;
                        // At radius 1 the left neighbour ranks 1000064, the right 1000066, the
                        // cell above 1004001 and the one below 1004129, while corners exceed
                        // 2000000. Same-row cells therefore win, and left beats right.
                        int rank = (System.Math.Abs(dr) + System.Math.Abs(dc)) * 1000000
                                 + System.Math.Abs(dr) * 4000 + (dr + radius) * 64 + (dc + radius);
                        if (rank < bestRank) { bestRank = rank; best = candidate; }
                    }
                // The first radius holding any free cell returns its best-ranked cell. Larger
                // rings are searched only when a whole ring is taken.
                if (best is { } found) return found;
            }
            return cell; // unreachable in practice
        }
    }
}
