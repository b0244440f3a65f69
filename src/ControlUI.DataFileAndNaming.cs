/*
 * Implements several panel actions on the Corel document. It rounds the corners of selected shapes
 * and keeps a live material summary for selected fill shapes. It clears or reselects the fill
 * shapes that production created, and builds data-file label sheets through a dialog. It also
 * works out which customer and product the active design belongs to. The fill handlers share
 * _obralorFillCreatedIds (static ids of created shapes), _obralorFillMaterialById and the label
 * totals. Naming prefers the document's stored link, then the file-tab selection, then the
 * customer-tab selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Corel.Interop.VGCore;
using Microsoft.Win32;
using Grid = System.Windows.Controls.Grid;
using Window = System.Windows.Window;

namespace VallaBex.Addin;

public partial class ControlUI
{
    /// <summary>
    /// Returns how many targets were filleted. Targets come from the cut contours found for each
    /// selected shape, or from its leaf shapes when it has none. Example: 5 targets where 2 fail
    /// both attempts returns 3.
    /// </summary>
    private int ApplyFilletToSelection(ShapeRange selection, double radiusMm)
    {
        var document = _corelApplication.ActiveDocument;
        // Fillet takes document units, so the millimetre radius is converted first.
        double radius = FromMillimeters(radiusMm);
        var targets = new List<Shape>();
        foreach (Shape shape in selection.Shapes)
        {
            // A fresh range for each shape, so the count check below sees only this shape's
            // contours and not those of earlier shapes.
            var cutContours = _corelApplication.CreateShapeRange();
            AddCutContourShapes(shape, cutContours);
            if (cutContours.Count > 0)
            {
                // Shapes with cut contours contribute only those contours; their leaf shapes are
                // skipped.
                foreach (Shape contour in cutContours.Shapes) targets.Add(contour);
                continue;
            }
            AddLeafShapes(shape, targets);
        }

        int done = 0;
        // One command group for the whole batch, so a single undo reverts every fillet and curve
        // conversion.
        document.BeginCommandGroup("Köşeleri yuvarlat (" + F2(radiusMm) + " mm)");
        try
        {
            foreach (var target in targets)
            {
                try
                {
                    // Fillet is called late-bound through dynamic, so a shape type without it
                    // fails at run time and lands in the catch below.
                    dynamic virtualShape = target;
                    virtualShape.Fillet(radius, true);
                    done++;
                }
                catch
                {
                    // Yazı, resim ya da parametrik bir nesne Fillet desteklemiyorsa
                    // eğriye çevirip deneyin; tür farklarından dolayı diğerleri devam eder.
                    try
                    {
                        // Second attempt for text, images or parametric objects: convert to
                        // curves, then fillet again. The conversion sits inside the same command
                        // group, so undo covers it.
                        target.ConvertToCurves();
                        dynamic virtualShape = target;
                        virtualShape.Fillet(radius, true);
                        done++;
                    }
                    catch {}
                }
            }
        }
        finally
        {
            // Closing the group in finally keeps the undo stack balanced even if an exception
            // escapes the loop.
            document.EndCommandGroup();
            _corelApplication.Refresh();
        }
        return done;
    }

    /// <summary>
    /// Refreshes the selection summary only while the production tab is visible and a document is
    /// open. The panel text is written only when the composed string differs from the last one
    /// shown.
    /// </summary>
    private void UpdateObralorSelectionInfo()
    {
        try
        {
            if (ObralorSelectionInfoText == null) return;
            if (ProductionTab == null || !ProductionTab.IsSelected) return;
            if (_corelApplication == null || _corelApplication.Documents.Count == 0) return;
            var selection = _corelApplication.ActiveSelectionRange;
            int obralorCount = 0; double totalZ = 0; int untaggedCount = 0;
            // Only shapes whose name starts with the fill prefix count. Their Z comes from
            // recorded material when their static id is known; otherwise it is estimated from
            // geometry.
            foreach (Shape selShape in selection.Shapes)
            {
                string shapeName = string.Empty;
                // Reading Name can throw on some shapes, so a failure is treated as an empty name,
                // which the prefix check then skips.
                try { shapeName = selShape.Name ?? string.Empty; } catch {}
                if (!shapeName.StartsWith(ObralorFillNamePrefix, StringComparison.Ordinal)) continue;
                obralorCount++;
                if (_obralorFillMaterialById.TryGetValue(SafeStaticId(selShape), out var mat))
                {
                    // mat[0] is the recorded Z for that shape, so geometry is not re-measured for
                    // shapes production already tagged.
                    totalZ += mat[0];
                    continue;
                }
                // Without a positive coefficient there is no way to estimate Z, so the shape is
                // only counted as untagged and reported in the hint line.
                if (_obralorFillCoefficient <= 0) { untaggedCount++; continue; }
                // Ellipses use width × height in mm; other shapes use path length × outline width
                // in mm. Example: length 100, outline 0.5, coefficient 0.2 gives Z = 0.2 × 50 =
                // 10.
                double lmm = selShape.Type == cdrShapeType.cdrEllipseShape
                    ? ToMillimeters(selShape.SizeWidth) * ToMillimeters(selShape.SizeHeight)
                    : ToMillimeters(selShape.DisplayCurve.Length) * ToMillimeters(selShape.Outline.Width);
                totalZ += _obralorFillCoefficient * lmm;
            }
            // Clamped to at least 1, so a zero or negative stack count leaves the totals
            // unmultiplied.
            int stackN = Math.Max(1, _obralorFillStackCount);
            // Stack totals are added only when more than one stack runs together; they multiply
            // the label-wide grams and Z by the stack count.
            string stackTail = stackN > 1
                ? "\n" + stackN + " etiket dizisi (eşzamanlı): "
                  + (_obralorFillTotalGrams * stackN).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " g  ·  Z "
                  + (_obralorFillTotalZ * stackN).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)
                : string.Empty;
            string info;
            // With no fill shapes selected, the label totals are shown if any exist; otherwise a
            // usage hint is shown.
            if (obralorCount == 0)
            {
                info = _obralorFillTotalGrams > 0
                    ? "Seçili döküm nesnesi yok.\nEtiket toplamı: " + _obralorFillTotalGrams.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " g  ·  Z " + _obralorFillTotalZ.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + stackTail
                    : "Seçili döküm nesnesi yok. Bir obralor ya da çizgiye tıklayınca gram cinsinden malzemesi ve etiket toplamı burada görünür.";
            }
            else
            {
                // Grams come from the summed Z and the configured density; the stack, label-total
                // and untagged parts are appended only when they apply.
                double selGrams = GramsFromZ(totalZ, _obralorFillDensity);
                info = "Seçili " + obralorCount + " nesne: " + selGrams.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture) + " g  ·  Z " + totalZ.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)
                    + (stackN > 1 ? "  →  ×" + stackN + " dizi: " + (selGrams * stackN).ToString("0.000", System.Globalization.CultureInfo.CurrentCulture) + " g  ·  Z " + (totalZ * stackN).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) : "")
                    + (_obralorFillTotalGrams > 0 ? "\nEtiket toplamı: " + _obralorFillTotalGrams.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " g  ·  Z " + _obralorFillTotalZ.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + stackTail : "")
                    + (untaggedCount > 0 ? "\n(" + untaggedCount + " nesne için katsayı yok: önce bu etiket için üretim yapın)" : "");
            }
            // Skipping identical text avoids rewriting the TextBlock on every selection event; any
            // exception in the method is swallowed, so the panel simply keeps its old text.
            if (info != _obralorSelectionInfoLast)
            {
                ObralorSelectionInfoText.Text = info;
                _obralorSelectionInfoLast = info;
            }
        }
        catch {}
    }

    /// <summary>
    /// Deletes fill shapes on the active layer only, matching either the name prefix or a
    /// remembered static id. It asks first, with No as the default answer.
    /// </summary>
    private void ObralorFillClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureActiveDocument();
            var document = _corelApplication.ActiveDocument;
            var targets = new List<Shape>();
            foreach (Shape shape in document.ActiveLayer.Shapes)
            {
                string name = string.Empty;
                try { name = shape.Name ?? string.Empty; } catch {}
                // The id check also catches created shapes that were renamed and no longer carry
                // the prefix.
                if (name.StartsWith(ObralorFillNamePrefix, StringComparison.Ordinal) || _obralorFillCreatedIds.Contains(SafeStaticId(shape))) targets.Add(shape);
            }
            if (targets.Count == 0) { ObralorFillStatusText.Text = "Silinecek DV6 döküm nesnesi bulunamadı."; return; }
            if (CorelHost.Message(targets.Count + " döküm nesnesi silinsin mi?", "Öncekileri Temizle", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            document.BeginCommandGroup("Döküm nesnelerini temizle");
            // Each delete is tried on its own, so one failure does not stop the rest. The reported
            // count is the number collected, not the number actually deleted.
            try { foreach (var shape in targets) { try { shape.Delete(); } catch {} } }
            finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
            // The remembered ids are cleared after deletion, so a later Go-to-G-code has nothing
            // stale to reselect.
            _obralorFillCreatedIds.Clear();
            ObralorFillStatusText.Text = targets.Count + " döküm nesnesi silindi.";
        }
        catch (Exception ex) { CorelHost.Message(ex.Message, "Öncekileri Temizle"); }
    }

    /// <summary>
    /// Reselects the remembered fill shapes on the active layer when any can be found, then opens
    /// the G-code window on the selection.
    /// </summary>
    private void ObralorFillGoToGCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureActiveDocument();
            if (_obralorFillCreatedIds.Count > 0)
            {
                var shapes = _corelApplication.CreateShapeRange();
                var byId = new Dictionary<int, Shape>();
                foreach (Shape shape in _corelApplication.ActiveDocument.ActiveLayer.Shapes)
                {
                    // Id 0 is skipped and the first shape seen for an id wins, so duplicate ids
                    // cannot replace an earlier match.
                    int id = SafeStaticId(shape); if (id != 0 && !byId.ContainsKey(id)) byId[id] = shape;
                }
                foreach (int id in _obralorFillCreatedIds) if (byId.TryGetValue(id, out var shape)) shapes.Add(shape);
                // If none of the remembered shapes are found, the user's existing selection is
                // left as it is.
                if (shapes.Count > 0) shapes.CreateSelection();
            }
            EnsureSelection(); ShowObralorV5Window();
        }
        catch (Exception ex) { CorelHost.Message(ex.Message, "G-Code'a Geç"); }
    }

    /// <summary>
    /// Builds and shows the data-file label dialog. The current selection, if any, becomes the
    /// label template and sets the default label size; with no selection, a QR code is made for
    /// each value. Settings are stored under the "dat." prefix and saved before generation starts.
    /// </summary>
    private void ToolDataFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureActiveDocument();
            ShapeRange template = null; double width = 30, height = 30;
            if (_corelApplication.ActiveSelectionRange.Count > 0)
            {
                // The selection is copied into a new range, so later selection changes do not
                // alter the template.
                template = _corelApplication.CreateShapeRange(); template.AddRange(_corelApplication.ActiveSelectionRange);
                width = ToMillimeters(template.SizeWidth); height = ToMillimeters(template.SizeHeight);
            }
            var fields = new SerialDialogFields("dat.", LoadJsonSettings<Dictionary<string, string>>(SerialLabelSettingsPath));
            fields.Title("Veri dosyası", 0); fields.Title("Etiket ve tabaka düzeni", 1);
            TabularData table = null;
            var pathBox = new TextBox { IsReadOnly = true, Width = 360, Height = 30, Padding = new Thickness(6,3,6,3), VerticalContentAlignment = VerticalAlignment.Center };
            var browse = new Button { Content = "Gözat…", Height = 30, Width = 90, Margin = new Thickness(8,0,0,0) };
            var fileRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,3,0,3) }; fileRow.Children.Add(pathBox); fileRow.Children.Add(browse); fields.Place(fileRow, 0, 0, 5);
            var columnBox = new ComboBox { Width = 250, Height = 30, Margin = new Thickness(8,0,12,0), VerticalContentAlignment = VerticalAlignment.Center };
            var headerCheck = new System.Windows.Controls.CheckBox { Content = "İlk satır başlık", VerticalAlignment = VerticalAlignment.Center };
            var columnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,3,0,3) };
            columnRow.Children.Add(new TextBlock { Text = "Değer sütunu:", VerticalAlignment = VerticalAlignment.Center }); columnRow.Children.Add(columnBox); columnRow.Children.Add(headerCheck); fields.Place(columnRow, 1, 0, 5);
            var preview = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0,2,0,8), MaxWidth = 640, Text = "Dosya seçilmedi. Excel (.xlsx), CSV ya da TXT (her satır ayrı değer)." };
            fields.Place(preview, 2, 0, 5);
            var totalBox = fields.Add("total", "Etiket sayısı (dosyadan)", "0", 0, 4);
            var kind = new ComboBox { Height = 30, Margin = new Thickness(0,3,0,3) };
            foreach (var text in new[] { "Code 128 (Libre Barcode 128)", "Code 39 (Libre Barcode 39)", "EAN-13 (12-13 haneli değer)", "Düz metin (yazı tipine dokunma)" }) kind.Items.Add(text);
            // A saved barcode type is restored only when it parses to 0–3; otherwise Code 128
            // (index 0) is used.
            kind.SelectedIndex = fields.Saved.TryGetValue("dat.kind", out var savedKind) && int.TryParse(savedKind, out var kindIndex) && kindIndex >= 0 && kindIndex < 4 ? kindIndex : 0;
            var eccBox = new ComboBox { Height = 30, Margin = new Thickness(0,3,0,3) };
            foreach (var text in new[] { "L (düşük)", "M (orta)", "Q (yüksek)", "H (en yüksek)" }) eccBox.Items.Add(text);
            // A saved error-correction level is restored only when it parses to 0–3; otherwise
            // level M (index 1) is used.
            eccBox.SelectedIndex = fields.Saved.TryGetValue("dat.ecc", out var savedEcc) && int.TryParse(savedEcc, out var eccIndex) && eccIndex >= 0 && eccIndex < 4 ? eccIndex : 1;
            while (fields.Grid.RowDefinitions.Count <= 8) fields.Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The two combos are placed by hand at rows 6 and 7 of column 0, so the loop above
            // first makes sure the grid has at least nine rows.
            var kindLabel = new TextBlock { Text = "Barkod türü (#)", VerticalAlignment = VerticalAlignment.Center }; Grid.SetRow(kindLabel, 6); Grid.SetColumn(kindLabel, 0); Grid.SetRow(kind, 6); Grid.SetColumn(kind, 1);
            var eccLabel = new TextBlock { Text = "QR hata düzeltme ($)", VerticalAlignment = VerticalAlignment.Center }; Grid.SetRow(eccLabel, 7); Grid.SetColumn(eccLabel, 0); Grid.SetRow(eccBox, 7); Grid.SetColumn(eccBox, 1);
            fields.Grid.Children.Add(kindLabel); fields.Grid.Children.Add(kind); fields.Grid.Children.Add(eccLabel); fields.Grid.Children.Add(eccBox);
            fields.Add("qrsize", "QR sessiz bölge (modül)", "1", 0, 7);
            fields.Add("w", template == null ? "QR boyutu (mm)" : "Etiket eni (mm)", width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 1, 4);
            fields.Add("h", "Etiket boyu (mm)", height.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 1, 5);
            fields.Add("gapx", "Yatay aralık (mm)", "2", 1, 6);
            fields.Add("gapy", "Dikey aralık (mm)", "2", 1, 7);
            fields.Add("countx", "Yatay adet", "4", 1, 8);
            fields.Add("county", "Dikey adet", "10", 1, 9);
            fields.Add("sheetsx", "Yatay tabaka adedi", "1", 1, 10);
            fields.Add("sheetsy", "Dikey tabaka adedi", "1", 1, 11);
            fields.Add("sheetgap", "Tabakalar arası boşluk (mm)", "10", 1, 12);
            // Rewriting both boxes makes the size measured above, or the 30 mm default, the
            // starting value shown.
            fields.Boxes["w"].Text = width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            fields.Boxes["h"].Text = height.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var info = new TextBlock { Text = template == null ? "Nesne seçili değil: dosyadaki her değer için yalnız QR kod üretilir." : "Seçili tasarım etiket sayılır. Metin yer tutucuları: # = barkod yazı tipli değer, @ = düz değer, $ = QR kod (hepsi seçilen sütundan), {1} {2}… = dosyanın ilgili sütunu.", Foreground = System.Windows.Media.Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0), MaxWidth = 640 };
            fields.Place(info, 13, 0, 5);
            var run = new Button { Content = "Dosyadaki Verilerle Etiketleri Üret", Height = 40, Margin = new Thickness(0,8,0,0), IsDefault = true };
            fields.Place(run, 14, 0, 5);
            var window = new Window { Title = "Dosyadan Veri (Excel / CSV / TXT)", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = fields.Grid };
            // The header row is left out of the data only while the checkbox is ticked; with no
            // file loaded there are no rows at all.
            Func<IEnumerable<string[]>> dataRows = () => table == null ? new List<string[]>() : table.Rows.Skip(headerCheck.IsChecked == true ? 1 : 0);
            Action refresh = () => {
                if (table == null) return;
                int column = Math.Max(0, columnBox.SelectedIndex);
                // No limit is set here, so the count box is filled with every usable value in the
                // column and the preview shows at most the first five.
                var source = new ListValueSource(dataRows(), column, int.MaxValue);
                totalBox.Text = source.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                preview.Text = source.Count + " değer bulundu. İlk değerler: " + (source.Count == 0 ? "—" : string.Join("  •  ", Enumerable.Range(0, (int)Math.Min(5L, source.Count)).Select(i => source.ValueAt(i))));
            };
            browse.Click += (s, e) => {
                var dialog = new OpenFileDialog { Title = "Veri dosyası seç", Filter = "Veri dosyaları (*.xlsx;*.xlsm;*.csv;*.tsv;*.txt)|*.xlsx;*.xlsm;*.csv;*.tsv;*.txt|Tüm dosyalar|*.*" };
                if (dialog.ShowDialog() != true) return;
                try {
                    table = TabularFileReader.Read(dialog.FileName); pathBox.Text = dialog.FileName;
                    // A header is assumed for non-TXT files with more than one row when every
                    // first-row cell is non-empty and not a number. Example: "Kod","Ad" counts as
                    // a header; "1001","A" does not.
                    bool hasHeader = Path.GetExtension(dialog.FileName).ToLowerInvariant() != ".txt" && table.Rows.Count > 1 && table.Rows[0].All(c => c.Length > 0 && !double.TryParse(c, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _));
                    headerCheck.IsChecked = hasHeader;
                    columnBox.Items.Clear();
                    for (int c = 0; c < table.ColumnCount; c++) {
                        // Column captions come from the first row whether or not it is a header,
                        // and are cut to 28 characters plus an ellipsis.
                        string head = table.Rows[0].Length > c ? table.Rows[0][c] : "";
                        columnBox.Items.Add((c + 1) + " — " + (head.Length > 28 ? head.Substring(0, 28) + "…" : head));
                    }
                    columnBox.SelectedIndex = 0; refresh();
                }
                catch (Exception exception) { table = null; pathBox.Text = ""; preview.Text = exception.Message; CorelHost.Message(exception.Message, "Dosyadan Veri"); }
            };
            columnBox.SelectionChanged += (_, __) => refresh();
            headerCheck.Checked += (_, __) => refresh(); headerCheck.Unchecked += (_, __) => refresh();
            run.Click += async (_, __) => {
                try {
                    if (table == null) throw new InvalidOperationException("Önce bir veri dosyası seçin.");
                    int column = Math.Max(0, columnBox.SelectedIndex);
                    // The user may lower the count from the file; values are taken up to that
                    // count and capped at 100000.
                    int count = ParseSerialInt(totalBox.Text, "Etiket sayısı");
                    if (count < 1) throw new InvalidOperationException("Etiket sayısı en az 1 olmalıdır.");
                    var values = new ListValueSource(dataRows(), column, Math.Min(count, 100000));
                    if (values.Count == 0) throw new InvalidOperationException("Seçilen sütunda kullanılabilir değer yok.");
                    var barcodeKind = kind.SelectedIndex == 0 ? BarcodeKind.Code128 : kind.SelectedIndex == 1 ? BarcodeKind.Code39 : kind.SelectedIndex == 2 ? BarcodeKind.Ean13 : BarcodeKind.PlainText;
                    // With a template and a barcode font, every value is encoded up front. The
                    // first one that fails stops the run and is reported with its 1-based
                    // position, e.g. index 2 is reported as the 3rd value.
                    if (template != null && barcodeKind != BarcodeKind.PlainText) for (long value = 0; value < values.Count; value++) {
                        try { BarcodeText.Encode(barcodeKind, values.ValueAt(value)); }
                        catch (Exception exception) { throw new InvalidOperationException((value + 1) + ". değer \"" + values.ValueAt(value) + "\": " + exception.Message); }
                    }
                    double qrSize = ParseSerialDouble(fields.Text("w"), template == null ? "QR boyutu" : "Etiket eni");
                    // Without a template the label is square: the QR size from "w" is used for
                    // both width and height, and the "h" box is ignored.
                    var settings = new SheetGridSettings { LabelWidthMm = qrSize, LabelHeightMm = template == null ? qrSize : ParseSerialDouble(fields.Text("h"), "Etiket boyu"), GapXMm = ParseSerialDouble(fields.Text("gapx"), "Yatay aralık"), GapYMm = ParseSerialDouble(fields.Text("gapy"), "Dikey aralık"), CountX = ParseSerialInt(fields.Text("countx"), "Yatay adet"), CountY = ParseSerialInt(fields.Text("county"), "Dikey adet"), SheetsX = ParseSerialInt(fields.Text("sheetsx"), "Yatay tabaka adedi"), SheetsY = ParseSerialInt(fields.Text("sheetsy"), "Dikey tabaka adedi"), SheetGapMm = ParseSerialDouble(fields.Text("sheetgap"), "Tabakalar arası boşluk"), TotalLabels = (int)values.Count };
                    SheetGrid.Validate(settings);
                    int quietZone = ParseSerialInt(fields.Text("qrsize"), "QR sessiz bölge");
                    // Quiet-zone widths are accepted only from 0 to 8 modules.
                    if (quietZone < 0 || quietZone > 8) throw new InvalidOperationException("QR sessiz bölge 0-8 modül olmalıdır.");
                    fields.Saved["dat.kind"] = kind.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    fields.Saved["dat.ecc"] = eccBox.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Settings are saved before the large-job question, so they persist even if
                    // the user declines.
                    fields.Remember(); SaveJsonSettings(SerialLabelSettingsPath, fields.Saved, "serial-label-settings");
                    if (values.Count > 600 && CorelHost.Message(values.Count + " etiket üretilecek; bu birkaç dakika sürebilir. Devam edilsin mi?", "Dosyadan Veri", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    // Setting DialogResult closes the modal dialog before the long generation
                    // runs; the button is re-enabled only when an error is caught.
                    run.IsEnabled = false; window.DialogResult = true;
                    // The ECC combo index is cast straight to QrEcc, so the list order of the four
                    // items must match that enum.
                    await GenerateSerialSheetsAsync(template, values, settings, barcodeKind, (QrEcc)eccBox.SelectedIndex, quietZone, "Dosyadan Veri");
                }
                catch (Exception exception) { CorelHost.Message(exception.Message, "Dosyadan Veri"); run.IsEnabled = true; }
            };
            PrepareModernWindow(window); window.ShowDialog();
        }
        catch (Exception exception) { CorelHost.Message(exception.Message, "Dosyadan Veri"); }
    }

    /// <summary>
    /// Returns the link stored for the document, read against the local design root and download
    /// root (either may be null), or null when none is found.
    /// </summary>
    private DesignDocumentLink ReadDocumentLink(Document document)
    {
        var link = DesignDocumentLink.Read(document, new[] { _apiSettings?.LocalDesignRoot, _apiSettings?.DownloadRoot });
        // A link read from a company-named folder belongs to the signed-in company when the folder is its name.
        if (link != null && link.CompanyId == Guid.Empty && _apiClient != null && _apiClient.CurrentCompanyId != Guid.Empty
            && string.Equals(link.CompanyFolder, CompanyLocalFolderName(), StringComparison.OrdinalIgnoreCase)) link.CompanyId = _apiClient.CurrentCompanyId;
        // A link that is not yet valid, typically one rebuilt from folder names, is completed from
        // the customer and product currently selected in the panel.
        if (link != null && !link.Valid) ResolveLinkFoldersFromSelection(link);
        return link;
    }

    /// <summary>Fills a folder-read link's customer and product from the selected ones whose folders it names.</summary>
    private void ResolveLinkFoldersFromSelection(DesignDocumentLink link)
    {
        // The customer is matched by folder name when the link has no customer id, otherwise by
        // id; file-tab selectors are tried before the customer tab.
        var customer = new[] { FileCustomerSelector?.SelectedItem, CustomerSelector?.SelectedItem }.OfType<BrisaRaCustomer>().FirstOrDefault(c => link.CustomerId == Guid.Empty
            ? string.Equals(CustomerLocalFolderName(c), link.CustomerFolder, StringComparison.OrdinalIgnoreCase) : c.CustomerId == link.CustomerId);
        var product = new[] { FileProductList?.SelectedItem, CustomerProductList?.SelectedItem }.OfType<BrisaRaCustomerProduct>().FirstOrDefault(p => link.ProductId == Guid.Empty
            ? string.Equals(ProductLocalFolderName(p), link.ProductFolder, StringComparison.OrdinalIgnoreCase) : p.ProductId == link.ProductId);
        // Both must match; a partial match changes nothing, so customer and product are never
        // filled from different sources.
        if (customer == null || product == null) return;
        link.CustomerId = customer.CustomerId; link.CustomerName = customer.Name;
        link.ProductId = product.ProductId; link.ProductCode = product.ProductCode; link.ProductName = product.ProductName;
    }

    /// <summary>
    /// Prefers the customer name from the active document's link when it belongs to the signed-in
    /// company, or when no company is known. It then falls back to the file-tab customer, then the
    /// customer-tab one, and returns an empty string when none has a name.
    /// </summary>
    private string ActiveDesignCustomerName()
    {
        try
        {
            if (_corelApplication != null && _corelApplication.Documents.Count > 0)
            {
                var link = ReadDocumentLink(_corelApplication.ActiveDocument);
                if (link != null && !string.IsNullOrWhiteSpace(link.CustomerName) && (_apiClient == null || _apiClient.CurrentCompanyId == Guid.Empty || link.CompanyId == _apiClient.CurrentCompanyId))
                    return link.CustomerName.Trim();
            }
        }
        catch {}
        string fileCustomer = (FileCustomerSelector?.SelectedItem as BrisaRaCustomer)?.Name;
        if (!string.IsNullOrWhiteSpace(fileCustomer)) return fileCustomer.Trim();
        string customer = (CustomerSelector?.SelectedItem as BrisaRaCustomer)?.Name;
        return string.IsNullOrWhiteSpace(customer) ? string.Empty : customer.Trim();
    }

    /// <summary>
    /// Same priority as the customer lookup. A link counts only if it carries a product name or
    /// code, and the file tab needs a selected product. When an order line applies, its voucher and
    /// line number are added to the code, e.g. "P-10" becomes "P-10 A123-2". Returns false with all
    /// three outputs empty when no source applies.
    /// </summary>
    private bool TryResolveDesignNaming(out string customerName, out string productName, out string productCode)
    {
        customerName = productName = productCode = string.Empty;
        try
        {
            if (_corelApplication != null && _corelApplication.Documents.Count > 0)
            {
                var link = ReadDocumentLink(_corelApplication.ActiveDocument);
                if (link != null && (_apiClient == null || _apiClient.CurrentCompanyId == Guid.Empty || link.CompanyId == _apiClient.CurrentCompanyId)
                    && (!string.IsNullOrWhiteSpace(link.ProductName) || !string.IsNullOrWhiteSpace(link.ProductCode)))
                {
                    customerName = (link.CustomerName ?? string.Empty).Trim();
                    productName = (link.ProductName ?? string.Empty).Trim();
                    productCode = (link.ProductCode ?? string.Empty).Trim();
                    if (link.HasOrderLine) productCode = (productCode + " " + link.VoucherNo + "-" + link.LineNo).Trim();
                    // A link without a customer name borrows one from the fallback chain, so the
                    // result can mix link and panel data.
                    if (string.IsNullOrWhiteSpace(customerName)) customerName = ActiveDesignCustomerName();
                    return true;
                }
            }
        }
        catch {}

        var fileProduct = FileProductList?.SelectedItem as BrisaRaCustomerProduct;
        var fileCustomer = FileCustomerSelector?.SelectedItem as BrisaRaCustomer;
        if (fileProduct != null)
        {
            customerName = (fileCustomer?.Name ?? string.Empty).Trim();
            productName = (fileProduct.ProductName ?? string.Empty).Trim();
            productCode = (fileProduct.ProductCode ?? string.Empty).Trim();
            var line = SelectedOrderLine;
            if (line != null) productCode = (productCode + " " + line.VoucherNo + "-" + line.LineNo).Trim();
            return true;
        }

        // The customer-tab fallback adds no order-line suffix, unlike the file-tab branch above.
        var product = CustomerProductList?.SelectedItem as BrisaRaCustomerProduct;
        var customer = CustomerSelector?.SelectedItem as BrisaRaCustomer;
        if (product != null)
        {
            customerName = (customer?.Name ?? string.Empty).Trim();
            productName = (product.ProductName ?? string.Empty).Trim();
            productCode = (product.ProductCode ?? string.Empty).Trim();
            return true;
        }
        return false;
    }

    private DesignDocumentLink SelectedDocumentLink(BrisaRaCustomer customer, BrisaRaCustomerProduct product)
    {
        return BuildDocumentLink(customer, product, SelectedOrderLine);
    }

    private DesignDocumentLink BuildDocumentLink(BrisaRaCustomer customer, BrisaRaCustomerProduct product, BrisaRaOrderLine line)
    {
        // Reads _apiClient, customer and product without null checks, so callers must pass a
        // non-null customer and product and have the API client set. Order-line fields are filled
        // only when a line is given.
        var link = new DesignDocumentLink { CompanyId = _apiClient.CurrentCompanyId, CustomerId = customer.CustomerId, ProductId = product.ProductId, CustomerName = customer.Name, ProductCode = product.ProductCode, ProductName = product.ProductName };
        if (line != null) { link.DocumentKind = line.Kind; link.DocumentId = line.DocumentId; link.LineId = line.LineId; link.VoucherNo = line.VoucherNo; link.LineNo = line.LineNo; link.LineText = line.ShortDescription; }
        return link;
    }
}
