/*
 * Lays out several designs, each with its own quantity, on one roll of film of fixed width and
 * returns absolute placements split into batches along the roll. Layout first builds a row plan
 * (PlanRows) that packs bounding boxes into rows and cuts them into batches. When nesting is on,
 * it also builds a shape-nesting plan (PlanNest and NestGroup) that calls ShapeNestEngine.Nest on
 * successive film-wide chunks, then keeps one of the two plans. Both planners produce a Plan of
 * LocalBatch objects in batch-local coordinates, plus a map from item index to unplaced count.
 * Assemble stacks those batches so the first one lands at the top of the film. The cancellation
 * and progress callbacks are consulted only on the nesting path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaBex.Addin
{
    /// <summary>
    /// Karma (çoklu siparişi tek folyoya) yerleşimi — Corel'siz çekirdek.
    /// <para><b>İki aday</b>:
    ///   1. <b>Boy-sıralı tam şerit</b>: ürünler satır satır ızgaraya dizilir.
    ///   2. <b>Geometrik yuvalama</b> (Nest açıksa): şekiller dilim dilim
    ///      yuvalanır.
    /// Şerit adayı her adedi yerleştirmişse ve yuvalama bir şey bırakıyor ya da
    /// daha uzun çıkıyorsa şerit adayı kullanılır.</para>
    /// </summary>
    static class DtfMultiLayoutEngine
    {
        /// <summary>
        /// Rejects empty input, a film no wider than both edge margins, negative quantities and
        /// designs whose outline bounds have no width; a zero quantity is accepted.
        /// </summary>
        public static DtfMultiResult Layout(
            IList<DtfMultiItem> items, DtfMultiSettings settings,
            Func<bool> cancelled = null, Action<string> progress = null)
        {
            if (items == null || items.Count == 0)
                throw new ArgumentException("Dizilecek tasarım yok.");
            if (settings.FilmWidthMm <= 2 * settings.EdgeMarginMm)
                throw new InvalidOperationException("Folyo eni kenar paylarından büyük olmalıdır.");
            foreach (var it in items)
                if (it.Quantity < 0 || ShapeNestEngine.BoundsOf(it.Regions).Width <= 0)
                    throw new InvalidOperationException("\"" + it.Label + "\" için geometri ya da adet geçersiz.");

            // Aday 1: Boy-SIRALI grid. Aday 2: yuvalama.
            var rows = PlanRows(items, settings);
            // fallback records that the row plan was chosen over an available nest plan; with Nest
            // off the row plan is used as is and fallback stays false.
            bool fallback = false;
            if (settings.Nest)
            {
                var nest = PlanNest(items, settings, cancelled, progress);
                // Ties go to rows, so equal lengths keep the row plan. If rows left any copy
                // unplaced, the nest plan is taken whatever it achieved.
                if (rows.Unplaced.Count == 0 &&
                    (nest.Unplaced.Count > 0 || rows.TotalLength <= nest.TotalLength))
                {
                    fallback = true;
                }
                else rows = nest;
            }
            return Assemble(rows, fallback);
        }

        /// <summary>
        /// Yalnız geometrik yuvalama; şerit adayı denenmez.
        /// </summary>
        internal static DtfMultiResult LayoutNestOnly(
            IList<DtfMultiItem> items, DtfMultiSettings settings,
            Func<bool> cancelled = null, Action<string> progress = null)
        {
            // Takes the nest plan directly, without the comparison against rows done in Layout, so
            // UsedRowFallback is false.
            return Assemble(PlanNest(items, settings, cancelled, progress), false);
        }

        /// <summary>Ortak: yerel dilimleri filme yerleştir + y-aynalı birleştir.</summary>
        static DtfMultiResult Assemble(Plan plan, bool fallback)
        {
            // Unplaced counts are copied by item index; the total length is the sum of the batch
            // lengths.
            var result = new DtfMultiResult { UsedRowFallback = fallback };
            foreach (var kv in plan.Unplaced) result.Unplaced[kv.Key] = kv.Value;
            double totalLen = plan.TotalLength, lengthBefore = 0;
            result.LengthMm = totalLen;
            for (int bi = 0; bi < plan.Batches.Count; bi++)
            {
                var b = plan.Batches[bi];
                // Batches are stacked from the top of the film downward, so batch 0 sits highest:
                // with lengths 300 and 200 (total 500), batch 0 gets bottom 200 and batch 1 gets
                // bottom 0.
                double bottom = totalLen - lengthBefore - b.Length;        // y-AYNALI
                result.Batches.Add(new DtfBatch { BottomMm = bottom, LengthMm = b.Length });
                result.Rows += b.Rows;
                // Only the Y values (DeltaY and BoxMinY) are shifted by the batch bottom; X
                // offsets and the design centre stay as the planner produced them.
                foreach (var pl in b.Placements)
                {
                    // dilim-yerel → toplam filmde MUTLAK: y aynalanır.
                    result.Placements.Add(new DtfMultiPlacement
                    {
                        ItemIndex = pl.ItemIndex, BatchIndex = bi, AngleDeg = pl.AngleDeg,
                        CenterX = pl.CenterX, CenterY = pl.CenterY,
                        DeltaX = pl.DeltaX, DeltaY = pl.DeltaY + bottom,
                        BoxMinX = pl.BoxMinX, BoxMinY = pl.BoxMinY + bottom,
                        BoxWidth = pl.BoxWidth, BoxHeight = pl.BoxHeight
                    });
                }
                // Accumulated after the batch is placed, so the next batch is positioned directly
                // below it.
                lengthBefore += b.Length;
            }
            return result;
        }

        /// <summary>Bir satıra sığan kopyalardan sonra enine kalan boşluk; hiç sığmazsa sonsuz.</summary>
        static double Waste(double w, double usable, double gap)
        {
            // The small tolerance lets a width equal to the usable width count as fitting.
            if (w > usable + 1e-9) return double.PositiveInfinity;
            // n is how many copies fit across, at least one: usable 290, width 100 and gap 5 give
            // n = floor(295 / 105) = 2 and a leftover of 290 − (200 + 5) = 85.
            int n = Math.Max(1, (int)Math.Floor((usable + gap) / (w + gap)));
            return usable - (n * w + (n - 1) * gap);
        }

        // ------------------------------------------------------------------
        // TAM ŞERİT: boy-sıralı ızgara, yön = en az boşluk bırakan.
        // ------------------------------------------------------------------
        static Plan PlanRows(IList<DtfMultiItem> items, DtfMultiSettings s)
        {
            var plan = new Plan();
            double usable = s.FilmWidthMm - 2 * s.EdgeMarginMm;
            // The rotated orientation is considered only if some allowed angle is 90 degrees
            // modulo 180 (for example 90, 270 or −90); the double modulo maps negative angles into
            // [0, 180).
            bool anyRot = (s.RotationsDeg ?? new double[0]).Any(a =>
                Math.Abs(((a % 180.0) + 180.0) % 180.0 - 90.0) < 1e-6);

            var rowsList = new List<RowInfo>();
            RowInfo cur = new RowInfo();
            double curUsed = 0;

            for (int i = 0; i < items.Count; i++)
            {
                var b = ShapeNestEngine.BoundsOf(items[i].Regions);
                // Each item keeps one orientation for all its copies, chosen by comparing the
                // leftover width across a row; an item that fits neither way is recorded whole in
                // Unplaced and skipped.
                double wN = Waste(b.Width, usable, s.GapMm);
                double wR = anyRot ? Waste(b.Height, usable, s.GapMm) : double.PositiveInfinity;
                if (double.IsPositiveInfinity(wN) && double.IsPositiveInfinity(wR))
                {
                    plan.Unplaced[i] = items[i].Quantity;
                    continue;
                }
                // Rotation is taken only when it wastes strictly less than upright beyond the
                // tolerance, so equal waste stays upright; gW and gH are the grid box size after
                // that choice.
                bool rot = wR < wN - 1e-9;
                double gW = rot ? b.Height : b.Width;
                double gH = rot ? b.Width : b.Height;
                // Karıştırma kapalıysa her ürün yeni satırdan başlar.
                if (!s.Interleave && cur.Boxes.Count > 0 && cur.Boxes[cur.Boxes.Count - 1].Item != i)
                {
                    rowsList.Add(cur);
                    cur = new RowInfo();
                    curUsed = 0;
                }
                for (int k = 0; k < items[i].Quantity; k++)
                {
                    // The first box in a row needs no gap before it; each later box needs a gap
                    // plus its width.
                    double need = (cur.Boxes.Count == 0 ? 0 : s.GapMm) + gW;
                    // A box that overflows starts a new row, and the closed row is marked Full; a
                    // row closed because the item changed with interleaving off, and the last row,
                    // stay not Full.
                    if (cur.Boxes.Count > 0 && curUsed + need > usable + 1e-9)
                    {
                        cur.Full = true;
                        rowsList.Add(cur);
                        cur = new RowInfo();
                        curUsed = 0;
                        need = gW;
                    }
                    cur.Boxes.Add(new RowBox { Item = i, Rotated = rot, W = gW, H = gH });
                    curUsed += need;
                }
            }
            // Rows are added only when they hold at least one box, which RowInfo.Height relies on.
            if (cur.Boxes.Count > 0) rowsList.Add(cur);
            // No row holds a box, so the plan has no batches.
            if (rowsList.Count == 0) return plan;

            // Dolu satırlarda artan en aralıklara yayılır. Aynı ürünün eksik
            // satırı, sığıyorsa önceki dolu satırın aralığını alır → DİKEY HİZALI.
            var lastReal = new Dictionary<int, double>();
            foreach (var row in rowsList)
            {
                // extra is the width left over when the minimum gap is used.
                int m = row.Boxes.Count;
                double sumW = row.Boxes.Sum(x => x.W);
                double extra = usable - sumW - (m - 1) * s.GapMm;
                bool uniform = row.Boxes.All(x => x.Item == row.Boxes[0].Item);
                // A full row with two or more boxes spreads its leftover width evenly over its
                // gaps, so the boxes span the usable width: two 100 mm boxes on 290 mm with gap 5
                // get extra 85 and a gap of 90. Only rows holding a single item record that gap
                // for later rows of the same item.
                if (m >= 2 && row.Full)
                {
                    row.Gap = s.GapMm + Math.Max(0.0, extra) / (m - 1);
                    if (uniform) lastReal[row.Boxes[0].Item] = row.Gap;
                }
                else
                {
                    double prev;
                    // A partial row reuses its item's last recorded gap only if it has at least
                    // two boxes, every box is that item, and the wider spacing still fits;
                    // otherwise the minimum gap is used.
                    if (m >= 2 && uniform && lastReal.TryGetValue(row.Boxes[0].Item, out prev)
                        && sumW + (m - 1) * prev <= usable + 1e-9)
                        row.Gap = prev;
                    else row.Gap = s.GapMm;
                }
            }

            // Dikeyde de kenar payı bırakılır.
            double contentH = rowsList.Sum(r => r.Height) + (rowsList.Count - 1) * s.GapMm;
            double verticalInset = s.EdgeMarginMm;
            // limit is the content height a batch may hold. It stays unbounded when
            // MaxBatchLengthMm is not positive, or when SingleBatchUpToMm is set and the whole
            // content plus both insets fits within it.
            double limit = double.MaxValue;
            // İçerik SingleBatchUpToMm sınırına sığıyorsa bölünmez.
            if (s.MaxBatchLengthMm > 0
                && !(s.SingleBatchUpToMm > 0 && contentH + 2 * verticalInset <= s.SingleBatchUpToMm))
                limit = Math.Max(s.MaxBatchLengthMm, 1) - 2 * verticalInset;
            var chunks = new List<List<RowInfo>>();
            var chunk = new List<RowInfo>();
            double chunkUsed = 0;
            foreach (var row in rowsList)
            {
                double need = row.Height + (chunk.Count == 0 ? 0 : s.GapMm);
                // Rows are packed greedily into batches in order; a row taller than the limit
                // still goes into a batch of its own, because a batch is closed only when it
                // already holds a row.
                if (chunk.Count > 0 && chunkUsed + need > limit + 1e-9)
                {
                    chunks.Add(chunk);
                    chunk = new List<RowInfo>();
                    chunkUsed = 0;
                    need = row.Height;
                }
                chunk.Add(row);
                chunkUsed += need;
            }
            if (chunk.Count > 0) chunks.Add(chunk);

            // Satırlar dilimin üstünden aşağı doğru dizilir (dilim-yerel koordinat).
            foreach (var rows in chunks)
            {
                double rowsH = rows.Sum(r => r.Height) + (rows.Count - 1) * s.GapMm;
                var batch = new LocalBatch { Length = rowsH + 2 * verticalInset, Rows = rows.Count };
                // y is the top of the current row. Rows are laid from the top of the batch
                // downward, starting one inset below it, and each box hangs from that top, so
                // shorter boxes in a row are top-aligned.
                double y = batch.Length - verticalInset;
                foreach (var row in rows)
                {
                    double x = verticalInset;
                    foreach (var box in row.Boxes)
                    {
                        var b = ShapeNestEngine.BoundsOf(items[box.Item].Regions);
                        // c0 and r0 give the centre of the design's bounds. The grid box keeps
                        // that centre after any turn, so Delta is the shift that moves the box's
                        // min corner (the centre minus half of W and H) to (tx, ty).
                        double c0 = b.MinX + b.Width / 2.0, r0 = b.MinY + b.Height / 2.0;
                        double tx = x, ty = y - box.H;
                        batch.Placements.Add(new DtfMultiPlacement
                        {
                            ItemIndex = box.Item, AngleDeg = box.Rotated ? 90 : 0,
                            CenterX = c0, CenterY = r0,
                            DeltaX = tx - (c0 - box.W / 2.0),
                            DeltaY = ty - (r0 - box.H / 2.0),
                            BoxMinX = tx, BoxMinY = ty, BoxWidth = box.W, BoxHeight = box.H
                        });
                        // Boxes are spaced horizontally by the row's own Gap, while rows are
                        // always separated vertically by GapMm.
                        x += box.W + row.Gap;
                    }
                    y -= row.Height + s.GapMm;
                }
                plan.Batches.Add(batch);
            }
            return plan;
        }

        /// <summary>
        /// One grid cell in a row: the item index, whether it is turned 90 degrees, and its width
        /// and height after that turn.
        /// </summary>
        sealed class RowBox
        {
            public int Item; public bool Rotated;
            public double W, H;                                   // ızgara kutu
        }

        /// <summary>
        /// A row being built; Full marks a row closed by overflow, and Gap is the horizontal
        /// spacing chosen for it.
        /// </summary>
        sealed class RowInfo
        {
            public List<RowBox> Boxes = new List<RowBox>();
            public bool Full;
            public double Gap;
            /// <summary>
            /// The height of the tallest box in the row.
            /// </summary>
            public double Height { get { return Boxes.Max(b => b.H); } }
        }

        // ------------------------------------------------------------------
        // GEOMETRİK YUVALAMA
        // ------------------------------------------------------------------
        static Plan PlanNest(IList<DtfMultiItem> items, DtfMultiSettings s,
            Func<bool> cancelled, Action<string> progress)
        {
            // With interleaving on, all items are nested together in shared chunks.
            if (s.Interleave)
                return NestGroup(items, Enumerable.Range(0, items.Count).ToList(), s, cancelled, progress);

            // Karıştırma kapalı: her ürün kendi dilimlerinde ayrı yuvalanır,
            // ürün sırası = yüklenme sırası.
            var all = new Plan();
            for (int i = 0; i < items.Count; i++)
            {
                // Once cancelled, each remaining item with copies is reported unplaced in full
                // without being nested.
                if (cancelled != null && cancelled())
                {
                    if (items[i].Quantity > 0) all.Unplaced[i] = items[i].Quantity;
                    continue;
                }
                // Each item's batches are appended after the previous item's batches, so the items
                // follow their input order along the film.
                var one = NestGroup(items, new List<int> { i }, s, cancelled, progress);
                all.Batches.AddRange(one.Batches);
                foreach (var kv in one.Unplaced) all.Unplaced[kv.Key] = kv.Value;
            }
            return all;
        }

        static Plan NestGroup(IList<DtfMultiItem> items, List<int> members, DtfMultiSettings s,
            Func<bool> cancelled, Action<string> progress)
        {
            var plan = new Plan();
            // remaining is indexed by item and stays zero for items outside members.
            var remaining = new int[items.Count];
            foreach (int i in members) remaining[i] = items[i].Quantity;

            // Dilim boyu alt sınırı: en büyük tasarım kenarı + paylar.
            double minChunk = Math.Min(members.Max(i => { var b = ShapeNestEngine.BoundsOf(items[i].Regions); return Math.Max(b.Width, b.Height); }), s.FilmWidthMm)
                + 2 * s.EdgeMarginMm + s.GapMm;
            double usable = s.FilmWidthMm - 2 * s.EdgeMarginMm;
            // rowPitch estimates the roll length the whole group needs: the total bounding-box
            // area divided by the usable width, plus 10 percent, both margins and one gap.
            double rowPitch = members.Sum(i => { var b = ShapeNestEngine.BoundsOf(items[i].Regions); return items[i].Quantity * b.Width * b.Height; })
                / Math.Max(1.0, usable) * 1.1 + 2 * s.EdgeMarginMm + s.GapMm;
            // The target chunk length is SingleBatchUpToMm when that estimate fits within it,
            // otherwise MaxBatchLengthMm; without a maximum, ChunkLengthMm is used.
            double target = s.MaxBatchLengthMm > 0
                ? (s.SingleBatchUpToMm > 0 && rowPitch <= s.SingleBatchUpToMm ? s.SingleBatchUpToMm : s.MaxBatchLengthMm)
                : s.ChunkLengthMm;
            // minChunk is the largest design side, capped at the film width, plus margins and a
            // gap. Raising target to at least minChunk keeps the later clamp to [minChunk, target]
            // well formed.
            target = Math.Max(target, minChunk);

            int guard = 0;
            // Each pass nests one chunk from what is still left. At most 200 passes run, and any
            // copies left afterwards are reported unplaced.
            while (members.Any(i => remaining[i] > 0) && guard++ < 200)
            {
                if (cancelled != null && cancelled()) break;

                // Kalan adetlerle parçalar.
                var partItem = new List<int>();
                // Only items with copies left become parts; partItem maps each part index back to
                // its item, since the nest result reports PartIndex against this list.
                var parts = new List<NestPart>();
                foreach (int i in members)
                {
                    if (remaining[i] <= 0) continue;
                    var p = new NestPart { Label = items[i].Label, Quantity = remaining[i] };
                    p.Regions.AddRange(items[i].Regions);
                    parts.Add(p);
                    partItem.Add(i);
                }

                // Dilim boyu: kalan alanın kestirimi, [minChunk, target] aralığında.
                double area = 0;
                foreach (var part in parts)
                {
                    var pb = ShapeNestEngine.BoundsOf(part.Regions);
                    area += part.Quantity * pb.Width * pb.Height;
                }
                // The chunk is sized to what is left. For example, 100000 mm² on a usable width of
                // 280 mm, with margin 10 and gap 5, gives 100000 / 280 × 1.1 + 25 ≈ 417.9 mm,
                // which is then clamped.
                double estimate = area / Math.Max(1.0, usable) * 1.1 + 2 * s.EdgeMarginMm + s.GapMm;
                double chunkL = Math.Min(target, Math.Max(minChunk, estimate));

                if (progress != null)
                    progress("Bölüm " + (plan.Batches.Count + 1) + " yuvalanıyor… (" + members.Sum(i => remaining[i]) + " adet kaldı)");

                // The container is a film-wide rectangle of the chunk length. The seed is 1 plus
                // the number of batches so far, and the margin and gap are passed as MarginMm and
                // SpacingMm.
                var res = ShapeNestEngine.Nest(
                    new List<NestRegion> { DtfMultiLayoutEngine.Rectangle(0, 0, s.FilmWidthMm, chunkL) },
                    parts,
                    new NestSettings
                    {
                        CellMm = s.CellMm, SpacingMm = s.GapMm, MarginMm = s.EdgeMarginMm,
                        RotationsDeg = s.RotationsDeg, AllowInside = s.AllowInside,
                        FillToCapacity = false, TimeBudgetMs = s.TimeBudgetMsPerChunk,
                        Seed = 1 + plan.Batches.Count
                    },
                    cancelled, null);

                // If a chunk takes nothing, the loop stops and all remaining copies are reported
                // unplaced at once.
                if (res.Placements.Count == 0)
                {
                    foreach (int i in members) if (remaining[i] > 0) plan.Unplaced[i] = remaining[i];
                    return plan;
                }
                double usedReal = res.Placements.Max(pl => pl.BoxMinY + pl.BoxHeight);
                // The batch is trimmed to the highest placed box plus the edge margin and is never
                // longer than the requested chunk.
                var batch = new LocalBatch { Length = Math.Min(chunkL, usedReal + s.EdgeMarginMm) };
                foreach (var pl in res.Placements)
                {
                    int item = partItem[pl.PartIndex];            // part → üst item
                    remaining[item]--;
                    batch.Placements.Add(new DtfMultiPlacement
                    {
                        ItemIndex = item, AngleDeg = pl.AngleDeg,
                        CenterX = pl.CenterX, CenterY = pl.CenterY,
                        DeltaX = pl.DeltaX, DeltaY = pl.DeltaY,
                        BoxMinX = pl.BoxMinX, BoxMinY = pl.BoxMinY,
                        BoxWidth = pl.BoxWidth, BoxHeight = pl.BoxHeight
                    });
                }
                plan.Batches.Add(batch);
            }

            foreach (int i in members) if (remaining[i] > 0) plan.Unplaced[i] = remaining[i];
            return plan;
        }

        // ------------------------------------------------------------------

        /// <summary>Dilim-yerel koordinatlarda bir dilim.</summary>
        sealed class LocalBatch
        {
            public double Length;                          // dilim boyu
            /// <summary>
            /// Set only by the row planner; nested batches leave it at 0.
            /// </summary>
            public int Rows;
            public List<DtfMultiPlacement> Placements = new List<DtfMultiPlacement>();
        }
        /// <summary>Yerleşim planı: dilimler + yerleşmeyenler.</summary>
        sealed class Plan
        {
            public List<LocalBatch> Batches = new List<LocalBatch>();
            /// <summary>
            /// Maps an item index to the number of its copies that were not placed.
            /// </summary>
            public Dictionary<int, int> Unplaced = new Dictionary<int, int>();
            // toplam folyo uzunluğu (dilim toplamı)
            public double TotalLength { get { return Batches.Sum(b => b.Length); } }
        }

        /// <summary>Eksene hizalı dikdörtgen bölge.</summary>
        internal static NestRegion Rectangle(double minX, double minY, double width, double height)
        {
            var r = new NestRegion();
            // The corners (minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY) form one closed
            // ring, counter-clockwise with Y pointing up.
            r.Rings.Add(new List<NestPoint>
            {
                new NestPoint(minX, minY), new NestPoint(minX + width, minY),
                new NestPoint(minX + width, minY + height), new NestPoint(minX, minY + height)
            });
            return r;
        }
    }
}
