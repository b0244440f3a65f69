/*
 * Builds the CorelDRAW add-in's tool panel actions: a label duplication layout, opening a .cdr
 * after installing the fonts it needs, installing missing fonts for the open document, saving,
 * renaming a page with an order quantity, estimating stroke from selected curves, and serial
 * numbering. Each click handler builds a small WPF dialog from the shared DialogTextBox,
 * DialogCombo and form-grid helpers, then passes the parsed values to a worker method. Number
 * fields are read through TryUserNumber/TryDouble, so comma or point decimals are accepted. Shape
 * edits run inside document command groups so each action can be undone as one step. Font work
 * runs ResolveAndInstallFonts on a pool thread and writes its results to ToolsStatusText on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Corel.Interop.VGCore;
using Grid = System.Windows.Controls.Grid;
using Window = System.Windows.Window;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Reads the dialog fields, then for each source range duplicates it over a grid of label
        /// columns and rows inside a grid of sheets. It draws one frame per sheet cell, with
        /// optional info text and a cut-colour box, groups frames and copies, and places the group
        /// beside or below existing content. Finally it deletes the originals and fits the page.
        /// Everything between BeginCommandGroup and EndCommandGroup is one undo step, and any
        /// exception is rethrown wrapped with the name of the phase that failed.
        /// </summary>
        void CreateLabelDuplicateLayout(ShapeRange source, TextBox total, TextBox gap, TextBox frameGap, ComboBox labelColumns,
            TextBox labelRows, TextBox sheetColumns, TextBox sheetRows, TextBox labelStepX, TextBox labelStepY,
            TextBox sheetStepX, TextBox sheetStepY, string info, bool addInfo, bool appendHorizontal, bool separateDesigns, bool asSymbol = false)
        {
            // Rejects unparseable, NaN or infinite text with a message that quotes the field, so
            // the outer catch reports it under the current step.
            Func<string,double> Number = value => {
                double parsed;
                if (!TryDouble(value, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed)) throw new InvalidOperationException("Geçersiz ölçü: " + value);
                return parsed; };
            // Updated before each phase; the outermost catch prefixes its message with this value,
            // so the error says which phase failed.
            string step = "ölçüleri okuma";
            try
            {
            // int.Parse throws on empty or non-integer text, and the outer catch reports it under
            // the measurement step. The five counts are not range-checked one by one; their
            // product is checked once the sources are known.
            int qty = int.Parse(labelColumns.Text);
            int rows = int.Parse(labelRows.Text);
            int sheetQty = int.Parse(sheetColumns.Text);
            int sheetRowCount = int.Parse(sheetRows.Text);
            int count = int.Parse(total.Text);
            // The same CopyStep helper computes the dialog's default sheet size, so the copy pitch
            // and the suggested sheet size come from one formula.
            double copyXMm = LabelDuplicateEngine.CopyStep(Number(labelStepX.Text), Number(gap.Text));
            double copyYMm = LabelDuplicateEngine.CopyStep(Number(labelStepY.Text), Number(gap.Text));
            double sheetHorizontalMm = Number(sheetStepX.Text);
            double sheetVerticalMm = Number(sheetStepY.Text);
            // unit is the number of document units per millimetre, and every millimetre value is
            // multiplied by it before it touches geometry. With an inch document, 1 mm gives about
            // 0.03937, so a 50 mm step becomes about 1.97.
            Document document = _corelApplication.ActiveDocument;
            double unit = _corelApplication.ConvertUnits(1, cdrUnit.cdrMillimeter, document.Unit);
            double copyX = copyXMm * unit, copyY = copyYMm * unit;
            double sheetX = sheetHorizontalMm * unit, sheetY = sheetVerticalMm * unit;
            // VBA's "As Single" progression. Fractional spacing occurs only when
            // creating the next label and frame, not when the next unit is searched.
            double sheetShiftX = LabelDuplicateEngine.VbaInteger(sheetHorizontalMm) * unit;
            // Copies are offset by these VbaInteger-derived shifts, while the frames below use the
            // unadjusted sheetX and sheetY, so frame size and copy placement can differ slightly.
            double sheetShiftY = LabelDuplicateEngine.VbaInteger(sheetVerticalMm) * unit;
            // Frame margin in document units; each frame starts this far left of and above the
            // copies of its sheet.
            double frame = Number(frameGap.Text) * unit;
            // Checked after conversion, including the VbaInteger-derived sheet shifts, so a step
            // that ends up zero or negative stops the run before any shape is created.
            if (copyX <= 0 || copyY <= 0 || sheetShiftX <= 0 || sheetShiftY <= 0) throw new InvalidOperationException("Yuvarlanmış kopyalama adımları sıfırdan büyük olmalıdır.");
            step = "kesim rengini hazırlama";
            // Stays null when addInfo is false; it is only used for the info box outline, which is
            // also created only when addInfo is true.
            Color color = null;
            if (addInfo)
            {
                // A COMException is swallowed so the palette lookup below can still supply the
                // colour.
                try { color = _corelApplication.CreateSpotColor("13ed2790-c966-11de-8a39-0800200c9a66", 1, 100); }
                catch (COMException) { }
                // Fallback: load the production palettes and look the colour up by name. If both
                // routes fail, the run aborts before any shape is created.
                if (color == null) { EnsureProductionPalettesLoaded(); color = FindPaletteColor("CutContour"); }
                if (color == null) throw new InvalidOperationException("CutContour spot rengi oluşturulamadı.");
            }
            step = "kaynak tasarımları hazırlama";
            // Each entry is duplicated on its own and becomes its own framed, grouped block.
            List<ShapeRange> sources = new List<ShapeRange>();
            // In separate mode every selected shape is its own source, and its measured cut size
            // must match the typed label size within 0.051 mm because all sources share the same
            // steps. A typed 50 passes a measured 50.04 but fails 50.06.
            if (separateDesigns && source.Count > 1)
            {
                foreach (Shape selectedShape in source.Shapes)
                {
                    ShapeRange one = _corelApplication.CreateShapeRange();
                    one.Add(selectedShape);
                    double oneWidth, oneHeight;
                    GetLabelCutSizeMm(one, out oneWidth, out oneHeight);
                    if (Math.Abs(oneWidth - Number(labelStepX.Text)) > .051 || Math.Abs(oneHeight - Number(labelStepY.Text)) > .051) throw new InvalidOperationException("Ayrı çoğaltılacak tasarımların CutContour ölçüleri aynı olmalıdır. Farklı ölçülü tasarımları ayrı çalıştırın.");
                    sources.Add(one);
                }
            }
            else sources.Add(source);
            // Cast to long before multiplying so a large product cannot overflow int. For example,
            // 20×20×10×10 with 3 sources gives 120000, which is rejected because it is over
            // 100000.
            long created = (long)qty * rows * sheetQty * sheetRowCount * sources.Count;
            if (created < 1 || created > 100000) throw new InvalidOperationException("Tek işlemde 1–100.000 etiket oluşturulabilir.");
            // In symbol mode each source is grouped when it holds several shapes and converted to
            // a symbol unless it already is one. Its range is then replaced by a one-shape range
            // holding that symbol, which later serves as the first copy instead of being
            // duplicated.
            if (asSymbol) { step = "sembol tanımına çevirme"; for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++) {
                ShapeRange oneSource = sources[sourceIndex];
                Shape only = oneSource.Count > 1 ? oneSource.Group() : oneSource.Shapes.First;
                if (only.Type != cdrShapeType.cdrSymbolShape)
                {
                    // The source index plus a millisecond timestamp in invariant culture keeps
                    // symbol names distinct across sources and across runs.
                    string symbolName = "EtiketCogalt_" + sourceIndex + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture);
                    Shape symbol = only.ConvertToSymbol(symbolName);
                    if (symbol == null) throw new InvalidOperationException("Tasarım sembole dönüştürülemedi.");
                    only = symbol;
                }
                ShapeRange converted = _corelApplication.CreateShapeRange();
                converted.Add(only);
                sources[sourceIndex] = converted;
            } }
            step = "sayfadaki nesneleri okuma";
            // Keys of the selection and of the prepared sources, which may be new symbol shapes,
            // so that none of them counts as existing page content when placement is computed.
            HashSet<string> existingShapeKeys = new HashSet<string>();
            foreach (Shape existingShape in source.Shapes) existingShapeKeys.Add(ShapeKey(existingShape));
            foreach (ShapeRange sourceRange in sources) foreach (Shape sourceShape in sourceRange.Shapes) existingShapeKeys.Add(ShapeKey(sourceShape));
                ShapeRange existingShapes = _corelApplication.CreateShapeRange();
                // Only shapes on the active layer are considered. Their bounding box decides where
                // the new blocks go.
                foreach (Shape candidate in document.ActiveLayer.Shapes)
                {
                    if (!existingShapeKeys.Contains(ShapeKey(candidate))) existingShapes.Add(candidate);
                }
            // With no other content all four bounds are 0, so the first block anchors at the
            // origin. After each finished group these bounds grow, so a second source lands beside
            // or below the first.
            double existingX = existingShapes.Count > 0 ? existingShapes.RightX : 0;
            double existingLeft = existingShapes.Count > 0 ? existingShapes.LeftX : 0;
            double existingY = existingShapes.Count > 0 ? existingShapes.TopY : 0;
            double existingBottom = existingShapes.Count > 0 ? existingShapes.BottomY : 0;
            // finishedGroups is selected at the end and ungrouped on rollback. allShapes records
            // every created shape in creation order so a rollback can delete them in reverse.
            ShapeRange finishedGroups = _corelApplication.CreateShapeRange();
            List<Shape> allShapes = new List<Shape>();
            bool commitSucceeded = false;
            // One undo step for the whole run. The finally block closes it on both success and
            // failure, and also refreshes the view.
            document.BeginCommandGroup("Etiket Çoğalt");
                try {
                step = "etiketleri çoğaltma";
                foreach (ShapeRange sourceRange in sources) {
                    ShapeRange groupPart = _corelApplication.CreateShapeRange();
                    ShapeRange frameRange = _corelApplication.CreateShapeRange();
                    step = "etiketleri çoğaltma";
                    // Reset for each source, so in symbol mode every source's first cell reuses
                    // its own symbol.
                    bool firstAsSymbol = asSymbol;
                    // VBA keeps one symbol master, discards the seed copy and grouped replicas; group
                    // ids must still be registered before a later failure can trigger cleanup.
                    for (int sheetXIndex=0;sheetXIndex<sheetQty;sheetXIndex++) for (int sheetYIndex=0;sheetYIndex<sheetRowCount;sheetYIndex++) for (int rowIndex=0;rowIndex<rows;rowIndex++) for (int qtyIndex=0;qtyIndex<qty;qtyIndex++) {
                        // Loop order is sheet column, sheet row, label row, label column. Only the
                        // cell where all four indices are 0 can take the symbol master.
                        if (firstAsSymbol && sheetXIndex == 0 && sheetYIndex == 0 && rowIndex == 0 && qtyIndex == 0)
                        {
                            // The master is not added to allShapes, so a rollback leaves the
                            // converted symbol in place.
                            Shape symbol = sourceRange.Shapes.First; groupPart.Add(symbol);
                        }
                        else
                        {
                        // Offsets are measured from the source, not from the previous copy. x is
                        // sheetXIndex×sheetShiftX + qtyIndex×copyX, and y is negative so rows run
                        // downward. With copyX 52, copyY 32 and sheetShiftX 110, sheet column 1,
                        // row 2, column 1 moves by (162, −64).
                        ShapeRange replica = sourceRange.Duplicate(sheetXIndex * sheetShiftX + qtyIndex * copyX, -sheetYIndex * sheetShiftY - rowIndex * copyY);
                        // Each duplicated shape is recorded before grouping, and the group itself
                        // is recorded after, so a rollback deletes both.
                        foreach (Shape createdShape in replica.Shapes) allShapes.Add(createdShape);
                        // Multi-shape replicas are grouped so each label is one object in
                        // groupPart; a single-shape replica is added as it is.
                        if (replica.Count > 1) { Shape grouped = replica.Group(); allShapes.Add(grouped); groupPart.Add(grouped); } else groupPart.AddRange(replica);
                        }
                    }
                    step = "çerçeveleri oluşturma";
                    {
                        string customerName, productName, productCode;
                        // Uses the product name and code from design naming when they resolve. If
                        // they don't, or the result is blank, the document file name without
                        // extension is used.
                        string designCodeForName = TryResolveDesignNaming(out customerName, out productName, out productCode) ? BaskiPdfBaseName(string.Empty, productName, productCode, null) : string.Empty;
                        if (string.IsNullOrWhiteSpace(designCodeForName)) designCodeForName = Path.GetFileNameWithoutExtension(document.Name);
                        // One frame per sheet cell, positioned from the bounds of this source's
                        // copies. bottom here holds the frame's top edge: frame units above the
                        // copies' top, minus rowIndex×sheetY.
                        for (int columnIndex=0;columnIndex<sheetQty;columnIndex++) for (int rowIndex=0;rowIndex<sheetRowCount;rowIndex++) {
                            double left = groupPart.LeftX + columnIndex * sheetX - frame, bottom = groupPart.TopY - rowIndex * sheetY + frame;
                            // With LeftX 0, TopY 100, frame 5 and sheetY 80, row 1 gives left −5
                            // and a top of 25, so the rectangle spans y −55 to 25 at width sheetX.
                            Shape rectangle = document.ActiveLayer.CreateRectangle2(left, bottom - sheetY, sheetX, sheetY);
                            // Frame style: no fill, a 0.4 mm outline in 100% K.
                            allShapes.Add(rectangle); rectangle.Fill.ApplyNoFill(); rectangle.Outline.Width = .4 * unit; rectangle.Outline.Color = _corelApplication.CreateCMYKColor(0, 0, 0, 100); frameRange.Add(rectangle);
                            if (addInfo) {
                                // The size in the text comes from the typed label fields, not the
                                // measured cut size. The optional info prefix is trimmed and
                                // followed by " - ".
                                string infoPrefix = string.IsNullOrWhiteSpace(info) ? "" : info.Trim() + " - ", details = infoPrefix + labelStepX.Text + "x" + labelStepY.Text + " mm. " + count + " Adet_" + designCodeForName;
                                Shape infoText = document.ActiveLayer.CreateArtisticText(rectangle.LeftX, rectangle.BottomY, details, cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed, null, 0, cdrTriState.cdrUndefined, cdrTriState.cdrUndefined, cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
                                allShapes.Add(infoText);
                                // Centred horizontally on its frame, with the text bottom raised 2
                                // mm above the frame's bottom edge.
                                infoText.Text.Story.Font = "Arial Narrow"; infoText.Text.Story.Size = 5; infoText.AlignToShape(cdrAlignType.cdrAlignHCenter, rectangle); infoText.BottomY = rectangle.BottomY + 2 * unit;
                                // The box pads the text by 2 mm on the left, top and right and 1.6
                                // mm below. It is outlined 0.1 mm in the cut colour with no fill.
                                Shape infoBox = document.ActiveLayer.CreateRectangle(infoText.LeftX - 2 * unit, infoText.TopY + 2 * unit, infoText.RightX + 2 * unit, infoText.BottomY - 1.6 * unit, 100, 100, 100, 100);
                                allShapes.Add(infoBox);
                                infoBox.Fill.ApplyNoFill(); infoBox.Outline.Width = .1 * unit; infoBox.Outline.Color = color; frameRange.Add(infoText); frameRange.Add(infoBox);
                            }
                        }
                    }
                    step = "tasarımı ve çerçeveyi hizalama";
                    // Frames move as one block. When appending horizontally, the left edge goes to
                    // the rightmost existing x and the top to the existing top; otherwise the left
                    // edge goes to the existing left and the top to the existing bottom, stacking
                    // the block below.
                    frameRange.LeftX = appendHorizontal ? existingX : existingLeft; frameRange.TopY = appendHorizontal ? existingY : existingBottom;
                    // The copies are then centred on the moved frames on both axes.
                    groupPart.AlignRangeToShapeRange(cdrAlignType.cdrAlignHCenter, frameRange); groupPart.AlignRangeToShapeRange(cdrAlignType.cdrAlignVCenter, frameRange);
                    // Frames, info items and copies become one group. The four placement bounds
                    // then grow to include it.
                    frameRange.AddRange(groupPart); { Shape finished = frameRange.Group(); allShapes.Add(finished); finishedGroups.Add(finished); existingX = Math.Max(existingX, finished.RightX); existingLeft = Math.Min(existingLeft, finished.LeftX); existingY = Math.Max(existingY, finished.TopY); existingBottom = Math.Min(existingBottom, finished.BottomY); }
                }

                step = "kaynağı kaldırma ve sayfayı düzenleme";
                // Collect the selected design ranges (a symbol seed stays as the first copy),
                // then remove the subset whose identity is not present in the finished
                // replicated output.
                List<Shape> originalShapes = new List<Shape>();
                // Errors while reading a range are ignored so the remaining originals are still
                // collected.
                Action<ShapeRange> addOriginals = range => {
                    if (range == null) return;
                    try { foreach (Shape original in range.Shapes) originalShapes.Add(original); } catch { }
                };
                // In symbol mode nothing is collected, because the selection has become the
                // symbols that now serve as first copies.
                if (!asSymbol) addOriginals(source);
                if (!asSymbol) foreach (ShapeRange sourceRange in sources) addOriginals(sourceRange);
                    // In separate mode each selected shape appears both in source and in sources;
                    // this set stops the second Delete on the same shape.
                    HashSet<string> deletedOriginalKeys = new HashSet<string>();
                    HashSet<string> createdShapeKeys = new HashSet<string>();
                    // Any original whose key appears among the created shapes is kept rather than
                    // deleted.
                    foreach (Shape producedShape in allShapes) {
                        try { createdShapeKeys.Add(ShapeKey(producedShape)); } catch { }
                    }
                    foreach (Shape original in originalShapes)
                    {
                        string key; try { key = ShapeKey(original); } catch { continue; }
                        if (createdShapeKeys.Contains(key) || !deletedOriginalKeys.Add(key)) continue;
                        try { original.Delete(); } catch { }
                    }
                    // Set before the page layout step, so a failure while resizing or naming the
                    // page no longer rolls back the copies. The exception is still rethrown and
                    // reported.
                    commitSucceeded = true;
                    // The page becomes the content size plus 20 mm each way, which leaves 10 mm
                    // per side once the content is centred. The page is renamed with the date, " -
                    // Baski - " and the order count, and the finished groups are selected.
                    ShapeRange all = document.ActiveLayer.Shapes.All(); document.ActivePage.SetSize(all.SizeWidth + 20 * unit, all.SizeHeight + 20 * unit); all.AlignRangeToPageCenter(cdrAlignType.cdrAlignHCenter); all.AlignRangeToPageCenter(cdrAlignType.cdrAlignVCenter); document.ActivePage.Name = DateTime.Now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture) + " - Baski - " + count; finishedGroups.CreateSelection(); ToolsStatusText.Text = created + " etiketlik baskı yerleşimi oluşturuldu; sipariş: " + count + " adet.";
                }
            catch { if (!commitSucceeded) { foreach (Shape finished in finishedGroups.Shapes) { try { finished.UngroupEx(); } catch { } } for (int createdIndex = allShapes.Count - 1; createdIndex >= 0; createdIndex--) { try { allShapes[createdIndex].Delete(); } catch { } } } throw; }
                finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
            }
            catch (Exception exception) { throw new InvalidOperationException("Etiket Çoğalt (" + step + "): " + exception.Message, exception); }
        }

        /// <summary>
        /// Opens the label duplication dialog, prefilled from the selection's cut size and the page
        /// name's quantity. The selection is captured into its own range when the dialog opens.
        /// </summary>
        void ToolLabelDuplicate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                ShapeRange source = _corelApplication.CreateShapeRange();
                source.AddRange(_corelApplication.ActiveSelectionRange);
                double cutWidth, cutHeight;
                GetLabelCutSizeMm(source, out cutWidth, out cutHeight);
                string customerName, productName, productCode;
                // When naming fails, the customer name is blank; otherwise it becomes the default
                // info text.
                if (!TryResolveDesignNaming(out customerName, out productName, out productCode)) customerName = string.Empty;
                // The order quantity defaults to the number read from the page name, the gap to 0
                // and the frame margin to 5 mm.
                TextBox total = DialogTextBox(GetQuantityFromPageName(_corelApplication.ActivePage.Name)), gap = DialogTextBox("0"), frameGap = DialogTextBox("5");
                var columnCounts = new List<object>();
                // The combo lists 1–20 but is editable, so other counts can be typed and are
                // parsed later.
                for (int n = 1; n <= 20; n++) columnCounts.Add(n.ToString(System.Globalization.CultureInfo.CurrentCulture));
                ComboBox labelColumns = DialogCombo(columnCounts, "1", true);
                TextBox labelRows = DialogTextBox("1"), sheetColumns = DialogTextBox("1"), sheetRows = DialogTextBox("1");
                TextBox labelStepX = DialogTextBox(F2(cutWidth)), labelStepY = DialogTextBox(F2(cutHeight)), sheetStepX = DialogTextBox(""), sheetStepY = DialogTextBox(""), info = DialogTextBox(customerName);
                CheckBox addInfo = new CheckBox { Content = "Tabakaya bilgi yazısı ekle", IsChecked = true, Margin = new Thickness(0, 4, 0, 4) };
                CheckBox appendHorizontal = new CheckBox { Content = "Mevcut içeriğin yanına yerleştir (değilse altına)", IsChecked = true, Margin = new Thickness(0, 4, 0, 4) };
                CheckBox separateDesigns = new CheckBox { Content = "Seçili tasarımları ayrı ayrı çoğalt", Margin = new Thickness(0, 4, 0, 4) };
                CheckBox asSymbol = new CheckBox { Content = "Tasarımı sembol olarak çoğalt", Margin = new Thickness(0, 4, 0, 4) };
                // Tabaka adımı varsayılanı: etiketler + çerçeve payı (kullanıcı tabaka ölçüsünü yazabilir).
                Action fitSheet = () =>
                {
                    // Fills the sheet size fields with the label block size plus the frame margin
                    // on both sides.
                    double stepX, stepY, space, frame; int columns, rows;
                    // If any field doesn't parse, the sheet fields keep their last value instead
                    // of being cleared.
                    if (!TryDouble(labelStepX.Text, out stepX) || !TryDouble(labelStepY.Text, out stepY) || !TryDouble(gap.Text, out space) || !TryDouble(frameGap.Text, out frame) ||
                        !int.TryParse(labelColumns.Text, out columns) || !int.TryParse(labelRows.Text, out rows)) return;
                    // Columns times pitch, minus the one trailing gap, plus a frame on each side.
                    // With pitch p, 3 columns, gap 2 and frame 5 this gives 3p − 2 + 10.
                    sheetStepX.Text = F2(columns * LabelDuplicateEngine.CopyStep(stepX, space) - space + 2 * frame);
                    sheetStepY.Text = F2(rows * LabelDuplicateEngine.CopyStep(stepY, space) - space + 2 * frame);
                };
                fitSheet();
                // Any edit to these fields overwrites the sheet sizes, including values typed
                // there by hand.
                foreach (TextBox box in new[] { gap, frameGap, labelRows, labelStepX, labelStepY }) box.TextChanged += (_, __) => fitSheet();
                // labelColumns is a ComboBox, so its edit-box text changes are caught through the
                // routed TextChanged event.
                labelColumns.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, __) => fitSheet()));
                // 17 rows: 12 labelled fields, 4 checkboxes and the button.
                Grid grid = CreateFormGrid(17);
                AddDialogRow(grid, 0, "Sipariş adedi", total);
                AddDialogRow(grid, 1, "Yatay etiket adedi", labelColumns); AddDialogRow(grid, 2, "Dikey etiket adedi", labelRows);
                AddDialogRow(grid, 3, "Etiket eni (mm)", labelStepX); AddDialogRow(grid, 4, "Etiket boyu (mm)", labelStepY);
                AddDialogRow(grid, 5, "Etiket aralığı (mm)", gap); AddDialogRow(grid, 6, "Çerçeve payı (mm)", frameGap);
                AddDialogRow(grid, 7, "Yatay tabaka adedi", sheetColumns); AddDialogRow(grid, 8, "Dikey tabaka adedi", sheetRows);
                AddDialogRow(grid, 9, "Tabaka eni (mm)", sheetStepX); AddDialogRow(grid, 10, "Tabaka boyu (mm)", sheetStepY);
                AddDialogRow(grid, 11, "Bilgi yazısı", info);
                int row = 12;
                foreach (CheckBox option in new[] { addInfo, appendHorizontal, separateDesigns, asSymbol }) { Grid.SetRow(option, row++); Grid.SetColumn(option, 0); Grid.SetColumnSpan(option, 2); grid.Children.Add(option); }
                Button create = new Button { Content = "Çoğalt", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true }; Grid.SetRow(create, row); Grid.SetColumnSpan(create, 2); grid.Children.Add(create);
                var dialog = new Window { Title = "Etiket Çoğalt", Width = 400, Height = 720, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
                // The dialog closes only when the layout succeeds. On an error it shows the
                // message and stays open for correction.
                create.Click += (_, __) =>
                {
                    try
                    {
                        CreateLabelDuplicateLayout(source, total, gap, frameGap, labelColumns, labelRows, sheetColumns, sheetRows, labelStepX, labelStepY, sheetStepX, sheetStepY,
                            info.Text, addInfo.IsChecked == true, appendHorizontal.IsChecked == true, separateDesigns.IsChecked == true, asSymbol.IsChecked == true);
                        dialog.DialogResult = true;
                    }
                    catch (Exception exception) { CorelHost.Message(exception.Message, "Etiket Çoğalt", MessageBoxButton.OK, MessageBoxImage.Warning); }
                };
                // Focuses the order quantity with its text selected, so it can be overwritten at
                // once.
                dialog.Loaded += (_, __) => { total.Focus(); Keyboard.Focus(total); total.SelectAll(); };
                PrepareModernWindow(dialog); dialog.ShowDialog();
            }
            catch (Exception exception) { CorelHost.Message(exception.Message, "Etiket Çoğalt", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Picks a .cdr file, installs the fonts listed in its font table, then opens it. If the
        /// table listed fonts, the status already holds the font summary and is kept in brackets.
        /// Otherwise fonts are checked from the opened document's text instead.
        /// </summary>
        async void ToolOpenDocument_Click(object sender, RoutedEventArgs e)
        {
            try {
                var picker = new OpenFileDialog { Title = "CorelDRAW Belgesi Aç", Filter = "CorelDRAW (*.cdr)|*.cdr|Tüm dosyalar (*.*)|*.*", Multiselect = false };
                if (picker.ShowDialog() != true) return;
                // Prepare the file's real font requirements before Corel opens it.
                // That avoids leaving a document with Corel's substitution dialog
                // waiting behind this add-in after the user has clicked Open.
                bool hadTableFonts = CdrFontTable.UsedFamilies(CdrFontTable.Read(picker.FileName)).Count > 0;
                // When the user cancels in the font report, the file is not opened.
                if (!await PrepareFontsBeforeOpenAsync(picker.FileName)) { ToolsStatusText.Text = "Açma iptal edildi: " + Path.GetFileName(picker.FileName); return; }
                _corelApplication.OpenDocument(picker.FileName);
                if (hadTableFonts) ToolsStatusText.Text = "Açıldı: " + picker.FileName + "  (" + ToolsStatusText.Text + ")";
                else { ToolsStatusText.Text = "Açıldı: " + picker.FileName; EnsureDocumentFontsAsync(true); }
            }
            catch (Exception exception) { CorelHost.Message(exception.Message, "Dosya Aç", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // Corel açmadan önce .cdr'nin font tablosundaki eksik aileleri kütüphaneden ya da Google Fonts'tan kurar.
        // Yalnız kullanıcı iptal ederse false döner; özet ToolsStatusText'e yazılır.
        async System.Threading.Tasks.Task<bool> PrepareFontsBeforeOpenAsync(string cdrPath)
        {
            // Families come from the file's own font table. An empty list means there is nothing
            // to check and opening goes ahead.
            List<string> families = CdrFontTable.UsedFamilies(CdrFontTable.Read(cdrPath));
            if (families.Count == 0) return true;
            // Repeats while the user picks Retry; Continue opens anyway and Cancel aborts.
            // Resolution runs on a pool thread, and the status is written after the await.
            while (true)
            {
                ToolsStatusText.Text = "Belgenin fontları denetleniyor: " + string.Join(", ", families);
                FontResolution resolution = await System.Threading.Tasks.Task.Run(() => ResolveAndInstallFonts(families));
                ToolsStatusText.Text = FontResolutionSummary(families.Count, resolution);
                if (resolution.Unresolved.Count == 0) return true;
                FontReportAction action = ShowFontReport(Path.GetFileName(cdrPath), resolution);
                if (action == FontReportAction.Cancel) return false;
                if (action == FontReportAction.Continue) return true;
            }
        }

        // Açık belgenin metinlerindeki fontları denetler ve eksikleri kurar. quiet: yalnız sorun varsa mesaj gösterir.
        async System.Threading.Tasks.Task EnsureDocumentFontsAsync(bool quiet)
        {
            try
            {
                // Thrown into this method's own catch, which writes the status and shows a message
                // unless quiet.
                if (_corelApplication == null || _corelApplication.Documents.Count == 0) throw new InvalidOperationException("Açık bir CorelDRAW belgesi bulunamadı.");
                Document document = _corelApplication.ActiveDocument;
                var uses = new Dictionary<string, DocumentFontUse>(StringComparer.OrdinalIgnoreCase);
                // Groups text shapes on every page by story font name, ignoring case, and counts
                // the shapes and keeps their stories. Texts whose story can't be read, or whose
                // font name is blank, are skipped.
                foreach (Corel.Interop.VGCore.Page page in document.Pages)
                    foreach (Shape shape in page.Shapes.FindShapes(null, cdrShapeType.cdrTextShape, true))
                    {
                        TextRange story;
                        try { story = shape.Text.Story; } catch { continue; }
                        string font = story.Font;
                        if (string.IsNullOrWhiteSpace(font)) continue;
                        DocumentFontUse use;
                        if (!uses.TryGetValue(font, out use)) uses[font] = use = new DocumentFontUse { Font = font };
                        use.Shapes++;
                        use.Ranges.Add(story);
                    }
                if (uses.Count == 0)
                {
                    ToolsStatusText.Text = "Belgede yazı bulunamadı; kurulacak font yok.";
                    if (!quiet) CorelHost.Message(ToolsStatusText.Text, "Eksik Fontlar", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var families = uses.Keys.ToList();
                ToolsStatusText.Text = "Belgenin fontları denetleniyor: " + string.Join(", ", families);
                FontResolution resolution = await System.Threading.Tasks.Task.Run(() => ResolveAndInstallFonts(families));
                // Reassigns each installed font to its stories so they are drawn with the real
                // font. This is one undo step, and an error on a single range is ignored.
                if (resolution.Resolved.Count > 0)
                {
                    // Corel yerine koyduğu fontla çizer; kurulan font metinlere yeniden atanır.
                    document.BeginCommandGroup("Kurulan Fontları Uygula");
                    try
                    {
                        foreach (DocumentFontUse use in uses.Values.Where(u => resolution.Resolved.ContainsKey(u.Font)))
                            foreach (TextRange range in use.Ranges)
                                try { range.Font = use.Font; } catch { }
                    }
                    finally { document.EndCommandGroup(); }
                }
                string summary = FontResolutionSummary(families.Count, resolution);
                ToolsStatusText.Text = summary;
                // Shown when not quiet, or whenever a font is still missing, listing each missing
                // font with the number of text shapes using it.
                if (!quiet || resolution.Unresolved.Count > 0)
                    CorelHost.Message(summary + (resolution.Unresolved.Count > 0 ? "\n\nEtkilenen metinler: " + string.Join(", ", resolution.Unresolved.Select(f => f + " (" + uses[f].Shapes + ")")) : ""),
                        "Eksik Fontlar", MessageBoxButton.OK, resolution.Unresolved.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                ToolsStatusText.Text = "Font denetimi yapılamadı: " + exception.Message;
                if (!quiet) CorelHost.Message(exception.Message, "Eksik Fontlar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        async void ToolInstallMissingFonts_Click(object sender, RoutedEventArgs e)
        {
            // The explicit menu action runs non-quietly, so a result message is always shown.
            await EnsureDocumentFontsAsync(false);
        }

        // Arka iş parçacığında: kurulu değilse kütüphanede, yoksa Google Fonts'ta arar; bulunanları kullanıcıya kurar.
        FontResolution ResolveAndInstallFonts(List<string> families)
        {
            // Runs off the UI thread. Each family is skipped if installed, otherwise looked up in
            // the library index, otherwise downloaded, and all found files are installed in one
            // call at the end. Resolved maps a family to where it came from. If a failure happens
            // outside the per-family download, every family not yet resolved is marked unresolved.
            var resolution = new FontResolution();
            try
            {
                string root = FontLibraryRoot;
                Directory.CreateDirectory(root);
                HashSet<string> installed = FontLibraryService.InstalledFamilies();
                Dictionary<string, List<string>> index = FontLibraryService.IndexLibrary(root);
                var files = new List<string>();
                foreach (string family in families)
                {
                    if (installed.Contains(family.Trim())) continue;
                    string source = "kütüphane";
                    List<string> found = FontLibraryService.FindInLibrary(family, index);
                    if (found.Count == 0)
                    {
                        source = "Google Fonts";
                        // A download failure is logged for that family only, and the loop
                        // continues with the next one.
                        try { found = FontLibraryService.DownloadFromGoogle(family, root, resolution.Log.Add); }
                        catch (Exception exception) { resolution.Log.Add(family + ": " + exception.Message); }
                    }
                    if (found.Count == 0) { resolution.Unresolved.Add(family); continue; }
                    files.AddRange(found);
                    resolution.Resolved[family] = source;
                }
                if (files.Count > 0) FontLibraryService.InstallFontFiles(files, resolution.Log.Add);
            }
            catch (Exception exception)
            {
                resolution.Log.Add(exception.Message);
                // Skips families already marked unresolved, so none appears twice.
                resolution.Unresolved.AddRange(families.Where(f => !resolution.Resolved.ContainsKey(f) && !resolution.Unresolved.Contains(f)));
            }
            return resolution;
        }

        static string FontResolutionSummary(int total, FontResolution resolution)
        {
            // With 3 families, A found in the library and B missing, this gives "Fontlar: 3 aile;
            // kuruldu: A (kütüphane); bulunamadı: B.". With nothing to install or missing, it ends
            // ", hepsi kurulu.".
            string text = "Fontlar: " + total + " aile";
            if (resolution.Resolved.Count > 0) text += "; kuruldu: " + string.Join(", ", resolution.Resolved.Select(r => r.Key + " (" + r.Value + ")"));
            if (resolution.Unresolved.Count > 0) text += "; bulunamadı: " + string.Join(", ", resolution.Unresolved);
            if (resolution.Resolved.Count == 0 && resolution.Unresolved.Count == 0) text += ", hepsi kurulu";
            return text + ".";
        }

        // Bulunamayan fontların raporu: devam et, tekrar dene (ör. kütüphaneye dosya ekledikten sonra) ya da iptal.
        FontReportAction ShowFontReport(string fileName, FontResolution resolution)
        {
            // Stays Cancel when the window is closed without a button. Enter triggers Continue and
            // Esc triggers Cancel.
            FontReportAction action = FontReportAction.Cancel;
            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = fileName, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = "Bu fontlar bilgisayarda, font kütüphanesinde ve Google Fonts'ta bulunamadı; Corel onları başka bir fontla değiştirir:", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(new TextBlock { Text = string.Join("\n", resolution.Unresolved.Select(f => "•  " + f)), Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });
            if (resolution.Resolved.Count > 0)
                panel.Children.Add(new TextBlock { Text = "Kurulanlar: " + string.Join(", ", resolution.Resolved.Keys), Foreground = System.Windows.Media.Brushes.DarkGreen, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            if (resolution.Log.Count > 0)
                panel.Children.Add(new TextBlock { Text = string.Join("\n", resolution.Log), Foreground = System.Windows.Media.Brushes.DimGray, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            var dialog = new Window { Title = "Eksik Fontlar", Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel };
            foreach (var choice in new[] { Tuple.Create("Yine de aç", FontReportAction.Continue), Tuple.Create("Tekrar dene", FontReportAction.Retry), Tuple.Create("İptal", FontReportAction.Cancel) })
            {
                var button = new Button { Content = choice.Item1, Height = 38, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 0, 14, 0), IsDefault = choice.Item2 == FontReportAction.Continue, IsCancel = choice.Item2 == FontReportAction.Cancel };
                // Each button stores its own choice, then closes the dialog so ShowDialog returns
                // it.
                button.Click += (_, __) => { action = choice.Item2; dialog.Close(); };
                buttons.Children.Add(button);
            }
            panel.Children.Add(buttons);
            PrepareModernWindow(dialog); dialog.ShowDialog();
            return action;
        }

        void ToolSaveDocument_Click(object sender, RoutedEventArgs e)
        {
            // The name shown in the status is read after saving.
            try { EnsureActiveDocument(); _corelApplication.ActiveDocument.Save(); ToolsStatusText.Text = "Belge kaydedildi: " + _corelApplication.ActiveDocument.Name; }
            catch (Exception exception) { CorelHost.Message(exception.Message, "Dosya Kaydet", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        void ToolChangePageQuantity_Click(object sender, RoutedEventArgs e)
        {
            try {
                EnsureActiveDocument();
                double quantity;
                // Only whole, non-negative numbers are accepted; cancelling or any other value
                // returns silently.
                if (!PromptNumber("Sayfa Adedini Değiştir", "Adet", GetQuantityFromPageName(_corelApplication.ActivePage.Name), out quantity) || quantity < 0 || quantity != Math.Floor(quantity)) return;
                // Replace the trailing quantity instead of blindly concatenating it;
                // repeated clicks must keep one valid "Adet" marker.
                string pageName = _corelApplication.ActivePage.Name ?? string.Empty;
                // The lazy first group takes everything before an optional trailing " - N" with an
                // optional "adet", ignoring case. "Baski - 300" and "Baski - 250 Adet" both give
                // the base "Baski"; a name with no marker is kept whole.
                var matched = System.Text.RegularExpressions.Regex.Match(pageName, @"^(.*?)(?:\s+-\s+\d+\s*(?:adet)?)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                string basePart = matched.Success ? matched.Groups[1].Value.Trim() : pageName;
                _corelApplication.ActivePage.Name = basePart + " - " + ((int)quantity).ToString(System.Globalization.CultureInfo.InvariantCulture) + " Adet";
                ToolsStatusText.Text = "Aktif sayfa adedi " + quantity.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " olarak güncellendi.";
            }
            catch (Exception exception) { CorelHost.Message(exception.Message, "Sayfa Adedi", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Duplicates each selected shape, converts the copy to curves if needed, adds its absolute
        /// area and length, then deletes the copy in finally so the selection is never changed.
        /// </summary>
        void ToolCalculateStroke_Click(object sender, RoutedEventArgs e)
        {
            try {
                EnsureSelection();
                double area = 0d, length = 0d;
                foreach (Shape selected in _corelApplication.ActiveSelectionRange.Shapes)
                {
                    Shape copy = selected.Duplicate();
                    try { if (copy.Type != cdrShapeType.cdrCurveShape) copy.ConvertToCurves(); area += Math.Abs(copy.Curve.Area); length += copy.Curve.Length; }
                    finally { copy.Delete(); }
                }
                double areaMm = ToSquareMillimeters(area), lengthMm = ToMillimeters(length);
                // With an area of 1000 mm² and a length of 200 mm: (1600 − 160) / 567.057… × 0.85
                // ≈ 2.159 mm.
                double strokeMm = (areaMm * 1.6d - lengthMm * 1.6d / 2d) / 567.0574739729576d * .85d;
                CorelHost.Message("Tahmini strok: " + strokeMm.ToString("N3", System.Globalization.CultureInfo.CurrentCulture) + " mm\n" + "Alan: " + areaMm.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " mm²\n" + "Çevre: " + lengthMm.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " mm", "Strok Hesabı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception) { CorelHost.Message(exception.Message, "Strok Hesapla", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // The macros accept the same plain decimal in either comma or point form.
        // Reject scientific/hex/partial input entirely instead of letting .NET
        // parse a significant prefix.
        static bool TryUserNumber(string text, out decimal value)
        {
            // Commas become points, and only plain signed decimals pass the regex. "1,5", ".5" and
            // "5." are accepted; "1e3", "0x10", "12abc", "1.2.3", "1,234.5" and empty or null
            // input are rejected.
            value = 0;
            string cleaned = (text ?? string.Empty).Trim().Replace(',', '.');
            return System.Text.RegularExpressions.Regex.IsMatch(cleaned, @"^[+-]?(?:\d+(?:\.\d*)?|\.\d+)$") && decimal.TryParse(cleaned, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
        static bool TryDouble(string text, out double value)
        {
            // On failure the output stays 0. Digit strings beyond the decimal range fail parsing
            // and return false.
            value = 0;
            decimal parsed;
            if (!TryUserNumber(text, out parsed)) return false;
            value = (double)parsed; return true;
        }

        // Flatten nested groups when measuring or distributing a print group, matching
        // the macro behaviour that operates on selected vector objects rather than the
        // original wrapper group identity.
        static void AddLeafShapes(Shape shape, List<Shape> result)
        {
            // Only group shapes are descended into. A group holding A and a subgroup of B and C
            // yields A, B, C.
            if (shape.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape child in shape.Shapes) AddLeafShapes(child, result);
            }
            else result.Add(shape);
        }

        static ShapeComplexityStats AnalyzeShapeComplexity(ShapeRange range)
        {
            ShapeComplexityStats stats = default(ShapeComplexityStats);
            // A null range yields zero leaves and no lens.
            if (range == null) return stats;
            foreach (Shape shape in range.Shapes) AnalyzeShapeComplexityWalk(shape, ref stats);
            return stats;
        }

        static void AnalyzeShapeComplexityWalk(Shape shape, ref ShapeComplexityStats stats)
        {
            try
            {
                // Group shapes are checked too, not just leaves; the loop stops at the first lens
                // found on a shape.
                foreach (Effect effect in shape.Effects)
                {
                    if (effect.Type == cdrEffectType.cdrLens)
                    {
                        stats.HasLens = true;
                        break;
                    }
                }
            }
            catch (COMException)
            {
                // Some shape types (for example symbol instances or rare proxy shapes) may
                // not expose Effects uniformly; treat those as no lens rather than failing.
            }

            // LeafCount counts only non-group shapes; groups add nothing themselves but are
            // walked.
            if (shape.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape child in shape.Shapes) AnalyzeShapeComplexityWalk(child, ref stats);
            }
            else stats.LeafCount++;
        }

        /// <summary>
        /// Returns null when there is nothing to warn about. With a threshold of 500, 620 leaves
        /// and no lens, the message has one reason. totalObjectsOverride lets a caller test a count
        /// other than the leaf count.
        /// </summary>
        static string BuildComplexityWarningMessage(ShapeComplexityStats stats, int objectThreshold, int? totalObjectsOverride = null)
        {
            int totalObjects = totalObjectsOverride ?? stats.LeafCount;
            if (!stats.HasLens && totalObjects <= objectThreshold)
                return null;
            System.Collections.Generic.List<string> reasons = new System.Collections.Generic.List<string>();
            if (stats.HasLens)
                reasons.Add("Lens efekti içeren bir nesne bulundu");
            if (totalObjects > objectThreshold)
                reasons.Add("toplam obje sayısı (" + totalObjects.ToString(System.Globalization.CultureInfo.CurrentCulture) + ") " + objectThreshold.ToString(System.Globalization.CultureInfo.CurrentCulture) + "'i geçiyor");
            return string.Join(" ve ", reasons) + ". Bu tür içerikler çoğaltılırken CorelDRAW kilitlenebilir. Yine de devam edilsin mi?";
        }

        #region Numaralandırma

        void ToolNumbering_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Numbering needs a selection; the dialog fields are prefilled from the saved
                // settings, or from fixed defaults where a setting is null.
                EnsureSelection();
                // Show the macro's fixed parameters in one dialog, then reuse the
                // same serial engine.
                var settings = LoadNumberingSettings();
                TextBox start = DialogTextBox(settings.Start ?? "0001"), columns = DialogTextBox(settings.Columns ?? "1"), rows = DialogTextBox(settings.Rows ?? "10"), horizontalStep = DialogTextBox(settings.StepX ?? "50"), verticalStep = DialogTextBox(settings.StepY ?? "30");
                CheckBox convert = new CheckBox { Content = "Metinleri eğriye dönüştür", Margin = new Thickness(0, 8, 0, 4), IsChecked = settings.ConvertText };
                CheckBox bottomUp = new CheckBox { Content = "Dikeyde aşağıdan yukarı ilerle", Margin = new Thickness(0, 4, 0, 8), IsChecked = settings.BottomUp };
                Grid grid = CreateFormGrid(9);
                ComboBox barcodeKind = DialogCombo(new object[] { "Yok (yazı tipi aynen)", "Code 128", "Code 39", "EAN-13" }, "", false);
                // The saved barcode index is clamped to 0–3 so a corrupt value cannot select
                // outside the four items.
                barcodeKind.SelectedIndex = Math.Max(0, Math.Min(3, settings.Barcode));
                AddDialogRow(grid, 0, "Başlangıç", start); AddDialogRow(grid, 1, "Yatay adet", columns); AddDialogRow(grid, 2, "Dikey adet", rows);
                AddDialogRow(grid, 3, "Yatay adım (mm)", horizontalStep); AddDialogRow(grid, 4, "Dikey adım (mm)", verticalStep); AddDialogRow(grid, 5, "Barkod kodla (#)", barcodeKind);
                Grid.SetRow(convert, 6); Grid.SetColumn(convert, 1); grid.Children.Add(convert);
                Grid.SetRow(bottomUp, 7); Grid.SetColumn(bottomUp, 1); grid.Children.Add(bottomUp);
                Button create = new Button { Content = "Numaralandır", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true }; Grid.SetRow(create, 8); Grid.SetColumnSpan(create, 2); grid.Children.Add(create);
                var dialog = new Window { Title = "Numaralandırma", Width = 390, Height = 460, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = grid };
                create.Click += (_, __) => {
                    int serial, copiesX, copiesY;
                    double deltaX, deltaY;
                    // On any invalid field a message is shown and the dialog stays open. Both
                    // counts must be at least 1, while the steps may be any parsed number.
                    if (!int.TryParse(start.Text, out serial) || !int.TryParse(columns.Text, out copiesX) || copiesX < 1 || !int.TryParse(rows.Text, out copiesY) || copiesY < 1 || !TryDouble(horizontalStep.Text, out deltaX) || !TryDouble(verticalStep.Text, out deltaY)) { CorelHost.Message("Sayısal alanları kontrol edin."); return; }
                    // Settings are saved before barcode validation, so the entries persist even
                    // when encoding fails. Combo indexes 1–3 map to Code128, Code39 and Ean13;
                    // anything else means no barcode.
                    SaveNumberingSettings(new NumberingSettings { Start = start.Text, Columns = columns.Text, Rows = rows.Text, StepX = horizontalStep.Text, StepY = verticalStep.Text, ConvertText = convert.IsChecked == true, BottomUp = bottomUp.IsChecked == true, Barcode = barcodeKind.SelectedIndex }); BarcodeKind barcodeMode = barcodeKind.SelectedIndex == 1 ? BarcodeKind.Code128 : barcodeKind.SelectedIndex == 2 ? BarcodeKind.Code39 : barcodeKind.SelectedIndex == 3 ? BarcodeKind.Ean13 : BarcodeKind.None;
                    try
                    {
                        // A trial encode of the first serial, zero-padded to the length of the
                        // start text: "0001" turns 1 into "0001". Math.Max keeps at least a
                        // one-digit pattern for an empty start.
                        BarcodeText.Encode(barcodeMode, serial.ToString(new string('0', Math.Max(1, start.Text.Length)), System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch (Exception exception) { CorelHost.Message(exception.Message); return; }
                    // A barcode font install failure is only a warning, and numbering continues.
                    if (barcodeMode != BarcodeKind.None) try { BarcodeFontInstaller.EnsureInstalled(); } catch (Exception exception) { CorelHost.Message("Barkod yazı tipleri kurulamadı; barkodlar okunamayabilir: " + exception.Message, "Numaralandırma", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    // Closes the dialog before creating copies. The start text length is passed as
                    // the padding width, so "0001" gives 4 digits.
                    dialog.DialogResult = true;
                    CreateNumberedCopies(serial, start.Text.Length, copiesX, copiesY, deltaX, deltaY, bottomUp.IsChecked == true, convert.IsChecked == true, barcodeMode);
                };
                dialog.Loaded += (_, __) => { start.Focus(); Keyboard.Focus(start); start.SelectAll(); };
                PrepareModernWindow(dialog); dialog.ShowDialog();
            }
            catch (Exception exception) { CorelHost.Message(exception.Message, "Numaralandırma", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Shared text box style for every dialog field in this file.
        /// </summary>
        static TextBox DialogTextBox(string text)
        {
            return new TextBox { Text = text, Height = 32, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(6, 3, 6, 3) };
        }

        /// <summary>
        /// Selects the first item whose text matches selectedText, ignoring case. If none matches,
        /// an editable combo keeps the typed text and a non-editable one is left with no selection.
        /// </summary>
        static ComboBox DialogCombo(IEnumerable<object> items, string selectedText, bool editable)
        {
            ComboBox combo = new ComboBox { Height = 32, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(6, 2, 6, 2), IsEditable = editable };
            foreach (object item in items) combo.Items.Add(item);
            combo.Text = selectedText;
            for (int itemIndex = 0; itemIndex < combo.Items.Count; itemIndex++) if (string.Equals(Convert.ToString(combo.Items[itemIndex], System.Globalization.CultureInfo.CurrentCulture), selectedText, StringComparison.CurrentCultureIgnoreCase)) { combo.SelectedIndex = itemIndex; break; }
            return combo;
        }

        #endregion

    }
}
