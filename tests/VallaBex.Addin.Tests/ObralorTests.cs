/*
 * Tests G-code generation for the obralor board and the fill engine that lays drops and lines
 * inside label outlines. Board builds settings for two horizontal labels and resolves the needle
 * plan, and Pours supplies one dot and one open line. The generated text is then checked for
 * specific blocks, culture-independent numbers, sub-program folding and refused layouts. Fill
 * tests pass densely sampled polygon rings and check margins, spacing and the volume and
 * stroke-height identities. The final test counts sharp corners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class ObralorTests
    {
        // ---------- G-code (ObralorV5Engine) ----------

        // ReadObralorBoard + PrepareObralorPaths için küçük bir tabla: 2 yatay etiket, bir obralor ve bir çizgi.
        private static ObralorV5Settings Board(int needles = 2, int vertical = 2)
        {
            // The settings must be complete before ResolveNeedlePlan runs, because the plan is
            // resolved from them.
            var s = new ObralorV5Settings
            {
                FileName = "Test", Quantity = 100, HorizontalCount = 2, VerticalCount = vertical, NeedleCount = needles,
                LabelWidth = 25.5, LabelHeight = 20, Thickness = 1.7, HorizontalStep = 30.5, VerticalStep = 22.5,
                LabelVerticalStep = 22.5, BoardVerticalStep = 300, CylinderHeight = 1.25
            };
            s.HorizontalOffsets.AddRange(new[] { 0, 30.5 });
            ObralorV5Engine.ResolveNeedlePlan(s, vertical);
            return s;
        }

        private static List<ObralorPath> Pours(double dotX = 10.5)
        {
            // A closed dot at (dotX, 5), plus an open line of three points 2 mm apart along y = 2.
            var dot = new ObralorPath { Id = "1", Closed = true, Area = 4, Coefficient = 0.3125, CenterX = dotX, CenterY = 5 };
            var line = new ObralorPath { Id = "2", Area = 2, OutlineWidth = 0.5, Coefficient = 0.3125 };
            line.Points.Add(new ObralorPoint { X = 2, Y = 2 });
            line.Points.Add(new ObralorPoint { X = 4, Y = 2, DistanceFromPrevious = 2 });
            line.Points.Add(new ObralorPoint { X = 6, Y = 2, DistanceFromPrevious = 2 });
            return new List<ObralorPath> { dot, line };
        }

        [Fact]
        public void Generate_WritesHeaderPoursAndEndWithPointDecimalsOnly()
        {
            var s = Board();
            s.PauseAfterPour = true;
            s.PauseSeconds = 0.5;
            var culture = Thread.CurrentThread.CurrentCulture;
            // tr-TR is set only during Generate, to show that numbers are still written with a
            // point; the regex below rejects any digit-comma-digit.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
            string code;
            try { code = new ObralorV5Engine(s).Generate(Pours()); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            Assert.StartsWith("(Dosya: Test)", code);
            Assert.Contains("#102=1.25", code);
            var lines = code.Replace("\r\n", "\n").Split('\n');
            Assert.Contains("N111 G0 X10.5 Y5", lines);
            Assert.Contains("N113 G0 Z-2.5", lines);
            // PauseSeconds 0.5 shows up as G4 P0.5.
            Assert.Contains("G4 P0.5", code);
            Assert.Contains("M30", lines);
            Assert.DoesNotMatch(new Regex(@"\d,\d"), code);
        }

        [Fact]
        public void Generate_AfterAdjustmentMove_WritesBothAxesOfTheFirstPour()
        {
            var s = Board();
            s.UseAdjustmentPosition = true;
            s.AdjustmentX = 100;
            s.AdjustmentY = 50;

            // With the dot at x = 0 after an adjustment move to (100, 50), the first pour has to
            // write X0 explicitly.
            string code = new ObralorV5Engine(s).Generate(Pours(dotX: 0));

            Assert.Contains("N111 G0 X0 Y5", code.Replace("\r\n", "\n").Split('\n'));
        }

        [Fact]
        public void Generate_DosePercent_IsTheSameInCommentAndAssignment()
        {
            string code = new ObralorV5Engine(Board()).Generate(Pours());

            Assert.Contains("(#103 = Dozaj Yuzdesi | 100)", code);
            // The comment text and the assignment must give #103 the same value.
            Assert.Contains("#103=100", code);
        }

        [Fact]
        public void Generate_KeepsTheConfiguredNeedleCountAsOriginal()
        {
            // 6 vertical labels and 4 needles: #110 follows the vertical count, and #1110 keeps
            // the needle count.
            var s = Board(needles: 4, vertical: 6);

            string code = new ObralorV5Engine(s).Generate(Pours());

            Assert.Contains("#110=6", code);
            Assert.Contains("#1110=4", code);
        }

        [Fact]
        public void Optimizer_FoldsEachLabelEndIntoOneSubProgram()
        {
            string code = ObralorRepeatedGCodeOptimizer.Optimize(new ObralorV5Engine(Board()).Generate(Pours()));

            var lines = code.TrimEnd().Replace("\r\n", "\n").Split('\n');
            Assert.Equal(2, lines.Count(l => l == "M98 P9000"));
            // Two labels give two calls, and the sub-program is appended once at the end.
            Assert.Equal(new[] { "O9000", "M1", "M557", "M99" }, lines.SkipWhile(l => l != "O9000").ToArray());
        }

        [Fact]
        public void GenerateRepeated_DecreasingOffsets_AreRefusedAsTheSubprogramOnlyStepsForward()
        {
            var s = Board();
            // Reversing the offsets gives 30.5 then 0, which decreases, so GenerateRepeated
            // throws.
            s.HorizontalOffsets.Reverse();

            Assert.Throws<InvalidOperationException>(() => new ObralorV5Engine(s).GenerateRepeated(Pours()));
        }

        [Fact]
        public void QuantityFromPageName_TakesTheLastNumberBeforeDokum()
        {
            // Of "2" and "500", the number just before "Dokum" wins.
            Assert.Equal("500", ObralorV5Engine.QuantityFromPageName("Baski 2 - 500 Dokum"));
        }

        // ---------- Döküm nesneleri (ObralorFillEngine) ----------

        // CurveToRegion gibi kenar boyunca sık örneklenmiş halka.
        private static List<NestPoint> Polygon(params double[] xy)
        {
            // Each edge runs to the next vertex, wrapping with modulo, so the ring closes. The end
            // point is left out, so corners are not duplicated.
            var ring = new List<NestPoint>();
            for (int c = 0; c < xy.Length; c += 2)
            {
                double ax = xy[c], ay = xy[c + 1], bx = xy[(c + 2) % xy.Length], by = xy[(c + 3) % xy.Length];
                // Points are at most 0.25 mm apart: a 20 mm edge gets 80 points.
                int n = (int)Math.Ceiling(Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) / 0.25);
                for (int i = 0; i < n; i++) ring.Add(new NestPoint(ax + (bx - ax) * i / n, ay + (by - ay) * i / n));
            }
            return ring;
        }

        private static List<NestRegion> Regions(params List<NestPoint>[] rings)
        {
            var region = new NestRegion();
            region.Rings.AddRange(rings);
            return new List<NestRegion> { region };
        }

        private static double EdgeDistance(double x, double y, double left, double bottom, double right, double top)
            => Math.Min(Math.Min(x - left, right - x), Math.Min(y - bottom, top - y));

        [Fact]
        public void Fill_Rectangle_PlacesSeparateDropsInsideTheMarginAndSharesTheStroke()
        {
            var s = new ObralorFillSettings();
            var result = ObralorFillEngine.Fill(Regions(Polygon(0, 0, 20, 0, 20, 10, 0, 10)), s);

            Assert.NotEmpty(result.Drops);
            foreach (var d in result.Drops)
            {
                Assert.InRange(d.Diameter, s.MinDiameter, s.MaxDiameter);
                // Each drop keeps EdgeMargin from the border and DropGap from every other drop,
                // measured rim to rim.
                Assert.True(EdgeDistance(d.X, d.Y, 0, 0, 20, 10) - d.Diameter / 2 >= s.EdgeMargin - 1e-6);
                foreach (var other in result.Drops.Where(o => o != d))
                    Assert.True(Math.Sqrt((d.X - other.X) * (d.X - other.X) + (d.Y - other.Y) * (d.Y - other.Y)) - (d.Diameter + other.Diameter) / 2 >= s.DropGap - 1e-6);
            }
            // 200 is the rectangle's area and 60 its perimeter.
            Assert.Equal(200 * 1.7 - 60 * 1.7 / 1.25, result.Volume, 6);
            Assert.Equal(result.Volume / 402.1238596594935, result.StrokeHeight, 9);
            // Stroke height equals the coefficient times the sum of squared drop diameters.
            Assert.Equal(result.StrokeHeight, result.Drops.Sum(d => result.Coefficient * d.Diameter * d.Diameter), 9);
        }

        [Fact]
        public void Fill_AngleLines_LaysParallelStripsWithinTheMarginAndNodeSpacing()
        {
            // Angle 0 gives horizontal strips, so every point on a line shares one y.
            var s = new ObralorFillSettings { Mode = ObralorFillMode.Lines, Pattern = ObralorLinePattern.Angle, LineAngle = 0, LineMaxWidth = 2 };
            var result = ObralorFillEngine.Fill(Regions(Polygon(0, 0, 20, 0, 20, 10, 0, 10)), s);

            Assert.True(result.Lines.Count >= 3);
            Assert.Empty(result.Drops);
            foreach (var line in result.Lines)
            {
                Assert.True(line.Width <= s.LineMaxWidth);
                Assert.All(line.Points, p => Assert.Equal(line.Points[0].Y, p.Y, 6));
                // Points may come within one cell of the margin plus half the line width.
                Assert.All(line.Points, p => Assert.True(EdgeDistance(p.X, p.Y, 0, 0, 20, 10) >= s.EdgeMargin + line.Width / 2 - result.CellMm));
                // The average node gap must stay within 1.5 × NodeSpacing.
                Assert.True(line.Length / (line.Points.Count - 1) <= 1.5 * s.NodeSpacing);
            }
            Assert.Equal(result.StrokeHeight, result.Coefficient * result.Lines.Sum(l => l.Length * l.Width), 9);
        }

        [Fact]
        public void Fill_Mixed_PutsDropsInTheWideBlockAndOneLoopInTheThinFrame()
        {
            // A 40 × 30 frame with a 36 × 26 hole is 2 mm wide; the 20 × 10 block sits inside the
            // hole.
            var frame = new NestRegion();
            frame.Rings.Add(Polygon(0, 0, 40, 0, 40, 30, 0, 30));
            frame.Rings.Add(Polygon(2, 2, 38, 2, 38, 28, 2, 28));
            var block = new NestRegion();
            block.Rings.Add(Polygon(10, 10, 30, 10, 30, 20, 10, 20));

            var result = ObralorFillEngine.Fill(new List<NestRegion> { frame, block }, new ObralorFillSettings { Mode = ObralorFillMode.Mixed });

            Assert.All(result.Drops, d => Assert.True(d.X > 10 && d.X < 30 && d.Y > 10 && d.Y < 20));
            // The frame's centre loop is about 2 × (38 + 28) = 132 mm, hence the length check
            // above 100.
            var loop = Assert.Single(result.Lines);
            Assert.True(loop.Loop);
            Assert.True(loop.Length > 100);
        }

        [Fact]
        public void Fill_LabelNarrowerThanTheSmallestDrop_PlacesNothing()
        {
            // A 20 mm tall label cannot hold a drop of at least 30 mm.
            var result = ObralorFillEngine.Fill(Regions(Polygon(0, 0, 40, 0, 40, 20, 0, 20)), new ObralorFillSettings { MinDiameter = 30, MaxDiameter = 40 });

            Assert.Empty(result.Drops);
            Assert.Empty(result.Lines);
        }

        [Theory]
        [InlineData("square", 4)]
        [InlineData("circle", 0)]
        public void SharpCorners_CountsCornersButNotACurve(string shape, int expected)
        {
            // The circle has 200 points 1.8° apart, so no single turn is sharp.
            var ring = shape == "square" ? Polygon(0, 0, 10, 0, 10, 10, 0, 10)
                : Enumerable.Range(0, 200).Select(i => new NestPoint(5 * Math.Cos(i * Math.PI / 100), 5 * Math.Sin(i * Math.PI / 100))).ToList();

            Assert.Equal(expected, ObralorFillEngine.SharpCorners(Regions(ring), 0.3, 45).Count);
        }
    }
}
