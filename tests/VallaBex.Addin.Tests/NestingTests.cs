/*
 * Tests the packing engines against geometric invariants rather than fixed coordinates. Shape
 * nesting puts rectangle regions into a rectangular container and checks bounds, spacing, rotation
 * and the counts left after cancelling. The print-page tests check which items Analyze flags and
 * what grid options it computes, then lay pages out with FitOrientations and validate each page's
 * width, height limit and gaps. The last tests cover label duplication step rounding and cluster
 * grouping with grid targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class NestingTests
    {
        // ---------- Yerleşim: ShapeNestEngine ----------

        private static NestRegion Rect(double x, double y, double w, double h)
        {
            var region = new NestRegion();
            region.Rings.Add(new List<NestPoint>
            {
                new NestPoint(x, y), new NestPoint(x + w, y), new NestPoint(x + w, y + h), new NestPoint(x, y + h)
            });
            return region;
        }

        /// <summary>
        /// Every part is drawn at (500, 500), outside the container, so a placement must move it to
        /// count.
        /// </summary>
        private static NestPart Part(double w, double h, int quantity)
        {
            var part = new NestPart { Label = w + "x" + h, Quantity = quantity };
            part.Regions.Add(Rect(500, 500, w, h));
            return part;
        }

        /// <summary>
        /// One container ring at the origin, a 0.5 mm cell and a time budget of 0.
        /// </summary>
        private static NestResult Nest(double containerW, double containerH, double spacing, double[] rotations, params NestPart[] parts)
        {
            return ShapeNestEngine.Nest(new List<NestRegion> { Rect(0, 0, containerW, containerH) }, parts,
                new NestSettings { CellMm = 0.5, SpacingMm = spacing, RotationsDeg = rotations, TimeBudgetMs = 0 });
        }

        [Theory]
        [InlineData(0.0)]
        [InlineData(3.0)]
        public void ShapeNest_PlacesAllFittingParts_InsideContainer_KeepingSpacing(double spacing)
        {
            // 4 + 3 + 2 = 9 copies covering 3700 of 12000 mm², so all of them should fit.
            var result = Nest(120, 100, spacing, new[] { 0.0, 90.0 }, Part(20, 20, 4), Part(30, 10, 3), Part(15, 40, 2));

            Assert.Equal(9, result.Placements.Count);
            Assert.Empty(result.Unplaced);
            foreach (var p in result.Placements)
            {
                Assert.InRange(p.BoxMinX, 0, 120 - p.BoxWidth);
                Assert.InRange(p.BoxMinY, 0, 100 - p.BoxHeight);
            }
            for (int i = 0; i < result.Placements.Count; i++)
                for (int j = i + 1; j < result.Placements.Count; j++)
                {
                    NestPlacement a = result.Placements[i], b = result.Placements[j];
                    // gapX is positive only when the boxes are apart along x. Example: a at 0 to
                    // 20 and b at 23 to 53 gives 3. The larger of the two gaps must reach the
                    // spacing.
                    double gapX = Math.Max(b.BoxMinX - (a.BoxMinX + a.BoxWidth), a.BoxMinX - (b.BoxMinX + b.BoxWidth));
                    double gapY = Math.Max(b.BoxMinY - (a.BoxMinY + a.BoxHeight), a.BoxMinY - (b.BoxMinY + b.BoxHeight));
                    Assert.True(Math.Max(gapX, gapY) >= spacing - 1e-6, "parts " + i + " and " + j + " are " + Math.Max(gapX, gapY) + " mm apart");
                }
        }

        [Theory]
        [InlineData(new[] { 0.0 }, 15, 70, false)]        // long part, no rotation: too tall
        [InlineData(new[] { 0.0, 90.0 }, 15, 70, true)]   // the 90° step lays it down
        [InlineData(new[] { 0.0, 90.0 }, 130, 130, false)] // larger than the container either way
        public void ShapeNest_RotationLetsLongPartFit_TooLargePartIsLeftOut(double[] rotations, double w, double h, bool placed)
        {
            // The container is 100 × 40. A 15 × 70 part is too tall upright but lies flat as 70 ×
            // 15 at 90°; 130 × 130 fits neither way.
            var result = Nest(100, 40, 1, rotations, Part(10, 10, 1), Part(w, h, 1));

            Assert.Contains(result.Placements, p => p.PartIndex == 0);
            Assert.Equal(placed, result.Placements.Any(p => p.PartIndex == 1));
            // Unplaced is keyed by part index and holds the number of copies left.
            Assert.Equal(placed ? 0 : 1, result.Unplaced.TryGetValue(1, out int left) ? left : 0);
            if (placed)
                Assert.Equal(90.0, result.Placements.Single(p => p.PartIndex == 1).AngleDeg);
        }

        [Fact]
        public void ShapeNest_Cancelled_CountsTheInstancesNotTriedAsUnplaced()
        {
            // A cancel callback that is already true means nothing is placed, and each part's full
            // quantity is reported as unplaced.
            var result = ShapeNestEngine.Nest(new List<NestRegion> { Rect(0, 0, 120, 100) }, new[] { Part(20, 20, 4), Part(30, 10, 3) },
                new NestSettings { CellMm = 0.5, TimeBudgetMs = 0 }, () => true);

            Assert.Empty(result.Placements);
            Assert.Equal(4, result.Unplaced[0]);
            Assert.Equal(3, result.Unplaced[1]);
        }

        // ---------- Baskı sayfalarını birleştir ----------

        private static BaskiNestItem Item(string label, double w, double h, int quantity)
        {
            return new BaskiNestItem { Label = label, Width = w, Height = h, Quantity = quantity };
        }

        /// <summary>
        /// Checks each page: its width equals the sheet width, its height is within the limit when
        /// the limit is positive, rotated copies swap width and height, every box lies on the page,
        /// and every pair keeps the gap.
        /// </summary>
        private static void AssertPagesValid(List<BaskiNestPage> pages, double sheetWidth, double gap, double sheetLimit)
        {
            foreach (BaskiNestPage page in pages)
            {
                Assert.Equal(sheetWidth, page.Width);
                if (sheetLimit > 0) Assert.True(page.Height <= sheetLimit + 1e-9);
                var boxes = page.Placements.Select(p => new
                {
                    p.X, p.Y,
                    W = p.Rotated ? p.Item.Height : p.Item.Width,
                    H = p.Rotated ? p.Item.Width : p.Item.Height
                }).ToList();
                foreach (var b in boxes)
                {
                    Assert.InRange(b.X, -1e-9, sheetWidth - b.W + 1e-9);
                    Assert.InRange(b.Y, -1e-9, page.Height - b.H + 1e-9);
                }
                for (int i = 0; i < boxes.Count; i++)
                    for (int j = i + 1; j < boxes.Count; j++)
                    {
                        var a = boxes[i];
                        var b = boxes[j];
                        // Two boxes are apart when their separation along x or along y is at least
                        // the gap.
                        double apart = Math.Max(Math.Max(b.X - (a.X + a.W), a.X - (b.X + b.W)), Math.Max(b.Y - (a.Y + a.H), a.Y - (b.Y + b.H)));
                        Assert.True(apart >= gap - 1e-9, "copies " + i + " and " + j + " are " + apart + " mm apart");
                    }
            }
        }

        [Fact]
        public void BaskiAnalyze_AsksOnlyForItemsWhoseQuantityOverflowsOneRow()
        {
            var oneRow = Item("tek satır", 30, 20, 3);     // 3·30 + 2·2 = 94 ≤ 100
            // 7 × 30 + 6 × 2 = 222 > 100, so this item is flagged.
            var wide = Item("geniş", 30, 20, 7);
            var items = new List<BaskiNestItem> { oneRow, wide };

            var asked = BaskiNestPlacementEngine.Analyze(items, 100, 2, 0).SelectMany(c => c.WideNoFit).ToList();

            Assert.Equal(new[] { wide }, asked);
            // Upright: 3 columns (94 mm), ceil(7 / 3) = 3 rows, 3 × 20 + 2 × 2 = 64 high. Turned
            // 20 × 30: 4 columns (86 mm; 5 would be 108), 2 rows, 2 × 30 + 2 = 62 high.
            Assert.Equal((3, 3, 94.0, 64.0), (wide.NaturalOption.ColumnsPerRow, wide.NaturalOption.Rows, wide.NaturalOption.BlockWidth, wide.NaturalOption.BlockHeight));
            Assert.Equal((4, 2, 86.0, 62.0), (wide.RotatedOption.ColumnsPerRow, wide.RotatedOption.Rows, wide.RotatedOption.BlockWidth, wide.RotatedOption.BlockHeight));
            Assert.True(wide.RotatedOption.Rotated);
        }

        [Theory]
        [InlineData(0, 1)]    // unlimited: one long sheet
        [InlineData(120, 2)]  // the second design no longer fits under the first
        [InlineData(50, 4)]   // blocks are split row by row over sheets
        public void BaskiFitOrientations_PacksEveryCopyWithGap_StartingNewSheetsAtTheLimit(double limit, int expectedPages)
        {
            var items = new List<BaskiNestItem> { Item("A", 30, 20, 7), Item("B", 45, 50, 3) };

            // An empty choice map leaves every orientation to the engine.
            var pages = BaskiNestPlacementEngine.FitOrientations(items, 100, 2, limit, new Dictionary<BaskiNestItem, BaskiNestFitOption>());

            Assert.Equal(expectedPages, pages.Count);
            Assert.Equal(7, pages.Sum(p => p.Placements.Count(x => x.Item == items[0])));
            Assert.Equal(3, pages.Sum(p => p.Placements.Count(x => x.Item == items[1])));
            AssertPagesValid(pages, 100, 2, limit);
        }

        [Fact]
        public void BaskiFitOrientations_UsesTheChosenOrRotatedForm_AndSkipsWhatFitsNowhere()
        {
            // 120 × 40 only fits turned, as 40 × 120; 150 × 130 fits neither way.
            var tooWide = Item("çok geniş", 120, 40, 2);   // only fits turned 90°
            var chosen = Item("seçilen", 30, 20, 7);
            var never = Item("sığmaz", 150, 130, 1);
            var items = new List<BaskiNestItem> { tooWide, chosen, never };
            // Analyze has to run first: it fills the RotatedOption used in the choice map below.
            BaskiNestPlacementEngine.Analyze(items, 100, 0, 0);

            var pages = BaskiNestPlacementEngine.FitOrientations(items, 100, 0, 0,
                new Dictionary<BaskiNestItem, BaskiNestFitOption> { { chosen, chosen.RotatedOption } });

            var placements = pages.SelectMany(p => p.Placements).ToList();
            Assert.Equal(2, placements.Count(p => p.Item == tooWide && p.Rotated));
            Assert.Equal(7, placements.Count(p => p.Item == chosen && p.Rotated));
            Assert.DoesNotContain(placements, p => p.Item == never);
            AssertPagesValid(pages, 100, 0, 0);
            // An item that fits nowhere produces no pages, not an empty page.
            Assert.Empty(BaskiNestPlacementEngine.FitOrientations(new List<BaskiNestItem> { never }, 100, 0, 0, new Dictionary<BaskiNestItem, BaskiNestFitOption>()));
        }

        // ---------- Etiket Çoğalt: LabelDuplicateEngine ----------

        [Fact]
        public void LabelDuplicate_CopiesAtTheSingleStepAndShiftsSheetsByTheirVbaInteger()
        {
            // Copies sit label step + gap apart in VBA's Single arithmetic, not at 33.4.
            Assert.Equal((double)(33.3f + 0.1f), LabelDuplicateEngine.CopyStep(33.3, 0.1));
            // The sheet width the dialog fills in (3 labels of 20.5 mm, 2 mm apart, in a 4.5 or 5 mm frame) is
            // rounded to the sheet shift like VBA's CInt: halves to the even neighbour.
            Func<double, double> sheet = frame => 3 * LabelDuplicateEngine.CopyStep(20.5, 2) - 2 + 2 * frame;
            // Sheet(4.5) = 3 × 22.5 − 2 + 9 = 74.5, which rounds to 74; sheet(5) = 75.5, which
            // rounds to 76.
            Assert.Equal(new[] { 74, 76 }, new[] { LabelDuplicateEngine.VbaInteger(sheet(4.5)), LabelDuplicateEngine.VbaInteger(sheet(5)) });
        }

        // ---------- Grupla ve diz: ClusterArrangeEngine ----------

        [Fact]
        public void ClusterArrange_GroupsTouchingLabelsAndGridsThemInReadingOrder()
        {
            // Two labels of two touching parts each, the lower one placed first; one loose part top right.
            var boxes = new[]
            {
                new ArrangeBox { Left = 0, Right = 10, Bottom = 0, Top = 10 },
                new ArrangeBox { Left = 10.05, Right = 20, Bottom = 0, Top = 10 },
                new ArrangeBox { Left = 0, Right = 10, Bottom = 30, Top = 40 },
                new ArrangeBox { Left = 5, Right = 15, Bottom = 35, Top = 45 },
                new ArrangeBox { Left = 50, Right = 55, Bottom = 38, Top = 43 },
            };
            // Tolerance, columns and gaps are the settings' defaults.
            var settings = new ClusterArrangeSettings();

            // Boxes 0 and 1 are 0.05 mm apart and must still join; boxes 2 and 3 overlap; box 4
            // stays alone.
            var clusters = ClusterArrangeEngine.Cluster(boxes, settings.Tolerance);
            var clusterBoxes = clusters.Select(c => ClusterArrangeEngine.Bounds(boxes, c)).ToList();
            // Highest top first: the cluster topping at 45, then the loose part at 43, then the
            // lowest cluster at 10.
            var order = ClusterArrangeEngine.ReadingOrder(clusterBoxes);
            var ordered = order.Select(i => clusterBoxes[i]).ToList();
            // The grid is anchored at the leftmost left and highest top of all clusters, (0, 45)
            // here.
            var targets = ClusterArrangeEngine.GridTargets(ordered, settings.Columns, settings.GapX, settings.GapY,
                clusterBoxes.Min(b => b.Left), clusterBoxes.Max(b => b.Top));

            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2, 3 }, new[] { 4 } },
                clusters.Select(c => c.OrderBy(i => i).ToArray()).OrderBy(c => c[0]).ToArray());
            Assert.Equal(new[] { 0.0, 45, 50, 43, 0, 10 },
                ordered.SelectMany(b => new[] { b.Left, b.Top }).ToArray());
            // The second cluster goes to the right of the first in the same row; the third starts
            // a lower row at the left edge.
            Assert.Equal(new[] { (0.0, 45.0), (23.0, 45.0), (0.0, 27.0) },
                targets.Select(t => (t.Item1, t.Item2)).ToArray());
        }
    }
}
