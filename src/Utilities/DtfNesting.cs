/*
 * Computes a column layout on a film of fixed width and defines the data carriers for multi-item
 * runs. DtfLayoutResult.Calculate builds a grid through Create for the item as given and rotated,
 * then keeps the orientation that leaves less unused film width. The remaining classes only hold
 * input items, settings, per-item placements and batch results.
 */
using System;
using System.Collections.Generic;

namespace VallaBex.Addin
{
    /// <summary>Film genişliğine sığan sütun düzenini, normal ve döndürülmüş yönden daha az fire bırakanla hesaplar.</summary>
    internal sealed class DtfLayoutResult
    {
        public bool Rotate { get; set; }
        public double ItemWidthMm { get; set; }
        public double ItemHeightMm { get; set; }
        public double FilmWidthMm { get; set; }
        public double RequestedGapMm { get; set; }
        /// <summary>
        /// Columns are stretched to fill the film width with ActualGapMm, while rows stay apart by
        /// RequestedGapMm.
        /// </summary>
        public double ActualGapMm { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public int ProducedQuantity { get { return Columns * Rows; } }
        /// <summary>
        /// With two or more columns the stretched gap makes this equal the film width exactly.
        /// </summary>
        public double UsedWidthMm { get { return Columns * ItemWidthMm + Math.Max(0, Columns - 1) * ActualGapMm; } }
        public double TotalLengthMm { get { return Rows * ItemHeightMm + Math.Max(0, Rows - 1) * RequestedGapMm; } }

        public static DtfLayoutResult Calculate(double widthMm, double heightMm, double filmWidthMm, double gapMm, int quantity)
        {
            var normal = Create(false, widthMm, heightMm, filmWidthMm, gapMm, quantity);
            var rotated = Create(true, heightMm, widthMm, filmWidthMm, gapMm, quantity);
            // An orientation that fits no column is discarded, and if neither fits, the rotated
            // result with zero columns and rows is returned.
            if (normal.Columns == 0) return rotated;
            if (rotated.Columns == 0) return normal;
            // Waste is measured with the requested gap rather than the stretched one, and on a tie
            // the normal orientation is kept.
            double wasteNormal = filmWidthMm - (normal.Columns * normal.ItemWidthMm + Math.Max(0, normal.Columns - 1) * gapMm);
            double wasteRotated = filmWidthMm - (rotated.Columns * rotated.ItemWidthMm + Math.Max(0, rotated.Columns - 1) * gapMm);
            return wasteRotated < wasteNormal ? rotated : normal;
        }

        private static DtfLayoutResult Create(bool rotate, double itemWidth, double itemHeight, double filmWidth, double gap, int quantity)
        {
            // One gap is added to the film width because n items need only n-1 gaps: film 580,
            // item 100 and gap 5 give floor(585/105) = 5 columns.
            int columns = (int)Math.Floor((filmWidth + gap) / (itemWidth + gap));
            if (columns < 1) columns = 0;
            // Rows round up, so a quantity of 12 in 5 columns needs 3 rows and produces 15 pieces.
            int rows = columns == 0 ? 0 : (int)Math.Ceiling(quantity / (double)columns);
            // The leftover width is spread evenly between columns, for example (580 - 5*100) / 4 =
            // 20 mm.
            double actualGap = columns > 1 ? (filmWidth - columns * itemWidth) / (columns - 1) : 0d;
            return new DtfLayoutResult { Rotate = rotate, ItemWidthMm = itemWidth, ItemHeightMm = itemHeight, FilmWidthMm = filmWidth, RequestedGapMm = gap, ActualGapMm = actualGap, Columns = columns, Rows = rows };
        }
    }

    internal sealed class DtfMultiItem
    {
        public string Label { get; set; }
        public int Quantity { get; set; } = 1;
        /// <summary>
        /// The list is created empty and cannot be replaced, so callers add regions to the existing
        /// instance.
        /// </summary>
        public List<NestRegion> Regions { get; } = new List<NestRegion>();
    }

    internal sealed class DtfMultiSettings
    {
        public double FilmWidthMm { get; set; } = 580;
        public double GapMm { get; set; } = 5;
        public double EdgeMarginMm { get; set; } = 10;
        public bool Interleave { get; set; } = true;
        public bool Nest { get; set; }
        /// <summary>
        /// Defaults to a single 0 degree angle.
        /// </summary>
        public double[] RotationsDeg { get; set; } = new[] { 0d };
        public double MaxBatchLengthMm { get; set; }
        public double SingleBatchUpToMm { get; set; }
        public double CellMm { get; set; } = 0.5;
        public bool AllowInside { get; set; } = true;
        public int TimeBudgetMsPerChunk { get; set; } = 1500;
        public double ChunkLengthMm { get; set; } = 1000;
    }

    internal sealed class DtfMultiPlacement
    {
        public int ItemIndex { get; set; }
        public int BatchIndex { get; set; }
        public double AngleDeg { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double DeltaX { get; set; }
        public double DeltaY { get; set; }
        public double BoxMinX { get; set; }
        public double BoxMinY { get; set; }
        public double BoxWidth { get; set; }
        public double BoxHeight { get; set; }
    }

    internal sealed class DtfBatch
    {
        public double BottomMm { get; set; }
        public double LengthMm { get; set; }
    }

    internal sealed class DtfMultiResult
    {
        public double LengthMm { get; set; }
        /// <summary>
        /// Derived from Batches, so it cannot be set on its own.
        /// </summary>
        public int Chunks { get { return Batches.Count; } }
        public int Rows { get; set; }
        public bool UsedRowFallback { get; set; }
        public List<DtfMultiPlacement> Placements { get; } = new List<DtfMultiPlacement>();
        public Dictionary<int, int> Unplaced { get; } = new Dictionary<int, int>();
        public List<DtfBatch> Batches { get; } = new List<DtfBatch>();
    }
}
