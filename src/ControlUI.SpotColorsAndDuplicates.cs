/*
 * Implements several panel actions for the Corel host. It converts the calculator value to or from
 * Turkish lira, and tracks a typed letter sequence that shows or hides the production tab and
 * saves that choice to a file. It marks White, Clear and Promoter spot fills and outlines as
 * overprint and stacks them in front, both on the page and inside editable symbol definitions. It
 * duplicates the selection with a fixed gap, keeping the count and total length fields in step as
 * the user types. It also selects shapes that match reference shapes on properties picked in a
 * dialog. Each document edit is wrapped in a command group, and field updates rely on the shared
 * flag _updatingDuplicateFields to ignore their own TextChanged events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Corel.Interop.VGCore;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Looks up the currency by code, ignoring case. When toTl is true it multiplies by the
        /// rate, otherwise it divides. For example, an input of 10 with a rate of 32.5 gives 325
        /// TL, or 10 TL gives about 0.307692 of the currency. The "0.######" format keeps up to six
        /// decimals and drops trailing zeros.
        /// </summary>
        private void ConvertCalculatorCurrency(string targetCode, bool toTl)
        {
            var currency = _calculatorCurrencies.FirstOrDefault(x => string.Equals(x.Code, targetCode, StringComparison.OrdinalIgnoreCase));
            // A missing currency or a zero or negative rate stops here, which also keeps the
            // division below from throwing DivideByZeroException on decimal.
            if (currency == null || currency.Rate <= 0)
            {
                CorelHost.Message(targetCode + " için güncel kur bulunamadı.", "Döviz Çevirme", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal input = _calculator.Value;
            decimal result;
            string expression;
            if (toTl)
            {
                result = input * currency.Rate;
                expression = input.ToString("0.######", CultureInfo.CurrentCulture) + " " + currency.Code +
                             " × " + currency.Rate.ToString("0.######", CultureInfo.CurrentCulture) +
                             " = " + result.ToString("0.######", CultureInfo.CurrentCulture) + " TL";
            }
            else
            {
                result = input / currency.Rate;
                expression = input.ToString("0.######", CultureInfo.CurrentCulture) + " TL ÷ " + currency.Rate.ToString("0.######", CultureInfo.CurrentCulture) +
                             " = " + result.ToString("0.######", CultureInfo.CurrentCulture) + " " + currency.Code;
            }

            // The converted value is stored first so the display refresh shows it, then the same
            // expression text goes into the history and keyboard focus returns to the calculator.
            _calculator.SetConvertedValue(result, expression);
            UpdateCalculatorDisplay();
            AddHistory(expression);
            FocusCalculatorKeyboard();
        }

        /// <summary>
        /// Returns true when the key was taken as part of the toggle sequence and false otherwise.
        /// Typing into a text box or password box, any Alt, Control or Windows modifier, and any
        /// non-letter key all clear the partial buffer, so the sequence must be typed as plain
        /// consecutive letters.
        /// </summary>
        private bool TrackProductionToggleKey(KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
                Keyboard.FocusedElement is PasswordBox)
            {
                _productionToggleBuffer = string.Empty;
                return false;
            }

            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0)
            {
                _productionToggleBuffer = string.Empty;
                return false;
            }

            // When WPF reports Key.System, the real key is in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Key.A to Key.Z are consecutive enum values, so the subtraction below maps them to
            // lowercase 'a' to 'z'.
            if (key < Key.A || key > Key.Z)
            {
                _productionToggleBuffer = string.Empty;
                return false;
            }

            char letter = (char)('a' + (key - Key.A));
            string candidate = _productionToggleBuffer + letter;
            // On a mismatch the typed letter can still start a new attempt. For a sequence "xyz",
            // typing x, y, x leaves the buffer as "x" and returns true.
            if (!ProductionToggleSequence.StartsWith(candidate, StringComparison.Ordinal))
            {
                _productionToggleBuffer = letter == ProductionToggleSequence[0] ? letter.ToString() : string.Empty;
                return _productionToggleBuffer.Length > 0;
            }

            _productionToggleBuffer = candidate;
            // A correct prefix that is not yet complete counts as handled but changes nothing
            // else.
            if (_productionToggleBuffer.Length != ProductionToggleSequence.Length) return true;

            // Flips the current state: a tab that is not Visible becomes visible, otherwise it is
            // hidden.
            bool visible = ProductionTab.Visibility != Visibility.Visible;
            // The production tab is moved off before it collapses, so MainTabs is not left with a
            // hidden selected tab.
            if (!visible && ProductionTab.IsSelected) MainTabs.SelectedItem = ToolsTab;
            ProductionTab.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            SaveProductionTabVisibility(visible);
            // The buffer is cleared after a full match, so the next letter starts a new sequence.
            _productionToggleBuffer = string.Empty;
            return true;
        }

        /// <summary>
        /// Stores "1" or "0" in production-tab-visible.txt under _dataDirectory. CreateDirectory
        /// does nothing when the folder already exists, and any I/O error is swallowed.
        /// </summary>
        private void SaveProductionTabVisibility(bool visible)
        {
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllText(Path.Combine(_dataDirectory, "production-tab-visible.txt"), visible ? "1" : "0");
            }
            catch
            {
                // The toggle still works for the current session if settings storage is unavailable.
            }
        }

        /// <summary>
        /// Symbol definitions are gathered from every layer before any shape is regrouped. Then
        /// each layer is processed, followed by each editable definition in edit mode, all inside
        /// one command group so the whole check is a single undo step. Any exception ends with the
        /// message shown in the catch below, after the command group is closed.
        /// </summary>
        private void DtfCheckSpotColors_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureActiveDocument();
                EnsureProductionPalettesLoaded();
                Document document = _corelApplication.ActiveDocument;
                SpotCheckTotals totals = new SpotCheckTotals();
                // Definitions are keyed by name plus link library path, ignoring case, so a symbol
                // placed many times is processed once.
                Dictionary<string, SymbolDefinition> symbolDefinitions = new Dictionary<string, SymbolDefinition>(StringComparer.OrdinalIgnoreCase);
                foreach (Layer layer in _corelApplication.ActivePage.Layers)
                {
                    CollectSymbolDefinitions(layer.Shapes, symbolDefinitions);
                }

                document.BeginCommandGroup("Spot Renkleri Kontrol Et");
                try
                {
                    foreach (Layer layer in _corelApplication.ActivePage.Layers)
                    {
                        ProcessSpotContainer(layer.Shapes, totals);
                    }

                    foreach (SymbolDefinition definition in symbolDefinitions.Values)
                    {
                        // Non-editable definitions are skipped and are not counted in
                        // SymbolDefinitions.
                        if (!definition.Editable) continue;
                        bool entered = false;
                        try
                        {
                            // Edit mode is relied on to expose the definition's shapes through
                            // ActiveDocument.ActiveLayer, which the next call reads.
                            definition.EnterEditMode();
                            entered = true;
                            ProcessSpotContainer(_corelApplication.ActiveDocument.ActiveLayer.Shapes, totals);
                            totals.SymbolDefinitions++;
                        }
                        finally
                        {
                            // The entered flag makes sure LeaveEditMode runs only when
                            // EnterEditMode succeeded, and it runs even if processing throws.
                            if (entered) definition.LeaveEditMode();
                        }
                    }
                }
                finally
                {
                    // Closing the command group and refreshing happen even on failure, so the
                    // document is not left with an open group.
                    document.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                // The counts are per shape. A shape with both a spot fill and a spot outline adds
                // to both overprint totals but to only one of White, Clear or Promoter.
                CorelHost.Message("White: " + totals.White +
                                  "\nClear: " + totals.Clear +
                                  "\nPromoter: " + totals.Promoter +
                                  "\nOverprint Fill: " + totals.FillOverprints +
                                  "\nOverprint Outline: " + totals.OutlineOverprints +
                                  "\nİşlenen sembol tanımı: " + totals.SymbolDefinitions +
                                  "\n\nKatman sırası: Promoter > Clear > White > normal tasarım", "Spot Renkleri Kontrol Et", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Spot Renkleri Kontrol Et", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies the shapes into a list before walking them, and recurses into groups and
        /// PowerClip contents. Each of the three checks has its own try, so a shape that throws on
        /// one property is still checked for the others. When the same key appears again, the first
        /// definition found is kept.
        /// </summary>
        private void CollectSymbolDefinitions(Shapes shapes, IDictionary<string, SymbolDefinition> definitions)
        {
            List<Shape> current = new List<Shape>();
            foreach (Shape item in shapes) current.Add(item);
            foreach (Shape shape in current)
            {
                try
                {
                    if (shape.Type == cdrShapeType.cdrSymbolShape)
                    {
                        SymbolDefinition definition = shape.Symbol.Definition;
                        string key = definition.Name + "|" + definition.LinkLibraryPath;
                        if (!definitions.ContainsKey(key)) definitions.Add(key, definition);
                    }
                }
                catch { }
                try
                {
                    if (shape.Type == cdrShapeType.cdrGroupShape) CollectSymbolDefinitions(shape.Shapes, definitions);
                }
                catch { }
                try
                {
                    if (shape.PowerClip != null) CollectSymbolDefinitions(shape.PowerClip.Shapes, definitions);
                }
                catch { }
            }
        }

        /// <summary>
        /// Children are processed before this level. Each nested group or PowerClip gets its own
        /// Spot_ groups inside it before this container's shapes are classified. The snapshot in
        /// current matters because grouping below changes the live Shapes collection.
        /// </summary>
        private void ProcessSpotContainer(Shapes shapes, SpotCheckTotals totals)
        {
            List<Shape> current = new List<Shape>();
            foreach (Shape item in shapes) current.Add(item);
            foreach (Shape shape in current)
            {
                try { if (shape.Type == cdrShapeType.cdrGroupShape) ProcessSpotContainer(shape.Shapes, totals); } catch { }
                try { if (shape.PowerClip != null) ProcessSpotContainer(shape.PowerClip.Shapes, totals); } catch { }
            }

            ShapeRange white = _corelApplication.CreateShapeRange();
            ShapeRange clear = _corelApplication.CreateShapeRange();
            ShapeRange promoter = _corelApplication.CreateShapeRange();
            foreach (Shape shape in current)
            {
                // The shape takes the higher of its fill and outline priorities. For example, a
                // White fill (1) with a Promoter outline (3) gives 3, so the shape goes only into
                // the promoter range, while both overprint flags are set.
                int priority = 0;
                string fillSpot = GetFillSpotName(shape);
                string outlineSpot = GetOutlineSpotName(shape);
                int fillPriority = SpotPriority(fillSpot);
                int outlinePriority = SpotPriority(outlineSpot);

                if (fillPriority > 0)
                {
                    shape.OverprintFill = true;
                    totals.FillOverprints++;
                    priority = Math.Max(priority, fillPriority);
                }
                if (outlinePriority > 0)
                {
                    shape.OverprintOutline = true;
                    totals.OutlineOverprints++;
                    priority = Math.Max(priority, outlinePriority);
                }

                // Shapes with priority 0 keep their place and their overprint settings untouched.
                if (priority == 1) { white.Add(shape); totals.White++; }
                else if (priority == 2) { clear.Add(shape); totals.Clear++; }
                else if (priority == 3) { promoter.Add(shape); totals.Promoter++; }
            }

            // Bringing White forward first, then Clear, then Promoter leaves Promoter on top and
            // White just above the normal artwork, matching the order named in the result message.
            GroupAndBringToFront(white, "Spot_White");
            GroupAndBringToFront(clear, "Spot_Clear");
            GroupAndBringToFront(promoter, "Spot_Promoter");
        }

        /// <summary>
        /// Matches the three names ignoring case. Null, empty or any other name gives 0.
        /// </summary>
        private static int SpotPriority(string name)
        {
            if (string.Equals(name, "White", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(name, "Clear", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(name, "Promoter", StringComparison.OrdinalIgnoreCase)) return 3;
            return 0;
        }

        /// <summary>
        /// Only uniform fills are read. Other fill types, or any exception, give an empty name and
        /// so priority 0.
        /// </summary>
        private static string GetFillSpotName(Shape shape)
        {
            try { return shape.Fill.Type == cdrFillType.cdrUniformFill ? GetSpotName(shape.Fill.UniformColor) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Any exception while reading the outline color gives an empty name.
        /// </summary>
        private static string GetOutlineSpotName(Shape shape)
        {
            try { return GetSpotName(shape.Outline.Color); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Uses SpotColorName when it is set and falls back to the color's name, both trimmed. This
        /// means a color named "White" matches even without a spot name.
        /// </summary>
        private static string GetSpotName(Color color)
        {
            try { if (!string.IsNullOrWhiteSpace(color.SpotColorName)) return color.SpotColorName.Trim(); } catch { }
            try { if (!string.IsNullOrWhiteSpace(color.get_Name(false))) return color.get_Name(false).Trim(); } catch { }
            return string.Empty;
        }

        /// <summary>
        /// An empty range does nothing. A single shape is only brought to front without being
        /// grouped. Two or more are grouped, named, and the group is brought to front.
        /// </summary>
        private static void GroupAndBringToFront(ShapeRange range, string groupName)
        {
            if (range.Count == 0) return;
            if (range.Count == 1)
            {
                range.Shapes.First.OrderToFront();
                return;
            }

            Shape group = range.Group();
            group.Name = groupName;
            group.OrderToFront();
        }

        /// <summary>
        /// Groups a multi-shape selection, or takes the single shape, and optionally rotates it by
        /// 90. When the symbol option is checked and the shape is not already a symbol, it converts
        /// the shape using a timestamp name with millisecond resolution, formatted with invariant
        /// culture. A null result throws so the caller does not get a missing shape.
        /// </summary>
        private Shape PrepareDtfSource(ShapeRange selection, bool rotate)
        {
            Shape source = selection.Count > 1 ? selection.Group() : selection.Shapes.First;
            if (rotate) source.Rotate(90);
            if (DtfUseSymbolsCheck.IsChecked != true || source.Type == cdrShapeType.cdrSymbolShape) return source;
            string symbolName = "DTF_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            Shape symbol = source.ConvertToSymbol(symbolName);
            if (symbol == null) throw new InvalidOperationException("Seçili nesne sembole dönüştürülemedi.");
            return symbol;
        }

        private void DuplicateWithGap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a Tag of exactly "Horizontal" selects horizontal, and any other Tag or
                // sender means vertical.
                bool horizontal = string.Equals((sender as Button)?.Tag as string, "Horizontal", StringComparison.Ordinal);
                DuplicateInDirection(horizontal);
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Aralıkla Çoğalt", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Each field's Tag has the form "Direction|Field". A Count or Length edit is remembered as
        /// the last primary input for its direction. A Gap edit recalculates from that remembered
        /// field, so after typing a length, changing the gap updates the count rather than the
        /// length.
        /// </summary>
        private void DuplicateField_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsUserDuplicateInput(sender)) return;
            string[] tag = ((sender as TextBox)?.Tag as string ?? string.Empty).Split('|');
            if (tag.Length != 2) return;

            bool horizontal = string.Equals(tag[0], "Horizontal", StringComparison.Ordinal);
            string changedField = tag[1];
            if (changedField == "Count" || changedField == "Length")
            {
                if (horizontal) _lastHorizontalPrimaryInput = changedField;
                else _lastVerticalPrimaryInput = changedField;
            }

            string sourceField = changedField == "Gap"
                ? (horizontal ? _lastHorizontalPrimaryInput : _lastVerticalPrimaryInput)
                : changedField;

            RecalculateDuplicateFields(horizontal, sourceField);
        }

        /// <summary>
        /// The check passes only for real user typing. Programmatic Text changes happen while
        /// _updatingDuplicateFields is set, and fields without keyboard focus are ignored, which
        /// stops the recalculation from feeding itself.
        /// </summary>
        private bool IsUserDuplicateInput(object sender)
        {
            Control control = sender as Control;
            return _duplicateUiReady && !_updatingDuplicateFields && control != null && control.IsKeyboardFocusWithin;
        }

        /// <summary>
        /// From a count, total = n × size + (n − 1) × gap. For example, 4 objects of 50 mm with a 5
        /// mm gap give 215 mm. From a length, n = floor((total + gap) / (size + gap)), so 215 mm
        /// gives 220 / 55 = 4, and 100 mm gives floor(105 / 55) = 1.
        /// </summary>
        private void RecalculateDuplicateFields(bool horizontal, string sourceField)
        {
            try
            {
                double sizeMm = GetSelectedSizeMm(horizontal);
                TextBox gapBox = horizontal ? HorizontalGapText : VerticalGapText;
                double gapMm;
                // An unparsable or negative gap leaves all fields unchanged.
                if (!double.TryParse(gapBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out gapMm) || gapMm < 0) return;

                TextBox countBox = horizontal ? HorizontalCountText : VerticalCountText;
                TextBox lengthBox = horizontal ? HorizontalTotalLengthText : VerticalTotalLengthText;
                // Set before any Text is written so the resulting TextChanged events are ignored.
                // The finally block clears it even after the early returns below.
                _updatingDuplicateFields = true;

                if (string.Equals(sourceField, "Count", StringComparison.Ordinal))
                {
                    int count;
                    if (!int.TryParse(countBox.Text, out count) || count < 1) return;
                    double totalMm = count * sizeMm + Math.Max(0, count - 1) * gapMm;
                    lengthBox.Text = totalMm.ToString("0.###", CultureInfo.CurrentCulture);
                    DuplicateStatusText.Text = (horizontal ? "Yatay: " : "Dikey: ") + count + " obje için " + totalMm.ToString("0.###", CultureInfo.CurrentCulture) + " mm.";
                }
                else
                {
                    double totalMm;
                    if (!double.TryParse(lengthBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out totalMm) || totalMm <= 0) return;
                    int count = (int)Math.Floor((totalMm + gapMm) / (sizeMm + gapMm));
                    // A count below 1 means the object alone is longer than the total, which is
                    // reported in the status text instead of a count.
                    countBox.Text = Math.Max(0, count).ToString(CultureInfo.CurrentCulture);
                    DuplicateStatusText.Text = count < 1
                        ? "Seçili obje verilen uzunluğa sığmıyor."
                        : (horizontal ? "Yatay: " : "Dikey: ") + totalMm.ToString("0.###", CultureInfo.CurrentCulture) + " mm içine " + count + " obje sığar.";
                }
            }
            catch
            {
                // Incomplete numeric input is normal while typing.
            }
            finally
            {
                _updatingDuplicateFields = false;
            }
        }

        /// <summary>
        /// Reads the selection's overall width or height and converts it from the document unit to
        /// millimetres. It throws when there is no document or selection, which
        /// RecalculateDuplicateFields silently absorbs.
        /// </summary>
        private double GetSelectedSizeMm(bool horizontal)
        {
            if (_corelApplication == null || _corelApplication.Documents.Count == 0 || _corelApplication.ActiveSelectionRange.Count == 0)
                throw new InvalidOperationException("Önce çoğaltılacak nesneyi seçin.");
            ShapeRange selection = _corelApplication.ActiveSelectionRange;
            double documentSize = horizontal ? selection.SizeWidth : selection.SizeHeight;
            return _corelApplication.ConvertUnits(documentSize, _corelApplication.ActiveDocument.Unit, cdrUnit.cdrMillimeter);
        }

        /// <summary>
        /// Copies of the original selection are placed at index × step, where step is the selection
        /// size plus the gap converted into document units, so the gap is the clear space between
        /// copies. Horizontal copies move by positive x and vertical copies by negative y. A count
        /// of 1 makes no copies and just reselects the original.
        /// </summary>
        private void DuplicateInDirection(bool horizontal)
        {
            if (_corelApplication == null || _corelApplication.Documents.Count == 0 || _corelApplication.ActiveSelectionRange.Count == 0)
                throw new InvalidOperationException("Önce çoğaltılacak nesneyi seçin.");

            int totalCount;
            TextBox countBox = horizontal ? HorizontalCountText : VerticalCountText;
            if (!int.TryParse(countBox.Text, out totalCount) || totalCount < 1)
                throw new InvalidOperationException("Toplam obje adedi 1 veya daha büyük olmalıdır.");

            double gapMm = ParseNonNegativeDouble(horizontal ? HorizontalGapText.Text : VerticalGapText.Text, horizontal ? "Yatay aralık" : "Dikey aralık");
            Document document = _corelApplication.ActiveDocument;
            ShapeRange selection = _corelApplication.ActiveSelectionRange;
            double gapInDocumentUnits = _corelApplication.ConvertUnits(gapMm, cdrUnit.cdrMillimeter, document.Unit);
            double step = (horizontal ? selection.SizeWidth : selection.SizeHeight) + gapInDocumentUnits;
            ShapeRange clones = _corelApplication.CreateShapeRange();
            // The originals are added first so the final selection covers the originals and all
            // the copies.
            clones.AddRange(selection);

            document.BeginCommandGroup(horizontal ? "Yatay Aralıkla Çoğalt" : "Dikey Aralıkla Çoğalt");
            try
            {
                for (int index = 1; index < totalCount; index++)
                {
                    // Every copy is offset from the original, not from the previous copy. With a
                    // step of 55, copies land at 55, 110 and 165.
                    clones.AddRange(selection.Duplicate(horizontal ? index * step : 0, horizontal ? 0 : -index * step));
                }

                clones.CreateSelection();
                DuplicateStatusText.Text = totalCount + " obje, " + gapMm.ToString("0.###", CultureInfo.CurrentCulture) + " mm net aralıkla yerleştirildi.";
            }
            finally
            {
                document.EndCommandGroup();
                _corelApplication.Refresh();
            }
        }

        /// <summary>
        /// The current selection is copied as reference shapes before the dialog opens. The dialog
        /// is built in code with eleven property checkboxes and a separate group-search option, and
        /// it stays open until a selection succeeds or the user closes it.
        /// </summary>
        private void SelectIdenticalShapes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                List<Shape> references = new List<Shape>();
                foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes) references.Add(shape);

                CheckBox width = new CheckBox { Content = "En", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
                CheckBox height = new CheckBox { Content = "Boy", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
                CheckBox outlineWidth = new CheckBox { Content = "Çizgi kalınlığı", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
                CheckBox outlineColor = new CheckBox { Content = "Çizgi rengi", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
                CheckBox fillColor = new CheckBox { Content = "Dolgu rengi", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
                CheckBox type = new CheckBox { Content = "Obje türü", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
                CheckBox rotation = new CheckBox { Content = "Döndürme açısı", Margin = new Thickness(0, 3, 0, 3) };
                CheckBox fillType = new CheckBox { Content = "Dolgu türü", Margin = new Thickness(0, 3, 0, 3) };
                CheckBox text = new CheckBox { Content = "Metin içeriği", Margin = new Thickness(0, 3, 0, 3) };
                CheckBox curve = new CheckBox { Content = "Eğri yapısı", Margin = new Thickness(0, 3, 0, 3) };
                CheckBox group = new CheckBox { Content = "Grup yapısı", Margin = new Thickness(0, 3, 0, 3) };
                CheckBox[] checks = new[] { width, height, outlineWidth, outlineColor, fillColor, type, rotation, fillType, text, curve, group };
                CheckBox searchGroups = new CheckBox { Content = "Grupların içinde de aransın mı?", Margin = new Thickness(0, 8, 0, 3) };
                // Each checkbox's label text is passed to RestoreAndTrack as its key, so renaming
                // a label changes which stored state it uses.
                foreach (CheckBox option in checks.Concat(new[] { searchGroups })) IdenticalShapeOptions.RestoreAndTrack(option.Content.ToString(), option);

                System.Windows.Controls.Primitives.UniformGrid grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 8) };
                foreach (CheckBox option in checks) grid.Children.Add(option);
                StackPanel dialogContent = new StackPanel { Margin = new Thickness(18) };
                dialogContent.Children.Add(new TextBlock { Text = "İşaretli özelliklerin tamamı referans nesneyle eşleşen objeler seçilir.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
                dialogContent.Children.Add(grid);
                dialogContent.Children.Add(searchGroups);
                Button okButton = new Button { Content = "Objeleri Seç", Height = 42, IsDefault = true, Margin = new Thickness(18, 8, 18, 18) };
                DockPanel layout = new DockPanel();
                DockPanel.SetDock(okButton, Dock.Bottom);
                layout.Children.Add(okButton);
                layout.Children.Add(new ScrollViewer { Content = dialogContent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                System.Windows.Window dialog = new System.Windows.Window { Title = "Aynı Objeleri Seç", Width = 520, Height = 395, MinHeight = 370, ResizeMode = ResizeMode.CanResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = layout };
                // With no property checked, the handler warns and keeps the dialog open. A
                // successful selection closes it through DialogResult. An error is shown over the
                // dialog and leaves it open for another try.
                okButton.Click += delegate
                {
                    SameShapeCriteria criteria = new SameShapeCriteria
                    {
                        Width = width.IsChecked == true,
                        Height = height.IsChecked == true,
                        OutlineWidth = outlineWidth.IsChecked == true,
                        OutlineColor = outlineColor.IsChecked == true,
                        FillColor = fillColor.IsChecked == true,
                        Type = type.IsChecked == true,
                        Rotation = rotation.IsChecked == true,
                        FillType = fillType.IsChecked == true,
                        Text = text.IsChecked == true,
                        Curve = curve.IsChecked == true,
                        Group = group.IsChecked == true
                    };
                    if (!criteria.Any)
                    {
                        CorelHost.Message("En az bir karşılaştırma özelliği seçin.", dialog.Title);
                        return;
                    }

                    try
                    {
                        SelectShapesByCriteria(references, criteria, searchGroups.IsChecked == true);
                        dialog.DialogResult = true;
                    }
                    catch (Exception exception)
                    {
                        // Passing the dialog as owner keeps the warning above the modal dialog.
                        System.Windows.MessageBox.Show(dialog, exception.Message, dialog.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                };
                PrepareModernWindow(dialog);
                dialog.ShowDialog();
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Aynı Objeleri Seç", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A candidate is selected when it matches at least one reference on every checked
        /// property.
        /// </summary>
        private void SelectShapesByCriteria(IReadOnlyList<Shape> references, SameShapeCriteria criteria, bool searchGroups)
        {
            ShapeRange selection = CorelDocumentOperations.SelectMatchingShapes(_corelApplication, references,
                candidate => references.Any(reference => ShapesMatchCriteria(reference, candidate, criteria)), searchGroups);
            DuplicateStatusText.Text = references.Count + " referans için " + selection.Count + " obje seçildi.";
        }

        /// <summary>
        /// Size, rotation and outline width are compared with an absolute tolerance of 0.00001 in
        /// the values the shapes report. The text, curve and group checks apply only when the
        /// reference is of that type. Any exception, such as a candidate that lacks text or curve
        /// data, counts as no match.
        /// </summary>
        private static bool ShapesMatchCriteria(Shape reference, Shape candidate, SameShapeCriteria criteria)
        {
            const double tolerance = 0.00001;
            try
            {
                if (criteria.Type && reference.Type != candidate.Type) return false;
                if (criteria.Width && Math.Abs(reference.SizeWidth - candidate.SizeWidth) > tolerance) return false;
                if (criteria.Height && Math.Abs(reference.SizeHeight - candidate.SizeHeight) > tolerance) return false;
                if (criteria.Rotation && Math.Abs(reference.RotationAngle - candidate.RotationAngle) > tolerance) return false;
                // Outline width also requires the same outline type, so a shape without an outline
                // never matches one that has an outline.
                if (criteria.OutlineWidth && (!SameOutlineType(reference, candidate) || Math.Abs(reference.Outline.Width - candidate.Outline.Width) > tolerance)) return false;
                if (criteria.OutlineColor && !SameOutlineColor(reference, candidate)) return false;
                if (criteria.FillType && reference.Fill.Type != candidate.Fill.Type) return false;
                if (criteria.FillColor && !SameFillColor(reference, candidate)) return false;
                // Story text is compared exactly, including case.
                if (criteria.Text && reference.Type == cdrShapeType.cdrTextShape && reference.Text.Story.Text != candidate.Text.Story.Text) return false;
                if (criteria.Curve && reference.Type == cdrShapeType.cdrCurveShape && !CurvesAreIdentical(reference.Curve, candidate.Curve, tolerance)) return false;
                if (criteria.Group && reference.Type == cdrShapeType.cdrGroupShape && reference.Shapes.Count != candidate.Shapes.Count) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool SameOutlineType(Shape first, Shape second)
        {
            return first.Outline.Type == second.Outline.Type;
        }

        /// <summary>
        /// Two shapes that both have no outline count as the same outline color, whatever their
        /// Color objects hold.
        /// </summary>
        private static bool SameOutlineColor(Shape first, Shape second)
        {
            if (!SameOutlineType(first, second)) return false;
            return first.Outline.Type == cdrOutlineType.cdrNoOutline ||
                   ColorSignature(first.Outline.Color) == ColorSignature(second.Outline.Color);
        }

        /// <summary>
        /// Fills of the same non-uniform type count as the same color, and only uniform fills are
        /// compared by ColorSignature.
        /// </summary>
        private static bool SameFillColor(Shape first, Shape second)
        {
            if (first.Fill.Type != second.Fill.Type) return false;
            return first.Fill.Type != cdrFillType.cdrUniformFill ||
                   ColorSignature(first.Fill.UniformColor) == ColorSignature(second.Fill.UniformColor);
        }
    }
}
