/*
 * Holds defaults for cluster arranging: two columns, gaps of 3.0, a touch tolerance of 0.1, and
 * arranging after grouping.
 */
namespace VallaBex.Addin
{
    internal sealed class ClusterArrangeSettings
    {
        public int Columns { get; set; } = 2;
        public double GapX { get; set; } = 3.0;
        public double GapY { get; set; } = 3.0;
        public double Tolerance { get; set; } = 0.1;
        public bool ArrangeAfterGroup { get; set; } = true;
    }
}
