/*
 * Gives the serial label generator one index-based view of its values. These are either numbers
 * from a range, zero-padded and wrapped in a prefix and suffix, or the non-empty cells of one
 * column of a data file. Indexes run from 0 to Count - 1, and only the list source returns whole
 * rows for placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VallaBex.Addin
{
    // ----------------------------------------------------------------------
    // Seri etiket üreticisinin (GenerateSerialSheetsAsync) değer kaynakları:
    // bir numara aralığı (SerialSpec) ya da veri dosyasının bir sütunu
    // (ListValueSource). ColumnsAt, {1} {2}… yer tutucuları için satırın tüm
    // sütunlarını verir; sütun yoksa null.
    // ----------------------------------------------------------------------
    internal interface IValueSource
    {
        long Count { get; }
        string ValueAt(long index);
        string[] ColumnsAt(long index);
    }

    internal sealed class SerialSpec : IValueSource
    {
        public string First { get; set; }
        public long Start { get; set; }
        public long End { get; set; }
        public int Digits { get; set; }
        public string Last { get; set; }

        /// <summary>
        /// The range is inclusive: Start 1 and End 100 give 100. If End is below Start, the count
        /// is zero or negative.
        /// </summary>
        public long Count => End - Start + 1;

        public string ValueAt(long index)
        {
            // Start 7, index 3, Digits 4 and First "A-" give "A-0010"; a number longer than Digits
            // is not cut.
            return First + (Start + index).ToString(new string('0', Digits), CultureInfo.InvariantCulture) + Last;
        }

        public string[] ColumnsAt(long index) => null;

        // "Seri biçimi (0000)" alanındaki hane sayısı: "0000" → 4, "000000" → 6.
        public static int DigitsFromFormat(string format)
        {
            // Digits and '#' are counted anywhere in the text, so "SN-0000" gives 4; a null or
            // empty format gives 1.
            int digits = 0;
            foreach (char c in format ?? "")
                if (char.IsDigit(c) || c == '#') digits++;
            return Math.Max(1, digits);
        }
    }

    internal sealed class ListValueSource : IValueSource
    {
        private readonly List<string> _values = new List<string>();
        private readonly List<string[]> _rows = new List<string[]>();

        // Seçilen sütunun kırpılmış, boş olmayan hücreleri, satır sırasıyla, en çok maxCount tane.
        public ListValueSource(IEnumerable<string[]> rows, int column, int maxCount)
        {
            foreach (var row in rows)
            {
                // maxCount limits the values accepted, not the rows read; blank or short rows do
                // not count toward it.
                if (_values.Count >= maxCount) break;
                if (row == null || column < 0 || column >= row.Length) continue;
                string value = (row[column] ?? "").Trim();
                if (value.Length == 0) continue;
                _values.Add(value);
                // Rows are stored in step with values, so ColumnsAt(i) returns the row that
                // produced ValueAt(i).
                _rows.Add(row);
            }
        }

        public long Count => _values.Count;

        /// <summary>
        /// checked makes an index beyond the int range throw OverflowException instead of wrapping
        /// around.
        /// </summary>
        public string ValueAt(long index) => _values[checked((int)index)];

        public string[] ColumnsAt(long index) => _rows[checked((int)index)];
    }
}
