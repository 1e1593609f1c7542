/*
 * Turns free layout coordinates into unique grid cells. Every node is first rounded to its cell.
 * Then nodes claim cells in row, column and id order, and a node whose cell is already claimed is
 * moved by FindNearestFree to the closest free cell. The final cell times GridPx becomes SnappedX
 * and SnappedY.
 */
namespace DeltaVMap.Layout;

// Snaps every node to a grid cell: round to the nearest cell (half away from zero), then walk the
// nodes by row, column and id; a node whose cell is taken moves to the nearest free cell.
internal static class GridSnap
{
    public static void Snap(LayoutTree tree, LayoutConfig cfg)
    {
        double pitch = cfg.GridPx;
        foreach (LayoutNode n in tree.Nodes)
        {
            // With pitch 20, X 30 gives 1.5, which rounds to column 2, and X -30 gives column -2.
            n.Col = (int)Math.Round(n.X / pitch, MidpointRounding.AwayFromZero);
            n.Row = (int)Math.Round(n.Y / pitch, MidpointRounding.AwayFromZero);
        }

        // The sorted copy fixes which node keeps a contested cell. The earliest node in row,
        // column and id order stays and later ones move, independent of tree.Nodes order.
        List<LayoutNode> ordered = new(tree.Nodes);
        ordered.Sort((a, b) => a.Row.CompareTo(b.Row) != 0 ? a.Row.CompareTo(b.Row)
            : a.Col.CompareTo(b.Col) != 0 ? a.Col.CompareTo(b.Col)
            : string.CompareOrdinal(a.Id, b.Id));

        HashSet<(int Col, int Row)> occupied = new();
        foreach (LayoutNode n in ordered)
        {
            (int Col, int Row) cell = (n.Col, n.Row);
            if (occupied.Contains(cell))
            {
                cell = FindNearestFree(cell, occupied);
            }
            n.Col = cell.Col;
            n.Row = cell.Row;
            // Marked right away so every later node treats this cell as taken.
            occupied.Add(cell);
            n.SnappedX = n.Col * pitch;
            n.SnappedY = n.Row * pitch;
        }
    }

    // Walks rings r = 1, 2, ... around the cell; within the first ring that has a free cell, the
    // one with the smallest integer key (Manhattan distance, then |dy|, then scan position) wins.
    // Gives up and keeps the cell after 1024 rings.
    private static (int Col, int Row) FindNearestFree((int Col, int Row) cell, HashSet<(int Col, int Row)> occupied)
    {
        const int maxRing = 1024;
        for (int r = 1; r <= maxRing; r++)
        {
            (int Col, int Row)? best = null;
            int bestKey = int.MaxValue;
            for (int dy = -r; dy <= r; dy++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    // Skips inner cells so only the perimeter of ring r is scanned, since smaller
                    // rings were already found full.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r)
                    {
                        continue;
                    }
                    (int Col, int Row) candidate = (cell.Col + dx, cell.Row + dy);
                    if (occupied.Contains(candidate))
                    {
                        continue;
                    }
                    // In ring 1 the left neighbour keys 1000064, the right neighbour 1000066 and
                    // the cell below 1004129. A free left cell therefore wins over right, then
                    // vertical.
                    int key = (Math.Abs(dy) + Math.Abs(dx)) * 1000000 + Math.Abs(dy) * 4000 + (dy + r) * 64 + (dx + r);
                    if (key < bestKey)
                    {
                        bestKey = key;
                        best = candidate;
                    }
                }
            }
            if (best.HasValue)
            {
                return best.Value;
            }
        }
        return cell;
    }
}
