/*
 * Builds two CorelDRAW tool dialogs and one generator they share. The first dialog lays out
 * serial-numbered QR codes on a sheet grid. The second repeats a selected label design and fills
 * its barcode, plain and QR serial placeholders. Each click handler builds its fields in a
 * SerialDialogFields grid, restores saved choices from a JSON settings file, and on run parses and
 * checks the input, saves settings, closes the dialog and awaits GenerateSerialSheetsAsync. The
 * generator gets slot positions from SheetGrid, prepares enough pages, and for each slot either
 * draws a QR curve or duplicates the template and rewrites its text through FillSerialPlaceholders
 * and DrawQr, all inside one command group. The file also walks the WPF logical tree to list tabs
 * and buttons as shortcut targets.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel.Interop.VGCore;
using Window = System.Windows.Window;
using Grid = System.Windows.Controls.Grid;
using Page = Corel.Interop.VGCore.Page;

namespace VallaBex.Addin;

public partial class ControlUI
{
    /// <summary>
    /// Parses a decimal field with the invariant culture after turning commas into dots, so "2,5"
    /// and "2.5" both give 2.5, while "1,234.5" becomes "1.234.5" and is rejected; null reads as
    /// empty text, and any failure throws InvalidOperationException whose message starts with the
    /// field name.
    /// </summary>
    private static double ParseSerialDouble(string text, string field)
    {
        if (!double.TryParse((text ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out double value))
            throw new InvalidOperationException(field + " sayı olmalıdır.");
        return value;
    }

    /// <summary>
    /// Integer version with no comma rewrite: NumberStyles.Integer accepts surrounding whitespace
    /// and a leading sign but no group separators or decimals, so "10" passes while "1,000" or
    /// "2.0" throw with the field name in the message.
    /// </summary>
    private static int ParseSerialInt(string text, string field)
    {
        if (!int.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int value))
            throw new InvalidOperationException(field + " tam sayı olmalıdır.");
        return value;
    }

    /// <summary>
    /// Same as ParseSerialInt but 64-bit, used for the serial start and end so they can go beyond
    /// the int range.
    /// </summary>
    private static long ParseSerialLong(string text, string field)
    {
        if (!long.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long value))
            throw new InvalidOperationException(field + " tam sayı olmalıdır.");
        return value;
    }

    /// <summary>
    /// Opens the QR sheet dialog; no template shape is involved, so each grid slot gets one QR code
    /// drawn directly on the page.
    /// </summary>
    private void ToolQrCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Checked before the dialog is built, so a missing document is reported by the outer
            // catch and no window opens.
            EnsureActiveDocument();
            // The "qr." prefix keeps these saved values apart from the label dialog's "lbl." keys
            // in the same settings file.
            var fields = new SerialDialogFields("qr.", LoadJsonSettings<Dictionary<string, string>>(SerialLabelSettingsPath));
            fields.Title("İçerik", 0);
            fields.Title("Yerleşim", 1);
            fields.Add("first", "İlk metin", "", 0, 0);
            fields.Add("start", "Seri başlangıç", "1", 0, 1);
            fields.Add("end", "Seri bitiş", "100", 0, 2);
            fields.Add("format", "Seri biçimi (0000)", "0000", 0, 3);
            fields.Add("last", "Son metin", "", 0, 4);
            // Four entries whose selected index is later cast straight to QrEcc, so the list order
            // must match that enum.
            var ecc = new ComboBox { Height = 30, Margin = new Thickness(0, 3, 0, 3) };
            foreach (string label in new[] { "L (düşük)", "M (orta)", "Q (yüksek)", "H (en yüksek)" })
                ecc.Items.Add(label);
            // Restores the last error-correction level only when the stored text is an integer
            // from 0 to 3; anything else falls back to index 1, the second entry.
            ecc.SelectedIndex = fields.Saved.TryGetValue("qr.ecc", out string eccStored)
                && int.TryParse(eccStored, out int eccIndex) && eccIndex >= 0 && eccIndex < 4 ? eccIndex : 1;
            var eccLabelQr = new TextBlock { Text = "Hata düzeltme", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(eccLabelQr, 6);
            Grid.SetColumn(eccLabelQr, 0);
            // One row is always appended, and the loop then pads until index 6 exists, so the
            // combo's row is valid however many rows the earlier fields created.
            fields.Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            while (fields.Grid.RowDefinitions.Count <= 6)
                fields.Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(ecc, 6);
            Grid.SetColumn(ecc, 1);
            fields.Grid.Children.Add(eccLabelQr);
            fields.Grid.Children.Add(ecc);
            fields.Add("size", "QR boyutu (mm)", "20", 1, 0);
            fields.Add("quiet", "Sessiz bölge (modül)", "1", 1, 1);
            fields.Add("countx", "Yatay adet", "5", 1, 2);
            fields.Add("county", "Dikey adet", "8", 1, 3);
            fields.Add("gapx", "Yatay aralık (mm)", "4", 1, 4);
            fields.Add("gapy", "Dikey aralık (mm)", "4", 1, 5);
            fields.Add("sheetsx", "Yatay tabaka adedi", "1", 1, 6);
            fields.Add("sheetsy", "Dikey tabaka adedi", "1", 1, 7);
            fields.Add("sheetgap", "Tabakalar arası boşluk (mm)", "10", 1, 8);
            var qrHint = new TextBlock { Text = "Toplam adet = bitiş − başlangıç + 1. Sayfa dolunca yeni sayfa eklenir.", Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            fields.Place(qrHint, 9, 0, 5);
            var run = new Button { Content = "QR Kodları Üret", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
            fields.Place(run, 10, 0, 5);
            var dialog = new Window
            {
                Title = "QR Kod · Seri Numaralı",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = fields.Grid
            };
            // The handler is async so generation can yield to the dispatcher; every failure inside
            // it is caught here, because an exception leaving an async void handler would not
            // reach the outer catch.
            run.Click += async (_, _) =>
            {
                try
                {
                    // Here the end comes from the "end" field, whereas the label dialog derives it
                    // from a count; ReadSerial applies the same range checks either way.
                    var serial = ReadSerial(fields, fields.Text("end"));
                    // Width and height both read the size field, so every slot is a square of that
                    // side; the checked cast cannot overflow because ReadSerial caps the count at
                    // 100,000.
                    var grid = new SheetGridSettings
                    {
                        LabelWidthMm = ParseSerialDouble(fields.Text("size"), "QR boyutu"),
                        LabelHeightMm = ParseSerialDouble(fields.Text("size"), "QR boyutu"),
                        GapXMm = ParseSerialDouble(fields.Text("gapx"), "Yatay aralık"),
                        GapYMm = ParseSerialDouble(fields.Text("gapy"), "Dikey aralık"),
                        CountX = ParseSerialInt(fields.Text("countx"), "Yatay adet"),
                        CountY = ParseSerialInt(fields.Text("county"), "Dikey adet"),
                        SheetsX = ParseSerialInt(fields.Text("sheetsx"), "Yatay tabaka adedi"),
                        SheetsY = ParseSerialInt(fields.Text("sheetsy"), "Dikey tabaka adedi"),
                        SheetGapMm = ParseSerialDouble(fields.Text("sheetgap"), "Tabakalar arası boşluk"),
                        TotalLabels = checked((int)serial.Count)
                    };
                    // The quiet zone is counted in modules, not millimetres; a value from 0 to 8
                    // is accepted, and a larger one shrinks each module, since DrawQr fits matrix
                    // plus quiet zone into the same side.
                    int quiet = ParseSerialInt(fields.Text("quiet"), "Sessiz bölge");
                    if (quiet is < 0 or > 8) throw new InvalidOperationException("Sessiz bölge 0-8 modül olmalıdır.");
                    // Settings are stored before the confirmation prompt, so the choices survive
                    // even when the user declines a large run.
                    fields.Saved["qr.ecc"] = ecc.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    fields.Remember();
                    SaveJsonSettings(SerialLabelSettingsPath, fields.Saved, "serial-label-settings");
                    // Runs above 600 codes need an explicit Yes; any other answer returns with the
                    // dialog still open.
                    if (grid.TotalLabels > 600 && CorelHost.Message(grid.TotalLabels + " QR kod üretilecek; bu birkaç dakika sürebilir. Devam edilsin mi?",
                            "QR Kod", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    run.IsEnabled = false;
                    // Setting DialogResult closes the modal window, so ShowDialog returns while
                    // the awaited generation goes on afterwards.
                    dialog.DialogResult = true;
                    // A null template selects the direct QR drawing path, and PlainText as kind
                    // skips barcode font installation.
                    await GenerateSerialSheetsAsync(null, serial, grid, BarcodeKind.PlainText, (QrEcc)ecc.SelectedIndex, quiet, "QR Kod");
                }
                catch (Exception ex)
                {
                    // Re-enabling the button lets the user correct a field and run again without
                    // reopening the dialog.
                    CorelHost.Message(ex.Message, "QR Kod", MessageBoxButton.OK, MessageBoxImage.Warning);
                    run.IsEnabled = true;
                }
            };
            PrepareModernWindow(dialog);
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            CorelHost.Message(ex.Message, "QR Kod", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the label dialog, which treats the current selection as one label design and repeats
    /// it across the sheet grid with a serial value for each label.
    /// </summary>
    private void ToolSerialLabels_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A selection is required because its size seeds the label dimensions and its shapes
            // become the template that is later duplicated and deleted.
            EnsureSelection();
            var document = _corelApplication.ActiveDocument;
            // The active selection is copied into a new ShapeRange so the template stays fixed
            // even if the selection changes while the dialog is open.
            var selection = _corelApplication.CreateShapeRange();
            selection.AddRange(_corelApplication.ActiveSelectionRange);
            // The selection size is in document units and is converted so it matches the dialog's
            // millimetre fields.
            double selW = ToMillimeters(selection.SizeWidth);
            double selH = ToMillimeters(selection.SizeHeight);
            var fields = new SerialDialogFields("lbl.", LoadJsonSettings<Dictionary<string, string>>(SerialLabelSettingsPath));
            fields.Title("Barkod ve seri numara", 0);
            fields.Title("Etiket ve tabaka düzeni", 1);
            var kind = new ComboBox { Height = 30, Margin = new Thickness(0, 3, 0, 3) };
            foreach (string label in new[] { "Code 128 (Libre Barcode 128)", "Code 39 (Libre Barcode 39)", "EAN-13 (12-13 haneli seri)", "Düz metin (yazı tipine dokunma)" })
                kind.Items.Add(label);
            // Barcode kind is restored like the ECC box, but falls back to index 0, Code 128, when
            // nothing valid was saved.
            kind.SelectedIndex = fields.Saved.TryGetValue("lbl.kind", out string kindStored) && int.TryParse(kindStored, out int kindIndex) && kindIndex is >= 0 and < 4 ? kindIndex : 0;
            var kindLabel = new TextBlock { Text = "Barkod türü (#)", VerticalAlignment = VerticalAlignment.Center };
            while (fields.Grid.RowDefinitions.Count <= 1) fields.Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(kindLabel, 1); Grid.SetColumn(kindLabel, 0);
            Grid.SetRow(kind, 1); Grid.SetColumn(kind, 1);
            fields.Grid.Children.Add(kindLabel); fields.Grid.Children.Add(kind);
            fields.Add("first", "İlk metin", "", 0, 1);
            fields.Add("start", "Seri başlangıç", "1", 0, 2);
            fields.Add("format", "Seri biçimi (0000)", "000000", 0, 3);
            fields.Add("last", "Son metin", "", 0, 4);
            // This dialog takes a label count instead of an end number; the end value is worked
            // out from it when the run starts.
            fields.Add("total", "Toplam etiket sayısı", "100", 0, 5);
            fields.Add("qrsize", "QR sessiz bölge (modül)", "1", 0, 6);
            // Same four levels in the same order as the QR dialog, since the index is cast to
            // QrEcc at run time.
            var eccBox = new ComboBox { Height = 30, Margin = new Thickness(0, 3, 0, 3) };
            foreach (string label in new[] { "L (düşük)", "M (orta)", "Q (yüksek)", "H (en yüksek)" })
                eccBox.Items.Add(label);
            eccBox.SelectedIndex = fields.Saved.TryGetValue("lbl.ecc", out string eccStored) && int.TryParse(eccStored, out int eccIndex) && eccIndex is >= 0 and < 4 ? eccIndex : 1;
            var eccLabel = new TextBlock { Text = "QR hata düzeltme ($)", VerticalAlignment = VerticalAlignment.Center };
            while (fields.Grid.RowDefinitions.Count <= 8) fields.Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(eccLabel, 8); Grid.SetColumn(eccLabel, 0);
            Grid.SetRow(eccBox, 8); Grid.SetColumn(eccBox, 1);
            fields.Grid.Children.Add(eccLabel); fields.Grid.Children.Add(eccBox);
            // Defaults are written with at most two decimals in invariant culture, so
            // ParseSerialDouble reads them back unchanged.
            fields.Add("w", "Etiket eni (mm)", selW.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 1, 0);
            fields.Add("h", "Etiket boyu (mm)", selH.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 1, 1);
            fields.Add("gapx", "Yatay aralık (mm)", "2", 1, 2);
            fields.Add("gapy", "Dikey aralık (mm)", "2", 1, 3);
            fields.Add("countx", "Yatay adet", "4", 1, 4);
            fields.Add("county", "Dikey adet", "10", 1, 5);
            fields.Add("sheetsx", "Yatay tabaka adedi", "1", 1, 6);
            fields.Add("sheetsy", "Dikey tabaka adedi", "1", 1, 7);
            fields.Add("sheetgap", "Tabakalar arası boşluk (mm)", "10", 1, 8);
            // The dialog inherits the active object size every time.
            fields.Boxes["w"].Text = selW.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            fields.Boxes["h"].Text = selH.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            var hint = new TextBlock
            {
                Text = "Seçili tasarım bir etiket sayılır. Metin yer tutucuları: # = barkod yazı tipiyle kodlanmış seri, @ = okunabilir düz seri, $ = QR kod. Barkod için ayrı bir metin nesnesi kullanın (içinde yalnız #).",
                Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            };
            fields.Place(hint, 9, 0, 5);
            var run = new Button { Content = "Etiketleri Üret", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
            fields.Place(run, 10, 0, 5);
            var dialog = new Window
            {
                Title = "Seri Barkodlu Etiket",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = fields.Grid
            };
            run.Click += async (_, _) =>
            {
                try
                {
                    // The count is parsed first so the end can be derived: start 1 with total 100
                    // gives end 100, and a total of zero or less makes the end smaller than the
                    // start, which ReadSerial rejects.
                    int total = ParseSerialInt(fields.Text("total"), "Toplam etiket sayısı");
                    long startForEnd = ParseSerialLong(fields.Text("start"), "Seri başlangıç");
                    var serial = ReadSerial(fields, (startForEnd + total - 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    var grid = new SheetGridSettings
                    {
                        LabelWidthMm = ParseSerialDouble(fields.Text("w"), "Etiket eni"),
                        LabelHeightMm = ParseSerialDouble(fields.Text("h"), "Etiket boyu"),
                        GapXMm = ParseSerialDouble(fields.Text("gapx"), "Yatay aralık"),
                        GapYMm = ParseSerialDouble(fields.Text("gapy"), "Dikey aralık"),
                        CountX = ParseSerialInt(fields.Text("countx"), "Yatay adet"),
                        CountY = ParseSerialInt(fields.Text("county"), "Dikey adet"),
                        SheetsX = ParseSerialInt(fields.Text("sheetsx"), "Yatay tabaka adedi"),
                        SheetsY = ParseSerialInt(fields.Text("sheetsy"), "Dikey tabaka adedi"),
                        SheetGapMm = ParseSerialDouble(fields.Text("sheetgap"), "Tabakalar arası boşluk"),
                        TotalLabels = total
                    };
                    int quiet = ParseSerialInt(fields.Text("qrsize"), "QR sessiz bölge");
                    if (quiet is < 0 or > 8) throw new InvalidOperationException("QR sessiz bölge 0-8 modül olmalıdır.");
                    // The combo index maps one to one onto the four list entries: 0 Code 128, 1
                    // Code 39, 2 EAN-13, 3 plain text.
                    var barcode = kind.SelectedIndex == 0 ? BarcodeKind.Code128
                        : kind.SelectedIndex == 1 ? BarcodeKind.Code39
                        : kind.SelectedIndex == 2 ? BarcodeKind.Ean13 : BarcodeKind.PlainText;
                    // As in the QR dialog, settings are saved before validation and the size
                    // prompt, so even a rejected layout is remembered next time.
                    fields.Saved["lbl.kind"] = kind.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    fields.Saved["lbl.ecc"] = eccBox.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    fields.Remember();
                    SaveJsonSettings(SerialLabelSettingsPath, fields.Saved, "serial-label-settings");
                    // Grid validation and trial encoding of the first and last serial values run
                    // before the dialog closes, so a bad layout or a value the chosen barcode
                    // cannot encode shows as a warning and no shape is created.
                    SheetGrid.Validate(grid);
                    BarcodeText.Encode(barcode, serial.ValueAt(0)); // verify the first value encodes
                    BarcodeText.Encode(barcode, serial.ValueAt(serial.Count - 1));
                    if (total > 600 && CorelHost.Message(total + " etiket üretilecek; bu birkaç dakika sürebilir. Devam edilsin mi?",
                            "Seri Barkodlu Etiket", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    run.IsEnabled = false;
                    dialog.DialogResult = true;
                    // The copied selection is passed as the template; the generator deletes it
                    // once all duplicates are made.
                    await GenerateSerialSheetsAsync(selection, serial, grid, barcode, (QrEcc)eccBox.SelectedIndex,
                        quiet, "Seri Barkodlu Etiket");
                }
                catch (Exception ex)
                {
                    CorelHost.Message(ex.Message, "Seri Barkodlu Etiket", MessageBoxButton.OK, MessageBoxImage.Warning);
                    run.IsEnabled = true;
                }
            };
            PrepareModernWindow(dialog);
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            CorelHost.Message(ex.Message, "Seri Barkodlu Etiket", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds the serial range from the start field and the given end text: start must be zero or
    /// more, end must not be below start, and the inclusive count may be at most 100,000, so start
    /// 1 with end 100000 passes while end 100001 throws.
    /// </summary>
    private static SerialSpec ReadSerial(SerialDialogFields fields, string endText)
    {
        long start = ParseSerialLong(fields.Text("start"), "Seri başlangıç");
        long end = ParseSerialLong(endText, "Seri bitiş");
        if (start < 0) throw new InvalidOperationException("Seri başlangıç negatif olamaz.");
        if (end < start) throw new InvalidOperationException("Seri bitiş, başlangıçtan küçük olamaz.");
        if (end - start + 1 > 100_000) throw new InvalidOperationException("Tek seferde en çok 100.000 etiket üretilebilir.");
        // First and Last are taken from their text fields as typed, and Digits comes from the
        // format field through SerialSpec.DigitsFromFormat.
        return new SerialSpec
        {
            First = fields.Text("first"),
            Start = start,
            End = end,
            Digits = SerialSpec.DigitsFromFormat(fields.Text("format")),
            Last = fields.Text("last")
        };
    }

    // Shared generator: builds each label on its sheet position. A barcode is
    // encoded by typing the encoded string into a placed design that uses a
    // barcode font; a QR is drawn as one curve.
    private async Task GenerateSerialSheetsAsync(ShapeRange template, IValueSource serial, SheetGridSettings grid,
        BarcodeKind barcode, QrEcc ecc, int quietModules, string title)
    {
        var document = _corelApplication.ActiveDocument;
        string fontNote = "";
        // Barcode fonts matter only when text is typed in a barcode font, so plain-text and
        // QR-only runs skip installation.
        if (barcode != BarcodeKind.PlainText)
        {
            // Installation runs on a thread-pool thread to keep the UI responsive; a failure
            // becomes a note and an empty list, so generation still goes ahead with the fonts
            // already present.
            var installedFonts = await Task.Run(() =>
            {
                try { return BarcodeFontInstaller.EnsureInstalled(); }
                catch (Exception exception) { fontNote = " Barkod yazı tipleri kurulamadı; barkodlar okunamayabilir: " + exception.Message; return new List<string>(); }
            });
            // A non-empty list means fonts were installed in this call and the note becomes a
            // restart hint; after a failure the list is empty and the failure note stays.
            if (installedFonts.Count > 0)
                fontNote = " Barkod yazı tipleri bu çalışmada kuruldu; CorelDRAW yazı tipi listesini görmezse programı yeniden başlatın.";
        }
        // Any exception from SheetGrid.Slots is thrown before the command group opens, so no group
        // is left open.
        var slots = SheetGrid.Slots(grid);
        var created = _corelApplication.CreateShapeRange();
        ToolsStatusText.Text = title + ": üretiliyor…";
        // Everything made below is one undoable command group, and the finally block closes it
        // even when an exception stops the loop part way.
        document.BeginCommandGroup(title);
        try
        {
            // unit is the number of document units in one millimetre; every millimetre value from
            // the grid and the slots is multiplied by it before it reaches CorelDRAW.
            double unit = _corelApplication.ConvertUnits(1, cdrUnit.cdrMillimeter, document.Unit);
            var basePage = document.ActivePage;
            int pageCount = grid.PageCount;
            var pages = new List<Page> { basePage };
            // Only runs needing more than one sheet touch other pages; the active page is always
            // entry 0 of the list.
            if (pageCount > 1)
            {
                // Reuse pages that already follow the active page; add only the missing ones.
                int existing = document.Pages.Count - basePage.Index;
                // Pages.Count minus the active page's index is the number of pages already after
                // it: with 5 pages, the third active and 4 sheets needed, 2 exist and 1 is added.
                if (existing < pageCount - 1) document.AddPages(pageCount - 1 - existing);
                // Pages are taken by consecutive index from the active page, so slot page numbers
                // map onto the active page and the ones right after it.
                for (int p = 1; p < pageCount; p++) pages.Add(document.Pages[basePage.Index + p]);
            }
            // Size sheets only after every page exists.
            foreach (var sheetPage in pages)
                sheetPage.SetSize(grid.PageWidthMm * unit, grid.PageHeightMm * unit);

            int done = 0;
            // Slot order sets the serial order: slot.Index picks the value and the ColumnsAt row,
            // and slot.Page picks the target page.
            foreach (var slot in slots)
            {
                var page = pages[slot.Page];
                string value = serial.ValueAt(slot.Index);
                // Slot X and Y are millimetres from the page's top-left corner; Y is subtracted
                // because the page's Y coordinates grow upward.
                double left = page.LeftX + slot.X * unit;
                double top = page.TopY - slot.Y * unit;
                if (template == null)
                {
                    // In QR mode the label width is the code's side, and the code's top-left sits
                    // at the slot corner.
                    var matrix = QrEncoder.Encode(value, ecc);
                    var shape = DrawQr(page.ActiveLayer, matrix, left, top, grid.LabelWidthMm * unit, quietModules);
                    created.Add(shape);
                }
                else
                {
                    // The duplicate starts on the template's layer, so designs for later pages are
                    // moved to that page's active layer before positioning.
                    var design = template.Duplicate(0, 0);
                    if (slot.Page > 0) design.MoveToLayer(page.ActiveLayer);
                    design.SetPositionEx(cdrReferencePoint.cdrTopLeft, left, top);
                    // Encoded once per label and reused for every '#' placeholder in the design.
                    string encoded = BarcodeText.Encode(barcode, value);
                    // QR placeholders are only collected during the walk and replaced afterwards,
                    // so no shape is deleted while design.Shapes is being enumerated.
                    var qrPlaceholders = new List<Shape>();
                    string[] columns = serial.ColumnsAt(slot.Index);
                    foreach (Shape shape in design.Shapes)
                        FillSerialPlaceholders(shape, value, columns, barcode, encoded, qrPlaceholders);
                    foreach (var placeholder in qrPlaceholders)
                    {
                        double pl = placeholder.LeftX, pt = placeholder.TopY;
                        // The code is a square on the smaller side of the placeholder, anchored at
                        // its top-left, so a 30 by 20 mm text box yields a 20 mm code.
                        double side = Math.Min(placeholder.SizeWidth, placeholder.SizeHeight);
                        var layer = placeholder.Layer;
                        var matrix = QrEncoder.Encode(value, ecc);
                        var shape = DrawQr(layer, matrix, pl, pt, side, quietModules);
                        // The placeholder text shape is removed once the curve replaces it, so
                        // only the drawn code remains in the design.
                        placeholder.Delete();
                        created.Add(shape);
                    }
                    created.AddRange(design);
                }
                // Every 25 labels the status updates, and Task.Yield hands control back to the
                // dispatcher so the text can repaint before the loop resumes.
                if (++done % 25 == 0)
                {
                    ToolsStatusText.Text = title + ": " + done + " / " + slots.Count + "…";
                    await Task.Yield();
                }
            }
            // The template is deleted so only the generated copies remain, inside the same command
            // group.
            if (template != null) template.Delete();
            // Selecting the results is a convenience; if it fails, the run still counts as
            // finished.
            try { created.CreateSelection(); }
            catch { /* ignored */ }
        }
        finally
        {
            document.EndCommandGroup();
            _corelApplication.Refresh();
        }
        // Status reports the label count, the page count, the first and last serial values and any
        // font note gathered at the start.
        ToolsStatusText.Text = title + ": " + slots.Count + " etiket üretildi (" + grid.PageCount + " sayfa); seri "
            + serial.ValueAt(0) + " … " + serial.ValueAt(serial.Count - 1) + "." + fontNote;
    }

    /// <summary>
    /// Rewrites the text placeholders of one shape from a duplicated design: {n} column references
    /// first, then $, # or @; groups are searched recursively and other non-text shapes are left
    /// alone.
    /// </summary>
    private void FillSerialPlaceholders(Shape shape, string value, string[] columns, BarcodeKind kind,
        string encoded, List<Shape> qrPlaceholders)
    {
        if (shape.Type == cdrShapeType.cdrGroupShape)
        {
            // Children are copied to a list before recursing, so the walk does not iterate the
            // live collection while text is changed.
            var children = new List<Shape>();
            foreach (Shape child in shape.Shapes) children.Add(child);
            foreach (Shape child in children) FillSerialPlaceholders(child, value, columns, kind, encoded, qrPlaceholders);
            return;
        }
        if (shape.Type != cdrShapeType.cdrTextShape) return;
        string text = shape.Text.Story.Text;
        if (string.IsNullOrEmpty(text)) return;
        // Column references resolve before the other markers, so a column value that itself holds
        // $, # or @ is then treated as a placeholder.
        if (text.IndexOf('{') >= 0)
        {
            // {n} pulls column n of the row, so each sheet position carries its
            // own value.
            string resolved = System.Text.RegularExpressions.Regex.Replace(text, "\\{(\\d+)\\}", m =>
            {
                // {n} is 1-based: with columns ["A","B"], "{2}-{3}" becomes "B-{3}", because
                // out-of-range or missing columns keep the literal; a digit run too large for int
                // makes int.Parse throw.
                int index = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                return columns != null && index >= 1 && index <= columns.Length ? columns[index - 1]
                    : m.Value;
            });
            // Story text is written only when a substitution really changed it.
            if (!string.Equals(resolved, text, StringComparison.Ordinal))
            {
                shape.Text.Story.Text = resolved;
                text = resolved;
            }
        }
        // Any $ marks the whole shape as a QR placeholder; the shape is deleted later, so other
        // text or markers in it are lost.
        if (text.Contains("$"))
        {
            qrPlaceholders.Add(shape);
            return;
        }
        // # wins over @: a shape holding both gets only its # replaced, and @ stays literal.
        if (text.Contains("#"))
        {
            // With the plain-text kind the raw serial replaces #; other kinds insert the
            // barcode-encoded string.
            shape.Text.Story.Text = text.Replace("#", kind == BarcodeKind.PlainText ? value : encoded);
            // The barcode font is applied to the whole story, so any other text in the same object
            // switches font as well, which is why the hint asks for a separate object.
            string font = BarcodeText.FontFor(kind);
            if (font != null) shape.Text.Story.Font = font;
        }
        else if (text.Contains("@"))
        {
            shape.Text.Story.Text = text.Replace("@", value);
        }
    }

    /// <summary>
    /// Draws a QR matrix as one black curve whose side, quiet zone included, equals size; rows are
    /// scanned left to right and each run of dark modules becomes one rectangular subpath.
    /// </summary>
    private Shape DrawQr(Layer layer, bool[,] matrix, double left, double top, double size, int quietModules)
    {
        // Only GetLength(0) is read, so rows and columns are taken as equal: 21 modules with quiet
        // 1 and size 20 give total 23, a module of 20/23 ≈ 0.87, and an origin shifted one module
        // right and down.
        int total = matrix.GetLength(0) + 2 * quietModules;
        double module = size / total;
        double originX = left + quietModules * module;
        double originY = top - quietModules * module;
        var curve = _corelApplication.CreateCurve(_corelApplication.ActiveDocument);
        int dim = matrix.GetLength(0);
        for (int y = 0; y < dim; y++)
        {
            int x = 0;
            while (x < dim)
            {
                // Light modules produce no geometry and show whatever lies beneath.
                if (!matrix[y, x]) { x++; continue; }
                int start = x;
                while (x < dim && matrix[y, x]) x++;
                // One rectangle per run of dark modules; y measured
                // downward from the label top.
                double xa = originX + start * module;
                // x now points one past the last dark module, so xb is the run's right edge.
                double xb = originX + x * module;
                double ya = originY - y * module;
                double yb = originY - (y + 1) * module;
                var sub = curve.CreateSubPath(xa, ya);
                sub.AppendLineSegment(xb, ya);
                sub.AppendLineSegment(xb, yb);
                sub.AppendLineSegment(xa, yb);
                sub.Closed = true;
            }
        }
        // All subpaths go into one curve, giving a single shape per code and keeping shape counts
        // low on large runs.
        var shape = layer.CreateCurve(curve);
        // Black fill with no outline keeps each module at its exact computed size.
        shape.Fill.UniformColor.RGBAssign(0, 0, 0);
        shape.Outline.SetNoOutline();
        return shape;
    }

    // Collects every logical descendant of type T below root.
    private static void CollectLogicalDescendants<T>(DependencyObject root, List<T> result) where T : DependencyObject
    {
        // A null root yields nothing; the root itself is never added, only its descendants,
        // depth-first in logical-tree order.
        if (root == null) return;
        // Logical children can include plain content such as strings, which OfType filters out
        // before recursing.
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            // Matches are still searched further, so nested matches are collected too.
            if (child is T typed) result.Add(typed);
            CollectLogicalDescendants(child, result);
        }
    }

    // Tabs and their buttons as shortcut targets; a button's id is its owner
    // tab plus its caption, numbered when the same id repeats.
    private List<ShortcutTarget> DiscoverShortcutTargets()
    {
        // Tab targets come first, then buttons grouped under their tab header.
        var result = new List<ShortcutTarget>();
        var tabs = MainTabs.Items.OfType<TabItem>().ToList();
        foreach (var tab in tabs)
        {
            // Unnamed tabs get no tab target because the id is built from the name, though their
            // buttons are still listed in the second loop.
            if (string.IsNullOrEmpty(tab.Name)) continue;
            result.Add(new ShortcutTarget { Id = "tab:" + tab.Name, Label = tab.Header?.ToString() ?? tab.Name,
                GroupLabel = "Sekmeler", Tab = tab });
        }
        // Seeding the set with tab ids keeps button ids from colliding with them.
        var taken = new HashSet<string>(result.Select(t => t.Id));
        foreach (var tab in tabs)
        {
            var buttons = new List<Button>();
            CollectLogicalDescendants(tab, buttons);
            // The group label is the tab's header text, falling back to its name.
            string group = tab.Header?.ToString() ?? tab.Name;
            foreach (var button in buttons)
            {
                string label = ButtonLabel(button);
                string baseId = "button:" + tab.Name + "/" + label;
                string id = baseId;
                int counter = 2;
                while (taken.Contains(id)) id = baseId + " #" + counter++;
                // Repeated ids are numbered from 2 in logical-tree order: three "Save" buttons on
                // tab Main become "button:Main/Save", then "#2" and "#3", so reordering buttons
                // changes which one owns which id.
                taken.Add(id);
                result.Add(new ShortcutTarget { Id = id, Label = label, GroupLabel = group, Button = button });
            }
        }
        return result;
    }

}
