/*
 * Loads the order and invoice lines for the selected customer and customizable product, restores
 * or auto-picks a line, and turns the chosen line into local .cdr file names and the folders
 * searched for them. It also builds a PDF analysis window in code: the PDF is parsed in the
 * background, and the report drives suggestions and buttons that open the file in Corel as is,
 * through a normalized copy, or through a Ghostscript conversion, or install missing fonts. Two
 * fields tie the order-line code together: _orderLineLoadVersion drops results from loads that a
 * newer call has overtaken, and _updatingOrderLines stops the selection handler reacting while the
 * code itself fills the combo box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Microsoft.Win32;
using Corel.Interop.VGCore;
using CorelApplication = Corel.Interop.VGCore.Application;
using NetColor = System.Drawing.Color;

namespace VallaBex.Addin
{
    public partial class ControlUI : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Each call takes a new version number and checks it after every await, so only the latest
        /// call touches the UI. Example: the user picks product A (version 5), then product B
        /// (version 6) before A's lines arrive; when A's request finishes, 5 != 6 and it returns
        /// without replacing B's list. preselectLineKey lets a caller choose which line to
        /// reselect; forceRefresh is passed straight to the API client, and the refresh button sets
        /// it to true.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshOrderLinesAsync(bool forceRefresh = false, string preselectLineKey = null)
        {
            // Nothing can be shown until the panel exists, so the call does nothing if it is not
            // built yet.
            if (FileOrderLinePanel == null) return;
            int version = ++_orderLineLoadVersion;
            var customer = FileCustomerSelector.SelectedItem as BrisaRaCustomer;
            var product = FileProductList.SelectedItem as BrisaRaCustomerProduct;
            // A null product is passed here when no customer is selected, even if a product row is
            // selected.
            SyncOrderLinePerProductCheck(customer == null ? null : product);
            // The panel is used only when a customer is selected and the product is customizable;
            // otherwise the list is cleared and the panel hidden.
            if (customer == null || !IsCustomizable(product))
            {
                // The flag is set so that the SelectionChanged fired by clearing ItemsSource is
                // ignored; finally resets it even if the assignment throws.
                _updatingOrderLines = true;
                try
                {
                    FileOrderLineSelector.ItemsSource = null;
                    FileOrderLinePanel.Visibility = System.Windows.Visibility.Collapsed;
                }
                finally
                {
                    _updatingOrderLines = false;
                }
                UpdateFileSelectionText();
                return;
            }

            FileOrderLinePanel.Visibility = System.Windows.Visibility.Visible;
            // The key to restore is read before ItemsSource is replaced, because replacing it
            // loses the current selection. An explicit preselect key wins over the current
            // selection.
            string previousKey = preselectLineKey ?? (FileOrderLineSelector.SelectedItem as BrisaRaOrderLine)?.LineKey;
            try
            {
                FileOperationsStatusText.Text = "Sipariş satırları yükleniyor…";
                var lines = await _apiClient.GetCustomerProductOrderLinesAsync(customer.CustomerId, product.ProductId, forceRefresh);
                // A newer call may have started while the request ran; if so, this result is
                // discarded.
                if (version != _orderLineLoadVersion) return;
                // MarkOrderLinesWithLocalDesign runs off the UI thread. The status text below
                // counts lines whose HasLocalDesignFile is set.
                await System.Threading.Tasks.Task.Run(delegate
                {
                    MarkOrderLinesWithLocalDesign(customer, product, lines);
                });
                // The version is checked again because the background marking is a second await
                // point.
                if (version != _orderLineLoadVersion) return;
                _updatingOrderLines = true;
                try
                {
                    FileOrderLineSelector.ItemsSource = lines;
                    BrisaRaOrderLine chosen = null;
                    // Selection rule: first the line with the same LineKey as before; otherwise
                    // the only line when there is exactly one; otherwise nothing, which leaves
                    // saving at product level. Example: three lines and no previous key give no
                    // selection.
                    if (!string.IsNullOrEmpty(previousKey))
                    {
                        chosen = lines.FirstOrDefault(l => l.LineKey == previousKey);
                    }
                    if (chosen == null && lines.Count == 1)
                    {
                        chosen = lines[0];
                    }
                    FileOrderLineSelector.SelectedItem = chosen;
                }
                finally
                {
                    _updatingOrderLines = false;
                }
                UpdateFileSelectionText();
                UpdateOpenLocalButtonState();
                // Example: 4 lines, one of them with a local design, gives "4 sipariş satırı
                // bulundu, 1 tanesinin yerel tasarımı var."; with none marked, the sentence ends
                // after "bulundu".
                FileOperationsStatusText.Text = lines.Count == 0
                    ? "Bu üründe cariye ait sipariş/fatura satırı bulunamadı. Önce sipariş girin ya da ürün düzeyinde kaydedin."
                    : lines.Count + " sipariş satırı bulundu" + (lines.Count(l => l.HasLocalDesignFile) > 0 ? ", " + lines.Count(l => l.HasLocalDesignFile) + " tanesinin yerel tasarımı var." : ".");
            }
            catch (Exception ex)
            {
                // A failure from a load that has already been overtaken is dropped so it cannot
                // overwrite the status of the newer load.
                if (version != _orderLineLoadVersion) return;
                FileOperationsStatusText.Text = "Sipariş satırları alınamadı: " + ex.Message;
            }
        }
        private void FileOrderLineSelector_DropDownOpened(object sender, EventArgs e)
        {
            // The drop-down width is limited again each time the list opens.
            ConstrainDropDownWidth(FileOrderLineSelector);
        }

        private void FileOrderLineSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Programmatic changes made inside RefreshOrderLinesAsync are ignored here; that
            // method refreshes the text and button itself afterwards.
            if (_updatingOrderLines) return;
            UpdateFileSelectionText();
            UpdateOpenLocalButtonState();
        }

        /// <summary>
        /// This is an async void event handler, so any exception has to be caught here. The work
        /// before the try in RefreshOrderLinesAsync, such as the visibility and sync calls, is not
        /// covered by that method's own catch.
        /// </summary>
        private async void RefreshOrderLines_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                await RefreshOrderLinesAsync(forceRefresh: true);
            }
            catch (Exception ex)
            {
                FileOperationsStatusText.Text = "Sipariş satırları yenilenemedi: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds the header as "customer  •  code  name" and then adds the selected line's
        /// ShortText, or a product-level note when the product is customizable but no line is
        /// chosen. Null checks allow calls before the controls exist.
        /// </summary>
        private void UpdateFileSelectionText()
        {
            if (FileSelectionText == null) return;
            var customer = FileCustomerSelector?.SelectedItem as BrisaRaCustomer;
            var product = FileProductList?.SelectedItem as BrisaRaCustomerProduct;
            if (customer == null || product == null)
            {
                FileSelectionText.Text = "Müşteri ve ürün seçilmedi.";
                return;
            }
            string text = customer.Name + "  •  " + product.ProductCode + "  " + product.ProductName;
            BrisaRaOrderLine line = SelectedOrderLine;
            if (line != null)
            {
                text += "  •  " + line.ShortText;
            }
            else if (IsCustomizable(product))
            {
                text += "  •  (sipariş satırı seçilmedi — ürün düzeyinde kaydedilir)";
            }
            FileSelectionText.Text = text;
        }

        /// <summary>
        /// The stem is the cleaned voucher number, or, when that is blank, "FAT" for invoices and
        /// "SIP" otherwise followed by the eight-digit yyyyMMdd date; "-" and LineNo are then
        /// appended. Example: blank voucher, Kind "order", LineNo 3 gives "SIP-&lt;yyyyMMdd&gt;-3".
        /// FindExistingLocalOrderLineFile matches files on this stem.
        /// </summary>
        private static string OrderLineFileStem(BrisaRaOrderLine line)
        {
            string legacy = BaskiFileNameText(line.VoucherNo);
            if (string.IsNullOrWhiteSpace(legacy))
            {
                legacy = (line.Kind == "invoice" ? "FAT" : "SIP") + "-" + line.Date.ToString("yyyyMMdd");
            }
            return legacy + "-" + line.LineNo;
        }

        /// <summary>
        /// The file name is the stem, a space, and the cleaned short description cut to 24
        /// characters and trimmed; a blank description leaves just the stem. Example: a
        /// 30-character description keeps its first 24 characters. The space separator is what
        /// FindExistingLocalOrderLineFile looks for after the stem.
        /// </summary>
        private string OrderLineLocalDesignPath(BrisaRaCustomer customer, BrisaRaCustomerProduct product, BrisaRaOrderLine line)
        {
            string stem = OrderLineFileStem(line);
            string desc = BaskiFileNameText(line.ShortDescription);
            const int MaxAciklama = 24;
            if (desc.Length > MaxAciklama)
            {
                desc = desc.Substring(0, MaxAciklama).Trim();
            }
            string file = string.IsNullOrWhiteSpace(desc) ? stem : stem + " " + desc;
            return Path.Combine(ProductLocalDirectory(customer, product, false), file + ".cdr");
        }

        /// <summary>
        /// Candidate folders are checked in order, and the newest matching file in the first folder
        /// with any match is returned; later folders are not looked at. The filter keeps only names
        /// equal to the stem or continuing with a space, so stem "SIP-A-1" does not pick up
        /// "SIP-A-12 ...".
        /// </summary>
        private string FindExistingLocalOrderLineFile(BrisaRaCustomer customer, BrisaRaCustomerProduct product, BrisaRaOrderLine line)
        {
            if (line == null) return null;
            string stem = OrderLineFileStem(line);
            foreach (string dir in CandidateProductDirectories(customer, product))
            {
                if (!Directory.Exists(dir)) continue;
                string found = Directory.GetFiles(dir, stem + "*.cdr")
                    .Where(f =>
                    {
                        string name = Path.GetFileNameWithoutExtension(f);
                        return name.Length == stem.Length || name[stem.Length] == ' ';
                    })
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Current folder first, then folders saved by older versions (customer/product ids).</summary>
        private IEnumerable<string> CandidateProductDirectories(BrisaRaCustomer customer, BrisaRaCustomerProduct product)
        {
            // The set is case-insensitive, like Windows paths, so a folder that both schemes
            // produce is yielded only once. Because this is an iterator, the folders are computed
            // only as the caller enumerates them, and the caller stops at the first match.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The current folder is yielded even if it does not exist; callers check
            // Directory.Exists.
            string preferred = ProductLocalDirectory(customer, product, false);
            if (seen.Add(preferred)) yield return preferred;

            string root = _apiSettings?.LocalDesignRoot;
            // With no configured root, or a root that is missing, only the current folder is
            // offered.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) yield break;
            string company = ResolveExistingCompanyDirectory(root);
            if (company == null) yield break;

            // Four combinations are tried in order: new customer with new product, new with old
            // id-based product, old customer with new product, then old with old. Ids are
            // formatted with "N".
            string custNew = Path.Combine(company, CustomerLocalFolderName(customer));
            string custOld = Path.Combine(company, customer.CustomerId.ToString("N"));
            string prodNew = ProductLocalFolderName(product);
            string prodOld = product.ProductId.ToString("N");
            foreach (string cust in new[] { custNew, custOld })
            {
                foreach (string prod in new[] { prodNew, prodOld })
                {
                    string dir = Path.Combine(cust, prod);
                    if (seen.Add(dir)) yield return dir;
                }
            }
        }

        /// <summary>
        /// Shows a Yes/No question whose default is No; only an explicit Yes returns true.
        /// </summary>
        private static bool ConfirmSaveWithoutOrderLine(BrisaRaCustomerProduct product)
        {
            var answer = CorelHost.Message("\"" + product.ProductName + "\" özelleştirilebilir bir ürün: her sipariş satırı ayrı bir tasarım olabilir." +
                "\n\nSipariş satırı seçmeden kaydederseniz dosya ürün düzeyinde tutulur ve bu üründeki başka tasarımlarla karışabilir." +
                "\n\nYine de ürün düzeyinde kaydedilsin mi?",
                "Sipariş satırı seçilmedi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No);
            return answer == System.Windows.MessageBoxResult.Yes;
        }

        /// <summary>
        /// PDF karantinası: sorunlu PDF'leri teşhis etmek, Ghostscript ile kurtarıp açmak.
        /// </summary>
        static string PdfWorkDirectory
        {
            // The folder is created on every read; CreateDirectory does nothing when it already
            // exists. All working copies share this temp folder, so a later output with the same
            // name replaces an earlier one.
            get
            {
                string dir = Path.Combine(Path.GetTempPath(), "VallaBex", "PdfSafe");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Lets the user pick a PDF, then reads and analyzes the whole file on a background thread.
        /// A parse failure is stored in error instead of thrown, so the report window still opens
        /// and shows it. The outer catch covers the dialog and the window.
        /// </summary>
        private async void ToolPdfSafeOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Analiz edilecek PDF'i seçin",
                    Filter = "PDF dosyaları (*.pdf)|*.pdf|Tüm dosyalar|*.*"
                };
                if (dialog.ShowDialog() != true) return;
                string path = dialog.FileName;

                ToolsStatusText.Text = "PDF çözümleniyor…";
                PdfReport report = null;
                string error = null;
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        report = PdfAnalyzer.Analyze(PdfDocument.Open(File.ReadAllBytes(path)));
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                });

                ToolsStatusText.Text = report != null
                    ? "PDF çözümlendi: " + Path.GetFileName(path)
                    : "PDF çözümlenemedi: " + error;
                ShowPdfReportWindow(path, report, error);
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "PDF Analiz", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Passes the name to PdfAnalyzer.FontFamilyGuess; InstallMissingPdfFonts uses it to map a
        /// PDF font name to a family.
        /// </summary>
        internal static string PdfFontFamilyGuess(string name)
        {
            return PdfAnalyzer.FontFamilyGuess(name);
        }

        /// <summary>
        /// Builds the modal report window in code. Ghostscript is looked up once here, and that
        /// result decides the hints and which buttons are enabled for the life of the window. A
        /// null report shows only the error and a single suggestion.
        /// </summary>
        private void ShowPdfReportWindow(string path, PdfReport report, string error)
        {
            var gs = GhostscriptConverter.FindExecutable();
            var body = new StackPanel { Margin = new System.Windows.Thickness(18) };
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Path.GetFileName(path),
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });

            var suggestions = new List<string>();
            if (report == null)
            {
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Dosya yapısı okunamadı: " + error,
                    Foreground = System.Windows.Media.Brushes.Firebrick,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 8, 0, 8)
                });
                suggestions.Add(gs != null
                    ? "Ghostscript bozuk dosyaları çoğu zaman yine de okur: \"Yazıları eğriye çevirerek aç\" seçeneğini deneyin."
                    : "Dosya çok bozuk. Ghostscript (ghostscript.com) kurulursa onunla kurtarma denenebilir.");
            }
            else
            {
                long length = 0;
                // If the size cannot be read, 0 KB is shown. Integer division rounds down:
                // 1,500,000 bytes shows as 1464 KB.
                try { length = new FileInfo(path).Length; } catch { }
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "PDF " + report.Version + "  •  " + report.PageCount + " sayfa  •  " + (length / 1024) + " KB" +
                        (string.IsNullOrWhiteSpace(report.Producer) ? "" : "  •  Üretici: " + report.Producer.Trim()),
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    Margin = new System.Windows.Thickness(0, 2, 0, 8),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
                int embedded = report.Fonts.Count(f => f.Embedded);
                int missing = report.Fonts.Count(f => f.Missing);
                int type3 = report.Fonts.Count(f => f.Type3);
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Yazı tipleri: " + report.Fonts.Count + " (gömülü " + embedded + ", eksik " + missing + ", Type 3 " + type3 + ")" +
                        "   •   Görsel: " + report.Images +
                        "   •   Yumuşak maske: " + report.SoftMasks +
                        "   •   Opaklık: " + report.OpacityStates +
                        "   •   Saydamlık grubu: " + report.TransparencyGroups +
                        (report.BlendModes.Count > 0 ? "   •   Karışım: " + string.Join(", ", report.BlendModes) : ""),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 0, 0, 10)
                });
                body.Children.Add(new System.Windows.Controls.TextBlock { Text = "Bulgular", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 4) });
                foreach (var issue in report.Issues)
                {
                    var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
                    // "Hata" is shown red, "Uyarı" orange, and any other severity blue.
                    System.Windows.Media.Brush brush = issue.Severity == "Hata" ? System.Windows.Media.Brushes.Firebrick
                        : issue.Severity == "Uyarı" ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.SteelBlue;
                    row.Children.Add(new System.Windows.Controls.TextBlock { Text = "●  ", Foreground = brush, VerticalAlignment = System.Windows.VerticalAlignment.Top });
                    row.Children.Add(new System.Windows.Controls.TextBlock { Text = issue.Message, TextWrapping = System.Windows.TextWrapping.Wrap, Width = 560 });
                    body.Children.Add(row);
                }
                // Suggestions add up from the report flags; the fallback at the end appears only
                // when no flag added one.
                if (report.NeedsRepair) suggestions.Add("Önce \"Onar ve aç\" (yapı/sayfa ağacı onarılır).");
                if (report.SuggestCurves || report.MissingFonts.Count > 0) suggestions.Add("Yazılar bozuk görünüyorsa \"Yazıları eğriye çevirerek aç\" (ya da eksik fontları kurup \"Olduğu gibi aç\").");
                if (report.SuggestFlatten) suggestions.Add("Lens/gölge/saydamlık bozuksa \"Eğriye çevir + düzleştir\".");
                if (suggestions.Count == 0) suggestions.Add("Riskli özellik bulunamadı: \"Olduğu gibi aç\" ile deneyin; olmazsa \"Onar ve aç\".");
            }

            body.Children.Add(new System.Windows.Controls.TextBlock { Text = "Önerilen", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 12, 0, 4) });
            foreach (var suggestion in suggestions)
            {
                body.Children.Add(new System.Windows.Controls.TextBlock { Text = "→ " + suggestion, TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkGreen, Margin = new System.Windows.Thickness(0, 1, 0, 1), MaxWidth = 590 });
            }

            var status = new System.Windows.Controls.TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 12, 0, 0),
                MaxWidth = 590,
                Foreground = System.Windows.Media.Brushes.DimGray
            };

            var buttons = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 14, 0, 0) };
            // Buttons go into the WrapPanel in creation order. Close is added last outside this
            // helper, so it has a fixed width and no tooltip, and IsCancel lets Esc close the
            // window.
            Func<string, string, System.Windows.Controls.Button> makeButton = (text, tip) =>
            {
                var b = new System.Windows.Controls.Button { Content = text, ToolTip = tip, Height = 38, Margin = new System.Windows.Thickness(0, 0, 8, 8), Padding = new System.Windows.Thickness(14, 0, 14, 0) };
                buttons.Children.Add(b);
                return b;
            };
            var openPlain = makeButton("Olduğu gibi aç", "Dosyayı Corel'in kendi içe aktarmasıyla açar.");
            var openRepaired = makeButton("Onar ve aç", "Xref ve nesne akışlarını yeniden yazarak onarılmış bir kopya üretir ve açar (içerik değişmez).");
            var openCurves = makeButton("Yazıları eğriye çevirerek aç", gs == null ? "Ghostscript kurulu değil." : "Ghostscript ile yazılar eğriye çevrilir (metin düzenlenemez, görünüm sabit).");
            var flatten = makeButton("Eğriye çevir + düzleştir", gs == null ? "Ghostscript kurulu değil." : "Yazılar eğriye çevrilir; saydamlık, gölge ve karışım modları düzleştirilir.");
            var installFonts = makeButton("Eksik fontları kur", "Gömülü olmayan fontları Google Fonts'tan indirip kurar (Corel yeniden başlatılabilir).");
            var close = new System.Windows.Controls.Button { Content = "Kapat", Height = 38, Width = 90, IsCancel = true, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            buttons.Children.Add(close);

            // Repair needs a parsed, unencrypted report; the two conversion buttons need
            // Ghostscript; installing fonts needs at least one missing font.
            openRepaired.IsEnabled = report != null && !report.Encrypted;
            openCurves.IsEnabled = flatten.IsEnabled = gs != null;
            installFonts.IsEnabled = report != null && report.MissingFonts.Count > 0;
            if (gs == null)
            {
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Not: Yazıları eğriye çevirme Ghostscript ister (ücretsiz, 64 bit: ghostscript.com). Kurulduğunda bu seçenekler otomatik etkinleşir.",
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    FontSize = 12,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 8, 0, 0),
                    MaxWidth = 590
                });
            }
            body.Children.Add(buttons);
            body.Children.Add(status);

            var window = new System.Windows.Window
            {
                Title = "PDF Analiz / Güvenli Aç",
                Width = 680,
                Height = 640,
                MinHeight = 420,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                Content = new System.Windows.Controls.ScrollViewer { Content = body, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }
            };

            // While work runs, every button except Close is disabled. Afterwards the same rules as
            // above are applied again, with "Olduğu gibi aç" always enabled, so these two places
            // must be changed together.
            Action<bool> busy = on =>
            {
                foreach (var child in buttons.Children)
                {
                    if (child is System.Windows.Controls.Button button && button != close)
                        button.IsEnabled = !on && (button == openPlain || (button == openRepaired ? (report != null && !report.Encrypted) : button == installFonts ? (report != null && report.MissingFonts.Count > 0) : (gs != null)));
                }
            };
            // The delegate is declared first and assigned after, so its body can call itself for
            // the repair-to-curves fallback.
            Func<string, string, System.Threading.Tasks.Task<bool>> produce = null;
            produce = async (suffix, kind) =>
            {
                // The output goes in the work folder as the source name plus a suffix; for
                // example, "poster.pdf" repaired becomes "poster-onarilmis.pdf", replacing any
                // earlier copy.
                string target = Path.Combine(PdfWorkDirectory, Path.GetFileNameWithoutExtension(path) + suffix + ".pdf");
                busy(true);
                status.Text = "Hazırlanıyor… (büyük dosyalarda bir süre alabilir)";
                try
                {
                    string repairNote = "";
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        byte[] bytes = File.ReadAllBytes(path);
                        // Repair only rewrites the file with PdfWriter.Normalize; Ghostscript is
                        // not used.
                        if (kind == "repair")
                        {
                            string note;
                            File.WriteAllBytes(target, PdfWriter.Normalize(PdfDocument.Open(bytes), out note));
                            repairNote = note;
                            return;
                        }
                        string source = path;
                        // When the analysis flagged a needed repair and the file is not encrypted,
                        // a normalized intermediate copy is written first, and Ghostscript reads
                        // that copy instead of the original.
                        if (report != null && report.NeedsRepair && !report.Encrypted)
                        {
                            // Dönüştürme de onarılmış kopya üzerinden gider.
                            source = Path.Combine(PdfWorkDirectory, Path.GetFileNameWithoutExtension(path) + "-onarilmis-ara.pdf");
                            string note;
                            File.WriteAllBytes(source, PdfWriter.Normalize(PdfDocument.Open(bytes), out note));
                            repairNote = note;
                        }
                        GhostscriptConverter.Convert(source, target, kind == "curves" ? GhostscriptMode.Curves : GhostscriptMode.Flatten, 180000);
                        var info = new FileInfo(target);
                        // An output under 4000 bytes from a source over 50000 bytes is treated as
                        // a failed conversion. Example: a 2 MB PDF that yields a 3 KB file throws,
                        // and the catch shows the message.
                        if (info.Length < 4000 && bytes.Length > 50000)
                            throw new System.InvalidOperationException("Ghostscript neredeyse boş bir dosya üretti: sayfa bulunamadı. Dosya yapısı çok bozuk olabilir.");
                    });
                    status.Text = "Kopya hazır: " + target + (string.IsNullOrEmpty(repairNote) ? "" : "\nOnarım: " + repairNote) + "\nCorel'de açılıyor…";
                    bool opened = OpenPdfInCorel(target, status);
                    // If a repaired copy will not open and Ghostscript exists, a curves conversion
                    // is tried automatically. That inner call never recurses again, because only
                    // "repair" falls back.
                    if (!opened && kind == "repair" && gs != null)
                    {
                        // Onarılmış kopya da açılmazsa, yazıları eğriye çeviren yola düşeriz.
                        status.Text = "Onarılmış kopya Corel'de açılmadı; yazılar eğriye çevrilerek otomatik yeniden deneniyor…";
                        bool curved = await produce("-egri", "curves");
                        if (curved)
                        {
                            status.Text += "\n(Onarılmış kopya açılmadığı için yazıları eğriye çevrilmiş kopya açıldı; metin düzenlenemez.)";
                        }
                        // The outcome of the fallback becomes the outcome of this repair attempt.
                        return curved;
                    }
                    return opened;
                }
                catch (Exception ex)
                {
                    // Exceptions, including the near-empty-output check, become status text and a
                    // false result.
                    status.Text = "Başarısız: " + ex.Message;
                    return false;
                }
                finally
                {
                    busy(false);
                }
            };
            // The plain open runs on the UI thread without the busy state, and its result is shown
            // only in the status text.
            openPlain.Click += (s, a) => OpenPdfInCorel(path, status);
            openRepaired.Click += async (s, a) => await produce("-onarilmis", "repair");
            openCurves.Click += async (s, a) => await produce("-egri", "curves");
            flatten.Click += async (s, a) => await produce("-egri-duzlestirilmis", "flatten");
            // Fonts are installed on a background thread, and the summary text is written to the
            // status afterwards.
            installFonts.Click += async (s, a) =>
            {
                busy(true);
                status.Text = "Eksik fontlar indiriliyor ve kuruluyor…";
                try
                {
                    string result = await System.Threading.Tasks.Task.Run(() => InstallMissingPdfFonts(report.MissingFonts));
                    status.Text = result;
                }
                catch (Exception ex)
                {
                    status.Text = "Font kurulumu başarısız: " + ex.Message;
                }
                finally
                {
                    busy(false);
                }
            };
            // ShowDialog blocks until the window closes; every handler above works inside this
            // modal loop.
            PrepareModernWindow(window, null);
            window.ShowDialog();
        }

        /// <summary>
        /// Asks Corel to open the file, passing 0 as the second argument. Any exception becomes
        /// status text and false, which produce uses to decide whether to fall back.
        /// </summary>
        private bool OpenPdfInCorel(string file, System.Windows.Controls.TextBlock status)
        {
            try
            {
                _corelApplication.OpenDocument(file, 0);
                status.Text = "Corel'de açıldı: " + System.IO.Path.GetFileName(file);
                return true;
            }
            catch (Exception ex)
            {
                status.Text = "Corel bu dosyayı açamadı: " + ex.Message + "\nDiğer seçeneklerden birini deneyin (onarılmış kopya ya da eğriye çevirme).";
                return false;
            }
        }

        // Ayarlardaki font kütüphanesi klasörü, boşsa %LOCALAPPDATA%\VallaBex\Fonts; arka iş parçacığından okunur, denetimlere dokunmaz.
        private string FontLibraryRoot
        {
            get
            {
                string root = _apiSettings?.FontLibraryRoot;
                return string.IsNullOrWhiteSpace(root) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaBex", "Fonts") : root;
            }
        }

        /// <summary>
        /// For each missing font, a family name is guessed. The font is skipped if the family or
        /// the raw name is already installed, looked up in the local library index, and downloaded
        /// from Google Fonts into the library only when the library has no match. All files found
        /// are installed in one batch at the end. The installed-family snapshot and the index are
        /// built once before the loop and not updated inside it. The result is a trimmed summary,
        /// which is empty when the list is empty.
        /// </summary>
        private string InstallMissingPdfFonts(List<PdfFontInfo> missing)
        {
            string root = FontLibraryRoot;
            Directory.CreateDirectory(root);
            HashSet<string> installedStart = FontLibraryService.InstalledFamilies();
            Dictionary<string, List<string>> index = FontLibraryService.IndexLibrary(root);
            var notes = new List<string>();
            var files = new List<string>();
            var installed = new List<string>();
            var notFound = new List<string>();
            var alreadyInstalled = new List<string>();

            foreach (PdfFontInfo font in missing)
            {
                string family = PdfFontFamilyGuess(font.Name);
                if (FontLibraryService.IsInstalled(family, installedStart) || FontLibraryService.IsInstalled(font.Name, installedStart))
                {
                    alreadyInstalled.Add(family);
                    continue;
                }
                var found = FontLibraryService.FindInLibrary(family, index);
                if (found.Count == 0)
                {
                    // notes.Add is passed as a callback so that download messages end up in the
                    // summary.
                    found = FontLibraryService.DownloadFromGoogle(family, root, notes.Add);
                }
                if (found.Count == 0)
                {
                    notFound.Add(font.Name);
                    continue;
                }
                files.AddRange(found);
                installed.Add(family);
            }
            if (files.Count > 0)
            {
                FontLibraryService.InstallFontFiles(files, notes.Add);
            }
            var summary = new StringBuilder();
            // Distinct keeps each family once in the summary even when several PDF fonts map to
            // the same family.
            if (installed.Count > 0) summary.AppendLine("Kuruldu: " + string.Join(", ", installed.Distinct()) + ". Corel fontu görmezse programı yeniden başlatın, sonra PDF'i açın.");
            if (alreadyInstalled.Count > 0) summary.AppendLine("Zaten kurulu: " + string.Join(", ", alreadyInstalled.Distinct()) + ".");
            if (notFound.Count > 0) summary.AppendLine("Bulunamadı (Google Fonts'ta yok): " + string.Join(", ", notFound.Distinct()) + ". Bu fontlar için \"Yazıları eğriye çevirerek aç\" kullanın.");
            if (notes.Count > 0) summary.AppendLine(string.Join(" ", notes));
            return summary.ToString().Trim();
        }

        /// <summary>
        /// Düzenlenen ürünün açık ürün listelerindeki satırlarını günceller.
        /// </summary>
        private void RefreshEditedProductRows(BrisaRaCustomerProduct updated)
        {
            foreach (DataGrid grid in new[] { CustomerProductList, FileProductList })
            {
                if (grid == null) continue;
                foreach (var item in grid.Items.OfType<BrisaRaCustomerProduct>()
                         .Where(x => x.ProductId == updated.ProductId))
                {
                    item.ProductName = updated.ProductName;
                    item.ProductCode = updated.ProductCode;
                    item.SalesRate = updated.SalesRate;
                    item.Narration = updated.Narration;
                    item.ReferenceCurrencyCode = updated.ReferenceCurrencyCode;
                    item.BaseSalesPriceInRefCurrency = updated.BaseSalesPriceInRefCurrency;
                    item.ImageUrl = updated.ImageUrl;
                    item.LocalImagePath = updated.LocalImagePath;
                }
                grid.Items.Refresh();
            }

            // Seçili ürün başlığı ürün bilgisini gösteriyorsa onu da güncelle.
            var selected = FileProductList.SelectedItem as BrisaRaCustomerProduct;
            // The header is rebuilt only when the edited product is the one selected in the file
            // tab and a customer is selected.
            if (selected != null && selected.ProductId == updated.ProductId)
            {
                var customer = FileCustomerSelector.SelectedItem as BrisaRaCustomer;
                if (customer != null)
                {
                    UpdateFileSelectionText();
                }
            }
        }

        /// <summary>
        /// Serial-label settings are stored as a JSON file in the add-in data directory.
        /// </summary>
        private string SerialLabelSettingsPath => System.IO.Path.Combine(_dataDirectory, "serial-label-settings.json");
    }
}
