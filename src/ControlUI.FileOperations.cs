/*
 * Drives the file-operations tab and the settings/license side of the add-in panel. Picking a
 * customer loads up to 200 of its products from the API. A background scan then flags products
 * with a local .cdr design. Picking a product loads its order lines, the server's design files and
 * business context. The buttons download and open, open local, save local or upload the active
 * document. Shared counters (_fileCustomerSearchVersion, _fileProductLoadVersion) and the
 * _updatingFileCustomerSelector flag discard stale async results and mute handlers during
 * programmatic updates. Local files sit under root/company/customer/product, each level named from
 * cleaned names or codes, falling back to the 32-digit "N" form of the id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace VallaBex.Addin
{
    public partial class ControlUI
    {
        /// <summary>
        /// Each call takes a new version number; if another search starts during the await, this
        /// call's result is dropped. Example: typing gives calls 5 and 6; if call 5 returns after 6
        /// began, 5 != 6 and it returns without touching the list.
        /// </summary>
        private async Task LoadFileCustomersAsync(string search)
        {
            int version = ++_fileCustomerSearchVersion;
            try
            {
                List<BrisaRaCustomer> customers = await _apiClient.GetCustomersAsync(search);
                if (version != _fileCustomerSearchVersion) return;
                // The flag makes the selection handlers ignore the SelectionChanged events raised
                // by swapping ItemsSource and clearing SelectedIndex below.
                _updatingFileCustomerSelector = true;
                try
                {
                    // Swapping ItemsSource and clearing the selection can replace the editable
                    // text, so what the user typed is saved here and written back afterwards.
                    string text = FileCustomerSelector.Text;
                    FileCustomerSelector.ItemsSource = customers;
                    FileCustomerSelector.SelectedIndex = -1;
                    // The drop-down is opened only for a real search, so an empty-text load fills
                    // the list without popping it open.
                    FileCustomerSelector.Text = text; if (!string.IsNullOrWhiteSpace(search)) FileCustomerSelector.IsDropDownOpen = true;
                }
                finally { _updatingFileCustomerSelector = false; }
                _fileCustomersLoaded = true;
                FileOperationsStatusText.Text = customers.Count.ToString() + " müşteri bulundu.";
            }
            catch (Exception ex)
            {
                // On failure the previous customer list stays in place and only the status line
                // reports the error.
                FileOperationsStatusText.Text = "Müşteriler alınamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Clears the product and file lists before anything else so a list from the previous
        /// customer is never shown next to the new one.
        /// </summary>
        private async void FileCustomerSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingFileCustomerSelector) return;
            BrisaRaCustomer customer = FileCustomerSelector.SelectedItem as BrisaRaCustomer;
            FileProductList.ItemsSource = null;
            ProductDesignFileList.ItemsSource = null;
            UpdateOpenLocalButtonState();
            FileSelectionText.Text = customer == null ? "Müşteri ve ürün seçin." : customer.Name + " • Ürün seçin";
            // Bumping the product version makes any product load still in flight discard its
            // result once the selection is cleared.
            if (customer == null) { _fileProductLoadVersion++; return; }
            // A pending customer search would replace the list and undo this choice, so its timer
            // is stopped.
            _fileCustomerSearchTimer.Stop();
            // Clearing the search text raises TextChanged, which restarts the product timer;
            // stopping it afterwards cancels that restart so only the load below runs.
            FileProductSearchText.Text = string.Empty;
            _fileProductSearchTimer.Stop();
            await LoadFileProductsAsync(customer);
        }

        /// <summary>
        /// Returns when the field is still null or during programmatic updates; otherwise each
        /// keystroke restarts the timer, so a load happens only after typing pauses.
        /// </summary>
        private void FileProductSearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (FileProductSearchText == null || _updatingFileCustomerSelector) return;
            _fileProductSearchTimer.Stop(); _fileProductSearchTimer.Start();
        }

        private async void FileProductSearchTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the tick fires once per pause instead of repeating.
            _fileProductSearchTimer.Stop();
            BrisaRaCustomer customer = FileCustomerSelector.SelectedItem as BrisaRaCustomer;
            if (customer != null) await LoadFileProductsAsync(customer);
        }

        /// <summary>
        /// Requests page 1 with up to 200 items filtered by the search box. The result is applied
        /// only if this is still the newest load and the same customer (by id) is still selected.
        /// The version is captured in delegates handed to the image loader and the local-design
        /// marker so their late completions can check it too.
        /// </summary>
        private async Task LoadFileProductsAsync(BrisaRaCustomer customer)
        {
            int version = ++_fileProductLoadVersion;
            try
            {
                FileOperationsStatusText.Text = customer.Name + " ürünleri yükleniyor…";
                BrisaRaPage<BrisaRaCustomerProduct> page = await _apiClient.GetCustomerProductsAsync(customer.CustomerId, 1, 200, FileProductSearchText.Text, false);
                // Both checks are needed: the version catches a newer load for the same customer,
                // the id check catches a customer change that did not bump the version.
                if (version != _fileProductLoadVersion || !(FileCustomerSelector.SelectedItem is BrisaRaCustomer current) || current.CustomerId != customer.CustomerId) return;
                FileProductList.ItemsSource = page.Items;
                StartProductImageLoad(page.Items, delegate { return version == _fileProductLoadVersion; });
                UpdateOpenLocalButtonState();
                ProductDesignFileList.ItemsSource = null;
                FileSelectionText.Text = customer.Name + " • Ürün seçin";
                // TotalCount comes from the server, so with 350 matches the text says 350 while
                // the list holds at most the 200 requested items.
                FileOperationsStatusText.Text = page.TotalCount.ToString() + " ürün bulundu.";
                // Not awaited; it runs after the list is shown and appends to this exact status
                // text only if nothing has overwritten it by then.
                MarkLocalDesignFilesAsync(customer, page.Items, delegate { return version == _fileProductLoadVersion; }, FileOperationsStatusText.Text);
            }
            catch (Exception ex)
            {
                // An error from a superseded load is not shown, so it cannot overwrite the status
                // of the current one.
                if (version == _fileProductLoadVersion)
                    FileOperationsStatusText.Text = "Ürünler alınamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Order lines are refreshed in both branches; the server files and business context are
        /// loaded only when a product is selected, one after another.
        /// </summary>
        private async void FileProductList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingFileCustomerSelector) return;
            UpdateOpenLocalButtonState();
            if (!(FileProductList.SelectedItem is BrisaRaCustomerProduct))
            {
                await RefreshOrderLinesAsync(false, null);
                return;
            }
            await RefreshOrderLinesAsync(false, null);
            await RefreshDesignFilesAsync();
            await RefreshSelectionBusinessContextAsync();
        }

        /// <summary>
        /// Besides reading both selections, it writes the selection text: a prompt when either is
        /// missing, otherwise the current selection.
        /// </summary>
        private bool TryGetFileSelection(out BrisaRaCustomer customer, out BrisaRaCustomerProduct product)
        {
            customer = FileCustomerSelector.SelectedItem as BrisaRaCustomer;
            product = FileProductList.SelectedItem as BrisaRaCustomerProduct;
            if (customer == null || product == null)
            {
                FileSelectionText.Text = "Müşteri ve ürün seçin.";
                return false;
            }
            UpdateFileSelectionText();
            return true;
        }

        /// <summary>
        /// Builds "&lt;code&gt; &lt;short name&gt;.cdr" from the cleaned parts, dropping blank
        /// ones; with neither part left the name is "tasarim.cdr". Example: code "P12" and short
        /// name "Kutu" give "P12 Kutu.cdr".
        /// </summary>
        private static string ProductLocalDesignFileName(BrisaRaCustomerProduct product)
        {
            string shortName = ShortenProductNameForFile(product?.ProductName);
            List<string> parts = new[] { product?.ProductCode, shortName }.Select(BaskiFileNameText).Where(part => !string.IsNullOrWhiteSpace(part)).ToList();
            return (parts.Count > 0 ? string.Join(" ", parts) : "tasarim") + ".cdr";
        }

        /// <summary>
        /// Keeps only the text before the first digit, with spaces and the marks - _ , . trimmed
        /// from both ends. Example: "Etiket - 10x15" has its first digit at index 9, giving "Etiket
        /// - ", then "Etiket". A name starting with a digit, or a result longer than
        /// ProductFileNameMaxLength, yields an empty string.
        /// </summary>
        private static string ShortenProductNameForFile(string productName)
        {
            string name = (productName ?? string.Empty).Trim();
            if (name.Length == 0) return string.Empty;

            int digit = -1;
            for (int i = 0; i < name.Length; i++)
            {
                if (char.IsDigit(name[i])) { digit = i; break; }
            }
            string beforeSize = digit < 0 ? name : (digit == 0 ? string.Empty : name.Substring(0, digit));
            beforeSize = beforeSize.Trim().Trim('-', '_', ',', '.').Trim();
            return beforeSize.Length > 0 && beforeSize.Length <= ProductFileNameMaxLength ? beforeSize : string.Empty;
        }
        /// <summary>
        /// Always the current naming scheme under LocalDesignRoot; it is the path used for new
        /// saves and in the not-found message.
        /// </summary>
        private string ProductLocalDesignPath(BrisaRaCustomer customer, BrisaRaCustomerProduct product)
        {
            return Path.Combine(ProductLocalDirectory(customer, product, false), ProductLocalDesignFileName(product));
        }

        /// <summary>
        /// Returns the most recently written .cdr in the folder, or null when the folder is missing
        /// or has none.
        /// </summary>
        private static string FindExistingLocalDesignFile(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
            return Directory.GetFiles(directory, "*.cdr")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Tries the exact current-scheme path first. After that it looks under the company folder
        /// that exists on disk, trying the customer folder by code and by id, and inside each the
        /// product folder by code and by id. It returns the newest .cdr of the first folder that
        /// has one, so named folders win over id folders.
        /// </summary>
        private string FindExistingLocalDesignFileAnyScheme(BrisaRaCustomer customer, BrisaRaCustomerProduct product)
        {
            string current = ProductLocalDesignPath(customer, product);
            if (File.Exists(current)) return current;

            // Eski kimlik şemalarıyla kaydedilmiş dosyaları da bul (ör. ürün adından türeyen klasör adı).
            string root = _apiSettings?.LocalDesignRoot;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
            string companyDir = ResolveExistingCompanyDirectory(root);
            if (companyDir == null) return null;

            string customerGuid = Path.Combine(companyDir, customer.CustomerId.ToString("N"));
            // Distinct avoids scanning the same folder twice when the named folder already fell
            // back to the id.
            foreach (string customerDir in new[] { Path.Combine(companyDir, CustomerLocalFolderName(customer)), customerGuid }.Distinct())
            {
                if (!Directory.Exists(customerDir)) continue;
                string productGuid = Path.Combine(customerDir, product.ProductId.ToString("N"));
                foreach (string productDir in new[] { Path.Combine(customerDir, ProductLocalFolderName(product)), productGuid }.Distinct())
                {
                    string found = FindExistingLocalDesignFile(productDir);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The customer's local design folders (current and legacy schemes), scanned at most once a minute.
        /// Files are indexed by product folder name. Safe to call from worker threads.
        /// </summary>
        private LocalDesignEntry GetOrScanLocalDesignEntry(BrisaRaCustomer customer)
        {
            // The key joins the root, company id and customer id, so changing the root or the
            // company never reuses another scan.
            string root = _apiSettings?.LocalDesignRoot;
            string key = (root ?? "") + "|" + _apiClient.CurrentCompanyId.ToString("N") + "|" + customer.CustomerId.ToString("N");
            // The disk scan runs inside the lock, so concurrent callers for a cold key wait for
            // one scan rather than each scanning.
            lock (_localDesignScanLock)
            {
                if (_localDesignCache.TryGetValue(key, out LocalDesignEntry cached) && !cached.Stale
                    && DateTime.UtcNow - cached.ScannedAtUtc < LocalDesignRescanInterval) return cached;
                // A fresh entry replaces the old one as a whole; when the root or company folder
                // is missing it stays empty and that empty result is cached too.
                var entry = new LocalDesignEntry { ScannedAtUtc = DateTime.UtcNow };
                string company = string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) ? null : ResolveExistingCompanyDirectory(root);
                if (company != null)
                {
                    // Both the code-named and the id-named customer folders feed the same entry,
                    // so products saved under either scheme are found.
                    foreach (string customerDir in new[] { Path.Combine(company, CustomerLocalFolderName(customer)), Path.Combine(company, customer.CustomerId.ToString("N")) }.Distinct(StringComparer.OrdinalIgnoreCase))
                        LocalDesignScan.AddProductFolders(customerDir, entry.Files);
                }
                _localDesignCache[key] = entry;
                return entry;
            }
        }

        /// <summary>
        /// Concatenates the files listed under the product's code-named and id-named folders; a
        /// folder absent from the entry contributes nothing.
        /// </summary>
        private static IEnumerable<string> EntryProductFiles(LocalDesignEntry entry, BrisaRaCustomerProduct product)
        {
            return new[] { ProductLocalFolderName(product), product.ProductId.ToString("N") }.Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(folder => entry.Files.TryGetValue(folder, out List<string> files) ? files : new List<string>());
        }

        private static bool EntryHasProductDesign(LocalDesignEntry entry, BrisaRaCustomerProduct product)
        {
            return EntryProductFiles(entry, product).Any();
        }

        /// <summary>
        /// Matching against the line's file stem is left to LocalDesignScan.HasOrderLineFile over
        /// all of the product's files.
        /// </summary>
        private static bool EntryHasOrderLineDesign(LocalDesignEntry entry, BrisaRaCustomerProduct product, BrisaRaOrderLine line)
        {
            return LocalDesignScan.HasOrderLineFile(EntryProductFiles(entry, product), OrderLineFileStem(line));
        }

        /// <summary>
        /// Entries are marked stale rather than removed, so the next lookup for each key rescans
        /// regardless of its age.
        /// </summary>
        private void InvalidateLocalDesignScan()
        {
            lock (_localDesignScanLock)
            {
                foreach (LocalDesignEntry entry in _localDesignCache.Values) entry.Stale = true;
            }
        }

        /// <summary>
        /// Fire-and-forget: the folder scan runs on the thread pool so disk access does not block
        /// the UI, and the flags are applied back on the caller's context. marks[i] belongs to
        /// products[i] because Select keeps the order. Being async void, it catches every exception
        /// itself so none escapes to the dispatcher.
        /// </summary>
        private async void MarkLocalDesignFilesAsync(BrisaRaCustomer customer, List<BrisaRaCustomerProduct> products, Func<bool> stillCurrent, string statusText)
        {
            if (customer == null || products == null || products.Count == 0 || _apiClient == null) return;
            try
            {
                List<bool> marks = await Task.Run(() =>
                {
                    LocalDesignEntry entry = GetOrScanLocalDesignEntry(customer);
                    return products.Select(product => EntryHasProductDesign(entry, product)).ToList();
                });
                // Drops the result when a newer product load has started, since these product
                // objects may no longer be displayed.
                if (!stillCurrent()) return;
                for (int i = 0; i < products.Count; i++) products[i].HasLocalDesignFile = marks[i];
                UpdateOpenLocalButtonState();
                int count = marks.Count(mark => mark);
                // Example: status "120 ürün bulundu." with 3 matches becomes "120 ürün bulundu. 3
                // tanesinin yerel tasarımı var."; if another action changed the status meanwhile,
                // it is left alone.
                if (count > 0 && FileOperationsStatusText.Text == statusText)
                    FileOperationsStatusText.Text = statusText + " " + count + " tanesinin yerel tasarımı var.";
            }
            catch (Exception ex)
            {
                if (stillCurrent() && FileOperationsStatusText.Text == statusText)
                    FileOperationsStatusText.Text = statusText + " Yerel tasarımlar taranamadı: " + ExplainLocalFolderError(ex);
            }
        }

        /// <summary>
        /// Runs on the caller's thread, so a stale or expired cache means a disk scan there before
        /// the lines are flagged.
        /// </summary>
        private void MarkOrderLinesWithLocalDesign(BrisaRaCustomer customer, BrisaRaCustomerProduct product, List<BrisaRaOrderLine> lines)
        {
            LocalDesignEntry entry = GetOrScanLocalDesignEntry(customer);
            foreach (BrisaRaOrderLine line in lines) line.HasLocalDesignFile = EntryHasOrderLineDesign(entry, product, line);
        }

        /// <summary>
        /// Turns file-system exceptions into user guidance. FileNotFoundException and
        /// DirectoryNotFoundException derive from IOException, so they must be tested before the
        /// generic IOException branch below.
        /// </summary>
        private static string ExplainLocalFolderError(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
                return "Klasöre veya dosyaya erişim izni yok. Yerel tasarım klasörünü Ayarlar sekmesinden kontrol edin.\n" + ex.Message;
            if (ex is FileNotFoundException missingFile)
                return ex.Message + (string.IsNullOrWhiteSpace(missingFile.FileName) ? "" : "\nBeklenen konum: " + missingFile.FileName);
            if (ex is DirectoryNotFoundException || ex is DriveNotFoundException)
                return "Klasör bulunamadı. Yerel tasarım klasörü silinmiş, taşınmış ya da ağ sürücüsü bağlı değil olabilir.\n" + ex.Message;
            if (ex is PathTooLongException)
                return "Dosya yolu Windows için çok uzun. Yerel tasarım klasörünü daha kısa bir yola taşıyın.";
            // Keeps the low 16 bits of the HResult as the Win32 error code; for example 0x80070020
            // gives 0x20, which is 32.
            int win32 = ex.HResult & 0xFFFF;
            if (ex is IOException && (win32 == 32 || win32 == 33))
                return "Dosya başka bir programda açık. Dosyayı kapatıp yeniden deneyin.\n" + ex.Message;
            return ex.Message;
        }

        /// <summary>
        /// A selected order line decides the button state; only without one does the product's flag
        /// apply. The null checks cover calls made before the controls exist.
        /// </summary>
        private void UpdateOpenLocalButtonState()
        {
            if (OpenLocalDesignFileButton == null) return;
            BrisaRaCustomerProduct product = FileProductList == null ? null : FileProductList.SelectedItem as BrisaRaCustomerProduct;
            BrisaRaOrderLine line = SelectedOrderLine;
            OpenLocalDesignFileButton.IsEnabled = line != null ? line.HasLocalDesignFile : product != null && product.HasLocalDesignFile;
        }

        /// <summary>
        /// Uses the current company folder name without the legacy fallback, so new downloads and
        /// saves always go to the current scheme.
        /// </summary>
        private string ProductLocalDirectory(BrisaRaCustomer customer, BrisaRaCustomerProduct product, bool downloads)
        {
            return Path.Combine(downloads ? _apiSettings.DownloadRoot : _apiSettings.LocalDesignRoot, CompanyLocalFolderName(), CustomerLocalFolderName(customer), ProductLocalFolderName(product));
        }

        /// <summary>
        /// Uses the first two words of the company name, cleaned; if nothing is left, the company
        /// id in "N" form.
        /// </summary>
        private string CompanyLocalFolderName()
        {
            string name = BaskiFileNameText(ShortenCompanyNameForFile(_apiClient.CurrentCompanyName));
            return string.IsNullOrWhiteSpace(name) ? _apiClient.CurrentCompanyId.ToString("N") : name;
        }

        /// <summary>
        /// Example: "Alfa Beta Gama" becomes "Alfa Beta"; runs of spaces or tabs count as one
        /// separator.
        /// </summary>
        private static string ShortenCompanyNameForFile(string companyName)
        {
            string name = (companyName ?? string.Empty).Trim();
            if (name.Length == 0) return string.Empty;
            string[] words = name.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words.Take(2));
        }

        /// <summary>
        /// Uses the cleaned customer code, or the customer id when the code cleans to blank.
        /// </summary>
        private static string CustomerLocalFolderName(BrisaRaCustomer customer)
        {
            string name = BaskiFileNameText(customer?.Code);
            return string.IsNullOrWhiteSpace(name) ? customer.CustomerId.ToString("N") : name;
        }

        /// <summary>
        /// Uses the cleaned product code, or the product id when the code cleans to blank.
        /// </summary>
        private static string ProductLocalFolderName(BrisaRaCustomerProduct product)
        {
            string name = BaskiFileNameText(product?.ProductCode);
            return string.IsNullOrWhiteSpace(name) ? product.ProductId.ToString("N") : name;
        }

        /// <summary>
        /// Prefers the named company folder, then the id-named one; returns null when neither
        /// exists and never creates a folder.
        /// </summary>
        private string ResolveExistingCompanyDirectory(string root)
        {
            string friendlyPath = Path.Combine(root, CompanyLocalFolderName());
            if (Directory.Exists(friendlyPath)) return friendlyPath;
            string legacyPath = Path.Combine(root, _apiClient.CurrentCompanyId.ToString("N"));
            return Directory.Exists(legacyPath) ? legacyPath : null;
        }

        private async Task RefreshDesignFilesAsync()
        {
            if (!TryGetFileSelection(out BrisaRaCustomer customer, out BrisaRaCustomerProduct product))
            {
                // Without a full selection the server file list is cleared instead of keeping
                // another product's files.
                ProductDesignFileList.ItemsSource = null; return;
            }
            try
            {
                FileOperationsStatusText.Text = "Sunucudaki dosyalar yükleniyor…";
                List<BrisaRaDesignFile> files = await _apiClient.GetProductDesignFilesAsync(customer.CustomerId, product.ProductId);
                // Seçim bu arada değiştiyse eski sonucu yansıtma; aksi hâlde hangi ürüne ait
                // olduğu belirsiz bir liste yanlışlıkla açılabilirdi.
                if (!(FileCustomerSelector.SelectedItem is BrisaRaCustomer current) || current.CustomerId != customer.CustomerId) return;
                if (!(FileProductList.SelectedItem is BrisaRaCustomerProduct currentProduct) || currentProduct.ProductId != product.ProductId) return;
                ProductDesignFileList.ItemsSource = files;
                // The first file is preselected so the download button has a target right away.
                if (files.Count > 0) ProductDesignFileList.SelectedIndex = 0;
                FileOperationsStatusText.Text = files.Count.ToString() + " dosya bulundu.";
            }
            catch (Exception ex)
            {
                // Unlike the product load, this error is shown even if the selection has changed
                // meanwhile.
                FileOperationsStatusText.Text = "Dosyalar alınamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Downloads the selected server file into the download tree, opens it in the host
        /// application and then refreshes the business context.
        /// </summary>
        private async void DownloadAndOpenDesignFile_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetFileSelection(out BrisaRaCustomer customer, out BrisaRaCustomerProduct product)) return;
            if (!(ProductDesignFileList.SelectedItem is BrisaRaDesignFile file))
            { CorelHost.Message("Sunucudan indirilecek dosyayı seçin.", "Dosya İşlemleri", MessageBoxButton.OK, MessageBoxImage.None); return; }
            try
            {
                string directory = ProductLocalDirectory(customer, product, true);
                Directory.CreateDirectory(directory);
                // The version is padded to three digits before the cleaned original name; version
                // 7 of "Logo.cdr" becomes "007-Logo.cdr", so each version gets its own file.
                string target = Path.Combine(directory, file.Version.ToString("000") + "-" + SafeFileName(file.OriginalFileName));
                // The overwrite question appears only when that version's file already exists; any
                // answer other than Yes cancels the download.
                if (File.Exists(target) && CorelHost.Message("Bu sürüm daha önce indirilmiş:\n" + target + "\n\nYerelde değişiklik yapıldıysa tekrar indirmek onu siler.\n\nÜzerine yazılsın mı?", "Dosya zaten var", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                await _apiClient.DownloadProductDesignFileAsync(file.FileId, target);
                _corelApplication.OpenDocument(target, 0);
                FileOperationsStatusText.Text = "İndirildi ve açıldı: " + target;
                await RefreshSelectionBusinessContextAsync();
            }
            catch (Exception ex) { CorelHost.Message(ex.Message, "Sunucudan İndir ve Aç", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// With an order line selected only that line's file is looked for; otherwise any of the
        /// product's local designs under current or legacy folders.
        /// </summary>
        private void OpenLocalDesignFile_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetFileSelection(out BrisaRaCustomer customer, out BrisaRaCustomerProduct product)) return;
            try
            {
                BrisaRaOrderLine line = SelectedOrderLine;
                string path = line != null
                    ? FindExistingLocalOrderLineFile(customer, product, line)
                    : FindExistingLocalDesignFileAnyScheme(customer, product);
                // The expected path goes into the exception's FileName, so ExplainLocalFolderError
                // appends it as the expected location.
                if (path == null) throw new FileNotFoundException(line != null
                    ? "Bu sipariş satırı (" + line.ShortText + ") için yerel tasarım dosyası bulunamadı."
                    : "Bu ürün için yerel tasarım dosyası bulunamadı.",
                    line != null ? OrderLineLocalDesignPath(customer, product, line) : ProductLocalDesignPath(customer, product));
                _corelApplication.OpenDocument(path, 0);
                FileOperationsStatusText.Text = "Yerel dosya açıldı: " + path;
            }
            catch (Exception ex) { CorelHost.Message(ExplainLocalFolderError(ex), "Lokalden Aç", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Saves the active document locally for the selected product or order line. The checks run
        /// in order (active document, order-line confirmation, document-link change, overwrite) and
        /// any refusal ends the save before SaveAs.
        /// </summary>
        private void SaveLocalDesignFile_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetFileSelection(out BrisaRaCustomer customer, out BrisaRaCustomerProduct product)) return;
            try
            {
                EnsureActiveDocument();
                BrisaRaOrderLine line = SelectedOrderLine;
                // The extra confirmation applies only to customizable products saved without an
                // order line.
                if (line == null && IsCustomizable(product) && !ConfirmSaveWithoutOrderLine(product)) return;
                Directory.CreateDirectory(ProductLocalDirectory(customer, product, false));
                // Satır seçiliyken mevcut dosyaya kaydet; değiştirilmiş/kaydedilmiş adı ezmemek
                // için yeni ad (kota son ekiyle) yalnız henüz hiç dosya yoksa oluşturulur.
                // Günlük baskı (line == null) ürün kimliğiyle: dosya yoksa sıradan ada.
                string path = line != null
                    ? (FindExistingLocalOrderLineFile(customer, product, line) ?? OrderLineLocalDesignPath(customer, product, line))
                    : ProductLocalDesignPath(customer, product);
                DesignDocumentLink documentLink = SelectedDocumentLink(customer, product);
                if (!ConfirmDocumentLinkChange(documentLink)) return;
                // Aynı kota dosyasına başka bir belge adıyla kaydedilecekse önce sor (üzerine yazma).
                if (!ConfirmOverwriteIfDifferentDocument(path)) return;
                documentLink.SaveAs(_corelApplication, path);
                // After writing, the scan cache is marked stale and the flags are set directly so
                // the lists and button reflect the new file without waiting for a rescan.
                InvalidateLocalDesignScan();
                product.HasLocalDesignFile = true;
                FileProductList.Items.Refresh();
                if (line != null)
                {
                    line.HasLocalDesignFile = true;
                    FileOrderLineSelector.Items.Refresh();
                }
                UpdateOpenLocalButtonState();
                // Neither the link refresh nor the context refresh below is awaited, so the click
                // returns as soon as the status is written.
                RefreshActiveDocumentLinkAsync(true);
                FileOperationsStatusText.Text = (line != null ? "Sipariş satırıyla (" + line.ShortText + ") kaydedildi: " : "Ürün kimliğiyle kaydedildi: ") + path;
                _ = RefreshSelectionBusinessContextAsync();
            }
            catch (Exception ex) { CorelHost.Message(ExplainLocalFolderError(ex), "Kaydet", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Uploads the file behind the active document, so it must have been saved to disk first; a
        /// new storage service is built from the current settings on every click.
        /// </summary>
        private async void UploadCurrentDesignFile_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetFileSelection(out BrisaRaCustomer customer, out BrisaRaCustomerProduct product)) return;
            try
            {
                EnsureActiveDocument();
                string path = _corelApplication.ActiveDocument.FullFileName;
                // An unsaved document has no file name, and a name whose file is gone cannot be
                // uploaded either.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new InvalidOperationException("Önce açık tasarım dosyasını kaydedin.");
                if (!_apiSettings.IsCloudStorageConfigured)
                {
                    throw new InvalidOperationException("Bulut yedekleme ayarlanmamış. Dosya yerelde tutuldu.");
                }
                FileOperationsStatusText.Text = "Dosya bulut yedeğine gönderiliyor…";
                CloudStorageService storage = new CloudStorageService(_apiSettings);
                await storage.UploadAsync(path);
                FileOperationsStatusText.Text = "Dosya " + StorageProviderDisplayName(_apiSettings.StorageProvider) + " alanına yüklendi.";
            }
            catch (Exception ex) { CorelHost.Message(ex.Message, "Sunucuya Yükle", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Path.GetFileName keeps only the last segment of the server-supplied name, so the result
        /// lands inside the target folder; a null name becomes "dosya", and each invalid file-name
        /// character becomes an underscore.
        /// </summary>
        private static string SafeFileName(string value)
        {
            string name = Path.GetFileName(value ?? "dosya");
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Tunnelling handler on the whole tab control: while unlicensed, a click anywhere outside
        /// the settings tab opens the membership site and is marked handled so the tab control
        /// never sees it.
        /// </summary>
        private void MainTabs_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_licenseActive) return;
            // When the settings tab is already selected, every click passes, so its own fields
            // stay usable while locked.
            if (SettingsTab != null && SettingsTab.IsSelected) return;
            if (FindVisualParent<TabItem>(e.OriginalSource as DependencyObject) == SettingsTab) return;
            OpenMembershipWebsite();
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree starting with the element itself; returns the first match or
        /// null at the root.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T match) return match;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        /// <summary>
        /// Enables or disables every tab except the settings tab, which is forced enabled when
        /// locked so the key can still be entered.
        /// </summary>
        private void ApplyLicenseState(bool active, string message)
        {
            _licenseActive = active;
            // Kilitliyken yalnız Üyelik/API sekmesi seçilebilir.
            foreach (object item in MainTabs.Items)
            {
                if (item is TabItem tab && tab != SettingsTab) tab.IsEnabled = active;
            }
            if (!active && SettingsTab != null) SettingsTab.IsEnabled = true;
            BrisaRaStatusText.Text = message;
        }

        /// <summary>
        /// The flag stops overlapping checks. Without a key the panel locks without a network call.
        /// With one it locks first and unlocks only after the server confirms, so a failed check
        /// leaves it locked.
        /// </summary>
        private async Task RefreshLicenseStateAsync()
        {
            if (_checkingLicense) return;
            if (_apiSettings == null || string.IsNullOrWhiteSpace(_apiSettings.ApiKey))
            {
                ApplyLicenseState(false, "API anahtarı girilmedi. Muhasebe üyeliği ve Corel eklentisi edinmek için pasif bir alana tıklayın.");
                ApiSettingsStatusText.Text = "Eklentiyi kullanmak için geçerli bir Muhasebe Temel/Pro API anahtarı ve Corel kullanım hakkı girin.";
                return;
            }
            try
            {
                _checkingLicense = true;
                ApplyLicenseState(false, "Muhasebe ve Corel eklentisi kullanım hakkı doğrulanıyor…");
                BrisaRaLicenseStatus status = await _apiClient.GetLicenseStatusAsync();
                // The validity date is converted to local time and shown in the current culture's
                // short date format.
                string message = status.CompanyName + " — " + status.MembershipType + ", " + status.ValidUntil.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + " tarihine kadar aktif.";
                ApplyLicenseState(true, message);
                ApiSettingsStatusText.Text = "Bağlantı ve kullanım hakkı doğrulandı. " + message;
            }
            catch (Exception ex)
            {
                ApplyLicenseState(false, "Kullanım hakkı doğrulanamadı. Üyelik/API sayfasını açmak için pasif bir alana tıklayın.");
                ApiSettingsStatusText.Text = "Eklenti kilitli: " + ex.Message;
            }
            finally { _checkingLicense = false; }
        }

        private static void OpenMembershipWebsite()
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser.
            try { Process.Start(new ProcessStartInfo(MembershipUrl) { UseShellExecute = true }); }
            catch (Exception ex) { CorelHost.Message("Web sitesi açılamadı: " + ex.Message, "BrisaRa", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Reloads settings from the data directory and builds a new API client before filling the
        /// form; missing optional strings show as empty fields.
        /// </summary>
        private void LoadApiSettingsIntoForm()
        {
            _apiSettings = BrisaRaApiSettings.Load(_dataDirectory);
            _apiClient = new BrisaRaApiClient(_apiSettings);
            ApiBaseUrlText.Text = _apiSettings.BaseUrl;
            ApiKeyPassword.Password = _apiSettings.ApiKey;
            LoadCustomersOnStartupCheck.IsChecked = _apiSettings.LoadCustomersOnStartup;
            if (_apiSettings.LoadFailed && ApiSettingsStatusText != null)
                ApiSettingsStatusText.Text = "Kayıtlı ayarlar okunamadı (ör. Windows kullanıcı profili değişti); API anahtarını yeniden girmeniz gerekiyor.";
            LocalDesignRootText.Text = _apiSettings.LocalDesignRoot;
            DownloadRootText.Text = _apiSettings.DownloadRoot;
            FontLibraryRootText.Text = _apiSettings.FontLibraryRoot ?? string.Empty;
            StorageAccessTokenPassword.Password = _apiSettings.StorageAccessToken ?? string.Empty;
            StorageFolderText.Text = _apiSettings.StorageFolder ?? string.Empty;
            StorageServiceUrlText.Text = _apiSettings.StorageServiceUrl ?? string.Empty;
            StorageServiceApiKeyPassword.Password = _apiSettings.StorageServiceApiKey ?? string.Empty;
            for (int i = 0; i < StorageProviderSelector.Items.Count; i++)
            {
                string provider = (StorageProviderSelector.Items[i] as ComboBoxItem)?.Tag as string;
                if (string.Equals(provider, _apiSettings.StorageProvider, StringComparison.OrdinalIgnoreCase))
                {
                    StorageProviderSelector.SelectedIndex = i;
                    break;
                }
            }
            // An unmatched storage provider falls back to the first entry; the auth mode selector
            // has no fallback and keeps its previous selection.
            if (StorageProviderSelector.SelectedIndex < 0) StorageProviderSelector.SelectedIndex = 0;
            UpdateCloudUploadState();
            for (int i = 0; i < ApiAuthModeSelector.Items.Count; i++)
            {
                string mode = (ApiAuthModeSelector.Items[i] as ComboBoxItem)?.Tag as string;
                if (string.Equals(mode, _apiSettings.AuthMode, StringComparison.OrdinalIgnoreCase)) { ApiAuthModeSelector.SelectedIndex = i; break; }
            }
        }

        /// <summary>
        /// Builds a new settings object from the form: text fields trimmed, base URL without
        /// trailing slashes (".../api//" becomes ".../api"), passwords untrimmed, and "X-Api-Key"
        /// or "None" when nothing is selected.
        /// </summary>
        private BrisaRaApiSettings ReadApiSettingsForm()
        {
            ComboBoxItem selectedAuthMode = ApiAuthModeSelector.SelectedItem as ComboBoxItem;
            return new BrisaRaApiSettings
            {
                BaseUrl = (ApiBaseUrlText.Text ?? string.Empty).Trim().TrimEnd('/'),
                ApiKey = ApiKeyPassword.Password ?? string.Empty,
                AuthMode = selectedAuthMode?.Tag as string ?? "X-Api-Key",
                LoadCustomersOnStartup = LoadCustomersOnStartupCheck.IsChecked == true,
                LocalDesignRoot = (LocalDesignRootText.Text ?? string.Empty).Trim(),
                DownloadRoot = (DownloadRootText.Text ?? string.Empty).Trim(),
                FontLibraryRoot = (FontLibraryRootText.Text ?? string.Empty).Trim(),
                StorageProvider = (StorageProviderSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? "None",
                StorageAccessToken = StorageAccessTokenPassword.Password ?? string.Empty,
                StorageFolder = (StorageFolderText.Text ?? string.Empty).Trim(),
                StorageServiceUrl = (StorageServiceUrlText.Text ?? string.Empty).Trim(),
                StorageServiceApiKey = StorageServiceApiKeyPassword.Password ?? string.Empty
            };
        }

        /// <summary>
        /// The folders are validated before Save, so an unwritable folder stops the settings from
        /// being written. The cleared customer caches force the next drop-down to reload with the
        /// new key. Currencies are fetched only once the license check succeeds.
        /// </summary>
        private async void SaveApiSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _apiSettings = ReadApiSettingsForm();
                ValidateWritableDirectory(_apiSettings.LocalDesignRoot, "Yerel tasarım klasörü");
                ValidateWritableDirectory(_apiSettings.DownloadRoot, "İndirme klasörü");
                _apiSettings.Save(_dataDirectory);
                _apiClient = new BrisaRaApiClient(_apiSettings);
                UpdateCloudUploadState();
                _customersLoaded = false;
                _customerCache = null;
                _customerCacheTask = null;
                ApiSettingsStatusText.Text = "Ayarlar bu Windows kullanıcısı için şifrelenerek kaydedildi.";
                await RefreshLicenseStateAsync();
                if (_licenseActive) _ = RefreshCalculatorCurrenciesAsync();
            }
            catch (Exception ex) { ApiSettingsStatusText.Text = "Kaydedilemedi: " + ex.Message; }
        }

        /// <summary>
        /// Tests the form values without saving them, but they replace the in-memory settings and
        /// client for the rest of the session.
        /// </summary>
        private async void TestApiConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ApiSettingsStatusText.Text = "Bağlantı sınanıyor…";
                _apiSettings = ReadApiSettingsForm();
                _apiClient = new BrisaRaApiClient(_apiSettings);
                await _apiClient.TestAsync();
                await RefreshLicenseStateAsync();
                if (_licenseActive) _ = RefreshCalculatorCurrenciesAsync();
            }
            catch (Exception ex) { ApiSettingsStatusText.Text = "Bağlantı başarısız: " + ex.Message; }
        }

        /// <summary>
        /// Customers load lazily the first time the drop-down opens; the load is not awaited.
        /// </summary>
        private void CustomerSelector_DropDownOpened(object sender, EventArgs e)
        {
            ConstrainDropDownWidth(CustomerSelector);
            if (!_customersLoaded) LoadCustomersAsync(CustomerSelector.Text);
        }

        private void CustomerSelector_KeyUp(object sender, KeyEventArgs e)
        {
            // Navigation, Enter and Escape do not restart the search timer, so moving through the
            // list does not trigger a new search.
            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Return || e.Key == Key.Escape) return;
            _customerSearchTimer.Stop(); _customerSearchTimer.Start();
        }

        private void CustomerSelector_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With exactly one visible customer, Down commits it directly instead of just moving
            // the highlight.
            if (e.Key == Key.Down && CustomerSelector.IsDropDownOpen && _visibleCustomers.Count == 1)
            {
                CommitCustomerSelection(_visibleCustomers[0]);
                e.Handled = true;
                return;
            }
            // On Enter the pending search is cancelled. The selected item is kept if it is still
            // visible; otherwise an exact normalized-name match is taken, else the only visible
            // customer, else nothing.
            if (e.Key != Key.Return) return;
            _customerSearchTimer.Stop();
            BrisaRaCustomer selected = CustomerSelector.SelectedItem as BrisaRaCustomer;
            if (selected == null || !_visibleCustomers.Any(x => x.CustomerId == selected.CustomerId))
            {
                string searchValue = NormalizeTurkishSearch(CustomerSelector.Text);
                selected = _visibleCustomers.FirstOrDefault(x => NormalizeTurkishSearch(x.Name) == searchValue)
                    ?? (_visibleCustomers.Count == 1 ? _visibleCustomers[0] : null);
            }
            if (selected != null) CommitCustomerSelection(selected);
            CustomerSelector.IsDropDownOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Besides SelectedItem and Text, the template's editable text box is written directly and
        /// the caret moved to the end; if the template has no such part, that step is skipped.
        /// </summary>
        private void CommitCustomerSelection(BrisaRaCustomer customer)
        {
            CustomerSelector.SelectedItem = customer;
            CustomerSelector.Text = customer.Name;
            TextBox editableText = CustomerSelector.Template.FindName("PART_EditableTextBox", CustomerSelector) as TextBox;
            if (editableText != null)
            {
                editableText.Text = customer.Name;
                editableText.CaretIndex = editableText.Text.Length;
            }
        }
    }
}
