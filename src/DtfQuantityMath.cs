/*
 * Converts between quantity and run length for one design repeated in a grid across a film, in
 * both directions. Both conversions go through Grid, which yields the column count and row height.
 * DtfSheetLayoutResult derives sheet capacity, content height and page height from a
 * DtfLayoutResult and a row count.
 */
using System;
using System.Linq;

namespace VallaBex.Addin
{
    static class DtfQuantityMath
    {
        /// <summary>
        /// Izgaranın sütun sayısı ve satır yüksekliği. Döndürme kapalıysa tasarım
        /// olduğu gibi dizilir; açıksa DtfLayoutResult.Calculate sonucu kullanılır.
        /// </summary>
        public static void Grid(double widthMm, double heightMm, double usableWidthMm,
            double gapMm, bool allowRotate, out int columns, out double itemHeightMm)
        {
            var baseLayout = DtfLayoutResult.Calculate(widthMm, heightMm, usableWidthMm, gapMm, 1);
            if (!allowRotate)
            {
                // Usable 290, width 100 and gap 5 give floor(295 / 105) = 2 columns; a design
                // wider than the usable width gives 0.
                columns = Math.Max(0, (int)Math.Floor((usableWidthMm + gapMm) / (widthMm + gapMm)));
                itemHeightMm = heightMm;
                return;
            }
            columns = baseLayout.Columns;
            itemHeightMm = baseLayout.ItemHeightMm;
        }

        public static double LengthForQuantity(double widthMm, double heightMm,
            double usableWidthMm, double gapMm, bool allowRotate, int quantity)
        {
            if (quantity < 1) return 0;
            int columns;
            double itemHeight;
            Grid(widthMm, heightMm, usableWidthMm, gapMm, allowRotate,
                out columns, out itemHeight);
            if (columns < 1) return 0;
            // Five copies in 2 columns of 50 mm with gap 5 need 3 rows: 3 × 50 + 2 × 5 = 160 mm.
            // Zero columns or a quantity below 1 yield 0.
            int rows = (int)Math.Ceiling(quantity / (double)columns);
            return rows * itemHeight + Math.Max(0, rows - 1) * gapMm;
        }

        public static int QuantityForLength(double widthMm, double heightMm,
            double usableWidthMm, double gapMm, bool allowRotate, double lengthMm)
        {
            int columns;
            double itemHeight;
            Grid(widthMm, heightMm, usableWidthMm, gapMm, allowRotate,
                out columns, out itemHeight);
            if (columns < 1 || lengthMm <= 0) return 0;
            // The inverse direction: 160 mm with a row height of 50 and gap 5 fits floor(165 / 55)
            // = 3 rows, so 6 copies.
            int rows = (int)Math.Floor((lengthMm + gapMm) / (itemHeight + gapMm));
            return Math.Max(0, rows) * columns;
        }
    }

    sealed class DtfSheetLayoutResult
    {
        public DtfLayoutResult BaseLayout { get; set; }
        public double VerticalInsetMm { get; set; } = 10;
        public int RowsPerSheet { get; set; }
        /// <summary>
        /// Sheets are paired into bands, rounding up, so 3 sheets give 2 bands.
        /// </summary>
        public int Bands { get { return (SheetCount + 1) / 2; } }
        public int SheetCount { get; set; }
        public int CapacityPerSheet { get { return BaseLayout.Columns * RowsPerSheet; } }
        public int ProducedQuantity { get { return CapacityPerSheet * SheetCount; } }
        public double ContentHeightMm
        {
            get
            {
                return RowsPerSheet * BaseLayout.ItemHeightMm
                     + Math.Max(0, RowsPerSheet - 1) * BaseLayout.RequestedGapMm;
            }
        }
        /// <summary>
        /// A sheet is never shorter than 200 mm, however little content it holds; the inset is
        /// added above and below.
        /// </summary>
        public double SheetHeightMm { get { return Math.Max(200, ContentHeightMm + 2 * VerticalInsetMm); } }
        public double PageHeightMm { get { return Bands * SheetHeightMm; } }
    }
}
