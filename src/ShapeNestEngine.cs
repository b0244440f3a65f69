using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace VallaBex.Addin
{
    /// <summary>
    /// Shape (true-shape / irregular) nesting engine.
    ///
    ///   * Geometry is rasterised onto square cells (0.5mm by default), one
    ///     bit per cell. Occupancy checks and placement are bit-parallel
    ///     ulong operations.
    ///   * Every angle in the rotation plan gets a pre-rasterised part:
    ///       - a TEST raster: closed rings are filled, ring outlines and open
    ///         polylines are stroked; enclosed cavities are filled too unless
    ///         placing inside holes is allowed.
    ///       - an OCCUPY raster: the test mask dilated by the spacing in cells.
    ///       - a HOLE raster when placing inside holes is allowed: the
    ///         enclosed cavities of the occupy raster.
    ///   * Bottom-left placement: for each part every plan angle is searched
    ///     for the lowest row, then the leftmost column, where the part fits.
    ///     The angle with the lowest resulting top wins, ties toward the
    ///     smaller x. Free hole areas are tried before the open sheet.
    ///   * FillToCapacity: every distinct part is placed again and again
    ///     until it no longer fits; quantities are ignored in this mode.
    ///   * Multi-start: the first run places in area-descending order; later
    ///     runs apply random neighbour swaps and sometimes reverse the order.
    ///     Runs repeat until the time budget is spent or the search is
    ///     cancelled. The best result wins: most parts placed, then lowest
    ///     used height, then most used cells.
    /// </summary>
    internal static class ShapeNestEngine
    {
        public static NestResult Nest(List<NestRegion> container, IList<NestPart> parts,
            NestSettings settings, Func<bool> cancelled = null, Action<int, int> progress = null)
        {
            if (container == null || container.Count == 0)
                throw new ArgumentException("Kapsayıcı geometrisi boş.");
            if (parts == null || parts.Count == 0)
                throw new ArgumentException("Yerleştirilecek parça yok.");

            double cell = settings.CellMm > 0 ? settings.CellMm : 0.5;
            int spacingCells = (int)Math.Ceiling(Math.Max(0, settings.SpacingMm) / cell);
            int marginCells = (int)Math.Ceiling(Math.Max(0, settings.MarginMm) / cell);
            // Padding wide enough for the spacing dilation.
            int pad = 1 + spacingCells;

            var cb = BoundsOf(container);
            if (cb.Width <= 0 || cb.Height <= 0)
                throw new ArgumentException("Kapsayıcı ölçüsü sıfır.");

            // ---- container occupancy -------------------------------------
            int containerW = (int)Math.Ceiling(cb.Width / cell) + 1;
            int containerH = (int)Math.Ceiling(cb.Height / cell) + 1;
            int gridW = containerW + 2 * pad;
            int gridH = containerH + 2 * pad;

            var containerOcc = new Grid(gridW, gridH);
            foreach (var reg in container)
                containerOcc.FillRegion(reg, cb.MinX - pad * cell, cb.MinY - pad * cell, cell, conservative: false);
            // Erode the container by the margin, so the free area already
            // honours the edge spacing.
            containerOcc.Erode(1 + marginCells);
            long containerCells = containerOcc.PopCount();
            if (containerCells == 0)
                throw new InvalidOperationException("Kenar payı düşülünce kapsayıcının içinde yer kalmadı.");
            // Cells outside the eroded container are blocked.
            var freeMaskInitial = containerOcc.Clone();
            freeMaskInitial.Invert();

            // ---- plan angles ---------------------------------------------
            var angles = (settings.RotationsDeg ?? new[] { 0.0 })
                .Select(NormalizeAngle).Distinct().OrderBy(a => a).ToArray();
            if (angles.Length == 0) angles = new[] { 0.0 };

            // ---- pre-rasterised parts, per distinct angle ----------------
            var partBounds = parts.Select(p => BoundsOf(p.Regions)).ToArray();
            var rasterCache = new Dictionary<long, PartRaster>();
            Func<int, int, PartRaster> rasterFor = (partIndex, angleIndex) =>
            {
                long key = ((long)partIndex << 16) | (uint)angleIndex;
                if (rasterCache.TryGetValue(key, out var r)) return r;
                r = PartRaster.Build(parts[partIndex], partBounds[partIndex],
                    angles[angleIndex], cell, pad, spacingCells, settings.AllowInside);
                rasterCache[key] = r;
                return r;
            };

            // ---- instance order ------------------------------------------
            var componentIndex = new List<int>();
            for (int i = 0; i < parts.Count; i++)
                for (int q = 0; q < Math.Max(1, parts[i].Quantity); q++)
                    componentIndex.Add(i);

            var areaCells = Enumerable.Range(0, parts.Count)
                .Select(i => rasterFor(i, 0).TestCells).ToArray();
            componentIndex.Sort((a, b) => areaCells[b].CompareTo(areaCells[a]));

            var stopwatch = Stopwatch.StartNew();
            var rng = new Random(settings.Seed);
            NestResult best = null;
            long bestScore = long.MinValue;
            int runs = 0;
            var order = new List<int>(componentIndex);
            while (true)
            {
                runs++;
                bool firstRun = runs == 1;
                // Later runs also stop once the time budget is spent.
                Func<bool> runCancelled = () =>
                    (cancelled != null && cancelled()) ||
                    (!firstRun && settings.TimeBudgetMs > 0 && stopwatch.ElapsedMilliseconds >= settings.TimeBudgetMs);
                var result = RunOnce(order, parts.Count, freeMaskInitial, angles, rasterFor,
                    settings.FillToCapacity, cb, cell, pad,
                    containerCells, partBounds, runCancelled,
                    firstRun ? progress : null, componentIndex.Count);

                long score = Score(result, gridW);
                if (best == null || score > bestScore)
                {
                    best = result;
                    bestScore = score;
                }

                bool singlePassSettings =
                    settings.FillToCapacity && !settings.AllowInside && angles.Length == 1 &&
                    parts.Count == 1;
                if (singlePassSettings || (cancelled != null && cancelled()) ||
                    (settings.TimeBudgetMs <= 0 || stopwatch.ElapsedMilliseconds >= settings.TimeBudgetMs) ||
                    (order.Count <= 1 && angles.Length == 1))
                    break;

                // Next run's order: random neighbour swaps, sometimes reversed.
                order = new List<int>(componentIndex);
                for (int i = 0; i < order.Count; i++)
                {
                    int j = Math.Min(order.Count - 1, i + rng.Next(0, 3));
                    int tmp = order[i]; order[i] = order[j]; order[j] = tmp;
                }
                if (rng.Next(0, 4) == 0) order.Reverse();
            }

            best.Runs = runs;
            best.GridWidth = gridW;
            best.GridHeight = gridH;
            best.CellMm = cell;
            best.ContainerCells = containerCells;
            return best;
        }

        /// <summary>
        /// Ranks a run for the multi-start search: more placed instances
        /// first, then a lower used top row, then more used cells.
        /// </summary>
        private static long Score(NestResult r, int width)
        {
            return ((long)r.Placements.Count << 40)
                   - ((long)r.UsedTopRow << 20)
                   + Math.Min(r.UsedCells, 0xFFFFF);
        }

        /// <summary>
        /// One full placement pass over an instance order. Without fill,
        /// instances are placed in order and the ones that do not fit are
        /// counted as unplaced. With fill, the distinct parts are placed
        /// in order pass after pass, each dropped once it no longer fits,
        /// until nothing more can be added.
        /// </summary>
        private static NestResult RunOnce(List<int> order, int partCount, Grid blocked, double[] angles,
            Func<int, int, PartRaster> rasterFor, bool fill,
            Bounds cb, double cell, int pad, long containerCells, Bounds[] partBounds,
            Func<bool> cancelled, Action<int, int> progress, int totalInstances)
        {
            var occ = blocked.Clone();
            var holes = new Grid(occ.Width, occ.Height);
            bool anyHole = false;
            var result = new NestResult();
            long used = 0;
            int top = 0;
            var placedCounts = new int[partCount];

            // Plans with more than 24 angles are probed coarsely first, then
            // the neighbourhoods of the two best probes are searched fully.
            int coarseStride = angles.Length > 24
                ? (int)Math.Ceiling(angles.Length / 24.0) : 1;

            Func<int, bool> placeOne = partIndex =>
            {
                int bestX = -1, bestY = -1, bestAngle = -1, bestTop = int.MaxValue;
                Grid holeMask = null;
                Action<int> evaluate = a =>
                {
                    var raster = rasterFor(partIndex, a);
                    if (!occ.FindBottomLeft(raster, bestTop, out int x, out int y, holeMask))
                        return;
                    int ytop = y + raster.Height;
                    if (ytop < bestTop || (ytop == bestTop && x < bestX))
                    {
                        bestTop = ytop; bestX = x; bestY = y; bestAngle = a;
                    }
                };
                Action fullPass = () =>
                {
                    if (coarseStride == 1)
                    {
                        for (int a = 0; a < angles.Length; a++) evaluate(a);
                        return;
                    }
                    var probes = new List<KeyValuePair<int, int>>();
                    for (int a = 0; a < angles.Length; a += coarseStride)
                    {
                        evaluate(a);
                        var raster = rasterFor(partIndex, a);
                        probes.Add(new KeyValuePair<int, int>(a,
                            occ.FindBottomLeft(raster, int.MaxValue, out int px, out int py, holeMask)
                                ? py + raster.Height : int.MaxValue));
                    }
                    foreach (var probe in probes.Where(k => k.Value != int.MaxValue)
                                                .OrderBy(k => k.Value).Take(2))
                        for (int d = probe.Key - coarseStride + 1; d < probe.Key + coarseStride; d++)
                        {
                            int near = ((d % angles.Length) + angles.Length) % angles.Length;
                            if (near % coarseStride != 0) evaluate(near);
                        }
                };

                if (anyHole)
                {
                    // Free-area pass: a hole fit wins when any exists.
                    holeMask = holes;
                    fullPass();
                }
                if (bestAngle < 0)
                {
                    holeMask = null;
                    bestTop = int.MaxValue;
                    fullPass();
                }
                if (bestAngle < 0) return false;

                var pr = rasterFor(partIndex, bestAngle);
                used += occ.Place(pr, bestX, bestY);
                if (pr.Holes != null)
                {
                    holes.OrAt(pr.Holes, bestX, bestY);
                    anyHole = true;
                }
                if (bestTop > top) top = bestTop;
                // Offset in mm that moves the rotated part's bounding-box
                // origin onto the cell it was placed at.
                var pb = partBounds[partIndex];
                double ang = angles[bestAngle];
                double midX = (pb.MinX + pb.MaxX) / 2.0, midY = (pb.MinY + pb.MaxY) / 2.0;
                double shiftX = cb.MinX + (bestX - pad) * cell - (pr.MinX - pad * cell);
                double shiftY = cb.MinY + (bestY - pad) * cell - (pr.MinY - pad * cell);
                result.Placements.Add(new NestPlacement
                {
                    PartIndex = partIndex, AngleDeg = ang,
                    CenterX = midX, CenterY = midY, DeltaX = shiftX, DeltaY = shiftY,
                    BoxMinX = pr.MinX + shiftX, BoxMinY = pr.MinY + shiftY,
                    BoxWidth = pr.BoundsWidth, BoxHeight = pr.BoundsHeight
                });
                placedCounts[partIndex]++;
                if (progress != null)
                    progress(result.Placements.Count, totalInstances);
                return true;
            };

            if (!fill)
            {
                foreach (int partIndex in order)
                {
                    if ((cancelled != null && cancelled()) || !placeOne(partIndex))
                    {
                        result.Unplaced.TryGetValue(partIndex, out int u);
                        result.Unplaced[partIndex] = u + 1;
                    }
                }
            }
            else
            {
                var distinct = order.Distinct().ToList();
                var pending = new HashSet<int>(distinct);
                int guard = 0;
                while (pending.Count > 0 && guard++ < 100000)
                {
                    if (cancelled != null && cancelled()) break;
                    bool placedSomething = false;
                    foreach (int partIndex in distinct)
                    {
                        if (!pending.Contains(partIndex)) continue;
                        if (placeOne(partIndex)) placedSomething = true;
                        else pending.Remove(partIndex);
                    }
                    if (!placedSomething) break;
                }
            }

            result.UsedCells = used;
            result.UsedTopRow = top;
            return result;
        }
        internal struct Bounds
        {
            public double MinX, MinY, MaxX, MaxY;
            public double Width { get { return MaxX - MinX; } }
            public double Height { get { return MaxY - MinY; } }
        }

        private static double NormalizeAngle(double a)
        {
            a %= 360.0;
            if (a < 0) a += 360.0;
            return Math.Round(a, 4);
        }

        internal static Bounds BoundsOf(IEnumerable<NestRegion> regions)
        {
            var b = new Bounds { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
            foreach (var r in regions)
            {
                foreach (var path in r.Rings.Concat(r.OpenPaths))
                {
                    foreach (var p in path)
                    {
                        if (p.X < b.MinX) b.MinX = p.X;
                        if (p.X > b.MaxX) b.MaxX = p.X;
                        if (p.Y < b.MinY) b.MinY = p.Y;
                        if (p.Y > b.MaxY) b.MaxY = p.Y;
                    }
                }
            }
            if (b.MinX == double.MaxValue) b = new Bounds();
            return b;
        }

        internal static List<NestPoint> Rotate(List<NestPoint> points, double angleDeg, double cx, double cy)
        {
            if (Math.Abs(angleDeg) < 1e-9) return points;
            double rad = angleDeg * Math.PI / 180.0;
            double ca = Math.Cos(rad), sa = Math.Sin(rad);
            var result = new List<NestPoint>(points.Count);
            foreach (var p in points)
            {
                double dx = p.X - cx, dy = p.Y - cy;
                result.Add(new NestPoint(cx + dx * ca - dy * sa, cy + dx * sa + dy * ca));
            }
            return result;
        }

        internal static NestRegion Rotate(NestRegion region, double angleDeg, double cx, double cy)
        {
            var r = new NestRegion();
            foreach (var ring in region.Rings) r.Rings.Add(Rotate(ring, angleDeg, cx, cy));
            foreach (var path in region.OpenPaths) r.OpenPaths.Add(Rotate(path, angleDeg, cx, cy));
            return r;
        }

        /// <summary>
        /// One angle's pre-rasterised part. Test holds the footprint
        /// (cavities filled unless placing inside holes is allowed);
        /// Occupy holds that footprint dilated by the spacing. Holes holds
        /// the part's enclosed cavities.
        /// </summary>
        internal sealed class PartRaster
        {
            public int Width, Height;
            public Grid Test, Occupy, Holes;
            public int TestCells;
            public double MinX, MinY, BoundsWidth, BoundsHeight;
            // widest horizontal test run
            public int WidestRunStart, WidestRunLength, WidestRunRow;

            public static PartRaster Build(NestPart part, Bounds original, double angleDeg,
                double cell, int pad, int spacingCells, bool allowInside)
            {
                double cx = (original.MinX + original.MaxX) / 2.0;
                double cy = (original.MinY + original.MaxY) / 2.0;
                var rotated = part.Regions.Select(r => Rotate(r, angleDeg, cx, cy)).ToList();
                var rb = BoundsOf(rotated);

                int w = (int)Math.Ceiling(Math.Max(rb.Width, cell) / cell) + 1 + 2 * pad;
                int h = (int)Math.Ceiling(Math.Max(rb.Height, cell) / cell) + 1 + 2 * pad;
                var test = new Grid(w, h);
                foreach (var reg in rotated)
                    test.FillRegion(reg, rb.MinX - pad * cell, rb.MinY - pad * cell, cell, conservative: true);
                if (!allowInside)
                    test.FillEnclosedHoles();

                // One cell of dilation on the footprint itself; the occupy
                // raster adds the spacing on top.
                test.Dilate(1);
                var occupy = test.Clone();
                if (spacingCells > 0)
                    occupy.Dilate(spacingCells);

                Grid holesMask = null;
                if (allowInside)
                {
                    var filled = occupy.Clone();
                    filled.FillEnclosedHoles();
                    holesMask = filled;
                    holesMask.AndNot(occupy);
                    if (holesMask.PopCount() == 0) holesMask = null;
                }

                var raster = new PartRaster
                {
                    Width = w, Height = h,
                    Test = test, Occupy = occupy, Holes = holesMask,
                    TestCells = (int)test.PopCount(),
                    MinX = rb.MinX, MinY = rb.MinY,
                    BoundsWidth = rb.Width, BoundsHeight = rb.Height
                };
                // the widest run of the test shape, kept so FindBottomLeft
                // can prune by it
                test.WidestRun(out raster.WidestRunRow, out raster.WidestRunStart, out raster.WidestRunLength);
                return raster;
            }
        }

        /// <summary>
        /// Bit grid: 0 = free, 1 = occupied. Rows are packed into ulong words.
        /// </summary>
        internal sealed class Grid
        {
            public readonly int Width;
            public readonly int Height;
            public readonly int Words;
            public readonly ulong[] Bits;

            public Grid(int width, int height)
            {
                Width = width; Height = height;
                Words = (width + 63) >> 6;
                Bits = new ulong[Words * height];
            }

            private Grid(int width, int height, ulong[] bits)
            {
                Width = width; Height = height;
                Words = (width + 63) >> 6;
                Bits = bits;
            }

            public Grid Clone() { return new Grid(Width, Height, (ulong[])Bits.Clone()); }

            public bool Get(int x, int y)
            {
                if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
                return (Bits[y * Words + (x >> 6)] & (1UL << (x & 63))) != 0;
            }

            public void Set(int x, int y)
            {
                if (x < 0 || y < 0 || x >= Width || y >= Height) return;
                Bits[y * Words + (x >> 6)] |= 1UL << (x & 63);
            }

            private ulong TailMask
            {
                get
                {
                    int used = Width % 64;
                    return used == 0 ? ulong.MaxValue : (1UL << used) - 1;
                }
            }

            public long PopCount()
            {
                long n = 0;
                foreach (ulong w in Bits) n += Pop(w);
                return n;
            }

            private static int Pop(ulong v)
            {
                int c = 0;
                while (v != 0) { v &= v - 1; c++; }
                return c;
            }

            /// <summary>Bitwise NOT over the whole domain, keeping column padding clear.</summary>
            public void Invert()
            {
                var tail = TailMask;
                for (int y = 0; y < Height; y++)
                    for (int i = 0; i < Words; i++)
                    {
                        Bits[y * Words + i] = ~Bits[y * Words + i];
                        if (i == Words - 1) Bits[y * Words + i] &= tail;
                    }
            }

            /// <summary>
            /// Rasterises a polygon region onto the grid. Conservative mode
            /// samples each row three times and also strokes the ring
            /// outlines; otherwise only cell centres are filled.
            /// Open polylines are always stroked along their length.
            /// </summary>
            public void FillRegion(NestRegion region, double originX, double originY,
                double cell, bool conservative)
            {
                var edges = new List<double[]>();
                foreach (var ring in region.Rings)
                {
                    if (ring.Count < 3) continue;
                    for (int i = 0; i < ring.Count; i++)
                    {
                        var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                        if (a.Y == b.Y) continue;
                        edges.Add(new[] { a.X, a.Y, b.X, b.Y });
                    }
                }

                var xs = new List<double>();
                if (edges.Count > 0)
                {
                    if (conservative)
                    {
                        // three samples per row: near the bottom, the centre
                        // and near the top
                        for (int y = 0; y < Height; y++)
                        {
                            double[] ys = { originY + y * cell + cell * 0.02,
                                            originY + (y + 0.5) * cell,
                                            originY + (y + 1) * cell - cell * 0.02 };
                            foreach (double sy in ys) FillScanline(edges, xs, sy, originX, cell, y, true);
                        }
                    }
                    else
                    {
                        for (int y = 0; y < Height; y++)
                            FillScanline(edges, xs, originY + (y + 0.5) * cell, originX, cell, y, false);
                    }
                }

                foreach (var path in region.OpenPaths)
                    StrokePolyline(path, originX, originY, cell);

                if (conservative)
                {
                    // ring outlines are stroked too, so thin rings still
                    // mark their cells
                    foreach (var ring in region.Rings)
                    {
                        StrokePolyline(ring, originX, originY, cell);
                        if (ring.Count > 2)
                            StrokeSegment(ring[ring.Count - 1], ring[0], originX, originY, cell);
                    }
                }
            }

            private void FillScanline(List<double[]> edges, List<double> xs, double sy,
                double originX, double cell, int y, bool conservative)
            {
                xs.Clear();
                foreach (var e in edges)
                {
                    double y1 = e[1], y2 = e[3];
                    if ((y1 <= sy && sy < y2) || (y2 <= sy && sy < y1))
                        xs.Add(e[0] + (sy - y1) * (e[2] - e[0]) / (y2 - y1));
                }
                if (xs.Count < 2) return;
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    int x0, x1;
                    if (conservative)
                    {
                        x0 = (int)Math.Floor((xs[k] - originX) / cell);
                        x1 = (int)Math.Ceiling((xs[k + 1] - originX) / cell) - 1;
                    }
                    else
                    {
                        // pixel-center rule: cell i covers [originX+i*cell, +cell)
                        x0 = (int)Math.Ceiling((xs[k] - originX) / cell - 0.5);
                        x1 = (int)Math.Floor((xs[k + 1] - originX) / cell - 0.5);
                    }
                    if (x0 < 0) x0 = 0;
                    if (x1 >= Width) x1 = Width - 1;
                    for (int x = x0; x <= x1; x++) Set(x, y);
                }
            }

            private void StrokePolyline(List<NestPoint> path, double originX, double originY, double cell)
            {
                for (int i = 0; i + 1 < path.Count; i++)
                    StrokeSegment(path[i], path[i + 1], originX, originY, cell);
            }

            private void StrokeSegment(NestPoint a, NestPoint b, double originX, double originY, double cell)
            {
                double ax = (a.X - originX) / cell, ay = (a.Y - originY) / cell;
                double bx = (b.X - originX) / cell, by = (b.Y - originY) / cell;
                int steps = (int)Math.Ceiling(Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay)) * 2) + 1;
                for (int s = 0; s <= steps; s++)
                {
                    double t = (double)s / steps;
                    Set((int)Math.Floor(ax + (bx - ax) * t), (int)Math.Floor(ay + (by - ay) * t));
                }
            }

            /// <summary>
            /// Sets every free cell that the border cannot reach, filling
            /// enclosed cavities. Flood-fills from the border into a reach mask.
            /// </summary>
            public void FillEnclosedHoles()
            {
                var reach = new Grid(Width, Height);
                var stack = new Stack<int>();
                for (int x = 0; x < Width; x++) { Push(stack, reach, x, 0); Push(stack, reach, x, Height - 1); }
                for (int y = 0; y < Height; y++) { Push(stack, reach, 0, y); Push(stack, reach, Width - 1, y); }
                while (stack.Count > 0)
                {
                    int cell = stack.Pop();
                    int x = cell % Width, y = cell / Width;
                    Push(stack, reach, x + 1, y); Push(stack, reach, x - 1, y);
                    Push(stack, reach, x, y + 1); Push(stack, reach, x, y - 1);
                }
                for (int i = 0; i < Bits.Length; i++)
                    Bits[i] |= ~reach.Bits[i];
                var tail = TailMask;
                for (int y = 0; y < Height; y++) Bits[y * Words + Words - 1] &= tail;
            }

            private void Push(Stack<int> stack, Grid reach, int x, int y)
            {
                if (x < 0 || y < 0 || x >= Width || y >= Height) return;
                if (Get(x, y) || reach.Get(x, y)) return;
                reach.Set(x, y);
                stack.Push(y * Width + x);
            }

            /// <summary>
            /// Dilation by a disc of radius k cells, built from shifted row
            /// ORs of a snapshot.
            /// </summary>
            public void Dilate(int k)
            {
                if (k <= 0) return;
                var snap = (ulong[])Bits.Clone();
                var shifted = new ulong[Words];
                var tail = TailMask;
                for (int dy = -k; dy <= k; dy++)
                {
                    int halfSpan = (int)Math.Floor(Math.Sqrt((double)k * k - (double)dy * dy) + 1e-9);
                    for (int dx = -halfSpan; dx <= halfSpan; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        for (int y = 0; y < Height; y++)
                        {
                            int sy = y - dy;
                            if (sy < 0 || sy >= Height) continue;
                            ShiftRow(snap, sy * Words, shifted, dx);
                            int dst = y * Words;
                            for (int i = 0; i < Words; i++) Bits[dst + i] |= shifted[i];
                        }
                    }
                }
                for (int y = 0; y < Height; y++)
                    Bits[y * Words + Words - 1] &= tail;
            }

            public void Erode(int k)
            {
                if (k <= 0) return;
                Invert();
                Dilate(k);
                Invert();
            }

            public void AndNot(Grid other)
            {
                for (int i = 0; i < Bits.Length; i++) Bits[i] &= ~other.Bits[i];
            }

            public void OrAt(Grid mask, int x, int y) { Or(mask, x, y); }

            /// <summary>
            /// Dest[x] = src[x - dx]; positive dx moves bits toward higher x (grid right).
            /// </summary>
            private void ShiftRow(ulong[] source, int offset, ulong[] target, int dx)
            {
                Array.Clear(target, 0, target.Length);
                if (dx >= 0)
                {
                    int wordShift = dx >> 6, bitShift = dx & 63;
                    for (int i = Words - 1; i >= wordShift; i--)
                    {
                        ulong v = source[offset + i - wordShift] << bitShift;
                        if (bitShift != 0 && i - wordShift - 1 >= 0)
                            v |= source[offset + i - wordShift - 1] >> (64 - bitShift);
                        target[i] = v;
                    }
                }
                else
                {
                    int d = -dx;
                    int wordShift = d >> 6, bitShift = d & 63;
                    for (int i = 0; i + wordShift < Words; i++)
                    {
                        ulong v = source[offset + i + wordShift] >> bitShift;
                        if (bitShift != 0 && i + wordShift + 1 < Words)
                            v |= source[offset + i + wordShift + 1] << (64 - bitShift);
                        target[i] = v;
                    }
                }
            }

            /// <summary>
            /// The longest horizontal run of set cells in the whole grid,
            /// used by FindBottomLeft to prune spots quickly.
            /// </summary>
            public void WidestRun(out int row, out int start, out int length)
            {
                row = 0; start = 0; length = 0;
                for (int y = 0; y < Height; y++)
                {
                    int runStart = -1;
                    for (int x = 0; x <= Width; x++)
                    {
                        bool set = x < Width && Get(x, y);
                        if (set && runStart < 0) runStart = x;
                        if (!set && runStart >= 0)
                        {
                            if (x - runStart > length)
                            {
                                length = x - runStart;
                                start = runStart;
                                row = y;
                            }
                            runStart = -1;
                        }
                    }
                }
            }

            /// <summary>
            /// Bottom-left search for one angle's test mask. Scans rows from
            /// the bottom up to maxTop, each row left to right, and returns
            /// the first spot where the part fits. With a hole mask, only
            /// spots whose part centre lies in the mask are tried.
            /// </summary>
            public bool FindBottomLeft(PartRaster part, int maxTop, out int bestX, out int bestY,
                Grid holeMask = null)
            {
                bestX = bestY = -1;
                int maxY = Math.Min(Height - part.Height, maxTop - part.Height);
                if (part.Width > Width) return false;

                var prefix = new int[Width + 1];
                int midX = part.Width / 2;
                int midY = part.Height / 2;
                for (int y = 0; y <= maxY; y++)
                {
                    // The cells under the part's widest run are checked first
                    // with a prefix sum over that grid row.
                    int gridRow = y + part.WidestRunRow;
                    BuildPrefix(gridRow, prefix);
                    for (int x = 0; x <= Width - part.Width; x++)
                    {
                        if (holeMask == null || holeMask.Get(x + midX, y + midY))
                        {
                            int s = x + part.WidestRunStart;
                            int e = s + part.WidestRunLength;
                            if (prefix[e] - prefix[s] == 0 && Fits(part.Test, x, y))
                            {
                                bestX = x; bestY = y;
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            private void BuildPrefix(int row, int[] prefix)
            {
                prefix[0] = 0;
                int rowOffset = row * Words;
                for (int x = 0; x < Width; x++)
                    prefix[x + 1] = prefix[x] + (((Bits[rowOffset + (x >> 6)] >> (x & 63)) & 1UL) != 0 ? 1 : 0);
            }

            /// <summary>True if the part raster fits without overlapping any set bit.</summary>
            public bool Fits(Grid part, int x, int y)
            {
                if (x < 0 || y < 0 || x + part.Width > Width || y + part.Height > Height) return false;
                int wordOffset = x >> 6;
                int bitShift = x & 63;
                for (int py = 0; py < part.Height; py++)
                {
                    int pRow = py * part.Words;
                    int gRow = (y + py) * Words;
                    ulong carry = 0;
                    for (int i = 0; i < part.Words; i++)
                    {
                        ulong p = part.Bits[pRow + i];
                        ulong shifted = (p << bitShift) | carry;
                        carry = bitShift == 0 ? 0 : p >> (64 - bitShift);
                        int target = wordOffset + i;
                        if (target < Words && (Bits[gRow + target] & shifted) != 0)
                            return false;
                    }
                    if (carry != 0)
                    {
                        int t = wordOffset + part.Words;
                        if (t < Words && (Bits[gRow + t] & carry) != 0) return false;
                    }
                }
                return true;
            }

            /// <summary>ORs a raster in at (x,y); assumes Fits already checked.</summary>
            public long Place(PartRaster part, int x, int y)
            {
                Or(part.Occupy, x, y);
                return part.TestCells;
            }

            private void Or(Grid part, int x, int y)
            {
                int wordOffset = x >> 6;
                int bitShift = x & 63;
                for (int py = 0; py < part.Height; py++)
                {
                    int gy = y + py;
                    if (gy < 0 || gy >= Height) continue;
                    int pRow = py * part.Words;
                    int gRow = gy * Words;
                    ulong carry = 0;
                    for (int i = 0; i < part.Words; i++)
                    {
                        ulong p = part.Bits[pRow + i];
                        ulong shifted = (p << bitShift) | carry;
                        carry = bitShift == 0 ? 0 : p >> (64 - bitShift);
                        int target = wordOffset + i;
                        if (target >= 0 && target < Words)
                            Bits[gRow + target] |= shifted;
                    }
                    if (carry != 0)
                    {
                        int t = wordOffset + part.Words;
                        if (t >= 0 && t < Words) Bits[gRow + t] |= carry;
                    }
                }
                {
                    var tail = TailMask;
                    for (int py = 0; py < part.Height; py++)
                    {
                        int gy = y + py;
                        if (gy >= 0 && gy < Height)
                            Bits[gy * Words + Words - 1] &= tail;
                    }
                }
            }
        }
    }
}
