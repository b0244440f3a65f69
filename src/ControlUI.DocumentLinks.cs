/*
 * Links the active CorelDRAW document to a customer product, and optionally an order line, through
 * a link stored in the document's properties, and keeps the panel's link display in step with
 * whatever document is open. A timer tick builds a snapshot string of the document, its link and
 * the API session, and refreshes only when that string changes. A generation counter discards
 * async lookups that finish after a newer refresh has started. Document previews mark which lines
 * already have a local design and let the user open a line's design or bind the open document to
 * it. The rest of the file drives the background-color controls of the DTF contour tools.
 */
using Corel.Interop.VGCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using CommandBars = Corel.Interop.VGCore.CommandBars;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Builds a change-detection key by joining, with "|", the document's hash code, full path,
        /// name, raw link JSON, the API client's hash, the current company id and both configured
        /// roots. Any change among these, such as a re-link, a new login or a different company,
        /// yields a new string and triggers a refresh. Returns "none" when no application is
        /// attached or no document is open.
        /// </summary>
        private string ActiveDocumentSnapshot()
        {
            if (_corelApplication == null || _corelApplication.Documents.Count == 0) return "none";
            var document = _corelApplication.ActiveDocument;
            // The stored link JSON is part of the key, so writing a new link changes the snapshot
            // even when the file path stays the same.
            string linkJson = document.Properties.Exists(DesignDocumentLink.PropertyName, 0)
                ? Convert.ToString(document.Properties[DesignDocumentLink.PropertyName, 0])
                : "";
            return document.GetHashCode() + "|" + document.FullFileName + "|" + document.Name + "|" +
                   linkJson + "|" + (_apiClient?.GetHashCode().ToString() ?? "") + "|" + (_apiClient?.CurrentCompanyId.ToString() ?? "") + "|" +
                   _apiSettings?.LocalDesignRoot + "|" + _apiSettings?.DownloadRoot;
        }

        /// <summary>
        /// Async void because it is an event handler. Selection info updates on every tick, while
        /// the link refresh returns early unless the snapshot differs from the last one.
        /// </summary>
        private async void DocumentLinkTimer_Tick(object sender, EventArgs e)
        {
            UpdateObralorSelectionInfo();
            await RefreshActiveDocumentLinkAsync();
        }

        /// <summary>
        /// With force false, nothing runs while the snapshot is unchanged. Each real refresh
        /// increments _documentLinkGeneration, and any awaited lookup is kept only if the
        /// generation and the snapshot are still the same afterwards.
        /// </summary>
        private async Task RefreshActiveDocumentLinkAsync(bool force = false)
        {
            // Returns without work while the text element is still null, since every branch below
            // writes to it.
            if (ActiveDesignDocumentText == null) return;
            // Captured before the try block so the catch can still compare generations if
            // ActiveDocumentSnapshot throws on its first call.
            int generation = _documentLinkGeneration;
            string snapshot = null;
            try
            {
                snapshot = ActiveDocumentSnapshot();
                if (!force && snapshot == _documentLinkSnapshot) return;
                _documentLinkSnapshot = snapshot;
                generation = ++_documentLinkGeneration;

                bool hasDocument = snapshot != "none";
                // The find button starts disabled and is enabled only once the link is known to
                // belong to the logged-in company.
                FindActiveDesignProductButton.IsEnabled = false;
                LinkActiveDesignProductButton.IsEnabled = hasDocument;
                ActiveDesignDocumentText.Text = hasDocument
                    ? "Açık dosya: " + _corelApplication.ActiveDocument.Name
                    : "Açık bir CorelDRAW dosyası yok.";
                ActiveDesignLinkText.Text = "";
                if (!hasDocument) return;

                var link = ReadDocumentLink(_corelApplication.ActiveDocument);
                if (link == null)
                {
                    ActiveDesignLinkText.Text = "Bu dosya bir ürünle eşleştirilmemiş.";
                    return;
                }
                // A link can exist while no company is logged in. The stored link is then
                // reported, but it is never resolved against the API.
                if (_apiClient == null || _apiClient.CurrentCompanyId == Guid.Empty)
                {
                    ActiveDesignLinkText.Text = "Ürün bağlantısı var. Firma bağlantısı için oturum açın.";
                    return;
                }
                if (link.CompanyId != _apiClient.CurrentCompanyId)
                {
                    ActiveDesignLinkText.Text = "Bu dosya başka bir firmaya bağlı. İlgili firma hesabıyla oturum açın.";
                    return;
                }

                // Stays disabled while a find operation is running, so the click handler cannot
                // start twice.
                FindActiveDesignProductButton.IsEnabled = !_findingDocumentProduct;
                ActiveDesignLinkText.Text = link.Display;
                // Reuses the display text from the last successful resolution of this exact
                // snapshot, so the API is not queried again on every forced refresh.
                if (snapshot == _resolvedDocumentSnapshot)
                {
                    ActiveDesignLinkText.Text = _resolvedDocumentDisplay;
                    return;
                }
                // An API lookup is needed only when the link lacks a customer or product name.
                // Otherwise the link's own Display text, set just above, stays on screen.
                if (string.IsNullOrWhiteSpace(link.CustomerName) || string.IsNullOrWhiteSpace(link.ProductName))
                {
                    ActiveDesignLinkText.Text = "Dosyanın müşteri ve ürün bilgisi bulunuyor…";
                    var resolved = await ResolveDocumentProductAsync(link);
                    // If another refresh started or the open document changed while the lookup was
                    // awaited, this result belongs to stale state and is dropped without touching
                    // the UI.
                    if (generation != _documentLinkGeneration || snapshot != ActiveDocumentSnapshot()) return;
                    _resolvedDocumentSnapshot = snapshot;
                    _resolvedDocumentDisplay = resolved.Item1.Name + " → " + resolved.Item2.ProductCode + " " +
                                               resolved.Item2.ProductName + (link.HasOrderLine ? " • " + link.LineDisplay : "");
                    ActiveDesignLinkText.Text = _resolvedDocumentDisplay;
                }
            }
            catch (Exception ex)
            {
                // Errors from a superseded refresh are ignored, so an old failure cannot overwrite
                // newer text.
                if (generation != _documentLinkGeneration) return;
                try
                {
                    // Reading the snapshot may itself throw. That failure is swallowed, and the
                    // error message is shown anyway.
                    if (snapshot != null && snapshot != ActiveDocumentSnapshot()) return;
                }
                catch { }
                ActiveDesignLinkText.Text = "Ürün bağlantısı okunamadı: " + ex.Message;
                // A null snapshot means the failure happened while reading the document itself, so
                // there is nothing to search for and the find button is turned off.
                if (snapshot == null) FindActiveDesignProductButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Finds the linked customer and product through the API. When the link carries an id, the
        /// item with that id matches. When the id is Guid.Empty, the local folder name is compared
        /// case-insensitively instead. Throws InvalidOperationException when the company differs or
        /// when either item is not found.
        /// </summary>
        private async Task<Tuple<BrisaRaCustomer, BrisaRaCustomerProduct>> ResolveDocumentProductAsync(DesignDocumentLink link)
        {
            if (_apiClient == null || link.CompanyId != _apiClient.CurrentCompanyId)
                throw new InvalidOperationException("Dosyanın firması ile açık firma hesabı eşleşmiyor.");
            // The client is held in a local, so every page request below goes to the same session
            // even if _apiClient is replaced during an await.
            var client = _apiClient;
            var customers = await client.GetCustomersAsync(string.Empty);
            var customer = customers.FirstOrDefault(c => c.CustomerId == link.CustomerId
                || (link.CustomerId == Guid.Empty && string.Equals(CustomerLocalFolderName(c), link.CustomerFolder, StringComparison.OrdinalIgnoreCase)));
            if (customer == null) throw new InvalidOperationException("Bağlı müşteri bulunamadı veya erişim yetkiniz yok.");
            // Products are read 100 at a time until a match is found. For example, with TotalPages
            // = 3 and no match, pages 1, 2 and 3 are read, the loop breaks, and the method throws.
            const int pageSize = 100;
            int page = 1;
            while (true)
            {
                var products = await client.GetCustomerProductsAsync(customer.CustomerId, page, pageSize, string.Empty, true);
                var product = products.Items.FirstOrDefault(p => p.ProductId == link.ProductId
                    || (link.ProductId == Guid.Empty && string.Equals(ProductLocalFolderName(p), link.ProductFolder, StringComparison.OrdinalIgnoreCase)));
                if (product != null) return Tuple.Create(customer, product);
                // An empty page also ends the loop, so a wrong TotalPages value cannot cause
                // endless paging.
                if (page >= products.TotalPages || products.Items.Count == 0) break;
                page++;
            }
            throw new InvalidOperationException("Bağlı ürün müşterinin ürün listesinde bulunamadı veya erişim yetkiniz yok.");
        }

        /// <summary>
        /// Resolves the open document's link and forces the file customer and product lists to show
        /// that customer and product, then loads the matching order lines, design files and
        /// business context. The _findingDocumentProduct flag rejects re-entry while a click is
        /// still running.
        /// </summary>
        private async void FindActiveDesignProduct_Click(object sender, RoutedEventArgs e)
        {
            if (_findingDocumentProduct) return;
            _findingDocumentProduct = true;
            FindActiveDesignProductButton.IsEnabled = false;
            try
            {
                EnsureActiveDocument();
                // The snapshot and both list selections are captured before the await, so changes
                // the user makes during the lookup can be detected afterwards.
                string snapshot = ActiveDocumentSnapshot();
                var selectedCustomer = FileCustomerSelector.SelectedItem;
                var selectedProduct = FileProductList.SelectedItem;
                var link = ReadDocumentLink(_corelApplication.ActiveDocument);
                if (link == null) throw new InvalidOperationException("Bu dosya bir ürünle eşleştirilmemiş.");
                var resolved = await ResolveDocumentProductAsync(link);
                // If a different document became active during the lookup, the result no longer
                // applies. Only a forced refresh runs for the new document.
                if (snapshot != ActiveDocumentSnapshot())
                {
                    await RefreshActiveDocumentLinkAsync(true);
                    return;
                }
                // If the user changed either list meanwhile, the selection is left as they set it
                // rather than being overwritten.
                if (!ReferenceEquals(selectedCustomer, FileCustomerSelector.SelectedItem) ||
                    !ReferenceEquals(selectedProduct, FileProductList.SelectedItem))
                {
                    FileOperationsStatusText.Text = "Liste seçimi değişti. Dosyanın ürününü bulmak için tekrar tıklayın.";
                    return;
                }
                // Stops the pending search timers and increments both version counters before the
                // lists are replaced, so the counters no longer equal any value captured earlier.
                _fileCustomerSearchTimer.Stop();
                _fileProductSearchTimer.Stop();
                _fileCustomerSearchVersion++;
                _fileProductLoadVersion++;
                // Marks the changes below as programmatic. The finally block clears the flag even
                // when one of the assignments throws.
                _updatingFileCustomerSelector = true;
                try
                {
                    // Copies the current customer items (or starts an empty list if there are
                    // none), removes any entry with the same id, and puts the resolved customer
                    // first. This way the customer appears exactly once and can be selected.
                    var customers = (FileCustomerSelector.ItemsSource as IEnumerable<BrisaRaCustomer>)?.ToList()
                                    ?? new List<BrisaRaCustomer>();
                    customers.RemoveAll(c => c.CustomerId == resolved.Item1.CustomerId);
                    customers.Insert(0, resolved.Item1);
                    FileCustomerSelector.ItemsSource = customers;
                    FileCustomerSelector.SelectedItem = resolved.Item1;
                    FileCustomerSelector.Text = resolved.Item1.Name;
                    FileProductSearchText.Text = string.Empty;
                    // The product list is reduced to the single resolved product, and the search
                    // text is cleared to match.
                    FileProductList.ItemsSource = new[] { resolved.Item2 };
                    FileProductList.SelectedItem = resolved.Item2;
                    FileProductList.ScrollIntoView(resolved.Item2);
                    _fileCustomersLoaded = true;
                }
                finally
                {
                    _updatingFileCustomerSelector = false;
                }
                FileSelectionText.Text = resolved.Item1.Name + " • " + resolved.Item2.ProductCode + " " +
                                         resolved.Item2.ProductName +
                                         (link.HasOrderLine ? " • " + link.LineDisplay : "");
                ActiveDesignLinkText.Text = FileSelectionText.Text;
                // Seeds the resolution cache, so the forced refresh in the finally block shows
                // this text without another API call.
                _resolvedDocumentSnapshot = snapshot;
                _resolvedDocumentDisplay = FileSelectionText.Text;

                // Hangi sipariş satırıyla eşleştiyse O satırın sipariş özetini gerçekten yükle.
                await RefreshOrderLinesAsync(false, link.LineKey);
                // A link that names an order line which did not load is reported in the status
                // text and does not stop the rest of the loading.
                if (link.HasOrderLine && SelectedOrderLine == null)
                {
                    FileOperationsStatusText.Text = "Dosya " + link.LineDisplay +
                                                    " satırına bağlı ama bu satır listede bulunamadı (iptal edilmiş ya da başka cariye taşınmış olabilir).";
                }

                await RefreshDesignFilesAsync();
                await RefreshSelectionBusinessContextAsync();
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Açık Dosyanın Ürününü Bul", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Clears the flag before the forced refresh, so the refresh can enable the find
                // button again.
                _findingDocumentProduct = false;
                await RefreshActiveDocumentLinkAsync(true);
            }
        }

        /// <summary>
        /// Returns true without asking when the target file does not exist, or when it is the
        /// document that is open now (full paths compared case-insensitively). Otherwise the user
        /// must confirm that an existing design will be replaced.
        /// </summary>
        private bool ConfirmOverwriteIfDifferentDocument(string path)
        {
            if (!File.Exists(path)) return true;
            string activePath = null;
            // A failure reading the active path leaves it null, which leads to the confirmation
            // prompt rather than a silent overwrite.
            try { activePath = _corelApplication?.ActiveDocument?.FullFileName; } catch { }
            if (!string.IsNullOrWhiteSpace(activePath) &&
                string.Equals(Path.GetFullPath(activePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                return true;
            return CorelHost.Message("Bu üründe zaten kayıtlı bir tasarım dosyası var:\n" + path +
                   "\n\nAçık belge bu dosya değil. Devam ederseniz mevcut tasarım geri dönüşsüz silinir." +
                   "\n\nÜzerine yazılsın mı?", "Mevcut tasarım üzerine yazılacak", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Asks before replacing an existing link with one that has a different Key. A document
        /// with no link, or a link that cannot be read, is linked without a prompt.
        /// </summary>
        private bool ConfirmDocumentLinkChange(DesignDocumentLink next)
        {
            DesignDocumentLink current;
            try { current = ReadDocumentLink(_corelApplication.ActiveDocument); }
            catch { current = null; }
            if (current == null || current.Key == next.Key) return true;
            return CorelHost.Message("Açık dosya farklı bir ürünle eşleşiyor:\n" + current.Display + "\n\nYeni eşleşme:\n" +
                   next.Display + "\n\nDosyanın ürün bağlantısı değiştirilsin mi?", "Ürün bağlantısını değiştir",
                   MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Writes a link built from the file list selection into the active document. The link
        /// lives in the document's properties, so it is not kept unless the document is then saved,
        /// which the status text reminds the user to do.
        /// </summary>
        private async void LinkActiveDesignProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureActiveDocument();
                BrisaRaCustomer customer;
                BrisaRaCustomerProduct product;
                // TryGetFileSelection returning false ends the handler silently, without an error
                // message.
                if (!TryGetFileSelection(out customer, out product)) return;
                var link = SelectedDocumentLink(customer, product);
                if (!ConfirmDocumentLinkChange(link)) return;
                link.Write(_corelApplication.ActiveDocument);
                // Forced, because the changed link JSON must be shown immediately rather than on
                // the next tick.
                await RefreshActiveDocumentLinkAsync(true);
                FileOperationsStatusText.Text = "Ürünle eşleştirildi. Bağlantının kalıcı olması için Corel dosyasını kaydedin (Ctrl+S).";
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Ürünle Eşleştir", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shows a modal preview of a voucher with one row per line. A check column tells whether a
        /// local design exists. Buttons let the user open a line's design, link the open document
        /// to a line, or copy the voucher.
        /// </summary>
        private async Task ShowDocumentPreviewAsync(BrisaRaDocumentDetail detail)
        {
            var customer = await ResolveDocumentCustomerAsync(detail);
            // Marking lines scans local design folders, so it runs on a thread-pool thread before
            // the grid is built. The flags it sets are shown by the check column.
            await Task.Run(() => MarkDocumentLinesWithLocalDesign(detail, customer));
            // A missing line list becomes an empty list, so the grid and the IndexOf calls below
            // still work.
            var lines = detail.Lines ?? new List<BrisaRaDocumentLine>();
            // Maps "invoice" and "order" to their labels. Any other kind, including null, is shown
            // with the third label.
            string kindText = detail.Kind == "invoice" ? "Fatura" : detail.Kind == "order" ? "Sipariş" : "Teklif";

            var header = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            header.Text = kindText + " " + detail.VoucherNo + "  •  " + detail.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture)
                + "  •  " + detail.Status + "\n" + detail.LedgerName;
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 260, ItemsSource = lines };
            grid.Columns.Add(new DataGridTextColumn { Header = "Ürün Kodu", Binding = new System.Windows.Data.Binding("ProductCode"), Width = 95 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Ürün", Binding = new System.Windows.Data.Binding("ProductName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Miktar", Binding = new System.Windows.Data.Binding("Qty") { StringFormat = "N2" }, Width = 72 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Satır açıklaması", Binding = new System.Windows.Data.Binding("LineDescription"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Yerel tasarım", Binding = new System.Windows.Data.Binding("HasLocalDesign"), Width = 90 });

            var openDesign = new Button { Content = "Satırın Tasarımını Aç", Height = 36, Margin = new Thickness(3), IsEnabled = false };
            var linkLine = new Button { Content = "Bu Satırla Eşleştir", Height = 36, Margin = new Thickness(3), IsEnabled = false };
            var copy = new Button { Content = "Belgeyi Kopyala", Height = 36, Margin = new Thickness(3) };
            var close = new Button { Content = "Kapat", Height = 36, Margin = new Thickness(3), IsCancel = true };
            var actions = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(12, 0, 12, 12) };
            actions.Children.Add(openDesign); actions.Children.Add(linkLine); actions.Children.Add(copy); actions.Children.Add(close);
            var body = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(header, Dock.Top);
            body.Children.Add(header);
            body.Children.Add(grid);
            var root = new DockPanel();
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);
            root.Children.Add(body);
            var window = new System.Windows.Window
            {
                Title = kindText + " Önizleme · " + detail.VoucherNo,
                Width = 860,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = root
            };

            grid.SelectionChanged += (s, args) =>
            {
                // Both line actions need a product id, so lines without a product keep the buttons
                // disabled.
                bool hasProduct = grid.SelectedItem is BrisaRaDocumentLine selected && selected.ProductId != Guid.Empty;
                openDesign.IsEnabled = hasProduct;
                linkLine.IsEnabled = hasProduct;
            };
            openDesign.Click += (s, args) =>
            {
                if (grid.SelectedItem is BrisaRaDocumentLine line) OpenDocumentLineDesign(detail, customer, line, lines.IndexOf(line) + 1);
            };
            grid.MouseDoubleClick += (s, args) =>
            {
                // Double-click acts only on a data row whose line is already marked as having a
                // local design. Clicks on headers or empty space are ignored.
                if (IsMouseOverDataRow(args) && grid.SelectedItem is BrisaRaDocumentLine line && line.HasLocalDesign) OpenDocumentLineDesign(detail, customer, line, lines.IndexOf(line) + 1);
            };
            linkLine.Click += async (s, args) =>
            {
                if (!(grid.SelectedItem is BrisaRaDocumentLine line)) return;
                await LinkOpenDocumentToDocumentLineAsync(detail, customer, line, lines.IndexOf(line) + 1);
                // Items.Refresh redraws the check column, because the linking method sets
                // HasLocalDesign directly on the line object.
                grid.Items.Refresh();
            };
            copy.Click += (s, args) =>
            {
                // The preview closes first. The detail is then stored as the copy source, and the
                // create handler runs with a button whose Tag carries the voucher kind.
                window.Close();
                _documentCopySource = detail;
                CreateDocument_Click(new Button { Tag = detail.Kind }, new RoutedEventArgs());
            };
            close.Click += (s, args) => window.Close();
            PrepareModernWindow(window, null);
            window.ShowDialog();
        }

        /// <summary>
        /// Looks for the voucher's ledger in the main customer list, then in the file customer
        /// list, then through an API search by ledger name. If none of these finds it, a stub with
        /// only the ledger id and name is returned, so callers always get a customer.
        /// </summary>
        private async Task<BrisaRaCustomer> ResolveDocumentCustomerAsync(BrisaRaDocumentDetail detail)
        {
            foreach (var source in new[] {
                (CustomerSelector?.ItemsSource as IEnumerable<BrisaRaCustomer>),
                (FileCustomerSelector?.ItemsSource as IEnumerable<BrisaRaCustomer>) })
            {
                var found = source?.FirstOrDefault(c => c != null && c.CustomerId == detail.LedgerId);
                if (found != null) return found;
            }
            try
            {
                // Any API failure, including the client being null, is swallowed, and the stub
                // below is used instead.
                var customers = await _apiClient.GetCustomersAsync(detail.LedgerName ?? "");
                var found = customers.FirstOrDefault(c => c.CustomerId == detail.LedgerId);
                if (found != null) return found;
            }
            catch { }
            return new BrisaRaCustomer { CustomerId = detail.LedgerId, Name = detail.LedgerName };
        }

        /// <summary>
        /// Builds a minimal product carrying only id, code, name and the customizable flag. This is
        /// enough for the local path and design lookups.
        /// </summary>
        private BrisaRaCustomerProduct ProductFromDocumentLine(BrisaRaDocumentLine line)
        {
            return new BrisaRaCustomerProduct
            {
                ProductId = line.ProductId,
                ProductCode = line.ProductCode,
                ProductName = line.ProductName,
                IsCustomizable = IsCustomizable(line)
            };
        }

        /// <summary>
        /// Returns null for lines that are not customizable or have no line id. Such lines are then
        /// handled at product level, with one shared design per product instead of one per order
        /// line.
        /// </summary>
        private BrisaRaOrderLine OrderLineFromDocument(BrisaRaDocumentDetail detail, BrisaRaDocumentLine line, int lineNo)
        {
            if (!IsCustomizable(line) || string.IsNullOrWhiteSpace(line.LineId)) return null;
            return new BrisaRaOrderLine
            {
                Kind = detail.Kind,
                DocumentId = detail.DocumentId,
                VoucherNo = detail.VoucherNo,
                Date = detail.Date,
                Status = detail.Status,
                LineId = line.LineId,
                LineNo = lineNo,
                Qty = line.Qty,
                LineDescription = line.LineDescription
            };
        }

        /// <summary>
        /// Searches for an order-line file when an order line is given, and for a product design
        /// under any folder scheme otherwise. Any exception is reported as "not found" (null).
        /// </summary>
        private string FindLocalDesignForDocumentLine(BrisaRaCustomer customer, BrisaRaCustomerProduct product, BrisaRaOrderLine orderLine)
        {
            try
            {
                return orderLine != null
                    ? FindExistingLocalOrderLineFile(customer, product, orderLine)
                    : FindExistingLocalDesignFileAnyScheme(customer, product);
            }
            catch { return null; }
        }

        /// <summary>
        /// Sets HasLocalDesign on each line that has a product, using a single cached scan entry
        /// for the customer. Returns without changes when there are no lines, no customer, or no
        /// logged-in company.
        /// </summary>
        private void MarkDocumentLinesWithLocalDesign(BrisaRaDocumentDetail detail, BrisaRaCustomer customer)
        {
            if (detail?.Lines == null || customer == null || _apiClient == null || _apiClient.CurrentCompanyId == Guid.Empty) return;
            var entry = GetOrScanLocalDesignEntry(customer);
            for (int i = 0; i < detail.Lines.Count; i++)
            {
                var line = detail.Lines[i];
                if (line == null || line.ProductId == Guid.Empty) continue;
                var product = ProductFromDocumentLine(line);
                var orderLine = OrderLineFromDocument(detail, line, i + 1);
                if (orderLine != null)
                    line.HasLocalDesign = EntryHasOrderLineDesign(entry, product, orderLine);
                else
                    line.HasLocalDesign = EntryHasProductDesign(entry, product);
            }
        }

        /// <summary>
        /// Opens the line's local design in Corel. A missing product or file becomes an exception,
        /// and the catch shows it as an information message.
        /// </summary>
        private void OpenDocumentLineDesign(BrisaRaDocumentDetail detail, BrisaRaCustomer customer, BrisaRaDocumentLine line, int lineNo)
        {
            try
            {
                if (line == null || line.ProductId == Guid.Empty) throw new InvalidOperationException("Satırda ürün yok.");
                var product = ProductFromDocumentLine(line);
                var orderLine = OrderLineFromDocument(detail, line, lineNo);
                string path = FindLocalDesignForDocumentLine(customer, product, orderLine);
                if (path == null)
                    throw new FileNotFoundException(orderLine != null
                        ? "Bu satır (" + orderLine.ShortText + ") için yerel tasarım dosyası yok. Açık dosyayı \"Bu Satırla Eşleştir\" ile bağlayıp kaydedebilirsiniz."
                        : "\"" + product.ProductCode + " " + product.ProductName + "\" ürünü için yerel tasarım dosyası yok.");
                _corelApplication.OpenDocument(path);
                BrisaRaStatusText.Text = "Yerel dosya açıldı: " + path;
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Satırın Tasarımını Aç", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Writes a link for the chosen line into the active document, then offers to save the
        /// document to the line's local design path. A missing order line means the product-level
        /// path is used.
        /// </summary>
        private async Task LinkOpenDocumentToDocumentLineAsync(BrisaRaDocumentDetail detail, BrisaRaCustomer customer, BrisaRaDocumentLine line, int lineNo)
        {
            try
            {
                EnsureActiveDocument();
                if (line == null || line.ProductId == Guid.Empty) throw new InvalidOperationException("Satırda ürün yok.");
                if (_apiClient == null || _apiClient.CurrentCompanyId == Guid.Empty)
                    throw new InvalidOperationException("Firma bağlantısı için oturum açın.");
                var product = ProductFromDocumentLine(line);
                var orderLine = OrderLineFromDocument(detail, line, lineNo);
                var link = BuildDocumentLink(customer, product, orderLine);
                if (!ConfirmDocumentLinkChange(link)) return;
                link.Write(_corelApplication.ActiveDocument);
                await RefreshActiveDocumentLinkAsync(true);
                // For an order line, an existing file is reused when found. Otherwise a new
                // order-line path is built.
                string path = orderLine == null
                    ? ProductLocalDesignPath(customer, product)
                    : (FindExistingLocalOrderLineFile(customer, product, orderLine) ?? OrderLineLocalDesignPath(customer, product, orderLine));
                // An extra note is added to the prompt when the customer has no code.
                string codeHint = string.IsNullOrWhiteSpace(customer.Code)
                    ? "\n\nNot: Cari kodu alınamadığı için klasör adı cari kimliğiyle oluşturulur." : "";
                var answer = CorelHost.Message("Açık dosya şu satırla eşleştirildi:\n" + link.Display + "\n\nYerel klasöre de kaydedilsin mi?\n" + path + codeHint,
                    "Bu Satırla Eşleştir", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                if (answer != MessageBoxResult.Yes)
                {
                    BrisaRaStatusText.Text = "Eşleştirildi. Bağlantının kalıcı olması için Corel dosyasını kaydedin (Ctrl+S).";
                    return;
                }
                // The folder is created before the overwrite check, so a declined overwrite can
                // leave an empty folder behind.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!ConfirmOverwriteIfDifferentDocument(path)) return;
                link.SaveAs(_corelApplication, path);
                // After saving, the scan cache is invalidated so the next preview rescans the
                // disk. The flag is set on the line right away so the grid can show it.
                InvalidateLocalDesignScan();
                line.HasLocalDesign = true;
                RefreshActiveDocumentLinkAsync(true);
                BrisaRaStatusText.Text = "Satırla eşleştirilip kaydedildi: " + path;
            }
            catch (Exception ex)
            {
                CorelHost.Message(ex.Message, "Bu Satırla Eşleştir", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---------- Arka Planı Ayır (DTF) ----------

        private void SetBackgroundColor(int? rgb)
        {
            // The field keeps the packed 0xRRGGBB value, or null for automatic detection from the
            // image edges.
            _dtfBackgroundRgb = rgb;
            if (rgb.HasValue)
            {
                int value = rgb.Value;
                // Unpacks the bytes. For example, 0x336699 gives R 0x33, G 0x66, B 0x99 and the
                // text "#336699".
                var color = System.Windows.Media.Color.FromRgb((byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF));
                DtfBgSwatch.Background = new SolidColorBrush(color);
                DtfBgColorText.Text = "#" + value.ToString("X6") + " (seçildi)";
                // Picking a specific color moves the contour mode from alpha or auto to color
                // mode, the mode that uses this background color.
                if (DtfContourAlpha.IsChecked == true)
                    DtfContourColor.IsChecked = true;
                else if (DtfContourAuto.IsChecked == true)
                    DtfContourColor.IsChecked = true;
            }
            else
            {
                // With no color set, the swatch shows a fixed light grey and the text says that
                // detection is automatic.
                DtfBgSwatch.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF1, 0xF5, 0xF9));
                DtfBgColorText.Text = "Otomatik (kenarlardan algıla)";
            }
        }

        private async void DtfBgDropper_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DtfContourStatusText.Text = "Ekranda zemin rengine tıklayın (Esc: iptal)…";
                // Yields to the dispatcher for 250 ms so the prompt can be drawn before Pick takes
                // over the screen. A null result from Pick means the user cancelled.
                await Task.Delay(250);
                var picked = ScreenColorPicker.Pick();
                if (picked != null)
                {
                    SetBackgroundColor(picked);
                    DtfContourStatusText.Text = "Zemin rengi seçildi: #" + picked.Value.ToString("X6") +
                                                ". Gerekirse zemin toleransını ayarlayıp Arka Planı Ayır'a basın.";
                }
                else
                {
                    DtfContourStatusText.Text = "Renk seçimi iptal edildi.";
                }
            }
            catch (Exception ex)
            {
                DtfContourStatusText.Text = "Damlalık çalışmadı: " + ex.Message;
            }
        }

        private void DtfBgPick_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new WinForms.ColorDialog())
            {
                dialog.FullOpen = true;
                dialog.AnyColor = true;
                // Preselects the current color in the dialog. The result is packed back into
                // 0xRRGGBB as R<<16 | G<<8 | B.
                if (_dtfBackgroundRgb.HasValue)
                    dialog.Color = System.Drawing.Color.FromArgb((_dtfBackgroundRgb.Value >> 16) & 0xFF, (_dtfBackgroundRgb.Value >> 8) & 0xFF, _dtfBackgroundRgb.Value & 0xFF);
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                    SetBackgroundColor((dialog.Color.R << 16) | (dialog.Color.G << 8) | dialog.Color.B);
            }
        }

        private void DtfBgAuto_Click(object sender, RoutedEventArgs e)
        {
            SetBackgroundColor(null);
            DtfContourStatusText.Text = "Zemin rengi kenarlardan otomatik algılanacak.";
        }

        // "Detay" 10'da en ayrıntılı, 1'de en yuvarlak.
        internal static double DetailToSimplifyMm(double detail)
        {
            // Maps detail 1..10 exponentially onto a deviation in mm, clamping values outside the
            // range. Detail 1 gives 0.5 mm, 5.5 gives 0.5 × 0.2 = 0.1 mm, and 10 (or 15, clamped)
            // gives 0.5 × 0.04 = 0.02 mm.
            double clamped = Math.Max(1.0, Math.Min(10.0, detail));
            double t = (clamped - 1.0) / (10.0 - 1.0);
            return 0.5 * Math.Pow(0.04, t);
        }

        private void DtfContourSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RefreshContourSliderTexts();
        }

        private void DtfContourBackground_Changed(object sender, RoutedEventArgs e)
        {
            RefreshContourSliderTexts();
        }

        private void RefreshContourSliderTexts()
        {
            // Slider and check events can fire before every named element is assigned, so the
            // method returns until these are all non-null.
            if (DtfToleranceText == null || DtfDetailText == null || DtfToleranceSlider == null || DtfDetailSlider == null || DtfContourAlpha == null) return;
            DtfToleranceText.Text = DtfToleranceSlider.Value.ToString("0") + " %";
            DtfDetailText.Text = DtfDetailSlider.Value.ToString("0") + "  (≈ " +
                                 DetailToSimplifyMm(DtfDetailSlider.Value).ToString("0.##") + " mm sapma)";
            // The alpha channel decides the contour in alpha mode, so the tolerance slider and all
            // three background color buttons are disabled there.
            bool alphaMode = DtfContourAlpha.IsChecked == true;
            DtfToleranceSlider.IsEnabled = !alphaMode;
            if (DtfBgDropperButton != null)
                DtfBgDropperButton.IsEnabled = DtfBgPickButton.IsEnabled = DtfBgAutoButton.IsEnabled = !alphaMode;
            DtfToleranceHint.Text = alphaMode ? "Şeffaf zeminde kullanılmaz (alfa kanalı esas)." : "Yalnız renkli zeminde etkili.";
        }
    }
}
