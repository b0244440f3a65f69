using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Corel.Interop.VGCore;
using Application = Corel.Interop.VGCore.Application;
using Grid = System.Windows.Controls.Grid;
using Path = System.IO.Path;
using Window = System.Windows.Window;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private bool DesignHasSymbol(Document document, bool selectedOnly)
        {
            if (selectedOnly) return ShapesContainSymbol(_corelApplication.ActiveSelectionRange);
            foreach (Layer layer in document.ActivePage.Layers)
                if (ShapesContainSymbol(layer.Shapes)) return true;
            return false;
        }
        private static bool ShapesContainSymbol(System.Collections.IEnumerable shapes)
        {
            foreach (Shape shape in shapes)
            {
                try { if (shape.Type == cdrShapeType.cdrSymbolShape) return true; } catch { }
                try { if (shape.Type == cdrShapeType.cdrGroupShape && ShapesContainSymbol(shape.Shapes)) return true; } catch { }
                try { if (shape.PowerClip != null && ShapesContainSymbol(shape.PowerClip.Shapes)) return true; } catch { }
            }
            return false;
        }

        private static void ApplyBaskiEpsSettings(StructExportOptions options)
        {
            options.Overwrite = true;
            options.MaintainLayers = true;
            options.MaintainAspect = true;
            options.UseColorProfile = false;
            options.Dithered = false;
            options.Transparent = false;
            options.Matted = false;
            options.AlwaysOverprintBlack = true;
            options.Compression = cdrCompressionType.cdrCompressionNone;
            options.AntiAliasingType = cdrAntiAliasingType.cdrNormalAntiAliasing;
            options.ResolutionX = 300;
            options.ResolutionY = 300;
        }

        private static void PublishEpsAtomically(Application application, Document document, string targetPath, cdrExportRange range)
        {
            PublishFileAtomically(targetPath, path =>
            {
                var options = application.CreateStructExportOptions();
                ApplyBaskiEpsSettings(options);
                var paletteOptions = application.CreateStructPaletteOptions();
                document.ExportEx(path, cdrFilter.cdrEPS, range, options, paletteOptions).Finish();
            }, DocumentFolder(document));
        }

        internal static Window BuildBaskiExportWindow(string customerName, string productCode, string productName, string quantityText, bool hasSelection, string directory, out ComboBox queue, out TextBox quantity, out CheckBox selectedOnly, out TextBox fileName, out Button save)
        {
            queue = new ComboBox { Height = 32, Margin = new Thickness(0, 3, 0, 3) };
            queue.Items.Add("A Kuyrugu");
            queue.Items.Add("B Kuyrugu");
            queue.SelectedIndex = 0;
            quantity = DialogTextBox(quantityText);
            selectedOnly = new CheckBox { Content = "Sadece Seçili Olanı", IsChecked = hasSelection, IsEnabled = hasSelection, Margin = new Thickness(0, 8, 0, 8) };
            fileName = DialogTextBox(string.Empty);
            var nameBox = fileName; var quantityBox = quantity;
            Action refreshName = () => nameBox.Text = BaskiPrintFileName(customerName, productName, productCode, quantityBox.Text);
            refreshName();
            quantity.TextChanged += (s, args) => refreshName();
            var root = CreateFormGrid(6);
            AddDialogRow(root, 0, "Kuyruk", queue);
            AddDialogRow(root, 1, "Adet", quantity);
            Grid.SetRow(selectedOnly, 2); Grid.SetColumn(selectedOnly, 1); root.Children.Add(selectedOnly);
            AddDialogRow(root, 3, "Dosya Adı", fileName);
            save = new Button { Content = "Kaydet", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
            Grid.SetRow(save, 4); Grid.SetColumnSpan(save, 2); root.Children.Add(save);
            var note = new TextBlock { Text = "Kaydet'e basınca hedef klasör sorulur. Önerilen klasör: " + directory, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(note, 5); Grid.SetColumnSpan(note, 2); root.Children.Add(note);
            return new Window { Title = "ExportToBaski", Width = 430, Height = 330, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = root };
        }
        private void BaskiExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string customer, product, code;
                if (!TryResolveDesignNaming(out customer, out product, out code)) { CorelHost.Message("Ürün belli değil. Açık dosyayı bir ürünle eşleştirin veya listeden müşteri ve ürün seçin.", "ExportToBaski", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); return; }
                EnsureActiveDocument(); var document = _corelApplication.ActiveDocument; var directory = BaskiPdfDirectory();
                Window dialog = BuildBaskiExportWindow(customer, code, product, GetQuantityFromPageName(document.ActivePage.Name), _corelApplication.ActiveSelectionRange.Count > 0, directory, out var queue, out var quantity, out var selectedOnly, out var fileName, out var save);
                save.Click += (s, args) =>
                {
                    try
                    {
                        var hasSymbol = DesignHasSymbol(document, selectedOnly.IsChecked == true);
                        var extension = hasSymbol ? ".eps" : ".pdf";
                        var name = BaskiFileNameText(fileName.Text); if (string.IsNullOrWhiteSpace(name)) { CorelHost.Message("Dosya adı boş olamaz.", "ExportToBaski", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); return; }
                        if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) name += extension;
                        var queueDirectory = Path.Combine(directory, queue.SelectedItem as string ?? string.Empty);
                        try { Directory.CreateDirectory(queueDirectory); } catch { }
                        string savePath;
                        while (true)
                        {
                            var dlg = new SaveFileDialog { Title = hasSymbol ? "Baskı EPS'ini kaydet" : "Baskı PDF'ini kaydet", Filter = hasSymbol ? "Encapsulated PostScript (*.eps)|*.eps" : "Adobe Portable Document (*.pdf)|*.pdf", FileName = name, InitialDirectory = Directory.Exists(queueDirectory) ? queueDirectory : string.Empty, AddExtension = true, DefaultExt = extension, OverwritePrompt = false };
                            if (dlg.ShowDialog() != true) return; savePath = dlg.FileName;
                            if (!File.Exists(savePath)) break;
                            var answer = CorelHost.Message("Bu isimde dosya var, üzerine kaydetmek istiyor musunuz?", "Üstüne yazilsin mi?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.None);
                            if (answer == MessageBoxResult.Yes) break;
                            if (answer != MessageBoxResult.No) return;
                            name = Path.GetFileName(savePath);
                        }
                        if (hasSymbol)
                        {
                            var range = selectedOnly.IsChecked == true ? cdrExportRange.cdrSelection : cdrExportRange.cdrCurrentPage;
                            PublishEpsAtomically(_corelApplication, document, savePath, range);
                            FileOperationsStatusText.Text = "Symbol tespit edildi, Baskı EPS'i oluşturuldu: " + savePath;
                        }
                        else
                        {
                            ApplyBaskiPdfSettings(document, selectedOnly.IsChecked == true);
                            PublishBaskiPdfAtomically(document, savePath);
                            FileOperationsStatusText.Text = "Baskı PDF'i oluşturuldu: " + savePath;
                        }
                        dialog.DialogResult = true;
                    }
                    catch (Exception error) { CorelHost.Message(error.Message, "ExportToBaski", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None); }
                };
                PrepareModernWindow(dialog);
                dialog.Loaded += (s, args) => { quantity.Focus(); Keyboard.Focus(quantity); quantity.SelectAll(); };
                dialog.ShowDialog();
            }
            catch (Exception error) { CorelHost.Message(error.Message, "ExportToBaski", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None); }
        }
        private void RunToolCommand(string name, Action<ShapeRange> action)
        {
            try { EnsureSelection(); var document = _corelApplication.ActiveDocument; document.BeginCommandGroup(name); try { action(_corelApplication.ActiveSelectionRange); } finally { document.EndCommandGroup(); _corelApplication.Refresh(); } }
            catch (Exception error) { CorelHost.Message(error.Message, name, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None); }
        }
        private void EnsureActiveDocument() { if (_corelApplication == null || _corelApplication.Documents.Count == 0) throw new InvalidOperationException("Açık bir CorelDRAW belgesi bulunamadı."); }
        private void EnsureSelection() { EnsureActiveDocument(); if (_corelApplication.ActiveSelectionRange.Count == 0) throw new InvalidOperationException("Önce en az bir obje seçin."); }
        private bool PromptNumber(string title, string label, string initial, out double value)
        {
            value = 0; var input = new TextBox { Text = initial, Height = 34, Margin = new Thickness(12, 5, 12, DtfCutMarginMm), Padding = new Thickness(7, 3, 7, 3), FontSize = 15 }; var ok = new Button { Content = "Uygula", Width = 100, Height = 34, Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            var panel = new StackPanel(); panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(12, 12, 12, 0) }); panel.Children.Add(input); panel.Children.Add(ok);
            var dialog = new Window { Title = title, Width = 310, Height = 170, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel }; dialog.Loaded += (s, args) => { input.Focus(); Keyboard.Focus(input); input.SelectAll(); }; PrepareModernWindow(dialog); ok.Click += (s, args) => { dialog.DialogResult = true; };
            return dialog.ShowDialog() == true && TryDouble(input.Text, out value);
        }
        private bool PromptSizeWithLock(string title, string label, string initial, out double value, out bool keepRatio)
        {
            value = 0; var input = new TextBox { Text = initial, Height = 34, Margin = new Thickness(12, 5, 12, 6), Padding = new Thickness(7, 3, 7, 3), FontSize = 15 }; var keep = new CheckBox { Content = "Oranları koru", IsChecked = true, Margin = new Thickness(12, 0, 12, DtfCutMarginMm) }; var ok = new Button { Content = "Uygula", Width = 100, Height = 34, Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            var panel = new StackPanel(); panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(12, 12, 12, 0) }); panel.Children.Add(input); panel.Children.Add(keep); panel.Children.Add(ok);
            var dialog = new Window { Title = title, Width = 310, Height = 200, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel }; dialog.Loaded += (s, args) => { input.Focus(); Keyboard.Focus(input); input.SelectAll(); }; PrepareModernWindow(dialog); ok.Click += (s, args) => { dialog.DialogResult = true; };
            bool accepted = dialog.ShowDialog() == true && TryDouble(input.Text, out value); keepRatio = keep.IsChecked == true; return accepted;
        }
        private bool PromptText(string title, string label, string initial, out string value)
        {
            var input = new TextBox { Text = initial, Height = 34, Margin = new Thickness(12, 5, 12, DtfCutMarginMm), Padding = new Thickness(7, 3, 7, 3), FontSize = 15 }; var ok = new Button { Content = "Uygula", Width = 100, Height = 34, Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            var panel = new StackPanel(); panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(12, 12, 12, 0), TextWrapping = TextWrapping.Wrap }); panel.Children.Add(input); panel.Children.Add(ok);
            var dialog = new Window { Title = title, Width = 390, Height = 175, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel }; input.SelectAll(); dialog.Loaded += (s, args) => { input.Focus(); Keyboard.Focus(input); }; ok.Click += (s, args) => { dialog.DialogResult = true; }; PrepareModernWindow(dialog);
            bool result = dialog.ShowDialog() == true; value = input.Text; return result;
        }
        private static int[] ParseCmyk(string text)
        {
            var parts = (text ?? string.Empty).Split(',');
            var result = new int[4];
            if (parts.Length != 1 && parts.Length != 4) throw new InvalidOperationException("Tek değer veya C,M,Y,K biçiminde dört değer girin.");
            for (int i = 0; i < 4; i++) if (!int.TryParse(parts.Length == 1 ? parts[0].Trim() : parts[i].Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out result[i])) throw new InvalidOperationException("CMYK değerleri tam sayı olmalıdır.");
            return result;
        }
        private static int ClampCmyk(int value) { return Math.Max(0, Math.Min(100, value)); }
        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_tabDragActive || e.OriginalSource != MainTabs) return;
            if (SelectionTab != null && SelectionTab.IsSelected) _ = RefreshSelectionBusinessContextAsync();
            if (CalculatorTab != null && CalculatorTab.IsSelected) FocusCalculatorKeyboard();
            if (BrisaRaTab != null && BrisaRaTab.IsSelected && !_customersLoaded) _ = LoadCustomersAsync(string.Empty);
            if (FileOperationsTab != null && FileOperationsTab.IsSelected)
            {
                if (!_fileCustomersLoaded) _ = LoadFileCustomersAsync(string.Empty);
                else _ = RefreshDesignFilesAsync();
            }
        }

        private void WireTabDragReorder()
        {
            if (_tabDragWired || MainTabs == null) return;
            _tabDragWired = true;
            foreach (var tab in MainTabs.Items.OfType<TabItem>())
            {
                tab.PreviewMouseLeftButtonDown += TabHeader_PreviewMouseLeftButtonDown;
                tab.PreviewMouseMove += TabHeader_PreviewMouseMove;
                tab.PreviewMouseLeftButtonUp += TabHeader_PreviewMouseLeftButtonUp;
            }
        }

        private void TabHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _tabBeingDragged = sender as TabItem;
            _tabDragStartPoint = e.GetPosition(MainTabs);
            _tabDragActive = false;
        }

        private void TabHeader_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_tabBeingDragged == null || e.LeftButton != MouseButtonState.Pressed) return;
            var position = e.GetPosition(MainTabs);
            if (!_tabDragActive)
            {
                if (Math.Abs(position.X - _tabDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(position.Y - _tabDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                _tabDragActive = true;
                Mouse.Capture(_tabBeingDragged);
            }
            var target = FindVisualParent<TabItem>(MainTabs.InputHitTest(position) as DependencyObject);
            if (target == null || target == _tabBeingDragged) return;
            int from = MainTabs.Items.IndexOf(_tabBeingDragged);
            int to = MainTabs.Items.IndexOf(target);
            if (from < 0 || to < 0) return;
            MainTabs.Items.RemoveAt(from);
            MainTabs.Items.Insert(to, _tabBeingDragged);
            _tabBeingDragged.IsSelected = true;
        }

        private void TabHeader_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bool wasDragging = _tabDragActive;
            if (Mouse.Captured == _tabBeingDragged) Mouse.Capture(null);
            _tabBeingDragged = null;
            _tabDragActive = false;
            if (wasDragging) SaveTabOrder();
        }

        private void SaveTabOrder()
        {
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                var names = MainTabs.Items.OfType<TabItem>().Select(tab => tab.Name).Where(name => !string.IsNullOrEmpty(name)).ToList();
                File.WriteAllText(Path.Combine(_dataDirectory, "main-tabs-order.json"), new JavaScriptSerializer().Serialize(names));
            }
            catch (Exception error) { LogSaveFailure("main-tabs-order", error); }
        }

        private void RestoreTabOrder()
        {
            try
            {
                string path = Path.Combine(_dataDirectory, "main-tabs-order.json");
                if (!File.Exists(path)) return;
                var serializer = new JavaScriptSerializer();
                var names = serializer.Deserialize<List<string>>(File.ReadAllText(path));
                if (names == null || names.Count == 0) return;
                var tabs = MainTabs.Items.OfType<TabItem>().ToList();
                var byName = tabs.Where(tab => !string.IsNullOrEmpty(tab.Name)).ToDictionary(tab => tab.Name, tab => tab);
                var ordered = new List<TabItem>();
                foreach (string name in names)
                    if (byName.TryGetValue(name, out var tab) && !ordered.Contains(tab)) ordered.Add(tab);
                foreach (var tab in tabs)
                    if (!ordered.Contains(tab)) ordered.Add(tab);
                MainTabs.Items.Clear();
                foreach (var tab in ordered) MainTabs.Items.Add(tab);
            }
            catch (Exception error) { LogSaveFailure("main-tabs-order-restore", error); }
        }
        private async void CustomerProductList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await RefreshSelectionBusinessContextAsync();
        }
        private async Task RefreshSelectionBusinessContextAsync()
        {
            if (SelectionCompanyText == null) return;
            int version = ++_selectionBusinessContextVersion;
            BrisaRaCustomer customer = FileCustomerSelector == null ? null : FileCustomerSelector.SelectedItem as BrisaRaCustomer;
            BrisaRaCustomerProduct product = FileProductList == null ? null : FileProductList.SelectedItem as BrisaRaCustomerProduct;
            if (customer == null || product == null)
            {
                customer = CustomerSelector == null ? null : CustomerSelector.SelectedItem as BrisaRaCustomer;
                product = CustomerProductList == null ? null : CustomerProductList.SelectedItem as BrisaRaCustomerProduct;
            }
            if (customer == null || product == null)
            {
                SelectionCompanyText.Text = "Firma: —";
                SelectionProductText.Text = "Listede seçili ürün: —";
                SelectionServerCopyText.Text = "Sunucu kopyası: —";
                SelectionLocalCopyText.Text = "Yerel kayıt: —";
                SelectionLocalPathText.Text = string.Empty;
                SelectionAttributesText.Text = "—";
                return;
            }
            SelectionCompanyText.Text = "Firma: " + customer.Name;
            SelectionProductText.Text = "Listede seçili ürün: " + product.ProductCode + "  " + product.ProductName;
            string localPath = FindExistingLocalDesignFileAnyScheme(customer, product) ?? ProductLocalDesignPath(customer, product);
            bool localExists = File.Exists(localPath);
            if (!localExists)
            {
                string localDirectory = ProductLocalDirectory(customer, product, true);
                if (Directory.Exists(localDirectory))
                {
                    string latest = Directory.GetFiles(localDirectory).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(latest)) { localPath = latest; localExists = true; }
                }
            }
            SelectionLocalCopyText.Text = "Yerel kayıt: " + (localExists ? "Var" : "Yok");
            SelectionLocalPathText.Text = localExists ? localPath : "Beklenen konum: " + localPath;
            SelectionServerCopyText.Text = "Sunucu kopyası: Kontrol ediliyor…";
            SelectionAttributesText.Text = "Yükleniyor…";
            try
            {
                var filesTask = _apiClient.GetProductDesignFilesAsync(customer.CustomerId, product.ProductId);
                var configurationTask = _apiClient.GetProductConfigurationAsync(product.ProductId);
                await Task.WhenAll(filesTask, configurationTask);
                if (version != _selectionBusinessContextVersion) return;
                var files = filesTask.Result ?? new List<BrisaRaDesignFile>();
                SelectionServerCopyText.Text = "Sunucu kopyası: " + (files.Count > 0 ? "Var (" + files.Count + " dosya)" : "Yok");
                var attributes = configurationTask.Result == null ? null : configurationTask.Result.Attributes;
                if (attributes == null || attributes.Count == 0) { SelectionAttributesText.Text = "Nitelik bulunmuyor."; return; }
                SelectionAttributesText.Text = string.Join(Environment.NewLine, attributes.Select(attribute =>
                {
                    var defaults = (attribute.Options ?? new List<BrisaRaAttributeOption>()).Where(option => option.IsDefault).Select(option => option.Name).ToList();
                    return "• " + attribute.Name + (defaults.Count > 0 ? ": " + string.Join(", ", defaults) : string.Empty);
                }));
            }
            catch (Exception error)
            {
                if (version != _selectionBusinessContextVersion) return;
                SelectionServerCopyText.Text = "Sunucu kopyası: Kontrol edilemedi";
                SelectionAttributesText.Text = "Bilgiler alınamadı: " + error.Message;
            }
        }

        private static void ValidateWritableDirectory(string path, string label)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException(label + " boş bırakılamaz.");
            Directory.CreateDirectory(path);
            string test = Path.Combine(path, ".brisara-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(test, string.Empty);
            File.Delete(test);
        }

        private void FileCustomerSelector_KeyUp(object sender, KeyEventArgs e)
        {
            if (_updatingFileCustomerSelector || e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Return || e.Key == Key.Tab) return;
            _fileCustomerSearchTimer.Stop();
            _fileCustomerSearchTimer.Start();
        }

        private async void FileCustomerSearchTimer_Tick(object sender, EventArgs e)
        {
            _fileCustomerSearchTimer.Stop();
            await LoadFileCustomersAsync(FileCustomerSelector.Text ?? string.Empty);
        }

        private async void FileCustomerSelector_DropDownOpened(object sender, EventArgs e)
        {
            ConstrainDropDownWidth(FileCustomerSelector);
            if (!_fileCustomersLoaded) await LoadFileCustomersAsync(FileCustomerSelector.Text ?? string.Empty);
        }

        private static void ConstrainDropDownWidth(ComboBox combo)
        {
            try
            {
                if (combo == null || combo.Template == null) return;
                var popup = combo.Template.FindName("PART_Popup", combo) as Popup;
                if (popup != null && popup.Child is FrameworkElement child) child.MaxWidth = Math.Max(160, combo.ActualWidth);
            }
            catch { }
        }
    }
}
