/*
 * Runs the customer panel of the control: a debounced combo-box search filters an in-memory
 * customer list fetched once from the API, and choosing a customer loads paged invoices, orders,
 * quotations and products for a date range in parallel. Each load takes a new number from a
 * version counter and, after its awaits, applies results only if that number is still current and
 * the same customer is still selected. Paging buttons and a debounced product search reload parts
 * of the view. Product images come from a disk cache or are downloaded with limited concurrency,
 * and double-clicking a document row opens its preview.
 */
namespace VallaBex.Addin
{
    public partial class ControlUI : System.Windows.Controls.UserControl
    {
        async void CustomerSearchTimer_Tick(object sender, System.EventArgs e)
        {
            // Stopping the timer makes each tick fire once, so the search runs only after typing
            // has paused for one interval.
            _customerSearchTimer.Stop();
            await LoadCustomersAsync(CustomerSelector.Text);
        }

        async System.Threading.Tasks.Task LoadCustomersAsync(string search)
        {
            // These early returns come before the version bump, so they do not cancel a search
            // that is already running.
            if (!_licenseActive) return;
            if (_apiClient == null) LoadApiSettingsIntoForm();
            if (_apiSettings == null || string.IsNullOrWhiteSpace(_apiSettings.ApiKey))
                { BrisaRaStatusText.Text = "Ayarlar sekmesinden API adresini ve API anahtarını kaydedin."; return; }

            // Any newer search, or a customer selection, raises the counter while this one awaits,
            // and the check before the combo box is updated then drops this result.
            int searchVersion = ++_customerSearchVersion;
            try
            {
                BrisaRaStatusText.Text = "Cariler yükleniyor…";
                string typed = search ?? string.Empty;
                var cache = await EnsureCustomerCacheAsync();
                string normalized = NormalizeTurkishSearch(typed);
                // Both the query and each customer's name and email go through the same
                // normalization, so matching ignores case the Turkish way. An empty query shows a
                // copy of the whole cache.
                var customers = string.IsNullOrEmpty(normalized)
                    ? new System.Collections.Generic.List<BrisaRaCustomer>(cache)
                    : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(cache,
                        x => NormalizeTurkishSearch(x.Name).Contains(normalized) || NormalizeTurkishSearch(x.Email).Contains(normalized)));
                // When nothing local matches, the raw typed text is sent to the server. New
                // customers are merged into the shared cache, with duplicates skipped by
                // CustomerId, and the list is filtered again locally. A server match whose name
                // and email do not contain the normalized text is cached but not shown.
                if (customers.Count == 0 && !string.IsNullOrEmpty(normalized))
                {
                    foreach (var match in await _apiClient.GetCustomersAsync(typed))
                        if (!System.Linq.Enumerable.Any(cache, x => x.CustomerId == match.CustomerId)) cache.Add(match);
                    customers = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(cache,
                        x => NormalizeTurkishSearch(x.Name).Contains(normalized) || NormalizeTurkishSearch(x.Email).Contains(normalized)));
                }
                if (searchVersion != _customerSearchVersion) return;
                // The flag makes CustomerSelector_SelectionChanged ignore the selection changes
                // caused by swapping ItemsSource and clearing SelectedIndex. Text is set back to
                // the typed value so the box keeps what the user typed.
                _updatingCustomerSelector = true;
                try
                {
                    _visibleCustomers = customers;
                    CustomerSelector.ItemsSource = customers;
                    CustomerSelector.SelectedIndex = -1;
                    CustomerSelector.Text = typed;
                    CustomerSelector.IsDropDownOpen = true;
                }
                finally { _updatingCustomerSelector = false; }
                _customersLoaded = true;
                BrisaRaStatusText.Text = customers.Count.ToString() + " cari bulundu.";
            }
            catch (System.Exception ex) { BrisaRaStatusText.Text = "Cari listesi alınamadı: " + ex.Message; }
        }

        async System.Threading.Tasks.Task<System.Collections.Generic.List<BrisaRaCustomer>> EnsureCustomerCacheAsync()
        {
            // The first call starts one request and stores its task, so callers that arrive while
            // it is pending await the same request instead of starting another.
            if (_customerCache != null) return _customerCache;
            if (_customerCacheTask == null) _customerCacheTask = _apiClient.GetCustomersAsync(string.Empty);
            // On failure the stored task is cleared, so the next call retries instead of
            // rethrowing the same fault. The returned list is the cache itself, and
            // LoadCustomersAsync adds to it directly.
            try { _customerCache = await _customerCacheTask; return _customerCache; }
            catch { _customerCacheTask = null; throw; }
        }

        static string NormalizeTurkishSearch(string value)
        {
            return (value ?? string.Empty).Trim()
                .Replace("İ", "i").Replace("I", "ı")
                .ToLower(new global::System.Globalization.CultureInfo("tr-TR"));
        }

        async void CustomerSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes made while LoadCustomersAsync fills the list are ignored here.
            if (_updatingCustomerSelector) return;
            var customer = CustomerSelector.SelectedItem as BrisaRaCustomer;
            if (customer == null) return;
            // Stopping the pending search and raising its version keeps a search that is still in
            // flight from reopening the drop-down over the customer just chosen.
            _customerSearchTimer.Stop();
            _customerSearchVersion++;
            ResetCustomerPages();
            await LoadCustomerDetailsAsync(customer);
        }

        async void DocumentDate_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var customer = CustomerSelector?.SelectedItem as BrisaRaCustomer;
            // The reload runs only when a customer is selected and both dates are set. All pages
            // go back to 1 because the row counts change with the range.
            if (customer != null && DocumentFromDate.SelectedDate.HasValue && DocumentToDate.SelectedDate.HasValue)
            {
                ResetCustomerPages();
                await LoadCustomerDetailsAsync(customer);
            }
        }

        async void RefreshCustomerDetails_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var customer = CustomerSelector.SelectedItem as BrisaRaCustomer;
            // Passing true hands forceRefresh to every API call for this customer.
            if (customer != null) await LoadCustomerDetailsAsync(customer, true);
        }

        void ResetCustomerPages()
        {
            _invoicePage = _orderPage = _quotationPage = _productPage = 1;
        }

        async void PageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button's Tag has the form kind:delta. For example, "invoice:-1" on page 3 of 5
            // gives Max(1, Min(5, 2)) = 2. When the total is still 0 the result is clamped to 1,
            // and a malformed Tag does nothing.
            var parts = ((sender as System.Windows.Controls.Button)?.Tag as string ?? "").Split(':');
            int delta;
            if (parts.Length != 2 || !int.TryParse(parts[1], out delta)) return;
            if (parts[0] == "invoice") _invoicePage = System.Math.Max(1, System.Math.Min(_invoiceTotalPages, _invoicePage + delta));
            else if (parts[0] == "order") _orderPage = System.Math.Max(1, System.Math.Min(_orderTotalPages, _orderPage + delta));
            else if (parts[0] == "quotation") _quotationPage = System.Math.Max(1, System.Math.Min(_quotationTotalPages, _quotationPage + delta));
            else if (parts[0] == "product") _productPage = System.Math.Max(1, System.Math.Min(_productTotalPages, _productPage + delta));
            // Product paging reloads only the products. Any other kind, including an unknown one,
            // reloads the full details with the current page numbers.
            var customer = CustomerSelector.SelectedItem as BrisaRaCustomer;
            if (customer != null)
            {
                if (parts[0] == "product") await LoadCustomerProductsAsync(customer);
                else await LoadCustomerDetailsAsync(customer);
            }
        }

        void ProductSearchText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Each keystroke goes back to the first page and restarts the countdown, so
            // ProductSearchTimer_Tick runs once after typing stops.
            _productPage = 1;
            _productSearchTimer.Stop();
            _productSearchTimer.Start();
        }

        async void ProductSearchTimer_Tick(object sender, System.EventArgs e)
        {
            _productSearchTimer.Stop();
            var customer = CustomerSelector.SelectedItem as BrisaRaCustomer;
            if (customer != null) await LoadCustomerProductsAsync(customer);
        }

        async System.Threading.Tasks.Task LoadCustomerProductsAsync(BrisaRaCustomer customer, bool forceRefresh = false)
        {
            // Raising this counter also invalidates products that LoadCustomerDetailsAsync has
            // requested but not yet shown, so the newer search wins.
            int productsVersion = ++_customerProductsVersion;
            string searchText = ProductSearchText == null ? string.Empty : ProductSearchText.Text;
            try
            {
                var products = await _apiClient.GetCustomerProductsAsync(customer.CustomerId, _productPage, CustomerPageSize, searchText, forceRefresh);
                var selected = CustomerSelector.SelectedItem as BrisaRaCustomer;
                // The result is dropped if a newer product load started or the selection moved to
                // another customer while the request ran.
                if (productsVersion != _customerProductsVersion || selected == null || selected.CustomerId != customer.CustomerId) return;
                CustomerProductList.ItemsSource = products.Items;
                // The relevance check is passed to the image download, so queued downloads stop
                // once a newer product list replaces this one.
                StartProductImageLoad(products.Items, () => productsVersion == _customerProductsVersion);
                _productTotalPages = products.TotalPages;
                ProductPageText.Text = PageText(products);
            }
            catch (System.Exception ex)
            {
                // A failure from a superseded request is not reported, so it cannot overwrite the
                // status of a newer one.
                if (productsVersion == _customerProductsVersion)
                    BrisaRaStatusText.Text = "Ürün araması yapılamadı: " + ex.Message;
            }
        }

        async System.Threading.Tasks.Task LoadCustomerDetailsAsync(BrisaRaCustomer customer, bool forceRefresh = false)
        {
            // Both counters are raised, so this call supersedes both earlier detail loads and
            // product-only loads. The lists are cleared at once and stay empty if loading fails.
            int detailsVersion = ++_customerDetailsVersion;
            int productsVersion = ++_customerProductsVersion;
            InvoiceList.ItemsSource = null;
            OrderList.ItemsSource = null;
            QuotationList.ItemsSource = null;
            CustomerProductList.ItemsSource = null;
            BrisaRaStatusText.Text = customer.Name + " seçildi; belgeler ve ürünler yükleniyor…";

            try
            {
                // A missing start date means one month before today, and a missing end date means
                // today. A reversed range throws here and is reported by the catch below.
                var fromDate = (DocumentFromDate.SelectedDate ?? System.DateTime.Today.AddMonths(-1)).Date;
                var toDate = (DocumentToDate.SelectedDate ?? System.DateTime.Today).Date;
                if (fromDate > toDate) throw new System.InvalidOperationException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
                var invoicesTask = _apiClient.GetCustomerDocumentsAsync(customer.CustomerId, "invoice", fromDate, toDate, _invoicePage, CustomerPageSize, forceRefresh);
                var ordersTask = _apiClient.GetCustomerDocumentsAsync(customer.CustomerId, "order", fromDate, toDate, _orderPage, CustomerPageSize, forceRefresh);
                var quotationsTask = _apiClient.GetCustomerDocumentsAsync(customer.CustomerId, "quotation", fromDate, toDate, _quotationPage, CustomerPageSize, forceRefresh);
                string searchText = ProductSearchText == null ? string.Empty : ProductSearchText.Text;
                var productsTask = _apiClient.GetCustomerProductsAsync(customer.CustomerId, _productPage, CustomerPageSize, searchText, forceRefresh);
                // The four requests run at the same time. If any of them fails, none of the lists
                // is filled, and reading Result afterwards does not block because all tasks are
                // complete.
                await System.Threading.Tasks.Task.WhenAll(invoicesTask, ordersTask, quotationsTask, productsTask);
                var selected = CustomerSelector.SelectedItem as BrisaRaCustomer;
                if (detailsVersion != _customerDetailsVersion || selected == null || selected.CustomerId != customer.CustomerId) return;
                InvoiceList.ItemsSource = invoicesTask.Result.Items;
                OrderList.ItemsSource = ordersTask.Result.Items;
                QuotationList.ItemsSource = quotationsTask.Result.Items;
                // Products are skipped if a product search started after this call. The status
                // line below still counts this call's product total.
                if (productsVersion == _customerProductsVersion)
                {
                    CustomerProductList.ItemsSource = productsTask.Result.Items;
                    StartProductImageLoad(productsTask.Result.Items, () => productsVersion == _customerProductsVersion);
                    _productTotalPages = productsTask.Result.TotalPages;
                    ProductPageText.Text = PageText(productsTask.Result);
                }
                _invoiceTotalPages = invoicesTask.Result.TotalPages;
                _orderTotalPages = ordersTask.Result.TotalPages;
                _quotationTotalPages = quotationsTask.Result.TotalPages;
                InvoicePageText.Text = PageText(invoicesTask.Result);
                OrderPageText.Text = PageText(ordersTask.Result);
                QuotationPageText.Text = PageText(quotationsTask.Result);
                BrisaRaStatusText.Text = customer.Name + ": " + invoicesTask.Result.TotalCount.ToString() + " fatura, "
                    + ordersTask.Result.TotalCount.ToString() + " sipariş, " + quotationsTask.Result.TotalCount.ToString() + " teklif, "
                    + productsTask.Result.TotalCount.ToString() + " ürün.";
            }
            catch (System.Exception ex)
            {
                if (detailsVersion == _customerDetailsVersion)
                    BrisaRaStatusText.Text = customer.Name + " verileri alınamadı: " + ex.Message;
            }
        }

        static string PageText<T>(BrisaRaPage<T> page)
        {
            // For example, page 2 of 5 with 93 rows gives "2 / 5  (93)".
            return page.Page.ToString() + " / " + page.TotalPages.ToString() + "  (" + page.TotalCount.ToString() + ")";
        }

        string ProductImageCacheDirectory()
        {
            string directory = global::System.IO.Path.Combine(_dataDirectory, "ProductImages");
            // CreateDirectory does nothing when the folder already exists, so each call can safely
            // make sure it is there.
            global::System.IO.Directory.CreateDirectory(directory);
            return directory;
        }

        string ProductImageCachePath(string cacheDirectory, BrisaRaCustomerProduct product)
        {
            return global::System.IO.Path.Combine(cacheDirectory, _productImageCacheKey.FileName(_apiClient.CurrentCompanyId, product.ProductId, product.ImageUrl));
        }

        /// <summary>
        /// Products whose non-empty file is already on disk get LocalImagePath at once. The rest
        /// that have an image URL are returned for download, and products without a URL are
        /// skipped. A product whose path lookup throws is neither assigned nor returned. Null input
        /// gives an empty list.
        /// </summary>
        System.Collections.Generic.List<BrisaRaCustomerProduct> ApplyCachedProductImages(System.Collections.Generic.IEnumerable<BrisaRaCustomerProduct> products)
        {
            var missing = new System.Collections.Generic.List<BrisaRaCustomerProduct>();
            if (products == null) return missing;
            string cacheDirectory = ProductImageCacheDirectory();
            foreach (var product in products)
            {
                if (string.IsNullOrWhiteSpace(product.ImageUrl)) continue;
                try
                {
                    string path = ProductImageCachePath(cacheDirectory, product);
                    if (global::System.IO.File.Exists(path) && new global::System.IO.FileInfo(path).Length > 0)
                        product.LocalImagePath = path;
                    else missing.Add(product);
                }
                catch { }
            }
            return missing;
        }

        async System.Threading.Tasks.Task DownloadMissingProductImagesAsync(System.Collections.Generic.List<BrisaRaCustomerProduct> products, System.Func<bool> stillRelevant)
        {
            if (products == null || products.Count == 0) return;
            string cacheDirectory = ProductImageCacheDirectory();
            // The semaphore limits downloads to ProductImageDownloadConcurrency at a time. It is
            // disposed only after WhenAll, when every lambda has released it.
            using (var gate = new global::System.Threading.SemaphoreSlim(ProductImageDownloadConcurrency))
            await System.Threading.Tasks.Task.WhenAll(
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(products, async product =>
                {
                    await gate.WaitAsync();
                    try
                    {
                        // Relevance is checked after a slot is taken, so downloads still waiting
                        // when the list is replaced exit without a request.
                        if (stillRelevant != null && !stillRelevant()) return;
                        string scope = _apiClient.CurrentCompanyId.ToString("N") + product.ProductId.ToString("N");
                        string path = ProductImageCachePath(cacheDirectory, product);
                        // The file is checked again because it may have been written since
                        // ApplyCachedProductImages looked. An empty reply writes nothing and
                        // leaves the product without a path.
                        if (!global::System.IO.File.Exists(path) || new global::System.IO.FileInfo(path).Length == 0)
                        {
                            byte[] data = await _apiClient.GetProductImageAsync(product.ProductId);
                            if (data.Length == 0) return;
                            global::System.IO.File.WriteAllBytes(path, data);
                            // After the new file is written, other cached files for the same
                            // company and product are deleted, so only the current image stays on
                            // disk.
                            PruneOldProductImageCacheFiles(cacheDirectory, scope, path);
                        }
                        // The path is set through the dispatcher queue, on the thread that owns
                        // the control.
                        Dispatcher.BeginInvoke(new global::System.Action(() => product.LocalImagePath = path));
                    }
                    catch { }
                    finally { gate.Release(); }
                })));
        }

        void StartProductImageLoad(System.Collections.Generic.IEnumerable<BrisaRaCustomerProduct> products, System.Func<bool> stillRelevant)
        {
            var missing = ApplyCachedProductImages(products);
            // The download is started but not awaited, so the list shows at once and images fill
            // in as they arrive.
            if (missing.Count > 0) DownloadMissingProductImagesAsync(missing, stillRelevant);
        }

        static void PruneOldProductImageCacheFiles(string cacheDirectory, string scope, string keepPath)
        {
            try
            {
                // The scope is the company id and product id joined, so only files with that
                // prefix followed by a dash and ending in .img are touched. The file being kept is
                // matched case-insensitively.
                foreach (var file in global::System.IO.Directory.EnumerateFiles(cacheDirectory, scope + "-*.img"))
                {
                    if (global::System.String.Equals(file, keepPath, global::System.StringComparison.OrdinalIgnoreCase)) continue;
                    try { global::System.IO.File.Delete(file); }
                    catch { }
                }
            }
            catch { }
        }

        static bool IsMouseOverDataRow(System.Windows.RoutedEventArgs e)
        {
            // The walk goes up the visual tree from the clicked element. A column header found
            // first means false, a row means true, and reaching the root, as on empty grid space,
            // means false.
            for (var source = e.OriginalSource as System.Windows.DependencyObject; source != null; source = System.Windows.Media.VisualTreeHelper.GetParent(source))
            {
                if (source is System.Windows.Controls.Primitives.DataGridColumnHeader) return false;
                if (source is System.Windows.Controls.DataGridRow) return true;
            }
            return false;
        }

        /// <summary>
        /// The handler can serve any grid whose selected item is a BrisaRaDocument, using the
        /// document's Kind and DocumentId to fetch the detail before showing the preview.
        /// </summary>
        async void DocumentList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!IsMouseOverDataRow(e)) return;
            var selected = (sender as System.Windows.Controls.DataGrid)?.SelectedItem as BrisaRaDocument;
            if (selected == null) return;
            try
            {
                var detail = await _apiClient.GetDocumentDetailAsync(selected.Kind, selected.DocumentId);
                await ShowDocumentPreviewAsync(detail);
            }
            catch (System.Exception ex)
            {
                // Failures from either the fetch or the preview are shown in a modal message with
                // an exclamation icon, not in the status line.
                CorelHost.Message("Belge ön izlemesi alınamadı: " + ex.Message, "BrisaRa",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation, System.Windows.MessageBoxResult.None);
            }
        }
    }
}
