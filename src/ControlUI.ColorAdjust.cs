using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Corel.Interop.VGCore;
using WinForms = System.Windows.Forms;

namespace VallaBex.Addin
{
    /// <summary>
    /// Obje Renk Ekle/Azalt (0-255 RGB / 0-100 CMYK kanal deltası), Renk Ayarla
    /// (RGB/CMYK) ve Ölçü Ekle/Ölçüye Ayarla: fill ile outline
    /// aynı anda yönetilir.
    ///
    /// Spot renkler (ör. CutContour) kesim yolunu bozmamak için
    /// değiştirilmeden atlanır.
    /// </summary>
    public partial class ControlUI
    {
        private static void ConfigureColorNumberField(System.Windows.Controls.TextBox field, int maximum, bool signed)
        {
            var normalizing = false;
            Func<string, bool> isAllowed = value =>
            {
                if (string.IsNullOrEmpty(value)) return true;
                var index = value[0] == '-' ? 1 : 0;
                if (index == 1 && !signed) return false;
                if (index == value.Length) return signed;
                for (var i = index; i < value.Length; i++)
                    if (!char.IsDigit(value[i])) return false;
                return true;
            };
            Action normalize = () =>
            {
                if (normalizing || field.Text == "-") return;
                if (!int.TryParse(field.Text, NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var value)) value = 0;
                value = Math.Max(signed ? -maximum : 0, Math.Min(maximum, value));
                var text = value.ToString(CultureInfo.InvariantCulture);
                if (field.Text == text) return;
                normalizing = true;
                field.Text = text;
                field.CaretIndex = field.Text.Length;
                normalizing = false;
            };
            field.PreviewTextInput += (sender, e) =>
            {
                var next = (field.Text ?? string.Empty).Remove(field.SelectionStart,
                    field.SelectionLength).Insert(field.SelectionStart, e.Text);
                e.Handled = !isAllowed(next);
            };
            DataObject.AddPastingHandler(field, (sender, e) =>
            {
                var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
                if (string.IsNullOrEmpty(text)) { e.CancelCommand(); return; }
                var next = (field.Text ?? string.Empty)
                    .Remove(field.SelectionStart, field.SelectionLength)
                    .Insert(field.SelectionStart, text.Trim());
                if (!isAllowed(next)) e.CancelCommand();
            });
            field.TextChanged += (s, e) => normalize();
            field.LostFocus += (s, e) => normalize();
        }

        private static TextBox[] CreateNumericFields(int count)
        {
            var fields = new TextBox[count];
            for (var i = 0; i < fields.Length; i++) fields[i] = DialogTextBox("0");
            return fields;
        }

        private static System.Windows.Controls.Grid CreateColorGrid(string[] labels, TextBox[] inputs, string hint)
        {
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(12, 8, 12, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (var i = 0; i < labels.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock
                {
                    Text = labels[i],
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 4, 8, 4)
                };
                System.Windows.Controls.Grid.SetRow(label, i);
                grid.Children.Add(label);
                System.Windows.Controls.Grid.SetRow(inputs[i], i);
                System.Windows.Controls.Grid.SetColumn(inputs[i], 1);
                inputs[i].ToolTip = hint;
                grid.Children.Add(inputs[i]);
            }
            return grid;
        }

        private static int[] ReadColorValues(TextBox[] inputs, bool cmyk, bool signed)
        {
            var maximum = cmyk ? 100 : 255;
            var values = new int[inputs.Length];
            for (var i = 0; i < inputs.Length; i++)
            {
                if (!decimal.TryParse(inputs[i].Text, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out var value) ||
                    decimal.Truncate(value) != value
                    || value < (signed ? -maximum : 0) || value > maximum)
                {
                    throw new InvalidOperationException(
                        (cmyk ? "CMYK" : "RGB") + " değerleri "
                        + (signed ? "-" + maximum + " ile " + maximum : "0 ile " + maximum)
                        + " arasında tam sayı olmalıdır.");
                }
                values[i] = (int)value;
            }
            return values;
        }

