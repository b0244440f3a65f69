/*
 * Fills three list boxes from CorelDRAW shapes and builds the WPF controls of a panel with one
 * shared look. PopulateObralorObjectLists passes the current selection and the pours list to
 * SortObralorPours. It then collects shapes from the active layer through AddLeafShapes and keeps
 * those whose size matches a reference shape. It splits them into a row that shares the
 * reference's bottom edge and a column that shares its left edge. The static helpers make text
 * boxes, combos, captions, group boxes, frames, a list with move buttons and a read-only code box,
 * and ObralorRow adds rows to the three-column grid that ObralorRows creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private void PopulateObralorObjectLists(ListBox horizontal, ListBox vertical, ListBox pours)
        {
            // The shapes of the active selection are copied into a plain List before they are
            // handed to SortObralorPours along with the pours list box.
            List<Corel.Interop.VGCore.Shape> selected = new List<Corel.Interop.VGCore.Shape>();
            foreach (Corel.Interop.VGCore.Shape item in _corelApplication.ActiveSelectionRange.Shapes)
            {
                selected.Add(item);
            }

            SortObralorPours(pours, selected, 0);

            // The element at index 0 of the references is the template that every candidate's size
            // and position is compared against.
            Corel.Interop.VGCore.Shape reference = GetObralorReferences()[0];
            List<Corel.Interop.VGCore.Shape> shapes = new List<Corel.Interop.VGCore.Shape>();
            foreach (Corel.Interop.VGCore.Shape shape in _corelApplication.ActiveLayer.Shapes)
            {
                AddLeafShapes(shape, shapes);
            }

            // The 0.005 mm tolerance is converted into the document's unit so it can be compared
            // with the shape sizes and positions below. In an inch document it comes to about
            // 0.000197, and every test is a strict less-than.
            double tolerance = _corelApplication.ConvertUnits(0.005, Corel.Interop.VGCore.cdrUnit.cdrMillimeter, _corelApplication.ActiveDocument.Unit);
            // Only shapes whose width and height both lie within the tolerance of the reference's
            // size are kept. The reference itself passes if it is among the collected shapes.
            List<Corel.Interop.VGCore.Shape> candidates = shapes
                .Where(p => Math.Abs(p.SizeWidth - reference.SizeWidth) < tolerance && Math.Abs(p.SizeHeight - reference.SizeHeight) < tolerance)
                .ToList();

            // The horizontal list gets the candidates whose bottom edge lies within the tolerance
            // of the reference's bottom, ordered by LeftX from left to right.
            foreach (Corel.Interop.VGCore.Shape shape in candidates
                .Where(p => Math.Abs(p.BottomY - reference.BottomY) < tolerance)
                .OrderBy(p => p.LeftX))
            {
                horizontal.Items.Add(ToObralorShapeItem(shape));
            }

            // The vertical list gets the candidates with the reference's left edge, ordered by
            // ascending BottomY. A shape that meets both tests, the reference for one, appears in
            // both lists.
            foreach (Corel.Interop.VGCore.Shape shape in candidates
                .Where(p => Math.Abs(p.LeftX - reference.LeftX) < tolerance)
                .OrderBy(p => p.BottomY))
            {
                vertical.Items.Add(ToObralorShapeItem(shape));
            }
        }

        /// <summary>
        /// A NaN width keeps the default stretching layout. Only an explicit width fixes the size
        /// and pins the box to the left instead of centring it.
        /// </summary>
        private static TextBox ObralorBox(string text, bool readOnly = false, double width = double.NaN)
        {
            TextBox box = new TextBox
            {
                Text = text,
                Height = 28,
                FontSize = 12.5,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(2),
                VerticalContentAlignment = VerticalAlignment.Center,
                IsReadOnly = readOnly,
                Background = readOnly ? Brushes.WhiteSmoke : Brushes.White
            };
            if (!double.IsNaN(width))
            {
                box.Width = width;
                box.HorizontalAlignment = HorizontalAlignment.Left;
            }
            return box;
        }

        private static ComboBox ObralorCombo(IEnumerable<object> items, string selected, bool editable)
        {
            ComboBox combo = new ComboBox
            {
                Height = 28,
                FontSize = 12.5,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(2),
                IsEditable = editable,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            foreach (object item in items)
            {
                combo.Items.Add(item);
            }
            // Text is set first so an editable combo shows the value even when no item matches.
            // The loop then selects the first item whose string form equals it ignoring case, so
            // "mm" selects "MM". With no match, SelectedIndex stays at -1.
            combo.Text = selected;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (string.Equals(Convert.ToString(combo.Items[i]), selected, StringComparison.CurrentCultureIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
            return combo;
        }

        private static TextBlock ObralorCaption(string text, double fontSize = 12.5)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// Column 0 holds captions at a fixed width, column 1 takes the remaining space for fields,
        /// and column 2 sizes to any suffix. ObralorRow places elements by these column indices.
        /// </summary>
        private static Grid ObralorRows(double captionWidth)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(captionWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            return grid;
        }

        private static int ObralorRow(Grid grid, string caption, UIElement field, string suffix = null)
        {
            // The new row's index is the current row count, so rows follow call order. The
            // returned index lets the caller put more elements in the same row.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (caption != null)
            {
                TextBlock captionElement = ObralorCaption(caption);
                Grid.SetRow(captionElement, row);
                Grid.SetColumn(captionElement, 0);
                grid.Children.Add(captionElement);
            }
            if (field != null)
            {
                Grid.SetRow(field, row);
                // Without a caption the field starts in column 0 and spans the caption and field
                // columns.
                Grid.SetColumn(field, caption != null ? 1 : 0);
                if (caption == null)
                {
                    Grid.SetColumnSpan(field, 2);
                }
                grid.Children.Add(field);
            }
            if (suffix != null)
            {
                TextBlock suffixElement = ObralorCaption(suffix);
                Grid.SetRow(suffixElement, row);
                Grid.SetColumn(suffixElement, 2);
                grid.Children.Add(suffixElement);
            }
            return row;
        }

        private static GroupBox ObralorGroup(string title, UIElement content)
        {
            return new GroupBox
            {
                Header = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 12.5 },
                Content = content,
                Margin = new Thickness(2, 2, 2, 6),
                Padding = new Thickness(6, 4, 6, 4),
                BorderBrush = Brushes.Silver
            };
        }

        private static Border ObralorFrame(UIElement content, string header = null)
        {
            // With a header the content sits in a grey-bordered GroupBox whose outer Border only
            // adds margin. Without one the Border draws its own 1-pixel grey frame on white.
            if (header != null)
            {
                GroupBox group = new GroupBox
                {
                    Header = header,
                    Content = content,
                    FontSize = 12,
                    Padding = new Thickness(2),
                    BorderBrush = Brushes.Gray
                };
                return new Border { Child = group, Margin = new Thickness(3) };
            }
            return new Border
            {
                Child = content,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Margin = new Thickness(3),
                Background = Brushes.White
            };
        }

        private static DockPanel ObralorListWithArrows(ListBox list)
        {
            DockPanel dock = new DockPanel();
            StackPanel arrows = new StackPanel { Width = 26 };
            // A direction of -1 makes the "^" button and 1 makes the "v" button, and each click
            // handler passes its own direction to MoveObralorListItem.
            foreach (int direction in new[] { -1, 1 })
            {
                Button button = new Button
                {
                    Content = direction < 0 ? "^" : "v",
                    Width = 24,
                    Height = 24,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 0, 2),
                    FontSize = 12
                };
                button.Click += (s, e) => MoveObralorListItem(list, direction);
                arrows.Children.Add(button);
            }
            // The arrows are docked right and added before the list, so the list, as the last
            // child, fills the remaining space.
            DockPanel.SetDock(arrows, Dock.Right);
            dock.Children.Add(arrows);
            dock.Children.Add(list);
            return dock;
        }

        /// <summary>
        /// Makes a read-only, multi-line Consolas box that accepts returns and tabs, does not wrap
        /// lines, and shows scroll bars only when needed.
        /// </summary>
        private static TextBox ObralorCodeBox()
        {
            return new TextBox
            {
                AcceptsReturn = true,
                AcceptsTab = true,
                IsReadOnly = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Thickness(2),
                TextWrapping = TextWrapping.NoWrap
            };
        }
    }
}
