using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using Microsoft.Win32;
using Window = System.Windows.Window;
using Color = System.Windows.Media.Color;
using Style = System.Windows.Style;
using Point = System.Windows.Point;

namespace VallaBex.Addin;

public partial class ControlUI : UserControl
{

    private static double ParseNonNegativeDouble(string text, string field)
    {
        if (!double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) || value < 0.0)
        {
            throw new InvalidOperationException(field + " negatif olamaz.");
        }

        return value;
    }

    private void ApplyVat(bool add)
    {
        if (!decimal.TryParse(VatRateSelector.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var rate) || rate < 0m)
        {
            rate = 20m;
        }

        decimal factor = (add ? (1m + rate / 100m) : (1m / (1m + rate / 100m)));
        _calculator.ApplyFactor(factor, (add ? ("+ KDV %" + rate) : ("KDV'siz %" + rate)));
        AddHistory(_calculator.Expression + " " + _calculator.Display);
        UpdateCalculatorDisplay();
    }

    private void UpdateCalculatorDisplay()
    {
        CalculatorDisplay.Text = _calculator.Display;
        CalculatorExpression.Text = (string.IsNullOrEmpty(_calculator.Expression) ? " " : _calculator.Expression);
    }

    private void AddHistory(string operation)
    {
        _history.Insert(0, DateTime.Now.ToString("HH:mm", CultureInfo.CurrentCulture) + "   " + operation);
        if (_history.Count > 100)
        {
            _history.RemoveAt(_history.Count - 1);
        }
        SaveHistory();
    }

    private void CalculatorDisplay_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        base.Dispatcher.BeginInvoke(new Action(FocusCalculatorKeyboard), DispatcherPriority.Input);
        if (e.ClickCount >= 2)
        {
            ShowCalculatorHistory();
            e.Handled = true;
        }
    }

    private void ShowCalculatorHistory()
    {
        ListBox list = new ListBox
        {
            Margin = new Thickness(12.0, 4.0, 12.0, 4.0),
            FontSize = 15.0
        };
        bool empty = _history.Count == 0;
        if (empty)
        {
            list.Items.Add("Henüz tamamlanmış işlem yok.");
        }
        else
        {
            foreach (string item in _history)
            {
                list.Items.Add(item);
            }
        }

        TextBlock hint = new TextBlock
        {
            Text = (empty ? "İşlemler tamamlandıkça burada listelenir." : "Bir satıra tıklayın: o işlemin sonucu hesap makinesine yazılır (Enter da olur)."),
            Margin = new Thickness(12.0, 12.0, 12.0, 0.0),
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            TextWrapping = TextWrapping.Wrap
        };
        TextBlock status = new TextBlock
        {
            Margin = new Thickness(12.0, 0.0, 12.0, 10.0),
            Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        DockPanel panel = new DockPanel();
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);
        panel.Children.Add(list);
        Window dialog = new Window
        {
            Title = "İşlem Geçmişi — Son 100 işlem",
            Width = 460.0,
            Height = 560.0,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = panel
        };
        Action useSelected = delegate
        {
            if (!empty)
            {
                if (!(list.SelectedItem is string item))
                {
                    return;
                }
                if (!CalculatorEngine.TryParseHistoryResult(item, out var value))
                {
                    status.Text = "Bu satırdan sayısal sonuç okunamadı: " + item.Trim();
                    status.Visibility = Visibility.Visible;
                }
                else
                {
                    _calculator.SetValue(value);
                    UpdateCalculatorDisplay();
                    dialog.DialogResult = true;
                }
            }
        };
        list.SelectionChanged += delegate
        {
            if (list.SelectedItem != null && list.IsMouseOver)
            {
                useSelected();
            }
        };
        list.PreviewMouseLeftButtonUp += delegate(object s2, MouseButtonEventArgs e2)
        {
            if (ItemsControl.ContainerFromElement(list, e2.OriginalSource as DependencyObject) is ListBoxItem listBoxItem && listBoxItem.IsSelected)
            {
                useSelected();
            }
        };
        list.KeyDown += delegate(object s2, KeyEventArgs e2)
        {
            if (e2.Key == Key.Return || e2.Key == Key.Enter)
            {
                useSelected();
                e2.Handled = true;
            }
        };
        dialog.Loaded += delegate
        {
            list.Focus();
            if (!empty && list.Items.Count > 0)
            {
                list.SelectedIndex = -1;
            }
        };
        PrepareModernWindow(dialog);
        dialog.ShowDialog();
        base.Dispatcher.BeginInvoke(new Action(FocusCalculatorKeyboard), DispatcherPriority.Input);
    }

    private void Tab_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!((Enum)Keyboard.Modifiers).HasFlag(ModifierKeys.Control))
        {
            return;
        }
        TabItem item = sender as TabItem;
        if (item != null && !string.IsNullOrEmpty(item.Name))
        {
            string name = item.Header?.ToString() ?? "Sekme";
            CaptureShortcut(item.Name, name);
            e.Handled = true;
        }
    }

    private void CaptureShortcut(string tabKey, string tabName)
    {
        TextBox input = new TextBox
        {
            Margin = new Thickness(16.0),
            Height = 36.0,
            FontSize = 16.0,
            IsReadOnly = true,
            Text = "Kısayola basın…"
        };
        Window dialog = new Window
        {
            Title = tabName + " kısayolu",
            Width = 360.0,
            Height = 130.0,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = input
        };
        input.PreviewKeyDown += delegate(object sender, KeyEventArgs args)
        {
            Key key = ((args.Key == Key.System) ? args.SystemKey : args.Key);
            if (key != Key.LeftCtrl && key != Key.RightCtrl && key != Key.LeftShift && key != Key.RightShift && key != Key.LeftAlt && key != Key.RightAlt)
            {
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    input.Text = "En az bir Ctrl/Alt/Shift ile birlikte basın.";
                    args.Handled = true;
                }
                else
                {
                    KeyGesture gesture;
                    try
                    {
                        gesture = new KeyGesture(key, Keyboard.Modifiers);
                    }
                    catch (NotSupportedException)
                    {
                        // Shift alone with a letter or digit is typing, not a gesture.
                        input.Text = "Harf ve rakamlar için Ctrl veya Alt ile birlikte basın.";
                        args.Handled = true;
                        return;
                    }
                    _tabShortcuts[tabKey] = gesture;
                    input.Text = new KeyGestureConverter().ConvertToString(_tabShortcuts[tabKey]);
                    SaveShortcuts();
                    args.Handled = true;
                    dialog.DialogResult = true;
                }
            }
        };
        dialog.Loaded += delegate
        {
            input.Focus();
            Keyboard.Focus(input);
        };
        PrepareModernWindow(dialog);
        dialog.ShowDialog();
    }

    private void LoadSavedState()
    {
        List<TabItem> allTabs = MainTabs.Items.OfType<TabItem>().ToList();
        RestoreTabOrder();
        try
        {
            try
            {
                _dtfUseSymbolsRestoring = true;
                DtfUseSymbolsCheck.IsChecked = LoadDtfUseSymbols();
            }
            finally
            {
                _dtfUseSymbolsRestoring = false;
            }
            LoadNestSettings();
            LoadObralorFillSettings();
            string productionFlag = Path.Combine(_dataDirectory, "production-tab-visible.txt");
            ProductionTab.Visibility = System.IO.File.Exists(productionFlag) && System.IO.File.ReadAllText(productionFlag).Trim() == "1" ? Visibility.Visible : Visibility.Collapsed;
            string historyPath = Path.Combine(_dataDirectory, "calculator-history.txt");
            if (System.IO.File.Exists(historyPath))
            {
                string[] lines = System.IO.File.ReadAllLines(historyPath);
                foreach (string line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        if (_history.Count >= 100)
                        {
                            break;
                        }
                        _history.Add(line);
                    }
                }
            }
            string shortcutPath = Path.Combine(_dataDirectory, "tab-shortcuts.txt");
            if (System.IO.File.Exists(shortcutPath))
            {
                bool upgraded = false;
                string[] lines2 = System.IO.File.ReadAllLines(shortcutPath);
                foreach (string line2 in lines2)
                {
                    string[] parts = line2.Split('|');
                    if (parts.Length != 3 || !int.TryParse(parts[1], out var keyValue) || !int.TryParse(parts[2], out var modifiersValue) || modifiersValue == 0)
                    {
                        continue;
                    }
                    string tabKey;
                    if (int.TryParse(parts[0], out var oldIndex))
                    {
                        if (oldIndex < 0 || oldIndex >= allTabs.Count)
                        {
                            continue;
                        }
                        tabKey = allTabs[oldIndex].Name;
                        upgraded = true;
                    }
                    else
                    {
                        tabKey = parts[0];
                    }
                    if (!string.IsNullOrEmpty(tabKey))
                    {
                        _tabShortcuts[tabKey] = new KeyGesture((Key)keyValue, (ModifierKeys)modifiersValue);
                    }
                }
                if (upgraded)
                {
                    SaveShortcuts();
                }
            }
            LoadButtonShortcuts();
            string memoryPath = Path.Combine(_dataDirectory, "memory-slots.txt");
            if (System.IO.File.Exists(memoryPath))
            {
                string[] lines3 = System.IO.File.ReadAllLines(memoryPath);
                foreach (string line3 in lines3)
                {
                    string[] parts2 = line3.Split('|');
                    if (parts2.Length == 2 && !string.IsNullOrWhiteSpace(parts2[0]) && decimal.TryParse(parts2[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                    {
                        _memorySlots[parts2[0]] = value;
                    }
                }
            }
            if (_memorySlots.Count == 0)
            {
                _memorySlots["M1"] = 0m;
            }
            string vatPath = Path.Combine(_dataDirectory, "vat-rates.txt");
            if (System.IO.File.Exists(vatPath))
            {
                string[] lines4 = System.IO.File.ReadAllLines(vatPath);
                foreach (string line4 in lines4)
                {
                    if (decimal.TryParse(line4, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) && rate >= 0m && !_vatRates.Contains(rate))
                    {
                        _vatRates.Add(rate);
                    }
                }
            }
            if (_vatRates.Count == 0)
            {
                _vatRates.AddRange(new decimal[3] { 1m, 10m, 20m });
            }
            _vatRates.Sort();
            LoadCalculatorFunctions();
        }
        catch
        {
        }
        if (_memorySlots.Count == 0)
        {
            _memorySlots["M1"] = 0m;
        }
        if (_vatRates.Count == 0)
        {
            _vatRates.AddRange(new decimal[3] { 1m, 10m, 20m });
        }
        PopulateMemoryList(FirstKey(_memorySlots));
        PopulateVatList(_vatRates.Contains(20m) ? 20m : _vatRates[0]);
        PopulateCalculatorFunctions();
    }

    private void CalculatorFunctionAdd_Click(object sender, RoutedEventArgs e)
    {
        int number;
        for (number = 1; _calculatorFunctions.Any((CalculatorFunctionDefinition x) => string.Equals(x.Name, "F" + number, StringComparison.OrdinalIgnoreCase)); number++)
        {
        }
        CalculatorFunctionDefinition function = new CalculatorFunctionDefinition
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = "F" + number,
            Formula = "{sonuc} = {giris}",
            CurrencyCode = "TL"
        };
        _calculatorFunctions.Add(function);
        SaveCalculatorFunctions();
        PopulateCalculatorFunctions();
    }

    private void PopulateCalculatorFunctions()
    {
        if (CalculatorFunctionButtons == null)
        {
            return;
        }

        CalculatorFunctionButtons.Children.Clear();
        foreach (CalculatorFunctionDefinition function in _calculatorFunctions.ToArray())
        {
            Button button = new CalculatorFunctionButton(delegate
            {
                ExecuteCalculatorFunction(function);
            }, delegate
            {
                EditSavedCalculatorFunction(function);
            }, delegate
            {
                DeleteCalculatorFunction(function);
            })
            {
                Content = function.Name,
                Tag = function,
                Height = 36.0,
                MinWidth = 92.0,
                Margin = new Thickness(3.0),
                Padding = new Thickness(8.0, 2.0, 8.0, 2.0),
                ToolTip = function.Formula + "\nTek tık: çalıştır • Çift tık: düzenle • Basılı tut: sil",
                Style = TryFindResource(typeof(Button)) as Style
            };
            CalculatorFunctionButtons.Children.Add(button);
        }
    }

    private void ExecuteCalculatorFunction(CalculatorFunctionDefinition function)
    {
        if (function == null)
        {
            return;
        }
        try
        {
            Dictionary<string, decimal> values = GetCalculatorFunctionValues(function);
            if (function.Formula.IndexOf("{input}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string answer = ShowCalculatorInputBox("Fonksiyon girdisi", numeric: true);
                if (answer == null)
                {
                    return;
                }
                if (!CalculatorFunctionEngine.TryParseInputNumber(answer, out var input))
                {
                    throw new InvalidOperationException("Geçerli bir giriş değeri yazın.");
                }
                values["input"] = input;
            }
            decimal result = CalculatorFunctionEngine.Execute(function.Formula, values, ShowCalculatorInputBox);
            string operation = function.Name + " = " + result.ToString("G", CultureInfo.CurrentCulture);
            _calculator.SetConvertedValue(result, operation);
            AddHistory(operation);
            UpdateCalculatorDisplay();
            FocusCalculatorKeyboard();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            CorelHost.Message(ex.Message, "Fonksiyon", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    private string ShowCalculatorInputBox(string title, bool numeric)
    {
        CalculatorInputBox input = new CalculatorInputBox(title, numeric);
        PrepareModernWindow(input);
        Window parentWindow = Window.GetWindow(this);
        if (parentWindow != null)
        {
            input.Owner = parentWindow;
            input.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            IntPtr corelWindow = Process.GetCurrentProcess().MainWindowHandle;
            if (corelWindow != IntPtr.Zero)
            {
                new WindowInteropHelper(input).Owner = corelWindow;
            }
        }
        if (!input.ShowDialog().GetValueOrDefault())
        {
            return null;
        }
        return input.Answer;
    }

    private Dictionary<string, decimal> GetCalculatorFunctionValues(CalculatorFunctionDefinition function)
    {
        Dictionary<string, decimal> values = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["giris"] = _calculator.Value,
            ["doviz"] = 1m,
            ["kdv"] = _lastVatRate
        };
        BrisaRaCurrencyRate currency = _calculatorCurrencies.FirstOrDefault((BrisaRaCurrencyRate x) => string.Equals(x.Code, function.CurrencyCode, StringComparison.OrdinalIgnoreCase));
        if (currency != null)
        {
            values["doviz"] = currency.Rate;
        }
        try
        {
            ShapeRange selection = _corelApplication?.ActiveSelectionRange;
            if (selection != null && selection.Count > 0)
            {
                double width = ToMillimeters(selection.SizeWidth);
                double height = ToMillimeters(selection.SizeHeight);
                double trueArea = 0.0;
                double circumference = 0.0;
                foreach (Shape shape in selection.Shapes)
                {
                    try
                    {
                        trueArea += ToSquareMillimeters(shape.Curve.Area);
                    }
                    catch
                    {
                    }
                    try
                    {
                        circumference += ToMillimeters(shape.Curve.Length);
                    }
                    catch
                    {
                    }
                }
                values["seciliobjeen_mm"] = (decimal)width;
                values["seciliobjeboy_mm"] = (decimal)height;
                values["seciliobjeuzunluk_mm"] = (decimal)circumference;
                values["seciliobjeuzunluk_cm"] = (decimal)(circumference / 10.0);
                values["seciliobjealan_mm2"] = (decimal)Math.Abs(trueArea);
                values["seciliobjealan_cm2"] = (decimal)Math.Abs(trueArea / 100.0);
                values["seciliobjeadedi"] = selection.Count;
                string formula = function?.Formula ?? string.Empty;
                if (formula.IndexOf("seciliObjeEnBoyAlan", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        values["seciliObjeEnBoyAlan"] = (decimal)SelectionBoundingAreaMm2(selection);
                    }
                    catch
                    {
                    }
                }
                if (formula.IndexOf("seciliObjeGercekAlan", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        values["seciliObjeGercekAlan"] = (decimal)SelectionTrueAreaMm2(selection);
                    }
                    catch
                    {
                    }
                }
                if (formula.IndexOf("seciliObjeToplamKesim", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        values["seciliObjeToplamKesim"] = (decimal)SelectionCutLengthMm(selection);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        try
        {
            values["sayfaen_mm"] = (decimal)ToMillimeters(_corelApplication.ActivePage.SizeWidth);
            values["sayfaboy_mm"] = (decimal)ToMillimeters(_corelApplication.ActivePage.SizeHeight);
        }
        catch
        {
        }
        return values;
    }

    private double SelectionBoundingAreaMm2(ShapeRange selection)
    {
        double area = 0.0;
        foreach (Shape shape in selection.Shapes)
        {
            area += ToSquareMillimeters(shape.SizeWidth * shape.SizeHeight);
        }
        return area;
    }

    // Delikler düşülmüş alan: ToolShowArea_Click'teki çift-tek kuralı, geçici kopyalar üzerinde.
    private double SelectionTrueAreaMm2(ShapeRange selection)
    {
        List<TemporaryMeasurement> measurements = new List<TemporaryMeasurement>();
        try
        {
            foreach (Shape selected in selection.Shapes)
            {
                TemporaryMeasurement item = new TemporaryMeasurement { Copy = ((IVGShape)selected).Duplicate(0, 0) };
                MeasureTemporaryShape(item.Copy, item);
                measurements.Add(item);
            }
            double net = 0.0;
            foreach (TemporaryMeasurement item in measurements)
            {
                int depth = measurements.Count((TemporaryMeasurement other) => !ReferenceEquals(item, other) && other.Area > item.Area && ContainsPoint(other, item.SampleX, item.SampleY));
                net += (depth % 2 == 0 ? 1 : -1) * item.Area;
            }
            return ToSquareMillimeters(Math.Abs(net));
        }
        finally
        {
            foreach (TemporaryMeasurement item in measurements)
            {
                try { item.Copy.Delete(); } catch { }
            }
        }
    }

    private double SelectionCutLengthMm(ShapeRange selection)
    {
        ShapeRange cutContours = _corelApplication.CreateShapeRange();
        foreach (Shape shape in selection.Shapes)
        {
            AddCutContourShapes(shape, cutContours);
        }
        if (cutContours.Count == 0)
        {
            foreach (Shape shape in _corelApplication.ActivePage.Shapes)
            {
                AddCutContourShapes(shape, cutContours);
            }
        }
        double length = 0.0;
        foreach (Shape shape in cutContours.Shapes)
        {
            try { length += shape.DisplayCurve.Length; } catch { }
        }
        return ToMillimeters(length);
    }

    private void EditSavedCalculatorFunction(CalculatorFunctionDefinition function)
    {
        CalculatorFunctionDefinition edited = EditCalculatorFunction(function);
        if (edited != null)
        {
            function.Name = edited.Name;
            function.Formula = edited.Formula;
            function.CurrencyCode = edited.CurrencyCode;
            SaveCalculatorFunctions();
            PopulateCalculatorFunctions();
        }
    }

    private void DeleteCalculatorFunction(CalculatorFunctionDefinition function)
    {
        if (CorelHost.Message("'" + function.Name + "' fonksiyonu silinsin mi?", "Fonksiyon Sil", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
        {
            _calculatorFunctions.Remove(function);
            SaveCalculatorFunctions();
            PopulateCalculatorFunctions();
        }
    }

    private void LoadCalculatorFunctions()
    {
        try
        {
            string path = Path.Combine(_dataDirectory, "calculator-functions.json");
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            List<CalculatorFunctionDefinition> functions = new JavaScriptSerializer().Deserialize<List<CalculatorFunctionDefinition>>(System.IO.File.ReadAllText(path));
            if (functions != null)
            {
                _calculatorFunctions.AddRange(functions.Where((CalculatorFunctionDefinition x) => x != null && !string.IsNullOrWhiteSpace(x.Name) && !string.IsNullOrWhiteSpace(x.Formula)));
            }
        }
        catch
        {
        }
    }

    private void SaveCalculatorFunctions()
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            System.IO.File.WriteAllText(Path.Combine(_dataDirectory, "calculator-functions.json"), new JavaScriptSerializer().Serialize(_calculatorFunctions));
        }
        catch (Exception ex)
        {
            LogSaveFailure("calculator-functions", ex);
        }
    }

    private void SaveHistory()
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            System.IO.File.WriteAllLines(Path.Combine(_dataDirectory, "calculator-history.txt"), _history);
        }
        catch (Exception ex)
        {
            LogSaveFailure("calculator-history", ex);
        }
    }

    private void SaveShortcuts()
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, KeyGesture> pair in _tabShortcuts)
            {
                lines.Add(pair.Key + "|" + (int)pair.Value.Key + "|" + (int)pair.Value.Modifiers);
            }
            System.IO.File.WriteAllLines(Path.Combine(_dataDirectory, "tab-shortcuts.txt"), lines);
        }
        catch (Exception ex)
        {
            LogSaveFailure("tab-shortcuts", ex);
        }
    }

    private void SaveMemoryAndVatState()
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            List<string> memoryLines = new List<string>();
            foreach (KeyValuePair<string, decimal> pair in _memorySlots)
            {
                memoryLines.Add(pair.Key + "|" + pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            System.IO.File.WriteAllLines(Path.Combine(_dataDirectory, "memory-slots.txt"), memoryLines);
            List<string> vatLines = new List<string>();
            foreach (decimal rate in _vatRates)
            {
                vatLines.Add(rate.ToString(CultureInfo.InvariantCulture));
            }
            System.IO.File.WriteAllLines(Path.Combine(_dataDirectory, "vat-rates.txt"), vatLines);
        }
        catch (Exception ex)
        {
            LogSaveFailure("memory-vat-state", ex);
        }
    }

    private void LogSaveFailure(string context, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            System.IO.File.AppendAllText(Path.Combine(_dataDirectory, "save-errors.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + context + ": " + ex.Message + Environment.NewLine);
        }
        catch
        {
        }
    }

    private void FlashButton(string key)
    {
        Button button = FindButtonByTag(this, key);
        if (button == null)
        {
            return;
        }
        button.Background = new SolidColorBrush(Color.FromRgb(117, 182, 238));
        button.RenderTransformOrigin = new Point(0.5, 0.5);
        button.RenderTransform = new ScaleTransform(0.96, 0.96);
        DispatcherTimer timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(110.0)
        };
        timer.Tick += delegate
        {
            timer.Stop();
            button.ClearValue(Control.BackgroundProperty);
            button.RenderTransform = Transform.Identity;
        };
        timer.Start();
    }

    private static Button FindButtonByTag(DependencyObject parent, string tag)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button button && string.Equals(button.Tag as string, tag, StringComparison.Ordinal))
            {
                return button;
            }
            Button nested = FindButtonByTag(child, tag);
            if (nested != null)
            {
                return nested;
            }
        }
        return null;
    }

    private static string MapKeyboardKey(Key key)
    {
        return key switch
        {
            Key.Add => "+",
            Key.Subtract => "-",
            Key.Multiply => "*",
            Key.Divide => "/",
            Key.Return => "=",
            Key.Back => "Backspace",
            Key.Escape => "C",
            Key.Decimal => "Decimal",
            _ => null,
        };
    }

    private List<Shape> GetObralorReferences()
    {
        List<Shape> whiteAreas = new List<Shape>();
        List<Shape> cutContourLabels = new List<Shape>();
        List<Shape> allShapes = new List<Shape>();
        foreach (object item in _corelApplication.ActivePage.Shapes)
        {
            AddLeafShapes((Shape)item, allShapes);
        }
        foreach (Shape shape in allShapes)
        {
            if (HasObralorSpot(shape, "RDG_WHITE"))
            {
                whiteAreas.Add(shape);
            }
            if (HasObralorSpot(shape, "CutContour"))
            {
                cutContourLabels.Add(shape);
            }
        }
        if (whiteAreas.Count > 0)
        {
            return whiteAreas.OrderBy((Shape p) => p.LeftX).ToList();
        }
        Shape bestLabel = cutContourLabels.OrderBy((Shape p) => p.CenterX * p.CenterX + p.CenterY * p.CenterY).FirstOrDefault();
        if (bestLabel == null)
        {
            throw new InvalidOperationException("RDG_WHITE alanı veya CutContour etiket çizgisi bulunamadı.");
        }
        return new List<Shape> { bestLabel };
    }

    private static bool HasObralorSpot(Shape shape, string name)
    {
        try
        {
            if (string.Equals(shape.Outline.Color.SpotColorName, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }
        try
        {
            if (shape.Fill.Type == cdrFillType.cdrUniformFill && string.Equals(shape.Fill.UniformColor.SpotColorName, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }
}
