using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Corel.Interop.VGCore;
using Window = System.Windows.Window;
using Grid = System.Windows.Controls.Grid;

namespace VallaBex.Addin
{
    // Baskı birleştirme ayarlar penceresi.
    public partial class ControlUI
    {
        /// <summary>
        /// Measures every selected source page before the window opens, then builds the step-size
        /// and quantity grid. The window stays open until creation succeeds or the user cancels.
        /// </summary>
        private void ShowBaskiNestSettingsDialog(List<BaskiNestPickerRow> selected)
        {
            var states = new List<BaskiNestRowState>();
            foreach (BaskiNestPickerRow row in selected)
            {
                var state = new BaskiNestRowState { Source = row };
                ShapeRange detected;
                double detectedWidth, detectedHeight;
                // The detected range is kept as the content that is later copied into the output
                // sheets.
                BaskiNestDetectSize(row.Document, row.Page, out detected, out detectedWidth, out detectedHeight);
                state.Content = detected;
                state.DetectedWidthMm = detectedWidth;
                state.DetectedHeightMm = detectedHeight;
                states.Add(state);
            }

            Func<double, string> fmt = FormatMm;

            // Tasarım satırları: kaynak, tespit edilen ölçü, düzenlenebilir adım ölçüsü ve adet.
            var grid = new Grid { Margin = new Thickness(8, 4, 8, 4) };
            var headers = new[] { "Tasarım", "Tespit Edilen Ölçü", "Adım Genişlik (mm)", "Adım Yükseklik (mm)", "Adet" };
            // Column widths follow the order of the headers array; the two arrays must keep the
            // same length.
            foreach (var width in new[] { 200.0, 150.0, 110.0, 110.0, 70.0 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            for (var c = 0; c < headers.Length; c++)
            {
                var th = new TextBlock { Text = headers[c], FontWeight = FontWeights.SemiBold, FontSize = 11.5, Margin = new Thickness(4, 2, 4, 2) };
                Grid.SetRow(th, 0); Grid.SetColumn(th, c);
                grid.Children.Add(th);
            }
            for (var r = 0; r < states.Count; r++)
            {
                BaskiNestRowState state = states[r];
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
                // Row 0 holds the headers, so design r sits in grid row r + 1.
                var rr = r + 1;
                var name = new TextBlock
                {
                    Text = state.Source.Label,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = state.Source.Label
                };
                Grid.SetRow(name, rr); Grid.SetColumn(name, 0);
                grid.Children.Add(name);
                var detectedText = fmt(state.DetectedWidthMm) + " x " + fmt(state.DetectedHeightMm) + " mm";
                var detectedBox = new TextBlock { Text = detectedText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4), FontSize = 12 };
                Grid.SetRow(detectedBox, rr); Grid.SetColumn(detectedBox, 1);
                grid.Children.Add(detectedBox);
                // Step boxes start at the detected size. The user may reduce them, e.g. to leave
                // out bleed, and the layout uses these values, not the detected ones.
                state.StepWidthBox = ObralorBox(fmt(state.DetectedWidthMm), false);
                state.StepWidthBox.Margin = new Thickness(4);
                Grid.SetRow(state.StepWidthBox, rr); Grid.SetColumn(state.StepWidthBox, 2);
                grid.Children.Add(state.StepWidthBox);
                state.StepHeightBox = ObralorBox(fmt(state.DetectedHeightMm), false);
                state.StepHeightBox.Margin = new Thickness(4);
                Grid.SetRow(state.StepHeightBox, rr); Grid.SetColumn(state.StepHeightBox, 3);
                grid.Children.Add(state.StepHeightBox);
                // Quantity defaults to 1 for every design.
                state.QuantityBox = ObralorBox("1", false);
                state.QuantityBox.Margin = new Thickness(4);
                Grid.SetRow(state.QuantityBox, rr); Grid.SetColumn(state.QuantityBox, 4);
                grid.Children.Add(state.QuantityBox);
            }

            var gridScroll = new ScrollViewer
            {
                Content = grid,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 320
            };

            var defaultsPath = System.IO.Path.Combine(_dataDirectory, "baskinest-defaults.json");
            var defaults = new BaskiNestDialogState { owner = this, baskiNestDefaultsPath = defaultsPath };
            // Sheet width falls back to 980 when no saved default exists. Height falls back to
            // empty, which means no length limit.
            var sheetWidthBox = DialogTextBox(defaults.GetDefault("SheetWidth", "980"));
            var sheetHeightBox = DialogTextBox(defaults.GetDefault("SheetHeight", ""));
            // The gap always starts at 0 and is not read from the defaults file.
            var gapBox = DialogTextBox("0");
            sheetWidthBox.ToolTip = sheetHeightBox.ToolTip = "Varsayılan değeri değiştirmek için çift tıklayın.";
            var form = CreateFormGrid(3);
            AddDialogRow(form, 0, "Baskı Alanı Genişliği (mm)", sheetWidthBox);
            AddDialogRow(form, 1, "Azami Uzunluk (mm, boşsa sınırsız)", sheetHeightBox);
            AddDialogRow(form, 2, "Tasarımlar Arası Boşluk (mm)", gapBox);

            var status = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, FontSize = 12, Margin = new Thickness(12, 0, 12, 4), TextWrapping = TextWrapping.Wrap };
            var create = LabelFormButton("Oluştur", 40);
            create.IsDefault = true;
            var cancel = LabelFormButton("İptal", 38);
            cancel.IsCancel = true;

            var buttonRow = new UniformGrid { Columns = 2, Margin = new Thickness(14, 4, 14, 10) };
            // Cancel is added first, so it sits on the left and Oluştur on the right.
            buttonRow.Children.Add(cancel);
            buttonRow.Children.Add(create);

            var content = new DockPanel { Margin = new Thickness(4) };
            var hint = new TextBlock
            {
                Text = "Ölçüleri gerekirse düzeltin (bleed/çizgi kalınlığı payını çıkarın) ve adet girin:",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(14, 12, 14, 4),
                TextWrapping = TextWrapping.Wrap
            };
            DockPanel.SetDock(hint, Dock.Top);
            content.Children.Add(hint);
            DockPanel.SetDock(gridScroll, Dock.Top);
            content.Children.Add(gridScroll);

            var settingsGroup = ObralorGroup("Baskı Ayarları", form);
            DockPanel.SetDock(settingsGroup, Dock.Top);
            content.Children.Add(settingsGroup);

            // Bottom-docked children stack in the order they are added: buttons at the very
            // bottom, the status text above them.
            DockPanel.SetDock(buttonRow, Dock.Bottom);
            content.Children.Add(buttonRow);
            DockPanel.SetDock(status, Dock.Bottom);
            content.Children.Add(status);

            var progressBar = new ProgressBar { IsIndeterminate = true, Width = 340, Height = 18, Margin = new Thickness(0, 0, 0, 10) };
            var progressText = new TextBlock { Text = "Hazırlanıyor…", FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
            var progressPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            progressPanel.Children.Add(progressBar);
            progressPanel.Children.Add(progressText);
            // The overlay shares the shell cell with the form and is added after it, so it covers
            // the form while visible. Alpha 220 leaves the form faintly visible beneath.
            var progressOverlay = new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 255, 255, 255)), Child = progressPanel, Visibility = Visibility.Collapsed };

