using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Corel.Interop.VGCore;
using Window = System.Windows.Window;
using Grid = System.Windows.Controls.Grid;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private static string ColorSignature(Color color)
        {
            if (color == null) return string.Empty;
            try
            {
                bool isSpot = false;
                try
                {
                    isSpot = color.IsSpot;
                }
                catch
                {
                }

                if (isSpot)
                {
                    string spotName = null;
                    try
                    {
                        spotName = color.SpotColorName;
                    }
                    catch
                    {
                    }

                    int spotTint = 100;
                    try
                    {
                        spotTint = color.Tint;
                    }
                    catch
                    {
                    }

                    if (!string.IsNullOrWhiteSpace(spotName))
                    {
                        return "spot:" + spotName.Trim().ToUpperInvariant() + "@" + spotTint;
                    }
                }
                string paletteColorName = null;
                try
                {
                    paletteColorName = ((IVGColor)color).ToString();
                }
                catch
                {
                }

                if (!string.IsNullOrWhiteSpace(paletteColorName))
                {
                    return "c:" + paletteColorName.Trim().ToUpperInvariant();
                }
            }
            catch
            {
            }
            try { return color.Type + ":" + color.CMYKCyan + ":" + color.CMYKMagenta + ":" + color.CMYKYellow + ":" + color.CMYKBlack; }
            catch { return "?"; }
        }

        private List<Shape> SnapshotPageShapes()
        {
            List<Shape> shapes = new List<Shape>();
            foreach (Shape shape in _corelApplication.ActivePage.Shapes)
            {
                shapes.Add(shape);
            }
            return shapes;
        }

        private static string ShapeKey(Shape shape)
        {
            try { return "S:" + shape.StaticID.ToString(CultureInfo.InvariantCulture); }
            catch { return "R:" + shape.GetHashCode().ToString(CultureInfo.InvariantCulture); }
        }

        private static void AddUniqueShape(ShapeRange range, HashSet<string> added, Shape shape)
        {
            if (added.Add(ShapeKey(shape))) range.Add(shape);
        }

        private void ColorVariants_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_corelApplication == null || _corelApplication.Documents.Count == 0 || _corelApplication.ActiveSelectionRange.Count != 1)
                    throw new InvalidOperationException("Renk kaynağı olarak yalnızca bir obje seçin.");

                Shape source = _corelApplication.ActiveSelectionRange.Shapes.First;
                if (source.Fill.Type != cdrFillType.cdrUniformFill)
                    throw new InvalidOperationException("İlk sürüm yalnızca tek renkli dolguya sahip objeleri destekliyor.");
                ShowColorVariantDialog(source);
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Renk Varyantları", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ShowColorVariantDialog(Shape source)
        {
            TextBox count = new TextBox { Text = "47", Height = 32, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(6, 3, 6, 3) };
            TextBox size = new TextBox { Text = "20", Height = 32, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(6, 3, 6, 3) };
            TextBox gap = new TextBox { Text = "1", Height = 32, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(6, 3, 6, 3) };
            TextBox width = new TextBox { Text = "1000", Height = 32, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(6, 3, 6, 3) };
            Slider closeness = new Slider
            {
                Minimum = 1.5,
                Maximum = 30,
                Value = LoadColorVariantCloseness(),
                TickFrequency = 0.5,
                IsSnapToTickEnabled = true,
                Width = 118,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Sola: çok yakın tonlar • Sağa: daha belirgin farklar"
            };
            TextBlock closenessText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold };
            closeness.ValueChanged += delegate
            {
                closenessText.Text = "ΔE " + ColorVariantMinDeltaE(closeness.Value).ToString("0.#", CultureInfo.CurrentCulture) + "–" + closeness.Value.ToString("0.#", CultureInfo.CurrentCulture);
            };
            closenessText.Text = "ΔE " + ColorVariantMinDeltaE(closeness.Value).ToString("0.#", CultureInfo.CurrentCulture) + "–" + closeness.Value.ToString("0.#", CultureInfo.CurrentCulture);
            StackPanel closenessPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            closenessPanel.Children.Add(closeness);
            closenessPanel.Children.Add(closenessText);
            ContentControl closenessControl = new ContentControl { Content = closenessPanel };

            Button create = new Button { Content = "Kartela Oluştur", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
            Grid grid = new Grid { Margin = new Thickness(14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            for (int index = 0; index < 6; index++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddDialogRow(grid, 0, "Varyant sayısı", count);
            AddDialogRow(grid, 1, "Kutu ölçüsü (mm)", size);
            AddDialogRow(grid, 2, "Kutu aralığı (mm)", gap);
            AddDialogRow(grid, 3, "Maksimum en (mm)", width);
            AddDialogRow(grid, 4, "Yakınlık", closenessControl);
            Grid.SetRow(create, 5);
            Grid.SetColumnSpan(create, 2);
            grid.Children.Add(create);

            Window dialog = new Window
            {
                Title = "Renk Varyantları",
                Width = 385,
                Height = 335,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = grid
            };
            create.Click += delegate
            {
                try
                {
                    double maxDeltaE = closeness.Value;
                    CreateColorVariantChart(source, int.Parse(count.Text, NumberStyles.Integer, CultureInfo.CurrentCulture), ParsePositiveDouble(size.Text, "Kutu ölçüsü"), ParsePositiveDouble(gap.Text, "Kutu aralığı"), ParsePositiveDouble(width.Text, "Maksimum en"), maxDeltaE);
                    SaveColorVariantCloseness(closeness.Value);
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Renk Varyantları", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            PrepareModernWindow(dialog);
            dialog.ShowDialog();
        }

        private static void AddDialogRow(Grid grid, int row, string label, Control control)
        {
            TextBlock text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetRow(text, row); Grid.SetColumn(text, 0); grid.Children.Add(text);
            Grid.SetRow(control, row); Grid.SetColumn(control, 1); grid.Children.Add(control);
        }

        private void CreateColorVariantChart(Shape source, int count, double swatchMm, double gapMm, double maxWidthMm, double maxDeltaE)
        {
            Document document = _corelApplication.ActiveDocument;
            Color baseColor = source.Fill.UniformColor.GetCopy();
            Color baseLab = baseColor.GetCopy();
            baseLab.ConvertToLab();
            int baseL = baseLab.LabLuminance, baseA = baseLab.LabComponentA, baseB = baseLab.LabComponentB;
            double minDeltaE = ColorVariantMinDeltaE(maxDeltaE);
            string deltaEBand = "ΔE " + minDeltaE.ToString("0.#", CultureInfo.CurrentCulture) + "–" + maxDeltaE.ToString("0.#", CultureInfo.CurrentCulture);
            bool cmyk;
            string sourceRecipe;
            List<VariantRecipe> recipes = BuildVariantRecipes(baseColor, baseL, baseA, baseB, count - 1, minDeltaE, maxDeltaE, out cmyk, out sourceRecipe);

            int columns = Math.Max(1, (int)Math.Floor((maxWidthMm + gapMm) / (swatchMm + gapMm)));
            double unit = _corelApplication.ConvertUnits(1, cdrUnit.cdrMillimeter, document.Unit);
            double swatch = swatchMm * unit, gap = gapMm * unit;
            double left = source.LeftX, labelBaseline = source.BottomY - 8 * unit;
            ShapeRange createdRange = _corelApplication.CreateShapeRange();
            document.BeginCommandGroup("Renk Varyantları");
            try
            {
                string paletteName = "Bilinmiyor";
                try { paletteName = document.ColorContext.CMYKColorProfile.Name; } catch { }
                string title = "RENK VARYANTLARI  •  " + document.FileName + "  •  " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture) + "  •  Kaynak " + (cmyk ? "CMYK " : "RGB ") + sourceRecipe + "  •  Lab: " + baseL + ", " + baseA + ", " + baseB + "  •  " + deltaEBand + "  •  " + paletteName;
                Shape titleShape = document.ActiveLayer.CreateArtisticText(left, labelBaseline, title, cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed, null, 0f, cdrTriState.cdrUndefined, cdrTriState.cdrUndefined, cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
                createdRange.Add(titleShape);
                double firstSwatchTop = titleShape.BottomY - 5 * unit;
                int total = recipes.Count + 1;
                for (int index = 0; index < total; index++)
                {
                    int row = index / columns;
                    int column = index % columns;
                    double swatchLeft = left + column * (swatch + gap);
                    double swatchTop = firstSwatchTop - row * (swatch + gap);
                    Shape rect = document.ActiveLayer.CreateRectangle2(swatchLeft, swatchTop - swatch, swatch, swatch);
                    rect.Fill.ApplyUniformFill(index == 0 ? baseColor.GetCopy() : MakeVariantColor(cmyk, recipes[index - 1].Channels));
                    rect.Outline.Width = 0; rect.Name = "R" + (index + 1).ToString("00", CultureInfo.InvariantCulture);
                    createdRange.Add(rect);
                }
                createdRange.CreateSelection();
                DuplicateStatusText.Text = total + " varyant (" + (cmyk ? "CMYK" : "RGB") + " reçetesi, " + deltaEBand + ") oluşturuldu ve seçildi." + (total < count ? " İstenen " + count + " için bu ΔE bandında yalnızca " + (total - 1) + " farklı basılabilir reçete bulundu." : "");
            }
            finally
            {
                document.EndCommandGroup();
                _corelApplication.Refresh();
            }
        }

        private Color MakeVariantColor(bool cmyk, int[] ch)
        {
            if (!cmyk) return _corelApplication.CreateRGBColor(ch[0], ch[1], ch[2]);
            return _corelApplication.CreateCMYKColor(ch[0], ch[1], ch[2], ch[3]);
        }

        private List<VariantRecipe> BuildVariantRecipes(Color sourceColor, int baseL, int baseA, int baseB, int wanted, double minDeltaE, double maxDeltaE, out bool cmyk, out string sourceRecipe)
        {
            Color source = sourceColor.GetCopy();
            cmyk = source.Type != cdrColorType.cdrColorRGB;
            if (cmyk && source.Type != cdrColorType.cdrColorCMYK) source.ConvertToCMYK();
            int[] sourceChannels = cmyk
                ? new[] { source.CMYKCyan, source.CMYKMagenta, source.CMYKYellow, source.CMYKBlack }
                : new[] { source.RGBRed, source.RGBGreen, source.RGBBlue };
            int maximum = cmyk ? 100 : 255;
            sourceRecipe = string.Join("/", sourceChannels.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            if (wanted <= 0) return new List<VariantRecipe>();

            int seed = 17;
            foreach (int channel in sourceChannels) seed = unchecked(seed * 31 + channel);
            Random random = new Random(seed);
            HashSet<string> seen = new HashSet<string> { sourceRecipe };
            List<VariantRecipe> candidates = new List<VariantRecipe>();
            int step = cmyk ? 6 : 12;
            for (int attempt = 0; attempt < 4 && candidates.Count < wanted * 3; attempt++)
            {
                for (int point = 0; point < 400; point++)
                {
                    int[] ch = new int[sourceChannels.Length];
                    for (int i = 0; i < sourceChannels.Length; i++) ch[i] = ClampLab(sourceChannels[i] + random.Next(-step, step + 1), 0, maximum);
                    string recipe = string.Join("/", ch.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                    if (!seen.Add(recipe)) continue;
                    Color lab = MakeVariantColor(cmyk, ch);
                    lab.ConvertToLab();
                    int l = lab.LabLuminance, a = lab.LabComponentA, b = lab.LabComponentB;
                    double deltaE = Math.Sqrt(Math.Pow(l - baseL, 2) + Math.Pow(a - baseA, 2) + Math.Pow(b - baseB, 2));
                    if (deltaE < minDeltaE || deltaE > maxDeltaE) continue;
                    candidates.Add(new VariantRecipe { Channels = ch, L = l, A = a, B = b, DeltaE = deltaE });
                }
                step *= 2;
            }
            if (candidates.Count == 0) return candidates;

            // Keep variants evenly spread inside the selected closeness band;
            // do not continue moving farther when the requested count is larger.
            List<VariantRecipe> selected = new List<VariantRecipe>();
            List<int> labL = new List<int> { baseL }, labA = new List<int> { baseA }, labB = new List<int> { baseB };
            while (selected.Count < wanted && candidates.Count > 0)
            {
                VariantRecipe best = null;
                double bestScore = -1;
                foreach (VariantRecipe candidate in candidates)
                {
                    double score = double.MaxValue;
                    for (int index = 0; index < labL.Count; index++)
                    {
                        double distance = Math.Sqrt(Math.Pow(candidate.L - labL[index], 2) + Math.Pow(candidate.A - labA[index], 2) + Math.Pow(candidate.B - labB[index], 2));
                        if (distance < score) score = distance;
                    }
                    if (score > bestScore) { bestScore = score; best = candidate; }
                }
                selected.Add(best);
                candidates.Remove(best);
                labL.Add(best.L);
                labA.Add(best.A);
                labB.Add(best.B);
            }
            return selected.OrderBy(r => r.DeltaE).ToList();
        }

        private static int ClampLab(int value, int minimum, int maximum) { return Math.Max(minimum, Math.Min(maximum, value)); }
        private static double ColorVariantMinDeltaE(double maxDeltaE) { return Math.Max(1.0, maxDeltaE / 3.0); }

        private string ColorVariantClosenessPath
        {
            get { return Path.Combine(_dataDirectory, "color-variant-closeness.txt"); }
        }

        private string DtfUseSymbolsPath
        {
            get { return Path.Combine(_dataDirectory, "dtf-use-symbols.txt"); }
        }

        private bool LoadDtfUseSymbols()
        {
            try { if (File.Exists(DtfUseSymbolsPath)) return File.ReadAllText(DtfUseSymbolsPath).Trim() != "0"; }
            catch { }
            return true;
        }

        private void DtfUseSymbolsCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_dtfUseSymbolsRestoring) return;
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllText(DtfUseSymbolsPath, DtfUseSymbolsCheck.IsChecked == true ? "1" : "0");
            }
            catch (Exception ex) { LogSaveFailure("dtf-use-symbols", ex); }
        }

        private double LoadColorVariantCloseness()
        {
            try
            {
                double parsed;
                if (File.Exists(ColorVariantClosenessPath) && double.TryParse(File.ReadAllText(ColorVariantClosenessPath).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && !double.IsNaN(parsed) && !double.IsInfinity(parsed))
                    return Math.Max(1.5, Math.Min(30, parsed));
            }
            catch { }
            return 6.0;
        }

        private void SaveColorVariantCloseness(double value)
        {
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllText(ColorVariantClosenessPath, value.ToString("0.#", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { LogSaveFailure("color-variant-closeness", ex); }
        }

        private void ConvertIdenticalToSymbol_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<Shape> matches = FindIdenticalShapes();
                if (matches.Count < 2) throw new InvalidOperationException("Sembole bağlanacak en az iki tamamen aynı obje bulunamadı.");
                Document document = _corelApplication.ActiveDocument;
                document.BeginCommandGroup("Aynı Objeleri Tek Sembole Dönüştür");
                try
                {
                    Shape symbol = matches[0];
                    if (symbol.Type != cdrShapeType.cdrSymbolShape)
                        symbol = symbol.ConvertToSymbol("Ayni_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture));
                    if (symbol == null) throw new InvalidOperationException("Ana obje sembole dönüştürülemedi.");
                    ShapeRange link = _corelApplication.CreateShapeRange();
                    link.Add(symbol);
                    for (int index = 1; index < matches.Count; index++)
                    {
                        Shape original = matches[index];
                        double x = original.CenterX, y = original.CenterY;
                        Shape instance = symbol.Duplicate();
                        instance.SetPositionEx(cdrReferencePoint.cdrCenter, x, y);
                        original.Delete();
                        link.Add(instance);
                    }
                    link.CreateSelection();
                    DuplicateStatusText.Text = matches.Count + " obje aynı sembol tanımına bağlandı.";
                }
                finally { document.EndCommandGroup(); _corelApplication.Refresh(); }
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Aynı Objeleri Sembolleştir", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private List<Shape> FindIdenticalShapes()
        {
            if (_corelApplication == null || _corelApplication.Documents.Count == 0 || _corelApplication.ActiveSelectionRange.Count != 1)
                throw new InvalidOperationException("Karşılaştırma için yalnızca bir referans obje seçin.");
            Shape reference = _corelApplication.ActiveSelectionRange.Shapes.First;
            List<Shape> matches = new List<Shape>();
            foreach (Shape shape in SnapshotPageShapes())
            {
                if (ShapesAreIdentical(reference, shape)) matches.Add(shape);
            }
            return matches;
        }

        private static bool ShapesAreIdentical(Shape reference, Shape candidate)
        {
            try
            {
                if (!reference.CompareTo(candidate, (cdrCompareType)255, cdrCompareCondition.cdrCompareEquals)) return false;
                if (Math.Abs(reference.RotationAngle - candidate.RotationAngle) > 0.00001) return false;
                if (reference.OverprintFill != candidate.OverprintFill || reference.OverprintOutline != candidate.OverprintOutline) return false;
                if (reference.Effects.Count != candidate.Effects.Count) return false;
                if (reference.Type == cdrShapeType.cdrTextShape)
                {
                    if (reference.Text.Story.Text != candidate.Text.Story.Text) return false;
                }
                if (reference.Type == cdrShapeType.cdrSymbolShape)
                {
                    return string.Equals(reference.Symbol.Definition.Name, candidate.Symbol.Definition.Name, StringComparison.Ordinal);
                }
                if (reference.Type == cdrShapeType.cdrGroupShape)
                {
                    if (reference.Shapes.Count != candidate.Shapes.Count) return false;
                    for (int index = 1; index <= reference.Shapes.Count; index++)
                    {
                        if (!ShapesAreIdentical(reference.Shapes[index], candidate.Shapes[index])) return false;
                    }
                }
                if (reference.Type == cdrShapeType.cdrCurveShape && !CurvesAreIdentical(reference.Curve, candidate.Curve, 0.00001)) return false;
                return true;
            }
            catch { return false; }
        }

        private static bool CurvesAreIdentical(Curve first, Curve second, double tolerance)
        {
            CurveElement[] a = first.GetCurveInfo();
            CurveElement[] b = second.GetCurveInfo();
            if (a == null || b == null || a.Length != b.Length) return false;
            if (a.Length == 0) return true;
            double oldX = a[0].PositionX, oldY = a[0].PositionY, newX = b[0].PositionX, newY = b[0].PositionY;
            for (int index = 0; index < a.Length; index++)
            {
                if (a[index].ElementType != b[index].ElementType || a[index].NodeType != b[index].NodeType || a[index].Flags != b[index].Flags
                    || Math.Abs((a[index].PositionX - oldX) - (b[index].PositionX - newX)) > tolerance
                    || Math.Abs((a[index].PositionY - oldY) - (b[index].PositionY - newY)) > tolerance) return false;
            }
            return true;
        }

        private ShapeRange CreateCutCornerMarks(Layer layer, Shape frame)
        {
            ShapeRange marks = _corelApplication.CreateShapeRange();
            EnsureProductionPalettesLoaded();
            Color white = FindPaletteColor("CadlinkSpotsColors x5", "White");
            if (white == null) throw new InvalidOperationException("CadlinkSpotsColors x5 paletindeki White spot rengi bulunamadı. Palet dosyasını ve Corel palet yüklemesini kontrol edin.");
            double left = frame.LeftX;
            double right = frame.RightX;
            double top = frame.TopY;
            double bottom = frame.BottomY;
            CreateCornerMark(layer, marks, left, top, 1, -1, white);       // top-left
            CreateCornerMark(layer, marks, right, top, -1, -1, white);     // top-right
            CreateCornerMark(layer, marks, left, bottom, 1, 1, white);     // bottom-left
            CreateCornerMark(layer, marks, right, bottom, -1, 1, white);   // bottom-right
            foreach (Shape mark in marks.Shapes) mark.OrderToFront();       // nothing covers them
            return marks;
        }

        private void CreateCornerMark(Layer layer, ShapeRange marks, double cornerX, double cornerY, int inwardX, int inwardY, Color white)
        {
            Document document = _corelApplication.ActiveDocument;
            double cut = _corelApplication.ConvertUnits(50, cdrUnit.cdrMillimeter, document.Unit);
            double width = _corelApplication.ConvertUnits(13, cdrUnit.cdrMillimeter, document.Unit);
            double bleed = _corelApplication.ConvertUnits(4, cdrUnit.cdrMillimeter, document.Unit);
            cornerX -= inwardX * bleed;
            cornerY -= inwardY * bleed;
            Curve curve = _corelApplication.CreateCurve(document);
            IVGSubPath path = (IVGSubPath)curve.CreateSubPath(cornerX, cornerY);
            path.AppendLineSegment(cornerX + inwardX * cut, cornerY, false);
            path.AppendLineSegment(cornerX + inwardX * cut, cornerY + inwardY * width, false);
            path.AppendLineSegment(cornerX + inwardX * width, cornerY + inwardY * width, false);
            path.AppendLineSegment(cornerX + inwardX * width, cornerY + inwardY * cut, false);
            path.AppendLineSegment(cornerX, cornerY + inwardY * cut, false);
            path.AppendLineSegment(cornerX, cornerY, false);
            path.Closed = true;
            Shape shape = layer.CreateCurve(curve);
            shape.Fill.ApplyUniformFill(white);
            shape.Outline.SetNoOutline();
            shape.OverprintFill = true;
            marks.Add(shape);
        }

        private Color FindPaletteColor(string colorName)
        {
            try
            {
                int activeIndex = _corelApplication.ActivePalette.FindColor(colorName);
                if (activeIndex > 0) return _corelApplication.ActivePalette.get_Color(activeIndex);
            }
            catch { }
            try
            {
                for (int paletteIndex = 1; paletteIndex <= _corelApplication.Palettes.Count; paletteIndex++)
                {
                    Palette palette = _corelApplication.Palettes[paletteIndex];
                    int colorIndex = palette.FindColor(colorName);
                    if (colorIndex > 0) return palette.get_Color(colorIndex);
                }
            }
            catch { }
            return null;
        }

        private Color FindPaletteColor(string paletteName, string colorName)
        {
            try
            {
                foreach (Palette palette in _corelApplication.PaletteManager.OpenPalettes)
                {
                    string palettePathName = string.Empty;
                    try { palettePathName = Path.GetFileNameWithoutExtension(palette.FileName); } catch { }
                    if (!string.Equals(palette.Name, paletteName, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(palettePathName, paletteName, StringComparison.OrdinalIgnoreCase)) continue;
                    int colorIndex = palette.FindColor(colorName);
                    if (colorIndex > 0) return palette.get_Color(colorIndex);
                }
            }
            catch { }
            return null;
        }

        private void EnsureProductionPalettesLoaded()
        {
            if (_corelApplication == null) return;
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string roland = Path.Combine(root, RolandPaletteRelativePath);
            string cadlink = Path.Combine(root, CadlinkPaletteRelativePath);
            TryLoadPalette(roland);
            TryLoadPalette(cadlink);
        }

        private void TryLoadPalette(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                foreach (Palette loaded in _corelApplication.PaletteManager.OpenPalettes)
                {
                    if (!string.IsNullOrEmpty(loaded.FileName) && string.Equals(Path.GetFullPath(loaded.FileName), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return;
                }
                _corelApplication.PaletteManager.LoadPalette(path);
            }
            catch { }
        }

        private static double ParsePositiveDouble(string text, string field)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value) || value <= 0)
                throw new InvalidOperationException(field + " sıfırdan büyük olmalıdır.");
            return value;
        }
    }
}
