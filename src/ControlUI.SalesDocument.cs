/*
 * Builds and runs a modal dialog for creating a sales invoice, order or quotation for the customer
 * selected in CustomerSelector. CreateDocument_Click loads the customer's visible products and the
 * active VAT rates from _apiClient. It seeds draft lines from any pending copy source or prefill
 * product, then wires the grid, buttons and bill fields into a new SalesDocumentDialog stored in
 * _salesDocument. The Window, LineGrid, Totals and synchronizingBillFields properties read and
 * write that dialog's state, so it must exist before they are assigned. Line edits, totals and
 * saving are delegated to the dialog through ChangeLineProduct, RefreshSalesLines and
 * SaveSalesDocument_Click.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace VallaBex.Addin
{
    public partial class ControlUI
    {
        /// <summary>
        /// The method is async void because it is an event handler, so any failure after an await
        /// is caught by the outer catch and shown as a message rather than propagated.
        /// </summary>
        private async void CreateDocument_Click(object sender, RoutedEventArgs e)
        {
            // The pending copy source and prefill product are read and cleared at the start, so
            // each is used for at most one dialog, even when the method returns early.
            var documentCopySource = _documentCopySource;
            _documentCopySource = null;
            var prefillProduct = _documentPrefillProduct;
            _documentPrefillProduct = null;
            // Without a selected customer nothing is loaded; the user is asked to pick one first.
            var customer = CustomerSelector.SelectedItem as BrisaRaCustomer;
            if (customer == null) { CorelHost.Message("Önce bir cari seçin.", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); return; }
            // The button's Tag chooses the document kind; a missing or non-string Tag falls back
            // to "invoice", and any value other than "invoice" or "order" is titled as a
            // quotation.
            var kind = (sender as Button)?.Tag as string ?? "invoice";
            var title = kind == "invoice" ? "Yeni Satış Faturası" : kind == "order" ? "Yeni Sipariş Fişi" : "Yeni Teklif";
            try
            {
                // An empty product list stops here, which guarantees that products[0] used by the
                // add-line handler exists.
                var products = await _apiClient.GetProductsAsync(customer.CustomerId, "");
                if (products.Count == 0) { CorelHost.Message("Bu cari için görünür ürün bulunamadı.", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); return; }
                var productSchema = await _apiClient.GetNewProductSchemaAsync();
                // Only taxes with a non-empty Id and a rate value are usable; with none left the
                // dialog is not opened.
                var taxes = (productSchema?.Taxes ?? new List<BrisaRaLookupItem>()).Where(x => x.Id != Guid.Empty && x.Value.HasValue).ToList();
                if (taxes.Count == 0) { CorelHost.Message("Global Ayarlarda tanımlı aktif KDV oranı bulunamadı.", title, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None); return; }

                // The document currency is the first non-blank product currency, trimmed and
                // upper-cased; for example "", " usd" and "EUR" give "USD", and all-blank codes
                // give "TL".
                var documentCurrencyCode = products.Select(x => (x.ReferenceCurrencyCode ?? "").Trim().ToUpperInvariant()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "TL";
                // The starting rate is the first exchange rate among products whose currency
                // matches; for example USD products with rates 32.5 and 33 give 32.5.
                var initialRate = products.Where(x => string.Equals(x.ReferenceCurrencyCode, documentCurrencyCode, StringComparison.OrdinalIgnoreCase) && x.ExchangeRate.HasValue).Select(x => x.ExchangeRate.Value).FirstOrDefault();
                // A missing or non-positive rate becomes 1, so the rate box never starts at zero.
                if (initialRate <= 0m) initialRate = 1m;
                var billDiscount = DialogTextBox("0");
                var billTotal = DialogTextBox("0");
                var currency = DialogTextBox(documentCurrencyCode);
                var exchangeRate = DialogTextBox(initialRate.ToString("0.####", CultureInfo.CurrentCulture));
                var narration = DialogTextBox("");
                currency.IsReadOnly = true;
                // The exchange rate can be edited only when the document currency is not TL.
                exchangeRate.IsReadOnly = string.Equals(documentCurrencyCode, "TL", StringComparison.OrdinalIgnoreCase);
                narration.AcceptsReturn = true; narration.Height = 70;
                var date = new DatePicker { SelectedDate = DateTime.Today };
                // The validity date defaults to 30 days ahead but can be changed only for
                // quotations.
                var validity = new DatePicker { SelectedDate = DateTime.Today.AddDays(30), IsEnabled = kind == "quotation" };
                var lines = new List<BrisaRaSalesLineDraft>();
                if (documentCopySource != null)
                {
                    // Copied lines take quantity, discount and description from the source but the
                    // current sales price from the product list; products no longer visible to the
                    // customer are skipped.
                    foreach (var sourceLine in documentCopySource.Lines ?? new List<BrisaRaDocumentLine>())
                    {
                        var currentProduct = products.FirstOrDefault(p => p.ProductId == sourceLine.ProductId);
                        if (currentProduct == null) continue;
                        // The tax is the one whose rate equals the product's tax rate, else the
                        // first active tax.
                        var tax = taxes.FirstOrDefault(x => x.Value == currentProduct.TaxRate) ?? taxes.FirstOrDefault();
                        lines.Add(new BrisaRaSalesLineDraft { Product = currentProduct, Quantity = sourceLine.Qty, UnitPrice = currentProduct.SalesRate, TaxId = tax?.Id, TaxRateOverride = tax?.Value ?? currentProduct.TaxRate, DiscountPercent = sourceLine.DiscountPercent, Description = sourceLine.LineDescription });
                    }
                    // A count mismatch means at least one source line was skipped, and the user is
                    // told so.
                    if (lines.Count != (documentCopySource.Lines ?? new List<BrisaRaDocumentLine>()).Count)
                        CorelHost.Message("Kopyalanan belgedeki artık görünür olmayan ürün satırları eklenmedi.", title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                }
                // A prefilled product adds a single line with quantity 1 and the current sales
                // price, or a notice when the customer cannot see that product.
                if (prefillProduct != null)
                {
                    var prefilled = products.FirstOrDefault(p => p.ProductId == prefillProduct.ProductId);
                    if (prefilled == null)
                        CorelHost.Message("Seçilen ürün bu cari için görünür ürünler arasında bulunamadı; satırı elle ekleyin.", title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    else
                    {
                        var tax = taxes.FirstOrDefault(x => x.Value == prefilled.TaxRate) ?? taxes.FirstOrDefault();
                        lines.Add(new BrisaRaSalesLineDraft { Product = prefilled, Quantity = 1, UnitPrice = prefilled.SalesRate, TaxId = tax?.Id });
                    }
                }
                // _salesDocument must be assigned before the LineGrid, Totals and Window setters
                // below, because those setters write into it without a null check.
                _salesDocument = new SalesDocumentDialog { context = new SalesDocumentContext { owner = this, kind = kind, customer = customer, title = title, prefillProduct = prefillProduct }, documentCurrencyCode = documentCurrencyCode, lines = lines, products = products, taxes = taxes, billDiscount = billDiscount, billTotal = billTotal, exchangeRate = exchangeRate, date = date, validity = validity, narration = narration };
                LineGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 260, Margin = new Thickness(0, 6, 0, 6) };
                LineGrid.Columns.Add(new DataGridTextColumn { Header = "Ürün Kodu", Binding = new Binding("Product.Code"), Width = 95 });
                LineGrid.Columns.Add(new DataGridTextColumn { Header = "Açıklama", Binding = new Binding("Product.Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
                LineGrid.Columns.Add(new DataGridTextColumn { Header = "Miktar", Binding = new Binding("Quantity") { StringFormat = "N2" }, Width = 72 });
                LineGrid.Columns.Add(new DataGridTextColumn { Header = "Fiyat", Binding = new Binding("Rate") { StringFormat = "N2" }, Width = 82 });
                LineGrid.Columns.Add(new DataGridTextColumn { Header = "KDV %", Binding = new Binding("TaxRate") { StringFormat = "N2" }, Width = 64 });
                LineGrid.Columns.Add(new DataGridTextColumn { Header = "İndirim %", Binding = new Binding("DiscountPercent") { StringFormat = "N2" }, Width = 82 });
                LineGrid.Columns.Add(new DataGridTextColumn { Header = "Tutar", Binding = new Binding("Total") { StringFormat = "N2" }, Width = 95 });
                Totals = new TextBlock { TextAlignment = TextAlignment.Right, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
                // Clears the bill-field sync flag for the new dialog, so the TextChanged handlers
                // below refresh totals.
                synchronizingBillFields = false;
                var addLine = new Button { Content = "Satır Ekle", Height = 36, Margin = new Thickness(0, 5, 4, 5) };
                var removeLine = new Button { Content = "Seçili Satırı Sil", Height = 36, Margin = new Thickness(4, 5, 0, 5) };
                var lineActions = new UniformGrid { Columns = 2 }; lineActions.Children.Add(addLine); lineActions.Children.Add(removeLine);
                var form = CreateFormGrid(6); AddDialogRow(form, 0, "Tarih", date); AddDialogRow(form, 1, "Geçerlilik", validity); AddDialogRow(form, 2, "Döviz", currency); AddDialogRow(form, 3, "Belge kuru", exchangeRate); AddDialogRow(form, 4, "Fiş indirimi (%)", billDiscount); AddDialogRow(form, 5, "Fiş toplamı (TL)", billTotal);
                var narrationPanel = new StackPanel(); narrationPanel.Children.Add(new TextBlock { Text = "Belge açıklaması", Margin = new Thickness(0, 8, 0, 2) }); narrationPanel.Children.Add(narration);
                // The save button is the default button, so Enter triggers it; only invoices get
                // the draft-invoice caption.
                var save = new Button { Content = kind == "invoice" ? "Taslak Fatura Olarak Kaydet" : "Kaydet", Height = 42, Margin = new Thickness(12), IsDefault = true };
                _salesDocument.save = save;
                var root = new DockPanel(); DockPanel.SetDock(save, Dock.Bottom); root.Children.Add(save);
                var body = new StackPanel { Margin = new Thickness(12) };
                body.Children.Add(form); body.Children.Add(new TextBlock { Text = "Fatura satırları", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) }); body.Children.Add(LineGrid); body.Children.Add(lineActions); body.Children.Add(Totals); body.Children.Add(narrationPanel);
                root.Children.Add(new ScrollViewer { Content = body });
                Window = new Window { Title = title + " · " + customer.Name, Width = 820, Height = 760, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = root };
                // Add-line asks Yes, No or Cancel once lines exist: Yes with a selected line edits
                // that line, while No, or Yes with no selection, clears the selection so a new
                // line is added.
                addLine.Click += (sd, ev) => {
                    try
                    {
                        // products[0] is only a starting value; ChangeLineProduct uses the product
                        // solely to compare it with the selected line.
                        var product = products[0];
                        var answer = lines.Count > 0 ? MessageBox.Show("Listeden seçilen ürünü mevcut ürünle değiştirmek için Evet; listenin sonuna ayrı satır eklemek için Hayır seçin.", title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes) : MessageBoxResult.No;
                        if (answer == MessageBoxResult.Cancel) return;
                        if (answer == MessageBoxResult.Yes && LineGrid.SelectedItem is BrisaRaSalesLineDraft current) product = current.Product; else LineGrid.SelectedItem = null;
                        ChangeLineProduct(lines, products, taxes, product);
                        RefreshSalesLines();
                    }
                    catch (Exception ex) { CorelHost.Message("Ürün seçilemedi: " + ex.Message, title); }
                };
                // Double-clicking a line passes that line's own product, so ChangeLineProduct
                // edits the line in place.
                LineGrid.MouseDoubleClick += (sd, ev) => {
                    if (LineGrid.SelectedItem is BrisaRaSalesLineDraft line && line.Product != null)
                    {
                        ChangeLineProduct(lines, products, taxes, line.Product);
                        RefreshSalesLines();
                    }
                };
                // Removing requires a selected line and is refused when it is the last line, so a
                // document always keeps at least one line.
                removeLine.Click += (sd, ev) => {
                    if (!(LineGrid.SelectedItem is BrisaRaSalesLineDraft line)) return;
                    if (lines.Count == 1) { CorelHost.Message("Fatura en az bir satır içermelidir.", title); return; }
                    lines.Remove(line); RefreshSalesLines();
                };
                // While synchronizingBillFields is set, text changes in these three boxes do not
                // trigger a refresh.
                billDiscount.TextChanged += (sd, ev) => { if (!synchronizingBillFields) RefreshSalesLines(); };
                billTotal.TextChanged += (sd, ev) => { if (!synchronizingBillFields) RefreshSalesLines(); };
                exchangeRate.TextChanged += (sd, ev) => { if (!synchronizingBillFields) RefreshSalesLines(); };
                // The initial refresh fills Totals for the seeded lines before the window is
                // shown.
                RefreshSalesLines();
                save.Click += SaveSalesDocument_Click;
                // The cleanup callback unsubscribes the save handler and clears the window, grid
                // and totals references, but leaves _salesDocument itself assigned.
                PrepareModernWindow(Window, () => { save.Click -= SaveSalesDocument_Click; Window = null; LineGrid = null; Totals = null; return null; });
                // ShowDialog blocks until the window closes, so the handler's try block covers the
                // whole session.
                Window.ShowDialog();
            }
            catch (Exception ex) { CorelHost.Message(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None); }
        }

        // The open sales-document window: its state lives in SalesDocumentDialog.
        private SalesDocumentDialog _salesDocument;
        /// <summary>
        /// Getters return null when no dialog exists, but setters dereference _salesDocument and
        /// throw a NullReferenceException if it is null.
        /// </summary>
        private Window Window { get { return _salesDocument?.window; } set { _salesDocument.window = value; } }
        private DataGrid LineGrid { get { return _salesDocument?.lineGrid; } set { _salesDocument.lineGrid = value; } }
        private TextBlock Totals { get { return _salesDocument?.totals; } set { _salesDocument.totals = value; } }
        /// <summary>
        /// Reads as false when no dialog is open.
        /// </summary>
        private bool synchronizingBillFields { get { return _salesDocument != null && _salesDocument.synchronizingBillFields; } set { _salesDocument.synchronizingBillFields = value; } }

        /// <summary>Edits the selected line when it holds <paramref name="product"/>, otherwise adds a new line.</summary>
        private void ChangeLineProduct(List<BrisaRaSalesLineDraft> lines, List<BrisaRaProductSummary> products, List<BrisaRaLookupItem> taxes, BrisaRaProductSummary product)
        {
            // The selected line is edited only when it holds the given product and is still in
            // lines; in every other case EditLine receives null.
            var draft = LineGrid.SelectedItem as BrisaRaSalesLineDraft;
            // For example, after Yes on a selected line the product matches and that draft is
            // edited, while after No the selection is null and a new line is added.
            _salesDocument.EditLine(draft != null && draft.Product == product && lines.Contains(draft) ? draft : null);
        }

        private void RefreshSalesLines()
        {
            // When the bill-total box has keyboard focus, the refresh goes through
            // OnBillTotalChanged instead of refreshLineTotals.
            if (_salesDocument.billTotal.IsKeyboardFocused) _salesDocument.OnBillTotalChanged(_salesDocument.billTotal, null);
            else _salesDocument.refreshLineTotals();
        }

        /// <summary>
        /// A named method rather than a lambda lets the cleanup callback remove exactly this
        /// handler with -=.
        /// </summary>
        private void SaveSalesDocument_Click(object sender, RoutedEventArgs e)
        {
            _salesDocument.OnSaveClick(sender, e);
        }
    }
}
