using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using Microsoft.Win32;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using CorePoint = Corel.Interop.VGCore.Point;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace VallaBex.Addin
{
public partial class ControlUI
{
    private string ExportSelectedProductPreview(Document document)
    {
        ShapeRange selection = _corelApplication.ActiveSelectionRange;
        if (selection == null || selection.Count == 0)
            throw new InvalidOperationException("Ürün görseli için seçili tasarım bulunamadı.");

        double selectionWidth = Math.Max(0.01, selection.SizeWidth);
        double selectionHeight = Math.Max(0.01, selection.SizeHeight);
        const int BaseWidth = 900;
        const int MaxDimension = 1600;
        int width = BaseWidth;
        int height = Math.Max(1, Math.Min(MaxDimension, (int)Math.Round(width * selectionHeight / selectionWidth)));
        if (height == MaxDimension)
            width = Math.Max(1, Math.Min(MaxDimension, (int)Math.Round(height * selectionWidth / selectionHeight)));

        string tempDirectory = Path.Combine(Path.GetTempPath(), "VallaBex", "ProductPreviews");
        Directory.CreateDirectory(tempDirectory);
        string path = Path.Combine(tempDirectory, "product-preview-" + Guid.NewGuid().ToString("N") + ".png");

        dynamic exportResult = document.ExportBitmap(
            path,
            cdrFilter.cdrPNG,
            cdrExportRange.cdrSelection,
            cdrImageType.cdrRGBColorImage,
            width,
            height,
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
        if (exportResult != null) exportResult.Finish();

        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            throw new InvalidOperationException("Seçili tasarımın ürün görseli oluşturulamadı.");

        return path;
    }

    private static string AddPngPadding(string sourcePath, int paddingPixels)
    {
        if (paddingPixels < 0) throw new ArgumentOutOfRangeException(nameof(paddingPixels));
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(sourcePath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        int width = image.PixelWidth + paddingPixels * 2;
        int height = image.PixelHeight + paddingPixels * 2;
        var drawing = new DrawingVisual();
        using (DrawingContext context = drawing.RenderOpen())
            context.DrawImage(image, new Rect(paddingPixels, paddingPixels, image.PixelWidth, image.PixelHeight));
        var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(drawing);
        string path = Path.Combine(Path.GetDirectoryName(sourcePath), "product-preview-padded-" + Guid.NewGuid().ToString("N") + ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rendered));
        using (var output = File.Create(path)) encoder.Save(output);
        return path;
    }

    private static bool TryDecimal(string text, out decimal value) => TryUserNumber(text, out value);

    private void CalculatorArea_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject source = e.OriginalSource as DependencyObject;
        if (FindAncestor<Button>(source) != null ||
            FindAncestor<ComboBox>(source) != null ||
            FindAncestor<ComboBoxItem>(source) != null ||
            FindAncestor<TextBox>(source) != null)
            return;
        Dispatcher.BeginInvoke(new Action(FocusCalculatorKeyboard), DispatcherPriority.Input);
    }

    private void CalculatorButton_Click(object sender, RoutedEventArgs e)
    {
        Button button = sender as Button;
        if (button?.Tag == null) return;
        string key = button.Tag.ToString();
        if (ProcessSpecialCalculatorKey(key)) return;
        ProcessCalculatorKey(key, false);
        FocusCalculatorKeyboard();
    }

    private void ControlUI_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TrackProductionToggleKey(e)) { e.Handled = true; return; }
        if (!_licenseActive && !(SettingsTab != null && SettingsTab.IsSelected)) { e.Handled = true; return; }

        foreach (KeyValuePair<string, KeyGesture> shortcut in _tabShortcuts)
        {
            if (!shortcut.Value.Matches(null, e)) continue;

            TabItem target = MainTabs.Items.OfType<TabItem>().FirstOrDefault(tab => tab.Name == shortcut.Key);
            if (target != null) MainTabs.SelectedItem = target;
            e.Handled = true;
            return;
        }
        if (_buttonShortcuts.Count > 0 && TryInvokeButtonShortcut(e)) { e.Handled = true; return; }

        if (CalculatorTab == null || !CalculatorTab.IsSelected) return;
        string key = MapKeyboardKey(e.Key);
        if (key == null) return;
        ProcessCalculatorKey(key, true);
        e.Handled = true;
    }

    private void ControlUI_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!_licenseActive && !(SettingsTab != null && SettingsTab.IsSelected)) { e.Handled = true; return; }
        if (CalculatorTab == null || !CalculatorTab.IsSelected || string.IsNullOrEmpty(e.Text)) return;
        char character = e.Text[0];
        string key = null;
        if (char.IsDigit(character)) key = character.ToString();
        else if (character == '+' || character == '-' || character == '*' || character == '/') key = character.ToString();
        else if (character == '%') key = "%";
        else if (character == ',' || character == '.') key = "Decimal";
        else if (character == '=') key = "=";
        if (key == null) return;
        ProcessCalculatorKey(key, true);
        e.Handled = true;
    }

    private void FocusCalculatorKeyboard()
    {
        if (KeyboardSink == null) return;
        KeyboardSink.Focus();
        Keyboard.Focus(KeyboardSink);
    }

    private void ProcessCalculatorKey(string key, bool animateButton)
    {
        _calculator.Process(key);
        if (key == "=" && !string.IsNullOrWhiteSpace(_calculator.Expression))
            AddHistory(_calculator.Expression + " " + _calculator.Display);
        CalculatorDisplay.Text = _calculator.Display;
        CalculatorExpression.Text = string.IsNullOrEmpty(_calculator.Expression) ? " " : _calculator.Expression;
        if (animateButton) FlashButton(key);
    }

    private bool ProcessSpecialCalculatorKey(string key)
    {
        string selectedMemory = GetSelectedMemorySlot();
        switch (key)
        {
            case "M+":
                _memorySlots[selectedMemory] = _memorySlots[selectedMemory] + _calculator.Value;
                UpdateMemoryValue();
                SaveMemoryAndVatState();
                return true;
            case "M-":
                _memorySlots[selectedMemory] = _memorySlots[selectedMemory] - _calculator.Value;
                UpdateMemoryValue();
                SaveMemoryAndVatState();
                return true;
            case "MR":
                _calculator.SetValue(_memorySlots[selectedMemory]);
                UpdateCalculatorDisplay();
                UpdateMemoryValue();
                return true;
            case "MC":
                _memorySlots[selectedMemory] = 0;
                UpdateMemoryValue();
                SaveMemoryAndVatState();
                return true;
            case "VatAdd": ApplyVat(true); return true;
            case "VatRemove": ApplyVat(false); return true;
            default: return false;
        }
    }

    private string GetSelectedMemorySlot()
    {
        string selected = (MemorySlotSelector.SelectedItem as ComboBoxItem)?.Content?.ToString();
        return selected != null && _memorySlots.ContainsKey(selected) ? selected : FirstKey(_memorySlots);
    }

    private void MemorySlotSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingLists) return;
        if (GetComboText(MemorySlotSelector) == AddListItem) { AddMemoryChannel(); return; }
        if (GetComboText(MemorySlotSelector) == DeleteListItem) { DeleteMemoryChannel(_lastMemorySlot); return; }
        _lastMemorySlot = GetSelectedMemorySlot();
        UpdateMemoryValue();
    }
    private void UpdateMemoryValue()
    {
        if (MemorySlotSelector == null) return;
        string selectedMemory = GetSelectedMemorySlot();
        UpdateMemoryItemColors();
        bool hasValue = _memorySlots.ContainsKey(selectedMemory) && _memorySlots[selectedMemory] != 0;
        if (MemoryRecallButton != null) MemoryRecallButton.IsEnabled = hasValue;
        if (MemoryClearButton != null) MemoryClearButton.IsEnabled = hasValue;
    }
    private void AddMemoryChannel()
    {
        int n = 1;
        while (_memorySlots.ContainsKey("M" + n.ToString())) n++;
        string name = "M" + n.ToString();
        _memorySlots[name] = 0;
        PopulateMemoryList(name);
        SaveMemoryAndVatState();
    }
    private void UpdateMemoryItemColors()
    {
        foreach (object item in MemorySlotSelector.Items)
        {
            ComboBoxItem combo = item as ComboBoxItem;
            string name = combo?.Content?.ToString();
            if (name == null || name == AddListItem || name == DeleteListItem || !_memorySlots.ContainsKey(name)) continue;
            bool hasValue = _memorySlots[name] != 0;
            combo.Foreground = new SolidColorBrush(hasValue ? Color.FromRgb(22, 119, 200) : Color.FromRgb(145, 153, 163));
            combo.FontWeight = hasValue ? FontWeights.Bold : FontWeights.Normal;
        }
    }
    private void MemorySlotSelector_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        ComboBoxItem item = FindAncestor<ComboBoxItem>(e.OriginalSource as DependencyObject);
        string name = item?.Content?.ToString();
        if (name == null || name == AddListItem) return;
        ShowDeleteMenu(item, () =>
        {
            if (_memorySlots.Count <= 1) return;
            _memorySlots.Remove(name);
            PopulateMemoryList(_memorySlots.Keys.GetEnumerator().MoveNext() ? FirstKey(_memorySlots) : "M1");
            SaveMemoryAndVatState();
        });
        e.Handled = true;
    }
    private void DeleteMemoryChannel(string name)
    {
        if (_memorySlots.Count <= 1) { PopulateMemoryList(name); CorelHost.Message("En az bir bellek kanalı bulunmalıdır.", "Bellek", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None); return; }
        if (_memorySlots.ContainsKey(name)) _memorySlots.Remove(name);
        PopulateMemoryList(FirstKey(_memorySlots));
        SaveMemoryAndVatState();
    }
    private void VatRateSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingLists) return;
        string selected = GetComboText(VatRateSelector);
        if (selected == AddListItem) { AddVatRate(); return; }
        if (selected == DeleteListItem) { DeleteVatRate(_lastVatRate); return; }
        decimal value;
        if (decimal.TryParse(selected, NumberStyles.Number, CultureInfo.CurrentCulture, out value)) _lastVatRate = value;
    }
    private void AddVatRate()
    {
        string text = ShowTextPrompt("KDV oranı ekle", "Yeni KDV yüzdesini yazın:");
        decimal value;
        if (text != null && decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value) && value >= 0 && !_vatRates.Contains(value))
        {
            _vatRates.Add(value);
            _vatRates.Sort();
            PopulateVatList(value);
            SaveMemoryAndVatState();
        }
        else
        {
            PopulateVatList(_lastVatRate);
        }
    }
    private void VatRateSelector_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        ComboBoxItem item = FindAncestor<ComboBoxItem>(e.OriginalSource as DependencyObject);
        string text = item?.Content?.ToString();
        decimal rate;
        if (text == null || text == AddListItem || !decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out rate)) return;
        ShowDeleteMenu(item, () =>
        {
            if (_vatRates.Count <= 1) return;
            _vatRates.Remove(rate);
            PopulateVatList(_vatRates[0]);
            SaveMemoryAndVatState();
        });
        e.Handled = true;
    }
    private void DeleteVatRate(decimal rate)
    {
        if (_vatRates.Count <= 1) { PopulateVatList(rate); CorelHost.Message("En az bir KDV oranı bulunmalıdır.", "KDV", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None); return; }
        _vatRates.Remove(rate);
        PopulateVatList(_vatRates[0]);
        SaveMemoryAndVatState();
    }
    private static string GetComboText(ComboBox combo) { return (combo.SelectedItem as ComboBoxItem)?.Content?.ToString(); }
    private void PopulateMemoryList(string selected)
    {
        _updatingLists = true;
        MemorySlotSelector.Items.Clear();
        foreach (string key in _memorySlots.Keys) MemorySlotSelector.Items.Add(new ComboBoxItem { Content = key });
        MemorySlotSelector.Items.Add(new ComboBoxItem { Content = AddListItem, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(22, 119, 200)) });
        MemorySlotSelector.Items.Add(new ComboBoxItem { Content = DeleteListItem, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(182, 35, 35)) });
        SelectComboItem(MemorySlotSelector, selected);
        _updatingLists = false;
        _lastMemorySlot = GetSelectedMemorySlot();
        UpdateMemoryValue();
    }
    private void PopulateVatList(decimal selected)
    {
        _updatingLists = true;
        VatRateSelector.Items.Clear();
        foreach (decimal value in _vatRates) VatRateSelector.Items.Add(new ComboBoxItem { Content = value.ToString("G", CultureInfo.CurrentCulture) });
        VatRateSelector.Items.Add(new ComboBoxItem { Content = AddListItem, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(22, 119, 200)) });
        VatRateSelector.Items.Add(new ComboBoxItem { Content = DeleteListItem, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(182, 35, 35)) });
        SelectComboItem(VatRateSelector, selected.ToString("G", CultureInfo.CurrentCulture));
        _updatingLists = false;
        decimal value2;
        if (decimal.TryParse(GetComboText(VatRateSelector), NumberStyles.Number, CultureInfo.CurrentCulture, out value2)) _lastVatRate = value2;
    }
    private static void SelectComboItem(ComboBox combo, string value)
    {
        foreach (object item in combo.Items)
        {
            ComboBoxItem combo2 = item as ComboBoxItem;
            if (string.Equals(combo2?.Content?.ToString(), value, StringComparison.CurrentCultureIgnoreCase)) { combo.SelectedItem = combo2; return; }
        }
        combo.SelectedIndex = 0;
    }
    private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        while (source != null && !(source is T)) source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        return source as T;
    }
    private static string FirstKey(Dictionary<string, decimal> dictionary) { foreach (string key in dictionary.Keys) return key; return "M1"; }
    private static void ShowDeleteMenu(FrameworkElement placementTarget, Action deleteAction)
    {
        MenuItem delete = new MenuItem { Header = "Sil" };
        delete.Click += (a, b) => deleteAction();
        ContextMenu menu = new ContextMenu { PlacementTarget = placementTarget };
        menu.Items.Add(delete);
        menu.IsOpen = true;
    }
    private string ShowTextPrompt(string title, string label)
    {
        TextBox input = new TextBox { Margin = new Thickness(16, 6, 16, 12), Height = 34, FontSize = 16 };
        Button ok = new Button { Content = "Ekle", Width = 90, Height = 32, Margin = new Thickness(0, 0, 16, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsDefault = true };
        StackPanel panel = new StackPanel();
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Margin = new Thickness(16, 14, 16, 0) });
        panel.Children.Add(input);
        panel.Children.Add(ok);
        Window dialog = new Window { Title = title, Width = 360, Height = 165, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel };
        ok.Click += (a, b) => { dialog.DialogResult = true; };
        PrepareModernWindow(dialog, null);
        return dialog.ShowDialog() == true ? input.Text : null;
    }
    private void ShowDocker()
    {
        try { _corelApplication?.FrameWork.ShowDocker(DockerGuid); } catch { }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null && source.Handle != IntPtr.Zero)
                {
                    SetForegroundWindow(source.Handle);
                    SetFocus(source.Handle);
                }
                Focus();
                Keyboard.Focus(this);
            }
            catch { }
        }), DispatcherPriority.Input);
    }
    private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) { e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9.,]+$"); }
    private void IntegerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) { e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]+$"); }

    private async Task RefreshCalculatorCurrenciesAsync()
    {
        try
        {
            BrisaRaNewProductSchema schema = await _apiClient.GetEditProductSchemaAsync();
            _calculatorCurrencies = (schema.ReferenceCurrencies ?? new List<BrisaRaCurrencyRate>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Code) && x.Rate > 0 && !string.Equals(x.Code, "TL", StringComparison.OrdinalIgnoreCase))
                .ToList();

            CalculatorCurrencyButtons.Children.Clear();
            foreach (BrisaRaCurrencyRate currency in _calculatorCurrencies)
            {
                string tooltip = "1 " + currency.Code + " = " + currency.Rate.ToString("0.######", CultureInfo.CurrentCulture) + " TL";
                Button toForeignButton = new Button
                {
                    Content = "TL → " + currency.Code,
                    Tag = "ToForeign:" + currency.Code,
                    Height = 36,
                    MinWidth = 88,
                    Margin = new Thickness(3),
                    Padding = new Thickness(8, 2, 8, 2),
                    ToolTip = tooltip
                };
                Button toTlButton = new Button
                {
                    Content = currency.Code + " → TL",
                    Tag = "ToTL:" + currency.Code,
                    Height = 36,
                    MinWidth = 88,
                    Margin = new Thickness(3),
                    Padding = new Thickness(8, 2, 8, 2),
                    ToolTip = tooltip
                };
                toForeignButton.PreviewMouseLeftButtonDown += CalculatorCurrency_PreviewMouseLeftButtonDown;
                toTlButton.PreviewMouseLeftButtonDown += CalculatorCurrency_PreviewMouseLeftButtonDown;
                CalculatorCurrencyButtons.Children.Add(toForeignButton);
                CalculatorCurrencyButtons.Children.Add(toTlButton);
            }
        }
        catch
        {
            CalculatorCurrencyButtons.Children.Clear();
        }
    }

    private void CalculatorCurrency_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Button button = sender as Button;
        string tag = button?.Tag as string ?? string.Empty;
        bool toTl = tag.StartsWith("ToTL:", StringComparison.Ordinal);
        string code = tag.Substring(tag.IndexOf(':') + 1);
        ConvertCalculatorCurrency(code, toTl);
        e.Handled = true;
    }
}
}
