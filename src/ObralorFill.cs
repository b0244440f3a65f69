/*
 * Computes each label's real area by subtracting the areas of labels nested directly inside it,
 * then derives volume and a pour coefficient for top-level labels whose Ana is "0", and defines
 * the settings, drop, line and result shapes of a fill layout. CalculateLabels must run before
 * CalculateCoefficients, because coefficients divide the SY it sets. Every invalid input stops the
 * work with an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaBex.Addin
{
    internal sealed class ObralorLabelRecord
    {
        public string Ana, Kendi, SourceId;
        public double Alan, Cevre, GercekAlan, Kalinlik, Hacim, SY, ObralorKatsayi;
    }

    internal sealed class ObralorPourRecord { public string Kendi, Etiket; public double Alan; }

    internal static class ObralorCalculation
    {
        /// <summary>
        /// Splits a line into whole steps using banker's rounding: length 10 with step 4 gives 2.5,
        /// which rounds to 2; with step 3 it gives 3. A step longer than the line yields 1, and a
        /// count over 100000 throws.
        /// </summary>
        public static int NodeSteps(double length, double step)
        {
            if (double.IsNaN(length) || double.IsInfinity(length) || double.IsNaN(step) ||
                double.IsInfinity(step) || length <= 0 || step <= 0)
            {
                throw new InvalidOperationException("Çizgi uzunluğu ve düğüm adımı pozitif, sonlu sayılar olmalıdır.");
            }
            var exact = step > length ? 1 : Math.Round(length / step, MidpointRounding.ToEven);
            if (exact > 100000)
                throw new InvalidOperationException("Düğüm adımı 100.000'den fazla parça oluşturuyor.");
            return Math.Max(1, (int)exact);
        }

        public static void CalculateLabels(IList<ObralorLabelRecord> labels)
        {
            // ToDictionary throws if two labels share a Kendi, so ids must be unique.
            var byId = labels.ToDictionary(r => r.Kendi);
            var visiting = new HashSet<string>();
            var completed = new HashSet<string>();
            // Memoised depth-first walk: completed returns cached areas, and visiting catches a
            // label reached again on its own path, which means a cycle.
            double RealArea(ObralorLabelRecord r)
            {
                if (completed.Contains(r.Kendi)) return r.GercekAlan;
                if (!visiting.Add(r.Kendi))
                    throw new InvalidOperationException("Etiket alanlarında döngüsel üst/alt ilişkisi var.");
                if (r.Ana != "0" && !byId.ContainsKey(r.Ana))
                    throw new InvalidOperationException("Etiket üst alanı bulunamadı: " + r.Ana);
                // A label with Alan 100 and children of real area 30 and 20 gets 50; children are
                // found by scanning the whole list.
                r.GercekAlan = r.Alan - labels.Where(child => child.Ana == r.Kendi).Sum(RealArea);
                // Nested areas must leave a strictly positive remainder, so children covering the
                // parent's whole area throw.
                if (double.IsNaN(r.GercekAlan) || double.IsInfinity(r.GercekAlan) || r.GercekAlan <= 0)
                    throw new InvalidOperationException("Geçersiz etiket alan ilişkisi: " + r.SourceId);
                visiting.Remove(r.Kendi);
                completed.Add(r.Kendi);
                return r.GercekAlan;
            }
            foreach (var label in labels)
            {
                RealArea(label);
                // Only root labels get Hacim and SY; the formula uses perimeter times thickness as
                // well as area.
                if (label.Ana == "0")
                {
                    label.Hacim = label.GercekAlan * label.Kalinlik - label.Cevre * (label.Kalinlik / 1.25);
                    label.SY = label.Hacim / 402.1238596594935;
                    if (double.IsNaN(label.SY) || double.IsInfinity(label.SY) || label.SY <= 0)
                        throw new InvalidOperationException("Etiket hacmi sıfır, negatif veya geçersiz: " + label.SourceId);
                }
            }
        }

        public static void CalculateCoefficients(IList<ObralorLabelRecord> labels, IList<ObralorPourRecord> pours)
        {
            // Each pour needs a positive finite area and must name a root label, not a nested one.
            foreach (var pour in pours)
                if (double.IsNaN(pour.Alan) || double.IsInfinity(pour.Alan) || pour.Alan <= 0 ||
                    !labels.Any(r => r.Kendi == pour.Etiket && r.Ana == "0"))
                    throw new InvalidOperationException("Döküm alanı veya etiket ilişkisi geçersiz: " + pour.Kendi);
            foreach (var root in labels.Where(r => r.Ana == "0"))
            {
                var total = pours.Where(p => p.Etiket == root.Kendi).Sum(p => p.Alan);
                // SY 2 over pours totalling 3 gives 0.6667. A root with no pours gets 0 instead of
                // dividing by zero.
                root.ObralorKatsayi = total > 0 ? Math.Round(root.SY / total, 4, MidpointRounding.ToEven) : 0;
                // A ratio such as 0.00004 rounds to 0.0000, which would erase the pour, so it
                // throws.
                if (total > 0 && root.ObralorKatsayi <= 0)
                    throw new InvalidOperationException("Döküm katsayısı dört basamakta sıfıra yuvarlanıyor: " + root.SourceId);
            }
        }
    }

    internal enum ObralorFillMode { Drops, Lines, Mixed }

    internal enum ObralorLinePattern { Auto, Angle, Contour }

    internal sealed class ObralorFillSettings
    {
        public ObralorFillMode Mode;
        public double MinDiameter = 2, MaxDiameter = 8, DropGap = 0.6, EdgeMargin = .5, NodeSpacing = 1;
        public double CellMm;
        public double LineMaxWidth = 6;
        public int SmallRun = 6;
        public double Thickness = 1.7;
        public ObralorLinePattern Pattern;
        public double LineAngle = 45;

        /// <summary>
        /// Internal and outside the public settings fields, but still duplicated by Copy.
        /// </summary>
        internal int ForcedAxis;

        /// <summary>
        /// Settings alanlarının bağımsız bir kopyasını verir.
        /// </summary>
        internal ObralorFillSettings Copy() => (ObralorFillSettings)MemberwiseClone();
    }

    internal sealed class ObralorDrop
    {
        public double X, Y, Diameter, EdgeDistance, CornerDistance;
        /// <summary>
        /// A drop of diameter 4 counts as 16 pour area.
        /// </summary>
        public double PourArea => Diameter * Diameter;
    }

    internal sealed class ObralorLine
    {
        public List<NestPoint> Points = new List<NestPoint>();
        public double Width;
        public bool Loop;
        /// <summary>
        /// Sums distances between consecutive points, so (0,0), (3,4), (3,10) gives 5 + 6 = 11. A
        /// closing segment counts only if the last point repeats the first, whatever Loop is.
        /// </summary>
        public double Length => Points.Count < 2 ? 0 : Enumerable.Range(1, Points.Count - 1).Sum(i =>
            Math.Sqrt((Points[i].X - Points[i - 1].X) * (Points[i].X - Points[i - 1].X) +
                      (Points[i].Y - Points[i - 1].Y) * (Points[i].Y - Points[i - 1].Y)));
        public double PourArea => Length * Width;
    }

    /// <summary>
    /// Collects the computed label figures, component counts and coverage, together with the drops
    /// and lines of one fill.
    /// </summary>
    internal sealed class ObralorFillResult
    {
        public double CellMm, LabelArea, LabelPerimeter, Volume, StrokeHeight, Coefficient;
        public double MinDropZ, MaxDropZ, LineZ;
        public int LineComponents, DropComponents, SkippedShortLines;
        public int FallbackFills;
        public int ConcaveJunctions;
        public int TipSeeds;
        public double CoveragePercent;
        public List<ObralorDrop> Drops = new List<ObralorDrop>();
        public List<ObralorLine> Lines = new List<ObralorLine>();
    }
}
