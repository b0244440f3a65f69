/*
 * Holds small rules for building files and filling form choices from a product card: millimetre
 * rounding, file names built from customer, product and code words, and picking indexes in tax and
 * option lists. Each method is static and independent, so they can be called in any order. The two
 * index pickers return -1 when nothing matches, and DimensionValue returns null for rows it does
 * not recognise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace VallaBex.Addin
{
    /// <summary>
    /// Ürün kartından dosya üretmek için küçük, test edilebilir kurallar.
    /// </summary>
    internal static class DesignProductDefaults
    {
        internal static decimal RoundMm(double value)
        {
            // Rejects NaN, infinity and non-positive sizes before the decimal cast, which would
            // otherwise throw OverflowException for NaN or infinity.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) throw new InvalidOperationException("CutContour ölçüsü geçersiz.");
            var rounded = Math.Round((decimal)value, 0, MidpointRounding.AwayFromZero);
            // A positive value below 0.5, such as 0.4, rounds to 0 and is rejected here, while 0.5
            // rounds away from zero to 1.
            if (rounded <= 0) throw new InvalidOperationException("CutContour ölçüsü yuvarlandığında en az 1 mm olmalıdır.");
            return rounded;
        }

        internal static string FirstWord(string text)
        {
            var separators = new[] { ' ', '\t', '\r', '\n', '_', '-', ',', '.', '/', '\\', '(', ')', ':', ';' };
            // Returns the first token that holds a letter or digit, so "-- Kırmızı Kalem" yields
            // "Kırmızı", and null or empty text yields an empty string.
            foreach (var part in (text ?? string.Empty).Split(separators, StringSplitOptions.RemoveEmptyEntries))
                if (part.Any(char.IsLetterOrDigit)) return part;
            return string.Empty;
        }

        /// <summary>
        /// Empty parts are dropped so a missing field leaves no blank segment, and the product code
        /// is only trimmed, not split.
        /// </summary>
        internal static List<string> PrintFileNameParts(string customerName, string productName, string productCode) =>
            new[] { FirstWord(customerName), FirstWord(productName), (productCode ?? string.Empty).Trim() }.Where(p => p.Length > 0).ToList();

        /// <summary>Ürünle gönderilen .cdr dosyasının adı: "Parfum_Etiketi_100_mm_x_20_mm_ebatında.cdr".</summary>
        internal static string BuildDesignProductFileName(string safeName, double widthMm, double heightMm)
        {
            // Whitespace runs become single underscores, and sizes are printed with no decimals,
            // so a width of 99.6 appears as 100.
            string name = Regex.Replace((safeName ?? string.Empty).Trim(), @"\s+", "_");
            if (name.Length == 0) name = "tasarim";
            return name + "_" + widthMm.ToString("0", CultureInfo.InvariantCulture) + "_mm_x_"
                + heightMm.ToString("0", CultureInfo.InvariantCulture) + "_mm_ebatında.cdr";
        }

        /// <summary>KDV seçenekleri arasında 20 oranını içeren ilk seçeneği tercih eder.</summary>
        internal static int PreferredTaxIndex(IList<string> taxNames)
        {
            for (int i = 0; i < taxNames.Count; i++)
                if (Regex.IsMatch(taxNames[i] ?? string.Empty, @"(^|[^0-9])20([^0-9]|$)")) return i;
            return -1;
        }

        /// <summary>Folyo özelliğinde opak PVC seçeneğini tercih eder.</summary>
        internal static int PreferredOptionIndex(string attributeName, IList<string> optionNames)
        {
            var culture = new CultureInfo("tr-TR");
            if (!(attributeName ?? string.Empty).ToLower(culture).Contains("folyo")) return -1;
            for (int i = 0; i < optionNames.Count; i++)
            {
                string option = (optionNames[i] ?? string.Empty).ToLower(culture);
                // Both words must appear in the same option in any order, and the first such
                // option wins.
                if (option.Contains("pvc") && option.Contains("opak")) return i;
            }
            return -1;
        }

        /// <summary>Ölçü satırı seçeneği yalnızca açık kod/isim bilgisinden türetilir.</summary>
        internal static string DimensionValue(string systemName, string name, decimal width, decimal height)
        {
            if (systemName == "SYS_DIM_WIDTH_MM") return width.ToString("0", CultureInfo.InvariantCulture);
            if (systemName == "SYS_DIM_HEIGHT_MM") return height.ToString("0", CultureInfo.InvariantCulture);
            if (systemName == "SYS_DIM_PIECE_COUNT") return "1";
            // A non-empty system code that is not one of the three above returns null without
            // looking at the display name.
            if (!string.IsNullOrWhiteSpace(systemName)) return null;
            // Spaces are removed so "En (mm)" normalizes to "en(mm)" and matches the list below.
            string normalized = (name ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "");
            if (normalized == "en" || normalized == "en(mm)" || normalized == "genişlik" || normalized == "genişlik(mm)") return width.ToString("0", CultureInfo.InvariantCulture);
            if (normalized == "boy" || normalized == "boy(mm)" || normalized == "yükseklik" || normalized == "yükseklik(mm)") return height.ToString("0", CultureInfo.InvariantCulture);
            return null;
        }
    }
}