            var shell = new Grid();
            shell.Children.Add(content);
            shell.Children.Add(progressOverlay);

            var dialog = new Window
            {
                Title = "Baskı Sayfalarını Birleştir · Ayarlar",
                Width = 780,
                Height = Math.Min(760, Math.Max(560, System.Windows.SystemParameters.WorkArea.Height - 80)),
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = shell,
                Background = System.Windows.Media.Brushes.WhiteSmoke
            };

            // Çift tık, araç ipucunun dediği gibi varsayılanı düzenler ve baskinest-defaults.json'a yazar.
            defaults.dialog = dialog;
            defaults.sheetWidthBox = sheetWidthBox;
            defaults.sheetHeightBox = sheetHeightBox;
            sheetWidthBox.MouseDoubleClick += defaults.OnSheetWidthCaptionClicked;
            sheetHeightBox.MouseDoubleClick += defaults.OnSheetHeightCaptionClicked;
            create.Click += async delegate
            {
                // A sheetLimit of 0 means the length is unlimited.
                double sheetWidth, sheetLimit = 0, gap;
                try
                {
                    sheetWidth = ParsePositiveMm(sheetWidthBox.Text, "Baskı alanı genişliği");
                    // A blank height leaves sheetLimit at 0. Text that is filled in must be
                    // positive.
                    if (!string.IsNullOrWhiteSpace(sheetHeightBox.Text))
                        sheetLimit = ParsePositiveMm(sheetHeightBox.Text, "Baskı alanı maksimum uzunluk (boş bırakmak için silin)");
                    gap = ParseNonNegativeMm(gapBox.Text, "Tasarımlar arası boşluk");
                }
                catch (Exception err) { status.Text = err.Message; return; }

                // A source whose page index is beyond its document's page count, or whose lookup
                // throws, counts as stale, and creation stops before anything is built.
                if (states.Exists(s => { try { return s.Source.Page.Index > s.Source.Document.Pages.Count; } catch { return true; } }))
                {
                    status.Text = "Seçilen belge veya sayfa bu arada kapatıldı/yeniden düzenlendi; pencereyi kapatıp tekrar seçin.";
                    return;
                }

                try
                {
                    for (var index = 0; index < states.Count; index++)
                    {
                        BaskiNestRowState state = states[index];
                        double stepWidth, stepHeight, quantity;
                        // The conditions short-circuit, so the height is parsed only after the
                        // width is valid.
                        if (!TryDouble(state.StepWidthBox.Text, out stepWidth) || stepWidth <= 0
                            || !TryDouble(state.StepHeightBox.Text, out stepHeight) || stepHeight <= 0)
                            throw new InvalidOperationException(state.Source.Label + ": ölçütler sıfırdan büyük olmalı.");
                        // Width must always fit the sheet. Height is checked only when a length
                        // limit is set.
                        if (stepWidth > sheetWidth)
                            throw new InvalidOperationException(state.Source.Label + ": adım genişliği (" + fmt(stepWidth) + " mm) baskı alanını (" + fmt(sheetWidth) + " mm) aşıyor.");
                        if (sheetLimit > 0 && stepHeight > sheetLimit)
                            throw new InvalidOperationException(state.Source.Label + ": adım yüksekliği (" + fmt(stepHeight) + " mm) azami uzunluğu (" + fmt(sheetLimit) + " mm) aşıyor.");
                        // Quantity is parsed as a number and must be a positive whole value: 2.5
                        // and 0 are rejected, 3 becomes 3.
                        if (!TryDouble(state.QuantityBox.Text, out quantity) || quantity <= 0 || quantity != Math.Floor(quantity))
                            throw new InvalidOperationException(state.Source.Label + ": adet bir tamsayı olmalı.");
                        // Any invalid row throws before items are built, so one bad row stops the
                        // whole run.
                        state.FormWidth = stepWidth;
                        state.FormHeight = stepHeight;
                        state.Quantity = (int)quantity;
                    }

                    // Rows sharing a TypeKey become one item with their quantities summed. The
                    // first row's label, step size and content are used, e.g. quantities 3 and 2
                    // become one item of 5.
                    var itemByType = new Dictionary<int, BaskiNestItem>();
                    var items = new List<BaskiNestItem>();
                    foreach (BaskiNestRowState state in states)
                    {
                        BaskiNestItem existing;
                        if (itemByType.TryGetValue(state.Source.TypeKey, out existing))
                        {
                            existing.Quantity += state.Quantity;
                        }
                        else
                        {
                            // Tag, sayfa oluşturulurken kullanılacak içeriği taşır.
                            var item = new BaskiNestItem
                            {
                                Label = state.Source.Label,
                                Width = state.FormWidth,
                                Height = state.FormHeight,
                                Quantity = state.Quantity,
                                Tag = state
                            };
                            itemByType[state.Source.TypeKey] = item;
                            items.Add(item);
                        }
                    }

                    // Each design that cannot fit on one row asks for its orientation once per
                    // analysis context. Cancelling any prompt stops creation and clears the status
                    // text.
                    var orientationChosen = new Dictionary<BaskiNestItem, BaskiNestFitOption>();
                    foreach (BaskiNestFitContext context in BaskiNestPlacementEngine.Analyze(items, sheetWidth, gap, sheetLimit))
                        foreach (var wide in context.WideNoFit)
                        {
                            var chosen = AskBaskiNestOrientation(wide, sheetWidth, wide.NaturalOption, wide.RotatedOption);
                            if (chosen == null) { status.Text = ""; return; }
                            orientationChosen[wide] = chosen;
                        }

                    var pages = BaskiNestPlacementEngine.FitOrientations(items, sheetWidth, gap, sheetLimit, orientationChosen);

                    // No pages means no design could be placed with these sheet limits.
                    if (pages.Count == 0)
                    {
                        status.Text = "Hiçbir tasarım sayfaya sığmadı (baskı alanı genişliği veya azami uzunluk çok küçük olabilir).";
                        return;
                    }

                    status.Text = "";
                    // Both buttons are disabled while the build runs, so a second click cannot
                    // start another build or close the window halfway through.
                    create.IsEnabled = cancel.IsEnabled = false;
                    progressOverlay.Visibility = Visibility.Visible;
                    progressText.Text = pages.Count == 1
                        ? "Tasarımlar dizilip Corel'e gönderiliyor…"
                        : "Dizim " + pages.Count + " sayfaya bölündü, Corel'e gönderiliyor…";
                    // Corel'e geçmeden önce pencere çizilebilsin diye bir tur ara ver.
                    await System.Threading.Tasks.Task.Yield();

                    // After the yield the build continues on the UI thread. Only success reaches
                    // DialogResult, which closes the window.
                    BuildBaskiNestOutput(pages, delegate(string message) { progressText.Text = message; });
                    dialog.DialogResult = true;
                }
                catch (Exception err)
                {
                    // On failure the form is restored so the user can correct the values and try
                    // again.
                    progressOverlay.Visibility = Visibility.Collapsed;
                    create.IsEnabled = cancel.IsEnabled = true;
                    status.Text = "Baskı sayfaları dizilemedi: " + err.Message;
                }
            };

            PrepareModernWindow(dialog, null);
            dialog.ShowDialog();
        }
    }
}
