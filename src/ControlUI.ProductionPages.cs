/*
 * Builds production artwork in CorelDRAW from the current selection. It can make a new page
 * holding the cut lines or the casting shapes, draw a CMYK swatch chart, and measure a label's cut
 * size in millimetres. For a production page, the selection is copied into its own range and its
 * bounds are read. Shapes are duplicated on the original page, then moved onto a page inserted
 * after it and centred there. In casting mode, all shapes on that page are deleted except cut and
 * thin black lines. The CutContour spot name links the parts: AddCutContourShapes, the casting
 * filter and GetLabelCutSizeMm each key on it, and results are reported through ToolsStatusText or
 * a warning box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Corel.Interop.VGCore;
using Page = Corel.Interop.VGCore.Page;
using ShapeRange = Corel.Interop.VGCore.ShapeRange;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private Shape BleedPowerClipContainer(Shape container, double offset, Corel.Interop.VGCore.Color cutContour)
        {
            // The curve is read before anything changes so the outline-only front shape can be
            // rebuilt from it after the container is deleted at the end.
            Curve originalCurve = container.DisplayCurve;
            // The bleed shape is created with a black CMYK fill, which CopyFillLikeCopyProperties
            // may then replace with the container's look; it has no outline, so it only adds
            // colour around the edge.
            Shape behindBleed = CreateBleedContourShape(container, offset, _corelApplication.CreateCMYKColor(0, 0, 0, 100));
            CopyFillLikeCopyProperties(behindBleed, container);
            behindBleed.Outline.SetNoOutline();
            // Extracting moves the clipped contents out of the container; they are placed inside
            // the bleed shape only when there are any, otherwise the bleed shape keeps just its
            // own fill.
            ShapeRange children = container.PowerClip.ExtractShapes();
            if (children.Count > 0)
            {
                children.AddToPowerClip(behindBleed, cdrTriState.cdrFalse);
            }

            Shape front = container.Layer.CreateCurve(originalCurve);
            // A failed outline copy is ignored because the cut contour outline applied two lines
            // later sets the visible stroke anyway.
            try { front.Outline.CopyAssign(container.Outline); } catch { }
            front.Fill.ApplyNoFill();
            ApplyCutContourOutline(front, cutContour);
            // Both stacking moves use the container as the reference, so they must happen before
            // it is deleted; the bleed ends up behind and the cut line in front at the container's
            // old place in the order.
            behindBleed.OrderBackOf(container);
            front.OrderFrontOf(container);
            container.Delete();
            ShapeRange result = _corelApplication.CreateShapeRange();
            result.Add(behindBleed);
            result.Add(front);
            // The group of bleed backing and front cut line replaces the original container for
            // the caller.
            return result.Group();
        }

        /// <summary>
        /// Cut page and casting page share one routine; the boolean picks the mode.
        /// </summary>
        private void ToolCreateCutPage_Click(object sender, RoutedEventArgs e)
        {
            CreateProductionPage(false);
        }

        private void ToolPrepareCasting_Click(object sender, RoutedEventArgs e)
        {
            CreateProductionPage(true);
        }

        private void CreateProductionPage(bool casting)
        {
            try
            {
                EnsureSelection();
                Document document = _corelApplication.ActiveDocument;
                Page originalPage = _corelApplication.ActivePage;
                // The active selection is copied into a separate range so later CreateSelection
                // calls on the new page do not change the shapes being worked on.
                ShapeRange selection = _corelApplication.CreateShapeRange();
                selection.AddRange(_corelApplication.ActiveSelectionRange);
                // Bounds are read in document units before anything moves; they set the page size,
                // the cut-page shift and the frame rectangle.
                double printableLeft = selection.LeftX;
                double printableTop = selection.TopY;
                double printableRight = selection.RightX;
                double printableBottom = selection.BottomY;
                double printableWidth = selection.SizeWidth;
                double printableHeight = selection.SizeHeight;

                ShapeRange cutContours = _corelApplication.CreateShapeRange();
                foreach (Shape shape in selection.Shapes)
                {
                    AddCutContourShapes(shape, cutContours);
                }

                // Both modes stop here when no cut contour is found, even casting, which later
                // copies the whole selection rather than only the contours.
                if (cutContours.Count == 0)
                {
                    throw new InvalidOperationException("Seçimde CutContour çizgisi bulunamadı.");
                }

                // Only casting asks about rotation; Cancel leaves without changes, and the cut
                // page is never rotated.
                bool rotate90 = false;
                if (casting)
                {
                    MessageBoxResult result = CorelHost.Message("Döküm sayfası 90° döndürülsün mü?", "Döküme Hazırla", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.None);
                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                    rotate90 = result == MessageBoxResult.Yes;
                }

                // Rotation swaps the page sides, so a 100 x 50 selection gives a 50 x 100 casting
                // page.
                double width = printableWidth;
                double height = printableHeight;
                if (rotate90)
                {
                    double swap = width;
                    width = height;
                    height = swap;
                }

                // The cut page gets a 5 mm margin on every side, converted to document units; a
                // 100 x 50 mm selection gives a 110 x 60 mm page, while casting pages fit the
                // selection exactly.
                double margin = casting ? 0.0 : _corelApplication.ConvertUnits(5.0, cdrUnit.cdrMillimeter, document.Unit);
                string suffix = casting ? "Dokum" : "Kesim";
                // Names are numbered from 1 upward until unused, so page "A" gives "A_Kesim_1", or
                // "A_Kesim_2" if the first already exists in any letter case.
                string baseName = originalPage.Name + "_" + suffix;
                int suffixIndex = 1;
                while (PageNameExists(document, baseName + "_" + suffixIndex))
                {
                    suffixIndex++;
                }

                // Duplicates are made in place on the original page before the new page exists;
                // casting copies the whole selection, the cut page only the contour shapes.
                List<Shape> sourceShapes = new List<Shape>();
                foreach (Shape item in (casting ? selection : cutContours).Shapes)
                {
                    sourceShapes.Add(item.Duplicate(0, 0));
                }

                // One page is inserted after the original page, and activated so ActiveLayer and
                // selection calls below act on it.
                Page page = document.InsertPages(1, false, originalPage.Index);
                page.Name = baseName + "_" + suffixIndex;
                page.Activate();
                page.SetSize(width + margin * 2, height + margin * 2);
                ShapeRange moved = _corelApplication.CreateShapeRange();
                foreach (Shape item in sourceShapes)
                {
                    item.MoveToLayer(page.ActiveLayer);
                    moved.Add(item);
                }

                // Rotation is done before positioning, so the centring below uses the rotated
                // bounds.
                if (rotate90)
                {
                    moved.Rotate(-90);
                }
                // The cut page moves the contours by the print area's offset so they stay aligned with its frame.
                if (casting) moved.SetPositionEx(cdrReferencePoint.cdrCenter, page.CenterX, page.CenterY);
                else foreach (Shape item in sourceShapes) item.Move(page.CenterX - (printableLeft + printableRight) / 2, page.CenterY - (printableTop + printableBottom) / 2);
                // Shapes are selected here once they have been placed on the new page.
                moved.CreateSelection();

                // Casting ungroups everything, then keeps any shape on the layer whose colours
                // include CutContour or whose black outline is 0.4 mm or 0.2 mm wide; every other
                // shape on the layer is selected and deleted.
                if (casting)
                {
                    moved.CreateSelection();
                    moved.UngroupAll();
                    ShapeRange printShapes = page.ActiveLayer.Shapes.FindShapes(null, cdrShapeType.cdrNoShape, true, "@colors.find('CutContour') or ((@outline.width = {0.4 mm} or @outline.width = {0.2 mm}) and (@outline.color = 'Black'))");
                    page.ActiveLayer.Shapes.All().CreateSelection();
                    printShapes.RemoveFromSelection();
                    // Deletion runs only when something besides the kept shapes was selected.
                    if (_corelApplication.ActiveSelectionRange.Count > 0)
                    {
                        document.Selection().Delete();
                    }
                    printShapes.CreateSelection();
                    // The range is replaced by the kept shapes so the status message counts them.
                    moved = printShapes;
                }
                else
                {
                    // The frame has the original print-area size and is centred on the page, so on
                    // the cut page it sits inside the 5 mm margin, aligned with the shifted
                    // contours; it is included in the reported count.
                    Shape cutRectangle = page.ActiveLayer.CreateRectangle(printableLeft, printableTop, printableRight, printableBottom);
                    cutRectangle.CenterX = page.CenterX;
                    cutRectangle.CenterY = page.CenterY;
                    moved.Add(cutRectangle);
                    moved.CreateSelection();
                }

                ToolsStatusText.Text = page.Name + " sayfası " + moved.Count + " kesim nesnesiyle oluşturuldu.";
            }
            catch (Exception ex)
            {
                // The warning title follows the mode.
                CorelHost.Message(ex.Message, casting ? "Döküme Hazırla" : "CutContour Sayfası", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            }
        }

        private static bool PageNameExists(Document document, string name)
        {
            foreach (Page page in document.Pages)
            {
                // Comparison ignores case, so "A_Kesim_1" and "a_kesim_1" are the same name for
                // numbering.
                if (string.Equals(page.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private void ToolDrawCmykPalette_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Document doc = _corelApplication.ActiveDocument;
                if (doc == null)
                {
                    throw new InvalidOperationException("Önce açık bir belge oluşturun.");
                }

                // A single selected shape acts as a seed: its size converted to millimetres, its
                // uniform fill converted to CMYK in the document's colour context, and its
                // top-left corner set the start; otherwise sizes and start values are asked for.
                Shape seed = doc.SelectionRange.Count == 1 ? doc.SelectionRange.Shapes.First : null;
                double width = 10.0;
                double height = 10.0;
                int[] startCmyk = new int[4];
                if (seed != null)
                {
                    width = _corelApplication.ConvertUnits(seed.SizeWidth, doc.Unit, cdrUnit.cdrMillimeter);
                    height = _corelApplication.ConvertUnits(seed.SizeHeight, doc.Unit, cdrUnit.cdrMillimeter);
                    if (seed.Fill.Type != cdrFillType.cdrUniformFill)
                    {
                        throw new InvalidOperationException("Seçili nesne tek renk dolgulu olmalıdır.");
                    }
                    Corel.Interop.VGCore.Color color = seed.Fill.UniformColor.GetCopy();
                    color.ConvertTo(cdrColorType.cdrColorCMYK, doc.ColorContext, doc.ColorContext);
                    startCmyk = new[] { color.CMYKCyan, color.CMYKMagenta, color.CMYKYellow, color.CMYKBlack };
                }
                else
                {
                    // Cancelling any prompt or giving a size of zero or less ends silently without
                    // drawing.
                    if (!PromptNumber("CMYK Renk Kartelası", "Dikdörtgen genişliği (mm)", "10", out width) || width <= 0) return;
                    if (!PromptNumber("CMYK Renk Kartelası", "Dikdörtgen yüksekliği (mm)", "10", out height) || height <= 0) return;
                    string rawStart;
                    if (!PromptText("CMYK Renk Kartelası", "Başlangıç CMYK değerleri (C,M,Y,K)", "0,0,0,0", out rawStart)) return;
                    startCmyk = ParseCmyk(rawStart);
                }

                double gap;
                double rows;
                double columns;
                if (!PromptNumber("CMYK Renk Kartelası", "Kutular arası boşluk (mm)", "0", out gap)) return;
                // Column and row counts are read as numbers and truncated to integers below.
                if (!PromptNumber("CMYK Renk Kartelası", "Yatay kutu adedi", "40", out columns) || !PromptNumber("CMYK Renk Kartelası", "Dikey kutu adedi", "20", out rows)) return;
                string rawStep;
                if (!PromptText("CMYK Renk Kartelası", "CMYK artış değerleri (C,M,Y,K veya tek değer)", "5,5,5,5", out rawStep)) return;
                int[] step = ParseCmyk(rawStep);
                bool printValues = CorelHost.Message("Kutuların içine CMYK değerleri yazdırılsın mı?", "CMYK Renk Kartelası", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes;

                // Counts are limited to 1 through 100 each; the defaults 40 and 20 give 800
                // swatches.
                int maxColumns = Math.Max(1, Math.Min(100, (int)columns));
                int maxRows = Math.Max(1, Math.Min(100, (int)rows));
                int product = maxColumns * maxRows;
                // Only channels with a positive step vary; a zero or negative step keeps that
                // channel at its start value.
                bool[] enabled = step.Select(value => value > 0).ToArray();
                int enabledCount = enabled.Count(value => value);
                if (enabledCount == 0)
                {
                    throw new InvalidOperationException("En az bir CMYK artış değeri sıfırdan büyük olmalıdır.");
                }

                // The swatch total is spread over the varying channels; with 800 and four
                // channels, floor(800^0.25) = 5 gives 5,5,5,5 = 625, so the loop raises C to 6
                // (750) and M to 6 (900) and stops at 6,6,5,5.
                int baseCount = Math.Max(1, (int)Math.Floor(Math.Pow(product, 1.0 / enabledCount)));
                int[] dimensions = enabled.Select(value => value ? baseCount : 1).ToArray();
                // The loop increases the varying channels one at a time, in C, M, Y, K order, and
                // stops as soon as the product reaches the swatch total.
                while (dimensions.Aggregate(1, (current, value) => current * value) < product)
                {
                    for (int i = 0; i < 4 && dimensions.Aggregate(1, (current, value) => current * value) < product; i++)
                    {
                        if (enabled[i])
                        {
                            dimensions[i] += 1;
                        }
                    }
                }

                double toDoc = _corelApplication.ConvertUnits(1, cdrUnit.cdrMillimeter, doc.Unit);
                double swatchWidth = width * toDoc;
                double swatchHeight = height * toDoc;
                double cardGap = gap * toDoc;
                double startX = seed == null ? 0 : seed.LeftX;
                double startY = seed == null ? 0 : seed.TopY;
                // A card holds dimensions[0] swatches across (C) and dimensions[1] down (M), with
                // gaps only between swatches; 6 swatches of 10 mm with no gap make a 60 mm card.
                double cardPitchX = dimensions[0] * swatchWidth + Math.Max(0, dimensions[0] - 1) * cardGap;
                double cardPitchY = dimensions[1] * swatchHeight + Math.Max(0, dimensions[1] - 1) * cardGap;
                // Cards are separated by 2.5 gaps, or by 40% of a swatch width when the gap is
                // zero; the same spacing is used vertically.
                double separatorX = cardGap > 0 ? cardGap * 2.5 : swatchWidth * 0.4;
                // Cards per row follow the requested columns, so 40 columns with 6-wide cards give
                // 6 cards per row.
                int columnsPerCard = Math.Max(1, maxColumns / dimensions[0]);
                ShapeRange createdRange = _corelApplication.CreateShapeRange();

                // All drawing is one undo step; the finally block closes the group and refreshes
                // even if drawing fails.
                doc.BeginCommandGroup("CMYK Renk Kartelası");
                try
                {
                    int index = 0;
                    int visualOrder = 0;
                    // Each K and Y pair forms one card; visualOrder counts cards and wraps them
                    // into rows, so card 7 with 6 per row lands in column 1 of row 1.
                    for (int m3 = 0; m3 < dimensions[3] && index < product; m3++)
                    {
                        for (int m2 = 0; m2 < dimensions[2] && index < product; m2++)
                        {
                            int localColumn = visualOrder % columnsPerCard;
                            int tableRow = visualOrder / columnsPerCard;
                            double cardX = startX + localColumn * (cardPitchX + separatorX);
                            double cardTopY = startY - tableRow * (cardPitchY + separatorX);
                            for (int m1 = 0; m1 < dimensions[1] && index < product; m1++)
                            {
                                // index stops every loop at the swatch total, so exactly that many
                                // swatches are drawn and the last card may be partial.
                                for (int m0 = 0; m0 < dimensions[0] && index < product; m0++, index++)
                                {
                                    // Each channel is its start plus its loop index times its
                                    // step, passed through ClampCmyk.
                                    int c = ClampCmyk(startCmyk[0] + m0 * step[0]);
                                    int m = ClampCmyk(startCmyk[1] + m1 * step[1]);
                                    int y = ClampCmyk(startCmyk[2] + m2 * step[2]);
                                    int k = ClampCmyk(startCmyk[3] + m3 * step[3]);
                                    double x = cardX + m0 * (swatchWidth + cardGap);
                                    double yBottom = cardTopY - m1 * (swatchHeight + cardGap);
                                    // yBottom holds the swatch's top edge; the rectangle's bottom
                                    // is one swatch height below it, since Y decreases downward
                                    // here.
                                    Shape shape = doc.ActiveLayer.CreateRectangle2(x, yBottom - swatchHeight, swatchWidth, swatchHeight);
                                    shape.Fill.ApplyUniformFill(_corelApplication.CreateCMYKColor(c, m, y, k));
                                    shape.Outline.SetNoOutline();
                                    createdRange.Add(shape);
                                    if (printValues)
                                    {
                                        // Labels are centred 0.5 mm above the swatch bottom; ink
                                        // above 160 in total gets white text, so 50,50,50,20 = 170
                                        // is labelled in white.
                                        Shape text = doc.ActiveLayer.CreateArtisticText(x + swatchWidth / 2, yBottom - swatchHeight + 0.5 * toDoc, c + "," + m + "," + y + "," + k);
                                        text.Text.Story.Font = "Arial";
                                        text.Text.Story.Size = 2f;
                                        text.Text.Story.Alignment = cdrAlignment.cdrCenterAlignment;
                                        text.Fill.ApplyUniformFill(c + m + y + k > 160 ? _corelApplication.CreateCMYKColor(0, 0, 0, 0) : _corelApplication.CreateCMYKColor(0, 0, 0, 100));
                                        createdRange.Add(text);
                                    }
                                }
                            }
                            visualOrder++;
                        }
                    }
                    createdRange.CreateSelection();
                }
                finally
                {
                    doc.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                ToolsStatusText.Text = product + " kutuluk CMYK kartelası oluşturuldu.";
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "CMYK Renk Kartelası", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            }
        }

        private void ToolObralorV5_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The label window opens only after EnsureSelection returns; any exception becomes
                // a warning.
                EnsureSelection();
                ShowObralorV5Window();
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Obralor Etiket V6", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// The result is the combined bounding box of every outline whose spot colour is
        /// CutContour, searched through groups, PowerClip contents and symbol definitions.
        /// </summary>
        private void GetLabelCutSizeMm(ShapeRange source, out double widthMm, out double heightMm)
        {
            double left = double.PositiveInfinity;
            double right = double.NegativeInfinity;
            double bottom = double.PositiveInfinity;
            double top = double.NegativeInfinity;
            bool found = false;
            foreach (Shape seed in source.Shapes)
            {
                // The queue and the seen set are rebuilt for each selected shape, so each symbol
                // definition, keyed by name and library path in any letter case, is entered at
                // most once per shape.
                Queue<SymbolDefinition> pending = new Queue<SymbolDefinition>();
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Action<Shape> scan = null;
                scan = delegate (Shape shape)
                {
                    // Symbol instances are not measured directly; only their definitions are
                    // scanned later.
                    if (shape.Type == cdrShapeType.cdrSymbolShape)
                    {
                        SymbolDefinition definition = shape.Symbol.Definition;
                        if (seen.Add(definition.Name + "|" + definition.LinkLibraryPath))
                        {
                            pending.Enqueue(definition);
                        }
                        return;
                    }
                    try
                    {
                        // Spot names are trimmed and matched in any case; shapes whose outline
                        // colour cannot be read raise COMException and are skipped.
                        if (string.Equals(shape.Outline.Color.SpotColorName?.Trim(), "CutContour", StringComparison.OrdinalIgnoreCase))
                        {
                            left = Math.Min(left, shape.LeftX);
                            right = Math.Max(right, shape.RightX);
                            bottom = Math.Min(bottom, shape.BottomY);
                            top = Math.Max(top, shape.TopY);
                            found = true;
                        }
                    }
                    catch (COMException)
                    {
                    }
                    if (shape.Type == cdrShapeType.cdrGroupShape)
                    {
                        foreach (Shape child in shape.Shapes)
                        {
                            scan(child);
                        }
                    }
                    try
                    {
                        if (shape.PowerClip != null)
                        {
                            foreach (Shape child in shape.PowerClip.Shapes)
                            {
                                scan(child);
                            }
                        }
                    }
                    catch (COMException)
                    {
                    }
                };
                scan(seed);
                // Definitions are opened in edit mode, where their shapes are on the active layer;
                // nested symbols found there join the queue, and edit mode is left only if it was
                // entered.
                while (pending.Count > 0)
                {
                    SymbolDefinition definition = pending.Dequeue();
                    if (!definition.Editable)
                    {
                        continue;
                    }
                    bool entered = false;
                    try
                    {
                        definition.EnterEditMode();
                        entered = true;
                        foreach (Shape shape in _corelApplication.ActiveDocument.ActiveLayer.Shapes)
                        {
                            scan(shape);
                        }
                    }
                    finally
                    {
                        if (entered)
                        {
                            definition.LeaveEditMode();
                        }
                    }
                }
                // When several shapes are selected, scanning stops after the first shape that
                // yields a contour, so later shapes do not widen the box.
                if (found && source.Count > 1)
                {
                    break;
                }
            }
            if (!found)
            {
                throw new InvalidOperationException("Etiket ölçüsü için seçili tasarımda CutContour çizgisi bulunmalıdır.");
            }
            // Sizes are rounded to 0.1 mm with ties to even, so 50.25 becomes 50.2 and 50.75
            // becomes 50.8.
            widthMm = Math.Round(ToMillimeters(right - left), 1, MidpointRounding.ToEven);
            heightMm = Math.Round(ToMillimeters(top - bottom), 1, MidpointRounding.ToEven);
        }
    }
}
