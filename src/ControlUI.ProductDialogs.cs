/*
 * Backs two product dialogs: an editor for an existing product and a form for a new one. The
 * editor takes a replacement image from the current Corel selection or from a pasted clipboard
 * image, and converts the sales price into a reference currency. On save it uploads the image,
 * updates the product through the API client, then mirrors the values and a cached image copy
 * locally. Temporary image files are deleted when replaced and again when the editor closes. The
 * new-product form filters recipe variants by recipe, keeps an automatic description until the
 * user types in it, and fetches a debounced server price guarded by a revision counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VallaBex.Addin
{
public partial class ControlUI : System.Windows.Controls.UserControl {

private sealed partial class ProductEditContext
{
    /// <summary>
    /// Exports the selection, pads it by 10 px and makes the padded file the pending replacement;
    /// nothing is uploaded until Save.
    /// </summary>
    internal void UpdateFromSelection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // No application, no open document or an empty selection throws, and the catch below
            // shows the message as a warning.
            if (context.owner._corelApplication == null || context.owner._corelApplication.Documents.Count == 0 || context.owner._corelApplication.ActiveSelectionRange.Count == 0)
            {
                throw new InvalidOperationException("Önce Corel'de bir obje seçin.");
            }
            string exportedPath = context.owner.ExportSelectedProductPreview(context.owner._corelApplication.ActiveDocument);
            string paddedPath = AddPngPadding(exportedPath, 10);
            // Only the padded copy is used, so the raw export is removed at once; delete failures
            // are ignored and may leave the file behind.
            try { File.Delete(exportedPath); } catch { }
            // The previous generated file is deleted before its path is overwritten, so repeated
            // clicks do not pile up files.
            if (!string.IsNullOrWhiteSpace(generatedImagePath))
            {
                try { File.Delete(generatedImagePath); } catch { }
            }
            // generatedImagePath marks the file to delete on close, while replacementImagePath is
            // what Save uploads; a later paste or selection export replaces it.
            generatedImagePath = paddedPath;
            replacementImagePath = paddedPath;
            showReplacement(paddedPath);
            pasteHint.Text = "Seçili obje 10 px boşlukla hazırlandı. Kaydettiğinizde yüklenecek.";
        }
        catch (Exception exception)
        {
            CorelHost.Message(exception.Message, "Seçili Objeden Güncelle", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A rate is usable only with a non-blank code and a rate above zero; the reference box and the
    /// calculate button are enabled together from that test, and the reference value is cleared
    /// when it fails. Example: code USD, rate 32.5 shows "1 USD = 32.500000 TL" in the current
    /// culture.
    /// </summary>
    internal void RefreshCurrencyInfo()
    {
        BrisaRaCurrencyRate currency = referenceCurrency.SelectedItem as BrisaRaCurrencyRate;
        bool hasRate = currency != null && !string.IsNullOrWhiteSpace(currency.Code) && currency.Rate > 0m;
        referenceSales.IsEnabled = (calculateReference.IsEnabled = hasRate);
        rateInfo.Text = (hasRate ? ("1 " + currency.Code + " = " + currency.Rate.ToString("0.000000", CultureInfo.CurrentCulture) + " TL") : "Referans kur kullanılmayacak.");
        if (!hasRate)
        {
            referenceSales.Clear();
        }
    }

    /// <summary>
    /// Divides the TL sales price by the rate, so 650 at 32.5 gives 20; "0.######" keeps up to six
    /// decimals without trailing zeros. With no currency, a rate of zero or less, or unparsable
    /// sales, the existing text is left unchanged.
    /// </summary>
    internal void CalculateReference_Click(object sender, RoutedEventArgs e)
    {
        BrisaRaCurrencyRate currency = referenceCurrency.SelectedItem as BrisaRaCurrencyRate;
        decimal salesRate;
        if (currency != null && currency.Rate > 0m && ControlUI.TryDecimal(sales.Text, out salesRate))
        {
            referenceSales.Text = (salesRate / currency.Rate).ToString("0.######", CultureInfo.CurrentCulture);
        }
    }

    internal void ReferenceCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        refreshCurrency();
    }

    /// <summary>
    /// Only Ctrl+V with an image on the clipboard is taken over; any other key, or a paste without
    /// an image, falls through so normal text paste still works.
    /// </summary>
    internal void Editor_PreviewKeyDown(object keySender, KeyEventArgs keyArgs)
    {
        // The modifier is tested as a bit mask, so Ctrl+Shift+V also matches.
        if (keyArgs.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }
        try
        {
            BitmapSource bitmapSource = (Clipboard.ContainsImage() ? Clipboard.GetImage() : null);
            if (bitmapSource == null)
            {
                return;
            }
            string directoryName = Path.Combine(context.owner._dataDirectory, "ClipboardImages");
            Directory.CreateDirectory(directoryName);
            // A GUID file name keeps repeated pastes from overwriting each other.
            string imagePath = Path.Combine(directoryName, "product-" + Guid.NewGuid().ToString("N") + ".png");
            BitmapFrame bitmapFrame = BitmapFrame.Create(bitmapSource);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(bitmapFrame);
            using (FileStream stream = File.Create(imagePath))
            {
                pngBitmapEncoder.Save(stream);
            }
            // The old pasted file is deleted only after the new one is written, so a failed encode
            // keeps the previous image.
            if (!string.IsNullOrWhiteSpace(clipboardImagePath))
            {
                try { File.Delete(clipboardImagePath); } catch { }
            }
            clipboardImagePath = imagePath;
            replacementImagePath = imagePath;
            showReplacement(imagePath);
            pasteHint.Text = "Panodaki resim hazır. Kaydettiğinizde yüklenecek.";
            // Marking the key handled stops the focused text box from also receiving the paste;
            // the error path does the same.
            keyArgs.Handled = true;
        }
        catch (Exception exception)
        {
            CorelHost.Message("Panodaki resim alınamadı: " + exception.Message, "Resim Yapıştır", MessageBoxButton.OK, MessageBoxImage.Warning);
            keyArgs.Handled = true;
        }
    }

    /// <summary>
    /// Validates, disables Save during the async work, and uploads the image first so its URL can
    /// go into the update request. With no replacement, ImageUrl is null. Any exception shows a
    /// message and re-enables Save.
    /// </summary>
    internal async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Name and code must be non-blank and sales a non-negative decimal, so "-1" or "abc" stops
        // the save.
        if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(code.Text) || !ControlUI.TryDecimal(sales.Text, out var salesRate) || salesRate < 0m)
        {
            CorelHost.Message("Ürün adı, kodu ve satış fiyatını kontrol edin.");
            return;
        }

        BrisaRaCurrencyRate item = referenceCurrency.SelectedItem as BrisaRaCurrencyRate;
        decimal referenceSalesRate = default;
        // A reference price is required only when the chosen currency has a code; otherwise
        // referenceSalesRate stays 0 and is never sent, because BaseSalesPriceInRefCurrency
        // becomes null.
        if (item != null && !string.IsNullOrWhiteSpace(item.Code) && (!ControlUI.TryDecimal(referenceSales.Text, out referenceSalesRate) || referenceSalesRate < 0m))
        {
            CorelHost.Message("Referans satış fiyatını kontrol edin.");
            return;
        }

        save.IsEnabled = false;
        try
        {
            string imageUrl = ((replacementImagePath == null) ? null : await context.owner._apiClient.UploadProductImageAsync(replacementImagePath));
            await context.owner._apiClient.UpdateProductAsync(context.product.ProductId, new BrisaRaProductUpdateRequest
            {
                ProductName = name.Text.Trim(),
                ProductCode = code.Text.Trim(),
                SalesRate = salesRate,
                Description = description.Text,
                ImageUrl = imageUrl,
                ReferenceCurrencyCode = item?.Code ?? string.Empty,
                BaseSalesPriceInRefCurrency = ((item != null && !string.IsNullOrWhiteSpace(item.Code)) ? new decimal?(referenceSalesRate) : null)
            });
            // The in-memory product changes only after the server accepted the update, so a failed
            // call leaves it untouched; the description is stored as Narration.
            context.product.ProductName = name.Text.Trim();
            context.product.ProductCode = code.Text.Trim();
            context.product.SalesRate = salesRate;
            context.product.Narration = description.Text;
            context.product.ReferenceCurrencyCode = item?.Code ?? string.Empty;
            context.product.BaseSalesPriceInRefCurrency = ((item != null && !string.IsNullOrWhiteSpace(item.Code)) ? new decimal?(referenceSalesRate) : null);
            // Invalidates the cache entry for this company and product, clears LocalImagePath so a
            // failed copy leaves no stale path, then copies the uploaded file under the cache file
            // name. If the copy fails, the image is downloaded instead.
            if (imageUrl != null)
            {
                context.product.ImageUrl = imageUrl;
                context.owner._productImageCacheKey.Invalidate(context.owner._apiClient.CurrentCompanyId, context.product.ProductId);
                context.product.LocalImagePath = null;
                try
                {
                    string directoryName = Path.Combine(context.owner._dataDirectory, "ProductImages");
                    Directory.CreateDirectory(directoryName);
                    string imagePath = Path.Combine(directoryName, context.owner._productImageCacheKey.FileName(context.owner._apiClient.CurrentCompanyId, context.product.ProductId, imageUrl));
                    File.Copy(replacementImagePath, imagePath, overwrite: true);
                    context.product.LocalImagePath = imagePath;
                }
                catch
                {
                    await context.owner.DownloadMissingProductImagesAsync(new List<BrisaRaCustomerProduct> { context.product }, null);
                }
            }
            // Rows are refreshed before closing. Setting DialogResult closes a dialog shown with
            // ShowDialog, which runs Editor_Closed, and the business context is refreshed last.
            context.owner.RefreshEditedProductRows(context.product);
            editor.DialogResult = true;
            context.preview.Close();
            await context.owner.RefreshSelectionBusinessContextAsync();
        }
        catch (Exception exception)
        {
            CorelHost.Message(exception.Message, "Ürün güncellenemedi");
            // Save is re-enabled only on failure, since on success the dialog is already closing.
            save.IsEnabled = true;
        }
    }

    /// <summary>
    /// Deletes both temporary files on every close, best effort. The copy placed in ProductImages
    /// is a separate file and stays.
    /// </summary>
    internal void Editor_Closed(object sender, EventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(clipboardImagePath))
        {
            try { File.Delete(clipboardImagePath); } catch { }
        }
        if (!string.IsNullOrWhiteSpace(generatedImagePath))
        {
            try { File.Delete(generatedImagePath); } catch { }
        }
    }
}

private sealed partial class NewProductDialog
{
    /// <summary>
    /// Shared state of the new-product form, read and written by the handlers below.
    /// </summary>
    public ControlUI owner;
    public BrisaRaCustomer customer;
    public ComboBox recipe;
    public ComboBox recipeVariant;
    public BrisaRaNewProductSchema schema;
    /// <summary>
    /// settingAutomaticDescription is raised while code writes the description;
    /// descriptionIsAutomatic turns false as soon as the user edits it.
    /// </summary>
    public bool settingAutomaticDescription;
    public bool descriptionIsAutomatic;
    public ComboBox template;
    public ComboBox referenceCurrency;
    public TextBox referenceSales;
    public TextBlock currencyRateInfo;
    public TextBox sales;
    /// <summary>
    /// Each price recalculation increments priceRevision, and an async result is applied only if
    /// the counter has not moved since.
    /// </summary>
    public int priceRevision;
    public Func<bool> isManualPrice;
    /// <summary>
    /// priceReady is true only after a fetched price has been written into sales.
    /// </summary>
    public bool priceReady;
    /// <summary>
    /// closed stops late async results from touching controls after the window is gone.
    /// </summary>
    public bool closed;
    /// <summary>
    /// attributesReady holds back price requests until the attribute readers exist.
    /// </summary>
    public bool attributesReady;
    public List<Func<BrisaRaAttributeSelection>> readers;
    public TextBlock priceStatus;
    public decimal widthMm;
    public decimal heightMm;
    public List<Func<string>> descriptionReaders;
    public TextBox description;
    public string descriptionBase;
    public int configurationRevision;
    public StackPanel attributePanel;
    public ComboBox unitBox;
    public TextBox name;
    public TextBox purchase;
    public ComboBox group;
    public ComboBox brand;
    public ComboBox tax;
    public Button save;
    public string previewImagePath;
    public TextBox code;
    public CheckBox ecommerce;
    public CheckBox autoProduction;
    public Window window;
    public RoutedEventHandler recipeCheckedHandler;
    public RoutedEventHandler recipeUncheckedHandler;
    public SelectionChangedEventHandler recipeChangedHandler;
    public TextChangedEventHandler descriptionChangedHandler;

    public NewProductDialog()
    {
        // isManualPrice defaults to this instance's IsManualPrice.
        isManualPrice = IsManualPrice;
    }

        /// <summary>
        /// Variants are filtered by ParentId equal to the chosen recipe's Id, and a null variant
        /// list counts as empty. With no recipe, the list is empty and the variant box is disabled.
        /// </summary>
        internal void Recipe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BrisaRaLookupItem selectedRecipe = recipe.SelectedItem as BrisaRaLookupItem;
            recipeVariant.ItemsSource = ((selectedRecipe == null) ? ((IEnumerable)new object[0]) : Enumerable.ToList(Enumerable.Cast<object>(Enumerable.Where(schema.RecipeVariants ?? new List<BrisaRaLookupItem>(), (BrisaRaLookupItem x) => x.ParentId == selectedRecipe.Id))));
            recipeVariant.SelectedIndex = 0;
            recipeVariant.IsEnabled = selectedRecipe != null;
        }

        internal void RecipeOption_Checked(object sender, RoutedEventArgs e)
        {
            recipe.IsEnabled = true;
            // The variant box is enabled only when a recipe is already selected.
            recipeVariant.IsEnabled = recipe.SelectedItem != null;
        }

        internal void RecipeOption_Unchecked(object sender, RoutedEventArgs e)
        {
            recipe.IsEnabled = (recipeVariant.IsEnabled = false);
        }

        /// <summary>
        /// Code-driven writes raise the flag first, so only user typing switches automatic mode
        /// off.
        /// </summary>
        internal void Description_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!settingAutomaticDescription)
            {
                descriptionIsAutomatic = false;
            }
        }

        /// <summary>
        /// Price is manual when no template is selected or the selected template has an empty Guid
        /// id.
        /// </summary>
        internal bool IsManualPrice()
        {
            if (template.SelectedItem is BrisaRaLookupItem brisaRaLookupItem)
            {
                return brisaRaLookupItem.Id == Guid.Empty;
            }
            return true;
        }

        /// <summary>
        /// Clears the value when no currency is chosen or its rate is zero or less. Otherwise it
        /// divides sales by the rate with six fixed decimals, so 100 at 25 gives "4.000000";
        /// unparsable sales gives an empty value.
        /// </summary>
        internal void RefreshReferencePrice()
        {
            if (!(referenceCurrency.SelectedItem is BrisaRaCurrencyRate brisaRaCurrencyRate) || brisaRaCurrencyRate.Rate <= 0m)
            {
                referenceSales.Text = string.Empty;
                currencyRateInfo.Text = "Referans döviz seçin.";
            }
            else
            {
                currencyRateInfo.Text = "1 " + brisaRaCurrencyRate.Code + " = " + brisaRaCurrencyRate.Rate.ToString("0.000000", CultureInfo.CurrentCulture) + " TL (BrisaRa güncel kuru)";
                referenceSales.Text = (TryDecimal(sales.Text, out var value) ? (value / brisaRaCurrencyRate.Rate).ToString("0.000000", CultureInfo.CurrentCulture) : string.Empty);
            }
        }

        internal void ReferenceCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshReferencePrice();
        }

        /// <summary>
        /// Also fires when RecalculatePrice writes sales.Text, keeping the reference value in step.
        /// </summary>
        internal void Sales_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshReferencePrice();
        }

        /// <summary>
        /// With a manual price nothing happens. Otherwise sales is cleared and priceReady dropped
        /// at once, so a stale price cannot stand. Errors are shown only while this call is still
        /// the latest.
        /// </summary>
        internal async void RecalculatePrice()
        {
            int revision = ++priceRevision;
            if (!isManualPrice())
            {
                priceReady = false;
                sales.Text = "";
                if (!closed && attributesReady && template.SelectedItem is BrisaRaLookupItem selected)
                {
                    try
                    {
                        // Selections are read before the delay. Example: calls at 0 ms and 100 ms
                        // get revisions 1 and 2, so after its 300 ms wait the first sees 1 ≠ 2 and
                        // sends nothing.
                        List<BrisaRaAttributeSelection> selections = readers.Select((Func<BrisaRaAttributeSelection> read) => read()).ToList();
                        priceStatus.Text = "Fiyat hesaplanıyor…";
                        await Task.Delay(300);
                        if (!closed && revision == priceRevision)
                        {
                            BrisaRaDesignPrice designPrice = await owner._apiClient.GetDesignPriceAsync(new BrisaRaDesignPriceRequest
                            {
                                CustomerId = customer.CustomerId,
                                ProductId = selected.Id,
                                WidthMm = widthMm,
                                HeightMm = heightMm,
                                Attributes = selections
                            });
                            // Checked again after the request, because a newer recalculation or a
                            // close may have happened while waiting.
                            if (!closed && revision == priceRevision)
                            {
                                sales.Text = designPrice.UnitPrice.ToString("0.00", CultureInfo.CurrentCulture);
                                RefreshReferencePrice();
                                priceStatus.Text = "KDV hariç, 1 adet tasarım fiyatı (TL).";
                                priceReady = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!closed && revision == priceRevision)
                        {
                            priceStatus.Text = ex.Message;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only refreshes the automatic description.
        /// </summary>
        internal void SyncPreview()
        {
            RefreshAutomaticDescription();
        }

        /// <summary>
        /// For a manual price RecalculatePrice returns early, so priceReady stays false here.
        /// </summary>
        internal void RefreshPriceFreshness()
        {
            priceReady = false;
            RecalculatePrice();
        }

        /// <summary>
        /// Joins descriptionBase, the template line and the non-blank attribute texts with "\n",
        /// dropping blanks; base "A", template "T" and attributes "x", "", "y" give four lines. The
        /// flag around the write keeps TextChanged from ending automatic mode.
        /// </summary>
        internal void RefreshAutomaticDescription()
        {
            if (!descriptionIsAutomatic)
            {
                return;
            }
            List<string> attributeTexts = Enumerable.Where(Enumerable.Select(descriptionReaders, (Func<string> read) => read()), (string value) => !string.IsNullOrWhiteSpace(value)).ToList();
            string templateText = (template.SelectedItem is BrisaRaLookupItem brisaRaLookupItem ? ("Özelleştirilebilir ürün: " + brisaRaLookupItem.Name) : string.Empty);
            settingAutomaticDescription = true;
            description.Text = string.Join("\n", Enumerable.Where(Enumerable.Concat(new string[] { descriptionBase, templateText }, attributeTexts), (string value) => !string.IsNullOrWhiteSpace(value)));
            settingAutomaticDescription = false;
        }
    }
}
}
