/*
 * Builds the product-creation dialog and the sales-document (invoice) dialog used inside
 * ControlUI. For a new product, a template change asynchronously fetches that template's attribute
 * configuration and builds one input control per attribute. Each control also gets a pair of
 * closures that later read it back, one for the description and one for validation. Save turns
 * those closures into a create request, and closing the dialog bumps revision counters so late
 * responses are dropped. The sales dialog keeps a list of line drafts, edits them in a modal
 * window, and recalculates exchange-priced unit prices and bill totals. A shared
 * synchronizingBillFields flag keeps the bill discount and bill total fields from refreshing each
 * other in a loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private sealed partial class NewProductDialog
        {
            /// <summary>
            /// Each call rebuilds the attribute panel for the newly selected template. It
            /// increments configurationRevision and keeps the new value, so that after the await a
            /// response that belongs to an earlier selection, or that arrives after the dialog
            /// closed, is thrown away. It also increments priceRevision alongside.
            /// </summary>
            internal async void TemplateChanged(object sender, SelectionChangedEventArgs e)
            {
                BrisaRaLookupItem selectedTemplate = template.SelectedItem as BrisaRaLookupItem;
                int configVersion = ++configurationRevision;
                ++priceRevision;
                // Both closure lists are cleared here and rebuilt once per attribute below, so
                // they stay aligned with the controls in attributePanel.
                readers.Clear();
                descriptionReaders.Clear();
                attributePanel.Children.Clear();
                // Manual-price templates load no attributes. The user types the sales price and
                // picks the unit, and attributesReady is set true so the preview can show.
                if (isManualPrice())
                {
                    attributesReady = true;
                    priceReady = false;
                    sales.IsReadOnly = false;
                    unitBox.IsEnabled = true;
                    priceStatus.Text = "Özelleştirilebilir değil: satış fiyatını (KDV hariç) elle yazın.";
                    SyncPreview();
                    return;
                }
                // On the automatic path the unit is fixed to the entry named "Adet", matched after
                // trimming and ignoring case. If no such unit exists SelectedItem becomes null,
                // and Save then rejects the form.
                sales.IsReadOnly = true;
                attributesReady = false;
                unitBox.SelectedItem = (schema.Units ?? new List<BrisaRaLookupItem>()).FirstOrDefault(x =>
                    string.Equals(x.Name?.Trim(), "Adet", StringComparison.OrdinalIgnoreCase));
                unitBox.IsEnabled = false;
                RefreshPriceFreshness();
                priceStatus.Text = "Nitelikler yükleniyor…";
                attributePanel.Children.Add(new TextBlock { Text = "Nitelikler yükleniyor…" });
                try
                {
                    BrisaRaProductConfiguration config = await owner._apiClient.GetProductConfigurationAsync(selectedTemplate.Id);
                    // This is the stale-response guard: it drops the result if the dialog closed
                    // or another template was picked while awaiting.
                    if (closed || configVersion != configurationRevision) return;
                    // Removes the loading placeholder before the real controls are added.
                    attributePanel.Children.Clear();
                    // Each attribute gets a caption, with " *" marking required ones, then an
                    // input. Attributes with options become checkboxes or a combo box, and those
                    // without become a text box.
                    foreach (BrisaRaProductAttribute attribute in config.Attributes ?? new List<BrisaRaProductAttribute>())
                    {
                        attributePanel.Children.Add(new TextBlock
                        {
                            Text = attribute.Name + (attribute.IsRequired ? " *" : ""),
                            Margin = new Thickness(0, 8, 0, 4)
                        });
                        Func<BrisaRaAttributeSelection> read;
                        if (attribute.Options != null && attribute.Options.Count > 0)
                        {
                            if (attribute.AllowMultipleSelection)
                            {
                                // For a multi-select attribute the default-flagged options start
                                // checked. If none is flagged, the first option is checked, so at
                                // least one box starts ticked.
                                HashSet<Guid> selectedIds = new HashSet<Guid>(attribute.Options
                                    .Where(o => o.IsDefault).Select(o => o.OptionId));
                                if (selectedIds.Count == 0) selectedIds.Add(attribute.Options[0].OptionId);
                                List<CheckBox> checks = attribute.Options.Select(o => new CheckBox
                                {
                                    Content = o.Name,
                                    Tag = o.OptionId,
                                    IsChecked = selectedIds.Contains(o.OptionId),
                                    Margin = new Thickness(0, 3, 0, 3)
                                }).ToList();
                                foreach (CheckBox check in checks)
                                {
                                    attributePanel.Children.Add(check);
                                    // Every edit re-syncs the preview and price freshness, so the
                                    // shown price is re-evaluated whenever the selection changes.
                                    check.Checked += (s, args) => { SyncPreview(); RefreshPriceFreshness(); };
                                    check.Unchecked += (s, args) => { SyncPreview(); RefreshPriceFreshness(); };
                                }
                                // The checked ids are read when the closure is called, not when
                                // the controls are built, so later clicks count.
                                read = () => new BrisaRaAttributeSelection
                                {
                                    AttributeId = attribute.AttributeId,
                                    OptionIds = checks.Where(c => c.IsChecked == true).Select(c => (Guid)c.Tag).ToList()
                                };
                            }
                            else
                            {
                                // For a single-select attribute, a non-negative index from
                                // DesignProductDefaults wins. Otherwise the first default-flagged
                                // option is used, else the first option. The initial pick is
                                // always a real option, never "Yok".
                                int preferred = DesignProductDefaults.PreferredOptionIndex(
                                    attribute.Name, attribute.Options.Select(o => o.Name).ToList());
                                BrisaRaAttributeOption selected = preferred >= 0
                                    ? attribute.Options[preferred]
                                    : attribute.Options.FirstOrDefault(o => o.IsDefault) ?? attribute.Options[0];
                                // Optional attributes get a leading "Yok" entry with Guid.Empty.
                                // For example, with options A and B the combo shows Yok, A, B, and
                                // choosing Yok makes the reader return an empty id list.
                                BrisaRaAttributeOption noneOption = new BrisaRaAttributeOption
                                {
                                    OptionId = Guid.Empty,
                                    Name = "Yok"
                                };
                                List<BrisaRaAttributeOption> options = attribute.IsRequired
                                    ? attribute.Options.ToList()
                                    : new[] { noneOption }.Concat(attribute.Options).ToList();
                                ComboBox box = new ComboBox
                                {
                                    ItemsSource = options,
                                    DisplayMemberPath = nameof(BrisaRaAttributeOption.Name),
                                    MinHeight = 32,
                                    SelectedItem = selected
                                };
                                attributePanel.Children.Add(box);
                                box.SelectionChanged += (s, args) => { SyncPreview(); RefreshPriceFreshness(); };
                                read = () =>
                                {
                                    BrisaRaAttributeOption option = box.SelectedItem as BrisaRaAttributeOption;
                                    return new BrisaRaAttributeSelection
                                    {
                                        AttributeId = attribute.AttributeId,
                                        OptionIds = option != null && option.OptionId != Guid.Empty
                                            ? new List<Guid> { option.OptionId }
                                            : new List<Guid>()
                                    };
                                };
                            }
                        }
                        else
                        {
                            // A free-text attribute may take a value derived from widthMm and
                            // heightMm. When one is supplied the box is read-only; when null it
                            // starts empty and editable.
                            string designValue = DesignProductDefaults.DimensionValue(
                                attribute.SystemName, attribute.Name, widthMm, heightMm);
                            TextBox input = DialogTextBox(designValue ?? "");
                            attributePanel.Children.Add(input);
                            input.IsReadOnly = designValue != null;
                            input.TextChanged += (s, args) => { SyncPreview(); RefreshPriceFreshness(); };
                            read = () => new BrisaRaAttributeSelection
                            {
                                AttributeId = attribute.AttributeId,
                                Value = input.Text.Trim()
                            };
                        }
                        // This closure renders the current selection as "Name: text". Option ids
                        // are mapped back to names in option order, and an empty string is
                        // returned when nothing is chosen or typed.
                        descriptionReaders.Add(() =>
                        {
                            BrisaRaAttributeSelection value = read();
                            string text = value.OptionIds.Count > 0
                                ? string.Join(", ", attribute.Options
                                    .Where(option => value.OptionIds.Contains(option.OptionId))
                                    .Select(option => option.Name))
                                : value.Value;
                            return string.IsNullOrWhiteSpace(text) ? string.Empty : attribute.Name + ": " + text;
                        });
                        // Validation happens when Save calls these readers. A required attribute
                        // with no option and a blank value throws InvalidOperationException naming
                        // it, which Save's catch shows.
                        readers.Add(() =>
                        {
                            BrisaRaAttributeSelection selection = read();
                            if (attribute.IsRequired && selection.OptionIds.Count == 0 && string.IsNullOrWhiteSpace(selection.Value))
                                throw new InvalidOperationException(attribute.Name + " seçimi zorunludur.");
                            return selection;
                        });
                    }
                    // attributesReady becomes true only after every attribute's controls and
                    // readers exist.
                    attributesReady = true;
                    SyncPreview();
                    RefreshPriceFreshness();
                }
                catch (Exception ex)
                {
                    // A failure is shown only if this load is still current; otherwise it is
                    // dropped silently.
                    if (!closed && configVersion == configurationRevision)
                    {
                        attributePanel.Children.Clear();
                        attributePanel.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap });
                    }
                }
            }

            /// <summary>
            /// Validates the form in this order: readiness (on the automatic path only), then
            /// required fields and numbers, then the optional reference price. It then uploads the
            /// preview image and sends the create request.
            /// </summary>
            internal async void Save(object sender, RoutedEventArgs e)
            {
                bool manualPrice = isManualPrice();
                if (!manualPrice && (!attributesReady || !priceReady))
                { CorelHost.Message("Zorunlu nitelikleri seçin ve fiyatın hesaplanmasını bekleyin."); return; }
                // Sales and purchase prices must parse, and group, brand, unit and tax must all be
                // selected.
                if (string.IsNullOrWhiteSpace(name.Text) || !TryDecimal(sales.Text, out decimal salesRate) || !TryDecimal(purchase.Text, out decimal purchaseRate) || group.SelectedItem == null || brand.SelectedItem == null || unitBox.SelectedItem == null || tax.SelectedItem == null)
                { CorelHost.Message("Zorunlu alanları ve fiyatları kontrol edin."); return; }
                // The reference price is optional. When blank it is sent as null; when filled but
                // not numeric, the save aborts.
                decimal referenceSalesRate = 0m;
                if (!string.IsNullOrWhiteSpace(referenceSales.Text) && !TryDecimal(referenceSales.Text, out referenceSalesRate))
                { CorelHost.Message("Referans döviz satış fiyatını sayı olarak girin."); return; }
                // Disabled across both awaits to block double submission, and re-enabled only on
                // failure.
                save.IsEnabled = false;
                try
                {
                    // The image upload runs first, so an upload failure stops product creation.
                    // Required-attribute errors from the readers surface while the request is
                    // being built.
                    string image = await owner._apiClient.UploadProductImageAsync(previewImagePath);
                    BrisaRaCreateResult created = await owner._apiClient.CreateProductAsync(new BrisaRaProductCreateRequest
                    {
                        AutoPrice = !manualPrice,
                        WidthMm = widthMm,
                        HeightMm = heightMm,
                        TemplateProductId = manualPrice ? Guid.Empty : ((BrisaRaLookupItem)template.SelectedItem).Id,
                        Attributes = manualPrice
                            ? new List<BrisaRaAttributeSelection>()
                            : readers.Select(read => read()).ToList(),
                        CustomerId = customer.CustomerId,
                        ProductName = name.Text.Trim(),
                        ProductCode = code.Text.Trim(),
                        GroupId = ((BrisaRaLookupItem)group.SelectedItem).Id,
                        BrandId = ((BrisaRaLookupItem)brand.SelectedItem).Id,
                        UnitId = ((BrisaRaLookupItem)unitBox.SelectedItem).Id,
                        TaxId = ((BrisaRaLookupItem)tax.SelectedItem).Id,
                        SalesRate = salesRate,
                        PurchaseRate = purchaseRate,
                        Description = description.Text,
                        ImageUrl = image,
                        ReferenceCurrencyCode = (referenceCurrency.SelectedItem as BrisaRaCurrencyRate)?.Code ?? "",
                        BaseSalesPriceInRefCurrency = string.IsNullOrWhiteSpace(referenceSales.Text) ? (decimal?)null : referenceSalesRate,
                        IsEcommerce = ecommerce.IsChecked == true,
                        IsAutoAssemble = autoProduction.IsChecked == true,
                        DefaultBomMasterId = (recipe.SelectedItem as BrisaRaLookupItem)?.Id,
                        DefaultBomVariantId = (recipeVariant.SelectedItem as BrisaRaLookupItem)?.Id
                    });
                    // On success, setting DialogResult closes the modal window, which triggers
                    // DialogClosed, and the customer details are then reloaded.
                    CorelHost.Message(created.Message + "\nÜrün kodu: " + created.ProductCode, "BrisaRa");
                    window.DialogResult = true;
                    await owner.LoadCustomerDetailsAsync(customer, false);
                }
                catch (Exception ex) { CorelHost.Message(ex.Message, "Ürün kaydedilemedi"); save.IsEnabled = true; }
            }

            /// <summary>
            /// Setting closed and bumping both revisions makes any pending TemplateChanged await
            /// discard its result. The preview image is deleted, and any delete error is ignored.
            /// </summary>
            internal void DialogClosed(object sender, EventArgs e)
            {
                closed = true;
                ++priceRevision;
                ++configurationRevision;
                try { if (File.Exists(previewImagePath)) File.Delete(previewImagePath); } catch { }
            }
        }

        /// <summary>
        /// Carries the owner control, customer, document kind, title and an optional product to
        /// prefill into the sales dialog.
        /// </summary>
        private sealed class SalesDocumentContext
        {
            public BrisaRaCustomerProduct prefillProduct;
            public string title;
            public ControlUI owner;
            public string kind;
            public BrisaRaCustomer customer;

            /// <summary>
            /// Compares by ProductId, so prefillProduct must be non-null before this is called.
            /// </summary>
            internal bool IsPrefillProduct(BrisaRaProductSummary p)
            {
                return p.ProductId == prefillProduct.ProductId;
            }
        }

        private sealed partial class SalesDocumentDialog
        {
            /// <summary>
            /// Compared against product reference currencies after trimming and ignoring case.
            /// </summary>
            public string documentCurrencyCode;
            public DataGrid lineGrid;
            /// <summary>
            /// The line drafts shown in lineGrid, and the only source for the totals.
            /// </summary>
            public List<BrisaRaSalesLineDraft> lines;
            public TextBox billDiscount;
            public TextBlock totals;
            /// <summary>
            /// While true, RefreshLines leaves billTotal alone and BillDiscountChanged does
            /// nothing, which breaks the update loop between the two fields.
            /// </summary>
            public bool synchronizingBillFields;
            public TextBox billTotal;
            public TextBox exchangeRate;
            public List<BrisaRaProductSummary> products;
            public List<BrisaRaLookupItem> taxes;
            public Button save;
            public DatePicker date;
            public DatePicker validity;
            public TextBox narration;
            public Window window;
            public SalesDocumentContext context;
            public Action refreshBillSummary;
            public Action refreshLineTotals;

            /// <summary>
            /// Binds the refresh delegates to this instance's methods so other code can call them
            /// as plain Actions.
            /// </summary>
            public SalesDocumentDialog()
            {
                refreshBillSummary = RefreshBillSummary;
                refreshLineTotals = RefreshExchangeLines;
            }

            /// <summary>
            /// Recomputes totals while the flag is raised, so billTotal is not rewritten.
            /// </summary>
            internal void RefreshBillSummary()
            {
                synchronizingBillFields = true;
                RefreshLines();
                synchronizingBillFields = false;
            }

            /// <summary>
            /// True only when the product's trimmed reference currency equals the document currency
            /// and it has an exchange rate.
            /// </summary>
            internal bool MatchesDocumentCurrency(BrisaRaProductSummary x)
            {
                return string.Equals((x.ReferenceCurrencyCode ?? "").Trim(), documentCurrencyCode, StringComparison.OrdinalIgnoreCase)
                    && x.ExchangeRate.HasValue;
            }

            /// <summary>
            /// Resetting ItemsSource to null and back forces the grid to redraw, since the list
            /// does not raise change notifications. For example, gross 1000 with line discounts 100
            /// gives 900. A 10% bill discount takes 90, leaving a net of 810. Tax at 20% is 900 ×
            /// 0.9 × 0.2 = 162, so the total is 972.
            /// </summary>
            internal void RefreshLines()
            {
                lineGrid.ItemsSource = null;
                lineGrid.ItemsSource = lines;
                decimal billRate;
                TryDecimal(billDiscount.Text, out billRate);
                // The bill discount rate is clamped to 0–100, so 150 is treated as 100.
                billRate = Math.Max(0m, Math.Min(100m, billRate));
                decimal gross = lines.Sum(x => x.Gross);
                decimal lineDiscounts = lines.Sum(x => x.Discount);
                decimal afterLineDiscounts = lines.Sum(x => x.Net);
                decimal billDiscountTotal = Math.Round(afterLineDiscounts * billRate / 100m, 2, MidpointRounding.AwayFromZero);
                // Each line's tax uses its net reduced by the bill discount. The sum is rounded
                // once, not per line.
                decimal tax = Math.Round(lines.Sum(x => x.Net * (1m - billRate / 100m) * x.TaxRate / 100m), 2, MidpointRounding.AwayFromZero);
                decimal net = afterLineDiscounts - billDiscountTotal;
                decimal total = net + tax;
                totals.Text = "Brüt: " + gross.ToString("N2") + " TL" +
                    "\nSatır indirimleri: -" + lineDiscounts.ToString("N2") + " TL" +
                    "\nFiş indirimi (%" + billRate.ToString("N2") + "): -" + billDiscountTotal.ToString("N2") + " TL" +
                    "\nNet: " + net.ToString("N2") + " TL" +
                    "\nKDV: " + tax.ToString("N2") + " TL" +
                    "\nToplam: " + total.ToString("N2") + " TL";
                // The flag is raised around the write so that handlers checking it can tell the
                // change came from here.
                if (!synchronizingBillFields)
                {
                    synchronizingBillFields = true;
                    billTotal.Text = total.ToString("0.00", CultureInfo.CurrentCulture);
                    synchronizingBillFields = false;
                }
            }

            /// <summary>
            /// Only a positive, parsable rate recomputes prices; otherwise the existing unit prices
            /// stay. Example: a base of 12.50 at rate 32.1234 gives 401.5425, which rounds to
            /// 401.54. The totals are refreshed either way.
            /// </summary>
            internal void RefreshExchangeLines()
            {
                decimal parsedExchangeRate;
                if (TryDecimal(exchangeRate.Text, out parsedExchangeRate) && parsedExchangeRate > 0)
                {
                    foreach (BrisaRaSalesLineDraft draft in lines.Where(IsExchangePricedLine))
                    {
                        draft.UnitPrice = Math.Round(draft.Product.BaseSalesPriceInRefCurrency.Value * parsedExchangeRate, 2, MidpointRounding.AwayFromZero);
                    }
                }
                RefreshLines();
            }

            /// <summary>
            /// The line must be flagged, its product's currency must match the document's, and a
            /// base price must exist, which makes the .Value in RefreshExchangeLines safe.
            /// </summary>
            internal bool IsExchangePricedLine(BrisaRaSalesLineDraft x)
            {
                return x.PriceFromExchangeRate
                    && string.Equals((x.Product.ReferenceCurrencyCode ?? "").Trim(), documentCurrencyCode, StringComparison.OrdinalIgnoreCase)
                    && x.Product.BaseSalesPriceInRefCurrency.HasValue;
            }

            /// <summary>
            /// Opens a modal line editor and returns true only when the user saved. A null draft
            /// means a new line, which is appended to lines only after validation passes. Adding a
            /// line needs products to be non-empty, since products[0] is used.
            /// </summary>
            internal bool EditLine(BrisaRaSalesLineDraft draft)
            {
                // Captured before editing and used later to decide whether the price was left
                // untouched.
                decimal? originalRate = draft?.Rate;
                ComboBox itemProduct = DialogCombo(products.Cast<object>(), "", true);
                itemProduct.IsTextSearchEnabled = false;
                itemProduct.SelectedItem = draft?.Product ?? products[0];
                TextBox itemQuantity = DialogTextBox((draft?.Quantity ?? 1m).ToString("0.##", CultureInfo.CurrentCulture));
                TextBox itemRate = DialogTextBox((draft?.Rate ?? ((BrisaRaProductSummary)itemProduct.SelectedItem).SalesRate).ToString("0.##", CultureInfo.CurrentCulture));
                TextBox itemLineDiscount = DialogTextBox((draft?.DiscountPercent ?? 0m).ToString("0.##", CultureInfo.CurrentCulture));
                TextBox itemDescription = DialogTextBox(draft?.Description ?? "");
                ComboBox itemTax = DialogCombo(taxes.Cast<object>(), "", false);
                // Prefers a tax whose id matches, then one whose rate is within 0.001.
                void SelectTax(Guid? taxId, decimal taxRate)
                {
                    itemTax.SelectedItem = taxes.FirstOrDefault(x => taxId.HasValue && x.Id == taxId.Value)
                        ?? taxes.FirstOrDefault(x => Math.Abs(x.Value.GetValueOrDefault() - taxRate) < 0.001m);
                }
                SelectTax(draft?.TaxId, draft?.TaxRate ?? ((BrisaRaProductSummary)itemProduct.SelectedItem).TaxRate);
                // While set, the product text handler returns early, so applying defaults does not
                // re-trigger itself.
                bool updatingProductItems = false;
                // Overwrites the rate with the selected product's sales rate. For an existing line
                // the tax keeps the draft's id or rate; for a new line it uses the product's tax
                // rate.
                void ApplyProductDefaults()
                {
                    updatingProductItems = true;
                    BrisaRaProductSummary selected = itemProduct.SelectedItem as BrisaRaProductSummary;
                    if (selected != null)
                    {
                        itemRate.Text = selected.SalesRate.ToString("0.##", CultureInfo.CurrentCulture);
                        BrisaRaLookupItem matching = taxes.FirstOrDefault(x => (draft != null && x.Id == draft.TaxId) ||
                            Math.Abs(x.Value.GetValueOrDefault() - (draft == null ? selected.TaxRate : draft.TaxRate)) < 0.001m);
                        if (matching != null) itemTax.SelectedItem = matching;
                    }
                    updatingProductItems = false;
                }
                // Typing in the product box reapplies defaults only when the rate box cannot be
                // parsed or still equals the product's sales rate within 0.001, so a price the
                // user typed is kept.
                itemProduct.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) =>
                {
                    if (updatingProductItems) return;
                    BrisaRaProductSummary selected = itemProduct.SelectedItem as BrisaRaProductSummary;
                    if (selected == null) return;
                    decimal parsedRate;
                    decimal selectedRate = TryDecimal(itemRate.Text, out parsedRate) ? parsedRate : -1m;
                    if (selectedRate == -1m || Math.Abs(selectedRate - selected.SalesRate) < 0.001m)
                        ApplyProductDefaults();
                }));
                // Picking a different product always reapplies defaults, replacing any typed rate.
                itemProduct.SelectionChanged += (s, e) => ApplyProductDefaults();
                Grid itemForm = CreateFormGrid(5);
                AddDialogRow(itemForm, 0, "Ürün", itemProduct);
                AddDialogRow(itemForm, 1, "Miktar", itemQuantity);
                AddDialogRow(itemForm, 2, "Birim fiyat", itemRate);
                AddDialogRow(itemForm, 3, "KDV", itemTax);
                AddDialogRow(itemForm, 4, "Satır indirimi (%)", itemLineDiscount);
                StackPanel itemPanel = new StackPanel { Margin = new Thickness(14) };
                itemPanel.Children.Add(itemForm);
                itemPanel.Children.Add(new TextBlock { Text = "Satır açıklaması", Margin = new Thickness(0, 6, 0, 2) });
                itemPanel.Children.Add(itemDescription);
                Button save = new Button { Content = "Satırı Kaydet", Height = 38, Margin = new Thickness(0, 12, 0, 0), IsDefault = true };
                itemPanel.Children.Add(save);
                Window editor = new Window
                {
                    Title = draft == null ? "Faturaya Satır Ekle" : "Fatura Satırını Düzenle",
                    Width = 470,
                    Height = 445,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = itemPanel
                };
                bool saved = false;
                // Requires a selected product, quantity above 0, price at least 0, discount from 0
                // to 100, and a tax. The first failure shows a message and keeps the editor open.
                save.Click += (s, e) =>
                {
                    BrisaRaProductSummary selectedProduct = itemProduct.SelectedItem as BrisaRaProductSummary;
                    decimal qty, price, itemLineDiscountPercent;
                    if (selectedProduct == null)
                    {
                        CorelHost.Message("Satıra eklenecek ürünü Enter ile seçin.");
                        return;
                    }
                    if (!TryDecimal(itemQuantity.Text, out qty) || qty <= 0m)
                    {
                        CorelHost.Message("Miktar sayı olmalıdır.");
                        return;
                    }
                    if (!TryDecimal(itemRate.Text, out price) || price < 0m)
                    {
                        CorelHost.Message("Birim fiyat sayı olmalıdır.");
                        return;
                    }
                    if (!TryDecimal(itemLineDiscount.Text, out itemLineDiscountPercent) || itemLineDiscountPercent < 0m || itemLineDiscountPercent > 100m)
                    {
                        CorelHost.Message("Satır indirim oranı 0 ile 100 arasında olmalıdır.");
                        return;
                    }
                    if (itemTax.SelectedItem == null)
                    {
                        CorelHost.Message("Satıra KDV seçilmelidir.");
                        return;
                    }
                    if (draft == null)
                    {
                        draft = new BrisaRaSalesLineDraft();
                        lines.Add(draft);
                    }
                    draft.Product = selectedProduct;
                    draft.Quantity = qty;
                    draft.UnitPrice = price;
                    draft.DiscountPercent = itemLineDiscountPercent;
                    // The line stays exchange-priced only when the currencies match and the price
                    // equals the original rate within 0.001, or the product's sales rate for a new
                    // line. If 401.54 is edited to 400, the flag turns off and later rate changes
                    // leave the line's price alone.
                    draft.PriceFromExchangeRate = string.Equals((selectedProduct.ReferenceCurrencyCode ?? "").Trim(),
                        documentCurrencyCode, StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(price - (originalRate ?? selectedProduct.SalesRate)) < 0.001m;
                    draft.TaxId = ((BrisaRaLookupItem)itemTax.SelectedItem).Id;
                    // The tax override comes from the lookup's Value, which may be null.
                    draft.TaxRateOverride = ((BrisaRaLookupItem)itemTax.SelectedItem).Value;
                    draft.Description = itemDescription.Text;
                    saved = true;
                    // Saving closes the modal, and the saved flag carries the outcome back to the
                    // caller.
                    editor.DialogResult = true;
                    editor.Close();
                };
                context.owner.PrepareModernWindow(editor, null);
                editor.ShowDialog();
                return saved;
            }

            /// <summary>
            /// RefreshExchangeLines runs after adding, so a flagged new line has its entered price
            /// replaced by base price × rate before the totals are recomputed.
            /// </summary>
            internal void AddLineClicked(object sender, RoutedEventArgs e)
            {
                if (EditLine(null)) RefreshExchangeLines();
            }

            /// <summary>
            /// Double-clicks outside a data row, such as on the header or empty space, are ignored.
            /// </summary>
            internal void LineGridDoubleClicked(object sender, MouseButtonEventArgs e)
            {
                if (!IsMouseOverDataRow(e)) return;
                BrisaRaSalesLineDraft draft = lineGrid.SelectedItem as BrisaRaSalesLineDraft;
                if (draft != null && EditLine(draft)) RefreshExchangeLines();
            }

            /// <summary>
            /// Removal only recomputes totals, because the remaining lines' prices are unaffected.
            /// </summary>
            internal void RemoveLineClicked(object sender, RoutedEventArgs e)
            {
                BrisaRaSalesLineDraft draft = lineGrid.SelectedItem as BrisaRaSalesLineDraft;
                if (draft != null) { lines.Remove(draft); RefreshLines(); }
            }

            /// <summary>
            /// Skipped while the flag is set, so writes made during a refresh do not trigger
            /// another refresh.
            /// </summary>
            internal void BillDiscountChanged(object sender, TextChangedEventArgs e)
            {
                if (!synchronizingBillFields) RefreshLines();
            }
        }
    }
}
