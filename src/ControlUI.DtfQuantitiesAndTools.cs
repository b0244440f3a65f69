/*
 * Builds the DTF multi-design quantity dialog, keeps the held list in step with CorelDRAW's Undo
 * and Redo, and runs two cleanup tools and the field-default editor. Each selected shape becomes a
 * grid row whose quantity and length are computed from each other by DtfQuantityMath closures. The
 * confirmed rows are merged into `_dtfHeld` by StaticId. CaptureDtfSnapshot records the held
 * items, and CheckDtfUndoState later compares the run's group against `_dtfRun.Undone` to rebuild
 * or clear that list. The Tools tab deletes fully transparent lenses in one undo step and fixes
 * hole fills by nesting subpaths and reversing their direction, while field defaults are edited by
 * double-click and stored as JSON in the data directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Corel.Interop.VGCore;
using WinForms = System.Windows.Forms;

namespace VallaBex.Addin
{
    public partial class ControlUI
    {
        // ---------- DTF Çok Tasarım Dizici: kenar payı + kabul edilen boyutlara göre adet ----------

        private List<DtfQuantityRow> AskDtfQuantities(List<Shape> shapes, string mode, string title)
        {
            // Film width must parse as a positive number and the gap as a non-negative one. Both
            // are read from the tab's boxes as they stand when the dialog opens.
            var filmWidth = ParsePositiveDouble(DtfFilmWidthText.Text, "Folyo eni");
            var gap = ParseNonNegativeDouble(DtfGapText.Text, "Aralık");
            // Only "free" mode lets the user choose the edge margin. Every other mode uses the
            // fixed `DtfCutMarginMm`.
            var margin = mode == "free"
                ? ParseNonNegativeDouble(DtfMultiMargin.Text, "Kenar payı")
                : DtfCutMarginMm;
            // "sheet" mode works on half the film width, and every mode then subtracts the margin
            // from both edges. Example: film 600, sheet mode, margin 5 gives 300 − 10 = 290 mm;
            // free mode with film 600 and margin 10 gives 580 mm.
            var usable = (mode == "sheet" ? filmWidth / 2 : filmWidth) - (2 * margin);
            // A zero or negative usable width is rejected before any row exists, so the quantity
            // math never receives a non-positive width.
            if (usable <= 0)
            {
                throw new InvalidOperationException("Folyo eni kenar paylarından büyük olmalıdır.");
            }

            // The rotation flag, usable width and gap are captured once by the two closures below.
            // Every row therefore computes with the same settings, even if the tab's boxes change
            // while the dialog is open.
            bool allowRotate = DtfMultiRotateCheck.IsChecked == true;
            // computeLength maps (width, height, quantity) to a length, and computeQuantity maps
            // (width, height, length) to a quantity. Each row receives both as LengthFor and
            // QuantityFor.
            Func<double, double, int, double> computeLength = (w, h, q) =>
                DtfQuantityMath.LengthForQuantity(w, h, usable, gap, allowRotate, q);
            Func<double, double, double, int> computeQuantity = (w, h, l) =>
                DtfQuantityMath.QuantityForLength(w, h, usable, gap, allowRotate, l);

            // An ObservableCollection lets the Delete key handler remove rows and have the grid
            // update at once.
            var rows = new ObservableCollection<DtfQuantityRow>();
            // The index counts every shape, named or not, so the third shape gets "Tasarım 3" as
            // its fallback label even when the first two have names.
            int index = 0;
            foreach (var shape in shapes)
            {
                index++;
                string name = "";
                // Reading the name is a COM call that may throw. The failure is swallowed so the
                // shape still gets a fallback label.
                try { name = shape.Name; } catch { }
                var row = new DtfQuantityRow
                {
                    Shape = shape,
                    StaticId = SafeStaticId(shape),
                    Label = string.IsNullOrWhiteSpace(name) ? "Tasarım " + index : name,
                    WidthMm = ToMillimeters(shape.SizeWidth),
                    HeightMm = ToMillimeters(shape.SizeHeight),
                    LengthFor = computeLength,
                    QuantityFor = computeQuantity,
                };
                // Çekmecede olan parça varsayılan olarak çekmece adediyle gelir.
                DtfHeldItem held = row.StaticId != 0
                    ? _dtfHeld.FirstOrDefault(x => x.StaticId == row.StaticId)
                    : null;
                // A held item overrides both quantity and label, so a label edited in the held
                // list is kept when the design is laid out again. Rows with StaticId 0 never match
                // and keep their defaults.
                if (held != null)
                {
                    row.Quantity = held.Quantity;
                    row.Label = held.Label;
                }
                rows.Add(row);
            }

            // Excel tarzı izgara: adet / uzunluk hücreleri seçilip üzerine yazılır; tıklanan
            // kutuları CorelDRAW'da da seçilir.
            var grid = new DataGrid
            {
                ItemsSource = rows,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                MinHeight = 160,
                Margin = new Thickness(0, 8, 0, 8),
                RowHeight = 40,
                SelectionUnit = DataGridSelectionUnit.FullRow,
            };
            // Blue-tinted cell and header styles set the two editable columns apart from the
            // read-only ones.
            var editableCellBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 246, 255));
            var focusBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
            var valueForeground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 58, 138));
            var changeableCellStyle = new System.Windows.Style(typeof(DataGridCell));
            changeableCellStyle.Setters.Add(new Setter(BackgroundProperty, editableCellBrush));
            changeableCellStyle.Setters.Add(new Setter(BorderBrushProperty,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(147, 197, 253))));
            changeableCellStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
            changeableCellStyle.Setters.Add(new Setter(ForegroundProperty, valueForeground));
            changeableCellStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            changeableCellStyle.Setters.Add(new Setter(FontSizeProperty, 17.0));
            changeableCellStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // While a cell is selected, the trigger keeps the bold value colour and adds the focus
            // border, so the value stays readable when highlighted.
            var selectedCellTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selectedCellTrigger.Setters.Add(new Setter(BackgroundProperty,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(219, 234, 254))));
            selectedCellTrigger.Setters.Add(new Setter(ForegroundProperty, valueForeground));
            selectedCellTrigger.Setters.Add(new Setter(BorderBrushProperty, focusBrush));
            changeableCellStyle.Triggers.Add(selectedCellTrigger);
            var changeableHeaderStyle = new System.Windows.Style(typeof(DataGridColumnHeader));
            changeableHeaderStyle.Setters.Add(new Setter(BackgroundProperty,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(191, 219, 254))));
            changeableHeaderStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            changeableHeaderStyle.Setters.Add(new Setter(ForegroundProperty, valueForeground));
            changeableHeaderStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 8, 10, 8)));
            var centeredDisplayStyle = new System.Windows.Style(typeof(DataGridCell));
            centeredDisplayStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            centeredDisplayStyle.Setters.Add(new Setter(FontSizeProperty, 14.0));
            var centeredDisplayText = new System.Windows.Style(typeof(TextBlock));
            centeredDisplayText.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            centeredDisplayText.Setters.Add(new Setter(MarginProperty, new Thickness(8, 0, 8, 0)));
            // Used as the EditingElementStyle of both editable columns, so the in-cell editor
            // matches the large bold display text.
            var quantityEditStyle = new System.Windows.Style(typeof(TextBox));
            quantityEditStyle.Setters.Add(new Setter(FontSizeProperty, 17.0));
            quantityEditStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            quantityEditStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            quantityEditStyle.Setters.Add(new Setter(BorderBrushProperty, focusBrush));
            quantityEditStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(2)));

            // The read-only label column takes all remaining width through star sizing, while the
            // other columns have fixed widths.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Tasarım",
                Binding = new System.Windows.Data.Binding("Label"),
                IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                CellStyle = centeredDisplayStyle,
                ElementStyle = centeredDisplayText,
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Ölçü (mm)",
                Binding = new System.Windows.Data.Binding("SizeText"),
                IsReadOnly = true,
                Width = 120,
                CellStyle = centeredDisplayStyle,
                ElementStyle = centeredDisplayText,
            });
            // Kept in a variable because the Loaded handler needs it to put the current cell on
            // the first row's quantity.
            var quantityColumn = new DataGridTextColumn
            {
                Header = "ADET",
                Binding = new System.Windows.Data.Binding("Quantity")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
                },
                Width = 110,
                CellStyle = changeableCellStyle,
                HeaderStyle = changeableHeaderStyle,
                ElementStyle = centeredDisplayText,
                EditingElementStyle = quantityEditStyle,
            };
            grid.Columns.Add(quantityColumn);
            // Length is bound through the row's text property, two-way. A typed length reaches the
            // row when the cell editor commits or loses focus, not on every keystroke.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "UZUNLUK (mm)",
                Binding = new System.Windows.Data.Binding("LengthText")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
                },
                Width = 150,
                CellStyle = changeableCellStyle,
                HeaderStyle = changeableHeaderStyle,
                ElementStyle = centeredDisplayText,
                EditingElementStyle = quantityEditStyle,
            });

            // The original list is copied before the dialog opens. Delete removes rows, not
            // shapes, so closing the window reselects every shape passed in, including those whose
            // rows were removed.
            var originalShapes = shapes.ToList();
            // Selecting grid rows mirrors the selection in CorelDRAW. An empty grid selection
            // leaves CorelDRAW's selection as it is.
            grid.SelectionChanged += (s, e) =>
            {
                var selected = grid.SelectedItems.Cast<DtfQuantityRow>().Select(r => r.Shape).ToList();
                if (selected.Count > 0)
                {
                    SelectDtfShapes(selected);
                }
            };
            // Delete coming from an editing TextBox is left alone so it removes characters, not
            // rows.
            grid.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Delete || e.OriginalSource is TextBox)
                {
                    return;
                }
                // Removing rows changes SelectedItems, so the selection is copied with ToList
                // before iterating.
                foreach (var row in grid.SelectedItems.Cast<DtfQuantityRow>().ToList())
                {
                    rows.Remove(row);
                }
                // Marking the key handled stops the DataGrid from running its own Delete handling
                // as well.
                e.Handled = true;
            };

            var hint = new TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.DimGray,
                FontSize = 12,
                Text = "Adet ya da uzunluğu yazın; diğeri hesaplanır (uzunluk, tasarım tek başına " +
                    "dizilirse kaplayacağı boydur; yön en az boşluğa göre seçilir). " +
                    "Satırı çıkarmak için seçip Delete.",
            };
            var okButton = new Button
            {
                Content = "Tamam",
                Width = 110,
                Height = 36,
                IsDefault = true,
                Margin = new Thickness(0, 0, 8, 0),
            };
            var cancelButton = new Button { Content = "İptal", Width = 90, Height = 36, IsCancel = true };
            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var panel = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(hint, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(hint);
            panel.Children.Add(buttons);
            panel.Children.Add(grid);
            var window = new System.Windows.Window
            {
                Title = title,
                Width = 560,
                Height = 420,
                MinWidth = 460,
                MinHeight = 300,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = panel,
            };
            // OK first commits any pending edit and then requires at least one row with a nonzero
            // quantity. With no rows, or with every quantity 0, a message is shown and the dialog
            // stays open.
            okButton.Click += (s, e) =>
            {
                // Düzenleme kutusundaki son değer, Tamam'a anında basılsa bile işlensin.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                if (rows.Count == 0 || rows.All(r => r.Quantity == 0))
                {
                    CorelHost.Message("En az bir tasarımın adedi 1 veya daha büyük olmalıdır.", title,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                window.DialogResult = true;
            };
            // Focus work is deferred to ApplicationIdle so the grid has generated its rows and
            // cells. BeginEdit then creates the quantity cell's editor, and FindFirstTextBox is
            // expected to return that editor.
            window.Loaded += (s, e) =>
            {
                // Pencere açılınca ilk satırın ADET kutusu hazır olur: doğrudan sayı yazılıp
                // Tab ile diğer kutuya geçilebilir.
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Every selected shape's row may have been deleted before the idle callback
                    // runs, so an empty collection is checked first.
                    if (rows.Count == 0) return;
                    grid.Focus();
                    grid.SelectedItem = rows[0];
                    grid.CurrentCell = new DataGridCellInfo(rows[0], quantityColumn);
                    grid.BeginEdit();
                    var box = FindFirstTextBox(grid);
                    if (box != null)
                    {
                        box.Focus();
                        box.SelectAll();
                    }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
            // Closed fires on OK, Cancel and the title-bar close alike, so CorelDRAW's selection
            // is always restored to the shapes passed in.
            window.Closed += (s, e) => SelectDtfShapes(originalShapes);
            PrepareModernWindow(window);
            // Any result other than OK returns null. OK returns only rows whose quantity is
            // positive, which drops rows left at 0.
            if (window.ShowDialog() != true)
            {
                return null;
            }
            return rows.Where(r => r.Quantity > 0).ToList();
        }

        // Seçili kutular CorelDRAW'da da seçilir.
        private void SelectDtfShapes(IEnumerable<Shape> shapes)
        {
            // The whole body is wrapped so a CorelDRAW failure never reaches the dialog's
            // handlers.
            try
            {
                var range = _corelApplication.CreateShapeRange();
                foreach (var shape in shapes)
                {
                    try
                    {
                        // Reading SizeWidth probes the shape; a shape that throws on it is skipped
                        // instead of being added to the range.
                        _ = shape.SizeWidth;
                        range.Add(shape);
                    }
                    catch { }
                }
                // With nothing valid to select, CorelDRAW's current selection and view are left
                // untouched.
                if (range.Count > 0)
                {
                    range.CreateSelection();
                    _corelApplication.Refresh();
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first search in visual-tree order. It returns the first TextBox found at any
        /// depth, or null when the subtree has none.
        /// </summary>
        private static TextBox FindFirstTextBox(DependencyObject root)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is TextBox box)
                {
                    return box;
                }
                var nested = FindFirstTextBox(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        // Dizilen satırları çekmece listesine işler: aynı StaticId varsa yeni satır
        // eklenmez, o satırın adedi güncellenir.
        private int AddQuantityRowsToList(List<DtfQuantityRow> rows)
        {
            // The held list is prepared before it is read or changed, the same order used in
            // CheckDtfUndoState.
            EnsureDtfHeldBound();
            // A quantity still being typed in the list would make Items.Refresh below throw.
            DtfHeldGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Only newly appended items are counted. Example: rows with StaticIds 5 and 7 where 5
            // is already held: item 5 gets the new quantity, 7 is appended, and the method returns
            // 1.
            int added = 0;
            foreach (var row in rows)
            {
                // Rows whose StaticId is 0 never match an existing item, so each one is appended
                // as a new item, even when it repeats.
                DtfHeldItem existing = row.StaticId != 0
                    ? _dtfHeld.FirstOrDefault(x => x.StaticId == row.StaticId)
                    : null;
                if (existing != null)
                {
                    // Aynı tasarım yeniden gelirse adedi yeni değerle değiştirilir; toplanmaz.
                    existing.Quantity = row.Quantity;
                }
                else
                {
                    _dtfHeld.Add(new DtfHeldItem
                    {
                        Shape = row.Shape,
                        StaticId = row.StaticId,
                        Label = row.Label,
                        WidthMm = row.WidthMm,
                        HeightMm = row.HeightMm,
                        Quantity = row.Quantity,
                    });
                    added++;
                }
            }
            // The list is refreshed so quantities replaced on existing items are redrawn along
            // with newly added ones.
            DtfHeldGrid.Items.Refresh();
            return added;
        }

        /// <summary>
        /// Returns an empty list when there is no application or no open document. Otherwise it
        /// copies the active selection in its enumeration order.
        /// </summary>
        private List<Shape> SelectedDtfShapes()
        {
            var shapes = new List<Shape>();
            if (_corelApplication == null || _corelApplication.Documents.Count == 0)
            {
                return shapes;
            }
            foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
            {
                shapes.Add(shape);
            }
            return shapes;
        }

        // ----- DTF dizimi için Geri Al senkronu -----
        private static string DtfDocumentKey(Document document)
        {
            string path = "";
            try { path = document.FullFileName; } catch { }
            string name = "";
            try { name = document.Name; } catch { }
            return path + "|" + name;
        }

        // StaticID ile bulunamayan nesneler için ad ve geometri (sol-alt köşe + genişlik
        // + yükseklik) de yedeklenir.
        private List<DtfSnapItem> CaptureDtfSnapshot(List<DtfHeldItem> held)
        {
            // One snapshot entry is made per held item. A failed name or position read leaves ""
            // or 0, while width, height, label and quantity come from the held item itself.
            var result = new List<DtfSnapItem>();
            foreach (var item in held)
            {
                string name = "";
                double left = 0, bottom = 0;
                try { name = item.Shape.Name; } catch { }
                try
                {
                    left = ToMillimeters(item.Shape.LeftX);
                    bottom = ToMillimeters(item.Shape.BottomY);
                }
                catch { }
                result.Add(new DtfSnapItem
                {
                    StaticId = item.StaticId,
                    Name = name,
                    Label = item.Label,
                    WidthMm = item.WidthMm,
                    HeightMm = item.HeightMm,
                    LeftMm = left,
                    BottomMm = bottom,
                    Quantity = item.Quantity,
                });
            }
            return result;
        }

        // Shape.StaticID; COM çağrısı başarısızsa 0 ("kimlik yok").
        private static int SafeStaticId(Shape shape)
        {
            try { return shape.StaticID; }
            catch { return 0; }
        }

        /// <summary>
        /// StaticId 0 means "no id" and returns null at once. Otherwise pages are searched in order
        /// and the first match wins, and a page whose search throws is skipped.
        /// </summary>
        private Shape FindShapeByStaticId(Document document, int staticId)
        {
            if (staticId == 0)
            {
                return null;
            }
            foreach (Corel.Interop.VGCore.Page page in document.Pages)
            {
                try
                {
                    Shape shape = page.FindShape("", cdrShapeType.cdrNoShape, staticId, true);
                    if (shape != null)
                    {
                        return shape;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The StaticId lookup is tried first. The fallback scans only the top-level shapes of the
        /// active page.
        /// </summary>
        private Shape FindSnapshotShape(Document document, DtfSnapItem item)
        {
            // StaticID yeniden atanmamış temiz sahnelerde en hızlı yol.
            Shape shape = FindShapeByStaticId(document, item.StaticId);
            if (shape != null)
            {
                return shape;
            }
            try
            {
                foreach (Shape candidate in document.ActivePage.Shapes)
                {
                    try
                    {
                        // An empty snapshot name skips the name test, so such items are matched by
                        // geometry alone.
                        if (!string.IsNullOrEmpty(item.Name) &&
                            !string.Equals(candidate.Name, item.Name, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // Position and size must each be within 0.5 mm. Example: snapshot left
                        // 10.0 mm; a candidate at 10.4 passes and one at 10.6 is skipped.
                        if (Math.Abs(ToMillimeters(candidate.LeftX) - item.LeftMm) > 0.5 ||
                            Math.Abs(ToMillimeters(candidate.BottomY) - item.BottomMm) > 0.5)
                        {
                            continue;
                        }
                        if (Math.Abs(ToMillimeters(candidate.SizeWidth) - item.WidthMm) > 0.5 ||
                            Math.Abs(ToMillimeters(candidate.SizeHeight) - item.HeightMm) > 0.5)
                        {
                            continue;
                        }
                        return candidate;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // Dizim işlemi Corel'in Geri Al/İleri Al komutuyla geri alınmış mı yoklanır.
        // Alınmışsa tasarımlar adetleriyle çekmeceye geri yüklenir.
        private void CheckDtfUndoState()
        {
            // Nothing is checked when no run is recorded, or while a multi-design run is in
            // progress.
            if (_dtfRun == null || _dtfMultiRunning)
            {
                return;
            }
            try
            {
                if (_corelApplication == null || _corelApplication.Documents.Count == 0)
                {
                    return;
                }
                Document document = _corelApplication.ActiveDocument;
                // Only the document the run was made in is inspected.
                if (DtfDocumentKey(document) != _dtfRun.DocumentKey)
                {
                    return;
                }

                // Two of the four combinations act. A missing group not yet marked undone means
                // Undo happened, so the list is restored. A present group marked undone means Redo
                // happened, so the list is cleared. The Undone flag makes each transition run once
                // across repeated checks.
                bool groupExists = FindShapeByStaticId(document, _dtfRun.GroupStaticId) != null;
                if (!groupExists && !_dtfRun.Undone)
                {
                    // Geri Al: yaratılan parçalar artık belgede yok; yedekten yeniden kur.
                    var restored = new List<DtfHeldItem>();
                    foreach (var item in _dtfRun.Items)
                    {
                        Shape shape = FindSnapshotShape(document, item);
                        // Snapshot items whose shapes cannot be found are skipped.
                        if (shape == null)
                        {
                            continue;
                        }
                        // The StaticId is read again from the found shape, because the match may
                        // have come from the name and geometry fallback.
                        restored.Add(new DtfHeldItem
                        {
                            Shape = shape,
                            StaticId = SafeStaticId(shape),
                            Label = item.Label,
                            WidthMm = item.WidthMm,
                            HeightMm = item.HeightMm,
                            Quantity = item.Quantity,
                        });
                    }
                    // If nothing was found, Undone stays false, so a later check can try the
                    // restore again.
                    if (restored.Count == 0)
                    {
                        return;
                    }
                    EnsureDtfHeldBound();
                    // The held list is replaced wholesale with the restored items, not merged with
                    // them.
                    _dtfHeld.Clear();
                    foreach (var item in restored)
                    {
                        _dtfHeld.Add(item);
                    }
                    _dtfRun.Undone = true;
                    DtfMultiStatusText.Text = "Dizim geri alındı; " + restored.Count +
                        " tasarım adetleriyle listeye geri yüklendi. Ayarları değiştirip yeniden dizebilirsiniz.";
                }
                else if (groupExists && _dtfRun.Undone)
                {
                    // İleri Al: grup yeniden var; listedekileri boşalt ki aynı tasarımlar
                    // bir kez daha dizilince çift sayılmasın.
                    _dtfHeld.Clear();
                    _dtfRun.Undone = false;
                    DtfMultiStatusText.Text = "Dizim yeniden uygulandı (ileri alındı); liste temizlendi.";
                }
            }
            catch { }
        }

        // ---------- Araçlar sekmesi: Etkisiz Lens Temizleyici ----------
        private void ToolEmptyLenses_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing document is raised as an exception so the catch at the end shows it as
                // a warning.
                var document = _corelApplication.ActiveDocument;
                if (document == null)
                {
                    throw new InvalidOperationException("Önce bir belge açın.");
                }

                // Taranacak kök nesneler: seçim varsa seçim, yoksa aktif sayfadaki nesneler.
                var roots = new List<Shape>();
                // The scan roots are the selected shapes when anything is selected, otherwise the
                // active page's top-level shapes.
                bool hasSelection = _corelApplication.ActiveSelectionRange.Count > 0;
                if (hasSelection)
                {
                    foreach (Shape s in _corelApplication.ActiveSelectionRange.Shapes)
                    {
                        roots.Add(s);
                    }
                }
                else
                {
                    foreach (Shape s in document.ActivePage.Shapes)
                    {
                        roots.Add(s);
                    }
                }

                var empty = new List<Shape>();   // tamamen şeffaf → güvenle silinebilir
                int otherLens = 0;               // görünüm değiştiren lens
                int scanned = 0;
                foreach (var root in roots)
                {
                    // Each root starts at depth 0. Groups and PowerClip contents are visited by
                    // the recursion.
                    CollectEmptyLenses(root, empty, ref otherLens, ref scanned, 0);
                }

                string where = hasSelection ? "seçimde" : "sayfada";
                // Reports the number of shapes visited, including nested ones, and any lenses left
                // because they change appearance.
                if (empty.Count == 0)
                {
                    ToolsStatusText.Text = scanned + " nesne tarandı " + where +
                        ": etkisiz lens yok" + (otherLens > 0 ? " (" + otherLens + " lens görünümü etkilediği için bırakıldı)" : "") + ".";
                    return;
                }

                // Bulunanları seç ki kullanıcı Corel'de de görebilsin; onaylanırsa sil.
                var range = _corelApplication.CreateShapeRange();
                foreach (var s in empty)
                {
                    range.Add(s);
                }
                range.CreateSelection();

                // Answering No leaves the found lenses selected so the user can inspect them.
                var confirm = CorelHost.Message(
                    empty.Count + " tamamen şeffaf (etkisiz) Saydamlık lensi bulundu ve seçildi" +
                    (otherLens > 0 ? "; görünümü etkileyen " + otherLens + " lens bırakıldı" : "") +
                    ".\n\nSilinsin mi? (Ctrl+Z ile geri alınabilir.)",
                    "Etkisiz Lensleri Temizle", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                {
                    ToolsStatusText.Text = empty.Count + " etkisiz lens bulundu, silinmedi (seçili duruyor).";
                    return;
                }

                int deleted = 0;
                // All deletions form one command group, so a single Ctrl+Z undoes them together.
                // The finally block closes the group even if the loop throws.
                document.BeginCommandGroup("Etkisiz lensleri temizle");
                try
                {
                    foreach (var s in empty)
                    {
                        // A shape that fails to delete is skipped and not counted.
                        try { s.Delete(); deleted++; } catch { }
                    }
                }
                finally
                {
                    document.EndCommandGroup();
                }
                // Example: 5 found and 4 deleted gives "4 etkisiz lens silindi; 1 silinemedi."
                ToolsStatusText.Text = deleted + " etkisiz lens silindi" + (deleted < empty.Count ? "; " + (empty.Count - deleted) + " silinemedi." : ".");
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Etkisiz Lensleri Temizle",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Nesneyi, grup üyelerini ve PowerClip içeriğini gezer. Yalnız Rate >= 100 olan
        // Saydamlık lensi etkisiz sayılır; etkisiz lensli (grup olmayan) nesne listeye
        // alınır ve alt ağacı taranmaz.
        private static void CollectEmptyLenses(Shape shape, List<Shape> empty, ref int otherLens, ref int scanned, int depth)
        {
            // Depth 40 caps the recursion. Every visited shape, including group children and
            // PowerClip contents, adds to the scanned count.
            if (shape == null || depth > 40)
            {
                return;
            }
            scanned++;
            bool isGroup = false;
            try { isGroup = shape.Type == cdrShapeType.cdrGroupShape; } catch { }

            int lensState = LensState(shape);
            // A group carrying an ineffective lens is not added to the list. It is not counted as
            // another lens either, and its children are still scanned.
            if (lensState == 1 && !isGroup)
            {
                // Etkisiz: listeye alınır, alt ağacına bakılmaz.
                empty.Add(shape);
                return;
            }
            if (lensState == 2)
            {
                otherLens++;
            }

            if (isGroup)
            {
                try
                {
                    foreach (Shape child in shape.Shapes) CollectEmptyLenses(child, empty, ref otherLens, ref scanned, depth + 1);
                }
                catch { }
            }

            try
            {
                var pc = shape.PowerClip;
                if (pc != null)
                {
                    // PowerClip contents are scanned for every shape, group or not.
                    foreach (Shape child in pc.Shapes) CollectEmptyLenses(child, empty, ref otherLens, ref scanned, depth + 1);
                }
            }
            catch { }
        }

        // 1 = boş lens (silinebilir), 2 = anlamlı lens (silinmez), 0 = lens yok
        private static int LensState(Shape shape)
        {
            // The first lens effect that has a lens object decides the state. A failed COM read
            // anywhere reports 0, meaning no lens.
            try
            {
                foreach (Effect effect in shape.Effects)
                {
                    if (effect.Type == cdrEffectType.cdrLens)
                    {
                        var lens = effect.Lens;
                        if (lens != null)
                        {
                            // Only a transparency lens at rate 100 or more counts as ineffective.
                            // Any other lens type or a lower rate returns 2.
                            if (lens.Type == cdrLensType.cdrLensTransparency && lens.Rate >= 100)
                            {
                                return 1;
                            }
                            return 2;
                        }
                    }
                }
            }
            catch { }
            return 0;
        }

        // ---------- Araçlar sekmesi: Delik Dolgusunu Düzelt ----------
        // Delikler boş görünsün: açık alt yollar kapatılır, iç içe alt yollar kapsayıcılarının
        // tersi yöne çevrilir ve sarmal (winding) dolgu alternatif dolguya alınır.
        private void ToolFixHoleFill_Click(object sender, RoutedEventArgs e)
        {
            // The selection comes from RunToolCommand, and the status line reports the counts
            // gathered across all selected shapes.
            RunToolCommand("Delik Dolgusunu Düzelt", selection =>
            {
                var stats = new FillFixStats();
                foreach (Shape shape in selection.Shapes)
                {
                    FixHoleFill(shape, stats);
                }
                ToolsStatusText.Text = stats.Shapes + " eğri tarandı: " + stats.Closed + " açık yol kapatıldı, " +
                    stats.Nested + " iç yol (delik) bulundu, " + stats.Reversed + " yol ters çevrildi, " +
                    stats.Winding + " nesnenin dolgusu alternatife alındı.";
            });
        }

        private static void FixHoleFill(Shape shape, FillFixStats stats)
        {
            // Groups are walked recursively, and shapes that are neither groups nor curves are
            // ignored. stats.Shapes counts curves only.
            if (shape.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape child in shape.Shapes) FixHoleFill(child, stats);
                return;
            }
            if (shape.Type != cdrShapeType.cdrCurveShape)
            {
                return;
            }
            stats.Shapes++;
            var paths = new List<SubPath>();
            // The subpaths are copied into a list so the indexes used for parent and depth stay
            // stable while paths are reversed.
            foreach (SubPath path in shape.Curve.SubPaths) paths.Add(path);
            foreach (var path in paths)
            {
                if (!path.Closed) { path.Closed = true; stats.Closed++; }
            }

            // Bir yol, başlangıç noktası kendisinden büyük bir yolun içindeyse onun içindedir;
            // ebeveyni onu kapsayan en küçük yoldur.
            var outlines = paths.Select(SampleSubPath).ToList();
            var areas = paths.Select(path => Math.Abs(path.Area)).ToList();
            var parent = new int[paths.Count];
            var depth = new int[paths.Count];
            // Path j contains path i when j has a strictly larger area and j's sampled outline
            // contains i's first sample point. Depth counts containers, and the parent is the
            // container with the smallest area. Example: outer area 100, hole 25 inside it, island
            // 4 inside the hole: the island has depth 2 and parent hole, the hole has depth 1 and
            // parent outer. Paths of equal area never contain each other.
            for (int i = 0; i < paths.Count; i++)
            {
                parent[i] = -1;
                for (int j = 0; j < paths.Count; j++)
                {
                    if (j == i || areas[j] <= areas[i] || !ObralorFillEngine.Contains(outlines[j], outlines[i][0])) continue;
                    depth[i]++;
                    if (parent[i] < 0 || areas[j] < areas[parent[i]]) parent[i] = j;
                }
            }
            // Paths are handled in increasing depth, so a parent's direction is settled before its
            // children are compared with it. Example: outer clockwise, hole clockwise → the hole
            // is reversed; island clockwise against the now counter-clockwise hole → the island is
            // kept.
            foreach (int i in Enumerable.Range(0, paths.Count).OrderBy(index => depth[index]))
            {
                if (parent[i] < 0) continue;
                stats.Nested++;
                if (paths[i].IsClockwise == paths[parent[i]].IsClockwise)
                {
                    paths[i].ReverseDirection();
                    stats.Reversed++;
                }
            }
            // Switched at most once per curve, after the directions have been set.
            if (shape.FillMode == cdrFillMode.cdrFillWinding)
            {
                shape.FillMode = cdrFillMode.cdrFillAlternate;
                stats.Winding++;
            }
        }

        /// <summary>
        /// Takes 64 points at relative offsets 0, 1/64, …, 63/64. Offset 1 is not sampled, and
        /// point 0 is the path's start, which the containment test uses.
        /// </summary>
        private static List<NestPoint> SampleSubPath(SubPath path)
        {
            const int samples = 64;
            var points = new List<NestPoint>(samples);
            for (int k = 0; k < samples; k++)
            {
                path.GetPointPositionAt(out double x, out double y, (double)k / samples, cdrSegmentOffsetType.cdrRelativeSegmentOffset);
                points.Add(new NestPoint(x, y));
            }
            return points;
        }

        // ---------- Alan (kutu) varsayılanları: çift tıkla değiştir ----------

        private string FieldDefaultsPath
        {
            // The file sits directly in the add-in's data directory.
            get { return Path.Combine(_dataDirectory, "field-defaults.json"); }
        }

        /// <summary>
        /// Names with no matching TextBox are skipped. The box text at the moment of the call is
        /// recorded as the built-in value. If stored defaults were already in the boxes, Reset
        /// would restore those values instead.
        /// </summary>
        private void WireFieldDefaults()
        {
            foreach (var name in FieldDefaultNames)
            {
                var box = FindName(name) as TextBox;
                if (box == null)
                {
                    continue;
                }
                _builtInFieldDefaults[name] = box.Text ?? string.Empty;
                box.MouseDoubleClick += (s, e) =>
                {
                    OpenFieldDefaultEditor(name);
                    // Marking the double-click handled keeps it from going on to other handlers.
                    e.Handled = true;
                };
                var tip = box.ToolTip as string;
                box.ToolTip = (string.IsNullOrEmpty(tip) ? string.Empty : tip + "\n") +
                    "Çift tık: bu alanın açılış varsayılanını değiştir.";
            }
        }

        private void OpenFieldDefaultEditor(string fieldName)
        {
            var box = FindName(fieldName) as TextBox;
            if (box == null)
            {
                return;
            }
            // The editor starts from the saved value, or from the built-in one when nothing is
            // saved.
            bool integer = FieldDefaultIntegerNames.Contains(fieldName);
            string builtIn;
            _builtInFieldDefaults.TryGetValue(fieldName, out builtIn);
            string current;
            if (!_fieldDefaults.TryGetValue(fieldName, out current))
            {
                current = builtIn ?? string.Empty;
            }
            TextBox input = DialogTextBox(current);
            input.Margin = new Thickness(12, 6, 12, 12);
            Button reset = LabelFormButton("Yerleşik Değer", 38);
            reset.ToolTip = "Kayıtlı varsayılanı siler; alan kendi açılış değerine döner.";
            Button cancel = LabelFormButton("İptal", 38);
            cancel.IsCancel = true;
            Button save = LabelFormButton("Kaydet", 38);
            save.IsDefault = true;
            var buttons = new UniformGrid { Columns = 3, Margin = new Thickness(6, 0, 6, 8) };
            buttons.Children.Add(reset);
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = "Bu alanın açılış varsayılanı (" + (integer ? "tam sayı" : "sayı") + ")",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(12, 14, 12, 2),
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(input);
            content.Children.Add(buttons);
            var editor = new Window
            {
                Title = "Varsayılan Değer",
                Width = 380,
                Height = 180,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = content
            };
            // Reset removes the saved value, rewrites the file and puts the built-in text back
            // into the box at once.
            reset.Click += (s, args) =>
            {
                _fieldDefaults.Remove(fieldName);
                SaveFieldDefaults();
                box.Text = builtIn ?? string.Empty;
                editor.DialogResult = true;
            };
            save.Click += (s, args) =>
            {
                // Integer fields use NumberStyles.None under the invariant culture, so only plain
                // digits pass: "12" is accepted, "-3", "+3" and "1,000" are not. Other fields go
                // through TryDouble and must be 0 or more.
                string raw = (input.Text ?? string.Empty).Trim();
                double value;
                int whole;
                bool valid = integer
                    ? int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out whole)
                    : TryDouble(raw, out value) && value >= 0;
                if (!valid)
                {
                    CorelHost.Message(integer ? "Negatif olmayan bir tam sayı giriniz." : "Negatif olmayan bir sayı giriniz.", "Varsayılan Değer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // The trimmed text is stored as typed, not a reformatted number, and the box is
                // updated at once.
                _fieldDefaults[fieldName] = raw;
                SaveFieldDefaults();
                box.Text = raw;
                editor.DialogResult = true;
            };
            // Focus is set on Loaded so the user can type over the selected value right away.
            editor.Loaded += (s, args) =>
            {
                input.Focus();
                Keyboard.Focus(input);
                input.SelectAll();
            };
            PrepareModernWindow(editor);
            editor.ShowDialog();
        }

        /// <summary>
        /// The dictionary is always replaced, so a missing, unreadable or malformed file leaves it
        /// empty. Keys are compared ordinally.
        /// </summary>
        private void LoadFieldDefaults()
        {
            _fieldDefaults = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(FieldDefaultsPath))
                {
                    return;
                }
                var stored = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(FieldDefaultsPath, Encoding.UTF8));
                if (stored == null)
                {
                    return;
                }
                foreach (var pair in stored)
                {
                    // Entries with an empty key or a null value are dropped.
                    if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null)
                    {
                        _fieldDefaults[pair.Key] = pair.Value;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The directory is created if needed and the file is written as UTF-8 without a BOM. A
        /// failure is logged, not thrown, so Save and Reset still close the editor.
        /// </summary>
        private void SaveFieldDefaults()
        {
            try
            {
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllText(FieldDefaultsPath,
                    new JavaScriptSerializer().Serialize(_fieldDefaults), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogSaveFailure("field-defaults", ex);
            }
        }
    }
}
