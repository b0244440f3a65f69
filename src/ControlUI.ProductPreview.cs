/*
 * Shows a modal product preview when a data row in a customer product grid is double-clicked, and
 * offers close, add-to-invoice, edit and delete actions from it. The double-click handler builds
 * the preview window and stores the window, the product, the owning control and which grid was
 * clicked in a ProductPreviewContext, whose methods handle the four buttons. Editing first fetches
 * a schema from the API client, then builds a second modal editor owned by the preview, keeping
 * its controls and chosen image paths in ProductEditContext fields that its handlers share. After
 * a successful delete the preview closes and the product list for the relevant customer selector
 * is reloaded. SharedLambdas groups small stateless helpers behind one shared instance; this file
 * uses its bitmap loader.
 */
namespace VallaBex.Addin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// ControlUI
    /// </summary>
    public partial class ControlUI : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Stateless helpers reached through the single Instance; no method keeps data between
        /// calls, so one shared object is enough.
        /// </summary>
        private sealed class SharedLambdas
        {
            public static readonly SharedLambdas Instance = new SharedLambdas();

            /// <summary>
            /// Any exception from the installer is swallowed, so a failed font install never
            /// reaches the caller.
            /// </summary>
            internal void EnsureBarcodeFont()
            {
                try
                {
                    BarcodeFontInstaller.EnsureInstalled(null);
                }
                catch
                {
                }
            }

            /// <summary>
            /// OnLoad caching reads the whole file during EndInit, so the file is not held open
            /// afterwards, and Freeze makes the bitmap immutable and usable from other threads. The
            /// path must be absolute, because the Uri constructor with UriKind.Absolute throws
            /// UriFormatException on a relative path.
            /// </summary>
            internal BitmapImage LoadBitmap(string path)
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.UriSource = new System.Uri(path, UriKind.Absolute);
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }

            internal BrisaRaAttributeSelection ReadSelection(Func<BrisaRaAttributeSelection> read)
            {
                return read();
            }

            /// <summary>
            /// True only when the item has a non-empty Id and a non-null Value; an empty Id gives
            /// false even if Value is set.
            /// </summary>
            internal bool HasLookupValue(BrisaRaLookupItem x)
            {
                if (x.Id != Guid.Empty)
                {
                    return x.Value != null;
                }
                return false;
            }

            /// <summary>
            /// A null code becomes an empty string, then it is trimmed and upper-cased with
            /// invariant rules, so " usd " becomes "USD".
            /// </summary>
            internal string NormalizedReferenceCurrency(BrisaRaProductSummary x)
            {
                return (x.ReferenceCurrencyCode ?? "").Trim().ToUpperInvariant();
            }

            internal bool IsNotBlank(string x)
            {
                return !string.IsNullOrWhiteSpace(x);
            }

            internal decimal ExchangeRateOf(BrisaRaProductSummary x)
            {
                return x.ExchangeRate.Value;
            }

            /// <summary>
            /// Copies a draft line into a request field by field; line.Product must not be null,
            /// since its ProductId is read.
            /// </summary>
            internal BrisaRaSalesDocumentLineRequest ToLineRequest(BrisaRaSalesLineDraft line)
            {
                return new BrisaRaSalesDocumentLineRequest
                {
                    ProductId = line.Product.ProductId,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    DiscountPercent = line.DiscountPercent,
                    TaxId = line.TaxId,
                    LineDescription = line.Description
                };
            }

            /// <summary>
            /// Drops the sign of the curve area, so an area of -12.5 is reported as 12.5.
            /// </summary>
            internal double AbsoluteArea(Corel.Interop.VGCore.Shape p)
            {
                return Math.Abs(p.Curve.Area);
            }

            internal Corel.Interop.VGCore.Shape ShapeOf(ObralorShapeItem x)
            {
                return x.Shape;
            }

            /// <summary>
            /// Builds "id | alan=... | katsayı=..." with up to four decimals and trailing zeros
            /// dropped (Area 12.5 prints "12.5"); the current culture decides the decimal
            /// separator.
            /// </summary>
            internal string DescribePath(ObralorPath p)
            {
                return p.Id + " | alan=" + p.Area.ToString("0.####") + " | katsayı=" + p.Coefficient.ToString("0.####");
            }

            /// <summary>
            /// Needs a non-blank code, a rate above zero and a code other than "TL" in any case;
            /// ("tl", 1) and ("USD", 0) both give false.
            /// </summary>
            internal bool IsForeignCurrencyRate(BrisaRaCurrencyRate x)
            {
                if (!string.IsNullOrWhiteSpace(x.Code) && x.Rate > 0m)
                {
                    return !string.Equals(x.Code, "TL", StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }

            /// <summary>
            /// Ordinal, case-sensitive check: only the exact keys "Width" and "Height" return
            /// false, so "width" counts as not a size key.
            /// </summary>
            internal bool IsNotSizeKey(string key)
            {
                if (key != "Width")
                {
                    return key != "Height";
                }
                return false;
            }

            internal void DoNothing()
            {
            }

            internal string SameKey(string key)
            {
                return key;
            }
        }

        /// <summary>
        /// Opens the read-only product preview; the dialog and its context live only for this call
        /// and are discarded when the preview closes.
        /// </summary>
        private void CustomerProductList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only continues when IsMouseOverDataRow accepts the event, so double-clicks that it
            // rejects open nothing.
            if (!IsMouseOverDataRow(e)) return;
            // A sender that is not a DataGrid, an empty selection or a selected item of another
            // type all yield null and stop here.
            BrisaRaCustomerProduct product = (sender as DataGrid)?.SelectedItem as BrisaRaCustomerProduct;
            if (product == null) return;
            // fromFileOperations is true only for FileProductList; it later decides which customer
            // selector the invoice and reload steps read.
            ProductPreviewContext context = new ProductPreviewContext
            {
                owner = this,
                product = product,
                fromFileOperations = sender == FileProductList
            };

            Border image = new Border
            {
                Height = 260,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(7),
                Margin = new Thickness(14, 14, 14, 0)
            };
            // The picture is loaded only when the path is non-blank and the file exists; otherwise
            // a gray "Görsel yok" placeholder is centred in the frame.
            if (!string.IsNullOrWhiteSpace(product.LocalImagePath) && System.IO.File.Exists(product.LocalImagePath))
                image.Child = new Image { Source = SharedLambdas.Instance.LoadBitmap(product.LocalImagePath), Stretch = Stretch.Uniform };
            else
                image.Child = new TextBlock { Text = "Görsel yok", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            // Builds a read-only dialog text box; a null value shows as an empty box instead of
            // being passed on.
            Func<string, TextBox> field = text =>
            {
                TextBox box = DialogTextBox(text ?? "");
                box.IsReadOnly = true;
                return box;
            };
            TextBox narration = field(product.Narration);
            narration.TextWrapping = TextWrapping.Wrap;
            narration.Height = 80;
            Grid form = CreateFormGrid(5);
            AddDialogRow(form, 0, "Ürün kodu", field(product.ProductCode));
            AddDialogRow(form, 1, "Ürün adı", field(product.ProductName));
            // The TL price is shown with at most two decimals in the current culture, so 12.5
            // prints as "12.5" or "12,5".
            AddDialogRow(form, 2, "Satış fiyatı (TL)", field(product.SalesRate.ToString("0.##", CultureInfo.CurrentCulture)));
            // The reference price uses up to six decimals followed by the currency code; the row
            // stays empty when no reference price is set.
            AddDialogRow(form, 3, "Referans satış fiyatı", field(product.BaseSalesPriceInRefCurrency.HasValue
                ? product.BaseSalesPriceInRefCurrency.Value.ToString("0.######", CultureInfo.CurrentCulture) + " " + product.ReferenceCurrencyCode
                : ""));
            AddDialogRow(form, 4, "Açıklama", narration);

            Button close = new Button { Content = "Kapat", Height = 38, Margin = new Thickness(3) };
            Button addToInvoice = new Button { Content = "Faturaya Ekle", Height = 38, Margin = new Thickness(3) };
            Button edit = new Button { Content = "Düzenle", Height = 38, Margin = new Thickness(3) };
            // The delete button is kept on the context so Delete_Click can disable it during the
            // request and restore it afterwards; it starts enabled only when product.CanDelete is
            // true.
            context.delete = new Button { Content = "Sil", Height = 38, Margin = new Thickness(3), IsEnabled = product.CanDelete };
            close.Click += context.Close_Click;
            addToInvoice.Click += context.AddToInvoice_Click;
            edit.Click += context.Edit_Click;
            context.delete.Click += context.Delete_Click;
            UniformGrid actions = new UniformGrid { Columns = 4, Margin = new Thickness(11) };
            actions.Children.Add(close);
            actions.Children.Add(addToInvoice);
            actions.Children.Add(edit);
            actions.Children.Add(context.delete);

            StackPanel body = new StackPanel();
            body.Children.Add(image);
            body.Children.Add(form);
            DockPanel layout = new DockPanel();
            // The action bar is docked to the bottom and added first, so the ScrollViewer, as the
            // last child, fills the remaining space and scrolls the image and form while the
            // buttons stay visible.
            DockPanel.SetDock(actions, Dock.Bottom);
            layout.Children.Add(actions);
            layout.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            context.preview = new Window
            {
                Title = "Ürün · " + product.ProductCode + " " + product.ProductName,
                Width = 560,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = layout
            };
            PrepareModernWindow(context.preview, null);
            // ShowDialog blocks until the preview is closed by one of the context handlers or by
            // the user.
            context.preview.ShowDialog();
        }

        /// <summary>
        /// Per-preview state shared by the button handlers: preview, owner, product and delete must
        /// all be set before the window is shown, because the handlers use them without null
        /// checks.
        /// </summary>
        private sealed class ProductPreviewContext
        {
            public Window preview;
            public bool fromFileOperations;
            public ControlUI owner;
            public BrisaRaCustomerProduct product;
            public Button delete;

            internal void Close_Click(object sender, RoutedEventArgs e)
            {
                preview.Close();
            }

            internal void AddToInvoice_Click(object sender, RoutedEventArgs e)
            {
                // The customer comes from the file-operations selector or from the main selector,
                // depending on which grid opened the preview.
                BrisaRaCustomer brisaRaCustomer = (fromFileOperations ? owner.FileCustomerSelector.SelectedItem : owner.CustomerSelector.SelectedItem) as BrisaRaCustomer;
                if (brisaRaCustomer == null)
                {
                    CorelHost.Message("Önce bir cari seçin.", "Faturaya Ekle", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }
                // The chosen customer is copied into the main CustomerSelector so that both
                // selectors agree before the invoice is started.
                if (brisaRaCustomer != owner.CustomerSelector.SelectedItem)
                {
                    owner.CustomerSelector.SelectedItem = brisaRaCustomer;
                }
                // Re-checks the main selector after the assignment; if it does not hold a customer
                // then, the user is asked to pick one on the customer tab and nothing else
                // happens.
                if (!(owner.CustomerSelector.SelectedItem is BrisaRaCustomer))
                {
                    CorelHost.Message("Fatura taslağı için Müşteri sekmesinde cariyi seçin.", "Faturaya Ekle", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }
                // The preview closes first, then the product is stored in _documentPrefillProduct
                // and CreateDocument_Click is called with a throwaway button tagged "invoice", as
                // if the invoice button had been pressed.
                preview.Close();
                owner._documentPrefillProduct = product;
                owner.CreateDocument_Click(new Button
                {
                    Tag = "invoice"
                }, new RoutedEventArgs());
            }

            /// <summary>
            /// Async void event handler: if fetching the edit schema fails, only a message is shown
            /// and no editor is built.
            /// </summary>
            internal async void Edit_Click(object sender, RoutedEventArgs e)
            {
                ProductEditContext edit = new ProductEditContext();
                edit.context = this;
                BrisaRaNewProductSchema schema;
                try
                {
                    schema = await owner._apiClient.GetEditProductSchemaAsync();
                }
                catch (Exception ex)
                {
                    CorelHost.Message(ex.Message, "Ürün ayarları alınamadı", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return;
                }

                edit.name = DialogTextBox(product.ProductName);
                edit.code = DialogTextBox(product.ProductCode);
                edit.sales = DialogTextBox(product.SalesRate.ToString("0.##", CultureInfo.CurrentCulture));
                edit.description = DialogTextBox(product.Narration ?? "");
                edit.description.AcceptsReturn = true;
                edit.description.Height = 100;

                // The list starts with a "Hiç Biri" entry (empty code, zero rate) that stands for
                // no reference currency; a null ReferenceCurrencies from the schema is treated as
                // an empty list.
                List<BrisaRaCurrencyRate> currencies = new List<BrisaRaCurrencyRate>
                {
                    new BrisaRaCurrencyRate { Code = "", Rate = 0m, DisplayName = "Hiç Biri" }
                };
                currencies.AddRange(schema.ReferenceCurrencies ?? new List<BrisaRaCurrencyRate>());
                edit.referenceCurrency = DialogCombo(currencies.Cast<object>(), "", false);
                // Preselects the entry whose code matches the product's reference currency,
                // ignoring case; when nothing matches, including a null product code, the "Hiç
                // Biri" entry is selected.
                edit.referenceCurrency.SelectedItem = currencies.FirstOrDefault(MatchesReferenceCurrency) ?? currencies[0];
                // Empty text when the product has no reference price; otherwise up to six decimals
                // in the current culture.
                edit.referenceSales = DialogTextBox(product.BaseSalesPriceInRefCurrency?.ToString("0.######", CultureInfo.CurrentCulture) ?? "");
                edit.rateInfo = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                    Margin = new Thickness(0, 4, 0, 4)
                };
                edit.calculateReference = new Button
                {
                    Content = "TL fiyatından hesapla",
                    Height = 34,
                    Margin = new Thickness(0, 4, 0, 0)
                };

                edit.replacementImagePath = null;
                edit.replacementPreview = new Border
                {
                    Height = 155,
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(7)
                };
                // loadPreview must be assigned before showReplacement runs, because
                // ShowReplacement calls it whenever the image file exists.
                edit.loadPreview = SharedLambdas.Instance.LoadBitmap;
                edit.showReplacement = edit.ShowReplacement;
                // Shows the product's current image first; replacementImagePath stays null until
                // the user picks a new file.
                edit.showReplacement(product.LocalImagePath);

                Button changeImage = new Button
                {
                    Content = "Resim Değiştir…",
                    Height = 36,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                edit.pasteHint = new TextBlock
                {
                    Text = "Panodaki resmi yapıştırmak için Ctrl+V",
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                    Margin = new Thickness(0, 7, 0, 0)
                };
                // Enabled only when a Corel application is attached, a document is open and
                // something is selected; this is checked once, when the editor is built.
                Button fromSelection = new Button
                {
                    Content = "Seçili Objeden Güncelle",
                    Height = 36,
                    Margin = new Thickness(0, 6, 0, 0),
                    IsEnabled = owner._corelApplication != null && owner._corelApplication.Documents.Count > 0 && owner._corelApplication.ActiveSelectionRange.Count > 0
                };
                changeImage.Click += edit.ChangeImage_Click;
                edit.generatedImagePath = null;
                fromSelection.Click += edit.UpdateFromSelection_Click;
                // refreshCurrency must be set before the call below, which runs it once before the
                // window is shown.
                edit.refreshCurrency = edit.RefreshCurrencyInfo;
                edit.calculateReference.Click += edit.CalculateReference_Click;
                edit.referenceCurrency.SelectionChanged += edit.ReferenceCurrency_SelectionChanged;
                edit.refreshCurrency();

                StackPanel imagePanel = new StackPanel();
                imagePanel.Children.Add(edit.replacementPreview);
                imagePanel.Children.Add(fromSelection);
                imagePanel.Children.Add(changeImage);
                imagePanel.Children.Add(edit.pasteHint);

                StackPanel currencyPanel = new StackPanel();
                currencyPanel.Children.Add(edit.referenceCurrency);
                currencyPanel.Children.Add(edit.rateInfo);

                StackPanel referencePanel = new StackPanel();
                referencePanel.Children.Add(edit.referenceSales);
                referencePanel.Children.Add(edit.calculateReference);

                // Seven rows, indexed 0 to 6, matching the AddDialogRow calls that follow.
                Grid form = CreateFormGrid(7);
                AddDialogRow(form, 0, "Ürün adı", edit.name);
                AddDialogRow(form, 1, "Ürün kodu", edit.code);
                AddDialogRow(form, 2, "Satış fiyatı (TL)", edit.sales);
                AddDialogRow(form, 3, "Referans kur", new ContentControl { Content = currencyPanel });
                AddDialogRow(form, 4, "Referans satış fiyatı", new ContentControl { Content = referencePanel });
                AddDialogRow(form, 5, "Ürün resmi", new ContentControl { Content = imagePanel });
                AddDialogRow(form, 6, "Açıklama", edit.description);

                edit.save = new Button
                {
                    Content = "Değişiklikleri Kaydet",
                    Height = 42,
                    Margin = new Thickness(12),
                    IsDefault = true
                };
                DockPanel layout = new DockPanel();
                DockPanel.SetDock(edit.save, Dock.Bottom);
                layout.Children.Add(edit.save);
                layout.Children.Add(new ScrollViewer { Content = form, Margin = new Thickness(12) });

                // Owner is the preview, so the editor opens centred over it and stays in front of
                // it.
                edit.editor = new Window
                {
                    Title = "Ürün Düzenle · " + product.ProductName,
                    Width = 600,
                    Height = 720,
                    MinHeight = 560,
                    Owner = preview,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = layout
                };
                // The clipboard path starts empty; PreviewKeyDown is attached to the window so key
                // presses such as the Ctrl+V from the hint reach it before the focused text box.
                edit.clipboardImagePath = null;
                edit.editor.PreviewKeyDown += edit.Editor_PreviewKeyDown;
                edit.save.Click += edit.Save_Click;
                edit.editor.Closed += edit.Editor_Closed;
                owner.PrepareModernWindow(edit.editor, null);
                // The editor is modal too, so this handler only finishes after the editor is
                // closed.
                edit.editor.ShowDialog();
            }

            /// <summary>
            /// Case-insensitive ordinal comparison with the product's ReferenceCurrencyCode; two
            /// null codes also count as a match.
            /// </summary>
            internal bool MatchesReferenceCurrency(BrisaRaCurrencyRate x)
            {
                return string.Equals(x.Code, product.ReferenceCurrencyCode, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Only an explicit Yes goes on; any other answer leaves the product and the preview as
            /// they are.
            /// </summary>
            internal async void Delete_Click(object sender, RoutedEventArgs e)
            {
                if (CorelHost.Message("‘" + product.ProductName + "’ ürünü silinsin mi?", "Ürün Sil", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.None) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Disabled while the request runs, so repeated clicks cannot send a second delete.
                delete.IsEnabled = false;
                try
                {
                    await owner._apiClient.DeleteProductAsync(product.ProductId);
                    // The preview closes only after the server delete succeeds.
                    preview.Close();
                    // From the file grid with a file customer selected, that customer's file
                    // products are reloaded; otherwise the main customer's details are reloaded;
                    // with neither selector holding a customer nothing is reloaded.
                    BrisaRaCustomer fileCustomer = fromFileOperations ? owner.FileCustomerSelector.SelectedItem as BrisaRaCustomer : null;
                    if (fileCustomer != null)
                    {
                        await owner.LoadFileProductsAsync(fileCustomer);
                    }
                    else
                    {
                        BrisaRaCustomer customer = owner.CustomerSelector.SelectedItem as BrisaRaCustomer;
                        if (customer != null)
                        {
                            await owner.LoadCustomerDetailsAsync(customer, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The catch also covers the reload calls; the button is set back to
                    // product.CanDelete.
                    CorelHost.Message(ex.Message, "Ürün silinemedi", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    delete.IsEnabled = product.CanDelete;
                }
            }
        }

        private sealed partial class ProductEditContext
        {
            /// <summary>
            /// Editor state for one edit session; every field is filled in by Edit_Click before the
            /// window is shown, and the handlers read and write these fields.
            /// </summary>
            public Border replacementPreview;
            public Func<string, BitmapImage> loadPreview;
            /// <summary>
            /// Path picked through the file dialog; it stays null until a file is chosen.
            /// </summary>
            public string replacementImagePath;
            public Action<string> showReplacement;
            /// <summary>
            /// Set to null when the editor opens, as is clipboardImagePath.
            /// </summary>
            public string generatedImagePath;
            public TextBlock pasteHint;
            public ComboBox referenceCurrency;
            public TextBox referenceSales;
            public Button calculateReference;
            public TextBlock rateInfo;
            public TextBox sales;
            public Action refreshCurrency;
            public string clipboardImagePath;
            public TextBox name;
            public TextBox code;
            public Button save;
            public TextBox description;
            public Window editor;
            public ProductPreviewContext context;

            /// <summary>
            /// Replaces the preview frame's content; a blank path or a file that no longer exists
            /// shows the "Görsel yok" placeholder instead of loading.
            /// </summary>
            internal void ShowReplacement(string path)
            {
                UIElement child;
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                {
                    child = new TextBlock
                    {
                        Text = "Görsel yok",
                        Foreground = Brushes.Gray,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
                else
                {
                    child = new Image
                    {
                        Source = loadPreview(path),
                        Stretch = Stretch.Uniform
                    };
                }
                replacementPreview.Child = child;
            }

            /// <summary>
            /// CheckFileExists makes the dialog accept only existing files; cancelling keeps the
            /// previous path and preview unchanged.
            /// </summary>
            internal void ChangeImage_Click(object sender, RoutedEventArgs e)
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Ürün resmini seçin",
                    Filter = "Resim dosyaları|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Tüm dosyalar|*.*",
                    CheckFileExists = true
                };
                if (openFileDialog.ShowDialog().GetValueOrDefault())
                {
                    replacementImagePath = openFileDialog.FileName;
                    showReplacement(replacementImagePath);
                }
            }
        }
    }
}
