/*
 * Provides the numbering and export helpers of the add-in's control panel on top of the CorelDRAW
 * object model. The PDF export click handler shows a small WPF form built with CreateFormGrid and
 * suggests a file name from design naming data or from the document name plus a quantity read from
 * the page name. It then writes EPS when the design contains a symbol, or sets the PDF options,
 * publishes, and passes the result through PublishFileAtomically, which moves a file into place
 * only once a non-empty one exists. Numbered copies duplicate the selection in a grid and replace
 * '#' placeholders in text shapes, descending into groups.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Builds a two-column form grid, 155 wide for labels and 195 for controls, with the
        /// requested number of auto-height rows; callers place children by row index, so rows must
        /// exceed the highest index they use.
        /// </summary>
        private static Grid CreateFormGrid(int rows)
        {
            var grid = new Grid { Margin = new Thickness(14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(155) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(195) });
            for (var row = 0; row < rows; row++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return grid;
        }

        /// <summary>
        /// Duplicates the selection columns × rows times and numbers the copies from first in
        /// row-major order; with first=7, padding=3, columns=2 and rows=2, the top row gets 007 and
        /// 008 and the next row 009 and 010. Everything runs in one command group, so a single undo
        /// reverts the copies and the deletion of the source.
        /// </summary>
        private void CreateNumberedCopies(int first, int padding, int columns, int rows, double stepXmm, double stepYmm, bool bottomUp, bool convertText, BarcodeKind kind = BarcodeKind.PlainText)
        {
            var doc = _corelApplication.ActiveDocument;
            var source = _corelApplication.ActiveSelectionRange;
            // Document units per millimetre; multiplying the mm steps by it keeps the offsets
            // correct whatever unit the document uses.
            var unitFactor = _corelApplication.ConvertUnits(1, Corel.Interop.VGCore.cdrUnit.cdrMillimeter, doc.Unit);
            double stepX = stepXmm * unitFactor, stepY = stepYmm * unitFactor;
            var allCopies = _corelApplication.CreateShapeRange();
            int number = first;
            doc.BeginCommandGroup("Numaralandırma");
            try
            {
                for (var row = 0; row < rows; row++)
                    for (var column = 0; column < columns; column++)
                    {
                        // Each copy is offset from the source, not from the previous copy, so row
                        // 0, column 0 lands on the source itself; rows go toward negative Y unless
                        // bottomUp flips them.
                        var copy = source.Duplicate(column * stepX, (bottomUp ? row : -row) * stepY);
                        // A pattern of zeros pads the number, with at least one digit even when
                        // padding is 0 or negative; padding 4 turns 12 into "0012", and longer
                        // numbers are never cut.
                        string value = number.ToString(new string('0', Math.Max(1, padding)), System.Globalization.CultureInfo.InvariantCulture);
                        number++;
                        foreach (Corel.Interop.VGCore.Shape shape in copy.Shapes)
                            ReplaceNumberPlaceholders(shape, value, convertText, kind);
                        allCopies.AddRange(copy);
                    }
                // The source is removed only after every copy exists; if anything throws earlier,
                // the finally block still closes the command group and refreshes.
                source.Delete();
                allCopies.CreateSelection();
                // number was already incremented past the last copy, so number - 1 is the last
                // value written.
                ToolsStatusText.Text = allCopies.Count + " nesne üretildi; numaralar " + first + "–" + (number - 1) + " arasında işlendi.";
            }
            finally { doc.EndCommandGroup(); _corelApplication.Refresh(); }
        }

        /// <summary>
        /// Only text shapes containing '#' are changed, so font swapping and conversion to curves
        /// never touch other shapes; groups are walked recursively to reach nested text.
        /// </summary>
        private static void ReplaceNumberPlaceholders(Corel.Interop.VGCore.Shape shape, string number, bool convertText, BarcodeKind kind = BarcodeKind.PlainText)
        {
            if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
            {
                // The children are gathered into a list first, so the recursive calls, which edit
                // text and may convert shapes to curves, do not run while the group's live
                // collection is being enumerated.
                var children = new List<Corel.Interop.VGCore.Shape>();
                foreach (Corel.Interop.VGCore.Shape child in shape.Shapes) children.Add(child);
                foreach (var child in children) ReplaceNumberPlaceholders(child, number, convertText, kind);
                return;
            }
            if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrTextShape) return;
            var text = shape.Text.Story.Text;
            if (!text.Contains("#")) return;
            // Every '#' in the story receives the same encoded value, so a story with two
            // placeholders shows the number twice.
            shape.Text.Story.Text = text.Replace("#", BarcodeText.Encode(kind, number));
            // Barcode kinds that need a dedicated font switch the story to it.
            var swappedFont = BarcodeText.FontFor(kind);
            if (swappedFont != null)
                shape.Text.Story.Font = swappedFont;
            // Conversion follows the font swap, so the curves keep the outline of the barcode
            // font.
            if (convertText) shape.ConvertToCurves();
        }

        /// <summary>
        /// Export handler: it requires an active document, shows a modal form with the quantity and
        /// a selection-only option, and on save builds the file name, asks for a path and writes
        /// EPS or PDF. Exceptions raised while building or showing the form appear as a warning
        /// message.
        /// </summary>
        private void ToolExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureActiveDocument();
                var document = _corelApplication.ActiveDocument;
                // The quantity is prefilled from trailing digits in the active page's name, or
                // "0".
                var quantity = DialogTextBox(GetQuantityFromPageName(document.ActivePage.Name));
                // The option is checked and enabled only when something is selected, so
                // selection-only export cannot be chosen with an empty selection.
                var selectedOnly = new CheckBox { Content = "Yalnızca seçili nesneler", IsChecked = _corelApplication.ActiveSelectionRange.Count > 0, IsEnabled = _corelApplication.ActiveSelectionRange.Count > 0, Margin = new Thickness(0, 8, 0, 8) };
                var grid = CreateFormGrid(4);
                AddDialogRow(grid, 0, "Adet", quantity);
                Grid.SetRow(selectedOnly, 1); Grid.SetColumn(selectedOnly, 1); grid.Children.Add(selectedOnly);
                var save = new Button { Content = "PDF Olarak Kaydet", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
                Grid.SetRow(save, 2); Grid.SetColumnSpan(save, 2); grid.Children.Add(save);
                var note = new TextBlock { Text = "PDF/X uyumlu CMYK ayarlarıyla yayımlanır. Symbol kullanılan tasarımlarda EPS olarak (native renk) aktarılır.", Foreground = Brushes.DimGray, Margin = new Thickness(0, 8, 0, 0) };
                Grid.SetRow(note, 3); Grid.SetColumnSpan(note, 2); grid.Children.Add(note);
                var dialog = new Window { Title = "PDF'e Aktar", Width = 390, Height = 245, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = grid };
                save.Click += (_, __) =>
                {
                    string customerName, productName, productCode;
                    // Resolved design naming gives the print name; otherwise the document name,
                    // the trimmed quantity (blank becomes "0") and "_Adet" are joined, so
                    // "Etiket.cdr" with " 250 " gives "Etiket_250_Adet".
                    var baskiBase = TryResolveDesignNaming(out customerName, out productName, out productCode)
                        ? BaskiPrintFileName(customerName, productName, productCode, quantity.Text)
                        : Path.GetFileNameWithoutExtension(document.Name) + "_" + (string.IsNullOrWhiteSpace(quantity.Text) ? "0" : quantity.Text.Trim()) + "_Adet";
                    // Also falls back when naming resolved but every part came out blank after
                    // cleaning.
                    if (string.IsNullOrWhiteSpace(baskiBase)) baskiBase = Path.GetFileNameWithoutExtension(document.Name) + "_" + (string.IsNullOrWhiteSpace(quantity.Text) ? "0" : quantity.Text.Trim()) + "_Adet";
                    // Symbol içeren tasarımlar EPS olarak aktarılır.
                    var hasSymbol = DesignHasSymbol(document, selectedOnly.IsChecked == true);
                    var dialogSave = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = hasSymbol ? "EPS Kaydet" : "PDF Kaydet",
                        Filter = hasSymbol ? "Encapsulated PostScript (*.eps)|*.eps" : "Adobe PDF (*.pdf)|*.pdf",
                        FileName = SanitizeFileName(baskiBase),
                        AddExtension = true,
                        DefaultExt = hasSymbol ? ".eps" : ".pdf",
                        OverwritePrompt = true
                    };
                    // Cancelling the save dialog leaves the form open and writes nothing.
                    if (dialogSave.ShowDialog() != true) return;
                    if (hasSymbol)
                    {
                        // The EPS range follows the same checkbox as the PDF path: the selection
                        // or the current page.
                        var range = selectedOnly.IsChecked == true ? Corel.Interop.VGCore.cdrExportRange.cdrSelection : Corel.Interop.VGCore.cdrExportRange.cdrCurrentPage;
                        PublishEpsAtomically(_corelApplication, document, dialogSave.FileName, range);
                        // Setting DialogResult closes the modal form.
                        dialog.DialogResult = true;
                        ToolsStatusText.Text = "Symbol tespit edildi, EPS oluşturuldu: " + dialogSave.FileName;
                        return;
                    }
                    // Options are set on the document's PDFSettings before PublishToPDF so that
                    // the publish call uses them; text stays live with fonts embedded and
                    // overprints kept.
                    dynamic settings = document.PDFSettings;
                    settings.PublishRange = selectedOnly.IsChecked == true ? 3 : 1;
                    settings.TextAsCurves = false;
                    settings.EmbedFonts = true;
                    settings.Overprints = true;
                    settings.ColorMode = 2;
                    settings.OutputSpotColorsAs = 0;
                    // No staging folder is passed, so the scratch file goes under the user's temp
                    // path before it replaces the chosen file.
                    PublishFileAtomically(dialogSave.FileName, path => document.PublishToPDF(path));
                    dialog.DialogResult = true;
                    ToolsStatusText.Text = "PDF oluşturuldu: " + dialogSave.FileName;
                };
                PrepareModernWindow(dialog);
                // Focusing and selecting the quantity on load lets typing replace the prefilled
                // value at once.
                dialog.Loaded += (_, __) => { quantity.Focus(); Keyboard.Focus(quantity); quantity.SelectAll(); };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "PDF'e Aktar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string GetQuantityFromPageName(string pageName)
        {
            // Takes the last run of digits at the end of the name, optionally followed by "adet"
            // in any case; "Sayfa 1 500 Adet" gives "500", "Kapak" gives "0", and null is read as
            // empty.
            var match = Regex.Match(pageName ?? string.Empty, @"(\d+)\s*(?:adet)?\s*$", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : "0";
        }

        /// <summary>
        /// Each character invalid in a file name, path separators included, becomes '_', so the
        /// result is a bare name; value must not be null.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '_');
            return value;
        }

        /// <summary>
        /// Null becomes empty; Turkish letters are mapped to ASCII, then invalid characters are
        /// replaced and the ends trimmed, so " Çiğdem Şişe " becomes "Cigdem Sise".
        /// </summary>
        private static string BaskiFileNameText(string value)
        {
            // Türkçe karakterleri ASCII'ye indir — baskı PDF dosya adı ve metin placeholder için.
            // "İ" NFD'de "I" + combining U+0307 olur; birleşik işaretler ayrıca temizlenir.
            return SanitizeFileName((value ?? string.Empty)
                .Replace('Ç', 'C').Replace('ç', 'c').Replace('ğ', 'g').Replace('Ğ', 'G').Replace('ı', 'i').Replace('İ', 'I')
                .Replace('ö', 'o').Replace('Ö', 'O').Replace('ş', 's').Replace('Ş', 'S').Replace('ü', 'u').Replace('Ü', 'U')
                .Replace("̇", string.Empty).Replace("̧", string.Empty)).Trim();
        }

        /// <summary>
        /// Uses the configured local design root, or a folder under the user's Documents when none
        /// is set, and returns its "pdf" subfolder without creating it.
        /// </summary>
        private string BaskiPdfDirectory()
        {
            var root = _apiSettings?.LocalDesignRoot;
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BrisaRa Tasarımlar");
            return Path.Combine(root, "pdf");
        }

        /// <summary>"100_mm_x_20_mm_ebatında" / "parfum_ebatinda" gibi ölçü takılarını etiketten atar.</summary>
        internal static string TrimLabelNameAtSize(string labelName)
        {
            // Blank input gives empty; otherwise the cut falls at the earliest of either marker,
            // found case-insensitively.
            if (string.IsNullOrWhiteSpace(labelName)) return string.Empty;
            var cut = -1;
            foreach (var marker in new[] { "ebatında", "ebatinda" })
            {
                var index = labelName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index >= 0 && (cut < 0 || index < cut)) cut = index;
            }
            // Only the text before the marker is kept, and a trailing "W mm x H mm" is removed
            // from it; "Parfum_100_mm_x_20_mm_ebatında_etiket" becomes "Parfum". Names without a
            // marker are only trimmed below.
            if (cut >= 0) labelName = Regex.Replace(labelName.Substring(0, cut), @"[\s_\-]*\d+(?:[.,]\d+)?[\s_]*mm[\s_]*x[\s_]*\d+(?:[.,]\d+)?[\s_]*mm[\s_\-]*$", string.Empty, RegexOptions.IgnoreCase);
            // Strips whitespace, then leading and trailing '-', '_', ',' and '.', then whitespace
            // again.
            return labelName.Trim().Trim('-', '_', ',', '.').Trim();
        }

        /// <summary>
        /// Joins cleaned customer, size-trimmed product and code with '_' and skips blank parts,
        /// then appends the quantity and "Adet" only when a quantity is given; ("Musteri", "Sabun
        /// 50 mm x 30 mm ebatında", "K12", "1000") gives "Musteri_Sabun_K12_1000_Adet".
        /// </summary>
        private static string BaskiPdfBaseName(string customerName, string productName, string productCode, string quantityText = null)
        {
            productName = TrimLabelNameAtSize(productName);
            var quantity = BaskiFileNameText(quantityText);
            var parts = new List<string>(new[] { customerName, productName, productCode }.Select(BaskiFileNameText).Where(part => !string.IsNullOrWhiteSpace(part)));
            if (!string.IsNullOrWhiteSpace(quantity)) { parts.Add(quantity); parts.Add("Adet"); }
            return string.Join("_", parts);
        }

        /// <summary>PDF dosya adı = tasarım adı parçaları + adet + "Adet".</summary>
        private static string BaskiPrintFileName(string customerName, string productName, string productCode, string quantityText)
        {
            // Same joining rule with parts from PrintFileNameParts; if every part and the quantity
            // are blank the result is empty, which the export handler replaces with its fallback.
            var quantity = BaskiFileNameText(quantityText);
            var parts = new List<string>(
                DesignProductDefaults.PrintFileNameParts(customerName, productName, productCode).Select(BaskiFileNameText)
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
            if (!string.IsNullOrWhiteSpace(quantity)) { parts.Add(quantity); parts.Add("Adet"); }
            return string.Join("_", parts);
        }

        /// <summary>
        /// Stages inside the document's own folder when it exists, otherwise falls back to the temp
        /// path.
        /// </summary>
        private static void PublishBaskiPdfAtomically(Corel.Interop.VGCore.Document document, string targetPath)
        {
            PublishFileAtomically(targetPath, path => document.PublishToPDF(path), DocumentFolder(document));
        }
        private static string DocumentFolder(Corel.Interop.VGCore.Document document)
        {
            // A failure reading the path, or a folder that no longer exists, yields null and sends
            // staging to the temp path.
            try { var path = document.FilePath; return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) ? path : null; }
            catch { return null; }
        }

        /// <summary>
        /// publish must write the file at the path it is given; the result is checked, copied next
        /// to the target as a ".tmp" file and then renamed over the target, so the target name is
        /// never given an incomplete file.
        /// </summary>
        internal static void PublishFileAtomically(string targetPath, Action<string> publish, string stagingDirectory = null)
        {
            var directory = string.IsNullOrWhiteSpace(stagingDirectory)
                                ? Path.Combine(Path.GetTempPath(), "VallaBex", "BaskiPdf")
                                : Path.Combine(stagingDirectory, ".vallabex-export");
            Directory.CreateDirectory(directory);
            try
            {
                var scratch = new DirectoryInfo(directory);
                // Marks the scratch folder hidden only when it is not already hidden.
                if ((scratch.Attributes & FileAttributes.Hidden) == 0) scratch.Attributes |= FileAttributes.Hidden;
            }
            catch { /* Cosmetic only; hidden/read-only deployments still work. */ }
            // A 32-hex-digit GUID name keeps parallel exports from colliding, and the target's
            // extension is kept for the publisher.
            var temporaryPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(targetPath));
            var localTargetPath = targetPath + ".tmp";
            try
            {
                publish(temporaryPath);
                // A publisher that returns without writing, or writes zero bytes, counts as a
                // failure.
                if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
                    throw new InvalidOperationException("Dosya oluşturulamadı: " + temporaryPath);
                if (File.Exists(localTargetPath)) File.Delete(localTargetPath);
                // Copying to a sibling ".tmp" first makes the final step a rename within the
                // target's own folder.
                File.Copy(temporaryPath, localTargetPath);
                if (File.Exists(targetPath)) File.Delete(targetPath);
                File.Move(localTargetPath, targetPath);
            }
            catch
            {
                // On failure the sibling ".tmp" is removed and the original exception is rethrown
                // unchanged; cleanup errors are ignored.
                try { if (File.Exists(localTargetPath)) File.Delete(localTargetPath); } catch { }
                throw;
            }
            finally { try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { } }
        }

        private int CorelMajorVersion()
        {
            // Returns 0 when the version cannot be read, so 0 means unknown.
            try { return _corelApplication.VersionMajor; } catch { return 0; }
        }

        /// <summary>Corel'in kayıtlı PDF/X-4 ayarlarını yükler. True = preset yüklendi.</summary>
        private static bool TryLoadBaskiPdfX4Preset(Corel.Interop.VGCore.Document document)
        {
            // Tries the preset names in order and stops at the first that loads; a false result or
            // a throw moves to the next name, and false is returned when none loads.
            foreach (var name in BaskiPdfX4PresetNames)
            {
                try { if (document.PDFSettings.Load(name)) return true; }
                catch { /* preset not registered on this CorelDRAW install */ }
            }
            return false;
        }
    }
}
