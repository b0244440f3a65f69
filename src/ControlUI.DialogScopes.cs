/*
 * Holds the event handlers and small helper classes behind several ControlUI dialogs, each class
 * carrying the controls and values its handlers read and write. The sales document dialog keeps
 * the bill total and the bill discount in step, then sends the document through the owner's API
 * client and reloads the customer. The product line editor filters products as text is typed and
 * writes a checked draft line back into the dialog's line list. The color variant dialog checks
 * its layout numbers before building a chart, and several one-field classes supply match
 * predicates for pours, labels, shapes, paths, products and tax rates. ObralorDialogScope
 * registers fields and flags by key, reads them back as checked numbers, and sends many change
 * events to an invalidate delegate so that old results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private partial class SalesDocumentDialog
        {
            /// <summary>
            /// Works the bill discount back from a typed tax-inclusive total, e.g. lines worth 100
            /// net at 20% tax give 120, and a typed total of 90 gives (1 - 90/120) * 100 = 25%.
            /// </summary>
            internal void OnBillTotalChanged(object sender, TextChangedEventArgs e)
            {
                // The flag is raised while this handler writes the discount box, so a change to
                // billTotal made in reaction to that write is ignored here.
                if (synchronizingBillFields) return;
                // Text that does not parse is ignored without a message, so a half-typed number
                // leaves the discount unchanged.
                if (!TryDecimal(billTotal.Text, out var total)) return;
                // Despite the variable name, this is the sum with each line's tax added.
                var net = lines.Sum(x => x.Net * (1 + x.TaxRate / 100m));
                // A zero or negative sum would make the division meaningless or fail, so nothing
                // is derived then.
                if (net <= 0) return;
                // Clamped to 0..100, so a total above the tax-inclusive sum gives 0% rather than a
                // negative discount.
                var discount = Math.Max(0m, Math.Min(100m, (1m - total / net) * 100m));
                synchronizingBillFields = true;
                billDiscount.Text = discount.ToString("0.####", CultureInfo.CurrentCulture);
                synchronizingBillFields = false;
                refreshBillSummary();
            }
            internal void OnBillDiscountChanged(object sender, TextChangedEventArgs e)
            {
                refreshLineTotals();
            }
            internal async void OnSaveClick(object sender, RoutedEventArgs e)
            {
                // An unparsable discount stops the save; an out-of-range one is clamped on the
                // next line instead of rejected, so 120 is sent as 100.
                if (!TryDecimal(billDiscount.Text, out var documentDiscount)) { CorelHost.Message("Fiş indirimini kontrol edin.", context.title, MessageBoxButton.OK); return; }
                documentDiscount = Math.Max(0m, Math.Min(100m, documentDiscount));
                if (lines.Count == 0) { CorelHost.Message("Kaydetmeden önce en az bir ürün satırı ekleyin.", context.title, MessageBoxButton.OK); return; }
                // The button stays disabled while the request is awaited so a second click cannot
                // send the document twice; it is turned back on only in the catch block.
                save.IsEnabled = false;
                try
                {
                    // A fresh idempotency key is made on each click, the date falls back to today,
                    // dates go out as invariant yyyy-MM-dd, and a validity date is sent only for
                    // quotations.
                    var result = await context.owner._apiClient.CreateSalesDocumentAsync(context.kind, new BrisaRaSalesDocumentRequest
                    {
                        CustomerId = context.customer.CustomerId,
                        Date = (date.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        ValidityDate = context.kind == "quotation" && validity.SelectedDate.HasValue ? validity.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                        Narration = narration.Text,
                        BillDiscountPercent = documentDiscount,
                        IdempotencyKey = Guid.NewGuid().ToString("D"),
                        Lines = lines.Select(line => new BrisaRaSalesDocumentLineRequest { ProductId = line.Product.ProductId, Quantity = line.Quantity, UnitPrice = line.UnitPrice, DiscountPercent = line.DiscountPercent, TaxId = line.TaxId, LineDescription = line.Description }).ToList()
                    });
                    // Invoices get an extra line saying the document was created as a draft.
                    CorelHost.Message((result.Message ?? "Belge oluşturuldu.") + "\nBelge No: " + result.VoucherNo + (context.kind == "invoice" ? "\nDurum: Taslak (onay BrisaRa'de yapılır)" : ""), "BrisaRa", MessageBoxButton.OK);
                    // Setting DialogResult closes the dialog before the customer details are
                    // reloaded.
                    window.DialogResult = true;
                    await context.owner.LoadCustomerDetailsAsync(context.customer, false);
                }
                catch (Exception error)
                {
                    CorelHost.Message(error.Message, context.title, MessageBoxButton.OK);
                    save.IsEnabled = true;
                }
            }
            /// <summary>
            /// Builds a JSON array with camelCase keys from the current lines; tax id and tax rate
            /// are not part of each entry.
            /// </summary>
            internal string SerializeLines()
            {
                return new JavaScriptSerializer().Serialize(lines.Select(line => new
                {
                    productId = line.Product.ProductId,
                    quantity = line.Quantity,
                    unitPrice = line.UnitPrice,
                    discountPercent = line.DiscountPercent,
                    description = line.Description
                }));
            }
        }

        private class LineEditor
        {
            public BrisaRaDocumentLine sourceLine;
            internal bool MatchesSourceProduct(BrisaRaProductSummary p)
            {
                // Products are matched only by ProductId, so sourceLine must be set before this is
                // used.
                return p.ProductId == sourceLine.ProductId;
            }
        }

        private class CurrentProductScope
        {
            public BrisaRaProductSummary currentProduct;
            internal bool MatchesTaxRate(BrisaRaLookupItem x)
            {
                // Exact decimal comparison; a lookup item with no Value is compared as 0.
                return x.Value.GetValueOrDefault() == currentProduct.TaxRate;
            }
        }

        private class PrefilledProductScope
        {
            public BrisaRaProductSummary prefilled;
            internal bool MatchesTaxRate(BrisaRaLookupItem x)
            {
                // Same rule as the current-product match, but against the prefilled product's tax
                // rate.
                return x.Value.GetValueOrDefault() == prefilled.TaxRate;
            }
        }

        private class ProductLineEditor
        {
            public ComboBox tax;
            public ComboBox product;
            public TextBox rate;
            public TextBox quantity;
            public TextBox lineDiscount;
            public BrisaRaSalesLineDraft draft;
            public TextBox description;
            /// <summary>
            /// The unit price the line had when editing began, used to notice a changed price on
            /// save.
            /// </summary>
            public decimal originalRate;
            /// <summary>
            /// Re-entry guard: refilling the product list raises text-change events that would
            /// otherwise call FilterProducts again.
            /// </summary>
            public bool updatingProductItems;
            public SalesDocumentDialog document;
            /// <summary>
            /// Set only after a line passes validation and is written.
            /// </summary>
            public bool saved;
            public Window editor;
            internal void SelectTax(Guid? taxId, decimal taxRate)
            {
                // Picks a tax by id first, then by equal rate, then the first entry, so
                // document.taxes must hold at least one item.
                tax.SelectedItem = document.taxes.FirstOrDefault(x => taxId != null && x.Id == taxId) ?? document.taxes.FirstOrDefault(x => x.Value.GetValueOrDefault() == taxRate) ?? document.taxes[0];
            }
            internal void FilterProducts()
            {
                if (updatingProductItems) return;
                var text = product.Text ?? "";
                var query = NormalizeTurkishSearch(text);
                var selected = product.SelectedItem as BrisaRaProductSummary;
                // When the text is exactly the selected product's display text, the change came
                // from a selection, and refiltering would throw that selection away.
                if (selected != null && string.Equals(text, selected.ToString(), StringComparison.CurrentCultureIgnoreCase)) return;
                // An empty or whitespace query shows every product; otherwise the normalized code
                // or name, or the product id in D or N form, must contain the query.
                var filtered = string.IsNullOrWhiteSpace(query) ? document.products : document.products.Where(x => NormalizeTurkishSearch(x.Code ?? "").Contains(query) || NormalizeTurkishSearch(x.Name ?? "").Contains(query) || x.ProductId.ToString("D").Contains(query) || x.ProductId.ToString("N").Contains(query)).ToList();
                updatingProductItems = true;
                try
                {
                    product.Items.Clear();
                    foreach (var item in filtered) product.Items.Add(item);
                    // Clearing the items and the selection wipes the editable text, so the typed
                    // text is put back and the drop-down reopened to show the matches.
                    product.SelectedItem = null;
                    product.Text = text;
                    product.IsDropDownOpen = true;
                }
                finally { updatingProductItems = false; }
            }
            internal void OnProductTextChanged(object sender, TextChangedEventArgs e)
            {
                FilterProducts();
            }
            internal void OnProductSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (product.SelectedItem is BrisaRaProductSummary selected)
                {
                    // Filling in the price overwrites whatever was typed; the tax is chosen by the
                    // product's rate alone since no tax id is passed.
                    rate.Text = selected.SalesRate.ToString("0.##", CultureInfo.CurrentCulture);
                    SelectTax(null, selected.TaxRate);
                    product.IsDropDownOpen = false;
                }
            }
            internal void OnSaveLineClick(object sender, RoutedEventArgs e)
            {
                // Quantity must be above 0, price 0 or more and discount within 0..100; any
                // failure shows one combined message and keeps the editor open.
                if (product.SelectedItem == null || tax.SelectedItem == null || !TryDecimal(quantity.Text, out var amount) || amount <= 0 || !TryDecimal(rate.Text, out var price) || price < 0 || !TryDecimal(lineDiscount.Text, out var discount) || discount < 0 || discount > 100) { CorelHost.Message("Ürün, KDV, miktar, fiyat ve indirim değerlerini kontrol edin.", document.context.title, MessageBoxButton.OK); return; }
                var taxItem = (BrisaRaLookupItem)tax.SelectedItem;
                // Editing changes the existing draft in place, and only a new line is appended to
                // the document's list.
                var line = draft ?? new BrisaRaSalesLineDraft();
                line.Product = (BrisaRaProductSummary)product.SelectedItem;
                line.Quantity = amount;
                line.UnitPrice = price;
                line.TaxId = taxItem.Id;
                // Stores the chosen tax's own rate, or 0 when it has none.
                line.TaxRateOverride = taxItem.Value.GetValueOrDefault();
                line.DiscountPercent = discount;
                line.Description = description.Text;
                // A changed price on an edited line means it no longer comes from the
                // exchange-rate price; the comparison is exact.
                if (draft != null && price != originalRate) line.PriceFromExchangeRate = false;
                if (draft == null) document.lines.Add(line);
                saved = true;
                editor.DialogResult = true;
            }
        }

        private class ColorVariantDialog
        {
            public TextBlock closenessText;
            public Slider closeness;
            public TextBox count;
            public TextBox size;
            public TextBox gap;
            public TextBox width;
            public Window dialog;
            public ControlUI owner;
            public Corel.Interop.VGCore.Shape source;
            internal void UpdateClosenessText()
            {
                // Shows the closeness range from the minimum ΔE derived from the slider value up
                // to the slider value, each to one decimal.
                closenessText.Text = "ΔE " + ColorVariantMinDeltaE(closeness.Value).ToString("0.#", CultureInfo.CurrentCulture) + "–" + closeness.Value.ToString("0.#", CultureInfo.CurrentCulture);
            }
            internal void OnClosenessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                UpdateClosenessText();
            }
            internal void OnCreateClick(object sender, RoutedEventArgs e)
            {
                // The variant count must be a whole number from 2 to 500.
                if (!int.TryParse(count.Text, out var number) || number < 2 || number > 500) { CorelHost.Message("Varyant sayısı 2–500 arasında olmalıdır.", "", MessageBoxButton.OK); return; }
                // Sizes are parsed in the current culture; the maximum width must be at least one
                // box, so each row holds one or more boxes.
                if (!double.TryParse(size.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var pad) || pad <= 0
                    || !double.TryParse(gap.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var spacing) || spacing < 0
                    || !double.TryParse(width.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var columnWidth) || columnWidth < pad) { CorelHost.Message("Kutu, aralık ve maksimum en değerlerini kontrol edin.", "", MessageBoxButton.OK); return; }
                // The dialog is closed first, then the closeness is saved and the chart is built
                // from the validated values.
                dialog.DialogResult = true;
                owner.SaveColorVariantCloseness(closeness.Value);
                owner.CreateColorVariantChart(source, number, pad, spacing, columnWidth, closeness.Value);
            }
        }

        private class ObralorPourScope
        {
            public ControlUI owner;
            public ObralorPourRecord firstPour;
            internal bool IsFirstPourLabel(ObralorLabelRecord r)
            {
                // Finds the label whose Kendi equals the first pour's Etiket.
                return r.Kendi == firstPour.Etiket;
            }
        }

        private class ContainingShapeScope
        {
            public Corel.Interop.VGCore.Shape shape;
            public ObralorPourScope scope;
            internal bool IsContainer(Corel.Interop.VGCore.Shape other)
            {
                // Another shape contains this one when its absolute area is larger and more than
                // 33 percent of this shape lies inside it; absolute values compare size whatever
                // the sign of Area.
                return Math.Abs(other.Curve.Area) > Math.Abs(shape.Curve.Area) && scope.owner.ObralorInsidePercent(other, shape) > 33;
            }
        }

        private class PourLabelScope
        {
            public Corel.Interop.VGCore.Shape pour;
            public ObralorPourScope scope;
            internal bool OverlapsPour(Tuple<Corel.Interop.VGCore.Shape, ObralorLabelRecord> r)
            {
                // Any overlap above zero counts, so a label only partly over the pour still
                // matches.
                return scope.owner.ObralorInsidePercent(r.Item1, pour) > 0;
            }
        }

        private class RootLabelScope
        {
            public Tuple<Corel.Interop.VGCore.Shape, ObralorLabelRecord> root;

            public Func<ObralorPourRecord, bool> predicate;
            internal bool IsRootPour(ObralorPourRecord d)
            {
                // Matches the opposite way from IsFirstPourLabel: the pour whose Etiket equals the
                // root label's Kendi.
                return d.Etiket == root.Item2.Kendi;
            }
        }

        private class PourPathScope
        {
            public ObralorPourRecord record;
            public Func<ObralorPath, bool> predicate;
            internal bool BelongsToPour(ObralorPath p)
            {
                // A path belongs to the pour whose Kendi equals its GroupId.
                return p.GroupId == record.Kendi;
            }
        }

        private partial class ObralorDialogScope
        {
            /// <summary>
            /// Keyed by field label; AddBox and AddCombo use Dictionary.Add, so a repeated key
            /// throws.
            /// </summary>
            public Dictionary<string, Control> fields;
            public Dictionary<string, CheckBox> flags;
            public ControlUI owner;
            public Grid column1;
            public ListBox pours;
            public List<Corel.Interop.VGCore.Shape> originals;
            public ComboBox sort;
            public Grid lists;
            public TextBox depthBox;
            public TextBox afterBox;
            public TextBox backlashBox;
            public TextBox firstBox;
            public Action refreshEnabled;
            public TextBox output;
            public TextBox first;
            public ObralorV5Settings lastSettings;
            public Action invalidate;
            public Button calculate;
            public TextBox perPourBox;
            public TextBox turnsBox;
            public TextBox strokeBox;
            public TextBlock boardNoteText;
            public ComboBox movement;
            public ComboBox pourDirection;
            public ListBox horizontal,vertical;
            public ComboBox turn;
            public Action<ObralorV5Settings> fillSummary;
            public string summaryText;
            public bool repeatedMode;
            public Action<bool> prepare;
            public Window window;
            public Button copy;
            public RoutedEventHandler refreshOnChecked;
            public RoutedEventHandler refreshOnUnchecked;
            public TextChangedEventHandler invalidateOnFieldText;
            public SelectionChangedEventHandler invalidateOnSelection;
            public TextChangedEventHandler invalidateOnBoxText;
            public RoutedEventHandler invalidateOnChecked;
            public RoutedEventHandler invalidateOnUnchecked;
            internal TextBox AddBox(string key, string value, double width = double.NaN)
            {
                var box = ObralorBox(value, false, width);
                fields.Add(key, box);
                return box;
            }
            internal ComboBox AddCombo(string key, IEnumerable<object> items, string value)
            {
                var combo = ObralorCombo(items, value, true);
                fields.Add(key, combo);
                return combo;
            }
            internal CheckBox AddFlag(string key, string label, bool value = false)
            {
                var check = new CheckBox { Content = label, IsChecked = value, FontSize = 12, Margin = new Thickness(2, 3, 2, 3), VerticalContentAlignment = VerticalAlignment.Center };
                flags.Add(key, check);
                return check;
            }
            internal string ReadText(string key)
            {
                var c = fields[key];
                // Only TextBox and ComboBox are expected here; any other control type fails the
                // cast.
                return c is TextBox ? ((TextBox)c).Text : ((ComboBox)c).Text;
            }
            internal double ReadDouble(string key)
            {
                double number;
                // Parse failures, NaN and infinity all throw with the key in the message, so the
                // caller can show which field is wrong.
                if (!TryDouble(ReadText(key), out number) || double.IsNaN(number) || double.IsInfinity(number)) throw new InvalidOperationException(key + " sayısal olmalıdır.");
                return number;
            }
            internal int ReadInt(string key)
            {
                double number = ReadDouble(key);
                // Whole values such as 3 pass while 3.5 or -1 throw; zero is accepted.
                if (number != Math.Truncate(number) || number < 0 || number > int.MaxValue) throw new InvalidOperationException(key + " pozitif tam sayı olmalıdır.");
                return (int)number;
            }
            internal bool IsFlagSet(string key)
            {
                // An indeterminate (null) check state counts as unchecked.
                return flags[key].IsChecked == true;
            }
            internal void OnSortChanged(object sender, SelectionChangedEventArgs e)
            {
                owner.SortObralorPours(pours, originals, sort.SelectedIndex);
            }
            internal void AddToLists(UIElement element, int row)
            {
                Grid.SetRow(element, row); lists.Children.Add(element);
            }
            internal void AddToColumn(UIElement element, int row)
            {
                Grid.SetRow(element, row); column1.Children.Add(element);
            }

            internal void RefreshEnabled()
            {
                // Each flag turns its matching inputs on or off; Small controls two fields and End
                // three, and all these keys must already be registered.
                depthBox.IsEnabled = IsFlagSet("Depth"); afterBox.IsEnabled = IsFlagSet("After"); backlashBox.IsEnabled = IsFlagSet("Backlash"); firstBox.IsEnabled = IsFlagSet("First"); fields["Az obralor sınırı"].IsEnabled = fields["Az obralor bekleme"].IsEnabled = IsFlagSet("Small"); fields["Bitiş X"].IsEnabled = fields["Bitiş Y"].IsEnabled = fields["Bitiş A"].IsEnabled = IsFlagSet("End");
            }
            internal void OnFlagChecked(object sender, RoutedEventArgs e)
            {
                // Goes through the refreshEnabled delegate, so whatever was assigned to it runs.
                refreshEnabled();
            }
            internal void OnFlagUnchecked(object sender, RoutedEventArgs e)
            {
                refreshEnabled();
            }
            internal void ClearResults()
            {
                // Dropping lastSettings as well as the text means no earlier result survives a
                // change.
                output.Clear(); first.Clear(); lastSettings = null;
            }
            internal void OnFieldTextChanged(object sender, TextChangedEventArgs e)
            {
                invalidate();
            }
            internal void OnFieldSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                invalidate();
            }
            internal void OnBoxTextChanged(object sender, TextChangedEventArgs e)
            {
                invalidate();
            }
            internal void OnOptionChecked(object sender, RoutedEventArgs e)
            {
                invalidate();
            }
            internal void OnOptionUnchecked(object sender, RoutedEventArgs e)
            {
                invalidate();
            }
            internal void OnMovementChanged(object sender, SelectionChangedEventArgs e)
            {
                invalidate();
            }
            internal void OnPourDirectionChanged(object sender, SelectionChangedEventArgs e)
            {
                invalidate();
            }
            internal void OnHorizontalChanged(object sender, SelectionChangedEventArgs e)
            {
                invalidate();
            }
            internal void OnVerticalChanged(object sender, SelectionChangedEventArgs e)
            {
                invalidate();
            }
            internal void OnButtonClick(object sender, RoutedEventArgs e)
            {
                // Any button click reaching this handler invalidates the results, except a click
                // that originated on the calculate button itself.
                if (!ReferenceEquals(e.OriginalSource, calculate)) invalidate();
            }
            internal void FillSummary(ObralorV5Settings s)
            {
                perPourBox.Text = s.SimultaneousCount.ToString(CultureInfo.CurrentCulture);
                turnsBox.Text = s.Turns.ToString(CultureInfo.CurrentCulture);
                // The stroke box is overwritten with the computed cylinder height only when no
                // manual height above zero is set, so a manual value is kept.
                if (s.ManualCylinderHeight <= 0) strokeBox.Text = s.CylinderHeight.ToString("0.##", CultureInfo.CurrentCulture);
                boardNoteText.Text = s.BoardNote ?? string.Empty;
                boardNoteText.Visibility = string.IsNullOrEmpty(s.BoardNote) ? Visibility.Collapsed : Visibility.Visible;
                // A note starting with "UYARI" is shown in Firebrick and any other note in
                // DarkOrange; an empty note is hidden.
                boardNoteText.Foreground = (s.BoardNote ?? string.Empty).StartsWith("UYARI", StringComparison.Ordinal) ? Brushes.Firebrick : Brushes.DarkOrange;
            }
        }
    }
}
