/*
 * Tests the keypad calculator and the formula engine by feeding them input and comparing the
 * results or error messages. Keypad tests send key names one at a time through Process under a
 * chosen thread culture, then read Display and Expression. Formula tests call the static Execute
 * with a template, a case-insensitive value table and a prompt callback that answers inputbox
 * questions. Tests that depend on decimal separators set the current thread's culture and restore
 * it in finally, so culture does not leak into other tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class CalculatorTests
    {
        /// <summary>
        /// Sets the culture before the engine is created and before any key is processed, and
        /// restores it in finally even if Process throws; an empty culture name gives the invariant
        /// culture.
        /// </summary>
        private static CalculatorEngine Press(string culture, params string[] keys)
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                var calculator = new CalculatorEngine();
                foreach (string key in keys) calculator.Process(key);
                return calculator;
            }
            finally { Thread.CurrentThread.CurrentCulture = saved; }
        }

        [Fact]
        public void Keypad_EvaluatesLeftToRightInTheCurrentCulture()
        {
            // tr-TR uses a comma as the decimal separator, so the "Decimal" key makes 1,5 in the
            // expression text; 1.5 × 2 = 3.
            var calculator = Press("tr-TR", "1", "Decimal", "5", "*", "2", "=");
            Assert.Equal("3", calculator.Display);
            Assert.Equal("1,5 × 2 =", calculator.Expression);

            // Keys are evaluated left to right without precedence: 2 + 3 gives 5, then × 4 gives
            // 20, not the 14 that precedence would give.
            calculator = Press("", "2", "+", "3", "*", "4", "=");
            Assert.Equal("20", calculator.Display);
        }

        [Fact]
        public void Keypad_PercentAndDivisionByZero()
        {
            // "10 %" after "200 +" is read as 10 % of 200, which is 20, so = shows 220.
            var calculator = Press("", "2", "0", "0", "+", "1", "0", "%", "=");
            Assert.Equal("220", calculator.Display);
            // Dividing by zero leaves the text "Hata" on the display instead of throwing.
            Assert.Equal("Hata", Press("", "5", "/", "0", "=").Display);
        }

        [Fact]
        public void Keypad_EqualsWithNothingPendingLeavesNoExpressionToLogAgain()
        {
            // After "2 + 3 =", typing 7 and pressing = with no operator pending shows 7 and clears
            // Expression, so there is nothing left to write to the history again.
            var calculator = Press("", "2", "+", "3", "=", "7", "=");
            Assert.Equal("7", calculator.Display);
            Assert.Equal(string.Empty, calculator.Expression);
        }

        [Fact]
        public void HistoryResult_IgnoresTheTimeAndErrorLines()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // The invariant culture makes "34.5" parse with a point.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // A line ending in "Hata" has no result, and the "14:05" time prefix is never
                // taken as the value. The value read is 3450, the figure after "=", not an
                // operand.
                Assert.False(CalculatorEngine.TryParseHistoryResult("14:05   Hata", out _));
                Assert.True(CalculatorEngine.TryParseHistoryResult("14:05   100 USD × 34.5 = 3450 TL", out decimal value));
                Assert.Equal(3450m, value);
            }
            finally { Thread.CurrentThread.CurrentCulture = saved; }
        }

        /// <summary>
        /// Keys are compared ignoring case, so "{seciliObjeAlan_mm2}" in a formula finds
        /// "seciliobjealan_mm2".
        /// </summary>
        private static readonly Dictionary<string, decimal> Values = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["giris"] = 3m,
            ["seciliobjealan_mm2"] = 250m,
        };

        [Fact]
        public void Function_TemplateAsksForNumbersThroughThePrompt()
        {
            var asked = new List<string>();
            // Trace: adet = 3 from {giris}; "1000,5" parses as 1000.5, so en_mm / 1000 = 1.0005;
            // boy_mm / 1000 = 0.5; 3 × 1.0005 × 0.5 = 1.50075. The prompt is asked in line order.
            decimal result = CalculatorFunctionEngine.Execute(
                "adet = {giris}\nen_mm = inputbox(\"En (mm)\", true)\nboy_mm = inputbox(\"Boy (mm)\", true)\n{sonuc} = adet * (en_mm / 1000) * (boy_mm / 1000)",
                Values, (title, numeric) => { asked.Add(title); return title == "En (mm)" ? "1000,5" : "500"; });

            Assert.Equal(1.50075m, result);
            Assert.Equal(new[] { "En (mm)", "Boy (mm)" }, asked);
        }

        [Fact]
        public void Function_OperatorsPrecedenceAndMathFunctions()
        {
            // The "#" line is skipped. ^ binds tighter than *: 4 ^ 2 = 16, 3 × 16 = 48, 2 + 48 =
            // 50, 10 % 4 = 2, 50 − 2 = 48.
            Assert.Equal(48m, CalculatorFunctionEngine.Execute("# açıklama\n{sonuc} = 2 + 3 * 4 ^ 2 - (10 % 4)", Values, null));
            // 3 × (250 / 100) = 7.5.
            Assert.Equal(7.5m, CalculatorFunctionEngine.Execute("{sonuc} = {giris} * ({seciliObjeAlan_mm2} / 100)", Values, null));
            // 1.414 + max(1, 2) = 2 + 1 + 8 + ceil 2 + floor 1 gives 15.414.
            Assert.Equal(15.414m, CalculatorFunctionEngine.Execute("{sonuc} = round(sqrt(2), 3) + max(1, min(4, 2)) + abs(-1) + pow(2, 3) + ceil(1.2) + floor(1.8)", Values, null));
        }

        [Fact]
        public void Function_CancelledPromptStopsTheRun()
        {
            // A prompt that returns null ends the run with OperationCanceledException rather than
            // a formula error.
            Assert.Throws<OperationCanceledException>(() =>
                CalculatorFunctionEngine.Execute("x = inputbox(\"Adet\", true)\n{sonuc} = x", Values, (title, numeric) => null));
        }

        [Theory]
        [InlineData("{sonuc} = 2 x 3", "Satır 1: Beklenmeyen 'x 3'.")]
        [InlineData("a = 1", "Formülde \"{sonuc} = …\" satırı yok.")]
        [InlineData("{sonuc} = bilinmeyen + 1", "Satır 1: Bilinmeyen ad: bilinmeyen")]
        [InlineData("{sonuc} = 1 / 0", "Satır 1: Sıfıra bölünemez.")]
        [InlineData("ad = inputbox(\"Ad\", false)\n{sonuc} = ad + 1", "Satır 2: Metin ve mantıksal değerler hesapta kullanılamaz.")]
        [InlineData("{sonuc} = 1\n{sonuc} = 2", "Satır 2: {sonuc} satırı bir kez olmalıdır.")]
        public void Function_RefusesBadFormulasWithAReadableError(string formula, string message)
        {
            var error = Assert.Throws<InvalidOperationException>(() => CalculatorFunctionEngine.Execute(formula, Values, (title, numeric) => "metin"));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void InputNumber_AcceptsCommaOrDotWithSignAndSpaces()
        {
            // Surrounding spaces and a sign are accepted, and a comma is the decimal mark (−2.25).
            // When a point and a comma both appear, the point is read as grouping, so "1.234,5" is
            // 1234.5.
            Assert.True(CalculatorFunctionEngine.TryParseInputNumber(" -2,25 ", out decimal comma));
            Assert.True(CalculatorFunctionEngine.TryParseInputNumber("1.234,5", out decimal grouped));
            Assert.False(CalculatorFunctionEngine.TryParseInputNumber("abc", out _));
            Assert.Equal(-2.25m, comma);
            Assert.Equal(1234.5m, grouped);
        }
    }
}
