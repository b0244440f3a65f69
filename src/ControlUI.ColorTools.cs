/*
 * Provides two colour tools for the current Corel selection, built as modal WPF dialogs. The "add"
 * tool reads signed per-channel offsets and hands them to ApplyColorDelta for the fill, the
 * outline, or both. The "set" tool has separate absolute-colour inputs for fill and outline, turns
 * the checked ones into Corel colours, and passes them to ApplyColorSet. Both tools build their
 * inputs with CreateColorInputs, whose CMYK-then-RGB tab order is what the handlers rely on when
 * they test SelectedIndex.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using Window = System.Windows.Window;

namespace VallaBex.Addin
{
    // Renk ekleme ve renk ayarlama penceresi.
    public partial class ControlUI
    {
        // ==================================================================
        //  RENK ARAÇLARI
        // ==================================================================

        private void ToolAddColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This runs before any dialog is built; if the check throws, the outer catch
                // reports it and no window opens.
                EnsureSelection();
                // Signed inputs allow negative offsets: -100 to 100 for CMYK and -255 to 255 for
                // RGB.
                ColorInputFields fields = CreateColorInputs(true);
                CheckBox applyFill = new CheckBox { Content = "Dolguya uygula", IsChecked = true, Margin = new Thickness(0, 8, 0, 3) };
                CheckBox applyOutline = new CheckBox { Content = "Çizgiye uygula", IsChecked = true, Margin = new Thickness(0, 3, 0, 8) };
                StackPanel panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(new TextBlock { Text = "Pozitif değerler kanalı artırır, negatif değerler azaltır. Değerler sınırlar içinde tutulur. Degradelerde fark her renk durağına uygulanır; açı, konum ve geçiş biçimi korunur.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
                panel.Children.Add(fields.Tabs);
                panel.Children.Add(applyFill);
                panel.Children.Add(applyOutline);
                Button ok = new Button { Content = "Rengi Ekle", Height = 40, IsDefault = true, Margin = new Thickness(16, 8, 16, 16) };
                DockPanel root = new DockPanel();
                DockPanel.SetDock(ok, Dock.Bottom);
                root.Children.Add(ok);
                root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                Window dialog = new Window { Title = "Renk Ekle", Width = 440, Height = 450, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = root };
                ok.Click += delegate
                {
                    // Tab 0 is CMYK and tab 1 is RGB, as created by CreateColorInputs.
                    bool cmyk = fields.Tabs.SelectedIndex == 0;
                    int[] values;
                    // An invalid entry shows a warning and returns, leaving the dialog open so the
                    // user can correct it.
                    try { values = ReadColorValues(cmyk ? fields.Cmyk : fields.Rgb, cmyk, true); }
                    catch (Exception dialogError) { CorelHost.Message(dialogError.Message, "Renk Ekle", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None); return; }
                    // At least one target must be checked; otherwise the dialog stays open with a
                    // prompt.
                    if (applyFill.IsChecked != true && applyOutline.IsChecked != true) { CorelHost.Message("Dolgu veya çizgi seçin.", "Renk Ekle", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); return; }
                    ApplyColorDelta(values, cmyk, applyFill.IsChecked == true, applyOutline.IsChecked == true);
                    // The dialog closes only after ApplyColorDelta returns normally.
                    dialog.DialogResult = true;
                };
                PrepareModernWindow(dialog, null);
                dialog.ShowDialog();
            }
            catch (Exception error) { CorelHost.Message(error.Message, "Renk Ekle", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None); }
        }

        private void ToolSetColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // As in the add tool, selection is checked up front and any failure is shown by
                // the outer catch.
                EnsureSelection();
                ColorInputFields fill = CreateColorInputs(false);
                // Fill and outline get independent input sets, so each can use CMYK or RGB
                // regardless of the other.
                ColorInputFields outline = CreateColorInputs(false);
                CheckBox applyFill = new CheckBox { Content = "Dolgu rengini ayarla", IsChecked = true, Margin = new Thickness(0, 0, 0, 5) };
                CheckBox applyOutline = new CheckBox { Content = "Çizgi rengini ayarla", IsChecked = false, Margin = new Thickness(0, 0, 0, 5) };
                StackPanel panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(applyFill); panel.Children.Add(fill.Tabs);
                panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
                panel.Children.Add(applyOutline); panel.Children.Add(outline.Tabs);
                Button ok = new Button { Content = "Rengi Ayarla", Height = 40, IsDefault = true, Margin = new Thickness(16, 8, 16, 16) };
                DockPanel root = new DockPanel();
                DockPanel.SetDock(ok, Dock.Bottom);
                root.Children.Add(ok);
                root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                Window dialog = new Window { Title = "Renk Ayarla", Width = 470, Height = 650, MinHeight = 560, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = root };
                ok.Click += delegate
                {
                    if (applyFill.IsChecked != true && applyOutline.IsChecked != true) { CorelHost.Message("Dolgu veya çizgi seçin.", "Renk Ayarla", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); return; }
                    try
                    {
                        // For an unchecked side, the colour is null and its inputs are never read,
                        // so invalid text in a disabled section does not block the apply.
                        Corel.Interop.VGCore.Color fillColor = applyFill.IsChecked == true ? CreateColor(ReadColorValues(fill.Tabs.SelectedIndex == 0 ? fill.Cmyk : fill.Rgb, fill.Tabs.SelectedIndex == 0, false), fill.Tabs.SelectedIndex == 0) : null;
                        Corel.Interop.VGCore.Color outlineColor = applyOutline.IsChecked == true ? CreateColor(ReadColorValues(outline.Tabs.SelectedIndex == 0 ? outline.Cmyk : outline.Rgb, outline.Tabs.SelectedIndex == 0, false), outline.Tabs.SelectedIndex == 0) : null;
                        // ApplyColorSet receives null for whichever side the user left unchecked;
                        // any exception keeps the dialog open and is shown as a warning.
                        ApplyColorSet(fillColor, outlineColor);
                        dialog.DialogResult = true;
                    }
                    catch (Exception dialogError) { CorelHost.Message(dialogError.Message, "Renk Ayarla", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None); }
                };
                PrepareModernWindow(dialog, null);
                dialog.ShowDialog();
            }
            catch (Exception error) { CorelHost.Message(error.Message, "Renk Ayarla", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None); }
        }

        /// <summary>
        /// The signed flag chooses between offset ranges and absolute ranges, setting both the
        /// field limits and the range hint shown in each grid.
        /// </summary>
        private ColorInputFields CreateColorInputs(bool signed)
        {
            // This creates four CMYK boxes and three RGB boxes, matched in order to the C, M, Y, K
            // and R, G, B labels below.
            ColorInputFields fields = new ColorInputFields { Cmyk = CreateNumericFields(4), Rgb = CreateNumericFields(3), Tabs = new TabControl { MinHeight = 160 } };
            foreach (TextBox box in fields.Cmyk) ConfigureColorNumberField(box, 100, signed);
            foreach (TextBox box in fields.Rgb) ConfigureColorNumberField(box, 255, signed);
            // CMYK is added first so that it becomes tab index 0; both click handlers rely on this
            // order.
            fields.Tabs.Items.Add(new TabItem { Header = "CMYK", Content = CreateColorGrid(new[] { "C", "M", "Y", "K" }, fields.Cmyk, signed ? "-100 – 100" : "0 – 100") });
            fields.Tabs.Items.Add(new TabItem { Header = "RGB", Content = CreateColorGrid(new[] { "R", "G", "B" }, fields.Rgb, signed ? "-255 – 255" : "0 – 255") });
            return fields;
        }
    }
}
