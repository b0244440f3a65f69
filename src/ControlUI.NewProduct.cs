/*
 * Builds and runs the modal dialog that turns the selected CorelDRAW design into a product for the
 * chosen customer, and holds the folder, storage and shape-sizing helpers around it.
 * NewProduct_Click loads the product schema and measures the largest CutContour shape in
 * millimetres. It then exports a preview and lays out a two-column WPF form whose controls are
 * wired together by closures over shared local state. Choosing a customizable template loads that
 * template's attributes, adds a reader closure per field and asks the cost engine for a server
 * price. Revision counters and a closed flag make late async results drop out. Save validates the
 * form, re-checks those counters, creates the product, uploads the preview and may create a
 * production order; the settings handlers load, update, save and then mirror values into
 * _apiSettings.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using Window = System.Windows.Window;
using Grid = System.Windows.Controls.Grid;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Async void click handler, so every failure must be caught here. The outer catch covers
        /// everything up to and including ShowDialog, such as a failed schema fetch, a missing
        /// selection or a missing unit, and shows it in a titled message. Because ShowDialog
        /// blocks, this method does not finish until the dialog window is closed.
        /// </summary>
        private async void NewProduct_Click(object sender, RoutedEventArgs eventArgs)
        {
            // A customer is required up front. Its name goes into the window title and the
            // catalogue note, and its CustomerId goes into the pricing request.
            BrisaRaCustomer customer = CustomerSelector.SelectedItem as BrisaRaCustomer;
            if (customer == null)
            {
                CorelHost.Message("Önce bir cari seçin.");
                return;
            }

            try
            {
                // The schema supplies the suggested code and every lookup list used below. Each
                // list is null-guarded with an empty list, so a missing list gives an empty combo
                // rather than an exception.
                BrisaRaNewProductSchema schema = await _apiClient.GetNewProductSchemaAsync();
                TextBox name = DialogTextBox("");
                // The code box is read-only and holds the schema's suggestion. The same text is
                // later sent as code, codPrefix and, trimmed, as CustomerCode.
                TextBox code = DialogTextBox(schema.SuggestedProductCode ?? "");
                TextBox sales = DialogTextBox("0");
                TextBox purchase = DialogTextBox("0");
                TextBox description = DialogTextBox("");
                description.AcceptsReturn = true;
                description.Height = 75;
                code.IsReadOnly = true;
                // The reference currency defaults to the entry whose Code is EUR, compared without
                // case. Failing that it takes the first entry, and it stays null when the schema
                // has no currencies.
                List<BrisaRaCurrencyRate> referenceCurrencyOptions = schema.ReferenceCurrencies
                    ?? new List<BrisaRaCurrencyRate>();
                ComboBox referenceCurrency = DialogCombo(
                    referenceCurrencyOptions.Cast<object>(),
                    "",
                    false);
                referenceCurrency.SelectedItem = referenceCurrencyOptions.FirstOrDefault(
                        x => string.Equals(x.Code, "EUR", StringComparison.OrdinalIgnoreCase))
                    ?? referenceCurrencyOptions.FirstOrDefault();
                // Read-only; only UpdateReferenceSales writes it, from the sales box and the
                // selected currency.
                TextBox referenceSales = DialogTextBox("");
                referenceSales.IsReadOnly = true;
                TextBlock currencyRateInfo = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105))
                };
                CheckBox ecommerce = new CheckBox { Content = "E-ticareti etkinleştir", IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
                CheckBox autoProduction = new CheckBox { Content = "Otomatik üretim", IsChecked = false, Margin = new Thickness(0, 3, 0, 3) };
                // The recipe and variant combos start disabled and are only turned on by the
                // auto-production check box.
                ComboBox recipe = DialogCombo(
                    (schema.Recipes ?? new List<BrisaRaLookupItem>()).Cast<object>(), "", false);
                ComboBox recipeVariant = DialogCombo(new object[0], "", false);
                recipe.IsEnabled = false;
                recipeVariant.IsEnabled = false;
                // Rebuilds the variant list whenever the recipe changes. A placeholder string is
                // put first unless the recipe has exactly one variant. With one variant, index 0
                // is that variant. With zero or three variants, index 0 is the placeholder, which
                // has no Id for SelectedValuePath, so save sees a null variant value and refuses.
                recipe.SelectionChanged += (s, e) =>
                {
                    // A selected item with Guid.Empty, or a non-lookup selection, gives an empty
                    // variant list, so only the placeholder is offered.
                    IList<BrisaRaRecipeVariant> variants = recipe.SelectedItem is BrisaRaLookupItem item
                        && !item.Id.Equals(Guid.Empty)
                            ? schema.Recipes.First(r => r.Id == item.Id).Variants ?? new List<BrisaRaRecipeVariant>()
                            : new List<BrisaRaRecipeVariant>();
                    IList<object> values = new List<object>();
                    if (variants.Count != 1)
                    {
                        values.Add("Üretim varyantı seçin");
                    }

                    foreach (BrisaRaRecipeVariant variant in variants)
                    {
                        values.Add(variant);
                    }

                    recipeVariant.ItemsSource = values;
                    recipeVariant.SelectedIndex = 0;
                };
                // Checking the box enables both combos. If no recipe is chosen yet, it picks the
                // first one, which raises SelectionChanged and fills the variants.
                autoProduction.Checked += (s, e) =>
                {
                    recipe.IsEnabled = recipeVariant.IsEnabled = true;
                    if (recipe.SelectedIndex < 0 && recipe.Items.Count > 0) recipe.SelectedIndex = 0;
                };
                // Unchecking only disables the combos and keeps their selection. Save reads recipe
                // values only when the box is checked.
                autoProduction.Unchecked += (s, e) =>
                {
                    recipe.IsEnabled = recipeVariant.IsEnabled = false;
                };

                // A running application, an open document and a non-empty selection are all
                // required. The exception reaches the outer catch before any window exists.
                if (_corelApplication == null || _corelApplication.Documents.Count == 0
                    || _corelApplication.ActiveSelectionRange.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Ürün eklemek için CutContour çerçevesini içeren tasarımı seçin.");
                }

                Document cdrDocument = _corelApplication.ActiveDocument;
                // The product name defaults to the document's file name without extension, and the
                // user may change it.
                name.Text = Path.GetFileNameWithoutExtension(cdrDocument.Name);
                // Running best shape and its score start empty, with the score at -1. Each
                // selected shape is passed to FindLargestCutContour with both by ref, so the
                // result carries across the whole selection.
                Shape cutContour = null;
                double cutSquare = -1;
                foreach (Shape selected in _corelApplication.ActiveSelectionRange.Shapes)
                {
                    FindLargestCutContour(selected, ref cutContour, ref cutSquare);
                }
                if (cutContour == null)
                {
                    throw new InvalidOperationException("Seçili tasarımın içinde CutContour çerçevesi bulunamadı.");
                }

                // Sizes are converted from the document's unit to millimetres and rounded by
                // RoundMm. The rounded width and height feed the dimension label, the CAD file
                // name and the production order.
                double width = (double)DesignProductDefaults.RoundMm(_corelApplication.ConvertUnits(
                    cutContour.SizeWidth, cdrDocument.Unit, cdrUnit.cdrMillimeter));
                double height = (double)DesignProductDefaults.RoundMm(_corelApplication.ConvertUnits(
                    cutContour.SizeHeight, cdrDocument.Unit, cdrUnit.cdrMillimeter));
                // The returned path is used below as an absolute Uri for the preview Image and is
                // later uploaded as the product image, so it must be an absolute file path.
                string previewImagePath = ExportSelectedProductPreview(cdrDocument);
                // Ürün açıklaması TEK kaynaktır; ölçü bilgisi ayrı alanlardadır (çift metin
                // biriktirmez).
                string descriptionBase = string.Empty;
                // Two flags keep the automatic description from overwriting user edits. The first
                // user keystroke clears descriptionIsAutomatic. settingAutomaticDescription is
                // raised around programmatic writes so that those writes do not clear it.
                bool settingAutomaticDescription = false;
                bool descriptionIsAutomatic = true;
                description.Text = descriptionBase;
                description.TextChanged += (deSender, deArgs) =>
                {
                    if (!settingAutomaticDescription) descriptionIsAutomatic = false;
                };
                // Sales starts editable because the template combo starts on the manual-price
                // choice.
                sales.IsReadOnly = false;

                ComboBox group = DialogCombo(
                    (schema.Groups ?? new List<BrisaRaLookupItem>()).Cast<object>(), "", false);
                ComboBox brand = DialogCombo(
                    (schema.Brands ?? new List<BrisaRaLookupItem>()).Cast<object>(), "", false);
                ComboBox unitBox = DialogCombo(
                    (schema.Units ?? new List<BrisaRaLookupItem>()).Cast<object>(), "", false);
                ComboBox tax = DialogCombo(
                    (schema.Taxes ?? new List<BrisaRaLookupItem>()).Cast<object>(), "", false);
                // With "Id" as the value path, SelectedValue yields the item's Guid. Save casts
                // these values to Guid and Guid? directly.
                group.SelectedValuePath = brand.SelectedValuePath = unitBox.SelectedValuePath = tax.SelectedValuePath = recipe.SelectedValuePath = recipeVariant.SelectedValuePath = "Id";
                group.SelectedIndex = brand.SelectedIndex = unitBox.SelectedIndex = tax.SelectedIndex = 0;
                // PreferredTaxIndex chooses among tax names. A negative result leaves the first
                // tax selected.
                int preferredTaxIndex = DesignProductDefaults.PreferredTaxIndex(
                    (schema.Taxes ?? new List<BrisaRaLookupItem>()).Select(x => x.Name).ToList());
                if (preferredTaxIndex >= 0) tax.SelectedIndex = preferredTaxIndex;
                // The unit is forced to the item named Adet, after trimming and ignoring case,
                // replacing the index-0 choice. If no such unit exists, the dialog is never shown.
                unitBox.SelectedItem = (schema.Units ?? new List<BrisaRaLookupItem>())
                    .FirstOrDefault(x => string.Equals(x.Name?.Trim(), "Adet", StringComparison.OrdinalIgnoreCase));
                if (unitBox.SelectedItem == null)
                {
                    throw new InvalidOperationException(
                        "Tasarım fiyatlandırması için Adet birimi tanımlanmalıdır.");
                }
                // Sentinel choice at index 0 with Guid.Empty stands for manual pricing.
                // isManualPrice and the template handler test its Guid, while save tests
                // SelectedIndex > 0.
                BrisaRaLookupItem noTemplateChoice = new BrisaRaLookupItem
                {
                    Id = Guid.Empty, Name = "Özelleştirilebilir değil (satış fiyatı elle yazılır)"
                };
                ComboBox template = DialogCombo(
                    new object[] { noTemplateChoice }.Concat(
                        (schema.CustomizableProducts ?? new List<BrisaRaLookupItem>()).Cast<object>()),
                    "", false);
                template.SelectedIndex = 0;
                StackPanel attributePanel = new StackPanel();
                // State shared by the template handler, the per-attribute update closure and save.
                // readers and descriptionReaders grow in panel order, one entry per panel. The
                // flags record whether attributes and server price are ready. closed is set when
                // the window closes. The two revision counters are both bumped on every template
                // change.
                List<Func<BrisaRaAttributeSelection>> readers =
                    new List<Func<BrisaRaAttributeSelection>>();
                List<Func<string>> descriptionReaders = new List<Func<string>>();
                bool attributesReady = false;
                bool priceReady = false;
                bool closed = false;
                int priceRevision = 0;
                int configurationRevision = 0;
                TextBlock priceStatus = new TextBlock
                {
                    Text = "Özelleştirilebilir değil: satış fiyatını (KDV hariç) elle yazın.",
                    TextWrapping = TextWrapping.Wrap
                };
                // True only while the Guid.Empty sentinel is selected. A null selection counts as
                // not manual.
                Func<bool> isManualPrice = () => template.SelectedItem is BrisaRaLookupItem manual
                    && manual.Id.Equals(Guid.Empty);
                // Field builder that stacks a semibold label above a control with a 13-unit bottom
                // gap. The sections are built from these.
                Func<string, UIElement, FrameworkElement> field = (label, control) => new StackPanel
                {
                    Margin = new Thickness(0, 0, 0, 13),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = label, FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                            Margin = new Thickness(0, 0, 0, 5)
                        },
                        control
                    }
                };
                // Section card builder that puts a title above the body inside a white rounded
                // border.
                Func<string, StackPanel, Border> section = (title, sectionBody) =>
                {
                    StackPanel content = new StackPanel();
                    content.Children.Add(new TextBlock
                    {
                        Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 0, 0, 16)
                    });
                    content.Children.Add(sectionBody);
                    return new Border
                    {
                        Background = Brushes.White,
                        BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(20), Child = content
                    };
                };

                StackPanel productBody = new StackPanel();
                productBody.Children.Add(field("Ürün adı *", name));
                productBody.Children.Add(field("Ürün kodu", code));
                productBody.Children.Add(field("Grup *", group));
                productBody.Children.Add(field("Marka *", brand));
                productBody.Children.Add(field("Açıklama", description));
                // The final description height is 92, replacing the earlier 75, now that the box
                // sits in its field.
                description.Height = 92;

                StackPanel designBody = new StackPanel();
                // Preview frame. The Image loads the exported preview from its absolute file path.
                Border preview = new Border
                {
                    Height = 190,
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 16),
                    Child = new Image
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(
                            new Uri(previewImagePath, UriKind.Absolute)),
                        Stretch = System.Windows.Media.Stretch.Uniform
                    }
                };
                designBody.Children.Add(field("Seçili tasarım önizlemesi", preview));
                Border dimensions = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 16),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "CutContour ölçüsü", FontWeight = FontWeights.SemiBold,
                                Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175))
                            },
                            new TextBlock
                            {
                                Text = width.ToString("0") + " mm × " + height.ToString("0") + " mm",
                                FontSize = 20, FontWeight = FontWeights.Bold,
                                Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175)),
                                Margin = new Thickness(0, 3, 0, 0)
                            },
                            new TextBlock
                            {
                                Text = "Seçili tasarımın içindeki CutContour çerçevesinden otomatik alındı.",
                                TextWrapping = TextWrapping.Wrap,
                                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                                Margin = new Thickness(0, 4, 0, 0)
                            }
                        }
                    }
                };
                designBody.Children.Add(dimensions);
                designBody.Children.Add(field("Özelleştirilebilir ürün", template));
                designBody.Children.Add(field("Nitelikler", new ContentControl
                {
                    Content = attributePanel,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                }));

                StackPanel pricingBody = new StackPanel();
                pricingBody.Children.Add(field("Fiyat durumu", priceStatus));
                pricingBody.Children.Add(field("Satış fiyatı (KDV hariç)", sales));
                pricingBody.Children.Add(field("Alış fiyatı", purchase));
                pricingBody.Children.Add(field("Referans döviz", referenceCurrency));
                pricingBody.Children.Add(field("Güncel döviz kuru", currencyRateInfo));
                pricingBody.Children.Add(field("Satış birim fiyatı (referans döviz)", referenceSales));
                pricingBody.Children.Add(field("E-ticaret", ecommerce));
                pricingBody.Children.Add(field("Otomatik üretim", autoProduction));
                pricingBody.Children.Add(field("Varsayılan reçete", recipe));
                pricingBody.Children.Add(field("Varsayılan üretim varyantı", recipeVariant));
                pricingBody.Children.Add(field("Katalog görünürlüğü", new TextBlock
                {
                    Text = "Sadece aktif cari: " + customer.Name,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105))
                }));
                pricingBody.Children.Add(field("Birim", unitBox));
                pricingBody.Children.Add(field("KDV", tax));

                // Two equal star columns with a 24-unit gutter. Design and product info are
                // stacked on the left, and pricing is on the right.
                Grid form = new Grid { Margin = new Thickness(18) };
                form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                StackPanel left = new StackPanel();
                Border designSection = section("Tasarım", designBody);
                designSection.Margin = new Thickness(0, 0, 0, 18);
                left.Children.Add(designSection);
                left.Children.Add(section("Ürün bilgileri", productBody));
                Border rightSection = section("Fiyatlandırma ve ayarlar", pricingBody);
                Grid.SetColumn(left, 0);
                Grid.SetColumn(rightSection, 2);
                form.Children.Add(left);
                form.Children.Add(rightSection);

                // Recomputes the converted price on every sales edit and currency change. It
                // clears the box when no currency is chosen or the sales text does not parse in
                // the current culture. Example: 1000 with Rate 35 gives 1000/35 = 28.5714285…,
                // rounded to six places as 28.571429.
                void UpdateReferenceSales()
                {
                    BrisaRaCurrencyRate selectedCurrency =
                        referenceCurrency.SelectedItem as BrisaRaCurrencyRate;
                    decimal salesValue;
                    referenceSales.Text = selectedCurrency != null
                        && decimal.TryParse(sales.Text, NumberStyles.Number,
                            CultureInfo.CurrentCulture, out salesValue)
                        ? CurrencyNum(ConvertTcmbTlToReference(salesValue, selectedCurrency))
                        : "";
                }

                // Does nothing once the user has edited the description. Otherwise it joins
                // descriptionBase and one line per description reader with newlines and drops
                // blank lines, so the empty base disappears. The result holds lines such as "Size:
                // Large", one per attribute or text field.
                void UpdateProductDescription()
                {
                    if (!descriptionIsAutomatic) return;
                    settingAutomaticDescription = true;
                    description.Text = string.Join(Environment.NewLine,
                        new[] { descriptionBase }
                            .Concat(descriptionReaders.Select(descriptionReader => descriptionReader()))
                            .Where(line => !string.IsNullOrWhiteSpace(line)));
                    settingAutomaticDescription = false;
                }

                // Referans döviz seçildiğinde kuru ve çevrilmiş fiyatı anında göster.
                SelectionChangedEventHandler referenceCurrencyChanged = (rSender, rArgs) =>
                {
                    // Shows code, rate with ₺, source and, when present, the update time. It then
                    // refreshes the converted sales price. A null currency clears the text.
                    BrisaRaCurrencyRate currency =
                        referenceCurrency.SelectedItem as BrisaRaCurrencyRate;
                    currencyRateInfo.Text = currency == null ? ""
                        : currency.Code + "  =  " + CurrencyNum(currency.Rate)
                        + " ₺   ·   " + currency.SourceDescription
                        + (string.IsNullOrWhiteSpace(currency.RateUpdatedAt) ? ""
                            : "   ·   " + currency.RateUpdatedAt);
                    UpdateReferenceSales();
                };
                referenceCurrency.SelectionChanged += referenceCurrencyChanged;
                sales.TextChanged += (rSender, rArgs) => UpdateReferenceSales();
                // The currency was selected before this handler was attached, so it is invoked
                // once by hand to fill the rate line and converted price.
                referenceCurrencyChanged(null, null);
                // Async void template handler. All reset steps run before the first await, so old
                // readers, panels and ready flags never mix with the new template. Both counters
                // are bumped, and the captured localRevision identifies this run. The manual
                // choice just makes sales editable again and leaves priceReady false, which save
                // does not need for manual prices.
                template.SelectionChanged += async (tSender, tArgs) =>
                {
                    BrisaRaLookupItem selected = template.SelectedItem as BrisaRaLookupItem;
                    attributePanel.Children.Clear();
                    readers.Clear();
                    descriptionReaders.Clear();
                    attributesReady = false;
                    priceReady = false;
                    configurationRevision++;
                    priceRevision++;
                    int localRevision = priceRevision;
                    if (selected == null || selected.Id.Equals(Guid.Empty))
                    {
                        sales.IsReadOnly = false;
                        priceStatus.Text = "Özelleştirilebilir değil: satış fiyatını (KDV hariç) elle yazın.";
                        return;
                    }
                    try
                    {
                        BrisaRaProductConfigurationData data = await _apiClient
                            .GetCustomizableProductConfigurationAsync(selected.Id);
                        // Drops this result if the window closed or another template was chosen
                        // during the fetch. Example: pick A, then B; A's reply arrives with
                        // localRevision 1 while priceRevision is 2, so A's fields are never added.
                        if (closed || localRevision != priceRevision) return;
                        // Free-text field builder. Its reader marks IsLinkedText and leaves
                        // SelectedValueId empty, so surcharges skip it and readiness accepts it
                        // even with no text. Its description line is "name: text".
                        Func<Guid, string, bool, string, Border> linkedTextPanel =
                            (attributeId, attributeName, isRequired, textLabel) =>
                        {
                            TextBox linkedText = new TextBox
                            {
                                Height = 38, Margin = new Thickness(0, 7, 0, 12), Padding = new Thickness(8, 5, 8, 6),
                                BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                                BorderThickness = new Thickness(1)
                            };
                            readers.Add(() => new BrisaRaAttributeSelection
                            {
                                AttributeId = attributeId,
                                AttributeName = attributeName,
                                IsLinkedText = true,
                                LinkedText = linkedText.Text
                            });
                            descriptionReaders.Add(() => (attributeName ?? "") + ": " + (linkedText.Text ?? ""));
                            Border textPanel = new Border
                            {
                                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 9, 0, 0),
                                Child = new StackPanel
                                {
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = textLabel + (isRequired ? " *" : ""),
                                            FontWeight = FontWeights.SemiBold
                                        },
                                        linkedText
                                    }
                                }
                            };
                            return textPanel;
                        };
                        // Re-reads every reader on each call and adds one surcharge per non-text
                        // selection: a percentage of the base or a fixed amount, with null
                        // counting as zero. Example: base 100 with a 10 percent value and a fixed
                        // 5 gives 100 + 10 + 5 = 115.
                        Func<decimal, decimal> withSurcharges = basePrice => basePrice + readers.Select(read => read())
                            .Where(selection => !selection.IsLinkedText)
                            .Sum(selection => selection.PriceType == BrisaRaCustomizableAttribute.PricePercentage
                                ? basePrice * (selection.PriceValue ?? 0m) / 100m
                                : selection.PriceValue ?? 0m);
                        // Attributes are laid out by SortOrder, then Name. Each gets a combo whose
                        // placeholder text says whether a choice is required.
                        foreach (BrisaRaCustomizableAttribute attribute in
                                 (data.Attributes ?? new List<BrisaRaCustomizableAttribute>())
                                 .OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
                        {
                            ComboBox choice = DialogCombo(
                                (attribute.Values ?? new List<BrisaRaLookupItem>()).Cast<object>(),
                                attribute.IsRequired ? "Seçin *" : "Varsayılan seçenek",
                                false);
                            choice.Margin = new Thickness(0, 0, 0, -1);
                            choice.IsEnabled = true;
                            // A DefaultSelected is matched by Id. If it is not among the values,
                            // SelectedItem becomes null and nothing is chosen. Without a default,
                            // the first value is chosen when there is one.
                            if (attribute.DefaultSelected != null)
                            {
                                choice.SelectedItem = (attribute.Values ?? new List<BrisaRaLookupItem>())
                                    .FirstOrDefault(x => x.Id == attribute.DefaultSelected.Id);
                            }
                            else if (choice.Items.Count > 0) choice.SelectedIndex = 0;
                            // Only non-blank linked texts are kept. Each one becomes its own text
                            // field placed right after this attribute's combo.
                            List<string> linkedTexts = (attribute.LinkedTexts
                                    ?? new List<BrisaRaCustomizableAttribute.LinkedTextValue>())
                                .Select(x => x.Text).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                            // The selected value's own price and price type win, and the
                            // attribute's values are the fallback when no value is chosen or the
                            // value has none.
                            readers.Add(() =>
                            {
                                BrisaRaLookupItem value = choice.SelectedItem as BrisaRaLookupItem;
                                return new BrisaRaAttributeSelection
                                {
                                    AttributeId = attribute.Id,
                                    AttributeName = attribute.Name,
                                    SelectedValueId = value?.Id ?? Guid.Empty,
                                    SelectedValueName = value?.Name,
                                    PriceValue = value?.Price ?? attribute.Price,
                                    PriceType = value?.PriceType ?? attribute.PriceType
                                };
                            });
                            descriptionReaders.Add(() => (attribute.Name ?? "") + ": "
                                + ((choice.SelectedItem as BrisaRaLookupItem)?.Name ?? ""));
                            Border panel = new Border
                            {
                                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                                BorderThickness = new Thickness(0, 0, 0, 1),
                                Padding = new Thickness(0, 9, 0, 12),
                                Child = new StackPanel
                                {
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = attribute.Name + (attribute.IsRequired ? " *" : ""),
                                            FontWeight = FontWeights.SemiBold,
                                            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
                                        },
                                        choice
                                    }
                                }
                            };
                            // Runs on each choice change. It recomputes sales from the template's
                            // base price plus surcharges and locks the sales box. attributesReady
                            // is true only when panels exist and every reader has a non-empty
                            // AttributeId plus either linked text or a chosen value.
                            Action<object, RoutedEventArgs> update = (s, x) =>
                            {
                                decimal basePrice = selected.Price ?? 0;
                                decimal finalPrice = withSurcharges(basePrice);
                                sales.IsReadOnly = true;
                                sales.Text = finalPrice.ToString("0.00", CultureInfo.CurrentCulture);
                                attributesReady = attributePanel.Children.Count > 0 && readers.All(r =>
                                {
                                    BrisaRaAttributeSelection selection = r();
                                    return selection.AttributeId != Guid.Empty
                                        && (selection.IsLinkedText || selection.SelectedValueId != Guid.Empty);
                                });
                                UpdateProductDescription();
                            };
                            // The Action is adapted to SelectionChangedEventHandler through
                            // Invoke. This works because SelectionChangedEventArgs derives from
                            // RoutedEventArgs.
                            choice.SelectionChanged += new SelectionChangedEventHandler(update.Invoke);
                            attributePanel.Children.Add(panel);
                            // Immediate run so price, readiness and description reflect the
                            // default choice before any user change. Later attributes rerun it, so
                            // the last call sees every attribute reader.
                            update(null, null);
                            foreach (string linkedTextName in linkedTexts)
                            {
                                attributePanel.Children.Add(linkedTextPanel(
                                    attribute.Id, attribute.Name, attribute.IsRequired, linkedTextName));
                            }
                        }
                        foreach (BrisaRaCustomizableText text in (data.Texts
                                 ?? new List<BrisaRaCustomizableText>())
                                 .OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
                        {
                            attributePanel.Children.Add(linkedTextPanel(text.Id, text.Name, false, text.Name));
                        }
                        // With no attributes and no texts, the status explains it and priceReady
                        // stays false, so save refuses this template.
                        if (attributePanel.Children.Count == 0)
                        {
                            priceStatus.Text = "Bu ürün özelliği ürün nitelikleri olarak tanımlanmamış.";
                            return;
                        }
                        // With texts only, no update closure ever ran, so readiness is set
                        // directly. Text readers always pass the check.
                        if ((data.Attributes ?? new List<BrisaRaCustomizableAttribute>()).Count == 0) attributesReady = true;
                        // Price is recomputed after all fields exist, which also covers the
                        // text-only case where no update ran.
                        decimal selectedBasePrice = selected.Price ?? 0;
                        sales.Text = withSurcharges(selectedBasePrice).ToString("0.00", CultureInfo.CurrentCulture);
                        sales.IsReadOnly = true;
                        ProductPricingUnit selectedUnit = data.PricingUnit ?? new ProductPricingUnit();
                        priceStatus.Text = "Fiyatlandırma sunucudan alınıyor...";
                        // Server evaluation for quantity 1 in the configuration's pricing unit, or
                        // a default unit when none is given. Its result only sets priceReady and
                        // the status line; the sales box keeps the surcharge total computed above.
                        ProductPricingResult result = await _productCostEngine.EvaluateAsync(
                            new DesignPricingRequest
                            {
                                CustomerId = customer.CustomerId,
                                Quantity = 1,
                                Unit = selectedUnit
                            },
                            data.CostControl,
                            CancellationToken.None);
                        // Repeats the staleness check after the second await, for the same reason
                        // as after the fetch.
                        if (closed || localRevision != priceRevision) return;
                        if (!result.IsSuccess)
                        {
                            priceReady = false;
                            priceStatus.Text = result.Message;
                            return;
                        }
                        priceReady = true;
                        priceStatus.Text = "Sunucu tabanlı tüm seçenek fiyatları "
                            + result.Total.ToString("N2") + " " + result.CurrencyCode + ".";
                    }
                    catch (Exception exception)
                    {
                        priceReady = false;
                        priceStatus.Text = "Ürün özellikleri okunamadı: " + exception.Message;
                    }
                };
                // IsDefault lets Enter trigger save.
                Button save = new Button
                {
                    Content = "Ürünü Kaydet", Height = 46, Margin = new Thickness(18, 10, 18, 18), IsDefault = true
                };
                DockPanel body = new DockPanel();
                DockPanel.SetDock(save, Dock.Bottom);
                body.Children.Add(save);
                body.Children.Add(new ScrollViewer
                {
                    Content = form,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                });
                Window window = new Window
                {
                    Title = "Yeni Ürün · " + customer.Name,
                    Width = 960, Height = 780, MinWidth = 820, MinHeight = 620,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = body
                };
                // Save handler. The counters are captured before any await so template changes
                // made during the save can be detected. completed becomes true as soon as the
                // product exists, and the finally block then leaves the button disabled, so a
                // later upload or order failure cannot lead to a second product.
                save.Click += async (saveSender, saveArgs) =>
                {
                    bool completed = false;
                    int localRevision = priceRevision;
                    int localConfigurationRevision = configurationRevision;
                    try
                    {
                        decimal salesPrice = 0;
                        decimal purchasePrice = 0;
                        bool manualPrice = isManualPrice();
                        // Validation before any network call. Name, group, brand, unit and tax are
                        // required. Sales and purchase must parse in the current culture and be
                        // non-negative. A non-manual template also needs priceReady and a value.
                        // Auto production needs a recipe and a real variant, not the placeholder.
                        if (string.IsNullOrWhiteSpace(name.Text)
                            || group.SelectedValue == null || brand.SelectedValue == null
                            || unitBox.SelectedValue == null || tax.SelectedValue == null
                            || !decimal.TryParse(sales.Text, NumberStyles.Number,
                                CultureInfo.CurrentCulture, out salesPrice)
                            || salesPrice < 0
                            || (!manualPrice && (!priceReady || template.SelectedValue == null))
                            || !decimal.TryParse(purchase.Text, NumberStyles.Number,
                                CultureInfo.CurrentCulture, out purchasePrice)
                            || purchasePrice < 0 || (autoProduction.IsChecked == true
                                && (recipe.SelectedValue == null || recipeVariant.SelectedValue == null)))
                        {
                            throw new InvalidOperationException(
                                "Ürün adı, grup, marka, özel şablon, birim, fiyat(lar), KDV ve otomatik üretim için reçete/varyant alanlarını doldurun.");
                        }
                        List<ProductAttributeSelection> attributes =
                            new List<ProductAttributeSelection>();
                        // Attributes are collected only for a customizable template. The panel
                        // count must equal the reader count, which holds because every panel,
                        // combo or text, adds exactly one reader.
                        if (template.SelectedIndex > 0)
                        {
                            if (!attributesReady || attributePanel.Children.Count != readers.Count)
                            {
                                throw new InvalidOperationException(
                                    "Özelleştirilebilir ürün için tüm ürün nitelikleri okunmadan kayıt yapılamaz.");
                            }
                            // Each reader is evaluated again against the current controls. A throw
                            // inside Select surfaces through ToList to the catch below.
                            attributes = readers.Select(reader =>
                            {
                                BrisaRaAttributeSelection selection = reader();
                                if (selection.AttributeId == Guid.Empty
                                    || (!selection.IsLinkedText && selection.SelectedValueId == Guid.Empty))
                                {
                                    throw new InvalidOperationException(
                                        "Özelleştirilebilir ürün için tüm nitelikleri seçin.");
                                }
                                return new ProductAttributeSelection
                                {
                                    AttributeId = selection.AttributeId,
                                    AttributeName = selection.AttributeName,
                                    SelectedValueId = selection.SelectedValueId,
                                    SelectedValueName = selection.SelectedValueName,
                                    PriceValue = selection.PriceValue,
                                    PriceType = selection.PriceType,
                                    LinkedText = selection.LinkedText
                                };
                            }).ToList();
                        }
                        // On the manual choice readers were cleared, so zero attributes match zero
                        // readers.
                        if (attributes.Count != readers.Count)
                        {
                            throw new InvalidOperationException(
                                "Tüm ürün nitelikleri okunmadan kayıt yapılamaz.");
                        }

                        // The button is disabled before the first await so the save cannot start
                        // twice.
                        save.IsEnabled = false;
                        save.Content = "Doğrulanıyor...";
                        // A fresh snapshot is fetched but only used as a fallback when the combo
                        // has no selection: first EUR, then the first rate. No rate at all stops
                        // the save.
                        List<BrisaRaCurrencyRate> currencyRates =
                            await _apiClient.GetCurrencySnapshotAsync();
                        BrisaRaCurrencyRate localReferenceCurrency =
                            referenceCurrency.SelectedItem as BrisaRaCurrencyRate
                            ?? currencyRates.FirstOrDefault(
                                x => string.Equals(x.Code, "EUR", StringComparison.OrdinalIgnoreCase))
                            ?? currencyRates.FirstOrDefault();
                        if (localReferenceCurrency == null)
                        {
                            throw new InvalidOperationException(
                                "Referans döviz için geçerli TCMB kuru bulunamadı.");
                        }
                        decimal referenceCurrencySales = ConvertTcmbTlToReference(
                            salesPrice, localReferenceCurrency);
                        // Customizable prices are re-checked after the await. A closed window ends
                        // the save quietly. A template change or lost price readiness during the
                        // await aborts it with a request to wait for the new price.
                        if (!manualPrice)
                        {
                            if (closed)
                            {
                                return;
                            }
                            if (localRevision != priceRevision || !priceReady
                                || configurationRevision != localConfigurationRevision)
                            {
                                throw new InvalidOperationException(
                                    "Nitelikler değişti; fiyat aynı merkezi motorla yeniden hesaplanacak. Fiyat hazırlanınca kaydedin.");
                            }
                        }

                        // Ürün adındaki geçersiz karakterler dosya adına yansımaz;
                        // adındaki tüm Windows yasaklı karakterler temizlenir.
                        string safeProductName = SanitizeFileName(name.Text);
                        // The CAD file name comes from the sanitized name plus the rounded
                        // millimetre size. The same name is used for the custom request and the
                        // image upload.
                        string cdrFileName = DesignProductDefaults.BuildDesignProductFileName(
                            safeProductName, width, height);
                        // Otomatik üretim yalnızca "Özelleştirilebilir ürün" olarak seçilen
                        // şablon üzerinden kaydedilir; ürün özelliği (nitelik) olmadan
                        // otomatik üretim tanımlanmaz.
                        bool localAutoProduction = autoProduction.IsChecked == true
                            && !manualPrice && template.SelectedIndex > 0;
                        // Checking auto production with the manual choice is rejected rather than
                        // silently ignored.
                        if (autoProduction.IsChecked == true && !localAutoProduction)
                        {
                            throw new InvalidOperationException(
                                "Otomatik üretim yalnızca \"Özelleştirilebilir ürün\" olarak seçilen şablon üzerinden kaydedilebilir.");
                        }
                        // Comment and plan are built only when auto production will run; both are
                        // null otherwise.
                        string automaticComment = localAutoProduction
                            ? BuildAutomaticProductionComment(
                                customer, safeProductName, manualPrice,
                                salesPrice, referenceCurrencySales, localReferenceCurrency)
                            : null;
                        // SelectedValue holds the Guid from the "Id" path, so the casts to Guid?
                        // give the recipe and variant ids.
                        BrisaRaProductionPlan automaticPlan = localAutoProduction
                            ? BuildAutomaticProductionPlan(
                                (Guid?)recipe.SelectedValue, (Guid?)recipeVariant.SelectedValue,
                                width, height)
                            : null;

                        // Anonymous payload serialized by the API client. The ids come from the
                        // value-path Guids, and isCustomizable is true only for a real template.
                        var productPayload = new
                        {
                            name = name.Text,
                            code = code.Text,
                            description = description.Text,
                            productGroupId = (Guid)group.SelectedValue,
                            brandId = (Guid)brand.SelectedValue,
                            unitId = (Guid)unitBox.SelectedValue,
                            vatRateId = (Guid)tax.SelectedValue,
                            price = salesPrice,
                            purchasePrice,
                            enableECommerce = ecommerce.IsChecked == true,
                            isCustomizable = !manualPrice && template.SelectedIndex > 0,
                            attributes,
                            codType = BrisaRaApiClient.ApiCodType(),
                            codPrefix = code.Text
                        };
                        // The manual choice goes through the custom-product endpoint with the CAD
                        // file details. A template goes through the customizable endpoint with
                        // only the payload.
                        Task<ProductCreationResult> createTask = manualPrice
                            ? _apiClient.CreateCustomProductAsync(
                                new BrisaRaCreateProductRequest
                                {
                                    ProductData = productPayload,
                                    CustomerCode = (code.Text ?? string.Empty).Trim(),
                                    FromArea = 2,
                                    Description = automaticComment ?? description.Text,
                                    CadFileType = "cdr",
                                    CadFileName = cdrFileName
                                }, CancellationToken.None)
                            : _apiClient.CreateCustomizableProductAsync(
                                productPayload, CancellationToken.None);
                        // completed is set right after creation and before upload, so the finally
                        // block keeps the button disabled from here on.
                        ProductCreationResult created = await createTask;
                        completed = true;
                        Guid productId = created.ProductId;
                        // Uploads the exported preview under the CAD file name.
                        await _apiClient.UploadProductImageAsync(
                            productId, previewImagePath, cdrFileName, CancellationToken.None);

                        bool automaticProductionCreated = false;
                        if (localAutoProduction)
                        {
                            // The production order gets the millimetre size and the recipe plan.
                            // The success flag is set only after it returns.
                            await _apiClient.CreateAutomaticProductionOrderAsync(
                                productId, width, height, automaticPlan);
                            automaticProductionCreated = true;
                        }
                        // Closing raises Closed, which sets closed for any pending template
                        // continuation.
                        window.Close();
                        CorelHost.Message(localAutoProduction && automaticProductionCreated
                            ? "Ürün kaydedildi; BrisaRa üzerinden sipariş (özelleştirilebilir otomatik üretim) oluşturuldu."
                            : "Ürün tasarımı yüklenerek kaydedildi.");
                    }
                    catch (Exception exception)
                    {
                        CorelHost.Message(exception.Message);
                    }
                    finally
                    {
                        if (!completed)
                        {
                            save.IsEnabled = true;
                            save.Content = "Ürünü Kaydet";
                        }
                    }
                };
                // Flag read by both async handlers so that results arriving after close are
                // dropped.
                window.Closed += (closeSender, closeArgs) =>
                {
                    closed = true;
                };
                PrepareModernWindow(window);
                // Blocks until the dialog closes. The async handlers keep running on the dialog's
                // message loop.
                window.ShowDialog();
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Yeni Ürün");
            }
        }

        /// <summary>
        /// One engine instance is created per control and reused by every dialog it opens.
        /// </summary>
        private readonly ProductCostEngine _productCostEngine = new ProductCostEngine();

        /// <summary>
        /// Up to six decimals with trailing zeros dropped and the current culture's separator.
        /// Example: 35.1200 becomes "35.12".
        /// </summary>
        private static string CurrencyNum(decimal value)
        {
            return value.ToString("0.######", CultureInfo.CurrentCulture);
        }

        /// <summary>TCMB kuruyla TL tutarını referans dövize çevirir (1 birim döviz = Rate TL).</summary>
        private static decimal ConvertTcmbTlToReference(decimal tl, BrisaRaCurrencyRate currency)
        {
            // A null currency or a non-positive rate yields 0, so there is no division by zero.
            // Rounding is to six places, with midpoints away from zero.
            return currency != null && currency.Rate > 0m ? Math.Round(tl / currency.Rate, 6, MidpointRounding.AwayFromZero) : 0m;
        }

        /// <summary>
        /// Builds a multi-line note with product, customer (code in parentheses when present),
        /// price origin with N2 amount, a reference line only when the rate is positive, and the
        /// local creation time.
        /// </summary>
        private string BuildAutomaticProductionComment(BrisaRaCustomer customer, string productName, bool manualPrice,
            decimal salesPrice, decimal referenceSales, BrisaRaCurrencyRate referenceCurrency)
        {
            List<string> lines = new List<string>
            {
                "Corel eklentisinden otomatik üretimli ürün: " + productName,
                "Cari: " + customer.Name + (string.IsNullOrWhiteSpace(customer.Code) ? "" : " (" + customer.Code + ")"),
                "Fiyat: " + (manualPrice ? "elle girildi" : "özelleştirilebilir ürün niteliklerinden hesaplandı")
                    + ", " + salesPrice.ToString("N2", CultureInfo.CurrentCulture) + " TL (KDV hariç)"
            };
            if (referenceCurrency != null && referenceCurrency.Rate > 0m)
            {
                lines.Add("Referans: " + CurrencyNum(referenceSales) + " " + referenceCurrency.Code
                    + " (1 " + referenceCurrency.Code + " = " + CurrencyNum(referenceCurrency.Rate) + " TL)");
            }
            lines.Add("Oluşturma: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Plain value holder. The ids may be null and sizes are in millimetres.
        /// </summary>
        private static BrisaRaProductionPlan BuildAutomaticProductionPlan(Guid? recipeId, Guid? variantId, double widthMm, double heightMm)
        {
            return new BrisaRaProductionPlan { RecipeId = recipeId, RecipeVariantId = variantId, WidthMm = widthMm, HeightMm = heightMm };
        }

        /// <summary>
        /// Opens at the current text when that is an existing directory, otherwise at the personal
        /// documents folder. The text box changes only when the user confirms with OK, and the
        /// dialog is disposed afterwards.
        /// </summary>
        private static void BrowseFolder(TextBox target, string description)
        {
            using (WinFormsFolderBrowserDialog dialog = new WinFormsFolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                string current = (target.Text ?? string.Empty).Trim();
                dialog.SelectedPath = Directory.Exists(current)
                    ? current
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dialog.ShowDialog() == WinFormsDialogResult.OK)
                {
                    target.Text = dialog.SelectedPath;
                }
            }
        }

        private void BrowseLocalDesignRoot_Click(object sender, RoutedEventArgs eventArgs)
        {
            BrowseFolder(LocalDesignRootText, "Yerel tasarım klasörünü seçin");
        }

        private void BrowseDownloadRoot_Click(object sender, RoutedEventArgs eventArgs)
        {
            BrowseFolder(DownloadRootText, "İndirme klasörünü seçin");
        }

        private void BrowseFontLibraryRoot_Click(object sender, RoutedEventArgs eventArgs)
        {
            BrowseFolder(FontLibraryRootText, "Font kütüphanesi klasörünü seçin");
        }

        /// <summary>
        /// Local and download roots are always validated, and the font root only when not empty.
        /// Settings are reloaded from disk and only these three fields changed, so other stored
        /// values survive. _apiSettings is updated only after Save succeeds, and any failure lands
        /// in the status text.
        /// </summary>
        private void SaveFileSettings_Click(object sender, RoutedEventArgs eventArgs)
        {
            try
            {
                string localRoot = (LocalDesignRootText.Text ?? string.Empty).Trim();
                string downloadRoot = (DownloadRootText.Text ?? string.Empty).Trim();
                string fontLibraryRoot = (FontLibraryRootText.Text ?? string.Empty).Trim();
                ValidateWritableDirectory(localRoot, "Yerel tasarım klasörü");
                ValidateWritableDirectory(downloadRoot, "İndirme klasörü");
                if (fontLibraryRoot.Length > 0)
                {
                    ValidateWritableDirectory(fontLibraryRoot, "Font kütüphanesi");
                }

                BrisaRaApiSettings settings = BrisaRaApiSettings.Load(_dataDirectory);
                settings.LocalDesignRoot = localRoot;
                settings.DownloadRoot = downloadRoot;
                settings.FontLibraryRoot = fontLibraryRoot;
                settings.Save(_dataDirectory);
                _apiSettings.LocalDesignRoot = localRoot;
                _apiSettings.DownloadRoot = downloadRoot;
                _apiSettings.FontLibraryRoot = fontLibraryRoot;
                FileSettingsStatusText.Text = "Klasörler kaydedildi. Ayar dosyası: "
                    + Path.Combine(_dataDirectory, "api-settings.dat");
            }
            catch (Exception exception)
            {
                FileSettingsStatusText.Text = "Klasörler kaydedilemedi: " + exception.Message;
            }
        }

        /// <summary>
        /// Also runs during control setup, when the status block may not exist yet; the null check
        /// covers that. The provider comes from the item's Tag, and "None" is the fallback.
        /// </summary>
        private void StorageProviderSelector_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
        {
            if (StorageSettingsStatusText == null) return;
            string provider = (StorageProviderSelector.SelectedItem as ComboBoxItem)?.Tag as string ?? "None";
            StorageSettingsStatusText.Text = provider == "None"
                ? "Tasarımlar yalnızca yerelde tutulur; buluta gönderme düğmesi pasiftir."
                : provider == "BrisaRaStorage"
                    ? "Servis adresi ve servis API anahtarı girildiğinde gelecekteki depolama servisi kullanılabilir."
                : StorageProviderDisplayName(provider) + " için OAuth erişim anahtarı ve hedef klasörü girin.";
            UpdateCloudUploadState();
        }

        /// <summary>
        /// An OAuth provider needs an access token. The service's own storage needs both a URL and
        /// an API key, and "None" needs nothing. As with folders, settings are reloaded, saved,
        /// then mirrored into _apiSettings, and errors go to the status text.
        /// </summary>
        private void SaveStorageSettings_Click(object sender, RoutedEventArgs eventArgs)
        {
            try
            {
                string provider = (StorageProviderSelector.SelectedItem as ComboBoxItem)?.Tag as string
                    ?? "None";
                string accessToken = StorageAccessTokenPassword.Password ?? string.Empty;
                string serviceUrl = (StorageServiceUrlText.Text ?? string.Empty).Trim();
                string serviceApiKey = StorageServiceApiKeyPassword.Password ?? string.Empty;
                if (provider != "None"
                    && provider != "BrisaRaStorage"
                    && string.IsNullOrWhiteSpace(accessToken))
                {
                    throw new InvalidOperationException(
                        "Seçilen bulut hizmeti için OAuth erişim anahtarı gereklidir.");
                }
                if (provider == "BrisaRaStorage"
                    && (string.IsNullOrWhiteSpace(serviceUrl) || string.IsNullOrWhiteSpace(serviceApiKey)))
                {
                    throw new InvalidOperationException(
                        "BrisaRa Depolama için servis adresi ve API anahtarı gereklidir.");
                }
                BrisaRaApiSettings settings = BrisaRaApiSettings.Load(_dataDirectory);
                settings.StorageProvider = provider;
                settings.StorageAccessToken = accessToken;
                settings.StorageFolder = (StorageFolderText.Text ?? string.Empty).Trim();
                settings.StorageServiceUrl = serviceUrl;
                settings.StorageServiceApiKey = serviceApiKey;
                settings.Save(_dataDirectory);
                _apiSettings.StorageProvider = settings.StorageProvider;
                _apiSettings.StorageAccessToken = settings.StorageAccessToken;
                _apiSettings.StorageFolder = settings.StorageFolder;
                _apiSettings.StorageServiceUrl = settings.StorageServiceUrl;
                _apiSettings.StorageServiceApiKey = settings.StorageServiceApiKey;
                UpdateCloudUploadState();
                StorageSettingsStatusText.Text = provider == "None"
                    ? "Bulut yedekleme kapatıldı. Tasarımlar yalnızca yerelde tutulacak."
                    : StorageProviderDisplayName(provider) + " ayarları Windows kullanıcı hesabı için şifrelenerek kaydedildi.";
            }
            catch (Exception exception)
            {
                StorageSettingsStatusText.Text = "Depolama ayarları kaydedilemedi: " + exception.Message;
            }
        }

        /// <summary>
        /// Provider is taken from the selector first, then the stored settings, then "None". The
        /// credential rule matches save's validation but reads the live, possibly unsaved, fields.
        /// Every element access is null-guarded because this can run before all controls exist.
        /// </summary>
        private void UpdateCloudUploadState()
        {
            if (UploadCloudButton == null) return;
            string provider = (StorageProviderSelector?.SelectedItem as ComboBoxItem)?.Tag as string
                ?? _apiSettings?.StorageProvider
                ?? "None";
            bool hasCredential = provider == "BrisaRaStorage"
                ? !string.IsNullOrWhiteSpace(StorageServiceUrlText?.Text)
                  && !string.IsNullOrWhiteSpace(StorageServiceApiKeyPassword?.Password)
                : provider != "None" && !string.IsNullOrWhiteSpace(StorageAccessTokenPassword?.Password);
            UploadCloudButton.IsEnabled = hasCredential;
            UploadCloudButton.ToolTip = hasCredential
                ? StorageProviderDisplayName(provider) + " alanına yükler."
                : "Ayarlar sekmesinden bulut depolama hizmetini yapılandırın.";
        }

        /// <summary>
        /// Unknown tags, including "None", fall back to a generic label.
        /// </summary>
        private static string StorageProviderDisplayName(string provider)
        {
            if (provider == "GoogleDrive") return "Google Drive";
            if (provider == "OneDrive") return "Microsoft OneDrive";
            if (provider == "Dropbox") return "Dropbox";
            if (provider == "BrisaRaStorage") return "BrisaRa Depolama";
            return "bulut depolama";
        }

        /// <summary>
        /// Resizes a shape while keeping the chosen reference point fixed by computing the new
        /// centre for SetSizeEx. Y grows upward, so a top anchor puts the centre at top minus half
        /// the new height. Example: left 10, top 50, new size 20×30 with cdrTopLeft gives centre
        /// (20, 35), keeping the left edge at 10 and the top at 50.
        /// </summary>
        private static void SetShapeSizeAtReferencePoint(
            Shape shape, double width, double height, cdrReferencePoint referencePoint)
        {
            double left = shape.LeftX;
            double right = shape.LeftX + shape.SizeWidth;
            double bottom = shape.BottomY;
            double top = shape.TopY;
            double centerX;
            double centerY;
            switch (referencePoint)
            {
                case cdrReferencePoint.cdrTopLeft:
                    centerX = left + width / 2;
                    centerY = top - height / 2;
                    break;
                case cdrReferencePoint.cdrTopMiddle:
                    centerX = (left + right) / 2;
                    centerY = top - height / 2;
                    break;
                case cdrReferencePoint.cdrTopRight:
                    centerX = right - width / 2;
                    centerY = top - height / 2;
                    break;
                case cdrReferencePoint.cdrMiddleLeft:
                    centerX = left + width / 2;
                    centerY = (bottom + top) / 2;
                    break;
                case cdrReferencePoint.cdrBottomLeft:
                    centerX = left + width / 2;
                    centerY = bottom + height / 2;
                    break;
                case cdrReferencePoint.cdrBottomMiddle:
                    centerX = (left + right) / 2;
                    centerY = bottom + height / 2;
                    break;
                case cdrReferencePoint.cdrBottomRight:
                    centerX = right - width / 2;
                    centerY = bottom + height / 2;
                    break;
                case cdrReferencePoint.cdrMiddleRight:
                    centerX = right - width / 2;
                    centerY = (bottom + top) / 2;
                    break;
                // Any other reference point, including the centre, keeps the old centre so the
                // shape grows evenly on all sides.
                default:
                    centerX = (left + right) / 2;
                    centerY = (bottom + top) / 2;
                    break;
            }
            shape.SetSizeEx(centerX, centerY, width, height);
        }
    }
}