        private static bool IsSpotColor(Color color)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(color?.SpotColorName);
            }
            catch
            {
                return false;
            }
        }

        private void ApplyColorDelta(int[] input, bool inputIsCmyk, bool fill, bool outline)
        {
            RunToolCommand("Renk Ekle", selection =>
            {
                var changed = 0;
                var spotSkipped = 0;
                var gradientStops = 0;
                var missing = ApplyToColorTargets(selection, shape =>
                {
                    if (fill && shape.Fill.Type != cdrFillType.cdrNoFill)
                    {
                        if (shape.Fill.Type == cdrFillType.cdrUniformFill
                            && IsSpotColor(shape.Fill.UniformColor))
                        {
                            spotSkipped++;
                        }
                        else if (shape.Fill.Type == cdrFillType.cdrFountainFill)
                        {
                            // Kanal deltası gradient'ın her durağına ayrı ayrı uygulanır.
                            var gradient = shape.Fill.Fountain;
                            var updated = 0;
                            foreach (FountainColor stop in gradient.Colors)
                            {
                                if (IsSpotColor(stop.Color))
                                {
                                    spotSkipped++;
                                    continue;
                                }
                                stop.Color = AddColorDelta(stop.Color, input, inputIsCmyk);
                                updated++;
                            }
                            if (updated == 0 && gradient.Colors.Count == 0)
                            {
                                if (!IsSpotColor(gradient.StartColor))
                                {
                                    gradient.StartColor = AddColorDelta(gradient.StartColor, input, inputIsCmyk);
                                    updated++;
                                }
                                else spotSkipped++;
                                if (!IsSpotColor(gradient.EndColor))
                                {
                                    gradient.EndColor = AddColorDelta(gradient.EndColor, input, inputIsCmyk);
                                    updated++;
                                }
                                else spotSkipped++;
                            }
                            if (updated > 0) { changed++; gradientStops += updated; }
                        }
                        else if (shape.Fill.Type == cdrFillType.cdrUniformFill)
                        {
                            Color updated = shape.Fill.Type == cdrFillType.cdrUniformFill
                                ? AddColorDelta(shape.Fill.UniformColor, input, inputIsCmyk)
                                : CreateColorFromDelta(input, inputIsCmyk);
                            shape.Fill.ApplyUniformFill(updated);
                            changed++;
                        }
                    }
                    if (outline && shape.Outline.Type != cdrOutlineType.cdrNoOutline)
                    {
                        if (IsSpotColor(shape.Outline.Color))
                        {
                            spotSkipped++;
                            return;
                        }
                        shape.Outline.Color = AddColorDelta(shape.Outline.Color, input, inputIsCmyk);
                        changed++;
                    }
                });
                ToolsStatusText.Text = changed + " renk kanalı güncellendi."
                    + (gradientStops > 0 ? " Degrade durağı: " + gradientStops + "." : "")
                    + (spotSkipped > 0 ? " " + spotSkipped + " spot renk (ör. CutContour) korunmak için atlandı." : "")
                    + (missing > 0 ? " Düzenlenemeyen sembol: " + missing + "." : "");
            });
        }

        private void ApplyColorSet(Color fillColor, Color outlineColor)
        {
            RunToolCommand("Renk Ayarla", selection =>
            {
                var changed = 0;
                var missing = ApplyToColorTargets(selection, shape =>
                {
                    if (fillColor != null) { shape.Fill.ApplyUniformFill(fillColor.GetCopy()); changed++; }
                    if (outlineColor != null) { shape.Outline.Color = outlineColor.GetCopy(); changed++; }
                });
                ToolsStatusText.Text = changed + " renk atandı."
                    + (missing > 0 ? " Düzenlenemeyen sembol: " + missing + "." : "");
            });
        }

        /// <summary>
        /// Seçimdeki objeler, grup ve PowerClip içerikleri ile seçimde geçen
        /// sembol tanımları (düzenleme modunda) dolaşılır. Düzenlenemeyen
        /// sembol tanımlarının sayısı döner.
        /// </summary>
        private int ApplyToColorTargets(ShapeRange selection, Action<Shape> apply)
        {
            var pending = new Queue<SymbolDefinition>();
            var seenDefinitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<Shape> visit = null;
            visit = shape =>
            {
                if (shape.Type == cdrShapeType.cdrSymbolShape)
                {
                    var definition = shape.Symbol.Definition;
                    var key = definition.Name + "|" + definition.LinkLibraryPath;
                    if (seenDefinitions.Add(key)) pending.Enqueue(definition);
                    return;
                }
                if (shape.Type == cdrShapeType.cdrGroupShape)
                {
                    foreach (Shape child in shape.Shapes) visit(child);
                    try
                    {
                        if (shape.PowerClip != null)
                            foreach (Shape child in shape.PowerClip.Shapes) visit(child);
                    }
                    catch (COMException) { }
                    return;
                }
                apply(shape);
                try
                {
                    if (shape.PowerClip != null)
                        foreach (Shape child in shape.PowerClip.Shapes) visit(child);
                }
                catch (COMException) { }
            };

            var selected = new List<Shape>();
            foreach (Shape shape in selection.Shapes) selected.Add(shape);
            foreach (var shape in selected) visit(shape);

            var missing = 0;
            while (pending.Count > 0)
            {
                var definition = pending.Dequeue();
                if (!definition.Editable) { missing++; continue; }
                var ownsSession = false;
                try
                {
                    definition.EnterEditMode();
                    ownsSession = true;
                    var symbolShapes = new List<Shape>();
                    foreach (Shape shape in _corelApplication.ActiveDocument.ActiveLayer.Shapes)
                        symbolShapes.Add(shape);
                    foreach (var shape in symbolShapes) visit(shape);
                }
                finally
                {
                    if (ownsSession) definition.LeaveEditMode();
                }
            }
            return missing;
        }

        private Color AddColorDelta(Color source, int[] input, bool inputIsCmyk)
        {
            var targetIsCmyk = source.Type != cdrColorType.cdrColorRGB;
            var context = _corelApplication.ActiveDocument.ColorContext;
            var desiredType = targetIsCmyk ? cdrColorType.cdrColorCMYK : cdrColorType.cdrColorRGB;
            var working = source.GetCopy();
            if (working.Type != desiredType) working.ConvertTo(desiredType, context, context);
            var delta = ConvertDeltaForColor(working, input, inputIsCmyk, targetIsCmyk);
            if (!targetIsCmyk)
            {
                return CreateRgbColor(
                    Clamp(working.RGBRed + delta[0], 255),
                    Clamp(working.RGBGreen + delta[1], 255),
                    Clamp(working.RGBBlue + delta[2], 255));
            }
            return _corelApplication.CreateCMYKColor(
                Clamp(working.CMYKCyan + delta[0], 100),
                Clamp(working.CMYKMagenta + delta[1], 100),
                Clamp(working.CMYKYellow + delta[2], 100),
                Clamp(working.CMYKBlack + delta[3], 100));
        }

        private static int[] Channels(Color color, bool cmyk)
        {
            return cmyk
                ? new[] { color.CMYKCyan, color.CMYKMagenta, color.CMYKYellow, color.CMYKBlack }
                : new[] { color.RGBRed, color.RGBGreen, color.RGBBlue };
        }

        /// <summary>
        /// Girilen delta hedef rengin modeline (RGB/CMYK) dönüştürülür. Renk
        /// üzerinden dönüşüm fark vermezse pozitif ve negatif bileşenler ayrı
        /// dönüştürülür; o da fark vermezse sabit 2.55 ölçekli yaklaşık
        /// karşılık kullanılır.
        /// </summary>
        private int[] ConvertDeltaForColor(Color working, int[] input, bool inputIsCmyk, bool targetIsCmyk)
        {
            if (inputIsCmyk == targetIsCmyk) return input;
            // Sıfır delta daima no-op; fallback'ler devreye girmesin.
            if (input.All(value => value == 0))
                return new int[targetIsCmyk ? 4 : 3];
            var context = _corelApplication.ActiveDocument.ColorContext;
            var from = inputIsCmyk ? cdrColorType.cdrColorCMYK : cdrColorType.cdrColorRGB;
            var to = targetIsCmyk ? cdrColorType.cdrColorCMYK : cdrColorType.cdrColorRGB;
            var inputMax = inputIsCmyk ? 100 : 255;
            try
            {
                var probe = working.GetCopy();
                probe.ConvertTo(from, context, context);
                var baseline = Channels(probe, inputIsCmyk);
                var shifted = baseline.Select((v, i) => Clamp(v + input[i], inputMax)).ToArray();

                Color baseColor = CreateColor(baseline, inputIsCmyk);
                Color shiftedColor = CreateColor(shifted, inputIsCmyk);
                baseColor.ConvertTo(to, context, context);
                shiftedColor.ConvertTo(to, context, context);
                var baseTarget = Channels(baseColor, targetIsCmyk);
                var shiftedTarget = Channels(shiftedColor, targetIsCmyk);
                var delta = baseTarget.Select((v, i) => shiftedTarget[i] - v).ToArray();
                if (delta.Any(v => v != 0) || shifted.SequenceEqual(baseline)) return delta;

                var positive = CreateColor(input.Select(v => Math.Max(0, v)).ToArray(), inputIsCmyk);
                var negative = CreateColor(input.Select(v => Math.Max(0, -v)).ToArray(), inputIsCmyk);
                positive.ConvertTo(to, context, context);
                negative.ConvertTo(to, context, context);
                var positiveTarget = Channels(positive, targetIsCmyk);
                var negativeTarget = Channels(negative, targetIsCmyk);
                delta = positiveTarget.Select((v, i) => v - negativeTarget[i]).ToArray();
                if (delta.Any(v => v != 0)) return delta;
            }
            catch
            {
                // Aşağıdaki sabit ölçekli fallback kullanılır.
            }
            return targetIsCmyk
                ? new[] { (int)Math.Round(-input[0] / 2.55), (int)Math.Round(-input[1] / 2.55),
                    (int)Math.Round(-input[2] / 2.55), 0 }
                : new[] { (int)Math.Round(-(input[0] + input[3]) * 2.55),
                    (int)Math.Round(-(input[1] + input[3]) * 2.55),
                    (int)Math.Round(-(input[2] + input[3]) * 2.55) };
        }

        private Color CreateColor(int[] input, bool isCmyk)
        {
            return isCmyk
                ? _corelApplication.CreateCMYKColor(input[0], input[1], input[2], input[3])
                : CreateRgbColor(input[0], input[1], input[2]);
        }

        private Color CreateColorFromDelta(int[] input, bool isCmyk)
        {
            return isCmyk
                ? _corelApplication.CreateCMYKColor(
                    Clamp(input[0], 100), Clamp(input[1], 100),
                    Clamp(input[2], 100), Clamp(input[3], 100))
                : CreateRgbColor(
                    Clamp(input[0], 255), Clamp(input[1], 255), Clamp(input[2], 255));
        }

        private Color CreateRgbColor(int red, int green, int blue)
        {
            var color = _corelApplication.CreateColor("");
            color.RGBAssign(red, green, blue);
            return color;
        }

        private static int Clamp(int value, int maximum)
        {
            return Math.Max(0, Math.Min(maximum, value));
        }

        private void ToolAddSize_Click(object sender, RoutedEventArgs e) { ShowSizeDialog(true); }
        private void ToolSetSize_Click(object sender, RoutedEventArgs e) { ShowSizeDialog(false); }

        /// <summary>
        /// Ölçü Ekle: negatif fark küçültür (en az 0.01 mm kalır). Ölçüye
        /// Ayarla: en ve boy doğrudan atanır. Her obje dokümanın Corel
        /// referans noktasında sabit kalır.
        /// </summary>
        private void ShowSizeDialog(bool add)
        {
            System.Windows.Controls.TextBox width;
            System.Windows.Controls.TextBox height;
            System.Windows.Window dialog;
            try
            {
                EnsureSelection();
                width = DialogTextBox("0");
                height = DialogTextBox("0");
                var form = CreateFormGrid(2);
                AddDialogRow(form, 0, add ? "En farkı (mm)" : "En (mm)", width);
                AddDialogRow(form, 1, add ? "Boy farkı (mm)" : "Boy (mm)", height);
                var content = new StackPanel { Margin = new Thickness(16) };
                content.Children.Add(new TextBlock
                {
                    Text = add
                        ? "Negatif değer küçültür. Her obje kendi Corel referans noktasında kalır."
                        : "Her obje kendi Corel referans noktasında kalır.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, DtfCutMarginMm)
                });
                content.Children.Add(form);
                var apply = new System.Windows.Controls.Button
                {
                    Content = add ? "Ölçü Ekle" : "Ölçüye Ayarla",
                    Height = 40,
                    IsDefault = true,
                    Margin = new Thickness(16, 12, 16, 16)
                };
                var footer = new System.Windows.Controls.DockPanel();
                System.Windows.Controls.DockPanel.SetDock(apply, System.Windows.Controls.Dock.Bottom);
                footer.Children.Add(apply);
                footer.Children.Add(new System.Windows.Controls.ScrollViewer
                {
                    Content = content,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
                });
                dialog = new System.Windows.Window
                {
                    Title = add ? "Ölçü Ekle" : "Ölçüye Ayarla",
                    Width = 390,
                    Height = 300,
                    MinHeight = 280,
                    ResizeMode = ResizeMode.CanResize,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                    Content = footer
                };
                apply.Click += (sender, args) =>
                {
                    if (!double.TryParse(width.Text, NumberStyles.Number,
                        CultureInfo.CurrentCulture, out var widthMm)
                        || !double.TryParse(height.Text, NumberStyles.Number,
                        CultureInfo.CurrentCulture, out var heightMm)
                        || (!add && (widthMm <= 0 || heightMm <= 0)))
                    {
                        CorelHost.Message(add
                            ? "Ölçü farklarını sayı olarak girin."
                            : "En ve boy sıfırdan büyük olmalıdır.",
                            dialog.Title, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                        return;
                    }
                    ApplySize(add, widthMm, heightMm);
                    dialog.DialogResult = true;
                };
                PrepareModernWindow(dialog, null);
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, add ? "Ölçü Ekle" : "Ölçüye Ayarla",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None);
            }
        }

        private void ApplySize(bool add, double widthMm, double heightMm)
        {
            RunToolCommand(add ? "Ölçü Ekle" : "Ölçüye Ayarla", selection =>
            {
                var document = _corelApplication.ActiveDocument;
                var width = _corelApplication.ConvertUnits(widthMm, cdrUnit.cdrMillimeter, document.Unit);
                var height = _corelApplication.ConvertUnits(heightMm, cdrUnit.cdrMillimeter, document.Unit);
                var minimum = _corelApplication.ConvertUnits(0.01, cdrUnit.cdrMillimeter, document.Unit);
                var changed = 0;
                foreach (Shape shape in selection.Shapes)
                {
                    var newWidth = add ? Math.Max(minimum, shape.SizeWidth + width) : width;
                    var newHeight = add ? Math.Max(minimum, shape.SizeHeight + height) : height;
                    SetShapeSizeAtReferencePoint(shape, newWidth, newHeight, document.ReferencePoint);
                    changed++;
                }
                ToolsStatusText.Text = changed + " objenin ölçüsü " + (add ? "güncellendi." : "ayarlandı.");
            });
        }

        private string ClusterArrangeSettingsPath
        {
            get { return Path.Combine(_dataDirectory, "cluster-arrange-settings.json"); }
        }

        private string NumberingSettingsPath
        {
            get { return Path.Combine(_dataDirectory, "numbering-settings.json"); }
        }

        /// <summary>
        /// JSON dosyasını generic olarak okur. Yoksa, okunamazsa veya
        /// JavaScriptSerializer boş sonuç dönerse <c>new T()</c> döner.
        /// </summary>
        private T LoadJsonSettings<T>(string path) where T : class, new()
        {
            try
            {
                if (File.Exists(path))
                {
                    var result = new JavaScriptSerializer().Deserialize<T>(
                        File.ReadAllText(path, Encoding.UTF8));
                    return result ?? new T();
                }
            }
            catch
            {
                // Fallback below.
            }
            return new T();
        }

        private void SaveJsonSettings<T>(string path, T value, string label)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(value),
                    new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogSaveFailure(label, ex);
            }
        }

        private NumberingSettings LoadNumberingSettings()
        {
            return LoadJsonSettings<NumberingSettings>(NumberingSettingsPath);
        }

        private void SaveNumberingSettings(NumberingSettings s)
        {
            SaveJsonSettings(NumberingSettingsPath, s, "numbering-settings");
        }
    }
}
