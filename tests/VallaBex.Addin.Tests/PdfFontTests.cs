/*
 * Tests for the PDF reader, analyzer and writer, plus the CorelDRAW font-table reader and the
 * font-library lookup. Each PDF is assembled in memory as Latin-1 text, so that string lengths
 * equal byte offsets. The xref is then deliberately broken in places, and the tests check that
 * `PdfDocument.Open` recovers the same objects, that `PdfAnalyzer.Analyze` reports fonts,
 * transparency and damage, and that `PdfWriter.Normalize` writes a file that reopens cleanly. One
 * test builds a PDF 1.5 file by hand with an object stream and a predicted xref stream. Another
 * builds a .cdr zip with binary and JSON font entries.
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
    public class PdfFontTests
    {
        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps every char below 256 to exactly one byte; the
        /// builders rely on this so that `StringBuilder.Length` is the byte offset of the next
        /// object.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // A page with a non-embedded font (ArialMT), an embedded subset font, Helvetica (standard 14)
        // and an ExtGState with a blend mode and an opacity.
        static readonly (int, int, string)[] TextPage =
        {
            (1, 0, "<</Type/Catalog/Pages 2 0 R>>"),
            (2, 0, "<</Type/Pages/Kids[3 0 R]/Count 1>>"),
            (3, 0, "<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]/Contents 4 0 R/Resources<</Font<</F1 5 0 R/F2 6 0 R/F3 9 0 R>>/ExtGState<</G1 8 0 R>>>>>>"),
            (4, 0, "<</Length 23>>\nstream\nBT /F1 12 Tf (Hi) Tj ET\nendstream"),
            (5, 0, "<</Type/Font/Subtype/TrueType/BaseFont/ArialMT>>"),
            (6, 0, "<</Type/Font/Subtype/TrueType/BaseFont/ABCDEF+OpenSans-Bold/FontDescriptor 7 0 R>>"),
            (7, 0, "<</Type/FontDescriptor/FontName/ABCDEF+OpenSans-Bold/FontFile2 10 0 R>>"),
            (8, 0, "<</Type/ExtGState/BM/Multiply/ca 0.5>>"),
            (9, 0, "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>"),
            (10, 0, "<</Length 4>>\nstream\nabcd\nendstream"),
        };

        // Objects, then a classic xref (offsets shifted by `shift`), trailer and startxref; `truncate` drops everything after the objects.
        static byte[] ClassicPdf((int Num, int Gen, string Body)[] objects, int shift = 0, bool truncate = false, string trailerExtra = "")
        {
            // The second header line is a PDF comment made of characters above 127; with Latin-1
            // each of them is one byte, so the offsets recorded below stay exact.
            var sb = new StringBuilder("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            var offsets = new Dictionary<int, int>();
            foreach (var o in objects)
            {
                // The offset is taken before the "N G obj" line is appended, so it points at the
                // object number, as an xref entry must.
                offsets[o.Num] = sb.Length;
                sb.Append(o.Num).Append(' ').Append(o.Gen).Append(" obj\n").Append(o.Body).Append("\nendobj\n");
            }
            if (!truncate)
            {
                // `size` is one more than the highest object number, so entries run from 0 to the
                // maximum; for `TextPage` that is 11 entries, objects 0 to 10.
                int xref = sb.Length, size = offsets.Keys.Max() + 1;
                // Entry 0 is the usual head of the free list; every entry is a fixed 20 bytes
                // (10-digit offset, space, 5-digit generation, space, type, space, newline).
                sb.Append("xref\n0 ").Append(size).Append("\n0000000000 65535 f \n");
                for (int i = 1; i < size; i++)
                    sb.Append(offsets.TryGetValue(i, out int off) ? (off + shift).ToString("D10") + " 00000 n \n" : "0000000000 00000 f \n");
                // `startxref` holds the unshifted offset of the "xref" keyword, so only the
                // per-object entries are wrong; `trailerExtra` is spliced into the trailer
                // dictionary, as with "/Info 4 0 R".
                sb.Append("trailer\n<</Size ").Append(size).Append("/Root 1 0 R").Append(trailerExtra).Append(">>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            }
            return Latin1.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Wraps raw DEFLATE output in a zlib container (RFC 1950): a two-byte header, the
        /// compressed data, then the Adler-32 of the uncompressed input, big-endian, which is what
        /// /FlateDecode expects.
        /// </summary>
        static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                // `leaveOpen` is true so that disposing the DeflateStream flushes the last block
                // without closing `ms`; the checksum must be written after that flush.
                using (var deflate = new DeflateStream(ms, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                // Adler-32: `a` starts at 1 and sums the bytes, `b` sums the running `a` values,
                // both mod 65521. For the single byte 0x01, a=2 and b=2, giving 0x00020002.
                foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
                uint adler = (b << 16) | a;
                ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
                return ms.ToArray();
            }
        }

        [Theory]
        [InlineData("intact")]
        [InlineData("offsets")]   // every xref offset is wrong
        [InlineData("truncated")] // no xref, no trailer: Root comes from the Catalog object
        public void Analyze_ReportsFontsAndTransparency_EvenWhenTheXrefIsBroken(string damage)
        {
            // "offsets" shifts every entry by 7 and "truncated" drops the xref, trailer and
            // startxref, so in both damaged cases the reader has to find the objects by scanning.
            var doc = PdfDocument.Open(ClassicPdf(TextPage, damage == "offsets" ? 7 : 0, damage == "truncated"));
            var report = PdfAnalyzer.Analyze(doc);

            // Only the damaged variants may rebuild; an intact file must be read through its own
            // xref.
            Assert.Equal(damage != "intact", doc.XrefRebuilt);
            Assert.Equal("1.4", report.Version);
            // Recovery must find all ten objects whether it uses the xref or scans the body.
            Assert.Equal(Enumerable.Range(1, 10), doc.ObjectNumbers);
            Assert.Equal(1, report.PageCount);
            Assert.False(report.PageTreeBroken);
            Assert.Equal(0, report.MissingReferences);
            Assert.Equal(new[] { "ArialMT" }, report.MissingFonts.Select(f => f.Name));
            var embedded = report.Fonts.Single(f => f.Embedded);
            // The subset tag and '+' are stripped from "ABCDEF+OpenSans-Bold" and flagged as
            // `Subset`; the /FontFile2 key of its descriptor is what reports it as TrueType.
            Assert.Equal(("OpenSans-Bold", true, "TrueType"), (embedded.Name, embedded.Subset, embedded.FontFileKind));
            Assert.True(report.Fonts.Single(f => f.Name == "Helvetica").Standard14);
            Assert.Equal(new[] { "Multiply" }, report.BlendModes);
            Assert.Equal(1, report.OpacityStates);
            Assert.Contains(report.Issues, i => i.Message.Contains("Gömülü olmayan yazı tipi: \"ArialMT\""));
            // The damaged variants must surface the rebuild as an issue mentioning the xref and
            // must mark the file for repair; an intact file must do neither.
            Assert.Equal(damage != "intact", report.Issues.Any(i => i.Message.Contains("xref")));
            Assert.Equal(damage != "intact", report.NeedsRepair);
        }

        [Theory]
        [InlineData("Prev")]     // an update whose /Prev is the xref stream
        [InlineData("XRefStm")]  // a hybrid file: the table's /XRefStm lists the rest
        public void Open_ReachesAnXrefStreamFromATableAndReadsObjectStreams(string link)
        {
            // Revision 1: objects 1, 2, 3, 5 inside object stream 10; an xref stream (Flate, PNG Up predictor).
            string[] inner =
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>",
                "<</Type/Font/Subtype/TrueType/BaseFont/ArialMT>>",
            };
            int[] innerNums = { 1, 2, 3, 5 };
            var header = new StringBuilder();
            var bodies = new StringBuilder();
            for (int i = 0; i < inner.Length; i++)
            {
                // An object stream starts with "number offset" pairs, where each offset is
                // measured from the first body, not from the start of the stream; for example,
                // object 2's offset is the length of object 1's body plus one newline.
                header.Append(innerNums[i]).Append(' ').Append(bodies.Length).Append(' ');
                bodies.Append(inner[i]).Append('\n');
            }
            byte[] objStm = Zlib(Latin1.GetBytes(header.ToString() + bodies));

            var file = new MemoryStream();
            Action<string> write = s => { byte[] b = Latin1.GetBytes(s); file.Write(b, 0, b.Length); };
            var offsets = new Dictionary<int, long>();
            write("%PDF-1.5\n");
            offsets[4] = file.Position;
            write("4 0 obj\n<</Length 0>>\nstream\n\nendstream\nendobj\n");
            offsets[10] = file.Position;
            // /First is the header length, so the reader finds the bodies right after the pairs;
            // /N 4 matches the four inner objects.
            write("10 0 obj\n<</Type/ObjStm/N 4/First " + header.Length + "/Filter/FlateDecode/Length " + objStm.Length + ">>\nstream\n");
            file.Write(objStm, 0, objStm.Length);
            write("\nendstream\nendobj\n");
            // The xref stream's own offset is recorded both for its type-1 row and for the
            // startxref of revision 1 and the trailer link of revision 2.
            long xrefStm = offsets[11] = file.Position;

            var rows = new List<byte[]>();
            for (int n = 0; n < 12; n++)
            {
                int idx = Array.IndexOf(innerNums, n);
                // With /W[1 2 1] each row is type, a 16-bit big-endian field and an 8-bit field.
                // Type 2 rows name container object 10 and the index within it, type 1 rows give
                // the byte offset with generation 0, and type 0 rows mark numbers 0, 6 to 9 and
                // anything else absent. Offsets must stay below 65536 for two bytes to hold them.
                rows.Add(n == 0 ? new byte[] { 0, 0, 0, 0 }
                    : idx >= 0 ? new byte[] { 2, 0, 10, (byte)idx }
                    : offsets.ContainsKey(n) ? new byte[] { 1, (byte)(offsets[n] >> 8), (byte)offsets[n], 0 }
                    : new byte[] { 0, 0, 0, 0 });
            }
            var predicted = new List<byte>();
            byte[] previous = new byte[4];
            foreach (byte[] row in rows)
            {
                predicted.Add(2); // PNG "Up"
                // Predictor 12 is PNG filtering with Columns 4. Each row gets filter byte 2 and
                // stores each byte minus the byte above, with byte wraparound. Object 1's row
                // {2,0,10,0} follows the all-zero row 0 and is stored unchanged; object 2's row
                // {2,0,10,1} is then stored as {0,0,0,1}.
                predicted.AddRange(row.Select((v, k) => (byte)(v - previous[k])));
                previous = row;
            }
            byte[] xrefData = Zlib(predicted.ToArray());
            write("11 0 obj\n<</Type/XRef/Size 12/W[1 2 1]/Root 1 0 R/Filter/FlateDecode/DecodeParms<</Predictor 12/Columns 4>>/Length " + xrefData.Length + ">>\nstream\n");
            file.Write(xrefData, 0, xrefData.Length);
            write("\nendstream\nendobj\nstartxref\n" + xrefStm + "\n%%EOF\n");

            // Revision 2 (classic table, /Prev or /XRefStm → the xref stream): page 3 replaced, now with a blend mode.
            long page3 = file.Position;
            write("3 0 obj\n<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>/ExtGState<</G<</BM/Screen>>>>>>>>\nendobj\n");
            long table = file.Position;
            // The classic table has one subsection, "3 1", so it only replaces object 3. Every
            // other object must be reached through the xref stream named by /Prev or /XRefStm,
            // depending on `link`.
            write("xref\n3 1\n" + page3.ToString("D10") + " 00000 n \ntrailer\n<</Size 12/Root 1 0 R/" + link + " " + xrefStm + ">>\nstartxref\n" + table + "\n%%EOF\n");

            var doc = PdfDocument.Open(file.ToArray());
            var report = PdfAnalyzer.Analyze(doc);

            // Both link styles must be followed from a valid table without falling back to a
            // rebuild.
            Assert.False(doc.XrefRebuilt);
            Assert.True(doc.HasObjectStreams);
            // Exactly the objects with type 1 or type 2 rows; the free rows 0 and 6 to 9 must not
            // appear.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 10, 11 }, doc.ObjectNumbers.OrderBy(n => n));
            Assert.Equal(1, report.PageCount);
            Assert.Equal(new[] { "ArialMT" }, report.MissingFonts.Select(f => f.Name));
            // Object 3 inside the object stream has no ExtGState, so seeing "Screen" proves the
            // revision-2 page wins over the older compressed copy.
            Assert.Equal(new[] { "Screen" }, report.BlendModes);
            Assert.Equal(0, report.MissingReferences);
        }

        // Pages node whose /Kids points nowhere, a colour space whose function is missing,
        // a font written as generation 1, and the highest-numbered object (the page content) unreadable.
        static readonly (int, int, string)[] DamagedTree =
        {
            (1, 0, "<</Type/Catalog/Pages 2 0 R>>"),
            (2, 0, "<</Type/Pages/Kids 9 0 R/Count 1>>"),
            (3, 0, "<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 100]/Contents 6 0 R/Resources<</Font<</F1 5 1 R>>/ColorSpace<</CS0[/Separation/CutContour/DeviceCMYK 8 0 R]>>>>>>"),
            (4, 0, "<</Producer(test)>>"),
            (5, 1, "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>"),
            (6, 0, "<</Length 5/X 1 2>>\nstream\nhello\nendstream"),
        };

        [Fact]
        public void Analyze_ReportsALostPageTreeAndCountsUnreadableObjectsAsMissing()
        {
            // This xref is intact; the damage is in the objects themselves, and /Info points to
            // the Producer string checked below.
            var report = PdfAnalyzer.Analyze(PdfDocument.Open(ClassicPdf(DamagedTree, trailerExtra: "/Info 4 0 R")));

            Assert.False(report.XrefRebuilt);
            Assert.True(report.PageTreeBroken);
            // Page 3 is still found and counted even though the /Kids of its parent leads nowhere,
            // and it is reported as an orphan.
            Assert.Equal((1, 1), (report.OrphanPages, report.PageCount));
            Assert.Equal(3, report.MissingReferences); // Kids 9, the function 8, the unreadable content 6
            Assert.Equal("test", report.Producer);
            Assert.True(report.NeedsRepair);
        }

        [Fact]
        public void Normalize_WritesARepairedFileThatReopensWithItsPage()
        {
            string notes;
            // `notes` receives a readable account of the repairs; one of them is the page-tree
            // rebuild checked below.
            byte[] repaired = PdfWriter.Normalize(PdfDocument.Open(ClassicPdf(DamagedTree, trailerExtra: "/Info 4 0 R")), out notes);
            var doc = PdfDocument.Open(repaired);
            var report = PdfAnalyzer.Analyze(doc);

            Assert.Contains("sayfa ağacı yeniden kuruldu", notes);
            Assert.False(doc.XrefRebuilt);
            Assert.Equal(1, report.PageCount);
            Assert.False(report.PageTreeBroken);
            Assert.Equal(0, report.MissingReferences);
            Assert.Equal("test", report.Producer);

            // The walk goes from the trailer's Root through the Catalog's Pages to the first Kid,
            // to check that the rebuilt tree reaches the page again.
            var pages = (PdfDict)doc.Resolve(((PdfDict)doc.Resolve(doc.Trailer.Get("Root"))).Get("Pages"));
            var page = (PdfDict)doc.Resolve(((PdfArr)pages.Get("Kids")).Items[0]);
            Assert.Null(page.Get("Contents"));                       // not re-pointed at the new Pages node
            var resources = (PdfDict)page.Get("Resources");
            var font = (PdfRef)((PdfDict)resources.Get("Font")).Get("F1");
            Assert.Equal(0, font.Gen);                                // objects are written as generation 0
            Assert.Equal("Helvetica", ((PdfName)((PdfDict)doc.Resolve(font)).Get("BaseFont")).Value);
            var separation = (PdfArr)((PdfDict)resources.Get("ColorSpace")).Get("CS0");
            // The Separation array keeps its four elements.
            Assert.Equal(4, separation.Items.Count);                  // the missing function becomes null, the array keeps its shape
            Assert.IsType<PdfNull>(separation.Items[3]);
        }

        [Fact]
        public void Normalize_DropsAnUnreadablePageFromThePageCountsUpTheTree()
        {
            // Root Pages → inner Pages → [page 4, page 6]; page 6 is not in the file.
            var tree = new (int, int, string)[]
            {
                (1, 0, "<</Type/Catalog/Pages 2 0 R>>"),
                (2, 0, "<</Type/Pages/Kids[3 0 R]/Count 2>>"),
                (3, 0, "<</Type/Pages/Parent 2 0 R/Kids[4 0 R 6 0 R]/Count 2>>"),
                (4, 0, "<</Type/Page/Parent 3 0 R/MediaBox[0 0 100 100]>>"),
            };
            // Page 6 has neither an xref entry nor a body, so Normalize must prune it from the
            // inner Kids.
            var doc = PdfDocument.Open(PdfWriter.Normalize(PdfDocument.Open(ClassicPdf(tree))));

            var root = (PdfDict)doc.Resolve(((PdfDict)doc.Resolve(doc.Trailer.Get("Root"))).Get("Pages"));
            var inner = (PdfDict)doc.Resolve(((PdfArr)root.Get("Kids")).Items[0]);
            Assert.Single(((PdfArr)inner.Get("Kids")).Items);
            // Both /Count values drop from 2 to 1, so the correction reaches the root as well as
            // the parent of the lost page.
            Assert.Equal(new[] { 1.0, 1.0 }, new[] { ((PdfNum)root.Get("Count")).Value, ((PdfNum)inner.Get("Count")).Value });
        }

        [Fact]
        public void Open_RefusesAFileThatIsNotAPdf()
        {
            // The input starts with the ZIP local-file signature "PK\x03\x04" rather than "%PDF-",
            // so Open must throw instead of attempting a rebuild.
            var error = Assert.Throws<InvalidOperationException>(() => PdfDocument.Open(Encoding.ASCII.GetBytes("PK\u0003\u0004 not a pdf at all")));
            Assert.Equal("PDF başlığı yok; dosya PDF değil.", error.Message);
        }

        [Fact]
        public void CdrFontTable_ReadsTheFontTableAndTextStylesOfACdrZip()
        {
            string path = Path.Combine(Path.GetTempPath(), "pdffonts-" + Guid.NewGuid().ToString("N") + ".cdr");
            try
            {
                var table = new MemoryStream();
                // The table begins with a 16-byte zero block, then length-prefixed records; the
                // reader must skip that block to reach the first length.
                table.Write(new byte[16], 0, 16);
                foreach (var (name, charset) in new[] { ("Arial", 162), ("MS Mincho", 128), ("System", 0) })
                {
                    byte[] utf16 = Encoding.Unicode.GetBytes(name);
                    var record = new List<byte>();
                    // Each record is built as: the charset shifted into the upper 16 bits of a
                    // little-endian uint32 (162 becomes 0x00A20000), four zero bytes, ten zero
                    // bytes, the name's char count, then the name in UTF-16LE. `BitConverter`
                    // writes in machine order, which is little-endian on x86 and x64.
                    record.AddRange(BitConverter.GetBytes((uint)charset << 16));
                    record.AddRange(BitConverter.GetBytes(0u));
                    record.AddRange(new byte[10]);
                    record.AddRange(BitConverter.GetBytes((uint)name.Length));
                    record.AddRange(utf16);
                    // The uint32 length prefix counts only the record bytes, not the prefix
                    // itself; for "Arial" that is 4+4+10+4+10 = 32.
                    table.Write(BitConverter.GetBytes((uint)record.Count), 0, 4);
                    table.Write(record.ToArray(), 0, record.Count);
                }
                using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                {
                    // The zip entry paths "font/fontTable.dat" and "content/data/textStyles.dat"
                    // are where `CdrFontTable.Read` must look for the two sources.
                    using (var s = zip.CreateEntry("font/fontTable.dat").Open()) table.WriteTo(s);
                    using (var w = new StreamWriter(zip.CreateEntry("content/data/textStyles.dat").Open()))
                        w.Write("{\"latin\":{\"font\":\"Arial\",\"charset\":\"162\"},\"farEast\":{\"font\":\"MS Mincho\"},\"complex\":{\"font\":\"Tahoma\"}}");
                }

                var entries = CdrFontTable.Read(path);

                Assert.Contains(entries, e => e.Family == "MS Mincho" && e.Charset == 128);
                // "MS Mincho" is in the table with charset 128 but is not in the used list, while
                // "Tahoma" is used without a table entry. The expected order is Arial then Tahoma.
                Assert.Equal(new[] { "Arial", "Tahoma" }, CdrFontTable.UsedFamilies(entries));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void FontLibraryService_MatchesFamiliesAcrossStylesAndPdfNames()
        {
            // Both collections compare ordinally and ignore case, as the service's matching is
            // checked against them.
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Times New Roman", "Arial Bold" };
            var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { ["Open Sans"] = new List<string> { "OpenSans-SemiBold.ttf" } };

            // The PostScript name "TimesNewRomanPS-BoldMT" has to be turned into a family that
            // matches the installed "Times New Roman".
            Assert.True(FontLibraryService.IsInstalled(PdfAnalyzer.FontFamilyGuess("TimesNewRomanPS-BoldMT"), installed));
            // "ArialMT" is matched against the styled entry "Arial Bold", so matching works across
            // style suffixes without a separate guess.
            Assert.True(FontLibraryService.IsInstalled("ArialMT", installed));
            Assert.False(FontLibraryService.IsInstalled("Open Sans", installed));
            // "OpenSans-SemiBold" must be guessed as "Open Sans" to hit the index key, and the
            // lookup returns the file names stored under that key.
            Assert.Equal(new[] { "OpenSans-SemiBold.ttf" }, FontLibraryService.FindInLibrary(PdfAnalyzer.FontFamilyGuess("OpenSans-SemiBold"), index));
            Assert.Empty(FontLibraryService.FindInLibrary("Roboto", index));
        }
    }
}
