/*
 * Tests contour tracing of exported pixel buffers and the film, frame and sheet layout arithmetic.
 * Images are built as BGRA byte arrays from a per-pixel colour function and traced with a fixed
 * page origin of (100, 200) and 0.125 mm per pixel. The rings that come back are checked against
 * bounds in page millimetres. Layout tests give the multi-item layout engine rectangular items and
 * film width, gap and margin settings, then check copy counts, film length, frame splitting and
 * that every copy lands inside the usable film.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class DtfTests
    {
        // Exported pixels as ExportShapePixels hands them over: BGRA, 8 px/mm.
        private const double MmPerPx = 0.125;

        /// <summary>
        /// Row-major buffer with 4 bytes per pixel. The callback returns r, g, b, a, and these are
        /// stored in b, g, r, a order; a default tuple is all zero, which is transparent.
        /// </summary>
        private static byte[] Image(int width, int height, Func<int, int, (byte r, byte g, byte b, byte a)> pixel)
        {
            var bgra = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var p = pixel(x, y);
                    // Example: pixel (2, 1) in a 60-wide image starts at byte (1 × 60 + 2) × 4 =
                    // 248.
                    int i = (y * width + x) * 4;
                    bgra[i] = p.b; bgra[i + 1] = p.g; bgra[i + 2] = p.r; bgra[i + 3] = p.a;
                }
            return bgra;
        }

        /// <summary>
        /// Half-open test: x0 is inside, x0 + w is outside.
        /// </summary>
        private static bool Inside(int x, int y, int x0, int y0, int w, int h) => x >= x0 && x < x0 + w && y >= y0 && y < y0 + h;

        /// <summary>
        /// Every expected coordinate in these tests comes from the (100, 200) origin and the
        /// MmPerPx scale fixed here.
        /// </summary>
        private static ContourResult Trace(byte[] bgra, int width, int height, ContourOptions options)
            => AlphaContourTracer.Trace(bgra, width, height, 100, 200, MmPerPx, MmPerPx, options);

        [Theory]
        [InlineData(0.0)]
        [InlineData(1.0)]
        public void Tracer_OpaqueRectangleOnTransparency_GivesOneRingOfItsSizeInPageMm(double offsetMm)
        {
            // 40 × 20 px at (10, 8) = 5 × 2.5 mm; page x = 100 + px/8, y = 200 − py/8 (y up).
            byte[] image = Image(60, 40, (x, y) => Inside(x, y, 10, 8, 40, 20) ? ((byte)0, (byte)90, (byte)200, (byte)255) : default);

            // Complementary mode is asked for, but the result reports Alpha, because the image has
            // transparency.
            ContourResult result = Trace(image, 60, 40, new ContourOptions { Mode = ContourMode.Complementary, SimplifyMm = 0.1, OffsetMm = offsetMm });

            Assert.False(result.Empty);
            Assert.Equal(ContourMode.Alpha, result.UsedMode);
            List<NestPoint> ring = Assert.Single(result.Rings);
            // Tolerance is the simplify distance plus one pixel.
            double tolerance = 0.1 + MmPerPx;
            // Trace: left edge at 10 px gives 100 + 10 / 8 = 101.25; right edge at 50 px gives
            // 106.25; top at 8 px gives 200 − 1 = 199; bottom at 28 px gives 196.5. The offset
            // pushes every side outward by offsetMm.
            Assert.Equal(101.25 - offsetMm, ring.Min(p => p.X), tolerance);
            Assert.Equal(106.25 + offsetMm, ring.Max(p => p.X), tolerance);
            Assert.Equal(196.5 - offsetMm, ring.Min(p => p.Y), tolerance);
            Assert.Equal(199.0 + offsetMm, ring.Max(p => p.Y), tolerance);
        }

        [Theory]
        [InlineData(false, 2)]
        [InlineData(true, 1)]
        public void Tracer_HoleIsKeptOrFilledAsAsked(bool fillHoles, int rings)
        {
            // 32 × 32 px square with a 12 × 12 px transparent hole.
            byte[] image = Image(48, 48, (x, y) => Inside(x, y, 8, 8, 32, 32) && !Inside(x, y, 18, 18, 12, 12) ? ((byte)0, (byte)0, (byte)0, (byte)255) : default);

            // The hole becomes a second ring unless FillHoles is set, in which case only the outer
            // ring remains.
            ContourResult result = Trace(image, 48, 48, new ContourOptions { Mode = ContourMode.Alpha, SimplifyMm = 0.05, FillHoles = fillHoles });

            Assert.Equal(rings, result.Rings.Count);
        }

        [Theory]
        [InlineData(5.0, 1)]
        [InlineData(0.0, 2)]
        public void Tracer_ColourMode_SeparatesFromTheEdgeColourBeyondTolerance(double tolerancePercent, int rings)
        {
            // White background, a red square and an off-white (250, 250, 250) patch ≈ 2 % away from white.
            byte[] image = Image(64, 40, (x, y) =>
                Inside(x, y, 8, 8, 20, 20) ? ((byte)200, (byte)40, (byte)40, (byte)255)
                : Inside(x, y, 40, 10, 10, 10) ? ((byte)250, (byte)250, (byte)250, (byte)255)
                : ((byte)255, (byte)255, (byte)255, (byte)255));

            // BgColor compares against the edge colour, which is white here. A 5 % tolerance
            // absorbs the off-white patch and leaves only the red square; at 0 % the patch is its
            // own ring.
            ContourResult result = Trace(image, 64, 40, new ContourOptions { Mode = ContourMode.BgColor, TolerancePercent = tolerancePercent, SimplifyMm = 0.05 });

            Assert.Equal(ContourMode.BgColor, result.UsedMode);
            Assert.Equal(rings, result.Rings.Count);
            // The red square spans 8 to 28 px, which is 101 to 103.5 mm; this ring must exist in
            // both cases.
            Assert.Contains(result.Rings, r => Math.Abs(r.Min(p => p.X) - 101.0) < 0.2 && Math.Abs(r.Max(p => p.X) - 103.5) < 0.2);
        }

        [Theory]
        [InlineData(0)]     // fully transparent
        [InlineData(255)]   // one opaque colour, no transparency: automatic mode falls to the background colour
        public void Tracer_EmptyOrSingleColourImage_IsEmpty(byte alpha)
        {
            byte[] image = Image(32, 32, (x, y) => ((byte)30, (byte)120, (byte)60, alpha));

            // Both cases give Empty with no rings: nothing is opaque, or everything matches the
            // background.
            ContourResult result = Trace(image, 32, 32, new ContourOptions { Mode = ContourMode.Complementary, SimplifyMm = 0.1 });

            Assert.True(result.Empty);
            Assert.Empty(result.Rings);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Tracer_SharpCornersKeepTheCornerAtTheRoundestDetail(bool sharp)
        {
            byte[] image = Image(60, 40, (x, y) => Inside(x, y, 10, 8, 40, 20) ? ((byte)0, (byte)0, (byte)0, (byte)255) : default);

            // A 0.5 mm simplify distance is coarse enough to cut the corner unless SharpenCorners
            // keeps a point near it.
            ContourResult result = Trace(image, 60, 40, new ContourOptions { Mode = ContourMode.Alpha, SimplifyMm = 0.5, SharpenCorners = sharp });

            // Distance from the rectangle's top-left corner (101.25, 199) to the nearest ring point.
            double nearest = Assert.Single(result.Rings).Min(p => Math.Sqrt((p.X - 101.25) * (p.X - 101.25) + (p.Y - 199) * (p.Y - 199)));
            Assert.Equal(sharp, nearest < 0.1);   // ≈ 0.06 mm kept, ≈ 0.15 mm rounded
        }

        // DtfArrange_Click, free mode: 580 mm film, 5 mm gap, 10 mm margin, box geometry, no nesting.
        [Fact]
        public void FilmLayout_FreeMode_PacksRowsAcrossTheFilmAndMovesTheOriginalsOntoThem()
        {
            var item = new DtfMultiItem { Label = "Logo", Quantity = 12 };
            // The region sits at (300, 400), so the layout has to report how far each copy moves
            // from there.
            item.Regions.Add(DtfMultiLayoutEngine.Rectangle(300, 400, 100, 50));
            var settings = new DtfMultiSettings
            {
                FilmWidthMm = 580, GapMm = 5, EdgeMarginMm = 10, Nest = false, Interleave = true,
                RotationsDeg = new[] { 0d }, CellMm = 0.5, TimeBudgetMsPerChunk = 1500,
            };

            DtfMultiResult result = DtfMultiLayoutEngine.Layout(new List<DtfMultiItem> { item }, settings);

            // 5 per row → 3 rows: 3·50 + 2·5 + 2·10 margins = 180 mm of film.
            Assert.Equal(12, result.Placements.Count);
            Assert.Empty(result.Unplaced);
            // Usable width is 580 − 2 × 10 = 560; five 100 mm copies with four 5 mm gaps take 520,
            // and six would need 625.
            Assert.Equal(180, result.LengthMm, 6);
            Assert.All(result.Placements, p =>
            {
                // The box corner always equals the source corner plus the reported delta, so the
                // deltas are what move the originals.
                Assert.Equal(p.BoxMinX, 300 + p.DeltaX, 6);
                Assert.Equal(p.BoxMinY, 400 + p.DeltaY, 6);
                // x stays within the 10 mm margins (10 to 470); y stays within the 180 mm length
                // minus the margin (10 to 120).
                Assert.InRange(p.BoxMinX, 10 - 1e-6, 570 - 100 + 1e-6);
                Assert.InRange(p.BoxMinY, 10 - 1e-6, 170 - 50 + 1e-6);
            });
        }

        // Nesting cancelled with interleave off: the items not yet nested count as unplaced, so the complete row layout is kept.
        [Fact]
        public void FilmLayout_NestCancelledWithoutInterleave_FallsBackToTheCompleteRows()
        {
            var items = new List<DtfMultiItem> { new DtfMultiItem { Label = "A", Quantity = 4 }, new DtfMultiItem { Label = "B", Quantity = 3 } };
            items[0].Regions.Add(DtfMultiLayoutEngine.Rectangle(0, 0, 100, 50));
            items[1].Regions.Add(DtfMultiLayoutEngine.Rectangle(0, 0, 60, 40));
            var settings = new DtfMultiSettings
            {
                FilmWidthMm = 580, GapMm = 5, EdgeMarginMm = 10, Nest = true, Interleave = false,
                RotationsDeg = new[] { 0d }, CellMm = 0.5, TimeBudgetMsPerChunk = 1500,
            };

            // The cancel callback returns true at once, so nesting stops before it starts.
            DtfMultiResult result = DtfMultiLayoutEngine.Layout(items, settings, () => true);

            Assert.True(result.UsedRowFallback);
            Assert.Equal(7, result.Placements.Count);
            Assert.Empty(result.Unplaced);
        }

        // Frame mode (Tag "frame"): one frame up to 1300 mm, else frames of at most 1000 mm.
        [Theory]
        [InlineData(100, 1)]
        [InlineData(150, 2)]
        public void FilmLayout_FrameMode_SplitsLongRunsIntoFramesOfAtMost1000Mm(int quantity, int frames)
        {
            // Same row arithmetic as free mode, 5 per row: 100 copies take 20 rows, 20 × 50 + 19 ×
            // 5 + 20 = 1115 ≤ 1300, so one frame. 150 copies need 1665, which is split into frames
            // of at most 1000.
            var item = new DtfMultiItem { Label = "Logo", Quantity = quantity };
            item.Regions.Add(DtfMultiLayoutEngine.Rectangle(0, 0, 100, 50));
            var settings = new DtfMultiSettings
            {
                FilmWidthMm = 580, GapMm = 5, EdgeMarginMm = 10, RotationsDeg = new[] { 0d },
                MaxBatchLengthMm = 1000, SingleBatchUpToMm = 1300,
            };

            DtfMultiResult result = DtfMultiLayoutEngine.Layout(new List<DtfMultiItem> { item }, settings);

            Assert.Equal(quantity, result.Placements.Count);
            Assert.Equal(frames, result.Batches.Count);
            Assert.All(result.Batches, b => Assert.True(b.LengthMm <= (frames == 1 ? 1300 : 1000)));
            // The total film length is the sum of the frame lengths, with nothing added between
            // frames.
            Assert.Equal(result.LengthMm, result.Batches.Sum(b => b.LengthMm), 6);
        }

        // AskDtfQuantities: quantity ⇄ film length on the usable width (580 − 2·10), 5 mm gap.
        [Theory]
        [InlineData(false, 160, 15)]   // 100 wide: 5 per row, 3 rows of 50
        [InlineData(true, 205, 20)]    // turned (less waste): 10 per row, 2 rows of 100
        public void QuantityMath_LengthForQuantityAndBack(bool allowRotate, double length, int fullRows)
        {
            // Unrotated: 5 per row, 12 copies need 3 rows, 3 × 50 + 2 × 5 = 160. Rotated: 50 wide,
            // 10 × 50 + 9 × 5 = 545 ≤ 560, so 2 rows of 100: 205. The reverse call returns full
            // rows (15 or 20), not the 12 asked for.
            Assert.Equal(length, DtfQuantityMath.LengthForQuantity(100, 50, 560, 5, allowRotate, 12), 6);
            Assert.Equal(fullRows, DtfQuantityMath.QuantityForLength(100, 50, 560, 5, allowRotate, length));
        }

        // Two sheets share a band of the page; a single (odd last) sheet still takes a band of its own.
        [Fact]
        public void SheetLayout_SingleSheet_PageIsOneSheetHigh()
        {
            // One sheet gives a page exactly one sheet high.
            var layout = new DtfSheetLayoutResult { BaseLayout = DtfLayoutResult.Calculate(100, 50, 560, 5, 12), RowsPerSheet = 3, SheetCount = 1 };

            Assert.Equal(layout.SheetHeightMm, layout.PageHeightMm, 6);
        }
    }
}
