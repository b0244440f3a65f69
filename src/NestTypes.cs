/*
 * Plain data holders for a two-dimensional nesting job, with no logic beyond one computed ratio.
 * Points form closed rings and open paths inside regions. Parts group regions under a label with a
 * quantity. Settings carry the grid, spacing, rotation and timing options. The result collects
 * grid dimensions, cell counts, per-part placements and an integer-to-integer map of unplaced
 * entries.
 */
using System.Collections.Generic;

namespace VallaBex.Addin
{
    // ----------------------------------------------------------------------
    // İki boyutlu parça yerleştirme için veri türleri: noktalar, bölgeler,
    // parçalar, ayarlar, yerleşimler ve sonuç.
    // ----------------------------------------------------------------------
    internal struct NestPoint
    {
        public double X;
        public double Y;
        /// <summary>
        /// Mutable value type, so copies taken from a list are independent of the element stored
        /// there.
        /// </summary>
        public NestPoint(double x, double y) { X = x; Y = y; }
    }

    internal sealed class NestRegion
    {
        public List<List<NestPoint>> Rings { get; } = new List<List<NestPoint>>();
        public List<List<NestPoint>> OpenPaths { get; } = new List<List<NestPoint>>();
    }

    internal sealed class NestPart
    {
        public string Label { get; set; }
        /// <summary>
        /// Defaults to one copy when the caller never sets it.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public List<NestRegion> Regions { get; } = new List<NestRegion>();
    }

    internal sealed class NestSettings
    {
        public double MarginMm { get; set; }
        public bool FillToCapacity { get; set; }
        public double CellMm { get; set; } = 0.5;
        public double SpacingMm { get; set; } = 1.0;
        /// <summary>
        /// The default holds a single zero angle, so only the unrotated orientation is listed.
        /// </summary>
        public double[] RotationsDeg { get; set; } = { 0.0 };
        public bool AllowInside { get; set; } = true;
        public int TimeBudgetMs { get; set; } = 3000;
        public int Seed { get; set; } = 1;
    }

    internal sealed class NestPlacement
    {
        public int PartIndex { get; set; }
        public double AngleDeg { get; set; }
        public double DeltaX { get; set; }
        public double DeltaY { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double BoxMinX { get; set; }
        public double BoxMinY { get; set; }
        public double BoxWidth { get; set; }
        public double BoxHeight { get; set; }
    }

    internal sealed class NestResult
    {
        public int GridWidth { get; set; }
        public int GridHeight { get; set; }
        public double CellMm { get; set; }
        public long ContainerCells { get; set; }
        public long UsedCells { get; set; }
        public int UsedTopRow { get; set; }
        /// <summary>
        /// Guards against an empty container by returning 0 instead of dividing by zero; for
        /// example, 250 used cells out of 1000 container cells gives 0.25.
        /// </summary>
        public double UsedFraction => ContainerCells == 0 ? 0.0 : (double)UsedCells / ContainerCells;
        public int Runs { get; set; }
        public List<NestPlacement> Placements { get; } = new List<NestPlacement>();
        public Dictionary<int, int> Unplaced { get; } = new Dictionary<int, int>();
    }
}
