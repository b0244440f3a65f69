/*
 * Tests for QR and barcode font encoding, serial and list value sources, the label sheet grid and
 * the tabular file reader. QR matrices are checked for shape and finder patterns, then decoded
 * back with ZXing's decoder. Barcode cases compare exact font strings, with checksum arithmetic in
 * the inline notes, and refusals are matched on their message text. The reader is fed CSV, TSV and
 * TXT files, a Windows-1254 CSV and a small hand-built XLSX, and its rows and column counts are
 * compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using VallaBex.Addin;
using Xunit;

namespace VallaBex.Addin.Tests
{
    public class SerialBarcodeTests
    {
        // ---- QR -------------------------------------------------------------

        [Fact]
        public void QrEncode_DecodesBackWithTheLevelAndFinderPatterns()
        {
            // The value mixes ASCII, a space and Turkish letters, so the encoder must carry
            // characters outside Latin-1 and still decode to the same text.
            const string value = "VB-000123 Şişli çığ";

            bool[,] matrix = QrEncoder.Encode(value, QrEcc.Q);

            int size = matrix.GetLength(0);
            Assert.Equal(size, matrix.GetLength(1));
            // QR symbols are 17 + 4 × version modules wide; version 1 is 21 and version 2 is 25.
            Assert.Equal(0, (size - 17) % 4);
            // Finder patterns (7x7, dark ring, light ring, dark 3x3) at three corners,
            // no quiet zone around them.
            foreach (var (top, left) in new[] { (0, 0), (0, size - 7), (size - 7, 0) })
                for (int r = 0; r < 7; r++)
                    for (int c = 0; c < 7; c++)
                    {
                        bool ring = r == 0 || r == 6 || c == 0 || c == 6;
                        bool core = r >= 2 && r <= 4 && c >= 2 && c <= 4;
                        Assert.Equal(ring || core, matrix[top + r, left + c]);
                    }

            // The matrix is converted to the jagged `bool[][]` that ZXing's internal
            // `Decoder.decode` reads; no quiet zone is added because the decoder works on the bare
            // modules.
            var image = Enumerable.Range(0, size).Select(r => Enumerable.Range(0, size).Select(c => matrix[r, c]).ToArray()).ToArray();
            var decoded = new ZXing.QrCode.Internal.Decoder().decode(image, null);
            Assert.Equal(value, decoded.Text);
            Assert.Equal("Q", decoded.ECLevel);
        }

        [Fact]
        public void QrEncode_ShortSerialIsVersionOneAndTooLongIsRefused()
        {
            // "0001" fits the smallest symbol at level M, so the result is 21 modules wide.
            Assert.Equal(21, QrEncoder.Encode("0001", QrEcc.M).GetLength(0));
            // 3000 characters at level H exceed the capacity of the largest QR version.
            var ex = Assert.Throws<InvalidOperationException>(() => QrEncoder.Encode(new string('x', 3000), QrEcc.H));
            Assert.Contains("çok uzun", ex.Message);
        }

        // ---- Barcode fonts --------------------------------------------------

        [Theory]
        [InlineData((int)BarcodeKind.Code128, "Wikipedia", "\u00CCWikipediax\u00CE")]     // Start B, checksum 88 → 'x'
        [InlineData((int)BarcodeKind.Code128, "123456", "\u00CD,BXL\u00CE")]              // Start C, pairs 12 34 56, checksum 44
        [InlineData((int)BarcodeKind.Code128, "AB0001234", "\u00CCAB0\u00C7\u00C2,B@\u00CE")] // B, then Code C for 000 12 34 (00 → Â)
        [InlineData((int)BarcodeKind.Code39, "AB-12", "*AB-12*")]
        [InlineData((int)BarcodeKind.Ean13, "590123412345", "5JKLCDO*bcdefh+")]          // check digit 7 added
        [InlineData((int)BarcodeKind.Ean13, "5901234123457", "5JKLCDO*bcdefh+")]
        [InlineData((int)BarcodeKind.PlainText, "ş #1", "ş #1")]
        public void BarcodeEncode_GivesTheFontString(int kind, string value, string expected)
        {
            // The check digits in the cases can be traced. For "123456", Start C is 105, and 105 +
            // 1×12 + 2×34 + 3×56 = 353, and 353 mod 103 = 44. For EAN-13 "590123412345", the odd
            // positions sum to 17 and the even ones to 22×3 = 66, so 83 gives a check digit of (10
            // − 3) mod 10 = 7. That is why both EAN inputs give the same string.
            Assert.Equal(expected, BarcodeText.Encode((BarcodeKind)kind, value));
        }

        [Theory]
        [InlineData((int)BarcodeKind.Code128, "Şule", "\"Ş\" kodlanamaz")]
        [InlineData((int)BarcodeKind.Code39, "ab12", "\"a\" kodlanamaz")]
        [InlineData((int)BarcodeKind.Ean13, "5901234123458", "son hane 7 olmalıdır")]
        [InlineData((int)BarcodeKind.Ean13, "0001", "\"0001\" 4 haneli")]
        public void BarcodeEncode_RefusesWhatTheSymbologyCannotCarry(int kind, string value, string fault)
        {
            var ex = Assert.Throws<InvalidOperationException>(() => BarcodeText.Encode((BarcodeKind)kind, value));
            // Only part of each message is matched, so the surrounding wording can change.
            Assert.Contains(fault, ex.Message);
        }

        // ---- Value sources ----------------------------------------------------

        [Fact]
        public void SerialSpec_PadsTheNumberBetweenFirstAndLastText()
        {
            // `DigitsFromFormat("0000")` returns 4, so every number is padded to four digits
            // between the First and Last texts.
            var serial = new SerialSpec { First = "A-", Start = 98, End = 101, Digits = SerialSpec.DigitsFromFormat("0000"), Last = "/TR" };

            // Start and End are both included: 98, 99, 100 and 101 make 4 values.
            Assert.Equal(4, serial.Count);
            Assert.Equal(new[] { "A-0098/TR", "A-0101/TR" }, new[] { serial.ValueAt(0), serial.ValueAt(3) });
            Assert.Null(serial.ColumnsAt(0));
            Assert.Equal(6, SerialSpec.DigitsFromFormat("000000"));
            // An empty format still yields one digit, not zero.
            Assert.Equal(1, SerialSpec.DigitsFromFormat(""));
        }

        [Fact]
        public void ListValueSource_TakesTrimmedNonEmptyCellsUpToMaxWithTheirRows()
        {
            var rows = new List<string[]>
            {
                new[] { " 001 ", "Elma" },
                new[] { "", "Boş" },
                new[] { "x" },
                new[] { "003", "Armut" },
                new[] { "004", "Ayva" },
            };

            // Column 0 with a maximum of 3 values: " 001 " is trimmed, the empty cell of the
            // second row is skipped, and the one-cell row "x" counts. Taking stops at "003", so
            // "004" is never read.
            var source = new ListValueSource(rows, 0, 3);
            Assert.Equal(3, source.Count);
            Assert.Equal(new[] { "001", "x", "003" }, new[] { source.ValueAt(0), source.ValueAt(1), source.ValueAt(2) });
            // `ColumnsAt` returns the whole source row of a value, so value 2 ("003") maps back to
            // the row holding "Armut".
            Assert.Equal("Armut", source.ColumnsAt(2)[1]);

            var second = new ListValueSource(rows, 1, int.MaxValue);   // ragged row "x" has no column 2
            // For column 1, "Boş" is taken because its row's empty cell is in column 0, and the
            // one-cell row is skipped.
            Assert.Equal(new[] { "Elma", "Boş", "Armut", "Ayva" }, Enumerable.Range(0, (int)second.Count).Select(i => second.ValueAt(i)));
        }

        // ---- Sheet grid ---------------------------------------------------------

        [Fact]
        public void Slots_FillSheetsAcrossThenStartANewPage()
        {
            var grid = new SheetGridSettings
            {
                LabelWidthMm = 10, LabelHeightMm = 10, GapXMm = 1, GapYMm = 1, SheetGapMm = 5,
                CountX = 2, CountY = 2, SheetsX = 2, SheetsY = 1, TotalLabels = 9
            };

            // Label pitch is 10 + 1 = 11 mm, so a 2-label sheet is 21 mm wide, and the second
            // sheet starts at 21 + 5 = 26 mm. Labels fill one sheet row by row before moving
            // across to the next sheet.
            var slots = SheetGrid.Slots(grid);

            Assert.Equal(new[] { (0, 0.0, 0.0), (0, 11, 0), (0, 0, 11), (0, 11, 11), (0, 26, 0), (0, 37, 0), (0, 26, 11), (0, 37, 11), (1, 0, 0) },
                slots.Select(s => (s.Page, s.X, s.Y)).ToArray());
            // One page holds 2 × 2 × 2 = 8 labels, so the ninth starts page 1 at the origin and
            // two pages are needed.
            Assert.Equal(2, grid.PageCount);
            // The page is 21 + 5 + 21 = 47 mm wide.
            Assert.Equal(47, grid.PageWidthMm);
        }

        // ---- Data files -------------------------------------------------------

        [Theory]
        [InlineData(".csv", "Kod;Ad\r\n001;\"Elma; \"\"kırmızı\"\"\"\r\n\r\n002;\"iki\nsatır\"\r\n", "Kod|Ad/001|Elma; \"kırmızı\"/002|iki\nsatır")]
        [InlineData(".csv", "a,b,c\n1,,3\n", "a|b|c/1||3")]
        [InlineData(".tsv", "a,1\tb;2\n", "a,1|b;2")]
        [InlineData(".txt", "A,1\n\nB;2\n", "A,1/B;2")]
        public void TabularFileReader_ReadsTextFiles(string extension, string content, string expected)
        {
            string path = Path.Combine(Path.GetTempPath(), "vb-serial-" + Guid.NewGuid().ToString("N") + extension);
            // The file is written with a UTF-8 BOM, which must not leak into the first cell.
            File.WriteAllText(path, content, new UTF8Encoding(true));
            try
            {
                var data = TabularFileReader.Read(path);
                Assert.Equal(expected, string.Join("/", data.Rows.Select(r => string.Join("|", r))));
                // ColumnCount is the length of the longest row, even when rows differ in length.
                Assert.Equal(data.Rows.Max(r => r.Length), data.ColumnCount);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TabularFileReader_ReadsWindows1254Csv()
        {
            string path = Path.Combine(Path.GetTempPath(), "vb-serial-" + Guid.NewGuid().ToString("N") + ".csv");
            // The bytes are Turkish Windows code page 1254 with no BOM, so the reader must detect
            // that they are not UTF-8 to get "Şule" and "Iğdır".
            File.WriteAllBytes(path, Encoding.GetEncoding(1254).GetBytes("Ad;Şehir\nŞule;Iğdır\n"));
            try
            {
                Assert.Equal(new[] { "Şule", "Iğdır" }, TabularFileReader.Read(path).Rows[1]);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TabularFileReader_ReadsFirstSheetOfXlsxByCellReference()
        {
            string path = Path.Combine(Path.GetTempPath(), "vb-serial-" + Guid.NewGuid().ToString("N") + ".xlsx");
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // The workbook lists "Veri" first through rId3, which points to data.xml, while rId1
            // and sheet1.xml come first in the relationships. Reading the wrong sheet would return
            // "yanlış sayfa".
            var parts = new Dictionary<string, string>
            {
                ["xl/workbook.xml"] = "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + rel + "\"><sheets>"
                    + "<sheet name=\"Veri\" sheetId=\"1\" r:id=\"rId3\"/><sheet name=\"Diğer\" sheetId=\"2\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + rel + "/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "<Relationship Id=\"rId3\" Type=\"" + rel + "/worksheet\" Target=\"worksheets/data.xml\"/></Relationships>",
                ["xl/sharedStrings.xml"] = "<sst xmlns=\"" + main + "\"><si><t>Kod</t></si>"
                    + "<si><r><t>Ad </t></r><r><rPr><b/></rPr><t>Soyad</t></r><rPh><t>x</t></rPh></si><si><t>Şule</t></si></sst>",
                ["xl/worksheets/sheet1.xml"] = "<worksheet xmlns=\"" + main + "\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>yanlış sayfa</t></is></c></row></sheetData></worksheet>",
                ["xl/worksheets/data.xml"] = "<worksheet xmlns=\"" + main + "\"><sheetData>"
                    + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>"
                    + "<row r=\"3\"><c r=\"A3\"><v>42</v></c><c r=\"C3\" t=\"s\"><v>2</v></c><c r=\"D3\" t=\"inlineStr\"><is><t>ek</t></is></c></row>"
                    + "</sheetData></worksheet>",
            };
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (var part in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                        writer.Write(part.Value);
            try
            {
                var data = TabularFileReader.Read(path);
                // Cells are placed by reference, so C1 lands in index 2 and the missing B1 becomes
                // an empty string.
                Assert.Equal(new[] { "Kod", "", "Ad Soyad" }, data.Rows[0]);
                Assert.Equal(new[] { "42", "", "Şule", "ek" }, data.Rows[1]);
                // Row 3 becomes the second row because the absent row 2 adds nothing.
                Assert.Equal(2, data.Rows.Count);
                Assert.Equal(4, data.ColumnCount);
            }
            finally { File.Delete(path); }
        }
    }
}
