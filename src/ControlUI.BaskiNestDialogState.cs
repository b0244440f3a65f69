/*
 * Runs the dialog that merges several designs onto print sheets. The creator fills the fields;
 * caption clicks and the create button are then routed to the handlers here. On create, each row's
 * step size and quantity are read along with the sheet width, the optional maximum length and the
 * gap. An orientation is chosen per item through BaskiNestEngine.ComputeFit, and the blocks are
 * packed into pages with Pack. After complexity and page-count confirmations,
 * owner.BuildBaskiNestOutput is called with SetProgressText as its progress callback. Field
 * defaults live in a JSON string dictionary at baskiNestDefaultsPath, which is reread on every
 * access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        /// <summary>
        /// Holds the dialog's controls and paths so that the event handlers, attached as instance
        /// methods, can reach them without closures.
        /// </summary>
        private sealed class BaskiNestDialogState
        {
            /// <summary>
            /// JSON file of string defaults keyed by field name, such as "SheetWidth" and
            /// "SheetHeight".
            /// </summary>
            public string baskiNestDefaultsPath;

            /// <summary>
            /// The main dialog: it owns the default editor windows, and setting its DialogResult to
            /// true after a successful build closes it.
            /// </summary>
            public Window dialog;

            public ControlUI owner;

            public TextBox sheetWidthBox;

            public TextBox sheetHeightBox;

            /// <summary>
            /// One entry per design row; its order sets the order of items, plans and orientation
            /// prompts.
            /// </summary>
            public List<BaskiNestRowState> states;

            public TextBox gapBox;

            public TextBlock status;

            public Button create;

            public Button cancel;

            /// <summary>
            /// Shown over the dialog while output is being built, and collapsed again in the
            /// finally block.
            /// </summary>
            public Border progressOverlay;

            public TextBlock progressText;

            /// <summary>
            /// A missing file gives an empty dictionary, and so does any read or JSON error, so a
            /// corrupt file acts like having no defaults instead of failing.
            /// </summary>
            internal Dictionary<string, string> LoadDefaults()
            {
                try
                {
                    return File.Exists(baskiNestDefaultsPath) ? new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(baskiNestDefaultsPath)) : new Dictionary<string, string>();
                }
                catch
                {
                    return new Dictionary<string, string>();
                }
            }

            internal string GetDefault(
                string key,
                string fallback
            )
            {
                // Reloads the file on every call; a key stored with a null value is treated as
                // absent and yields the fallback.
                string value;
                return LoadDefaults().TryGetValue(key, out value) && value != null ? value : fallback;
            }

            /// <summary>
            /// Opens a modal editor prefilled with the box's current text, not the stored default.
            /// Saving writes the trimmed text under the key and copies it into the box. With
            /// allowBlank, an empty value is stored as "", which the sheet-height field treats as
            /// no limit.
            /// </summary>
            internal void EditDefault(
                TextBox box,
                string key,
                string caption,
                bool allowBlank
            )
            {
                TextBox input = ControlUI.DialogTextBox(box.Text);
                input.MinWidth = 160;
                input.Margin = new Thickness(12, 6, 12, 12);
                Button save = ControlUI.LabelFormButton("Kaydet", 38);
                save.IsDefault = true;
                Button cancel = ControlUI.LabelFormButton("İptal", 38);
                cancel.IsCancel = true;
                UniformGrid buttons = new UniformGrid
                {
                    Columns = 2,
                    Margin = new Thickness(6, 0, 6, 8)
                };
                buttons.Children.Add(cancel);
                buttons.Children.Add(save);
                StackPanel content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = caption + " varsayılan değeri" + (allowBlank ? " (sınırsız için boş bırakın)" : ""),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(12, 14, 12, 2),
                    TextWrapping = TextWrapping.Wrap
                });
                content.Children.Add(input);
                content.Children.Add(buttons);
                Window editor = new Window
                {
                    Title = "Varsayılan Değer · " + caption,
                    Width = 360,
                    Height = 175,
                    ResizeMode = ResizeMode.NoResize,
                    Owner = dialog,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = content
                };
                // Setting DialogResult closes the modal window and returns from ShowDialog.
                cancel.Click += (s, args) => editor.DialogResult = false;
                save.Click += (s, args) =>
                {
                    string raw = input.Text.Trim();
                    bool blank = raw.Length == 0;
                    if (blank && !allowBlank)
                    {
                        CorelHost.Message("Bu alan boş bırakılamaz.", "Varsayılan Değer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    double value;
                    // Non-blank input must parse as a number greater than zero, so "0" and "-5"
                    // are rejected. The trimmed text itself is stored, not a reformatted number.
                    if (!blank && (!TryDouble(raw, out value) || value <= 0))
                    {
                        CorelHost.Message("Geçerli bir sayı giriniz.", "Varsayılan Değer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    // Reloads before writing so that the other stored keys survive; only this key
                    // is replaced.
                    var values = LoadDefaults();
                    values[key] = raw;
                    Directory.CreateDirectory(owner._dataDirectory);
                    File.WriteAllText(baskiNestDefaultsPath, new JavaScriptSerializer().Serialize(values));
                    // Mirrors the saved value into the dialog field so the next create uses it
                    // immediately.
                    box.Text = raw;
                    editor.DialogResult = true;
                };
                // Focuses and selects the prefilled text once the window is shown, so typing
                // replaces it.
                editor.Loaded += (s, args) =>
                {
                    input.Focus();
                    Keyboard.Focus(input);
                    input.SelectAll();
                };
                owner.PrepareModernWindow(editor);
                editor.ShowDialog();
            }

            internal void OnSheetWidthCaptionClicked(
                object s,
                MouseButtonEventArgs args
            )
            {
                EditDefault(sheetWidthBox, "SheetWidth", "Baskı Alanı Genişliği (mm)", false);
                // Marks the mouse event handled so that it stops routing to parent elements.
                args.Handled = true;
            }

            internal void OnSheetHeightCaptionClicked(
                object s,
                MouseButtonEventArgs args
            )
            {
                // Blank is allowed here because an empty maximum length means the pages are
                // unbounded in height.
                EditDefault(sheetHeightBox, "SheetHeight", "Azami Uzunluk (mm)", true);
                args.Handled = true;
            }

            /// <summary>
            /// Validates every input first. Any error appears in the status text and stops the
            /// method before anything is planned or built. It then chooses orientations, packs
            /// pages, asks for the needed confirmations and finally builds the output.
            /// </summary>
            internal void OnCreateClicked(
                object s,
                RoutedEventArgs args
            )
            {
                List<BaskiNestItem> items;
                double sheetWidth;
                double? sheetHeight;
                double gap;
                try
                {
                    items = new List<BaskiNestItem>();
                    foreach (BaskiNestRowState state in states)
                    {
                        // ParsePositiveMm throws with the given label, and that message ends up in
                        // the status text through the catch below.
                        double itemWidth = ControlUI.ParsePositiveMm(state.StepWidthBox.Text, "Adım genişliği (" + state.Source.Label + ")");
                        double itemHeight = ControlUI.ParsePositiveMm(state.StepHeightBox.Text, "Adım yüksekliği (" + state.Source.Label + ")");
                        int quantity;
                        // Quantity is an integer in the current culture; "0", "-1" and non-numbers
                        // all reject the row.
                        if (!int.TryParse(state.QuantityBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out quantity) || quantity < 1) throw new InvalidOperationException("Adet en az 1 olmalı (" + state.Source.Label + ").");
                        // Tag keeps the row state so that the complexity check below can reach the
                        // row's Content.
                        items.Add(new BaskiNestItem
                        {
                            Label = state.Source.Label,
                            Width = itemWidth,
                            Height = itemHeight,
                            Quantity = quantity,
                            Tag = state
                        });
                    }
                    sheetWidth = ControlUI.ParsePositiveMm(sheetWidthBox.Text, "Baskı alanı genişliği");
                    // Whitespace-only input becomes null, which is passed to Pack as no maximum
                    // length.
                    sheetHeight = string.IsNullOrWhiteSpace(sheetHeightBox.Text) ? (double?)null : ControlUI.ParsePositiveMm(sheetHeightBox.Text, "Azami uzunluk");
                    // The gap may be zero but not negative or unparsable.
                    if (!ControlUI.TryDouble(gapBox.Text, out gap) || gap < 0) throw new InvalidOperationException("Tasarımlar arası boşluk geçersiz.");
                }
                catch (Exception ex) { status.Text = ex.Message; return; }
                List<BaskiNestBlockPlan> plans = new List<BaskiNestBlockPlan>();
                foreach (BaskiNestItem item in items)
                {
                    BaskiNestFitOption portrait = BaskiNestEngine.ComputeFit(item, sheetWidth, false);
                    BaskiNestFitOption landscape = BaskiNestEngine.ComputeFit(item, sheetWidth, true);
                    BaskiNestFitOption chosen;
                    // Portrait is taken without asking when it fits in one row. If neither
                    // orientation fits the sheet width, creation aborts. If only landscape fits,
                    // it is used. Otherwise the user chooses. For example, portrait needing 3 rows
                    // with landscape also possible opens the prompt, and a null answer cancels the
                    // whole create.
                    if (portrait != null && portrait.Rows <= 1)
                        chosen = portrait;
                    else if (portrait == null && landscape == null)
                    {
                        string message = "'" + item.Label + "' tasarımı (" + ControlUI.FormatMm(item.Width) + " x " + ControlUI.FormatMm(item.Height) + " mm) hiçbir yönde baskı alanı genişliğine (" + ControlUI.FormatMm(sheetWidth) + " mm) sığmıyor.";
                        status.Text = message;
                        CorelHost.Message(message, "Baskı Sayfalarını Birleştir", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    else if (portrait == null)
                        chosen = landscape;
                    else if ((chosen = owner.AskBaskiNestOrientation(item, sheetWidth, portrait, landscape)) == null)
                        return;
                    plans.Add(new BaskiNestBlockPlan
                    {
                        Item = item,
                        Rotated = chosen.Rotated,
                        ColumnsPerRow = chosen.ColumnsPerRow,
                        Rows = chosen.Rows,
                        BlockWidth = chosen.BlockWidth,
                        BlockHeight = chosen.BlockHeight
                    });
                }
                List<BaskiNestPage> pages;
                // Packing errors are shown both in the status line and in a message box, and
                // nothing is built.
                try { pages = BaskiNestEngine.Pack(plans, sheetWidth, sheetHeight, gap); }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                    CorelHost.Message(ex.Message, "Baskı Sayfalarını Birleştir", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                // Sums leaf counts weighted by quantity; an item with 120 leaves and quantity 10
                // adds 1200. A lens flag on any item sets it for the total.
                int leafCount = 0;
                bool hasLens = false;
                foreach (BaskiNestItem item in items)
                {
                    ControlUI.ShapeComplexityStats itemStats = ControlUI.AnalyzeShapeComplexity(((BaskiNestRowState)item.Tag).Content);
                    leafCount += item.Quantity * itemStats.LeafCount;
                    if (itemStats.HasLens) hasLens = true;
                }
                ControlUI.ShapeComplexityStats stats = new ControlUI.ShapeComplexityStats { LeafCount = leafCount, HasLens = hasLens };
                // A null result means no warning is needed, and the build continues without a
                // prompt.
                string warning = ControlUI.BuildComplexityWarningMessage(stats, 5000, null);
                // The default button is No, so anything other than an explicit Yes cancels and
                // clears the status.
                if (warning != null && CorelHost.Message(warning, "Baskı Sayfalarını Birleştir", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    status.Text = string.Empty;
                    return;
                }
                // Packing into more than one page needs explicit confirmation; the count shown is
                // pages.Count.
                if (pages.Count > 1 && CorelHost.Message("Toplam içerik girilen baskı alanına tek sayfada sığmıyor; " + pages.Count + " sayfa oluşturulacak. Devam edilsin mi?", "Baskı Sayfalarını Birleştir", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    status.Text = string.Empty;
                    return;
                }
                // Buttons are disabled and a wait cursor is set because the build runs
                // synchronously on the UI thread; the finally block restores them on both success
                // and failure.
                create.IsEnabled = false;
                cancel.IsEnabled = false;
                progressOverlay.Visibility = Visibility.Visible;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    owner.BuildBaskiNestOutput(pages, SetProgressText);
                    status.Text = string.Empty;
                    // The dialog closes only on success. After an exception it stays open, and
                    // pages already created can remain in the document, as the message says.
                    dialog.DialogResult = true;
                }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                    CorelHost.Message("Birleştirme sırasında hata oluştu; o ana kadar oluşturulan sayfalar belgede kalmış olabilir.\n\n" + ex.Message, "Baskı Sayfalarını Birleştir", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                finally
                {
                    progressOverlay.Visibility = Visibility.Collapsed;
                    Mouse.OverrideCursor = null;
                    create.IsEnabled = true;
                    cancel.IsEnabled = true;
                }
            }

            /// <summary>
            /// Updates the progress text, then synchronously invokes an empty action at Render
            /// priority on the dialog's dispatcher. Queued work down to that priority runs first,
            /// so the new text is drawn while the UI thread is busy building.
            /// </summary>
            internal void SetProgressText(
                string text
            )
            {
                progressText.Text = text;
                dialog.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
            }
        }
    }
}
