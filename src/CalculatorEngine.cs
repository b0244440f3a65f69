/*
 * Three parts work together here. A desk-calculator state machine turns key names into a display
 * string, an accumulator and a pending operator. A line-based formula evaluator runs assignments
 * against a shared case-insensitive variable table and returns the single sonuc value, asking a
 * prompt delegate when inputbox() appears. A WPF dialog and a button subclass handle the
 * interaction side: the button tells a delayed single click, a double-click and a 900 ms hold
 * apart. The dialog and the evaluator read numbers through the same TryParseInputNumber rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using Microsoft.Win32;

namespace VallaBex.Addin
{
    public partial class ControlUI : UserControl
    {
        private enum FontReportAction
        {
            Continue,
            Retry,
            Cancel
        }

        private struct ShapeComplexityStats
        {
            public int LeafCount;
            public bool HasLens;
        }
    }

    internal sealed class CalculatorEngine
    {
        /// <summary>
        /// Left operand and running result of chained operations; it is only read when an operator
        /// is pending or a percentage is taken.
        /// </summary>
        private decimal _accumulator;
        /// <summary>
        /// One of "+", "-", "*", "/", or null when no operation is waiting for its right operand.
        /// </summary>
        private string _pendingOperator;
        /// <summary>
        /// When true, the next digit or decimal key replaces the display instead of appending to
        /// it. It is set after every result so that typing starts a fresh operand.
        /// </summary>
        private bool _startNewEntry = true;
        /// <summary>
        /// Both the shown text and the source of the current operand, which GetValue parses back.
        /// The text "Hata" marks the error state.
        /// </summary>
        private string _display = "0";

        public string Display => _display;
        public string Expression { get; private set; } = string.Empty;
        public decimal Value => GetValue();

        /// <summary>
        /// Loads a value as a finished result but keeps any pending operator and the accumulator,
        /// so the value can serve as the right operand.
        /// </summary>
        public void SetValue(decimal value)
        {
            _display = Format(value);
            _startNewEntry = true;
        }

        /// <summary>
        /// Strips a leading "h:mm " stamp and keeps the text after the last '='. With an '=' it
        /// takes the first number there; without one it takes the last number in the entry.
        /// Example: "09:15 12 + 3 = 15" gives 15, and "5 × 2" gives 2. Unicode minus becomes '-'
        /// and trailing separators are dropped. The current culture is tried first, then the
        /// invariant culture.
        /// </summary>
        public static bool TryParseHistoryResult(string entry, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(entry)) return false;
            entry = System.Text.RegularExpressions.Regex.Replace(entry, @"^\s*\d{1,2}:\d{2}\s+", string.Empty);
            int separatorIndex = entry.LastIndexOf('=');
            string source = separatorIndex >= 0 ? entry.Substring(separatorIndex + 1) : entry;
            var matches = System.Text.RegularExpressions.Regex.Matches(source, @"[-+−]?\d[\d.,]*");
            if (matches.Count == 0) return false;
            string display = (separatorIndex >= 0 ? matches[0] : matches[matches.Count - 1]).Value.Replace('−', '-').TrimEnd('.', ',');
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            if (decimal.TryParse(display, System.Globalization.NumberStyles.Number, culture, out value)) return true;
            return decimal.TryParse(display, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A null expression is stored as empty so Expression never becomes null.
        /// </summary>
        public void SetConvertedValue(decimal value, string expression)
        {
            _display = Format(value);
            Expression = expression ?? string.Empty;
            _startNewEntry = true;
        }

        /// <summary>
        /// Scales the current operand without touching the accumulator or the pending operator.
        /// Example: display 10 and factor 2.54 give display 25.4 and Expression "10 " + description
        /// + " =". Unlike TryApply there is no catch here, so a decimal overflow reaches the
        /// caller.
        /// </summary>
        public void ApplyFactor(decimal factor, string description)
        {
            decimal value = GetValue();
            _display = Format(value * factor);
            Expression = Format(value) + " " + description + " =";
            _startNewEntry = true;
        }

        /// <summary>
        /// Dispatches on key names; unknown keys do nothing. key must not be null, because its
        /// Length is read first.
        /// </summary>
        public void Process(string key)
        {
            if (key.Length == 1 && char.IsDigit(key[0])) EnterDigit(key);
            else if (key == "Decimal") EnterDecimal();
            else if (key == "*" || key == "+" || key == "-" || key == "/") SetOperator(key);
            else if (key == "=") Calculate();
            else if (key == "%") Percentage();
            else if (key == "Negate") Negate();
            else if (key == "Backspace") Backspace();
            else if (key == "CE") ClearEntry();
            else if (key == "C") ClearAll();
        }

        private void EnterDigit(string digit)
        {
            // After a result or an error the digit starts a new entry, and a lone "0" is replaced
            // rather than extended. Input stops growing at 18 characters, counting sign and
            // separator.
            if (_display == "Hata" || _startNewEntry) { _display = digit; _startNewEntry = false; return; }
            if (_display == "0") { _display = digit; return; }
            if (_display.Length < 18) _display += digit;
        }

        private void EnterDecimal()
        {
            // Uses the current culture's separator so that GetValue and Format, which use the same
            // culture, can read the text back.
            string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (_display == "Hata" || _startNewEntry) { _display = "0" + separator; _startNewEntry = false; return; }
            // A second separator is ignored.
            if (!_display.Contains(separator)) _display += separator;
        }

        /// <summary>
        /// Operators are applied strictly left to right, with no precedence. Example: 2 + 3 *
        /// applies the pending "+" once 3 has been typed, so the accumulator and display become 5
        /// and Expression reads "5 ×".
        /// </summary>
        private void SetOperator(string operation)
        {
            decimal right = GetValue();
            // If an operator is pressed twice without a new operand, only the operator is
            // replaced. If TryApply fails, the error state it set is kept.
            if (_pendingOperator != null && !_startNewEntry)
            {
                if (!TryApply(right)) return;
            }
            else if (_pendingOperator == null) _accumulator = right;
            _pendingOperator = operation;
            Expression = Format(_accumulator) + " " + Symbol(operation);
            _startNewEntry = true;
        }

        private void Calculate()
        {
            // With nothing pending, "=" only clears the expression, so pressing "=" again does not
            // repeat the last operation.
            if (_pendingOperator == null) { Expression = string.Empty; return; }
            decimal right = GetValue();
            // Built before TryApply because TryApply overwrites the accumulator. Example: 8 ÷ 2
            // gives "8 ÷ 2 =" and display 4. Pressing "=" straight after "5 +" uses the display 5
            // as right operand and gives 10.
            string expression = Format(_accumulator) + " " + Symbol(_pendingOperator) + " " + Format(right) + " =";
            if (!TryApply(right)) return;
            Expression = expression;
            _pendingOperator = null;
            _startNewEntry = true;
        }

        private bool TryApply(decimal right)
        {
            // Any exception, such as a decimal overflow in "*" or the explicit division by zero,
            // leads to the catch. The catch clears the pending operation and shows "Hata" but
            // leaves the accumulator as it was.
            try
            {
                if (_pendingOperator == "+") _accumulator += right;
                else if (_pendingOperator == "-") _accumulator -= right;
                else if (_pendingOperator == "*") _accumulator *= right;
                else if (_pendingOperator == "/")
                {
                    if (right == 0) throw new DivideByZeroException();
                    _accumulator /= right;
                }
                _display = Format(_accumulator);
                return true;
            }
            catch
            {
                _display = "Hata";
                Expression = string.Empty;
                _pendingOperator = null;
                _startNewEntry = true;
                return false;
            }
        }

        private void Percentage()
        {
            decimal value = GetValue();
            // With "+" or "-" pending, the percentage is taken of the accumulator: 200 + 10 %
            // shows 20, which then becomes the right operand. Otherwise the value is simply
            // divided by 100, so 50 % gives 0.5.
            decimal result = _pendingOperator == "+" || _pendingOperator == "-" ? _accumulator * value / 100 : value / 100;
            _display = Format(result);
            _startNewEntry = true;
        }

        /// <summary>
        /// Reformatting drops a trailing separator, so "5," negates to "-5".
        /// </summary>
        private void Negate() { if (_display != "0" && _display != "Hata") _display = Format(-GetValue()); }
        private void Backspace()
        {
            // A result or an error text is not edited. A single remaining character, or a leftover
            // "-" (as in "-7" → "-"), falls back to "0".
            if (_startNewEntry || _display == "Hata") return;
            _display = _display.Length > 1 ? _display.Substring(0, _display.Length - 1) : "0";
            if (_display == "-") _display = "0";
        }
        /// <summary>
        /// Keeps the accumulator and the pending operator, so only the right operand is retyped.
        /// </summary>
        private void ClearEntry() { _display = "0"; _startNewEntry = true; }
        private void ClearAll() { _accumulator = 0; _pendingOperator = null; _display = "0"; Expression = string.Empty; _startNewEntry = true; }

        private decimal GetValue()
        {
            decimal value;
            // The error text, or any unparsable text, reads as 0. An entry such as "0," parses as
            // 0.
            return decimal.TryParse(_display, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value) ? value : 0;
        }

        private static string Format(decimal value)
        {
            // Rounds to ten places, with midpoints going away from zero, and the pattern drops
            // trailing zeros. Example: 1/3 shows 0.3333333333 and 2.50 shows 2.5, using the
            // current culture's separator.
            return Math.Round(value, 10, MidpointRounding.AwayFromZero)
                .ToString("0.##########", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Display glyphs only. TryParseHistoryResult maps the Unicode minus back to '-'.
        /// </summary>
        private static string Symbol(string operation)
        {
            if (operation == "*") return "×";
            if (operation == "/") return "÷";
            if (operation == "-") return "−";
            return operation;
        }
    }

    // Hesap makinesi fonksiyonlarının formül dili: satır satır "ad = ifade", "# açıklama",
    // tam bir kez "{sonuc} = ifade". {ad} ve ad değişken tablosundan okunur.
    internal static class CalculatorFunctionEngine
    {
        /// <summary>
        /// Spaces are removed and the last ',' or '.' is taken as the decimal point; every earlier
        /// one counts as a group mark and is dropped. Example: "1.234,5" gives 1234.5, and "1,234"
        /// gives 1.234. Only a sign and a point are then allowed, so exponents fail.
        /// </summary>
        public static bool TryParseInputNumber(string text, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string number = text.Replace(" ", string.Empty).Trim();
            int separator = Math.Max(number.LastIndexOf(','), number.LastIndexOf('.'));
            if (separator >= 0)
                number = number.Substring(0, separator).Replace(",", string.Empty).Replace(".", string.Empty) + "." + number.Substring(separator + 1);
            return decimal.TryParse(number, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Each non-blank line that is not a comment gets its own Parser over one shared table.
        /// Later lines therefore see earlier assignments, including sonuc. The caller's dictionary
        /// is only read. Values are decimals, strings or bools.
        /// </summary>
        public static decimal Execute(string formula, Dictionary<string, decimal> values, Func<string, bool, string> prompt)
        {
            var variables = new LenientValues();
            foreach (KeyValuePair<string, decimal> pair in values ?? new Dictionary<string, decimal>()) variables[pair.Key] = pair.Value;
            decimal? result = null;
            string[] lines = (formula ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try
                {
                    var parser = new Parser(line, variables, prompt);
                    string target = parser.ReadTarget();
                    object value = parser.ReadExpression();
                    parser.ExpectEnd();
                    // The target may be written with or without braces, and the name is compared
                    // case-insensitively. Its value must be a number.
                    if (string.Equals(target, "sonuc", StringComparison.OrdinalIgnoreCase))
                    {
                        if (result.HasValue) throw new InvalidOperationException("{sonuc} satırı bir kez olmalıdır.");
                        result = Parser.Number(value, "{sonuc}");
                    }
                    variables[target] = value;
                }
                catch (InvalidOperationException ex)
                {
                    throw new InvalidOperationException("Satır " + (i + 1) + ": " + ex.Message, ex);
                }
                catch (Exception ex) when (ex is DivideByZeroException || ex is OverflowException)
                {
                    throw new InvalidOperationException("Satır " + (i + 1) + ": " + (ex is DivideByZeroException ? "Sıfıra bölünemez." : "Sayı çok büyük."), ex);
                }
            }
            if (!result.HasValue) throw new InvalidOperationException("Formülde \"{sonuc} = …\" satırı yok.");
            return result.Value;
        }

        /// <summary>
        /// A recursive-descent parser over one line, with a single moving position. "+" and "-"
        /// bind loosest, then "*", "/" and "%", then unary signs and "^".
        /// </summary>
        private sealed class Parser
        {
            private readonly string text;
            private readonly LenientValues variables;
            private readonly Func<string, bool, string> prompt;
            private int position;

            public Parser(string text, LenientValues variables, Func<string, bool, string> prompt)
            {
                this.text = text;
                this.variables = variables;
                this.prompt = prompt;
            }

            /// <summary>
            /// Accepts "{ad} =" and "ad =". A name may not start with a digit.
            /// </summary>
            public string ReadTarget()
            {
                SkipSpaces();
                bool braced = TryRead('{');
                string name = ReadName();
                if (name == null || (braced && !TryRead('}'))) throw new InvalidOperationException("Satır \"ad = ifade\" biçiminde olmalıdır.");
                if (!TryRead('=')) throw new InvalidOperationException("'" + name + "' sonrasında '=' bekleniyor.");
                return name;
            }

            /// <summary>
            /// Left-associative: 10 - 3 - 2 is 5. A string or bool survives only when no operator
            /// touches it, so ad = "metin" stores text.
            /// </summary>
            public object ReadExpression()
            {
                object left = ReadTerm();
                while (true)
                {
                    if (TryRead('+')) left = Number(left) + Number(ReadTerm());
                    else if (TryRead('-')) left = Number(left) - Number(ReadTerm());
                    else return left;
                }
            }

            /// <summary>
            /// Rejects leftover text, as in "x = 1 2".
            /// </summary>
            public void ExpectEnd()
            {
                SkipSpaces();
                if (position < text.Length) throw new InvalidOperationException("Beklenmeyen '" + text.Substring(position) + "'.");
            }

            /// <summary>
            /// "%" is the decimal remainder, whose sign follows the dividend: -7 % 3 is -1.
            /// Division by zero raises DivideByZeroException, which Execute reports.
            /// </summary>
            private object ReadTerm()
            {
                object left = ReadUnary();
                while (true)
                {
                    if (TryRead('*')) left = Number(left) * Number(ReadUnary());
                    else if (TryRead('/')) left = Number(left) / Number(ReadUnary());
                    else if (TryRead('%')) left = Number(left) % Number(ReadUnary());
                    else return left;
                }
            }

            /// <summary>
            /// The sign is applied after "^", so -2^2 is -4. The exponent is read through
            /// ReadUnary, so "^" groups to the right and accepts a sign: 2^3^2 is 512 and 2^-1 is
            /// 0.5.
            /// </summary>
            private object ReadUnary()
            {
                if (TryRead('-')) return -Number(ReadUnary());
                if (TryRead('+')) return Number(ReadUnary());
                object value = ReadPrimary();
                if (TryRead('^')) return Power(Number(value), Number(ReadUnary()));
                return value;
            }

            private object ReadPrimary()
            {
                SkipSpaces();
                if (TryRead('('))
                {
                    object inner = ReadExpression();
                    Expect(')');
                    return inner;
                }
                // There is no escape character; the literal ends at the next quote.
                if (TryRead('"'))
                {
                    int end = text.IndexOf('"', position);
                    if (end < 0) throw new InvalidOperationException("Kapanmamış tırnak.");
                    string literal = text.Substring(position, end - position);
                    position = end + 1;
                    return literal;
                }
                if (TryRead('{'))
                {
                    string placeholder = ReadName();
                    if (placeholder == null || !TryRead('}')) throw new InvalidOperationException("{…} içinde bir ad bekleniyor.");
                    return Lookup(placeholder);
                }
                // Literals use '.' only, so ".5" is accepted and "1.2.3" fails to parse.
                if (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'))
                {
                    int start = position;
                    while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.')) position++;
                    if (!decimal.TryParse(text.Substring(start, position - start), System.Globalization.NumberStyles.AllowDecimalPoint,
                        System.Globalization.CultureInfo.InvariantCulture, out decimal number))
                        throw new InvalidOperationException("Geçersiz sayı: " + text.Substring(start, position - start));
                    return number;
                }
                string name = ReadName();
                if (name == null) throw new InvalidOperationException(position < text.Length ? "Beklenmeyen '" + text[position] + "'." : "İfade eksik.");
                if (!TryRead('(')) return Lookup(name);
                var arguments = new List<object>();
                if (!TryRead(')'))
                {
                    do arguments.Add(ReadExpression()); while (TryRead(','));
                    Expect(')');
                }
                // The name is lower-cased, so ROUND() and round() are the same function.
                return Call(name.ToLowerInvariant(), arguments);
            }

            private object Call(string name, List<object> arguments)
            {
                // round, min, max, pow and inputbox take two arguments, and abs, sqrt, ceil and
                // floor take one. Every other name, true and false included, is rejected.
                int count = name == "round" || name == "min" || name == "max" || name == "pow" || name == "inputbox" ? 2 : 1;
                if (name == "true" || name == "false" || (count == 1 && name != "abs" && name != "sqrt" && name != "ceil" && name != "floor"))
                    throw new InvalidOperationException("Bilinmeyen fonksiyon: " + name + "()");
                if (arguments.Count != count) throw new InvalidOperationException(name + "() " + count + " değer alır.");
                switch (name)
                {
                    case "abs": return Math.Abs(Number(arguments[0]));
                    // Computed through double, so the result carries double precision.
                    case "sqrt": return Number(arguments[0]) < 0 ? throw new InvalidOperationException("sqrt() negatif sayı alamaz.") : (decimal)Math.Sqrt((double)Number(arguments[0]));
                    case "ceil": return Math.Ceiling(Number(arguments[0]));
                    case "floor": return Math.Floor(Number(arguments[0]));
                    // The digit count is truncated to int. Outside 0–28 Math.Round throws
                    // ArgumentOutOfRangeException, which Execute does not rewrap.
                    case "round": return Math.Round(Number(arguments[0]), (int)Number(arguments[1]), MidpointRounding.AwayFromZero);
                    case "min": return Math.Min(Number(arguments[0]), Number(arguments[1]));
                    case "max": return Math.Max(Number(arguments[0]), Number(arguments[1]));
                    case "pow": return Power(Number(arguments[0]), Number(arguments[1]));
                    default:
                        // The title must be a quoted string and the second argument the literal
                        // true or false. A null prompt or a null answer cancels the whole run.
                        // Example: inputbox("Tutar", true) with the reply "1.250,75" gives
                        // 1250.75.
                        if (!(arguments[0] is string title) || !(arguments[1] is bool numeric)) throw new InvalidOperationException("inputbox(\"Başlık\", true) biçiminde yazın.");
                        string answer = prompt?.Invoke(title, numeric);
                        if (answer == null) throw new OperationCanceledException();
                        if (!numeric) return answer;
                        if (!TryParseInputNumber(answer, out decimal number)) throw new InvalidOperationException("'" + title + "' için sayı yazın.");
                        return number;
                }
            }

            private object Lookup(string name)
            {
                // true and false are checked before the table, so they win over any variable of
                // that name.
                if (string.Equals(name, "true", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(name, "false", StringComparison.OrdinalIgnoreCase)) return false;
                if (variables.TryGetValue(name, out object value)) return value;
                throw new InvalidOperationException("Bilinmeyen ad: " + name);
            }

            /// <summary>
            /// Only decimals pass. name customises the message, so a text result for sonuc reports
            /// "{sonuc} hesapta kullanılamaz.".
            /// </summary>
            internal static decimal Number(object value, string name = null)
            {
                if (value is decimal number) return number;
                throw new InvalidOperationException((name ?? "Metin ve mantıksal değerler") + " hesapta kullanılamaz.");
            }

            private static decimal Power(decimal value, decimal exponent)
            {
                // A negative base with a fractional exponent gives NaN, and huge results give
                // infinity. Both throw OverflowException on the cast.
                return (decimal)Math.Pow((double)value, (double)exponent);
            }

            private string ReadName()
            {
                SkipSpaces();
                int start = position;
                while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_')) position++;
                // Letters, digits and '_' are allowed, with letters of any script counting through
                // char.IsLetterOrDigit. Null means no name starts here.
                return position > start && !char.IsDigit(text[start]) ? text.Substring(start, position - start) : null;
            }

            private void Expect(char character)
            {
                if (!TryRead(character)) throw new InvalidOperationException("'" + character + "' bekleniyor.");
            }

            /// <summary>
            /// Skips whitespace before every token, so spacing is free. The character is consumed
            /// only when it matches.
            /// </summary>
            private bool TryRead(char character)
            {
                SkipSpaces();
                if (position >= text.Length || text[position] != character) return false;
                position++;
                return true;
            }

            private void SkipSpaces()
            {
                while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
            }
        }
    }

    internal sealed class CalculatorInputBox : Window
    {
        private readonly TextBox input = new TextBox { Margin = new Thickness(16, 6, 16, 12), Height = 34, FontSize = 16 };
        private readonly bool numeric;

        /// <summary>
        /// Holds the raw typed text, not a parsed number. It stays null when the window closes
        /// without OK.
        /// </summary>
        public string Answer { get; private set; }

        public CalculatorInputBox(string title, bool numeric)
        {
            this.numeric = numeric;
            Title = title;
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            // IsDefault makes Enter press OK.
            Button ok = new Button { Content = "Tamam", Width = 90, Height = 32, Margin = new Thickness(0, 0, 16, 12), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, Margin = new Thickness(16, 14, 16, 0), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(input);
            panel.Children.Add(ok);
            Content = panel;
            ok.Click += (sender, e) => Accept();
            Loaded += (sender, e) => input.Focus();
        }

        private void Accept()
        {
            // In numeric mode, text the parser would reject keeps the dialog open, with the text
            // selected for retyping. Setting DialogResult closes a window opened with ShowDialog.
            if (numeric && !CalculatorFunctionEngine.TryParseInputNumber(input.Text, out _))
            {
                input.Focus();
                input.SelectAll();
                return;
            }
            Answer = input.Text;
            DialogResult = true;
        }
    }

    internal sealed class CalculatorFunctionButton : Button
    {
        /// <summary>
        /// Delays execute by the system double-click time, so a second click inside that window can
        /// become edit instead.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer clickTimer;
        /// <summary>
        /// A press held for 900 ms triggers delete instead of a click.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer holdTimer;
        private readonly Action edit;
        /// <summary>
        /// True only while a press that began on this button is still active.
        /// </summary>
        private bool pressed;

        internal CalculatorFunctionButton(Action execute, Action edit, Action delete)
        {
            this.edit = edit;
            Focusable = false;
            clickTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime)
            };
            holdTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            clickTimer.Tick += delegate { clickTimer.Stop(); execute(); };
            // The hold releases capture and also drops any queued click before delete runs.
            holdTimer.Tick += delegate { CancelPress(); clickTimer.Stop(); delete(); };
            // Stops both timers so nothing fires after the button leaves the tree.
            Unloaded += delegate { CancelPress(); clickTimer.Stop(); };
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            if (e.Handled) return;
            // Marking the preview event handled keeps ButtonBase's own press handling from
            // running, so this class drives IsPressed, capture and clicking itself.
            e.Handled = true;
            clickTimer.Stop();
            CancelPress();
            // Sequence: down starts the hold timer, up queues a click, and a second down with
            // ClickCount 2 stops that queued click and posts edit. edit runs after the event
            // finishes and only if the button is still loaded.
            if (e.ClickCount == 2)
                Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded) edit(); }), System.Windows.Threading.DispatcherPriority.Normal);
            else
            {
                pressed = true;
                IsPressed = true;
                // Without capture the up event could be missed, so the press is abandoned.
                if (!CaptureMouse()) { CancelPress(); return; }
                holdTimer.Start();
            }
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            e.Handled = true;
            // Counts as a click only if the press began here and the pointer is still over the
            // button.
            bool shouldClick = pressed && IsMouseOver;
            CancelPress();
            if (shouldClick) QueueClick();
        }

        /// <summary>
        /// Base OnClick is not called, so no Click event or Command is raised. Every click goes
        /// through the delayed execute.
        /// </summary>
        protected override void OnClick() { QueueClick(); }
        /// <summary>
        /// Restarting means repeated clicks push execution back until the pointer is quiet.
        /// </summary>
        private void QueueClick() { clickTimer.Stop(); clickTimer.Start(); }
        /// <summary>
        /// Dragging off the button cancels both the hold and the click.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); CancelPress(); }
        /// <summary>
        /// Capture is already gone here, so the state is reset without releasing it again.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); holdTimer.Stop(); pressed = false; IsPressed = false; }
        private void CancelPress()
        {
            holdTimer.Stop();
            pressed = false;
            IsPressed = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
        }
    }

    internal sealed class CalculatorFunctionDefinition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Formula { get; set; }
        public string CurrencyCode { get; set; }
    }

    internal sealed class LenientValues : Dictionary<string, object>
    {
        /// <summary>
        /// Case-insensitive keys make "Tutar" and "tutar" the same variable.
        /// </summary>
        public LenientValues() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}
