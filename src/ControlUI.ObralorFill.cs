/*
 * Builds a modal dialog that copies one of a customer's products through the API client,
 * optionally with a new image taken from a file or from the current Corel selection, and then
 * reselects the copy in the panel's selectors. It also loads, validates and saves the fill
 * settings as JSON under the data directory. From those settings and the bottom-left selected
 * shape it computes a fill with ObralorFillEngine and draws the resulting circles and polylines in
 * Corel. The generate handler reads the settings first, rounds sharp corners if the user agrees,
 * and runs the engine on a worker thread. It creates the shapes inside one command group and
 * records each shape's material amount in the shared _obralorFill fields, keyed by shape id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace VallaBex.Addin
{
    public partial class ControlUI
    {
        // ---------- Ürün kopyalama ----------

        private void ShowCopyProductWindow(BrisaRaCustomer customer, BrisaRaCustomerProduct selected)
        {
            // Both the product search and the copy call use the customer's CustomerId, so the
            // dialog is never built without a customer.
            if (customer == null)
            {
                CorelHost.Message("Önce bir müşteri seçin.", "Ürün Kopyala", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            var search = DialogTextBox("");
            var find = new Button { Content = "Ara", MinWidth = 80, Height = 34 };
            var searchRow = new DockPanel();
            DockPanel.SetDock(find, Dock.Right);
            searchRow.Children.Add(find);
            searchRow.Children.Add(search);
            var source = new ComboBox { MinHeight = 36, Margin = new Thickness(0, 5, 0, 0) };
            var name = DialogTextBox("");
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            var preview = new Image { Height = 130, Stretch = System.Windows.Media.Stretch.Uniform };
            var imageStatus = new TextBlock { Text = "Kaynak ürünün resmi kopyalanacak.", TextWrapping = TextWrapping.Wrap };
            var chooseImage = new Button { Content = "Yeni Resim Seç", Height = 34 };
            var imageFromCorel = new Button { Content = "Corel Seçiminden Resim Al", Height = 34 };
            var useSourceImage = new Button { Content = "Kaynak Resmini Kullan", Height = 34 };
            // Path of the PNG to upload when saving; null means no upload, and CopyProductAsync
            // receives a null image URL.
            string replacement = null;
            // Every PNG written by setImage and every exported Corel preview is added here and
            // deleted when the window closes, so images replaced by a later choice stay on disk
            // until then.
            var temporaryFiles = new List<string>();
            // These flags and the revision counter are shared by the lambdas below; searchRevision
            // lets only the newest search write its results.
            bool closed = false;
            bool saving = false;
            int searchRevision = 0;
            // Loads the picture with OnLoad caching, so the source file is read completely during
            // EndInit and not held open, then freezes it and re-encodes it to a new temp PNG. The
            // upload therefore always gets a PNG whatever the source format. If loading throws,
            // nothing changes; callers catch and show the error.
            Action<string> setImage = path =>
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                var copyPath = Path.Combine(Path.GetTempPath(), "corel-copy-" + Guid.NewGuid().ToString("N") + ".png");
                // The path is recorded before the file is created, so even a partly written file
                // is deleted on close.
                temporaryFiles.Add(copyPath);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(copyPath))
                {
                    encoder.Save(stream);
                }
                preview.Source = bitmap;
                replacement = copyPath;
                imageStatus.Text = "Yeni ürün için seçilen resim kullanılacak.";
            };
            chooseImage.Click += (s, args) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Resimler|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
                // ShowDialog returns a nullable bool; GetValueOrDefault treats null the same as a
                // cancel.
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    try
                    {
                        setImage(dialog.FileName);
                    }
                    catch (Exception error)
                    {
                        CorelHost.Message(error.Message, "Resim açılamadı", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }
            };
            imageFromCorel.Click += (s, args) =>
            {
                try
                {
                    // A missing application, no open document or an empty selection raises an
                    // error, and the catch below shows its message.
                    if (_corelApplication == null || _corelApplication.Documents.Count == 0 || _corelApplication.ActiveSelectionRange.Count == 0)
                        throw new InvalidOperationException("Corel'de resim olarak kullanılacak objeleri seçin.");
                    string exported = ExportSelectedProductPreview(_corelApplication.ActiveDocument);
                    // The export is registered for deletion, and setImage then writes a second PNG
                    // copy of it, so both files end up in temporaryFiles.
                    temporaryFiles.Add(exported);
                    setImage(exported);
                }
                catch (Exception error)
                {
                    CorelHost.Message(error.Message, "Resim alınamadı", MessageBoxButton.OK, MessageBoxImage.None);
                }
            };
            useSourceImage.Click += (s, args) =>
            {
                // Going back to the source image only clears the path; the temp file written
                // earlier is removed later by the Closed handler.
                replacement = null;
                preview.Source = null;
                imageStatus.Text = "Kaynak ürünün resmi kopyalanacak.";
            };
            source.SelectionChanged += (s, args) =>
            {
                // Choosing a source overwrites any typed name with the product name plus a suffix;
                // a null selection clears the name.
                var product = source.SelectedItem as BrisaRaProductSummary;
                name.Text = product == null ? "" : product.Name + " - Kopya";
            };
            var sourcePanel = new StackPanel();
            sourcePanel.Children.Add(searchRow);
            sourcePanel.Children.Add(source);
            var imagePanel = new StackPanel();
            imagePanel.Children.Add(imageStatus);
            imagePanel.Children.Add(preview);
            imagePanel.Children.Add(chooseImage);
            imagePanel.Children.Add(imageFromCorel);
            imagePanel.Children.Add(useSourceImage);
            // Four rows, matching the row indexes 0 to 3 used below.
            var form = CreateFormGrid(4);
            AddDialogRow(form, 0, "Kaynak ürün", new ContentControl { Content = sourcePanel });
            AddDialogRow(form, 1, "Yeni ürün adı", name);
            AddDialogRow(form, 2, "Ürün resmi", new ContentControl { Content = imagePanel });
            AddDialogRow(form, 3, "Kopyalanacak bilgiler", new ContentControl
            {
                Content = new TextBlock
                {
                    Text = "Fiyat, döviz, KDV, açıklama, grup, marka, birim ve üretim ayarları. Yeni ürün kodu otomatik verilir. Tasarım dosyaları ve stok hareketleri kopyalanmaz.",
                    TextWrapping = TextWrapping.Wrap
                }
            });
            // IsDefault lets the Enter key trigger the save handler.
            var save = new Button { Content = "Kopyayı Oluştur", Height = 42, Margin = new Thickness(12), IsDefault = true };
            var body = new StackPanel { Margin = new Thickness(12) };
            body.Children.Add(new TextBlock { Text = "Müşteri: " + customer.Name, FontWeight = FontWeights.SemiBold });
            body.Children.Add(form);
            body.Children.Add(status);
            var root = new DockPanel();
            DockPanel.SetDock(save, Dock.Bottom);
            root.Children.Add(save);
            root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var window = new Window
            {
                Title = "Mevcut Ürünü Kopyala",
                Width = 650,
                Height = 710,
                MinHeight = 560,
                Content = root,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            Func<System.Threading.Tasks.Task> load = async () =>
            {
                // Each call takes a new revision number. After the await, results are dropped if
                // the window closed, a save started or a newer search began. When exactly one
                // product comes back it is selected, which fires SelectionChanged and fills the
                // name. Two or more results leave nothing selected.
                int revision = ++searchRevision;
                find.IsEnabled = false;
                status.Text = "Ürünler yükleniyor…";
                try
                {
                    var products = await _apiClient.GetProductsAsync(customer.CustomerId, search.Text);
                    // Any of these three conditions means the response is stale and must not
                    // replace the list.
                    if (closed || saving || revision != searchRevision) return;
                    source.ItemsSource = products;
                    source.SelectedIndex = products.Count == 1 ? 0 : -1;
                    status.Text = products.Count == 0
                        ? "Ürün bulunamadı."
                        : "Kaynak ürünü seçin. En fazla 50 sonuç gösterilir; kod veya ad ile arayabilirsiniz.";
                }
                catch (Exception error)
                {
                    // Errors and the re-enabling of the button likewise apply only to the newest
                    // search of an open window.
                    if (!closed && revision == searchRevision) status.Text = error.Message;
                }
                finally
                {
                    if (!closed && revision == searchRevision) find.IsEnabled = true;
                }
            };
            // Exceptions are caught inside load, so this async lambda does not let them escape.
            find.Click += async (s, args) => await load();
            // With a product passed in, the list holds only that product. Selecting it fills the
            // name through the handler already attached, and no search runs. Otherwise a search
            // with an empty text runs once the window loads.
            if (selected != null)
            {
                source.ItemsSource = new[]
                {
                    new BrisaRaProductSummary { ProductId = selected.ProductId, Name = selected.ProductName, Code = selected.ProductCode }
                };
                source.SelectedIndex = 0;
            }
            else
            {
                window.Loaded += async (s, args) => await load();
            }
            save.Click += async (s, args) =>
            {
                var item = source.SelectedItem as BrisaRaProductSummary;
                // The saving flag blocks a second click while a copy is in flight; a missing
                // source or a blank name stops before any API call.
                if (saving || item == null || string.IsNullOrWhiteSpace(name.Text))
                {
                    status.Text = "Kaynak ürün ve yeni ürün adı gereklidir.";
                    return;
                }
                // The name and image path are read before any await, so later edits in the dialog
                // do not affect this save.
                string newName = name.Text.Trim();
                string imagePath = replacement;
                // While saving is true, the Closing handler refuses to close and load discards
                // search results.
                saving = true;
                save.IsEnabled = body.IsEnabled = false;
                status.Text = "Kopya oluşturuluyor…";
                try
                {
                    // The image is uploaded first and only its URL is passed to the copy call;
                    // with no replacement image, no upload happens.
                    string imageUrl = imagePath == null ? null : await _apiClient.UploadProductImageAsync(imagePath);
                    var result = await _apiClient.CopyProductAsync(item.ProductId, customer.CustomerId, newName, imageUrl);
                    // Cleared before Close, otherwise the Closing handler would cancel the close.
                    saving = false;
                    window.Close();
                    CorelHost.Message("Ürün kopyalandı.\nYeni ürün kodu: " + result.ProductCode, "BrisaRa", MessageBoxButton.OK, MessageBoxImage.None);
                    // The copy is reselected only in selectors still showing this customer; with
                    // no selection the null-conditional gives null and the comparison fails.
                    if ((FileCustomerSelector.SelectedItem as BrisaRaCustomer)?.CustomerId == customer.CustomerId)
                        await SelectCopiedFileProductAsync(customer, result.ProductId);
                    if ((CustomerSelector.SelectedItem as BrisaRaCustomer)?.CustomerId == customer.CustomerId)
                        await SelectCopiedCustomerProductAsync(customer, result.ProductId);
                }
                catch (Exception error)
                {
                    // On any failure, including a failed upload, the form is re-enabled with its
                    // values kept so the user can retry.
                    status.Text = error.Message;
                    saving = false;
                    save.IsEnabled = body.IsEnabled = true;
                }
            };
            window.Closing += (s, args) =>
            {
                // Cancels closing while a copy is being created.
                if (saving) args.Cancel = true;
            };
            window.Closed += (s, args) =>
            {
                // Marks the window closed so a pending search leaves the controls alone, then
                // deletes the temp files, ignoring files that cannot be deleted.
                closed = true;
                foreach (var file in temporaryFiles)
                {
                    try { File.Delete(file); }
                    catch { }
                }
            };
            PrepareModernWindow(window, null);
            window.ShowDialog();
        }

        // ---------- Malzeme ----------

        private static double GramsFromZ(double z, double density)
        {
            // Converts a stroke value to grams by multiplying it by 128π and the density, then
            // dividing by 1000; for example z = 10 and density 1.1 gives 10 × 402.12 × 1.1 / 1000
            // ≈ 4.42 g.
            return z * 8.0 * 8.0 * Math.PI * 2.0 * density / 1000.0;
        }

        // ---------- Ayarlar ----------

        private string ObralorFillSettingsPath
        {
            get { return Path.Combine(_dataDirectory, "obralor-fill-settings.json"); }
        }

        private void LoadObralorFillSettings()
        {
            // Returns early while the ObralorMinDiameterText field is still null.
            if (ObralorMinDiameterText == null) return;
            // A missing, unreadable or invalid file, or a null from the deserializer, leaves the
            // defaults of a new ObralorFillUiSettings in place.
            var saved = new ObralorFillUiSettings();
            try
            {
                if (File.Exists(ObralorFillSettingsPath))
                    saved = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<ObralorFillUiSettings>(File.ReadAllText(ObralorFillSettingsPath)) ?? saved;
            }
            catch { }
            // Numbers are written with F2 in the current culture, the same culture
            // ReadObralorFillSettings parses with.
            ObralorMinDiameterText.Text = F2(saved.MinDiameter);
            ObralorMaxDiameterText.Text = F2(saved.MaxDiameter);
            ObralorGapText.Text = F2(saved.DropGap);
            ObralorMarginText.Text = F2(saved.EdgeMargin);
            ObralorNodeSpacingText.Text = F2(saved.NodeSpacing);
            ObralorLineWidthText.Text = F2(saved.LineMaxWidth);
            ObralorThicknessText.Text = F2(saved.Thickness);
            ObralorSmallRunText.Text = saved.SmallRun.ToString(System.Globalization.CultureInfo.CurrentCulture);
            ObralorDensityText.Text = F2(saved.Density);
            // Saved indexes are clamped to 0..2, so a value out of range in the file still selects
            // a valid item.
            ObralorModeSelector.SelectedIndex = Math.Max(0, Math.Min(2, saved.Mode));
            ObralorPatternSelector.SelectedIndex = Math.Max(0, Math.Min(2, saved.Pattern));
            ObralorLineAngleText.Text = F2(saved.LineAngle);
            // Called after the pattern index is set, so the angle field matches the loaded
            // pattern.
            UpdateObralorAngleVisibility();
        }

        private void ObralorPatternSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateObralorAngleVisibility();
        }

        private void UpdateObralorAngleVisibility()
        {
            if (ObralorLineAngleText == null || ObralorLineAngleLabel == null || ObralorPatternSelector == null) return;
            // Only pattern index 1 uses the angle, the same index for which
            // ReadObralorFillSettings checks its range.
            var visibility = ObralorPatternSelector.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            ObralorLineAngleText.Visibility = visibility;
            ObralorLineAngleLabel.Visibility = visibility;
        }

        private static string F2(double v)
        {
            // Formats with at most two decimals and no trailing zeros, using the current culture's
            // separator; 2.0 becomes "2" and 1.456 becomes "1.46" in an invariant-like culture.
            return v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }

        private static double ParseOr(string text, double fallback)
        {
            double value;
            // Returns the fallback on any parse failure and applies no range check.
            return double.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Checks the boxes in the listed order and throws on the first value that does not parse
        /// or is out of range, naming the field and its limits. A valid result is saved as JSON
        /// before it is returned, so the file only ever holds values that passed these checks.
        /// </summary>
        private ObralorFillUiSettings ReadObralorFillSettings()
        {
            double MustBeNumber(TextBox box, string label, double min, double max)
            {
                double value;
                if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture, out value) ||
                    value < min || value > max)
                    throw new InvalidOperationException(label + " " + F2(min) + " ile " + F2(max) + " arasında bir sayı olmalı.");
                // The value is returned only after passing both the parse and the inclusive range
                // test.
                return value;
            }
            // SmallRun is truncated, so 3.7 becomes 3. A SelectedIndex of -1 becomes 0. For
            // patterns other than 1, the angle is only parsed, falling back to 45, and its range
            // is not checked.
            var ui = new ObralorFillUiSettings
            {
                MinDiameter = MustBeNumber(ObralorMinDiameterText, "En küçük çap (mm)", 0.5, 50.0),
                MaxDiameter = MustBeNumber(ObralorMaxDiameterText, "En büyük çap (mm)", 0.5, 100.0),
                DropGap = MustBeNumber(ObralorGapText, "Obralor aralığı (mm)", 0.0, 20.0),
                EdgeMargin = MustBeNumber(ObralorMarginText, "Kenar payı (mm)", 0.0, 20.0),
                NodeSpacing = MustBeNumber(ObralorNodeSpacingText, "Düğüm aralığı (mm)", 0.5, 2.0),
                LineMaxWidth = MustBeNumber(ObralorLineWidthText, "Çizgi için en fazla genişlik (mm)", 0.0, 50.0),
                Thickness = MustBeNumber(ObralorThicknessText, "Etiket kalınlığı (mm)", 0.1, 20.0),
                SmallRun = (int)MustBeNumber(ObralorSmallRunText, "Küçük obralor dizisi", 1.0, 100.0),
                Density = MustBeNumber(ObralorDensityText, "Reçine yoğunluğu (g/cm³)", 0.1, 5.0),
                Mode = Math.Max(0, ObralorModeSelector.SelectedIndex),
                Pattern = Math.Max(0, ObralorPatternSelector.SelectedIndex),
                LineAngle = ObralorPatternSelector.SelectedIndex == 1
                    ? MustBeNumber(ObralorLineAngleText, "Çizgi açısı (°)", -360, 360)
                    : ParseOr(ObralorLineAngleText.Text, 45)
            };
            // Equal diameters are allowed; for example a minimum of 5 and a maximum of 3 is
            // rejected.
            if (ui.MaxDiameter < ui.MinDiameter)
                throw new InvalidOperationException("En büyük çap en küçük çaptan küçük olamaz.");
            // A failed write is only logged, so the validated settings are still returned and
            // generation goes on.
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllText(ObralorFillSettingsPath,
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ui));
            }
            catch (Exception error)
            {
                LogSaveFailure("obralor-fill-settings", error);
            }
            return ui;
        }

        // ---------- Dönüşüm ----------

        private Corel.Interop.VGCore.Shape PickBottomLeftShape(Corel.Interop.VGCore.ShapeRange selection)
        {
            // Returns null for an empty selection; otherwise the shape with the smallest rank
            // wins.
            Corel.Interop.VGCore.Shape best = null;
            double bestRank = double.MaxValue;
            foreach (Corel.Interop.VGCore.Shape s in selection.Shapes)
            {
                // The bottom edge dominates the rank. For example, a shape with bottom 10 and left
                // 50 ranks 100050, while one with bottom 11 and left 0 ranks 110000, so the lower
                // one wins. Left edges decide only when bottoms differ by less than a
                // ten-thousandth of the left difference.
                double rank = ToMillimeters(s.BottomY) * 10000 + ToMillimeters(s.LeftX);
                if (rank < bestRank) { bestRank = rank; best = s; }
            }
            return best;
        }

        private async void ObralorFillGenerate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                // Settings are validated before any shape is read, so invalid input stops the run
                // before Corel is touched.
                var ui = ReadObralorFillSettings();
                var selection = _corelApplication.ActiveSelectionRange;
                var label = PickBottomLeftShape(selection);
                if (label == null) throw new InvalidOperationException("Etiket nesnesi seçin.");
                var outer = DescribeNestShape(label, 1);
                // Örnekleme adımı en küçük çapın sekizde biri, 0,1–0,5 mm arasında tutuluyor.
                var unitMm = Math.Max(0.1, Math.Min(0.5, ui.MinDiameter / 8.0));
                NestDebugShape info;
                // With the step clamped as described, a 2 mm minimum diameter samples at 0.25 mm,
                // 0.5 mm clamps up to 0.1 mm, and 8 mm clamps down to 0.5 mm.
                var regions = ExtractNestRegions(outer, unitMm, out info);
                // No regions, or regions that all lack rings, means no closed outline was found.
                if (regions.Count == 0 || regions.All(r => r.Rings.Count == 0))
                    throw new InvalidOperationException(
                        "Etiketin kapalı dış hattı okunamadı (kesim çizgisi ya da kapalı eğri gerekir).");
                // Köşe denetimi: keskin köşe varsa kullanıcıdan yarıçap alınıp seçime
                // uygulanıyor, ardından bölgeler yeniden okunuyor.
                var sharp = ObralorFillEngine.SharpCorners(regions, ObralorFillEngine.CornerEdgeMm, ObralorFillEngine.CornerAngleDeg);
                if (sharp.Count > 0)
                {
                    double radius;
                    // A cancel, or a radius of zero or less, ends the run after a status note and
                    // creates no shapes; 1.5 mm is offered as the default.
                    if (!PromptNumber("Köşeli Çizgiler",
                            sharp.Count.ToString() + " keskin köşe bulundu. Döküm alanında köşe olmamalı.\n" +
                            "Tüm köşelere verilecek yarıçap (mm):", F2(1.5), out radius) || radius <= 0)
                    {
                        ObralorFillStatusText.Text = "Köşeler yuvarlatılmadan döküm nesnesi oluşturulmadı.";
                        return;
                    }
                    int filleted = ApplyFilletToSelection(selection, radius);
                    // The outline is read again so the fill uses the rounded corners. Any corners
                    // still sharp are only reported and do not stop the run.
                    regions = ExtractNestRegions(outer, unitMm, out info);
                    var remaining = ObralorFillEngine.SharpCorners(regions, ObralorFillEngine.CornerEdgeMm, ObralorFillEngine.CornerAngleDeg).Count;
                    ObralorFillStatusText.Text = filleted.ToString() + " dış hat nesnesine " + F2(radius) +
                        " mm yarıçap verildi" + (remaining > 0 ? "; " + remaining.ToString() + " köşe hâlâ keskin (yarıçap kenar uzunluğundan büyük olabilir)." : ".");
                }
                // The integer indexes are cast to the engine's enums; Density is not passed to the
                // engine and is used only later for grams.
                var settings = new ObralorFillSettings
                {
                    Mode = (ObralorFillMode)ui.Mode,
                    MinDiameter = ui.MinDiameter,
                    MaxDiameter = ui.MaxDiameter,
                    DropGap = ui.DropGap,
                    EdgeMargin = ui.EdgeMargin,
                    NodeSpacing = ui.NodeSpacing,
                    LineMaxWidth = ui.LineMaxWidth,
                    SmallRun = ui.SmallRun,
                    Thickness = ui.Thickness,
                    Pattern = (ObralorLinePattern)ui.Pattern,
                    LineAngle = ui.LineAngle
                };
                ObralorFillStatusText.Text = "Hesaplanıyor… (" + outer.Label +
                    (info.UsedCutLine ? ", kesim çizgisi esas" : ", dış hat esas") + ")";
                // The fill runs on the thread pool, and the await resumes on the UI thread, so the
                // Corel calls after it happen there.
                ObralorFillResult dolum = await System.Threading.Tasks.Task.Run(() =>
                    ObralorFillEngine.Fill(regions, settings));
                // An empty result is treated as an error so no empty command group is left behind.
                if (dolum.Drops.Count == 0 && dolum.Lines.Count == 0)
                    throw new InvalidOperationException(
                        "Bu ayarlarla etikete hiçbir obralor/çizgi sığmadı; en küçük çapı ya da kenar payını küçültün.");

                // Nesneler tek tek oluşturulup oluşturulma sırasıyla bir aralığa ekleniyor;
                // ardından her nesnenin malzeme miktarı kimliğiyle kaydediliyor.
                var document = _corelApplication.ActiveDocument;
                var layer = document.ActiveLayer;
                var dropColor = _corelApplication.CreateCMYKColor(100, 0, 0, 0); // obralor: cyan çizgi
                var lineColor = _corelApplication.CreateCMYKColor(0, 100, 0, 0); // çizgi: magenta
                var createdSelection = _corelApplication.CreateShapeRange();
                // The shape creation below is grouped into one command, closed in the finally
                // block.
                document.BeginCommandGroup("Döküm nesneleri (V6)");
                try
                {
                    int counter = 0;
                    foreach (var d in dolum.Drops)
                    {
                        counter++;
                        // Center and radius come from the drop in millimetres, the radius being
                        // half the diameter, converted to document units.
                        var shape = layer.CreateEllipse2(FromMillimeters(d.X), FromMillimeters(d.Y),
                            FromMillimeters(d.Diameter / 2.0), 0, 90, 90, false);
                        shape.Fill.ApplyNoFill();
                        shape.Outline.Color = dropColor;
                        shape.Outline.Width = FromMillimeters(0.1);
                        // The diameter is written with the invariant culture, so a 3 mm drop is
                        // always named with "ø3.0" whatever the user's culture.
                        shape.Name = ObralorFillNamePrefix + "obralor " + counter.ToString() + " ø" + d.Diameter.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                        createdSelection.Add(shape);
                    }
                    int lineCounter = 0;
                    foreach (var ln in dolum.Lines)
                    {
                        lineCounter++;
                        var curve = _corelApplication.CreateCurve(document);
                        // Each line becomes one open polyline starting at its first point, with
                        // straight segments to the following points; its outline width is the line
                        // width.
                        var subpath = curve.CreateSubPath(FromMillimeters(ln.Points[0].X), FromMillimeters(ln.Points[0].Y));
                        for (int j = 1; j < ln.Points.Count; j++)
                            subpath.AppendLineSegment(FromMillimeters(ln.Points[j].X), FromMillimeters(ln.Points[j].Y), false);
                        var shape = layer.CreateCurve(curve);
                        shape.Fill.ApplyNoFill();
                        shape.Outline.Color = lineColor;
                        shape.Outline.Width = FromMillimeters(ln.Width);
                        shape.Name = ObralorFillNamePrefix + "cizgi " + lineCounter.ToString() + " w" + ln.Width.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        createdSelection.Add(shape);
                    }
                    // Results of the previous run are cleared before this run's values are stored.
                    _obralorFillCreatedIds.Clear();
                    _obralorFillMaterialById.Clear();
                    int ordinal = 0;
                    // Shapes were added drops first, then lines, and are read back in that order.
                    // An ordinal below Drops.Count indexes a drop, otherwise Lines[ordinal -
                    // Drops.Count]; with 5 drops and 2 lines, ordinal 6 is Lines[1]. A shape whose
                    // id is 0 is listed in the created ids but gets no material entry.
                    foreach (Corel.Interop.VGCore.Shape shape in createdSelection.Shapes)
                    {
                        int shapeId = SafeStaticId(shape);
                        _obralorFillCreatedIds.Add(shapeId);
                        double area = ordinal < dolum.Drops.Count ? dolum.Drops[ordinal].PourArea
                            : dolum.Lines[ordinal - dolum.Drops.Count].PourArea;
                        // Each shape's stroke is the run's coefficient times its pour area, and
                        // its grams follow from GramsFromZ with the chosen density.
                        double stroke = dolum.Coefficient * area;
                        if (shapeId != 0) _obralorFillMaterialById[shapeId] = new double[] { stroke, GramsFromZ(stroke, ui.Density) };
                        ordinal++;
                    }
                    _obralorFillCoefficient = dolum.Coefficient;
                    _obralorFillDensity = ui.Density;
                    _obralorFillTotalZ = dolum.StrokeHeight;
                    _obralorFillTotalGrams = GramsFromZ(dolum.StrokeHeight, ui.Density);
                    // The number of labels on the same axis is stored so the summary can scale
                    // stroke and grams for simultaneous pouring.
                    _obralorFillStackCount = CountAlignedCopies(label, selection);
                    _obralorSelectionInfoLast = null;
                    // The new shapes are selected in creation order, which is the pouring order.
                    if (createdSelection.Count > 0) createdSelection.CreateSelection();
                }
                finally
                {
                    // Runs even if a shape creation throws, so the command group is always closed
                    // and the view refreshed before the outer catch reports the error.
                    document.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                // Min and Max are used only when drops exist, since they throw on an empty list.
                // When more than one label is stacked, the total grams are also shown multiplied
                // by that count.
                ObralorFillStatusText.Text = outer.Label + " → " + dolum.Drops.Count.ToString() + " obralor (ø " +
                    (dolum.Drops.Count > 0 ? dolum.Drops.Min(d => d.Diameter).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "–" + dolum.Drops.Max(d => d.Diameter).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) : "-") + " mm), " +
                    dolum.Lines.Count.ToString() + " çizgi, kaplama %" + dolum.CoveragePercent.ToString("0", System.Globalization.CultureInfo.CurrentCulture) +
                    ", hücre " + dolum.CellMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " mm.\n" +
                    "Malzeme (kalınlık " + F2(ui.Thickness) + " mm, tek iğne): strok " + dolum.StrokeHeight.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) +
                    ", katsayı " + dolum.Coefficient.ToString("0.0000", System.Globalization.CultureInfo.CurrentCulture) +
                    " → en küçük obralor Z " + dolum.MinDropZ.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) +
                    ", en büyük obralor Z " + dolum.MaxDropZ.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) +
                    (dolum.Lines.Count > 0 ? ", çizgiler toplam Z " + dolum.LineZ.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) : "") +
                    ". Etiket toplamı ≈ " + _obralorFillTotalGrams.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " g (yoğunluk " + F2(ui.Density) + ")." +
                    (_obralorFillStackCount > 1 ? " Aynı eksende " + _obralorFillStackCount.ToString() + " etiket dizili: eşzamanlı döküm için strok ve gram ×" + _obralorFillStackCount.ToString() + " (dizi toplamı ≈ " + (_obralorFillTotalGrams * _obralorFillStackCount).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " g)." : "") +
                    (dolum.FallbackFills > 0 ? "\n" + dolum.FallbackFills.ToString() + " ada bölge (nokta gibi) tek küçük nesneyle dolduruldu." : "") +
                    (dolum.SkippedShortLines > 0 ? "\n" + dolum.SkippedShortLines.ToString() + " çok kısa şerit parçası atlandı." : "") +
                    "\nNesneler döküm sırasıyla seçili; \"G-Code'a Geç\" ile Obralor Etiket V6 penceresi aynı sırayla açılır.";
            }
            catch (Exception error)
            {
                // The error goes both to the status text and to a warning box.
                ObralorFillStatusText.Text = "Oluşturulamadı: " + error.Message;
                CorelHost.Message(error.Message, "Döküm Nesneleri", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private int CountAlignedCopies(Corel.Interop.VGCore.Shape reference, Corel.Interop.VGCore.ShapeRange selection)
        {
            // Boyut ve sol kenar eşleşmesiyle: önce seçimde, yetmezse aktif katmanda
            // aynı eksendeki etiketler sayılıyor.
            double tolerance;
            try
            {
                // The tolerance is 0.005 mm converted to document units. A shape counts when its
                // width, height and left edge all match the reference within it, and the reference
                // matches itself.
                tolerance = _corelApplication.ConvertUnits(0.005, Corel.Interop.VGCore.cdrUnit.cdrMillimeter, _corelApplication.ActiveDocument.Unit);
                Func<Corel.Interop.VGCore.Shape, bool> sameAxis = p =>
                    Math.Abs(p.SizeWidth - reference.SizeWidth) < tolerance &&
                    Math.Abs(p.SizeHeight - reference.SizeHeight) < tolerance &&
                    Math.Abs(p.LeftX - reference.LeftX) < tolerance;
                int fromSelection = 0;
                foreach (Corel.Interop.VGCore.Shape s in selection.Shapes)
                    if (sameAxis(s)) fromSelection++;
                // A selection holding only the label gives 1, so at least two matches are needed
                // before the selection is trusted. For example, the label plus two copies stacked
                // above it gives 3.
                if (fromSelection >= 2) return fromSelection;
                var leaves = new List<Corel.Interop.VGCore.Shape>();
                foreach (Corel.Interop.VGCore.Shape child in _corelApplication.ActiveLayer.Shapes)
                    AddLeafShapes(child, leaves);
                int onLayer = leaves.Count(sameAxis);
                // The active layer's leaf shapes are counted instead, with at least 1 returned;
                // any exception in the count also gives 1.
                return Math.Max(1, onLayer);
            }
            catch { return 1; }
        }
    }
}
