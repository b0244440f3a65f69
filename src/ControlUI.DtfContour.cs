/*
 * Traces the outline of each selected image and replaces the image with a clipped or outlined
 * copy; the file also handles the list of held designs. The click handler first reads its settings
 * from the controls. It then exports each shape to BGRA pixels with ExportShapePixels on the
 * calling thread and runs AlphaContourTracer.Trace on a background task. Next, BuildClippedMaster
 * turns each result into a PowerClip or group inside one command group, and the handler writes a
 * summary. The _dtfContourRunning flag blocks a second run while one is awaiting. The held-list
 * handlers edit _dtfHeld, which is bound to DtfHeldGrid.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace VallaBex.Addin
{
    public partial class ControlUI
    {
        // Düğmeye Tıklayınca Seçili Ögelerin Konturu Ayrılır

        private async void DtfContour_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async, so a second click could arrive while the trace task is
            // awaited; this flag is set before the await and cleared in the outer finally.
            if (_dtfContourRunning)
            {
                return;
            }

            try
            {
                EnsureSelection();

                // The Both option sets clip and keepLine to true. If none of the three result
                // options is checked, both stay false and the image is only grouped with an
                // unstroked path.
                bool clip = DtfResultClip.IsChecked == true || DtfResultBoth.IsChecked == true;
                bool keepLine = DtfResultLine.IsChecked == true || DtfResultBoth.IsChecked == true;

                double tolerance = DtfToleranceSlider.Value;
                double extraMm = ParseNonNegativeDouble(DtfMultiOffset.Text, "Dışa pay");

                // Alpha takes precedence over BgColor, and BgColor over Complementary. Alpha mode
                // passes no background colour. FillHoles is the inverse of the holes checkbox.
                ContourOptions options = new ContourOptions
                {
                    Mode = (DtfContourAlpha.IsChecked == true)
                        ? ContourMode.Alpha
                        : (DtfContourColor.IsChecked == true)
                            ? ContourMode.BgColor
                            : ContourMode.Complementary,
                    TolerancePercent = tolerance,
                    OffsetMm = extraMm,
                    SimplifyMm = DetailToSimplifyMm(DtfDetailSlider.Value),
                    SharpenCorners = DtfContourSharpCorners.IsChecked == true,
                    BackgroundRgb = (DtfContourAlpha.IsChecked == true) ? null : _dtfBackgroundRgb,
                    FillHoles = DtfContourHoles.IsChecked != true,
                };

                Document document = _corelApplication.ActiveDocument;
                // The selection is copied into a list first because ExportShapePixels reselects
                // each shape in turn, which replaces ActiveSelectionRange.
                var shapes = new List<Shape>();
                foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
                {
                    shapes.Add(shape);
                }

                // The flag is set only after EnsureSelection and parsing have passed. If any later
                // step throws, the outer finally still resets it and re-enables the button.
                _dtfContourRunning = true;
                DtfContourButton.IsEnabled = false;
                DtfContourStatusText.Text = "Resimler okunuyor…";

                var pixelSets = new List<PixelSet>();
                // Exports run one by one before the background step. A failure here reaches the
                // outer catch before any shape has been changed.
                foreach (Shape shape in shapes)
                {
                    pixelSets.Add(ExportShapePixels(document, shape));
                }

                DtfContourStatusText.Text = "Kontur çıkarılıyor…";

                var traceErrors = new List<string>();
                // Select keeps the input order, so results[i] matches shapes[i]. A failed trace
                // yields null, which keeps the indexes aligned. The scale arguments are mm per
                // pixel, for example 100 mm over 800 px gives 0.125.
                var results = await System.Threading.Tasks.Task.Run(() => pixelSets
                    .Select(px =>
                    {
                        try
                        {
                            return AlphaContourTracer.Trace(
                                px.Bgra, px.Width, px.Height,
                                px.LeftMm, px.TopMm,
                                px.WidthMm / px.Width, px.HeightMm / px.Height,
                                options);
                        }
                        catch (Exception error)
                        {
                            // Null marks a trace error, which is reported separately from an Empty
                            // result; the matching shape is left alone.
                            traceErrors.Add(error.Message);
                            return null;
                        }
                    })
                    .ToList());

                var outMasters = _corelApplication.CreateShapeRange();
                int okCount = 0;
                int failCount = 0;
                int skipCount = 0;
                var usedModes = new List<string>();

                // All new shapes and deletions share one command group so a single undo reverts
                // the whole run; EndCommandGroup sits in finally so the group is always closed.
                document.BeginCommandGroup("Arka Plan Ayır");
                try
                {
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        ContourResult result = results[i];
                        // Null results are already counted in traceErrors, so only non-null empty
                        // results add to skipCount; in both cases the original stays.
                        if (result == null || result.Empty)
                        {
                            if (result != null) skipCount++;
                            continue;
                        }

                        try
                        {
                            Shape master = BuildClippedMaster(document, shapes[i], result.Rings, clip, keepLine);
                            // The original is deleted only after its replacement exists. If
                            // BuildClippedMaster throws, the original stays and only failCount
                            // rises.
                            shapes[i].Delete();
                            outMasters.Add(master);
                            okCount++;
                            usedModes.Add(result.UsedMode == ContourMode.Alpha ? "alfa" : "arka plan");
                        }
                        catch (Exception)
                        {
                            failCount++;
                        }
                    }

                    if (outMasters.Count > 0)
                    {
                        outMasters.CreateSelection();
                    }
                }
                finally
                {
                    document.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                string message = okCount + " resmin konturu çıkarıldı";
                if (okCount > 0)
                {
                    // Groups the mode labels with their counts, for example alfa, alfa, arka plan
                    // becomes "2 alfa, 1 arka plan".
                    message += " (" + string.Join(", ", usedModes.GroupBy(m => m).Select(g => g.Count() + " " + g.Key)) + ")";
                }
                message += clip && keepLine
                    ? "; kırpıldı ve kesim çizgisi eklendi."
                    : clip
                        ? "; resim kontura göre kırpıldı."
                        : "; kesim çizgisi eklendi.";
                if (skipCount > 0)
                {
                    message += "\n" + skipCount + " resimde kontur bulunamadı (tamamen boş ya da tek renk); dokunulmadı. Zemin türünü değiştirmeyi ya da Gelişmiş ayarlardan hassasiyeti artırmayı deneyin.";
                }
                if (traceErrors.Count > 0)
                {
                    // Distinct merges repeated error texts, while the count still reports every
                    // failed image.
                    message += "\n" + traceErrors.Count + " resimde kontur çıkarılamadı: " + string.Join("; ", traceErrors.Distinct()) + "; dokunulmadı.";
                }
                if (failCount > 0)
                {
                    message += "\n" + failCount + " resimde PowerClip/çizgi oluşturulamadı; dokunulmadı.";
                }

                DtfContourStatusText.Text = message;
            }
            catch (Exception ex)
            {
                // Errors from the selection check, parsing or export end here, as a status line
                // and a warning box.
                DtfContourStatusText.Text = "Ayrılamadı: " + ex.Message;
                CorelHost.Message(ex.Message, "Arka Plan Ayırma", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _dtfContourRunning = false;
                DtfContourButton.IsEnabled = true;
            }
        }

        private PixelSet ExportShapePixels(Document document, Shape shape)
        {
            double widthMm = ToMillimeters(shape.SizeWidth);
            double heightMm = ToMillimeters(shape.SizeHeight);
            // A zero size is rejected here, which also prevents a division by zero in the
            // resolution and mm-per-pixel calculations.
            if (widthMm <= 0 || heightMm <= 0)
            {
                throw new InvalidOperationException("Nesne ölçüsü sıfır.");
            }

            // Resolution is capped at 8 px/mm and at 2400 px on the longer side. A 100×50 mm shape
            // gives 800×400 px; 500×200 mm gives 4.8 px/mm, or 2400×960. Each side is at least 16
            // px, so 1×1 mm becomes 16×16 rather than 8×8. The caller derives the scale from the
            // decoded size, so this rounding does not skew positions.
            double pixelsPerMm = Math.Min(8.0, 2400.0 / Math.Max(widthMm, heightMm));
            int pixelWidth = Math.Max(16, (int)Math.Round(widthMm * pixelsPerMm));
            int pixelHeight = Math.Max(16, (int)Math.Round(heightMm * pixelsPerMm));
            // The top-left corner in document millimetres is kept so that traced pixel coordinates
            // can be placed back over the shape.
            double leftMm = ToMillimeters(shape.LeftX);
            double topMm = ToMillimeters(shape.TopY);

            string exportDirectory = Path.Combine(Path.GetTempPath(), "VallaBex", "ContourScan");
            Directory.CreateDirectory(exportDirectory);
            // A GUID name keeps each export in its own file, so leftover files never collide.
            string exportPath = Path.Combine(exportDirectory, "scan-" + Guid.NewGuid().ToString("N") + ".png");

            try
            {
                // The export uses cdrSelection as its range, so the shape must be the only
                // selected object first.
                shape.CreateSelection();
                object exported = document.ExportBitmap(
                    exportPath,
                    cdrFilter.cdrPNG,
                    cdrExportRange.cdrSelection,
                    cdrImageType.cdrRGBColorImage,
                    pixelWidth,
                    pixelHeight,
                    96,
                    96,
                    cdrAntiAliasingType.cdrNormalAntiAliasing,
                    false,
                    true,
                    true,
                    false,
                    cdrCompressionType.cdrCompressionNone,
                    null,
                    null);
                // When the export call returns an object, its Finish method is called late-bound.
                // The file check below then confirms that a non-empty PNG was written.
                if (exported != null)
                {
                    dynamic finisher = exported;
                    finisher.Finish();
                }

                if (!File.Exists(exportPath) || new FileInfo(exportPath).Length == 0)
                {
                    throw new InvalidOperationException("Görüntü dışa aktarılamadı.");
                }

                // OnLoad reads the whole image into memory during decoding, so the temporary file
                // can be deleted in finally while the pixels are still in use.
                var bitmap = BitmapDecoder.Create(new Uri(exportPath), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // Converting to Bgra32 gives exactly 4 bytes per pixel, which matches the buffer
                // size and the stride of width*4.
                var converted = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                int width = converted.PixelWidth;
                int height = converted.PixelHeight;
                var pixels = new byte[width * height * 4];
                converted.CopyPixels(pixels, width * 4, 0);

                return new PixelSet
                {
                    Bgra = pixels,
                    Width = width,
                    Height = height,
                    LeftMm = leftMm,
                    TopMm = topMm,
                    WidthMm = widthMm,
                    HeightMm = heightMm,
                };
            }
            finally
            {
                try
                {
                    // Deleting the temporary file is best effort; a failure does not mask the
                    // result or the original exception.
                    File.Delete(exportPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Duplicates the source and builds one curve with a closed straight-line subpath per ring,
        /// converting ring points from millimetres. It then either PowerClips the duplicate into
        /// the curve or groups the two, and returns the result.
        /// </summary>
        private Shape BuildClippedMaster(Document document, Shape source, List<List<NestPoint>> rings, bool clip, bool keepLine)
        {
            Shape fill = source.Duplicate(0, 0);
            Shape path = null;

            try
            {
                Curve curve = _corelApplication.CreateCurve(document);
                foreach (List<NestPoint> ring in rings)
                {
                    // Rings with fewer than three points cannot enclose an area and are skipped.
                    if (ring.Count < 3)
                    {
                        continue;
                    }

                    SubPath subPath = curve.CreateSubPath(FromMillimeters(ring[0].X), FromMillimeters(ring[0].Y));
                    for (int i = 1; i < ring.Count; i++)
                    {
                        subPath.AppendLineSegment(FromMillimeters(ring[i].X), FromMillimeters(ring[i].Y), false);
                    }

                    subPath.Closed = true;
                }

                path = document.ActiveLayer.CreateCurve(curve);
                // The path never has a fill. With keepLine it gets a 0.1 mm outline in the
                // CutContour palette colour; otherwise it has no outline.
                path.Fill.ApplyNoFill();
                if (keepLine)
                {
                    EnsureProductionPalettesLoaded();
                    Color cutColor = FindPaletteColor("CutContour");
                    if (cutColor == null)
                    {
                        // A missing CutContour colour throws, and the catch below removes the
                        // duplicate and the path.
                        throw new InvalidOperationException("CutContour spot rengi bulunamadı.");
                    }

                    path.Outline.Color = cutColor;
                    path.Outline.Width = FromMillimeters(0.1);
                }
                else
                {
                    path.Outline.SetNoOutline();
                }

                if (clip)
                {
                    // The duplicate goes inside the path. The PowerClip parent is returned when it
                    // can be read, and the path itself otherwise.
                    fill.AddToPowerClip(path, cdrTriState.cdrFalse);
                    Shape parent = null;
                    try
                    {
                        parent = fill.PowerClipParent;
                    }
                    catch
                    {
                    }

                    return parent ?? path;
                }

                // Without clipping, the duplicate and the path are grouped so they move together
                // as one replacement.
                ShapeRange parts = _corelApplication.CreateShapeRange();
                parts.Add(fill);
                parts.Add(path);
                return parts.Group();
            }
            catch
            {
                // On any failure, the duplicate and any path already created are removed best
                // effort. The exception is then rethrown so the caller counts a failure and keeps
                // the original.
                try
                {
                    fill.Delete();
                }
                catch
                {
                }

                if (path != null)
                {
                    try
                    {
                        path.Delete();
                    }
                    catch
                    {
                    }
                }

                throw;
            }
        }

        private void EnsureDtfHeldBound()
        {
            // The grid is bound to _dtfHeld only once, on the first call.
            if (DtfHeldGrid.ItemsSource == null)
            {
                DtfHeldGrid.ItemsSource = _dtfHeld;
            }
        }

        private void DtfHold_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<Shape> shapes = SelectedDtfShapes();
                if (shapes.Count == 0)
                {
                    throw new InvalidOperationException("Önce listeye eklenecek tasarımları seçin.");
                }

                // A null result means the quantity dialog was dismissed, so nothing is added and
                // no status is written.
                List<DtfQuantityRow> quantities = AskDtfQuantities(shapes, "free", "Listeye Ekle");
                if (quantities == null)
                {
                    return;
                }

                int addedNew = AddQuantityRowsToList(quantities);
                DtfMultiStatusText.Text = quantities.Count + " tasarım listede (" + addedNew + " yeni). Adetleri listeden değiştirebilir, bir dizim düğmesine basabilirsiniz.";
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "DTF Dizim", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RemoveSelectedHeldItems()
        {
            // The selection is copied into a list first, so the removal loop does not iterate the
            // grid's live selection.
            List<DtfHeldItem> selected = DtfHeldGrid.SelectedItems.Cast<DtfHeldItem>().ToList();
            if (selected.Count == 0)
            {
                DtfMultiStatusText.Text = "Silinecek satırı listeden seçin.";
                return;
            }

            // The prompt names the row when only one is selected and gives a count otherwise. It
            // also states that only list rows are removed, not Corel objects.
            MessageBoxResult answer = CorelHost.Message(
                (selected.Count == 1
                    ? "\"" + selected[0].Label + "\" satırı"
                    : selected.Count + " satır") + " listeden silinsin mi? (Corel'deki nesne silinmez.)",
                "Satırı Sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            foreach (DtfHeldItem item in selected)
            {
                _dtfHeld.Remove(item);
            }

            DtfMultiStatusText.Text = _dtfHeld.Count == 0
                ? "Tutulan tasarım yok."
                : _dtfHeld.Count + " tasarım tutuluyor.";
        }

        private void DtfHoldRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelectedHeldItems();
        }

        private void DtfHeldGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // While a multi-layout run is active, grid selection changes are not passed on to the
            // Corel selection.
            if (_dtfMultiRunning)
            {
                return;
            }

            List<Shape> shapes = DtfHeldGrid.SelectedItems.Cast<DtfHeldItem>().Select(h => h.Shape).ToList();
            if (shapes.Count > 0)
            {
                SelectDtfShapes(shapes);
            }
        }

        private void DtfHeldGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
            {
                return;
            }

            // Delete typed inside an editing text box is left to the box, so it edits text rather
            // than removing rows.
            if (e.OriginalSource is System.Windows.Controls.TextBox)
            {
                return;
            }

            e.Handled = true;
            RemoveSelectedHeldItems();
        }

        private void DtfHoldClear_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when rows exist; an empty list is cleared without a
            // prompt.
            if (_dtfHeld.Count > 0 && CorelHost.Message(
                "Listedeki " + _dtfHeld.Count + " satırın hepsi silinsin mi?",
                "Listeyi Temizle",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            _dtfHeld.Clear();
            DtfMultiStatusText.Text = "Tutulan tasarım yok.";
        }

        // --- Yardımcılar ---------------------------

        private static bool ContainsBitmap(Shape shape)
        {
            // Searches groups recursively and returns true at the first bitmap found at any depth.
            // Any exception while reading a shape yields false.
            try
            {
                if (shape.Type == cdrShapeType.cdrBitmapShape)
                {
                    return true;
                }

                if (shape.Type == cdrShapeType.cdrGroupShape)
                {
                    foreach (Shape child in shape.Shapes)
                    {
                        if (ContainsBitmap(child))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        private void SetDtfButtonsEnabled(bool enabled)
        {
            // The chained assignment sets the three layout buttons to the same state.
            DtfMultiArrangeButton.IsEnabled = DtfMultiFrameButton.IsEnabled = DtfMultiSheetsButton.IsEnabled = enabled;
        }
    }
}
