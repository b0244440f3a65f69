/*
 * Builds the print-merge output in CorelDRAW from pages that have already been laid out, and
 * provides the small parsing and dialog helpers that layout uses. BuildBaskiNestOutput creates a
 * new millimetre document with one page per BaskiNestPage. On each page, every item's source
 * shapes are brought in once through CopyAndPasteWithRetry and then duplicated to each placement.
 * AskBaskiNestOrientation is a modal chooser that returns either the natural option, the rotated
 * option, or null when the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using Window = System.Windows.Window;
using Page = Corel.Interop.VGCore.Page;

namespace VallaBex.Addin
{
    // Baskı birleştirme hattı: Corel kopyala/yapıştır ve sayfa oluşturma.
    public partial class ControlUI
    {
        // ==================================================================
        //  BASKI SAYFASI BİRLEŞTİRME
        // ==================================================================

        private static double ParsePositiveMm(string text, string label)
        {
            // The value is rejected if it does not parse or if it is not strictly positive: "0"
            // throws, while "12,5" or "12.5" (depending on TryDouble's culture) gives 12.5.
            double value;
            if (!TryDouble(text, out value) || value <= 0)
                throw new InvalidOperationException(label + " sıfırdan büyük bir ölçü olmalı.");
            return value;
        }

        /// <summary>
        /// Same as ParsePositiveMm, except zero is allowed, so it suits margins and gaps where 0 mm
        /// is valid and only negatives are rejected.
        /// </summary>
        private static double ParseNonNegativeMm(string text, string label)
        {
            double value;
            if (!TryDouble(text, out value) || value < 0)
                throw new InvalidOperationException(label + " negatif olamaz.");
            return value;
        }

        /// <summary>
        /// Shared plain button style; the 14-unit horizontal padding keeps short labels such as
        /// "İptal" from looking cramped.
        /// </summary>
        private static Button LabelFormButton(string text, double height)
        {
            return new Button { Content = text, Height = height, Margin = new Thickness(4), Padding = new Thickness(14, 0, 14, 0), FontSize = 13 };
        }

        /// <summary>
        /// Up to three decimals, with trailing zeros dropped and the current culture's separator:
        /// 210 gives "210" and 12.3456 gives "12.346".
        /// </summary>
        private static string FormatMm(double value)
        {
            return value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        }

        // Bir tasarımın adedi tek satıra sığmadığında dizilim yönünü kullanıcıya sorar.
        private BaskiNestFitOption AskBaskiNestOrientation(
            BaskiNestItem item, double sheetWidth, BaskiNestFitOption natural,
            BaskiNestFitOption rotated)
        {
            // The message shows the overflow that triggered the question, for example 6 pieces of
            // 50 mm need 300 mm against a 280 mm print area.
            var message = new TextBlock
            {
                Text = "'" + item.Label + "' tasarımı (" + FormatMm(item.Width) + " x "
                    + FormatMm(item.Height) + " mm, " + item.Quantity + " adet) tek satıra sığmıyor ("
                    + FormatMm(item.Quantity * item.Width) + " mm > " + FormatMm(sheetWidth)
                    + " mm baskı alanı). Nasıl dizilsin?",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(16, 16, 16, 12),
                FontSize = 13
            };

            // Stays null unless an option button is clicked, so Cancel, Escape or closing the
            // window all return null to the caller.
            BaskiNestFitOption chosen = null;
            var options = new StackPanel { Margin = new Thickness(16, 0, 16, 12) };
            // The button handlers capture this variable, not its value; it is assigned before
            // ShowDialog, so it is set by the time any click can happen.
            Window dialog = null;

            Button MakeOption(string text)
            {
                return new Button
                {
                    Content = text,
                    Height = 56,
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(10),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    FontSize = 13
                };
            }

            var naturalButton = MakeOption("Yönü değiştirme — satırda " + natural.ColumnsPerRow
                + " adet, " + natural.Rows + " satır (" + FormatMm(natural.BlockWidth) + " x "
                + FormatMm(natural.BlockHeight) + " mm)");
            naturalButton.Click += delegate
            {
                chosen = natural;
                // Setting DialogResult on a modal WPF window closes it and makes ShowDialog
                // return.
                dialog.DialogResult = true;
            };
            options.Children.Add(naturalButton);

            // The rotated button appears only when a rotated layout was supplied, so the dialog
            // can offer a single choice plus Cancel.
            if (rotated != null)
            {
                var rotatedButton = MakeOption("90° döndür — satırda " + rotated.ColumnsPerRow
                    + " adet, " + rotated.Rows + " satır (" + FormatMm(rotated.BlockWidth) + " x "
                    + FormatMm(rotated.BlockHeight) + " mm)");
                rotatedButton.Click += delegate
                {
                    chosen = rotated;
                    dialog.DialogResult = true;
                };
                options.Children.Add(rotatedButton);
            }

            var cancel = LabelFormButton("İptal", 36);
            // IsCancel makes Escape and this button close the dialog without setting chosen.
            cancel.IsCancel = true;
            options.Children.Add(cancel);

            var root = new DockPanel();
            DockPanel.SetDock(message, Dock.Top);
            root.Children.Add(message);
            root.Children.Add(options);

            dialog = new Window
            {
                Title = "Sığdırma Seçimi",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = root,
                Background = System.Windows.Media.Brushes.WhiteSmoke
            };
            // PrepareModernWindow runs before ShowDialog so its styling is in place when the
            // window first appears.
            PrepareModernWindow(dialog, null);
            dialog.ShowDialog();
            return chosen;
        }

        // Pano üzerinden kopyala/yapıştır başarısız olursa artan bir gecikmeyle tekrar dener.
        private ShapeRange CopyAndPasteWithRetry(ShapeRange source, Layer targetLayer, int maxAttempts = 5)
        {
            Exception lastError = null;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Each attempt performs a fresh copy, because a failed paste may have left the
                    // clipboard empty or holding other content.
                    source.Copy();
                    // This short pause gives the clipboard time to settle between Copy and
                    // PasteEx.
                    System.Threading.Thread.Sleep(150);
                    ShapeRange pasted = targetLayer.PasteEx(_corelApplication.CreateStructPasteOptions());
                    // A paste counts as successful only if it returns exactly as many shapes as
                    // the source range.
                    if (pasted != null && pasted.Count == source.Count)
                        return pasted;
                    // A partial paste is deleted so that no stray shapes accumulate on the target
                    // layer across retries.
                    if (pasted != null) pasted.Delete();
                    lastError = new InvalidOperationException(
                        "Yapıştırılan parça sayısı (" + (pasted != null ? pasted.Count : 0) + ") kaynaktan (" + source.Count + ") farklı çıktı.");
                }
                catch (Exception error)
                {
                    lastError = error;
                }
                // The wait grows linearly: 250, 500, 750, 1000 and 1250 ms for five attempts. It
                // also applies after the last failure, just before the exception is thrown.
                System.Threading.Thread.Sleep(250 * attempt);
            }
            // The last recorded error is wrapped as the inner exception, so the final cause stays
            // visible.
            throw new InvalidOperationException("Pano üzerinden kopyalama " + maxAttempts + " denemede başarısız oldu: " + lastError.Message, lastError);
        }

        private void BuildBaskiNestOutput(List<BaskiNestPage> pages, Action<string> onProgress)
        {
            if (pages == null || pages.Count == 0) throw new InvalidOperationException("Dizilecek içerik yok.");

            // The unit is set first so that every size and position below is interpreted in
            // millimetres.
            Document doc = _corelApplication.CreateDocument();
            doc.Unit = cdrUnit.cdrMillimeter;

            var totalCopies = 0;
            for (var pi = 0; pi < pages.Count; pi++)
            {
                BaskiNestPage page = pages[pi];
                // A new document already has one page, so the first sheet resizes it; later sheets
                // are added and activated so that ActiveLayer points at them.
                if (pi == 0)
                {
                    doc.ActivePage.SetSize(page.Width, page.Height);
                }
                else
                {
                    Page newPage = doc.AddPagesEx(1, page.Width, page.Height);
                    newPage.Activate();
                }

                // This collects every shape placed on this sheet so they can be grouped together
                // at the end.
                var sheetContent = _corelApplication.CreateShapeRange();

                // Aynı tasarımın içeriği tek sefer kopyalanır; diğer kopyalar ondan çoğaltılır.
                foreach (IGrouping<BaskiNestItem, BaskiNestPlacement> group in page.Placements.GroupBy(p => p.Item))
                {
                    // Each item's Tag is expected to hold a BaskiNestRowState whose Content is the
                    // source shape range.
                    var rowState = (BaskiNestRowState)group.Key.Tag;
                    var copiesOfThis = group.Count();
                    if (onProgress != null)
                        onProgress("Sayfa " + (pi + 1) + "/" + pages.Count + " — " + group.Key.Label + " işleniyor (" + copiesOfThis + " kopya, kaynakta " + rowState.Content.Count + " şekil)…");
                    // Only one clipboard round-trip is made per item per page, because copying is
                    // the slow step. For example, 12 placements of one design cost one paste plus
                    // 11 duplicates.
                    ShapeRange imported = CopyAndPasteWithRetry(rowState.Content, doc.ActiveLayer, 5);
                    // Rotation is decided by the group's first placement and applied once, so
                    // every duplicate made from it inherits the same orientation.
                    if (group.First().Rotated) imported.Rotate(90);

                    var first = true;
                    foreach (BaskiNestPlacement placement in group)
                    {
                        // The pasted range serves as the first copy; each later one is an in-place
                        // duplicate that is then moved.
                        ShapeRange copy = first ? imported : imported.Duplicate(0, 0);
                        first = false;
                        // Placements give the lower-left corner, so positioning is done with LeftX
                        // and BottomY.
                        copy.LeftX = placement.X;
                        copy.BottomY = placement.Y;
                        sheetContent.AddRange(copy);
                        totalCopies++;
                    }
                }

                // This draws a frame the full size of the page, with no fill and a 0.4 mm 100%
                // black CMYK outline, to mark the sheet edge.
                Shape boundary = doc.ActiveLayer.CreateRectangle2(0, 0, page.Width, page.Height, 0, 0, 0, 0);
                boundary.Fill.ApplyNoFill();
                boundary.Outline.Width = 0.4;
                boundary.Outline.Color = _corelApplication.CreateCMYKColor(0, 0, 0, 100);
                sheetContent.Add(boundary);

                // The boundary is always present, so grouping happens only when at least one copy
                // was placed.
                if (sheetContent.Count > 1)
                    sheetContent.Group();
            }

            // Corel page indices start at 1; the first sheet is shown once the build finishes.
            doc.Pages[1].Activate();
            _corelApplication.Refresh();
            ToolsStatusText.Text = pages.Count + " sayfa, " + totalCopies + " kopya içeren birleştirme oluşturuldu. Kaydetmeyi unutmayın.";
        }
    }
}
