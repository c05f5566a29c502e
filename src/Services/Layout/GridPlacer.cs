/*
 * Assigns each layout node, in list order, a spot in a three-column grid and returns CSS-style
 * grid-column and grid-row strings plus self-alignment values. Place clamps each node's spans,
 * derives a preferred start cell from its anchors, and asks FindCell for a free spot. FindCell
 * tries that cell first, then scans rows top to bottom and columns left to right, using Fits. One
 * occupied set is shared across the loop, so earlier nodes keep cells that later nodes also want.
 */
namespace QUALARA.EasyCreator.Services.Layout
{
    public static class GridPlacer
    {
        public class Placement
        {
            public LayoutNode Node { get; set; }
            public string GridColumn { get; set; }
            public string GridRow { get; set; }
            public string JustifySelf { get; set; }
            public string AlignSelf { get; set; }
        }

        private const int Cols = 3;
        private const int MaxRows = 200;

        public static System.Collections.Generic.List<Placement> Place(System.Collections.Generic.IList<LayoutNode> children)
        {
            var placements = new System.Collections.Generic.List<Placement>();
            if (children == null || children.Count == 0) return placements;

            // Holds zero-based (row, column) pairs for every cell claimed by earlier nodes.
            var occupied = new System.Collections.Generic.HashSet<(int r, int c)>();

            foreach (var node in children)
            {
                // Zero or negative spans become 1, and spans are capped at 3, so a ColSpan of 5
                // becomes 3.
                int colSpan = System.Math.Clamp(node.ColSpan <= 0 ? 1 : node.ColSpan, 1, Cols);
                int rowSpan = System.Math.Clamp(node.RowSpan <= 0 ? 1 : node.RowSpan, 1, 3);

                int preferCol = PreferCol(node.AnchorH, colSpan);
                int preferRow = PreferRow(node.AnchorV);

                var (r, c) = FindCell(occupied, preferRow, preferCol, colSpan, rowSpan);

                for (int dr = 0; dr < rowSpan; dr++)
                    for (int dc = 0; dc < colSpan; dc++)
                        occupied.Add((r + dr, c + dc));

                // Grid lines are one-based, so a zero-based cell (1, 0) with colSpan 2 gives
                // GridColumn "1 / span 2" and GridRow "2 / span 1".
                placements.Add(new Placement
                {
                    Node = node,
                    GridColumn = $"{c + 1} / span {colSpan}",
                    GridRow = $"{r + 1} / span {rowSpan}",
                    JustifySelf = JustifySelf(node.AnchorH),
                    AlignSelf = AlignSelf(node.AnchorV)
                });
            }

            return placements;
        }

        private static (int r, int c) FindCell(System.Collections.Generic.HashSet<(int, int)> occupied, int preferRow, int preferCol, int colSpan, int rowSpan)
        {
            // The preferred cell can sit below rows that are still empty; it is used whenever it
            // fits.
            if (Fits(occupied, preferRow, preferCol, colSpan, rowSpan)) return (preferRow, preferCol);
            for (int r = 0; r < MaxRows; r++)
            {
                // The column stops at Cols - colSpan, so a span of 3 can only start at column 0.
                for (int c = 0; c <= Cols - colSpan; c++)
                {
                    if (Fits(occupied, r, c, colSpan, rowSpan)) return (r, c);
                }
            }
            // When nothing fits within MaxRows rows, the node is put at (0, 0) even if those cells
            // are taken.
            return (0, 0);
        }

        private static bool Fits(System.Collections.Generic.HashSet<(int r, int c)> occupied, int r, int c, int colSpan, int rowSpan)
        {
            // Rows have no upper bound here, only columns.
            if (r < 0 || c < 0 || c + colSpan > Cols) return false;
            for (int dr = 0; dr < rowSpan; dr++)
                for (int dc = 0; dc < colSpan; dc++)
                    if (occupied.Contains((r + dr, c + dc))) return false;
            return true;
        }

        private static int PreferCol(string anchorH, int colSpan)
        {
            int maxStart = Cols - colSpan;
            switch ((anchorH ?? "left").ToLowerInvariant())
            {
                // For colSpan 1, maxStart is 2 and the start is column 1. For colSpan 2, maxStart
                // is 1 and 1 / 2 gives column 0.
                case "center": return System.Math.Clamp(maxStart / 2, 0, maxStart);
                case "right": return maxStart;
                default: return 0;
            }
        }

        private static int PreferRow(string anchorV)
        {
            switch ((anchorV ?? "top").ToLowerInvariant())
            {
                // The preferred row ignores rowSpan, so "middle" always means row 1.
                case "middle": return 1;
                case "bottom": return 2;
                default: return 0;
            }
        }

        private static string JustifySelf(string anchorH)
        {
            switch ((anchorH ?? "left").ToLowerInvariant())
            {
                case "center": return "center";
                case "right": return "end";
                default: return "start";
            }
        }

        private static string AlignSelf(string anchorV)
        {
            switch ((anchorV ?? "top").ToLowerInvariant())
            {
                case "middle": return "center";
                case "bottom": return "end";
                default: return "start";
            }
        }
    }
}
