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
        private decimal _accumulator;
        private string _pendingOperator;
        private bool _startNewEntry = true;
        private string _display = "0";

        public string Display => _display;
        public string Expression { get; private set; } = string.Empty;
        public decimal Value => GetValue();

        public void SetValue(decimal value)
        {
            _display = Format(value);
            _startNewEntry = true;
        }

        public static bool TryParseHistoryResult(string entry, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(entry)) return false;
            int separatorIndex = entry.LastIndexOf('=');
            string source = separatorIndex >= 0 ? entry.Substring(separatorIndex + 1) : entry;
            var matches = System.Text.RegularExpressions.Regex.Matches(source, @"[-+−]?\d[\d.,]*");
            if (matches.Count == 0) return false;
            string display = (separatorIndex >= 0 ? matches[0] : matches[matches.Count - 1]).Value.Replace('−', '-').TrimEnd('.', ',');
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            if (decimal.TryParse(display, System.Globalization.NumberStyles.Number, culture, out value)) return true;
            return decimal.TryParse(display, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        public void SetConvertedValue(decimal value, string expression)
        {
            _display = Format(value);
            Expression = expression ?? string.Empty;
            _startNewEntry = true;
        }

        public void ApplyFactor(decimal factor, string description)
        {
            decimal value = GetValue();
            _display = Format(value * factor);
            Expression = Format(value) + " " + description + " =";
            _startNewEntry = true;
        }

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
            if (_display == "Hata" || _startNewEntry) { _display = digit; _startNewEntry = false; return; }
            if (_display == "0") { _display = digit; return; }
            if (_display.Length < 18) _display += digit;
        }

        private void EnterDecimal()
        {
            string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (_display == "Hata" || _startNewEntry) { _display = "0" + separator; _startNewEntry = false; return; }
            if (!_display.Contains(separator)) _display += separator;
        }

        private void SetOperator(string operation)
        {
            decimal right = GetValue();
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
            if (_pendingOperator == null) return;
            decimal right = GetValue();
            string expression = Format(_accumulator) + " " + Symbol(_pendingOperator) + " " + Format(right) + " =";
            if (!TryApply(right)) return;
            Expression = expression;
            _pendingOperator = null;
            _startNewEntry = true;
        }

        private bool TryApply(decimal right)
        {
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
            decimal result = _pendingOperator == "+" || _pendingOperator == "-" ? _accumulator * value / 100 : value / 100;
            _display = Format(result);
            _startNewEntry = true;
        }

        private void Negate() { if (_display != "0" && _display != "Hata") _display = Format(-GetValue()); }
        private void Backspace()
        {
            if (_startNewEntry || _display == "Hata") return;
            _display = _display.Length > 1 ? _display.Substring(0, _display.Length - 1) : "0";
            if (_display == "-") _display = "0";
        }
        private void ClearEntry() { _display = "0"; _startNewEntry = true; }
        private void ClearAll() { _accumulator = 0; _pendingOperator = null; _display = "0"; Expression = string.Empty; _startNewEntry = true; }

        private decimal GetValue()
        {
            decimal value;
            return decimal.TryParse(_display, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value) ? value : 0;
        }

        private static string Format(decimal value)
        {
            return Math.Round(value, 10, MidpointRounding.AwayFromZero)
                .ToString("0.##########", System.Globalization.CultureInfo.CurrentCulture);
        }

        private static string Symbol(string operation)
        {
            if (operation == "*") return "×";
            if (operation == "/") return "÷";
            if (operation == "-") return "−";
            return operation;
        }
    }

    internal sealed class CalculatorFunctionButton : Button
    {
        private readonly System.Windows.Threading.DispatcherTimer clickTimer;
        private readonly System.Windows.Threading.DispatcherTimer holdTimer;
        private readonly Action edit;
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
            holdTimer.Tick += delegate { CancelPress(); clickTimer.Stop(); delete(); };
            Unloaded += delegate { CancelPress(); clickTimer.Stop(); };
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            if (e.Handled) return;
            e.Handled = true;
            clickTimer.Stop();
            CancelPress();
            if (e.ClickCount == 2)
                Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded) edit(); }), System.Windows.Threading.DispatcherPriority.Normal);
            else
            {
                pressed = true;
                IsPressed = true;
                if (!CaptureMouse()) { CancelPress(); return; }
                holdTimer.Start();
            }
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            e.Handled = true;
            bool shouldClick = pressed && IsMouseOver;
            CancelPress();
            if (shouldClick) QueueClick();
        }

        protected override void OnClick() { QueueClick(); }
        private void QueueClick() { clickTimer.Stop(); clickTimer.Start(); }
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); CancelPress(); }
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
        public LenientValues() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}
