/*
 * Holds the lookup tables, small data holders and dialog builders that the ControlUI partial class
 * uses for its calculator, nesting, DTF, font, spot-check and shape-matching features. The
 * calculator formula editor is built in code as a modal WPF window. Each palette button passes its
 * snippet to InsertFunctionSnippet, which edits the formula box's text and caret. DtfQuantityRow
 * keeps a quantity and a length linked through two caller-supplied delegates, with a busy flag
 * guarding the notifications. SerialDialogFields lays captioned text boxes onto a two-column grid,
 * pre-fills them from a saved dictionary under a key prefix, and writes their text back when
 * Remember is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VallaBex.Addin
{
    public partial class ControlUI
    {
        /// <summary>
        /// Reads the host application window's handle and wraps it as a native int. Any exception
        /// while reading it is swallowed and IntPtr.Zero is returned, so callers must treat zero as
        /// "no handle" rather than expect an exception.
        /// </summary>
        private nint GetCorelWindowHandle()
        {
            try
            {
                return new IntPtr(this._corelApplication.AppWindow.Handle);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Text-field names in a fixed order; every name in FieldDefaultIntegerNames also appears
        /// here.
        /// </summary>
        private static readonly string[] FieldDefaultNames = new[]
        {
            "DtfFilmWidthText", "DtfGapText",
            "HorizontalCountText", "HorizontalGapText", "HorizontalTotalLengthText",
            "VerticalCountText", "VerticalGapText", "VerticalTotalLengthText",
            "NestStepText", "NestSpacingText", "NestMarginText", "NestQuantityText", "NestTimeText",
            "ObralorMinDiameterText", "ObralorMaxDiameterText", "ObralorGapText", "ObralorMarginText",
            "ObralorNodeSpacingText", "ObralorLineWidthText", "ObralorThicknessText", "ObralorSmallRunText",
            "ObralorDensityText", "ObralorLineAngleText",
        };

        /// <summary>
        /// The subset of FieldDefaultNames that hold whole-number counts; the ordinal comparer
        /// makes lookups exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> FieldDefaultIntegerNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "HorizontalCountText", "VerticalCountText", "NestQuantityText", "ObralorSmallRunText",
        };

        // Formula editor snippets; each entry is inserted at the caret.
        private sealed class FunctionSnippet
        {
            /// <summary>
            /// Caption shown on the palette button.
            /// </summary>
            public string Label;
            /// <summary>
            /// Text placed at the caret, replacing any current selection.
            /// </summary>
            public string Insert;
            /// <summary>
            /// Tooltip for the button.
            /// </summary>
            public string Tip;
            /// <summary>
            /// How many characters back from the end of the inserted text the caret lands; for
            /// "round(, 2)" (10 characters) a value of 4 puts the caret at index 6, right after the
            /// opening parenthesis.
            /// </summary>
            public int CaretBack;
            /// <summary>
            /// Number of characters selected from the caret position after insertion; zero leaves a
            /// plain caret.
            /// </summary>
            public int SelectLength;
            /// <summary>
            /// When true, the snippet is forced onto a line of its own by adding line breaks before
            /// and after as needed.
            /// </summary>
            public bool OwnLine;
        }

        /// <summary>
        /// Placeholder tokens in braces. The {sonuc} entry also inserts " = " and goes on its own
        /// line, so the user continues by typing the expression.
        /// </summary>
        private static readonly FunctionSnippet[] FunctionKeySnippets = new[]
        {
            new FunctionSnippet { Label = "{giris}", Insert = "{giris}", Tip = "Hesap makinesinde görünen sayı (giriş)" },
            new FunctionSnippet { Label = "{sonuc}", Insert = "{sonuc} = ", Tip = "Sonuç satırı; her fonksiyonda bir kez olmalı", OwnLine = true },
            new FunctionSnippet { Label = "{doviz}", Insert = "{doviz}", Tip = "Seçili dövizin TL kuru (TL seçiliyse 1)" },
            new FunctionSnippet { Label = "{kdv}", Insert = "{kdv}", Tip = "Son kullanılan KDV oranı (%)" },
            new FunctionSnippet { Label = "{seciliObjeEn_mm}", Insert = "{seciliObjeEn_mm}", Tip = "Seçimin eni (mm)" },
            new FunctionSnippet { Label = "{seciliObjeBoy_mm}", Insert = "{seciliObjeBoy_mm}", Tip = "Seçimin boyu (mm)" },
            new FunctionSnippet { Label = "{seciliObjeAlan_mm2}", Insert = "{seciliObjeAlan_mm2}", Tip = "Seçimin kutu alanı en×boy (mm²)" },
            new FunctionSnippet { Label = "{seciliObjeUzunluk_mm}", Insert = "{seciliObjeUzunluk_mm}", Tip = "Seçili eğrilerin toplam uzunluğu (mm)" },
            new FunctionSnippet { Label = "{seciliObjeAdedi}", Insert = "{seciliObjeAdedi}", Tip = "Seçili nesne sayısı" },
            new FunctionSnippet { Label = "{sayfaEn_mm}", Insert = "{sayfaEn_mm}", Tip = "Etkin sayfanın eni (mm)" },
            new FunctionSnippet { Label = "{sayfaBoy_mm}", Insert = "{sayfaBoy_mm}", Tip = "Etkin sayfanın boyu (mm)" },
            new FunctionSnippet { Label = "{seciliObjeEnBoyAlan}", Insert = "{seciliObjeEnBoyAlan}", Tip = "Her seçili nesnenin en×boy alanlarının toplamı (mm²)" },
            new FunctionSnippet { Label = "{seciliObjeGercekAlan}", Insert = "{seciliObjeGercekAlan}", Tip = "Delikler düşülmüş gerçek alan (mm²)" },
            new FunctionSnippet { Label = "{seciliObjeToplamKesim}", Insert = "{seciliObjeToplamKesim}", Tip = "CutContour toplam uzunluğu (mm; seçimde yoksa sayfadaki tümü)" },
        };

        /// <summary>
        /// Operators are padded with spaces. The "−", "×" and "÷" captions insert the ASCII
        /// characters "-", "*" and "/". CaretBack 1 on "()" leaves the caret between the
        /// parentheses.
        /// </summary>
        private static readonly FunctionSnippet[] FunctionOperatorSnippets = new[]
        {
            new FunctionSnippet { Label = "+", Insert = " + ", Tip = "Toplama" },
            new FunctionSnippet { Label = "−", Insert = " - ", Tip = "Çıkarma" },
            new FunctionSnippet { Label = "×", Insert = " * ", Tip = "Çarpma ( * ) — 'x' harfi çarpma değildir" },
            new FunctionSnippet { Label = "÷", Insert = " / ", Tip = "Bölme ( / )" },
            new FunctionSnippet { Label = "%", Insert = " % ", Tip = "Bölüm kalanı" },
            new FunctionSnippet { Label = "^", Insert = " ^ ", Tip = "Üs alma" },
            new FunctionSnippet { Label = "( )", Insert = "()", Tip = "Parantez; imleç içine girer", CaretBack = 1 },
            new FunctionSnippet { Label = "=", Insert = " = ", Tip = "Atama: ad = ifade" },
        };

        /// <summary>
        /// The caret lands on the first argument slot; for "min(, )" (7 characters) CaretBack 3
        /// gives index 4, just after "(".
        /// </summary>
        private static readonly FunctionSnippet[] FunctionCallSnippets = new[]
        {
            new FunctionSnippet { Label = "abs()", Insert = "abs()", Tip = "Mutlak değer", CaretBack = 1 },
            new FunctionSnippet { Label = "sqrt()", Insert = "sqrt()", Tip = "Karekök", CaretBack = 1 },
            new FunctionSnippet { Label = "round(, )", Insert = "round(, 2)", Tip = "Yuvarla: round(sayı, basamak)", CaretBack = 4 },
            new FunctionSnippet { Label = "ceil()", Insert = "ceil()", Tip = "Yukarı yuvarla", CaretBack = 1 },
            new FunctionSnippet { Label = "floor()", Insert = "floor()", Tip = "Aşağı yuvarla", CaretBack = 1 },
            new FunctionSnippet { Label = "min(, )", Insert = "min(, )", Tip = "İkisinden küçüğü", CaretBack = 3 },
            new FunctionSnippet { Label = "max(, )", Insert = "max(, )", Tip = "İkisinden büyüğü", CaretBack = 3 },
            new FunctionSnippet { Label = "pow(, )", Insert = "pow(, )", Tip = "Üs: pow(taban, üs)", CaretBack = 3 },
        };

        /// <summary>
        /// All templates are OwnLine. In the first two, CaretBack equals the insert's full length
        /// (29 for the true form, 30 for the false form), so the caret goes to its start and
        /// SelectLength 2 selects "ad", ready to be overtyped. The multi-line template separates
        /// its lines with "\n".
        /// </summary>
        private static readonly FunctionSnippet[] FunctionTemplateSnippets = new[]
        {
            new FunctionSnippet { Label = "Sayı sor", Insert = "ad = inputbox(\"Başlık\", true)", Tip = "Kullanıcıdan sayı ister; 'ad' ve 'Başlık' kısımlarını değiştirin", OwnLine = true, CaretBack = 29, SelectLength = 2 },
            new FunctionSnippet { Label = "Metin sor", Insert = "ad = inputbox(\"Başlık\", false)", Tip = "Kullanıcıdan metin ister (hesapta kullanılamaz)", OwnLine = true, CaretBack = 30, SelectLength = 2 },
            new FunctionSnippet { Label = "Adet × m²", Insert = "adet = {giris}\nen_mm = inputbox(\"En (mm)\", true)\nboy_mm = inputbox(\"Boy (mm)\", true)\n{sonuc} = adet * (en_mm / 1000) * (boy_mm / 1000)", Tip = "Girişi adet sayar, en/boy sorar, m² hesaplar", OwnLine = true },
            new FunctionSnippet { Label = "Seçimden alan", Insert = "{sonuc} = {giris} * ({seciliObjeAlan_mm2} / 100)", Tip = "Seçili nesnenin alanı (cm²) × giriş", OwnLine = true },
            new FunctionSnippet { Label = "Döviz çevir", Insert = "{sonuc} = {giris} * {doviz}", Tip = "Girişi seçili dövizden TL'ye çevirir", OwnLine = true },
            new FunctionSnippet { Label = "# açıklama", Insert = "# ", Tip = "Açıklama satırı; hesaba katılmaz", OwnLine = true },
        };

        // Fonksiyon düzenleyici: ad, döviz ve formül; formül kutusunun altında parça paleti.
        private CalculatorFunctionDefinition EditCalculatorFunction(CalculatorFunctionDefinition function)
        {
            // Name box starts from the existing definition; it is trimmed only when the result is
            // built.
            TextBox name = new TextBox { Text = function.Name, Height = 30, Margin = new Thickness(0, 4, 0, 8) };
            // Currency list is "TL" first, then each rate code from _calculatorCurrencies in
            // order.
            ComboBox currency = new ComboBox { Height = 30, Margin = new Thickness(0, 4, 0, 8) };
            currency.Items.Add("TL");
            foreach (BrisaRaCurrencyRate rate in _calculatorCurrencies) currency.Items.Add(rate.Code);
            // A blank stored code falls back to "TL"; a stored code not in the list is appended so
            // it stays selectable and is saved unchanged.
            string code = string.IsNullOrWhiteSpace(function.CurrencyCode) ? "TL" : function.CurrencyCode;
            if (!currency.Items.Contains(code)) currency.Items.Add(code);
            currency.SelectedItem = code;
            // Multi-line monospace box; AcceptsReturn lets Enter add line breaks instead of
            // pressing the default Save button.
            TextBox formula = new TextBox
            {
                Text = function.Formula, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 8)
            };
            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "Ad" });
            panel.Children.Add(name);
            panel.Children.Add(new TextBlock { Text = "Döviz" });
            panel.Children.Add(currency);
            panel.Children.Add(new TextBlock { Text = "Formül" });
            panel.Children.Add(formula);
            // Each of the four named groups becomes a heading followed by a wrapping row of
            // snippet buttons.
            foreach (var group in new[] { ("Değerler", FunctionKeySnippets), ("İşlemler", FunctionOperatorSnippets), ("Fonksiyonlar", FunctionCallSnippets), ("Şablonlar", FunctionTemplateSnippets) })
            {
                panel.Children.Add(new TextBlock { Text = group.Item1, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
                WrapPanel keys = new WrapPanel();
                foreach (FunctionSnippet snippet in group.Item2)
                {
                    // Focusable is false so clicking a palette key does not move keyboard focus
                    // away from the formula box.
                    Button key = new Button { Content = snippet.Label, ToolTip = snippet.Tip, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2), Focusable = false };
                    // Each foreach iteration has its own snippet variable, so every button inserts
                    // its own entry.
                    key.Click += (s, e) => InsertFunctionSnippet(formula, snippet);
                    keys.Children.Add(key);
                }
                panel.Children.Add(keys);
            }
            // IsDefault makes Enter trigger Save when focus is not in the formula box; IsCancel on
            // the next button makes Esc close the dialog with a false result.
            Button ok = new Button { Content = "Kaydet", Width = 90, Height = 32, IsDefault = true, Margin = new Thickness(0, 12, 8, 0) };
            Button cancel = new Button { Content = "İptal", Width = 90, Height = 32, IsCancel = true, Margin = new Thickness(0, 12, 0, 0) };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Window dialog = new Window
            {
                Title = "Fonksiyonu Düzenle", Width = 580, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel
            };
            // Save sets DialogResult only when both name and formula have non-whitespace text;
            // otherwise the click does nothing and the dialog stays open with no message.
            ok.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(formula.Text)) return;
                dialog.DialogResult = true;
            };
            PrepareModernWindow(dialog, null);
            // Cancel, Esc or closing the window gives a non-true result and null is returned, so
            // callers must treat null as "no change".
            if (dialog.ShowDialog() != true) return null;
            // A new object is returned and the input is left as it was; Id is carried over, the
            // name is trimmed, but the formula is kept verbatim with its line breaks.
            return new CalculatorFunctionDefinition { Id = function.Id, Name = name.Text.Trim(), Formula = formula.Text, CurrencyCode = currency.SelectedItem as string ?? "TL" };
        }

        /// <summary>
        /// Replaces the formula box's selection with the snippet, adds line breaks for OwnLine
        /// snippets, then sets the caret and selection from CaretBack and SelectLength and returns
        /// focus to the box.
        /// </summary>
        private static void InsertFunctionSnippet(TextBox formula, FunctionSnippet snippet)
        {
            int start = formula.SelectionStart;
            // The selected text is removed first, so start is a valid insertion index in the
            // shortened text.
            string text = formula.Text.Remove(start, formula.SelectionLength);
            // A leading break is added only for OwnLine snippets that are not at the start of the
            // text or already after a '\n'; checking '\n' also covers "\r\n" line ends typed in
            // the box.
            string before = snippet.OwnLine && start > 0 && text[start - 1] != '\n' ? "\n" : string.Empty;
            // A trailing break is added only when text follows and the next character is not the
            // start of a line end. Example: in "x = 1" with the caret at 5, {sonuc} gets a leading
            // "\n" and no trailing one, giving "x = 1\n{sonuc} = ".
            string after = snippet.OwnLine && start < text.Length && text[start] != '\r' && text[start] != '\n' ? "\n" : string.Empty;
            formula.Text = text.Insert(start, before + snippet.Insert + after);
            // In that example the caret goes to 5 + 1 + 10 − 0 = 16, the end of the inserted text;
            // CaretBack counts back from the end of the snippet itself, before any trailing break.
            formula.SelectionStart = start + before.Length + snippet.Insert.Length - snippet.CaretBack;
            formula.SelectionLength = snippet.SelectLength;
            formula.Focus();
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, using the current culture's separator:
        /// 3 gives "3" and 1.23456 gives "1.235".
        /// </summary>
        internal static string FormatNumber(double value)
            => value.ToString("0.###", CultureInfo.CurrentCulture);

        private static readonly string[] BaskiPdfX4PresetNames = new[]
        {
            "PDF/X-4:2010", "PDF/X-4", "PDF/X-4 (2010)",
        };

        private sealed class BaskiNestPickerRow
        {
            public Corel.Interop.VGCore.Document Document;
            public Corel.Interop.VGCore.Page Page;
            public string Label;
            public int TypeKey;
        }

        /// <summary>
        /// Keeps the size detected for a page next to the text boxes the user edits and the numeric
        /// form values held apart from the boxes' text.
        /// </summary>
        private sealed class BaskiNestRowState
        {
            public BaskiNestPickerRow Source;
            public Corel.Interop.VGCore.ShapeRange Content;
            public double DetectedWidthMm;
            public double DetectedHeightMm;
            public TextBox StepWidthBox;
            public TextBox StepHeightBox;
            public TextBox QuantityBox;
            public double FormWidth;
            public double FormHeight;
            public int Quantity;
        }

        private sealed class ColorInputFields
        {
            internal TextBox[] Cmyk;
            internal TextBox[] Rgb;
            internal TabControl Tabs;
        }

        /// <summary>
        /// Field initialisers are the starting values for a new settings object; Mode and Pattern
        /// start at 0.
        /// </summary>
        private sealed class ObralorFillUiSettings
        {
            public int Mode;
            public int Pattern;
            public double MinDiameter = 2.0;
            public double MaxDiameter = 8.0;
            public double DropGap = 0.6;
            public double EdgeMargin = 0.5;
            public double NodeSpacing = 1.0;
            public double LineMaxWidth = 6.0;
            public double Thickness = 1.7;
            public double Density = 1.1;
            public int SmallRun = 6;
            public double LineAngle = 45.0;
        }

        private sealed class PixelSet
        {
            public byte[] Bgra;
            public int Width;
            public int Height;
            public double LeftMm;
            public double TopMm;
            public double WidthMm;
            public double HeightMm;
        }

        /// <summary>
        /// Appends one Auto-height row to the grid and places the check box in column 0, the text
        /// box in column 1 and an optional suffix caption in column 2.
        /// </summary>
        internal static void AddObralorOptionRow(Grid grid, CheckBox flag, TextBox box, string suffix = null)
        {
            // The new row's index is the current row count, so each call fills the next row down.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetRow(flag, row);
            Grid.SetColumn(flag, 0);
            // With no text box, the check box spans all three columns.
            if (box == null) Grid.SetColumnSpan(flag, 3);
            grid.Children.Add(flag);

            if (box != null)
            {
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
            }

            if (suffix != null)
            {
                // The suffix caption is made by ObralorCaption and placed in the unit column.
                var unit = ObralorCaption(suffix, 12.5);
                Grid.SetRow(unit, row);
                Grid.SetColumn(unit, 2);
                grid.Children.Add(unit);
            }
        }

        private sealed class DtfHeldItem
        {
            public Corel.Interop.VGCore.Shape Shape;
            /// <summary>
            /// Label and Quantity are properties rather than fields, as WPF data binding requires.
            /// </summary>
            public string Label { get; set; }
            public int StaticId;
            public double WidthMm, HeightMm;
            public int Quantity { get; set; } = 1;
            /// <summary>
            /// Width and height with at most one decimal each, e.g. 120.24 and 80 give "120.2 ×
            /// 80".
            /// </summary>
            public string SizeText
                => WidthMm.ToString("0.#", CultureInfo.CurrentCulture) + " × "
                   + HeightMm.ToString("0.#", CultureInfo.CurrentCulture);
        }

        // A picker row whose quantity and length text are kept in step.
        private sealed class DtfQuantityRow : INotifyPropertyChanged
        {
            public Corel.Interop.VGCore.Shape Shape;
            public string Label { get; set; }
            public int StaticId;
            public double WidthMm, HeightMm;
            /// <summary>
            /// Caller-supplied length for width, height and quantity; when null, the length shows
            /// as "—".
            /// </summary>
            public System.Func<double, double, int, double> LengthFor;
            /// <summary>
            /// Caller-supplied inverse of LengthFor: the quantity needed for a typed length.
            /// </summary>
            public System.Func<double, double, double, int> QuantityFor;

            public string SizeText
                => WidthMm.ToString("0.#", CultureInfo.CurrentCulture) + " × "
                   + HeightMm.ToString("0.#", CultureInfo.CurrentCulture);

            /// <summary>
            /// The quantity starts at 1.
            /// </summary>
            int _quantity = 1;
            /// <summary>
            /// Set while one side is being updated, so that a Quantity assignment made during that
            /// update does not raise a second length notification.
            /// </summary>
            bool _busy;

            public event PropertyChangedEventHandler PropertyChanged;
            void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            public int Quantity
            {
                get => _quantity;
                set
                {
                    // Negative values are clamped to 0. The LengthText setter writes _quantity
                    // directly, so this clamp does not apply to quantities derived from a typed
                    // length.
                    _quantity = Math.Max(0, value);
                    Notify(nameof(Quantity));
                    // The length is refreshed after every direct quantity change unless a
                    // LengthText update is in progress.
                    if (!_busy) { _busy = true; Notify(nameof(LengthText)); _busy = false; }
                }
            }

            public string LengthText
            {
                get
                {
                    // A missing delegate or a non-positive length shows "—"; otherwise up to two
                    // decimals in the current culture are shown.
                    var length = LengthFor == null ? 0 : LengthFor(WidthMm, HeightMm, _quantity);
                    return length <= 0 ? "—" : length.ToString("0.##", CultureInfo.CurrentCulture);
                }
                set
                {
                    decimal typed;
                    // Text that does not parse, zero, a negative number, or no QuantityFor
                    // delegate leaves the quantity unchanged.
                    if (!TryUserNumber(value, out typed) || typed <= 0 || QuantityFor == null)
                    {
                        Notify(nameof(LengthText));   // put the old figure back on a blank or bad entry
                        return;
                    }

                    // _busy covers the Quantity notification so that any Quantity write it
                    // triggers skips its own length refresh.
                    _busy = true;
                    // The typed decimal is passed to QuantityFor as a double.
                    _quantity = QuantityFor(WidthMm, HeightMm, (double)typed);
                    Notify(nameof(Quantity));
                    _busy = false;
                    // The box is then refilled from LengthFor of the new quantity, which can
                    // differ from what was typed when QuantityFor does not invert LengthFor
                    // exactly.
                    Notify(nameof(LengthText));
                }
            }
        }

        private sealed class DtfSnapItem
        {
            public int StaticId;
            public string Name, Label;
            public double WidthMm, HeightMm;
            public double LeftMm, BottomMm;
            public int Quantity;
        }

        private sealed class DtfRunSnapshot
        {
            public int GroupStaticId;
            public string DocumentKey;
            public bool Undone;
            public List<DtfSnapItem> Items;
        }

        private sealed class FillFixStats
        {
            public int Shapes;
            public int Winding;
            public int Closed;
            public int Reversed;
            public int Nested;
        }

        private sealed class FontResolution
        {
            /// <summary>
            /// Font-name keys are compared ignoring case.
            /// </summary>
            public readonly Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Unresolved = new List<string>();
            public readonly List<string> Log = new List<string>();
        }

        // One distinct font used by a document, with the text ranges that use it.
        private sealed class DocumentFontUse
        {
            public string Font;
            public int Shapes;
            /// <summary>
            /// Ranges is created with the object, so it starts empty and is never null.
            /// </summary>
            public readonly List<Corel.Interop.VGCore.TextRange> Ranges = new List<Corel.Interop.VGCore.TextRange>();
        }

        private sealed class LocalDesignEntry
        {
            public DateTime ScannedAtUtc;
            public bool Stale;
            /// <summary>
            /// File-name keys are compared ignoring case; each maps to a list of strings.
            /// </summary>
            public readonly Dictionary<string, List<string>> Files = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sixty seconds.
        /// </summary>
        private static readonly TimeSpan LocalDesignRescanInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Three sizes, from coarsest to finest.
        /// </summary>
        private static readonly double[] NestCellSizes = { 1.0, 0.5, 0.25 };

        private sealed class NestCandidate
        {
            public Corel.Interop.VGCore.Shape Shape;
            public string Label;
            public int StaticId;
            public double WidthMm, HeightMm;
            public bool HasCut;

            /// <summary>
            /// ToString returns Label, so list controls showing these objects without a template
            /// display the label.
            /// </summary>
            public override string ToString() => Label;
        }

        /// <summary>
        /// Field initialisers are the starting values for a new settings object; Margin and Mode
        /// start at 0.
        /// </summary>
        private sealed class NestUiSettings
        {
            public double Margin;
            public double Spacing = 1.0;
            public int Mode;
            public double Quantity = 1;
            public double Seconds = 5.0;
            public double Step = 90.0;
            public int Cell = 1;
            public bool AllowInside = true;
        }

        private sealed class NestDebugShape
        {
            public string Label;
            public double[] ActualBox, SampledBox;
            public bool Corrected;
            public int Rings, OpenPaths, Points;
            public bool UsedCutLine;
        }

        private sealed class NestDebugDump
        {
            public string When;
            public NestUiSettings Settings;
            public double CellUsed;
            public int Angles;
            public NestDebugShape Container;
            public List<NestDebugShape> Parts = new List<NestDebugShape>();
            public List<double[]> Placements = new List<double[]>();
            public int Placed, Unplaced, Runs;
            public double UsedPercent;
            public long ElapsedMs;
        }

        private sealed class NestAttempt
        {
            public int Number, GroupStaticId;
            public int Placed, Unplaced, Runs;
            public double UsedPercent, Seconds;
            public string Label;
            /// <summary>
            /// ToString returns Label for display in list controls.
            /// </summary>
            public override string ToString() => Label;
        }

        private sealed class SerialDialogFields
        {
            public Dictionary<string, TextBox> Boxes = new Dictionary<string, TextBox>();
            public Grid Grid = new Grid { Margin = new Thickness(14) };
            public Dictionary<string, string> Saved;
            public string Prefix;
            /// <summary>
            /// Two logical columns. Each uses a 150-wide caption column and a 160-wide box column,
            /// with an 18-wide gap between them, giving five grid columns. Logical column c maps to
            /// grid columns c*3 and c*3+1, so column 1 uses grid columns 3 and 4.
            /// </summary>
            private readonly int _columns = 2;
            private int _row = 0;

            public SerialDialogFields(string prefix, Dictionary<string, string> saved)
            {
                Prefix = prefix;
                // A null dictionary is replaced by a new empty one; Remember then writes into that
                // dictionary, which callers can only reach through Saved.
                Saved = saved ?? new Dictionary<string, string>();
                for (int column = 0; column < _columns; column++)
                {
                    Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                    Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                    if (column < _columns - 1)
                    {
                        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                    }
                }
            }

            /// <summary>
            /// Headings always go in grid row 0, which is why Add and Place shift every row index
            /// by one.
            /// </summary>
            public void Title(string text, int column)
            {
                var heading = new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 15,
                    Margin = new Thickness(0, 6, 0, 4)
                };
                Grid.SetRow(heading, 0);
                Grid.SetColumn(heading, column * 3);
                Grid.SetColumnSpan(heading, 2);
                Grid.Children.Add(heading);
            }

            /// <summary>
            /// Adds a caption and text box in logical row "row". The box's initial text is the
            /// saved value under Prefix + key, or defaultValue when that entry is missing or null.
            /// </summary>
            public TextBox Add(string key, string label, string defaultValue, int column, int row)
            {
                // Grows the grid until index row + 1 exists; row 2 needs four rows, namely the
                // heading row plus rows 1 to 3.
                while (Grid.RowDefinitions.Count <= row + 1)
                {
                    Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                string saved;
                var initial = Saved.TryGetValue(Prefix + key, out saved) && saved != null ? saved : defaultValue;
                var field = new TextBox
                {
                    Text = initial,
                    Height = 30,
                    Margin = new Thickness(0, 3, 0, 3),
                    Padding = new Thickness(6, 3, 6, 3),
                };
                var caption = new TextBlock
                {
                    Text = label,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                };
                Grid.SetRow(caption, row + 1);
                Grid.SetColumn(caption, column * 3);
                Grid.Children.Add(caption);

                Grid.SetRow(field, row + 1);
                Grid.SetColumn(field, column * 3 + 1);
                Grid.Children.Add(field);
                // Reusing a key replaces the map entry; the earlier box stays on the grid but is
                // no longer read by Text or Remember.
                Boxes[key] = field;
                return field;
            }

            /// <summary>
            /// Places any element at the same shifted row and caption column; the default span of 2
            /// covers both the caption and box columns.
            /// </summary>
            public void Place(UIElement element, int row, int column, int span = 2)
            {
                while (Grid.RowDefinitions.Count <= row + 1)
                {
                    Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                Grid.SetRow(element, row + 1);
                Grid.SetColumn(element, column * 3);
                Grid.SetColumnSpan(element, span);
                Grid.Children.Add(element);
            }

            /// <summary>
            /// An unknown key throws KeyNotFoundException from the dictionary indexer.
            /// </summary>
            public string Text(string key) => Boxes[key].Text;

            /// <summary>
            /// Copies every registered box's current text into Saved under Prefix + key,
            /// overwriting earlier values.
            /// </summary>
            public void Remember()
            {
                foreach (var box in Boxes)
                {
                    Saved[Prefix + box.Key] = box.Value.Text;
                }
            }
        }

        // A panel button that can be given a shortcut.
        private sealed class ShortcutTarget
        {
            public string Id;
            public string Label;
            public string GroupLabel;
            public TabItem Tab;
            public Button Button;
        }

        private sealed class TemporaryMeasurement
        {
            public int Index;
            public int Depth;
            public string Name;
            public Corel.Interop.VGCore.Shape Copy;
            public readonly List<Corel.Interop.VGCore.Shape> Curves = new List<Corel.Interop.VGCore.Shape>();
            public double Area;
            public double Length;
            public double SampleX;
            public double SampleY;
            public bool HasSample;
        }

        private sealed class SpotCheckTotals
        {
            public int White;
            public int Clear;
            public int Promoter;
            public int FillOverprints;
            public int OutlineOverprints;
            public int SymbolDefinitions;
        }

        /// <summary>
        /// Static, so a single instance is shared by every ControlUI in the process.
        /// </summary>
        private static readonly SessionCheckBoxState IdenticalShapeOptions = new SessionCheckBoxState();

        private sealed class SameShapeCriteria
        {
            internal bool Width;
            internal bool Height;
            internal bool OutlineWidth;
            internal bool OutlineColor;
            internal bool FillColor;
            internal bool Type;
            internal bool Rotation;
            internal bool FillType;
            internal bool Text;
            internal bool Curve;
            internal bool Group;

            /// <summary>
            /// True when at least one criterion is set.
            /// </summary>
            internal bool Any => Width || Height || OutlineWidth || OutlineColor || FillColor
                || Type || Rotation || FillType || Text || Curve || Group;
        }

        private sealed class VariantRecipe
        {
            public int[] Channels;
            public int L;
            public int A;
            public int B;
            public double DeltaE;
        }

        private sealed class ObralorShapeItem
        {
            public Corel.Interop.VGCore.Shape Shape;
            public string Text;

            /// <summary>
            /// ToString returns Text for display in list controls.
            /// </summary>
            public override string ToString() => Text;
        }
    }
}
