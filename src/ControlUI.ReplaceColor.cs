using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel.Interop.VGCore;
using Color = Corel.Interop.VGCore.Color;
using Grid = System.Windows.Controls.Grid;
using Shape = Corel.Interop.VGCore.Shape;
using Window = System.Windows.Window;

namespace VallaBex.Addin;

public partial class ControlUI : System.Windows.Controls.UserControl
{
    private void ToolClusterArrange_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSelection();
            var settings = LoadJsonSettings<ClusterArrangeSettings>(ClusterArrangeSettingsPath);
            var selectedCount = _corelApplication.ActiveSelectionRange.Count;
            var columns = DialogTextBox(settings.Columns.ToString(CultureInfo.CurrentCulture));
            var gapX = DialogTextBox(settings.GapX.ToString("0.##", CultureInfo.CurrentCulture));
            var gapY = DialogTextBox(settings.GapY.ToString("0.##", CultureInfo.CurrentCulture));
            var tolerance = DialogTextBox(settings.Tolerance.ToString("0.##", CultureInfo.CurrentCulture));
            tolerance.ToolTip = "Kutuları bu kadar yaklaşmış nesneler aynı etiket sayılır. Yan yana etiketler yanlışlıkla birleşiyorsa küçültün (0 = yalnız değen/örtüşen).";
            var arrange = new CheckBox
            {
                Content = "Grupladıktan sonra ızgaraya diz",
                IsChecked = settings.ArrangeAfterGroup,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, DtfCutMarginMm)
            };
            var rowsInfo = new TextBlock
            {
                Foreground = Brushes.SlateGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8),
                FontSize = 12
            };
            var grid = CreateFormGrid(8);
            Grid.SetRow(arrange, 0);
            Grid.SetColumnSpan(arrange, 2);
            grid.Children.Add(arrange);
            AddDialogRow(grid, 1, "Sütun sayısı", columns);
            AddDialogRow(grid, 2, "Yatay aralık (mm)", gapX);
            AddDialogRow(grid, 3, "Dikey aralık (mm)", gapY);
            AddDialogRow(grid, 4, "Temas toleransı (mm)", tolerance);
            Grid.SetRow(rowsInfo, 5);
            Grid.SetColumnSpan(rowsInfo, 2);
            grid.Children.Add(rowsInfo);
            var gridLabels = grid.Children.OfType<TextBlock>()
                .Where(t => Grid.GetRow(t) is >= 1 and <= 3)
                .ToList();
            Action updateInfo = () =>
            {
                var arranging = arrange.IsChecked == true;
                columns.IsEnabled = gapX.IsEnabled = gapY.IsEnabled = arranging;
                foreach (var label in gridLabels)
                    label.Opacity = arranging ? 1 : 0.45;
                rowsInfo.Text = !arranging
                    ? "Seçimde " + selectedCount + " nesne. Yalnız gruplanır; grupların yeri ve ölçüsü değişmez."
                    : int.TryParse(columns.Text, out var c) && c > 0
                    ? "Seçimde " + selectedCount + " nesne. Gruplar okuma sırasıyla (üstten alta, soldan sağa) " + c + " sütuna dizilir; satır sayısı grup sayısından çıkar. Başlangıç: seçimin sol üst köşesi. Nesne ölçüleri değişmez."
                    : "Sütun sayısı pozitif tam sayı olmalı.";
            };
            columns.TextChanged += (_, _) => updateInfo();
            arrange.Checked += (_, _) => updateInfo();
            arrange.Unchecked += (_, _) => updateInfo();
            updateInfo();
            var apply = new Button { Content = "Grupla ve Diz", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
            Grid.SetRow(apply, 6);
            Grid.SetColumnSpan(apply, 2);
            grid.Children.Add(apply);
            var dialog = new Window
            {
                Title = "Temas Edenleri Grupla ve Diz",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = grid
            };
            apply.Click += (_, _) =>
            {
                var arranging = arrange.IsChecked == true;
                if (!TryDouble(tolerance.Text, out var toleranceMm) || toleranceMm < 0)
                {
                    CorelHost.Message("Temas toleransı negatif olmayan bir sayı olmalı.", "Grupla ve Diz", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (arranging)
                {
                    if (!int.TryParse(columns.Text, out var c) || c < 1
                        || !TryDouble(gapX.Text, out var gx) || !TryDouble(gapY.Text, out var gy)
                        || gx < 0 || gy < 0)
                    {
                        CorelHost.Message("Sayısal alanları kontrol edin (sütun pozitif tam sayı, aralıklar negatif olamaz).", "Grupla ve Diz", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    settings.Columns = c;
                    settings.GapX = gx;
                    settings.GapY = gy;
                }
                settings.Tolerance = toleranceMm;
                settings.ArrangeAfterGroup = arranging;
                SaveJsonSettings(ClusterArrangeSettingsPath, settings, "cluster-arrange-settings");
                dialog.DialogResult = true;
                var message = ClusterAndArrange(settings);
                ToolsStatusText.Text = message;
            };
            dialog.Loaded += (_, _) =>
            {
                var focus = columns.IsEnabled ? columns : tolerance;
                focus.Focus();
                System.Windows.Input.Keyboard.Focus(focus);
                focus.SelectAll();
            };
            PrepareModernWindow(dialog);
            dialog.ShowDialog();
        }
        catch (Exception exception)
        {
            CorelHost.Message(exception.Message, "Grupla ve Diz", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    private string ClusterAndArrange(ClusterArrangeSettings settings)
    {
        var document = _corelApplication.ActiveDocument;
        var unit = document.Unit;
        var selection = new List<Shape>();
        foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
            selection.Add(shape);
        if (selection.Count == 0)
            throw new InvalidOperationException("Önce etiketleri seçin.");
        document.BeginCommandGroup("Temas edenleri grupla ve diz");
        try
        {
            document.Unit = cdrUnit.cdrMillimeter;
            var boxes = selection.Select(s => new ArrangeBox
            {
                Left = s.LeftX,
                Right = s.RightX,
                Bottom = s.BottomY,
                Top = s.TopY,
            }).ToList();
            var clusters = ClusterArrangeEngine.Cluster(boxes, settings.Tolerance);
            var result = new List<Shape>();
            int grouped = 0;
            foreach (var cluster in clusters)
            {
                if (cluster.Count == 1)
                {
                    result.Add(selection[cluster[0]]);
                    continue;
                }
                var range = _corelApplication.CreateShapeRange();
                foreach (var i in cluster)
                    range.Add(selection[i]);
                result.Add(range.Group());
                grouped++;
            }
            var message = clusters.Count + " etiket bulundu (" + grouped + " tanesi gruplandı"
                + (clusters.Count - grouped > 0 ? ", " + (clusters.Count - grouped) + " tek nesne" : "") + ").";
            if (settings.ArrangeAfterGroup && result.Count > 0)
            {
                var clusterBoxes = result.Select(g => new ArrangeBox
                {
                    Left = g.LeftX,
                    Right = g.RightX,
                    Bottom = g.BottomY,
                    Top = g.TopY,
                }).ToList();
                var order = ClusterArrangeEngine.ReadingOrder(clusterBoxes);
                var ordered = order.Select(i => clusterBoxes[i]).ToList();
                var originLeft = clusterBoxes.Min(b => b.Left);
                var originTop = clusterBoxes.Max(b => b.Top);
                var targets = ClusterArrangeEngine.GridTargets(
                    ordered, settings.Columns, settings.GapX, settings.GapY, originLeft, originTop);
                for (int k = 0; k < order.Count; k++)
                {
                    var shape = result[order[k]];
                    var offsetX = targets[k].Item1 - shape.LeftX;
                    var offsetY = targets[k].Item2 - shape.TopY;
                    if (Math.Abs(offsetX) > 0.000001 || Math.Abs(offsetY) > 0.000001)
                        shape.Move(offsetX, offsetY);
                }
                var rows = (order.Count + settings.Columns - 1) / settings.Columns;
                message += " " + settings.Columns + " sütun × " + rows + " satır dizildi (aralık "
                    + settings.GapX.ToString("0.##", CultureInfo.CurrentCulture) + " × "
                    + settings.GapY.ToString("0.##", CultureInfo.CurrentCulture) + " mm).";
            }
            var finalSelection = _corelApplication.CreateShapeRange();
            foreach (var shape in result)
                finalSelection.Add(shape);
            finalSelection.CreateSelection();
            return message;
        }
        finally
        {
            document.Unit = unit;
            document.EndCommandGroup();
        }
    }

    private void ToolReplaceColor_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSelection();
            var source = CreateColorInputs(false);
            var target = CreateColorInputs(false);
            var tolerance = new TextBox
            {
                Text = "0",
                Width = 70,
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 30,
                Padding = new Thickness(6, 3, 6, 3)
            };
            var applyFill = new CheckBox
            {
                Content = "Dolguda (düz dolgu ve degrade durakları)",
                IsChecked = true,
                Margin = new Thickness(0, 8, 0, 3)
            };
            var applyOutline = new CheckBox
            {
                Content = "Çizgide",
                IsChecked = true,
                Margin = new Thickness(0, 3, 0, 8)
            };
            var pick = new Button
            {
                Content = "Seçimden Al",
                Height = 32,
                MinWidth = 120,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 6),
                ToolTip = "Seçili ilk nesnenin dolgu (yoksa çizgi) rengini aranan renk olarak doldurur."
            };
            pick.Click += (_, _) =>
            {
                try
                {
                    FillInputsFromSelection(source);
                }
                catch (Exception exception)
                {
                    CorelHost.Message(exception.Message, "Rengi Dönüştür", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Aranan renk", FontWeight = FontWeights.SemiBold });
            panel.Children.Add(pick);
            panel.Children.Add(source.Tabs);
            var toleranceRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            toleranceRow.Children.Add(new TextBlock { Text = "Tolerans (kanal başına)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            toleranceRow.Children.Add(tolerance);
            toleranceRow.Children.Add(new TextBlock { Text = "0 = tam eşleşme", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Foreground = Brushes.SlateGray });
            panel.Children.Add(toleranceRow);
            panel.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 10) });
            panel.Children.Add(new TextBlock { Text = "Yeni renk", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(target.Tabs);
            panel.Children.Add(applyFill);
            panel.Children.Add(applyOutline);
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.SlateGray,
                FontSize = 12,
                Text = "Spot renkler (CutContour, Pantone) korunur. Degradelerde yalnız aranan renge eşleşen duraklar değişir; açı, konum ve geçiş biçimi korunur."
            });
            var apply = new Button
            {
                Content = "Dönüştür",
                Height = 40,
                IsDefault = true,
                Margin = new Thickness(16, 8, 16, 16)
            };
            var content = new DockPanel();
            DockPanel.SetDock(apply, Dock.Bottom);
            content.Children.Add(apply);
            content.Children.Add(new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            });
            var window = new Window
            {
                Title = "Rengi Dönüştür",
                Width = 470,
                Height = 700,
                MinHeight = 560,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = content
            };
            apply.Click += (_, _) =>
            {
                try
                {
                    if (applyFill.IsChecked != true && applyOutline.IsChecked != true)
                    {
                        CorelHost.Message("Dolgu veya çizgi seçin.", "Rengi Dönüştür", MessageBoxButton.OK, MessageBoxImage.None);
                        return;
                    }
                    var wantedCmyk = source.Tabs.SelectedIndex == 0;
                    var replacementCmyk = target.Tabs.SelectedIndex == 0;
                    var wanted = ReadColorValues(wantedCmyk ? source.Cmyk : source.Rgb, wantedCmyk, false);
                    var replacement = ReadColorValues(replacementCmyk ? target.Cmyk : target.Rgb, replacementCmyk, false);
                    if (!int.TryParse(tolerance.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var tol)
                        || tol < 0 || tol > (wantedCmyk ? 100 : 255))
                        throw new InvalidOperationException("Tolerans 0 ile " + (wantedCmyk ? 100 : 255) + " arasında tam sayı olmalıdır.");
                    ReplaceColor(wanted, wantedCmyk, tol, CreateColor(replacement, replacementCmyk), applyFill.IsChecked == true, applyOutline.IsChecked == true);
                    window.DialogResult = true;
                }
                catch (Exception exception)
                {
                    CorelHost.Message(exception.Message, "Rengi Dönüştür", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            };
            PrepareModernWindow(window);
            window.ShowDialog();
        }
        catch (Exception exception)
        {
            CorelHost.Message(exception.Message, "Rengi Dönüştür", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    private void FillInputsFromSelection(ColorInputFields fields)
    {
        Color? found = null;
        Func<Shape, bool>? visit = null;
        visit = shape =>
        {
            try
            {
                if (shape.Type == cdrShapeType.cdrGroupShape)
                {
                    foreach (Shape child in shape.Shapes)
                    {
                        if (visit!(child))
                            return true;
                    }
                    return false;
                }
                if (shape.Fill.Type == cdrFillType.cdrUniformFill)
                {
                    found = shape.Fill.UniformColor;
                    return true;
                }
                if (shape.Fill.Type == cdrFillType.cdrFountainFill && shape.Fill.Fountain.Colors.Count > 0)
                {
                    found = shape.Fill.Fountain.Colors.First.Color;
                    return true;
                }
                if (shape.Outline.Type != cdrOutlineType.cdrNoOutline)
                {
                    found = shape.Outline.Color;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        };
        foreach (Shape shape in _corelApplication.ActiveSelectionRange)
        {
            if (visit!(shape))
                break;
        }
        if (found == null)
            throw new InvalidOperationException("Seçimde dolgu ya da çizgi rengi olan bir nesne bulunamadı.");
        if (IsSpotColor(found))
            throw new InvalidOperationException("Seçilen renk spot (" + found.SpotColorName + "); spot renkler dönüştürülmez.");
        var context = _corelApplication.ActiveDocument.ColorContext;
        var copy = found.GetCopy();
        if (found.Type == cdrColorType.cdrColorRGB)
        {
            fields.Tabs.SelectedIndex = 1;
            fields.Rgb[0].Text = copy.RGBRed.ToString(CultureInfo.CurrentCulture);
            fields.Rgb[1].Text = copy.RGBGreen.ToString(CultureInfo.CurrentCulture);
            fields.Rgb[2].Text = copy.RGBBlue.ToString(CultureInfo.CurrentCulture);
        }
        else
        {
            if (found.Type != cdrColorType.cdrColorCMYK)
                copy.ConvertTo(cdrColorType.cdrColorCMYK, context, context);
            fields.Tabs.SelectedIndex = 0;
            fields.Cmyk[0].Text = copy.CMYKCyan.ToString(CultureInfo.CurrentCulture);
            fields.Cmyk[1].Text = copy.CMYKMagenta.ToString(CultureInfo.CurrentCulture);
            fields.Cmyk[2].Text = copy.CMYKYellow.ToString(CultureInfo.CurrentCulture);
            fields.Cmyk[3].Text = copy.CMYKBlack.ToString(CultureInfo.CurrentCulture);
        }
    }

    private bool ColorMatches(Color? candidate, int[] wanted, bool wantedIsCmyk, int tolerance)
    {
        if (candidate == null || IsSpotColor(candidate))
            return false;
        try
        {
            var context = _corelApplication.ActiveDocument.ColorContext;
            var copy = candidate.GetCopy();
            var type = wantedIsCmyk ? cdrColorType.cdrColorCMYK : cdrColorType.cdrColorRGB;
            if (copy.Type != type)
                copy.ConvertTo(type, context, context);
            var values = wantedIsCmyk
                ? new[] { copy.CMYKCyan, copy.CMYKMagenta, copy.CMYKYellow, copy.CMYKBlack }
                : new[] { copy.RGBRed, copy.RGBGreen, copy.RGBBlue };
            for (int i = 0; i < wanted.Length; i++)
            {
                if (Math.Abs(values[i] - wanted[i]) > tolerance)
                    return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ReplaceColor(int[] wanted, bool wantedIsCmyk, int tolerance, Color replacement, bool fill, bool outline)
    {
        RunToolCommand("Rengi Dönüştür", selection =>
        {
            int changed = 0, gradientStops = 0, examined = 0;
            var skippedStatus = ApplyToColorTargets(selection, shape =>
            {
                if (fill)
                {
                    if (shape.Fill.Type == cdrFillType.cdrUniformFill)
                    {
                        examined++;
                        if (ColorMatches(shape.Fill.UniformColor, wanted, wantedIsCmyk, tolerance))
                        {
                            shape.Fill.ApplyUniformFill(replacement.GetCopy());
                            changed++;
                        }
                    }
                    else if (shape.Fill.Type == cdrFillType.cdrFountainFill)
                    {
                        var fountain = shape.Fill.Fountain;
                        int stops = 0;
                        foreach (FountainColor fc in fountain.Colors)
                        {
                            examined++;
                            if (ColorMatches(fc.Color, wanted, wantedIsCmyk, tolerance))
                            {
                                fc.Color = replacement.GetCopy();
                                stops++;
                            }
                        }
                        if (stops > 0)
                        {
                            changed++;
                            gradientStops += stops;
                        }
                    }
                }
                if (outline && shape.Outline.Type != cdrOutlineType.cdrNoOutline)
                {
                    examined++;
                    if (ColorMatches(shape.Outline.Color, wanted, wantedIsCmyk, tolerance))
                    {
                        shape.Outline.Color = replacement.GetCopy();
                        changed++;
                    }
                }
            });
            ToolsStatusText.Text = examined == 0
                ? "Seçimde incelenecek renk bulunamadı."
                : changed == 0
                    ? "Aranan renk bulunamadı (" + examined + " renk incelendi). Toleransı artırmayı deneyin."
                    : changed + " renk dönüştürüldü" + (gradientStops > 0 ? " (degrade durağı: " + gradientStops + ")" : "") + "."
                        + (skippedStatus > 0 ? " Düzenlenemeyen sembol: " + skippedStatus + "." : "");
        });
    }

    private void CopyFileProduct_Click(object sender, RoutedEventArgs e)
    {
        ShowCopyProductWindow(
            FileCustomerSelector.SelectedItem as BrisaRaCustomer,
            FileProductList.SelectedItem as BrisaRaCustomerProduct);
    }

    private void CopyCustomerProduct_Click(object sender, RoutedEventArgs e)
    {
        ShowCopyProductWindow(
            CustomerSelector.SelectedItem as BrisaRaCustomer,
            CustomerProductList.SelectedItem as BrisaRaCustomerProduct);
    }

    private async System.Threading.Tasks.Task SelectCopiedFileProductAsync(BrisaRaCustomer? customer, Guid productId)
    {
        await LoadFileProductsAsync(customer);
        if (SelectProductInGrid(FileProductList, productId))
            return;
        if (string.IsNullOrWhiteSpace(FileProductSearchText.Text))
            return;
        FileProductSearchText.Text = string.Empty;
        _fileProductSearchTimer.Stop();
        await LoadFileProductsAsync(customer);
        SelectProductInGrid(FileProductList, productId);
    }

    private async System.Threading.Tasks.Task SelectCopiedCustomerProductAsync(BrisaRaCustomer? customer, Guid productId)
    {
        await LoadCustomerDetailsAsync(customer, forceRefresh: true);
        if (SelectProductInGrid(CustomerProductList, productId))
            return;
        if (string.IsNullOrWhiteSpace(ProductSearchText.Text))
            return;
        ProductSearchText.Text = string.Empty;
        _productSearchTimer.Stop();
        _productPage = 1;
        await LoadCustomerProductsAsync(customer, forceRefresh: true);
        SelectProductInGrid(CustomerProductList, productId);
    }

    private static bool SelectProductInGrid(DataGrid? grid, Guid productId)
    {
        if (grid?.ItemsSource == null)
            return false;
        foreach (var item in grid.ItemsSource)
        {
            if (item is BrisaRaCustomerProduct product && product.ProductId == productId)
            {
                grid.SelectedItem = product;
                grid.ScrollIntoView(product);
                grid.Focus();
                return true;
            }
        }
        return false;
    }
}
