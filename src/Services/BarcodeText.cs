/*
 * Turns a value into the character string that a barcode font draws as bars, and names the font to
 * pair with it. Encode passes None and PlainText through unchanged, rejects empty input for the
 * other kinds and dispatches per kind. Code 128 gets start, set-switch, checksum and stop
 * characters, and Code 39 is wrapped in asterisks. EAN-13 has its check digit checked or appended
 * and its digits mapped to the font's parity letters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VallaBex.Addin
{
    // None (numaralandırma "Yok") ile PlainText (seri etiket "Düz metin") aynı
    // anlamdadır: metne ve yazı tipine dokunulmaz.
    internal enum BarcodeKind { None, PlainText, Code128, Code39, Ean13 }

    // ----------------------------------------------------------------------
    // Barkod yazı tipleri (Libre Barcode 128 / 39 / EAN13 Text) için metin
    // nesnesine yazılacak dizeyi üretir. Kodlanamayan değerde okunur bir
    // InvalidOperationException atar; çağıranlar bunu doğrulayıcı olarak kullanır.
    // ----------------------------------------------------------------------
    internal static class BarcodeText
    {
        /// <summary>
        /// Lowercase letters are not in this set, so "abc" throws instead of being uppercased.
        /// </summary>
        private const string Code39Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ -.$/+%";

        public static string Encode(BarcodeKind kind, string value)
        {
            // This comes before the emptiness test, so plain text may be null or empty.
            if (kind == BarcodeKind.None || kind == BarcodeKind.PlainText) return value;
            if (string.IsNullOrEmpty(value))
                throw new InvalidOperationException("Boş değer barkoda kodlanamaz.");
            switch (kind)
            {
                case BarcodeKind.Code128: return Code128(value);
                case BarcodeKind.Code39: return Code39(value);
                case BarcodeKind.Ean13: return Ean13(value);
                default: return value;
            }
        }

        public static string FontFor(BarcodeKind kind)
        {
            switch (kind)
            {
                case BarcodeKind.Code128: return "Libre Barcode 128";
                case BarcodeKind.Code39: return "Libre Barcode 39";
                case BarcodeKind.Ean13: return "Libre Barcode EAN13 Text";
                // None and PlainText get null, meaning the font is left unchanged.
                default: return null;
            }
        }

        // Code 128: B kümesi (yazdırılabilir ASCII), uzun rakam dizileri C
        // kümesinde ikişer ikişer. Yazı tipi eşlemesi: 0 → Â, 1-94 → değer+32,
        // 95-106 → değer+100 (Ì = Start B, Í = Start C, Î = Stop).
        private static string Code128(string value)
        {
            foreach (char c in value)
                if (c < 32 || c > 126)
                    throw new InvalidOperationException("Code 128 yalnız İngilizce harf, rakam ve işaretleri kodlayabilir; \"" + c + "\" kodlanamaz.");

            var codes = new List<int>();
            int pos = 0;
            int lead = DigitRun(value, 0);
            // The value starts in set C only if it begins with an even run of digits that is at
            // least 4 long or is the whole value. So "1234AB" starts in C, while "12AB" and the
            // odd-length "123456789" start in B.
            bool setC = lead % 2 == 0 && (lead >= 4 || lead == value.Length);
            codes.Add(setC ? 105 : 104);
            while (pos < value.Length)
            {
                int run = DigitRun(value, pos);
                if (setC)
                {
                    if (run >= 2)
                    {
                        // Two digits become one symbol value: "42" gives 42.
                        codes.Add((value[pos] - '0') * 10 + (value[pos + 1] - '0'));
                        pos += 2;
                        continue;
                    }
                    // With fewer than two digits left in set C, Code B is emitted and pos is not
                    // advanced, so the same character is handled in set B on the next pass.
                    codes.Add(100); // Code B
                    setC = false;
                }
                else if (run % 2 == 0 && (run >= 6 || (run >= 4 && pos + run == value.Length)))
                {
                    // A switch to C inside the value needs an even run of 6 or more, or of 4 or
                    // more reaching the end. An odd run of 7 spends one digit in B, and the
                    // remaining 6 then switch.
                    codes.Add(99); // Code C
                    setC = true;
                }
                else
                {
                    // A set B value is the ASCII code minus 32: 'A' (65) gives 33.
                    codes.Add(value[pos] - 32);
                    pos++;
                }
            }

            // The checksum is the start value plus each later value times its position, modulo
            // 103. Start 104 followed by 'A' (33) at position 1 gives 137 % 103 = 34.
            long sum = codes[0];
            for (int i = 1; i < codes.Count; i++) sum += (long)codes[i] * i;
            codes.Add((int)(sum % 103));

            var text = new StringBuilder(codes.Count + 1);
            foreach (int code in codes)
                text.Append(code == 0 ? '\u00C2' : code < 95 ? (char)(code + 32) : (char)(code + 100));
            // The stop symbol is appended directly as its character and never goes through the
            // mapping above.
            text.Append('\u00CE');
            return text.ToString();
        }

        private static int DigitRun(string value, int start)
        {
            int end = start;
            while (end < value.Length && value[end] >= '0' && value[end] <= '9') end++;
            return end - start;
        }

        private static string Code39(string value)
        {
            foreach (char c in value)
                if (Code39Chars.IndexOf(c) < 0)
                    throw new InvalidOperationException("Code 39 yalnız büyük harf (A-Z), rakam, boşluk ve - . $ / + % kodlayabilir; \"" + c + "\" kodlanamaz.");
            // The asterisks are Code 39's start/stop character; no check character is added.
            return "*" + value + "*";
        }

        // EAN-13: 12 hanede kontrol hanesi eklenir, 13 hanede doğrulanır.
        // Libre Barcode EAN13 Text eşlemesi: ilk hane düz, sol yarı L (A-J) /
        // G (K-T) kümelerinden ilk haneye göre, '*' orta ayraç, sağ yarı a-j, '+' son.
        private static readonly string[] Ean13Parity =
        {
            "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"
        };

        private static int Ean13CheckDigit(string twelveDigits)
        {
            int sum = 0;
            // Weights alternate 1 and 3 starting at the first digit. For 400638133393 the sum is
            // 89, so the check digit is (10 - 9) % 10 = 1; the outer % 10 turns a sum ending in 0
            // into check digit 0 instead of 10.
            for (int i = 0; i < 12; i++)
                sum += (twelveDigits[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (10 - sum % 10) % 10;
        }

        private static string Ean13(string value)
        {
            foreach (char c in value)
                if (c < '0' || c > '9')
                    throw new InvalidOperationException("EAN-13 yalnız rakam kodlayabilir; \"" + value + "\" geçersiz.");
            if (value.Length != 12 && value.Length != 13)
                throw new InvalidOperationException("EAN-13 için 12 ya da 13 haneli değer gerekir; \"" + value + "\" " + value.Length + " haneli.");
            int check = Ean13CheckDigit(value);
            // A 13-digit value must already carry the correct check digit, while a 12-digit one
            // has it appended just below.
            if (value.Length == 13 && value[12] - '0' != check)
                throw new InvalidOperationException("EAN-13 kontrol hanesi hatalı: \"" + value + "\" için son hane " + check + " olmalıdır.");
            string digits = value.Substring(0, 12) + check.ToString(CultureInfo.InvariantCulture);

            var text = new StringBuilder(15);
            text.Append(digits[0]);
            // The first digit is not drawn as bars; it picks which of the six left digits use L or
            // G letters. A first digit of 4 gives LGLLGG.
            string parity = Ean13Parity[digits[0] - '0'];
            for (int i = 1; i <= 6; i++)
                text.Append((char)((parity[i - 1] == 'L' ? 'A' : 'K') + (digits[i] - '0')));
            text.Append('*');
            for (int i = 7; i <= 12; i++)
                text.Append((char)('a' + (digits[i] - '0')));
            text.Append('+');
            return text.ToString();
        }
    }
}
