/*
 * Lays out several held designs on one DTF film page in free, frame or sheet mode, taken from the
 * clicked button's Tag. If the held list is empty it is first filled from the current selection
 * with a quantity prompt; then inputs are validated and each design's outline or bounding box is
 * read on the UI thread. Packing runs on a worker thread through DtfMultiLayoutEngine.Layout.
 * Inside one command group the result is materialized as duplicated copies plus frame or sheet
 * outlines, the originals are deleted and the page is resized. A run snapshot is stored for undo,
 * and _dtfMultiRunning with the disabled buttons blocks overlapping runs until the final block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using Microsoft.Win32;


namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        // ------------------------------------------------------------------
        // DTF — Çok Tasarım Dizim
        // ------------------------------------------------------------------

        private async void DtfArrange_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so a second click during the await below would start a
            // parallel run; this flag turns it away.
            if (this._dtfMultiRunning) return;
            string mode = (sender as FrameworkElement)?.Tag as string ?? "free";
            try
            {
                // Commits a quantity still being edited in the grid so the typed value is used
                // instead of the old one.
                DtfHeldGrid.CommitEdit(DataGridEditingUnit.Row, true);

                // List empty → seed it from the selection first (with a
                // quantity prompt).
                if (this._dtfHeld.Count == 0)
                {
                    List<Shape> selected = SelectedDtfShapes();
                    if (selected.Count == 0)
                        throw new InvalidOperationException("Önce dizilecek nesneleri seçin (ya da Listeye Ekle ile listeye alın).");
                    List<DtfQuantityRow> answers = AskDtfQuantities(selected, mode, mode == "free" ? "Firesiz Diz" : mode == "frame" ? "Kesim Çizgisi ile Diz" : "Tabakalayarak Diz");
                    // Null means the quantity dialog was cancelled; the finally block still runs
                    // and only re-enables the buttons.
                    if (answers == null) return;
                    AddQuantityRowsToList(answers);
                }

                if (this._corelApplication == null || this._corelApplication.Documents.Count == 0)
                    throw new InvalidOperationException("Açık bir belge yok.");
                foreach (DtfHeldItem item in _dtfHeld)
                {
                    // Reading SizeWidth works as a liveness probe: the COM call throws when the
                    // shape has been deleted from the document since it was listed.
                    try { _ = item.Shape.SizeWidth; }
                    catch { throw new InvalidOperationException("\"" + item.Label + "\" belgede artık yok. Satırı silip nesneyi yeniden ekleyin."); }
                    // Zero is allowed here and such rows are only dropped further down; negative
                    // values stop the run.
                    if (item.Quantity < 0) throw new InvalidOperationException("\"" + item.Label + "\" için adet geçersiz.");
                }
                if (_dtfHeld.All(h => h.Quantity == 0))
                    throw new InvalidOperationException("En az bir tasarımın adedi 1 veya daha büyük olmalıdır.");

                double filmWidth = ParsePositiveDouble(this.DtfFilmWidthText.Text, "Folyo eni");
                double gap = ParseNonNegativeDouble(this.DtfGapText.Text, "Aralık");
                // Only free mode lets the user set the edge margin; frame and sheet use the fixed
                // cut margin.
                double margin = mode == "free"
                    ? ParseNonNegativeDouble(this.DtfMultiMargin.Text, "Kenar payı")
                    : DtfCutMarginMm;
                bool nest = this.DtfMultiNestCheck.IsChecked.GetValueOrDefault();
                bool rotate = this.DtfMultiRotateCheck.IsChecked.GetValueOrDefault();
                bool interleave = this.DtfMultiInterleaveCheck.IsChecked.GetValueOrDefault();
                double rotStep = rotate ? ParsePositiveDouble(this.DtfMultiRotateStep.Text, "Döndürme adımı") : 0d;
                // Limits the angle count to 48: a 7.5° step gives exactly 48 and passes, a 5° step
                // gives 72 and is rejected, and any step above 180° is rejected too.
                if (rotate && (rotStep > 180d || 360d / rotStep > 48d))
                    throw new InvalidOperationException("Döndürme adımı 180° ile 7,5° arasında olmalıdır (en çok 48 açı).");
                // 0° is always tried. The loop stops just short of 360° so a full turn never
                // duplicates 0°; a 90° step yields 0, 90, 180, 270.
                List<double> rotations = new List<double> { 0d };
                if (rotate)
                    for (double a = rotStep; a < 360d - 1e-6; a += rotStep) rotations.Add(Math.Round(a, 4));
                // Sheet mode runs two sheets side by side, so geometry happens in
                // single-sheet coordinates and the copies are moved to the odd
                // column afterwards.
                double layoutWidth = mode == "sheet" ? filmWidth / 2d : filmWidth;
                // Both edge margins must fit with room to spare, e.g. a 600 mm film in sheet mode
                // gives 300 mm per sheet, which must exceed twice the margin.
                if (layoutWidth <= 2 * margin)
                    throw new InvalidOperationException(mode == "sheet"
                        ? "Tabaka eni, 10 mm kenar payları için yetersiz."
                        : "Folyo eni kenar paylarından büyük olmalıdır.");

                Document document = this._corelApplication.ActiveDocument;
                // Zero-quantity rows are dropped here, so indices in held, items and geometry line
                // up and placement.ItemIndex can index held directly.
                List<DtfHeldItem> held = this._dtfHeld.Where(h => h.Quantity > 0).ToList();
                this._dtfMultiRunning = true;
                SetDtfButtonsEnabled(false);
                this.DtfMultiStatusText.Text = "Tasarımlar okunuyor…";

                // 1) Read geometry on the UI thread while the design still exists.
                List<DtfMultiItem> items = new List<DtfMultiItem>();
                List<string> geometry = new List<string>();
                for (int i = 0; i < held.Count; i++)
                {
                    DtfHeldItem h = held[i];
                    DtfMultiItem item = new DtfMultiItem { Label = h.Label, Quantity = h.Quantity };
                    // Records which geometry was used for each design; "kutu" marks a bounding-box
                    // fallback and is reported in the status text.
                    string usedGeometry = "kutu";
                    if (nest)
                    {
                        NestCandidate candidate = DescribeNestShape(h.Shape, i + 1);
                        // Vector regions are used when the design has a cut line or contains no
                        // bitmap; a bitmap without a cut line falls through to the bounding box.
                        bool useVector = candidate.HasCut || !ContainsBitmap(h.Shape);
                        if (useVector)
                        {
                            NestDebugShape debugUnused;
                            // The 0.5 tolerance matches CellMm in the settings below.
                            List<NestRegion> regions = ExtractNestRegions(candidate, 0.5, out debugUnused);
                            if (regions.Count > 0)
                            {
                                item.Regions.AddRange(regions);
                                usedGeometry = candidate.HasCut ? "kesim çizgisi" : "şekil";
                            }
                        }
                    }
                    // Fallback when nesting is off or no region was extracted: a rectangle built
                    // from the shape's bounds converted to millimetres.
                    if (item.Regions.Count == 0)
                        item.Regions.Add(DtfMultiLayoutEngine.Rectangle(
                            ToMillimeters(h.Shape.LeftX), ToMillimeters(h.Shape.BottomY),
                            ToMillimeters(h.Shape.SizeWidth), ToMillimeters(h.Shape.SizeHeight)));
                    items.Add(item);
                    geometry.Add(usedGeometry);
                }

                // 2) Pack on a worker thread.
                DtfMultiSettings settings = new DtfMultiSettings
                {
                    FilmWidthMm = layoutWidth,
                    GapMm = gap,
                    EdgeMarginMm = margin,
                    Nest = nest,
                    Interleave = interleave,
                    RotationsDeg = rotations.ToArray(),
                    CellMm = 0.5,
                    TimeBudgetMsPerChunk = 1500,
                    MaxBatchLengthMm = mode == "frame" ? DtfFrameMaxMm : mode == "sheet" ? DtfSheetMaxMm : 0d,
                    SingleBatchUpToMm = mode == "frame" ? DtfFrameSingleMm : 0d,
                };
                this.DtfMultiStatusText.Text = nest ? "Yuvalanıyor…" : "Dizim hesaplanıyor…";
                // Progress arrives from the worker thread, so it is marshalled to the UI
                // dispatcher; the running check stops late messages from overwriting the final
                // status.
                Action<string> progress = text => this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (this._dtfMultiRunning) this.DtfMultiStatusText.Text = text;
                }));
                // The worker receives only the plain geometry read above, not the shapes
                // themselves.
                DtfMultiResult result = await Task.Run(() => DtfMultiLayoutEngine.Layout(items, settings, null, progress));

                if (result.Placements.Count == 0)
                    throw new InvalidOperationException("Hiçbir tasarım folyoya sığmadı. Folyo enini, kenar payını ve tasarım ölçülerini kontrol edin.");
                // A sheet band taller than the maximum sheet height, with 0.5 mm tolerance, means
                // a single design cannot fit on one sheet.
                if (mode == "sheet" && result.Batches.Any(b => b.LengthMm > DtfSheetMaxMm + 0.5))
                    throw new InvalidOperationException("Tek etiket 35 cm tabaka yüksekliğine sığmıyor.");

                // 3) Materialize: duplicate the originals once per copy.
                this.DtfMultiStatusText.Text = "Kopyalar yerleştiriliyor…";
                bool useSymbols = this.DtfUseSymbolsCheck.IsChecked.GetValueOrDefault();
                // Captured before the originals are deleted below, and stored in the run snapshot
                // once the layout succeeds.
                List<DtfSnapItem> snapshot = CaptureDtfSnapshot(held);

                int groupStaticId = 0;
                ShapeRange created = this._corelApplication.CreateShapeRange();
                List<Shape> sources = new List<Shape>();
                double pageLength = result.LengthMm;

                // Everything up to EndCommandGroup forms one undo step, so a single Ctrl+Z reverts
                // copies, outlines, deletions and the page size.
                document.BeginCommandGroup(mode == "free" ? "DTF Firesiz Diz" : mode == "frame" ? "DTF Kesim Çizgisi ile Diz" : "DTF Tabakalayarak Diz");
                try
                {
                    Dictionary<int, Shape> itemSource = new Dictionary<int, Shape>();
                    // Resolves the source shape for an item once and caches it; with symbols
                    // enabled the first use converts it to a symbol named with a timestamp and the
                    // index, keeping the original shape if conversion returns null. Each resolved
                    // source is recorded for deletion later.
                    Func<int, Shape> sourceOf = index =>
                    {
                        Shape cached;
                        if (itemSource.TryGetValue(index, out cached)) return cached;
                        Shape shape = held[index].Shape;
                        if (useSymbols && shape.Type != cdrShapeType.cdrSymbolShape)
                        {
                            Shape symbol = shape.ConvertToSymbol("DTF_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + "_" + index.ToString());
                            if (symbol != null) shape = symbol;
                        }
                        itemSource[index] = shape;
                        sources.Add(shape);
                        return shape;
                    };

                    // Sheet mode: two slots (pairs) side by side, each pair as
                    // tall as its taller slot.
                    List<double[]> slotOffsets = new List<double[]>();
                    if (mode == "sheet")
                    {
                        // Slots come in pairs, so an odd batch count is rounded up: 3 batches give
                        // 4 slots, the last one empty.
                        int slotCount = result.Batches.Count + (result.Batches.Count % 2);
                        List<double> slotLengths = new List<double>();
                        for (int s = 0; s < slotCount; s++)
                            slotLengths.Add(Math.Max(DtfSheetMinMm, s < result.Batches.Count ? result.Batches[s].LengthMm : DtfSheetMinMm));
                        List<double> pairLengths = new List<double>();
                        for (int p = 0; p < slotCount / 2; p++)
                            pairLengths.Add(Math.Max(slotLengths[2 * p], slotLengths[2 * p + 1]));
                        pageLength = pairLengths.Sum();
                        // y walks down from the top of the page; when a new pair starts it drops
                        // by the previous pair's height.
                        double y = pageLength;
                        for (int s = 0; s < slotCount; s++)
                        {
                            int pair = s / 2;
                            int column = s % 2;
                            if (column == 0 && pair > 0) y -= pairLengths[pair - 1];
                            double boxLength = s < result.Batches.Count ? result.Batches[s].LengthMm : 0d;
                            double bottom = s < result.Batches.Count ? result.Batches[s].BottomMm : 0d;
                            // Slot entries are x shift, y shift, slot bottom, slot height. The y
                            // shift puts the top of the batch's box at the slot top: pairs of 300
                            // and 250 give a 550 mm page, and batch 0 with length 200 and bottom 0
                            // is shifted up 350, spanning 350 to 550 above a slot bottom of 250.
                            slotOffsets.Add(new[] { column * layoutWidth, y - boxLength - bottom, y - slotLengths[s], slotLengths[s] });
                        }
                    }

                    foreach (DtfMultiPlacement placement in result.Placements)
                    {
                        // Each copy is duplicated in place, rotated about its placement centre in
                        // document units, then moved by the placement delta plus any slot shift.
                        Shape copy = sourceOf(placement.ItemIndex).Duplicate(0d, 0d);
                        if (Math.Abs(placement.AngleDeg) > 1e-9)
                            copy.RotateEx(placement.AngleDeg, FromMillimeters(placement.CenterX), FromMillimeters(placement.CenterY));
                        double slotShiftX = 0d;
                        double slotShiftY = 0d;
                        if (mode == "sheet")
                        {
                            // Slots are built in batch order, so the batch index selects the
                            // matching slot.
                            double[] slot = slotOffsets[placement.BatchIndex];
                            slotShiftX = slot[0];
                            slotShiftY = slot[1];
                        }
                        copy.Move(FromMillimeters(placement.DeltaX + slotShiftX), FromMillimeters(placement.DeltaY + slotShiftY));
                        created.Add(copy);
                    }

                    if (mode == "frame" || mode == "sheet")
                    {
                        EnsureProductionPalettesLoaded();
                        Color guide = this._corelApplication.CreateRGBColor(0, 0, 0);
                        // The CutContour spot colour is needed only in sheet mode and its absence
                        // aborts the run.
                        Color cutRed = mode == "sheet" ? FindPaletteColor("CutContour") : null;
                        if (mode == "sheet" && cutRed == null)
                            throw new InvalidOperationException("Roland VersaWorks paletinde CutContour spot rengi bulunamadı.");
                        // Frame mode draws one full-film-width outline per batch; sheet mode draws
                        // one per slot, including an empty padding slot.
                        int outlineCount = mode == "frame" ? result.Batches.Count : slotOffsets.Count;
                        for (int i = 0; i < outlineCount; i++)
                        {
                            double left = 0d, bottom, width = layoutWidth, height;
                            if (mode == "frame")
                            {
                                bottom = result.Batches[i].BottomMm;
                                height = result.Batches[i].LengthMm;
                                width = filmWidth;
                            }
                            else
                            {
                                left = slotOffsets[i][0];
                                bottom = slotOffsets[i][2];
                                height = slotOffsets[i][3];
                            }
                            Shape rect = document.ActiveLayer.CreateRectangle2(
                                FromMillimeters(left), FromMillimeters(bottom),
                                FromMillimeters(width), FromMillimeters(height),
                                0, 0, 0, 0);
                            rect.Fill.ApplyNoFill();
                            rect.Outline.Color = guide;
                            rect.Outline.Width = FromMillimeters(0.4);
                            created.Add(rect);
                            // The corner marks join the same range, so they end up in the final
                            // group.
                            created.AddRange(CreateCutCornerMarks(document.ActiveLayer, rect));

                            // Sheet mode: CutContour box around the placements
                            // of each band.
                            if (mode == "sheet" && i < result.Batches.Count)
                            {
                                List<DtfMultiPlacement> bandPlacements = result.Placements.Where(p => p.BatchIndex == i).ToList();
                                if (bandPlacements.Count > 0)
                                {
                                    // The cut box is the union of the band's placement boxes,
                                    // padded by half the gap and clamped to stay 5 mm inside the
                                    // slot outline on every side.
                                    double gapMm = gap / 2d;
                                    double unionLeft = Math.Max(left + 5d, slotOffsets[i][0] + bandPlacements.Min(p => p.BoxMinX) - gapMm);
                                    double unionRight = Math.Min(left + width - 5d, slotOffsets[i][0] + bandPlacements.Max(p => p.BoxMinX + p.BoxWidth) + gapMm);
                                    double unionBottom = Math.Max(bottom + 5d, slotOffsets[i][1] + bandPlacements.Min(p => p.BoxMinY) - gapMm);
                                    double unionTop = Math.Min(bottom + height - 5d, slotOffsets[i][1] + bandPlacements.Max(p => p.BoxMinY + p.BoxHeight) + gapMm);
                                    Shape cutBox = document.ActiveLayer.CreateRectangle2(
                                        FromMillimeters(unionLeft), FromMillimeters(unionBottom),
                                        FromMillimeters(unionRight - unionLeft), FromMillimeters(unionTop - unionBottom),
                                        0, 0, 0, 0);
                                    cutBox.Name = "DTF CutContour";
                                    cutBox.Fill.ApplyNoFill();
                                    // Each cut box gets its own copy of the palette colour object.
                                    cutBox.Outline.Color = cutRed.GetCopy();
                                    cutBox.Outline.Width = FromMillimeters(0.1);
                                    cutBox.OverprintOutline = true;
                                    created.Add(cutBox);
                                }
                            }
                        }
                    }

                    // Remove the source copies so only the finished layout exists.
                    foreach (Shape source in sources.Distinct())
                    {
                        try { source.Delete(); } catch { }
                    }
                    foreach (DtfHeldItem h in held)
                    {
                        try { h.Shape.Delete(); } catch { }
                    }

                    // The page spans the full film width, both sheet columns included, and the
                    // computed length.
                    document.ActivePage.SetSize(FromMillimeters(filmWidth), FromMillimeters(pageLength));
                    // Grouping needs more than one shape; with a single shape it is taken from the
                    // 1-based Shapes collection instead.
                    Shape group = created.Count > 1 ? created.Group() : created.Shapes[1];
                    try { group.Name = mode == "free" ? "DTF Dizim" : mode == "frame" ? "DTF Kesim Çizgili Dizim" : "DTF Tabakalı Dizim"; } catch { }
                    group.SetPositionEx(cdrReferencePoint.cdrCenter, document.ActivePage.CenterX, document.ActivePage.CenterY);
                    group.CreateSelection();
                    // The group's static id lets the later undo handling find this layout again.
                    groupStaticId = SafeStaticId(group);
                }
                finally
                {
                    // Runs even when materializing fails, so the document is never left with an
                    // open command group.
                    document.EndCommandGroup();
                    this._corelApplication.Refresh();
                }

                this._dtfRun = new DtfRunSnapshot { GroupStaticId = groupStaticId, DocumentKey = DtfDocumentKey(document), Items = snapshot, Undone = false };
                // Held rows are cleared only after success; a failure earlier keeps the list for
                // another try.
                this._dtfHeld.Clear();

                // Uses the same even rounding as the slot layout, so the count matches the
                // outlines drawn.
                int slotCountOut = mode == "sheet" ? result.Batches.Count + (result.Batches.Count % 2) : result.Batches.Count;
                string status = items.Count + " tasarım, " + result.Placements.Count + " adet yerleşti • sayfa "
                    + filmWidth.ToString("0.##", CultureInfo.CurrentCulture) + " × " + pageLength.ToString("0.#", CultureInfo.CurrentCulture)
                    + " mm (" + (pageLength / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " mt)";
                if (mode == "frame") status += " • " + result.Batches.Count + " çerçeve";
                if (mode == "sheet") status += " • " + slotCountOut + " tabaka (" + (slotCountOut / 2) + " bant)";
                if (nest && result.UsedRowFallback) status += "\nSınır kutusu satır düzeni yuvalamadan kısa çıktığı için o kullanıldı.";
                // The indexed Where pairs each held row with its geometry entry, relying on the
                // aligned indices built earlier.
                if (nest && geometry.Contains("kutu")) status += "\nKutu kullanılan: " + string.Join(", ", held.Where((h, i) => geometry[i] == "kutu").Select(h => h.Label)) + " (sıkı yuvalama için önce Seçim sekmesinde Arka Planı Ayır ile kontur çıkarın).";
                if (result.Unplaced.Count > 0)
                    status += "\nSığmayan: " + string.Join("; ", result.Unplaced.Select(kv => items[kv.Key].Label + " ×" + kv.Value));
                status += "\nÖzgün nesneler silindi; Ctrl+Z ile geri alırsanız liste de geri gelir.";
                this.DtfMultiStatusText.Text = status;
            }
            catch (Exception ex)
            {
                // Any failure, including validation errors, is shown both in the status line and
                // in a warning box.
                this.DtfMultiStatusText.Text = "Dizim yapılamadı: " + ex.Message;
                CorelHost.Message(ex.Message, "DTF Dizim", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            }
            finally
            {
                // Runs on every path, including the early return after a cancelled dialog, so the
                // buttons always come back.
                this._dtfMultiRunning = false;
                SetDtfButtonsEnabled(true);
            }
        }
    }
}
