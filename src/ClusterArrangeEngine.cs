/*
 * Gives pure geometry for arranging shapes. Cluster groups touching boxes, Bounds gets each
 * group's enclosing box, ReadingOrder sorts boxes into rows from top to bottom and left to right,
 * and GridTargets gives each ordered box a cell position on a grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaBex.Addin
{
    /// <summary>
    /// Uses y increasing upward: Height is Top minus Bottom, and a larger CenterY means higher on
    /// the page.
    /// </summary>
    internal struct ArrangeBox
    {
        public double Left;
        public double Bottom;
        public double Right;
        public double Top;

        public double Width { get { return Right - Left; } }
        public double Height { get { return Top - Bottom; } }
        public double CenterY { get { return (Top + Bottom) / 2.0; } }

        public static ArrangeBox Union(ArrangeBox a, ArrangeBox b)
        {
            return new ArrangeBox
            {
                Left = Math.Min(a.Left, b.Left),
                Bottom = Math.Min(a.Bottom, b.Bottom),
                Right = Math.Max(a.Right, b.Right),
                Top = Math.Max(a.Top, b.Top),
            };
        }
    }

    internal static class ClusterArrangeEngine
    {
        // Tolerans içinde birbirine değen kutular union-find ile aynı kümede birleşir.
        public static List<List<int>> Cluster(IList<ArrangeBox> boxes, double toleranceMm)
        {
            int n = boxes.Count;
            var parent = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            find = i =>
            {
                if (parent[i] != i) parent[i] = find(parent[i]);
                return parent[i];
            };
            // A negative tolerance is clamped to 0, while Touches itself uses the value as given.
            double tol = Math.Max(0, toleranceMm);
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (Touches(boxes[i], boxes[j], tol))
                        parent[find(i)] = find(j);
                }
            }
            var byRoot = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                List<int> lst;
                if (!byRoot.TryGetValue(r, out lst)) byRoot[r] = lst = new List<int>();
                lst.Add(i);
            }
            return byRoot.Values.ToList();
        }

        /// <summary>
        /// Widens the overlap test by the tolerance, so boxes with a gap of up to t count as
        /// touching; for example, a.Right 10 and b.Left 10.05 with t 0.1 touch.
        /// </summary>
        public static bool Touches(ArrangeBox a, ArrangeBox b, double toleranceMm)
        {
            double t = toleranceMm;
            return (a.Left - t) <= b.Right && (b.Left - t) <= a.Right &&
                   (a.Bottom - t) <= b.Top && (b.Bottom - t) <= a.Top;
        }

        /// <summary>
        /// Returns the union of the listed boxes, or an all-zero box when the index list is empty.
        /// </summary>
        public static ArrangeBox Bounds(IList<ArrangeBox> boxes, IEnumerable<int> indices)
        {
            ArrangeBox? acc = null;
            foreach (int i in indices)
                acc = acc == null ? boxes[i] : ArrangeBox.Union(acc.Value, boxes[i]);
            return acc ?? default(ArrangeBox);
        }

        // Satır bandı toleransı en yüksek kutunun boyunun yarısı; satır ilk öğenin merkezine bağlanır.
        public static List<int> ReadingOrder(IList<ArrangeBox> clusterBoxes)
        {
            // Sorts by centre from top to bottom and starts a new row when a centre differs from
            // the current row's first centre by more than the tolerance. Example: tallest height
            // 10 gives a tolerance of 5, and centres 100, 97 and 90 form rows [100, 97] and [90].
            int n = clusterBoxes.Count;
            if (n == 0) return new List<int>();
            double rowTol = Math.Max(0.01, clusterBoxes.Max(b => b.Height) * 0.5);
            var byDesc = Enumerable.Range(0, n).OrderByDescending(i => clusterBoxes[i].CenterY).ToList();
            var rowGroups = new List<List<int>>();
            var rowCenters = new List<double>();
            foreach (int i in byDesc)
            {
                double cy = clusterBoxes[i].CenterY;
                int last = rowGroups.Count - 1;
                if (last < 0 || Math.Abs(rowCenters[last] - cy) > rowTol)
                {
                    rowGroups.Add(new List<int>());
                    rowCenters.Add(cy);
                    last = rowGroups.Count - 1;
                }
                rowGroups[last].Add(i);
            }
            var result = new List<int>();
            foreach (var row in rowGroups)
                result.AddRange(row.OrderBy(i => clusterBoxes[i].Left));
            return result;
        }

        /// <summary>
        /// Each cell is as large as the widest and tallest box plus the gaps, and boxes fill it row
        /// by row. Each target is a cell's left and top. Example: with 2 columns, ordinal 3 lands
        /// at originLeft + cellW and originTop − cellH.
        /// </summary>
        public static List<Tuple<double, double>> GridTargets(IList<ArrangeBox> orderedClusterBoxes,
            int columns, double gapXmm, double gapYmm, double originLeft, double originTop)
        {
            if (columns < 1) throw new ArgumentOutOfRangeException("columns", "Sütun sayısı en az 1 olmalıdır.");
            double cellW = orderedClusterBoxes.Count == 0 ? 0 : orderedClusterBoxes.Max(b => b.Width) + gapXmm;
            double cellH = orderedClusterBoxes.Count == 0 ? 0 : orderedClusterBoxes.Max(b => b.Height) + gapYmm;
            var result = new List<Tuple<double, double>>();
            for (int ordinal = 0; ordinal < orderedClusterBoxes.Count; ordinal++)
            {
                int col = ordinal % columns;
                int row = ordinal / columns;
                double x = originLeft + col * cellW;
                double y = originTop - row * cellH;
                result.Add(Tuple.Create(x, y));
            }
            return result;
        }
    }
}
