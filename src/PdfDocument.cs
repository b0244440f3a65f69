/*
 * Reads a PDF byte array into a table of numbered objects and writes it back as a new
 * single-revision file with a fresh classic xref table. PdfDocument.Open takes the header version
 * and follows the startxref and /Prev chain of xref tables and streams. If that chain fails or
 * points at the wrong places, it scans the bytes for "N G obj" instead. Objects are then parsed
 * lazily by PdfParser over a PdfLexer whose Position both share, and each parsed object is cached
 * by number. PdfWriter.Normalize pulls every readable object from the document, drops object
 * streams, xref streams and linearization dictionaries, and rebuilds a lost page tree. It then
 * prunes references to absent objects, trims oversized XMP and serializes everything as generation
 * 0, returning notes that describe each repair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VallaBex.Addin
{
    /// <summary>
    /// Turns the bytes at the shared lexer position into a PdfObj tree. Each call leaves Position
    /// just after the object it read, and ReadIndirectAt relies on that to look for a following
    /// "stream" keyword.
    /// </summary>
    internal sealed class PdfParser
    {
        private readonly PdfLexer _lexer;
        private readonly PdfDocument _document;

        public PdfParser(PdfLexer lexer, PdfDocument document)
        {
            _lexer = lexer;
            _document = document;
        }

        /// <summary>
        /// Public entry point; nesting depth starts at zero.
        /// </summary>
        public PdfObj ParseObject()
        {
            return ParseObject(0);
        }

        private PdfObj ParseObject(int depth)
        {
            // Caps nesting of arrays and dictionaries at 64 levels. Deeper input throws instead of
            // recursing further, which bounds stack use on corrupt files.
            if (depth > 64)
                throw new InvalidOperationException("PDF nesnesi çok iç içe.");
            // AtEnd skips whitespace and % comments as a side effect, so the PeekByte below sees
            // the first significant byte.
            if (_lexer.AtEnd)
                throw new InvalidOperationException("Beklenmedik dosya sonu.");

            byte c = _lexer.PeekByte();
            byte[] data = _lexer.Data;

            if (c == '/')
            {
                _lexer.Position++;
                return new PdfName { Value = ReadName() };
            }
            if (c == '(') return ParseLiteralString();
            // PeekByte returns only one byte, so the raw array is checked directly for a second
            // '<' to tell a "<<" dictionary from a "<" hex string.
            if (c == '<')
            {
                if (_lexer.Position + 1 < data.Length && data[_lexer.Position + 1] == '<')
                {
                    _lexer.Position += 2;
                    return ParseDictionary(depth);
                }
                return ParseHexString();
            }
            if (c == '[')
            {
                _lexer.Position++;
                PdfArr arr = new PdfArr();
                while (true)
                {
                    // PeekByte returns 0 at end of data, which never matches ']', so a truncated
                    // array falls through to the AtEnd check and throws.
                    if (_lexer.PeekByte() == ']')
                    {
                        _lexer.Position++;
                        break;
                    }
                    if (_lexer.AtEnd) throw new InvalidOperationException("Kapanmamış dizi.");
                    arr.Items.Add(ParseObject(depth + 1));
                }
                return arr;
            }

            string token = _lexer.ReadToken();
            // An empty token means Position sits on a delimiter that none of the branches above
            // handle, such as ')', '>' or '{'. That byte is skipped and read as null, so parsing
            // still advances rather than stalling.
            if (token.Length == 0)
            {
                _lexer.Position++;
                return PdfNull.Instance;
            }
            if (token == "true") return new PdfBool { Value = true };
            if (token == "false") return new PdfBool { Value = false };
            if (token == "null") return PdfNull.Instance;

            double num;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out num))
            {
                bool isInt = token.IndexOf('.') < 0;
                // A non-negative integer may begin an "N G R" reference, so the next two tokens
                // are tried and the position is restored if they don't fit. For example, "12 0 R"
                // yields PdfRef 12/0. In "[3 4 5]" the token after 4 is "5", not "R", so Position
                // goes back and 3 stays a plain number.
                if (isInt && num >= 0)
                {
                    int save = _lexer.Position;
                    int gen;
                    if (int.TryParse(_lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture, out gen))
                    {
                        string r = _lexer.ReadToken();
                        if (r == "R")
                            return new PdfRef { Num = (int)num, Gen = gen };
                    }
                    _lexer.Position = save;
                }
                return new PdfNum { Value = num, IsInt = isInt };
            }
            // Any other bare keyword becomes a name prefixed with "?", which ParseDictionary
            // refuses as a key.
            return new PdfName { Value = "?" + token };
        }

        /// <summary>
        /// Reads a name after its '/', stopping at the same bytes that PdfLexer treats as
        /// whitespace or delimiters. Each byte becomes the char with the same numeric value, so
        /// "/A#20B" reads as "A B".
        /// </summary>
        private string ReadName()
        {
            byte[] data = _lexer.Data;
            StringBuilder sb = new StringBuilder();
            while (_lexer.Position < data.Length)
            {
                byte b = data[_lexer.Position];
                switch (b)
                {
                    case (byte)0x00: case (byte)0x09: case (byte)0x0A: case (byte)0x0C:
                    case (byte)0x0D: case (byte)0x20: case (byte)0x28: case (byte)0x29:
                    case (byte)0x3C: case (byte)0x3E: case (byte)0x5B: case (byte)0x5D:
                    case (byte)0x7B: case (byte)0x7D: case (byte)0x2F: case (byte)0x25:
                        return sb.ToString();
                }
                // A '#' is decoded only when two more bytes exist and both are hex digits.
                // Otherwise the '#' is kept as a literal character.
                if (b == '#' && _lexer.Position + 2 < data.Length)
                {
                    int h = HexValue(data[_lexer.Position + 1]);
                    int l = HexValue(data[_lexer.Position + 2]);
                    if (h >= 0 && l >= 0)
                    {
                        sb.Append((char)(h * 16 + l));
                        _lexer.Position += 3;
                        continue;
                    }
                }
                sb.Append((char)b);
                _lexer.Position++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns -1 for any non-hex byte, which callers use to mean "not a digit".
        /// </summary>
        private static int HexValue(byte b)
        {
            if (b >= '0' && b <= '9') return b - '0';
            if (b >= 'a' && b <= 'f') return b - 'a' + 10;
            if (b >= 'A' && b <= 'F') return b - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// Reads key/value pairs until "&gt;&gt;". A key that appears again overwrites the earlier
        /// value, and values are parsed one nesting level deeper.
        /// </summary>
        private PdfDict ParseDictionary(int depth)
        {
            PdfDict dict = new PdfDict();
            byte[] data = _lexer.Data;
            while (true)
            {
                if (_lexer.AtEnd) throw new InvalidOperationException("Kapanmamış sözlük.");
                if (_lexer.PeekByte() == '>' && _lexer.Position + 1 < data.Length && data[_lexer.Position + 1] == '>')
                {
                    _lexer.Position += 2;
                    break;
                }
                PdfObj key = ParseObject(depth + 1);
                PdfName name = key as PdfName;
                // Keys must be real names; keywords marked with "?" by ParseObject and every other
                // object type are rejected.
                if (name == null || name.Value.StartsWith("?"))
                    throw new InvalidOperationException("Sözlük anahtarı bekleniyordu.");
                // A key directly followed by ">>" gets a null value, so the loop can still see and
                // consume the closing delimiter.
                if (_lexer.PeekByte() == '>' && _lexer.Position + 1 < data.Length && data[_lexer.Position + 1] == '>')
                {
                    dict.Map[name.Value] = PdfNull.Instance;
                    continue;
                }
                dict.Map[name.Value] = ParseObject(depth + 1);
            }
            return dict;
        }

        /// <summary>
        /// Keeps a count of balanced parentheses, so "(a(b)c)" yields the bytes "a(b)c". Standard
        /// escapes map to control bytes, and a backslash before a line end adds nothing. Up to
        /// three octal digits form one byte: "\101" gives 65, and "\777" (511) is cut to 255 by the
        /// byte cast. Any other escaped character is kept as is, so "\(" gives '('. A string with
        /// no closing parenthesis runs to the end of the data.
        /// </summary>
        private PdfStr ParseLiteralString()
        {
            byte[] data = _lexer.Data;
            _lexer.Position++; // (
            List<byte> bytes = new List<byte>();
            int depth = 1;
            while (_lexer.Position < data.Length)
            {
                byte b = data[_lexer.Position++];
                if (b == '\\' && _lexer.Position < data.Length)
                {
                    byte e = data[_lexer.Position++];
                    switch (e)
                    {
                        case (byte)'n': bytes.Add(10); break;
                        case (byte)'r': bytes.Add(13); break;
                        case (byte)'t': bytes.Add(9); break;
                        case (byte)'b': bytes.Add(8); break;
                        case (byte)'f': bytes.Add(12); break;
                        case (byte)'\r':
                            if (_lexer.Position < data.Length && data[_lexer.Position] == '\n')
                                _lexer.Position++;
                            break;
                        case (byte)'\n': break;
                        default:
                            if (e >= '0' && e <= '7')
                            {
                                int oct = e - '0';
                                for (int i = 0; i < 2 && _lexer.Position < data.Length && data[_lexer.Position] >= '0' && data[_lexer.Position] <= '7'; i++)
                                    oct = oct * 8 + (data[_lexer.Position++] - '0');
                                bytes.Add((byte)oct);
                            }
                            else
                            {
                                bytes.Add(e);
                            }
                            break;
                    }
                    continue;
                }
                if (b == '(') { depth++; bytes.Add(b); continue; }
                if (b == ')')
                {
                    depth--;
                    if (depth == 0) break;
                    bytes.Add(b);
                    continue;
                }
                bytes.Add(b);
            }
            return new PdfStr { Bytes = bytes.ToArray() };
        }

        /// <summary>
        /// Every non-hex byte, including whitespace, is skipped, and pairs of digits form bytes. An
        /// odd final digit is padded with zero, so "&lt;ABC&gt;" gives 0xAB 0xC0. Without a '&gt;',
        /// reading runs to the end of the data.
        /// </summary>
        private PdfStr ParseHexString()
        {
            byte[] data = _lexer.Data;
            _lexer.Position++; // <
            List<byte> bytes = new List<byte>();
            int high = -1;
            while (_lexer.Position < data.Length)
            {
                byte b = data[_lexer.Position++];
                if (b == '>') break;
                int v = HexValue(b);
                if (v < 0) continue;
                if (high < 0) high = v;
                else
                {
                    bytes.Add((byte)(high * 16 + v));
                    high = -1;
                }
            }
            if (high >= 0) bytes.Add((byte)(high * 16));
            return new PdfStr { Bytes = bytes.ToArray() };
        }
    }

    /// <summary>
    /// Dosyayı baştan (xref umursanmadan) yazar.
    /// </summary>
    internal static class PdfWriter
    {
        /// <summary>
        /// Convenience overload that discards the repair notes.
        /// </summary>
        public static byte[] Normalize(PdfDocument doc)
        {
            string notes;
            return Normalize(doc, out notes);
        }

        /// <summary>
        /// Encrypted content cannot be decoded here, so the call stops before building anything.
        /// </summary>
        public static byte[] Normalize(PdfDocument doc, out string notes)
        {
            if (doc.Encrypted)
                throw new InvalidOperationException(
                    "Şifreli PDF onarılamaz (içerik çözülemiyor). Önce şifreyi/izinleri kaldırın.");
            List<string> repairs = new List<string>();

            // A sorted map, so objects are written in ascending object-number order.
            SortedDictionary<int, PdfObj> objects = new SortedDictionary<int, PdfObj>();
            List<int> missing = new List<int>();
            // ObjectNumbers is in file-offset order. Each object that throws or comes back as
            // PdfNull is listed as missing instead of being written.
            foreach (int num in doc.ObjectNumbers)
            {
                PdfObj o;
                try { o = doc.GetObject(num); } catch { missing.Add(num); continue; }
                if (o is PdfNull) { missing.Add(num); continue; }
                PdfStream st = o as PdfStream;
                PdfDict d = st != null ? st.Dict : o as PdfDict;
                if (d != null)
                {
                    PdfName t = d.Get("Type") as PdfName;
                    // Nesne akışı ve çapraz başvuru akışı çıktıdan atlanır.
                    if (st != null && (t != null && (t.Value == "ObjStm" || t.Value == "XRef")))
                        continue;
                    // A linearization dictionary describes the byte layout of the input, which
                    // rewriting changes, so it is left out.
                    if (d.Get("Linearized") != null)
                        continue;
                }
                objects[num] = o;
            }
            // The note lists at most the first eight missing numbers, followed by an ellipsis when
            // more exist.
            if (missing.Count > 0)
                repairs.Add(missing.Count + " nesne okunamadığı için atlandı ("
                    + string.Join(", ", missing.Take(8)) + (missing.Count > 8 ? "…" : "") + ").");

            PdfObj root = doc.Trailer.Get("Root");
            // New objects are numbered above both the highest known object number and the
            // trailer's Size minus one. For example, with objects up to 40 and /Size 50, nextNum
            // starts at 49 and the new Pages node becomes 50.
            int nextNum = Math.Max(doc.ObjectNumbers.DefaultIfEmpty(0).Max(), doc.Trailer.Get("Size") is PdfNum trailerSize ? (int)trailerSize.Value - 1 : 0);

            // Sayfa ağacı (Root/Pages) kaybolduysa ama Type=/Page nesneleri bulunduysa:
            if (!PageTreeHasPages(doc, objects, root))
            {
                // With no page reachable from Root, every kept plain dictionary whose Type is Page
                // is collected in object-number order. Streams are excluded because the cast to
                // PdfDict fails for them.
                List<int> pageNums = objects.Where(pair =>
                {
                    PdfDict d = pair.Value as PdfDict;
                    PdfName t = d == null ? null : d.Get("Type") as PdfName;
                    return t != null && t.Value == "Page";
                }).Select(pair => pair.Key).ToList();
                if (pageNums.Count > 0)
                {
                    int newPages = ++nextNum;
                    PdfArr kids = new PdfArr();
                    foreach (int num in pageNums)
                    {
                        // The page dictionary is copied so that setting /Parent and the defaults
                        // does not change the object held in the document's cache.
                        PdfDict pg = CloneDict((PdfDict)objects[num]);
                        pg.Map["Parent"] = new PdfRef { Num = newPages, Gen = 0 };
                        if (pg.Get("MediaBox") == null)
                            pg.Map["MediaBox"] = new PdfArr { Items = {
                                new PdfNum { Value = 0, IsInt = true }, new PdfNum { Value = 0, IsInt = true },
                                new PdfNum { Value = 595.276 }, new PdfNum { Value = 841.890 } } };
                        if (pg.Get("Resources") == null)
                            pg.Map["Resources"] = new PdfDict();
                        objects[num] = pg;
                        kids.Items.Add(new PdfRef { Num = num, Gen = 0 });
                    }
                    PdfDict pages = new PdfDict();
                    pages.Map["Type"] = new PdfName { Value = "Pages" };
                    pages.Map["Kids"] = kids;
                    pages.Map["Count"] = new PdfNum { Value = pageNums.Count, IsInt = true };
                    objects[newPages] = pages;
                    PdfRef pagesRef = new PdfRef { Num = newPages, Gen = 0 };

                    // The catalog is taken from Root if Root points at a kept dictionary.
                    // Otherwise the first kept Type Catalog dictionary in number order is used,
                    // and failing that a new catalog is numbered after the Pages node.
                    int catalogNum = root is PdfRef ? ((PdfRef)root).Num : 0;
                    PdfDict catalog = catalogNum > 0 && objects.ContainsKey(catalogNum) ? objects[catalogNum] as PdfDict : null;
                    if (catalog == null)
                    {
                        var existing = objects.FirstOrDefault(pair =>
                        {
                            PdfDict d = pair.Value as PdfDict;
                            PdfName t = d == null ? null : d.Get("Type") as PdfName;
                            return t != null && t.Value == "Catalog";
                        });
                        if (existing.Value != null)
                        {
                            catalogNum = existing.Key;
                            catalog = (PdfDict)existing.Value;
                        }
                        else
                        {
                            catalogNum = ++nextNum;
                            catalog = new PdfDict();
                            catalog.Map["Type"] = new PdfName { Value = "Catalog" };
                        }
                    }
                    // Copied before /Pages is set, for the same reason as the page dictionaries;
                    // Root is then pointed at it.
                    catalog = CloneDict(catalog);
                    catalog.Map["Pages"] = pagesRef;
                    objects[catalogNum] = catalog;
                    root = new PdfRef { Num = catalogNum, Gen = 0 };
                    // When more than one page was found, the note warns that object-number order
                    // may not be the reading order.
                    repairs.Add("Kayıp sayfa ağacı yeniden kuruldu: " + pageNums.Count
                        + " sayfa, nesne numarası sırasıyla"
                        + (pageNums.Count > 1 ? " (sayfa sırası kontrol edilmeli)" : "") + ".");
                }
            }

            // Walks each kept object once; the key list is copied first because the pruner may add
            // placeholder objects to the map while it walks.
            DanglingPruner pruner = new DanglingPruner(objects);
            foreach (int num in objects.Keys.ToList())
                pruner.Walk(objects[num], null);
            if (pruner.Removed > 0 || pruner.Placeholders > 0)
                repairs.Add("Dosya eksik/kesik görünüyor: bulunamayan " + (pruner.Removed + pruner.Placeholders)
                    + " nesneye giden başvuru temizlendi"
                    + (pruner.Placeholders > 0 ? " (" + pruner.Placeholders + " görsel boş yer tutucuyla değiştirildi; o görseller dosyada yok)" : "")
                    + ".");

            // Only Type Metadata streams with no /Filter are checked, since only then are the raw
            // bytes the XML packet itself.
            foreach (int num in objects.Keys.ToList())
            {
                PdfStream st = objects[num] as PdfStream;
                if (st == null) continue;
                PdfName t = st.Dict.Get("Type") as PdfName;
                if (t == null || t.Value != "Metadata" || st.Dict.Get("Filter") != null)
                    continue;
                // Null means the packet was too small or had no ancestors element, and the stream
                // is left as it was.
                byte[] trimmed = TrimXmpAncestors(st.Raw);
                if (trimmed != null)
                {
                    repairs.Add("Şişmiş XMP üst verisi ("
                        + (st.Raw.Length / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture)
                        + " MB, Photoshop belge ataları listesi) temizlendi; görsel ve yazı etkilenmez.");
                    // A new stream object is made with the same dictionary; Length is recomputed
                    // when it is written.
                    objects[num] = new PdfStream { Dict = st.Dict, Raw = trimmed };
                }
            }

            using (MemoryStream output = new MemoryStream())
            {
                // Uses the parsed version, or 1.7 when none was found. The second comment line
                // holds non-ASCII bytes, which readers take as a sign that the file contains
                // binary data.
                WriteAscii(output, "%PDF-" + (doc.Version == "?" ? "1.7" : doc.Version) + "\n%âãÏÓ\n");
                Dictionary<int, long> offsets = new Dictionary<int, long>();
                foreach (KeyValuePair<int, PdfObj> kv in objects)
                {
                    int num = kv.Key;
                    PdfObj obj = kv.Value;
                    PdfStream st = obj as PdfStream;
                    // Records the byte offset of "N 0 obj" for the xref table before anything is
                    // written.
                    offsets[num] = output.Position;
                    WriteAscii(output, num.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
                    if (st != null)
                    {
                        // A copy of the dictionary gets /Length set to the actual raw byte count,
                        // replacing any indirect Length. The source dictionary stays unchanged.
                        PdfDict d = CloneDict(st.Dict);
                        d.Map["Length"] = new PdfNum { Value = st.Raw.Length, IsInt = true };
                        Write(output, d);
                        WriteAscii(output, "\nstream\n");
                        // Stream data is copied still encoded, exactly as it was read.
                        output.Write(st.Raw, 0, st.Raw.Length);
                        WriteAscii(output, "\nendstream");
                    }
                    else
                    {
                        Write(output, obj);
                    }
                    WriteAscii(output, "\nendobj\n");
                }

                // Saved for the startxref line at the end.
                long xrefPos = output.Position;
                int maxNum = objects.Count == 0 ? 0 : objects.Keys.Max();
                // One subsection covers objects 0 through the highest number. For kept objects 1,
                // 2 and 5, size is 6 and entries 3 and 4 are written as free.
                int size = maxNum + 1;
                WriteAscii(output, "xref\n0 " + size.ToString(CultureInfo.InvariantCulture) + "\n");
                for (int i = 0; i < size; i++)
                {
                    if (i == 0)
                    {
                        // Entry 0 is the head of the free list and carries generation 65535. Every
                        // line here is exactly 20 bytes: a 10-digit offset, a 5-digit generation,
                        // the type, then space and LF.
                        WriteAscii(output, "0000000000 65535 f \n");
                        continue;
                    }
                    long off;
                    if (offsets.TryGetValue(i, out off))
                        WriteAscii(output, off.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                    else
                        WriteAscii(output, "0000000000 00000 f \n");
                }

                // The new trailer carries only Size, Root, and Info or ID. Info and ID are kept
                // when they are direct values or point at an object that was kept.
                PdfDict trailer = new PdfDict();
                trailer.Map["Size"] = new PdfNum { Value = size, IsInt = true };
                if (root != null)
                    trailer.Map["Root"] = root;
                foreach (string key in new[] { "Info", "ID" })
                {
                    PdfObj v = doc.Trailer.Get(key);
                    if (v == null) continue;
                    PdfRef vr = v as PdfRef;
                    if (vr == null || objects.ContainsKey(vr.Num))
                        trailer.Map[key] = v;
                }
                WriteAscii(output, "trailer\n");
                Write(output, trailer);
                // startxref gives the byte offset of the "xref" keyword, followed by the
                // end-of-file marker.
                WriteAscii(output, "\nstartxref\n" + xrefPos.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");

                notes = string.Join(" ", repairs);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Acts only on packets of at least 1 MiB (1 &lt;&lt; 20 = 1,048,576 bytes). Code page
        /// 28591 (ISO-8859-1) maps each byte to one char and back, so every byte outside the
        /// removed range is kept unchanged. The range from the opening ancestors tag through its
        /// closing tag is cut out. If there is no closing tag, the packet is cut at the opening tag
        /// and closing tags are appended to end the XML.
        /// </summary>
        internal static byte[] TrimXmpAncestors(byte[] xmp)
        {
            if (xmp == null || xmp.Length < 1 << 20) return null;
            string packet = Encoding.GetEncoding(28591).GetString(xmp);
            int start = packet.IndexOf("<photoshop:DocumentAncestors", StringComparison.Ordinal);
            if (start < 0) return null;
            int end = packet.IndexOf("</photoshop:DocumentAncestors>", start, StringComparison.Ordinal);
            const string closing = "</photoshop:DocumentAncestors>";
            string cleaned = end < 0
                ? packet.Substring(0, start) + "\n      </rdf:Description>\n   </rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>"
                : packet.Substring(0, start) + packet.Substring(end + closing.Length);
            return Encoding.GetEncoding(28591).GetBytes(cleaned);
        }

        /// <summary>
        /// Shallow copy: the map is new but its values are the same objects.
        /// </summary>
        private static PdfDict CloneDict(PdfDict source)
        {
            PdfDict copy = new PdfDict();
            foreach (KeyValuePair<string, PdfObj> kv in source.Map)
                copy.Map[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>
        /// Searches depth-first from Root's /Pages through /Kids, looking references up only among
        /// the kept objects, so a page that was dropped does not count. It returns true at the
        /// first Type Page node. The visited set and the 100000-pop guard stop cycles in Kids or
        /// Parent links.
        /// </summary>
        private static bool PageTreeHasPages(PdfDocument doc, SortedDictionary<int, PdfObj> objects, PdfObj rootRef)
        {
            Func<PdfObj, PdfDict> resolve = reference =>
            {
                PdfRef r = reference as PdfRef;
                if (r != null)
                {
                    PdfObj o;
                    if (!objects.TryGetValue(r.Num, out o)) return null;
                    return o as PdfDict;
                }
                return reference as PdfDict;
            };
            PdfDict root = resolve(rootRef);
            if (root == null) return false;
            Stack<PdfDict> stack = new Stack<PdfDict>();
            HashSet<PdfDict> visited = new HashSet<PdfDict>();
            stack.Push(resolve(root.Get("Pages")));
            int guard = 0;
            while (stack.Count > 0 && guard++ < 100000)
            {
                PdfDict node = stack.Pop();
                // Null stands for an entry that could not be resolved and is skipped.
                if (node == null || !visited.Add(node)) continue;
                PdfName type = node.Get("Type") as PdfName;
                PdfArr kids = node.Get("Kids") as PdfArr;
                // Any node with /Kids that is not itself a Page is treated as an inner node,
                // whatever its Type.
                if (kids != null && (type == null || type.Value != "Page"))
                {
                    foreach (PdfObj kid in kids.Items)
                        stack.Push(resolve(kid));
                    continue;
                }
                if (type != null && type.Value == "Page") return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same single-byte code page as the reader, so chars 0 to 255 from decoded names
        /// come out as their original bytes.
        /// </summary>
        private static void WriteAscii(Stream stream, string text)
        {
            byte[] b = Encoding.GetEncoding(28591).GetBytes(text);
            stream.Write(b, 0, b.Length);
        }

        private static void Write(Stream stream, PdfObj obj)
        {
            StringBuilder sb = new StringBuilder();
            Serialize(sb, obj);
            WriteAscii(stream, sb.ToString());
        }

        /// <summary>
        /// Writes PDF syntax for one object. Nested arrays and dictionaries recurse, and a null
        /// reference or PdfNull writes "null".
        /// </summary>
        private static void Serialize(StringBuilder sb, PdfObj obj)
        {
            if (obj == null || obj is PdfNull) { sb.Append("null"); return; }
            if (obj is PdfBool) { sb.Append(((PdfBool)obj).Value ? "true" : "false"); return; }
            if (obj is PdfNum)
            {
                PdfNum n = (PdfNum)obj;
                // Integers, and whole values below 1e15 in magnitude, are written through long
                // with no decimal point, so 3.0 becomes "3". Other values use up to ten decimal
                // places and no exponent, so 0.5 becomes "0.5".
                if (n.IsInt || (n.Value == Math.Floor(n.Value) && Math.Abs(n.Value) < 1e15))
                    sb.Append(((long)n.Value).ToString(CultureInfo.InvariantCulture));
                else
                    sb.Append(n.Value.ToString("0.##########", CultureInfo.InvariantCulture));
                return;
            }
            if (obj is PdfName)
            {
                string v = ((PdfName)obj).Value;
                sb.Append('/');
                foreach (char ch in v)
                {
                    // Control bytes, space, non-ASCII, delimiters and '#' are written as #XX from
                    // the char's low byte. This is the inverse of ReadName, so "A B" is written as
                    // "/A#20B".
                    if (ch <= 32 || ch >= 127 || "()<>[]{}/%#".IndexOf(ch) >= 0)
                        sb.Append('#').Append(((int)ch & 0xff).ToString("X2", CultureInfo.InvariantCulture));
                    else
                        sb.Append(ch);
                }
                return;
            }
            if (obj is PdfStr)
            {
                // Strings are written as hex, so no literal-string escaping is needed; the bytes
                // "Hi" become "<4869>".
                sb.Append('<');
                foreach (byte b in ((PdfStr)obj).Bytes)
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                sb.Append('>');
                return;
            }
            if (obj is PdfRef)
            {
                sb.Append(((PdfRef)obj).Num.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append("0 R"); // nesneler kuşak 0 ile yazılır
                return;
            }
            if (obj is PdfArr)
            {
                sb.Append('[');
                List<PdfObj> items = ((PdfArr)obj).Items;
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    Serialize(sb, items[i]);
                }
                sb.Append(']');
                return;
            }
            if (obj is PdfDict)
            {
                sb.Append("<<");
                // Each key and its value are each followed by a space, which keeps tokens apart
                // however the values end.
                foreach (var kv in ((PdfDict)obj).Map)
                {
                    Serialize(sb, new PdfName { Value = kv.Key });
                    sb.Append(' ');
                    Serialize(sb, kv.Value);
                    sb.Append(' ');
                }
                sb.Append(">>");
                return;
            }
            if (obj is PdfStream)
            {
                // Akış sözlük içine gömülmez; yalnız sözlüğü yazılır.
                Serialize(sb, ((PdfStream)obj).Dict);
            }
        }

        /// <summary>
        /// Removes or replaces references to object numbers that are not in the kept map. In a
        /// dictionary the entry is removed, and in an array it becomes null. In a /Kids array it is
        /// removed. Under an /XObject resource dictionary, an empty form is created at that number
        /// instead. The two counters feed the repair note.
        /// </summary>
        private sealed class DanglingPruner
        {
            private readonly SortedDictionary<int, PdfObj> _objects;
            public int Removed;
            public int Placeholders;
            public DanglingPruner(SortedDictionary<int, PdfObj> objects) { _objects = objects; }

            /// <summary>
            /// parentKey is the dictionary key under which obj was found. Arrays pass their own key
            /// down to nested values, so a /Kids array keeps its meaning inside the recursion.
            /// </summary>
            public void Walk(PdfObj obj, string parentKey)
            {
                PdfStream st = obj as PdfStream;
                // For a stream only the dictionary is walked; its raw data is never examined.
                if (st != null) obj = st.Dict;
                PdfDict dict = obj as PdfDict;
                if (dict != null)
                {
                    // The key list is copied because entries may be removed while iterating.
                    foreach (string key in dict.Map.Keys.ToList())
                    {
                        PdfObj value = dict.Map[key];
                        PdfRef r = value as PdfRef;
                        if (r != null)
                        {
                            if (!_objects.ContainsKey(r.Num))
                            {
                                // Inside an /XObject dictionary, each key is a resource name used
                                // by page content, so the missing target is supplied rather than
                                // the name removed.
                                if (parentKey == "XObject")
                                {
                                    // Eksik resim: boş yer tutucu
                                    PdfDict form = new PdfDict();
                                    form.Map["Type"] = new PdfName { Value = "XObject" };
                                    form.Map["Subtype"] = new PdfName { Value = "Form" };
                                    form.Map["BBox"] = new PdfArr { Items = {
                                        new PdfNum { Value = 0, IsInt = true }, new PdfNum { Value = 0, IsInt = true },
                                        new PdfNum { Value = 1, IsInt = true }, new PdfNum { Value = 1, IsInt = true } } };
                                    // The placeholder is an empty form stream with a 1x1 BBox.
                                    // Because it now exists in the map, later references to the
                                    // same number are found and not counted again.
                                    _objects[r.Num] = new PdfStream { Dict = form, Raw = new byte[0] };
                                    Placeholders++;
                                }
                                else
                                {
                                    dict.Map.Remove(key);
                                    Removed++;
                                }
                            }
                        }
                        else
                        {
                            // The growth of Removed while walking this value is the number of
                            // references dropped under it. For /Kids that is the number of pages
                            // to take off /Count.
                            int removedBefore = Removed;
                            Walk(value, key);
                            if (key == "Kids") DropFromCount(dict, Removed - removedBefore);
                        }
                    }
                    return;
                }
                PdfArr arr = obj as PdfArr;
                if (arr != null)
                {
                    // Iterates from the end so that RemoveAt does not shift items that have not
                    // yet been visited.
                    for (int i = arr.Items.Count - 1; i >= 0; i--)
                    {
                        PdfRef r = arr.Items[i] as PdfRef;
                        if (r != null)
                        {
                            if (!_objects.ContainsKey(r.Num))
                            {
                                // Dizi kısaltılmaz (ör. [/Separation ad alternatif işlev]); yalnız Kids listesinden çıkarılır.
                                if (parentKey == "Kids") arr.Items.RemoveAt(i);
                                else arr.Items[i] = PdfNull.Instance;
                                Removed++;
                            }
                        }
                        else
                        {
                            // Nested arrays and dictionaries inherit the enclosing key.
                            Walk(arr.Items[i], parentKey);
                        }
                    }
                }
            }

            // Kids listesinden çıkarılan sayfalar düğümün ve üst düğümlerinin /Count değerinden düşülür.
            private void DropFromCount(PdfDict node, int pages)
            {
                // Walks up through /Parent references present in the map, subtracting from each
                // /Count and stopping at zero. For example, dropping 2 kids from a node with Count
                // 5 under a root with Count 10 leaves 3 and 8. The visited set ends the walk if
                // Parent links form a cycle.
                HashSet<PdfDict> visited = new HashSet<PdfDict>();
                while (pages > 0 && node != null && visited.Add(node))
                {
                    PdfNum count = node.Get("Count") as PdfNum;
                    if (count != null) node.Map["Count"] = new PdfNum { Value = Math.Max(0, count.Value - pages), IsInt = true };
                    PdfRef parent = node.Get("Parent") as PdfRef;
                    PdfObj next;
                    node = parent != null && _objects.TryGetValue(parent.Num, out next) ? next as PdfDict : null;
                }
            }
        }
    }

    /// <summary>
    /// PDF sözcük çözücü: boşlukları ve % yorumlarını atlar, düzenli karakter dizilerini okur.
    /// </summary>
    internal sealed class PdfLexer
    {
        /// <summary>
        /// Position is shared and moved by both the lexer and the PdfParser that reads from it.
        /// </summary>
        public PdfLexer(byte[] data, int position)
        {
            Data = data;
            Position = position;
        }

        public byte[] Data { get; }
        public int Position { get; set; }

        /// <summary>
        /// Reading this property moves Position past whitespace and comments.
        /// </summary>
        public bool AtEnd
        {
            get
            {
                SkipWhitespace();
                return Position >= Data.Length;
            }
        }

        /// <summary>
        /// Returns 0 at end of data; that value is whitespace and never equal to any delimiter the
        /// callers test for.
        /// </summary>
        public byte PeekByte()
        {
            SkipWhitespace();
            return Position < Data.Length ? Data[Position] : (byte)0;
        }

        /// <summary>
        /// Returns the run of regular bytes after any whitespace or comments. At a delimiter it
        /// returns an empty string and leaves Position where it is.
        /// </summary>
        public string ReadToken()
        {
            SkipWhitespace();
            int start = Position;
            while (Position < Data.Length && !IsWhitespace(Data[Position]) && !IsDelimiter(Data[Position]))
                Position++;
            return Encoding.GetEncoding(28591).GetString(Data, start, Position - start);
        }

        /// <summary>
        /// A '%' comment runs to CR or LF; the loop then skips that line end as whitespace.
        /// </summary>
        private void SkipWhitespace()
        {
            while (Position < Data.Length)
            {
                byte b = Data[Position];
                if (IsWhitespace(b)) { Position++; continue; }
                if (b != '%') return;
                while (Position < Data.Length && Data[Position] != '\n' && Data[Position] != '\r')
                    Position++;
            }
        }

        internal static bool IsWhitespace(byte b)
        {
            return b == 0x00 || b == 0x09 || b == 0x0A || b == 0x0C || b == 0x0D || b == 0x20;
        }

        internal static bool IsDelimiter(byte b)
        {
            return b == '(' || b == ')' || b == '<' || b == '>' || b == '[' || b == ']'
                || b == '{' || b == '}' || b == '/' || b == '%';
        }
    }

    /// <summary>
    /// PDF okuyucu: başlık, klasik xref tablosu, xref akışları (Flate + PNG öngörücü),
    /// /Prev zinciri, karma /XRefStm, nesne akışları. Xref bozuksa dosya "N G obj" için
    /// baştan sona taranır ve tablo yeniden kurulur.
    /// </summary>
    internal sealed class PdfDocument
    {
        // Xref girdisi: Type 0 boş, 1 dosyada (Offset), 2 nesne akışında (Stream, Index).
        private struct XrefEntry
        {
            public int Type;
            public long Offset;
            public int Stream;
            public int Index;
        }

        /// <summary>
        /// The whole input file; offsets in xref entries index into this array.
        /// </summary>
        private readonly byte[] _data;
        /// <summary>
        /// Maps each object number to where it is found; for type 1 the Offset is the byte position
        /// of "N G obj".
        /// </summary>
        private readonly Dictionary<int, XrefEntry> _entries = new Dictionary<int, XrefEntry>();
        /// <summary>
        /// Parsed objects by number, so each object is read and parsed at most once.
        /// </summary>
        private readonly Dictionary<int, PdfObj> _cache = new Dictionary<int, PdfObj>();
        /// <summary>
        /// Per object-stream number: the decoded data and a map from each contained object number
        /// to its position in that data.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<byte[], Dictionary<int, int>>> _objectStreams = new Dictionary<int, KeyValuePair<byte[], Dictionary<int, int>>>();
        /// <summary>
        /// Numbers currently being read. If one is requested again while it is loading, for example
        /// a stream whose Length refers to itself, an exception is thrown instead of recursing
        /// without end.
        /// </summary>
        private readonly HashSet<int> _loading = new HashSet<int>();
        /// <summary>
        /// Non-free object numbers in file order, filled by BuildOrder.
        /// </summary>
        private int[] _order = new int[0];

        private PdfDocument(byte[] data)
        {
            _data = data;
            Version = "?";
            Trailer = new PdfDict();
        }

        public string Version { get; private set; }
        public bool Encrypted { get; private set; }
        public bool XrefRebuilt { get; private set; }
        public bool HasObjectStreams { get; private set; }
        public PdfDict Trailer { get; private set; }

        public IEnumerable<int> ObjectNumbers
        {
            // Returns a copy, so callers cannot reorder the stored array.
            get { return (int[])_order.Clone(); }
        }

        /// <summary>
        /// The header is looked for in the first 1024 bytes. The version is up to 8 digits and dots
        /// after "%PDF-", so "%PDF-1.7" gives "1.7".
        /// </summary>
        public static PdfDocument Open(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            PdfDocument doc = new PdfDocument(data);
            int header = IndexOf(data, "%PDF-", 0, Math.Min(data.Length, 1024));
            if (header >= 0)
            {
                int p = header + 5, start = p;
                while (p < data.Length && p - start < 8 && (data[p] == '.' || (data[p] >= '0' && data[p] <= '9'))) p++;
                if (p > start) doc.Version = Encoding.ASCII.GetString(data, start, p - start);
            }

            bool ok;
            // The chain must parse, and every in-file entry must land on a matching "N G obj". An
            // exception counts the same as a failure, and both lead to Rebuild.
            try { ok = doc.ReadXrefChain() && doc.XrefLandsOnObjects(); }
            catch { ok = false; }
            if (!ok)
            {
                doc.Rebuild();
                // After a rebuild with no objects, the message depends on whether a header was
                // seen.
                if (doc._entries.Count == 0)
                    throw new InvalidOperationException(header < 0
                        ? "PDF başlığı yok; dosya PDF değil."
                        : "Dosyada hiç PDF nesnesi bulunamadı.");
            }
            doc.Encrypted = doc.Trailer.Get("Encrypt") != null;
            doc.HasObjectStreams = doc.HasObjectStreams || doc._entries.Values.Any(e => e.Type == 2);
            // The file order is computed only after all entries are final, including those added
            // by Rebuild.
            doc.BuildOrder();
            // If Root does not resolve to a dictionary, the last Type Catalog found in file order
            // becomes Root.
            if (!(doc.Resolve(doc.Trailer.Get("Root")) is PdfDict))
            {
                int catalog = doc.FindCatalog();
                if (catalog > 0) doc.Trailer.Map["Root"] = new PdfRef { Num = catalog, Gen = 0 };
            }
            return doc;
        }

        /// <summary>
        /// Free and unknown numbers return PdfNull and are not cached. A type 1 object whose header
        /// number differs from the requested number throws. The finally block clears the loading
        /// mark even when reading fails, so a later retry is not taken as a cycle.
        /// </summary>
        public PdfObj GetObject(int num)
        {
            PdfObj cached;
            if (_cache.TryGetValue(num, out cached)) return cached;
            XrefEntry entry;
            if (!_entries.TryGetValue(num, out entry) || entry.Type == 0) return PdfNull.Instance;
            if (!_loading.Add(num)) throw new InvalidOperationException("Nesne " + num + " kendine başvuruyor.");
            try
            {
                PdfObj obj;
                if (entry.Type == 1)
                {
                    int found;
                    obj = ReadIndirectAt(entry.Offset, out found);
                    if (found != num)
                        throw new InvalidOperationException("Nesne " + num + " xref'te gösterilen yerde değil.");
                }
                else
                {
                    obj = ReadFromObjectStream(num, entry);
                }
                _cache[num] = obj;
                return obj;
            }
            finally
            {
                _loading.Remove(num);
            }
        }

        /// <summary>
        /// Non-references pass through unchanged. References to missing, free or unreadable objects
        /// become null, because exceptions are caught here.
        /// </summary>
        public PdfObj Resolve(PdfObj o)
        {
            PdfRef r = o as PdfRef;
            if (r == null) return o;
            try
            {
                PdfObj v = GetObject(r.Num);
                return v is PdfNull ? null : v;
            }
            catch
            {
                return null;
            }
        }

        // ---------------- xref okuma ----------------

        private bool ReadXrefChain()
        {
            // Takes the last "startxref" in the file and reads the byte offset after it.
            int sx = LastIndexOf(_data, "startxref");
            if (sx < 0) return false;
            PdfLexer lexer = new PdfLexer(_data, sx + 9);
            long offset;
            if (!long.TryParse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture, out offset)) return false;

            HashSet<long> seen = new HashSet<long>();
            bool any = false;
            // Follows /Prev links from newest to oldest. An offset of zero, outside the data, or
            // already visited ends the loop, which also guards against cycles.
            while (offset > 0 && offset < _data.Length && seen.Add(offset))
            {
                Dictionary<int, XrefEntry> section = new Dictionary<int, XrefEntry>();
                PdfDict trailer = ReadXrefSection(offset, section);
                PdfNum xrefStm = trailer.Get("XRefStm") as PdfNum;
                // In a hybrid file the /XRefStm stream only fills numbers that the table leaves
                // absent or marks free.
                if (xrefStm != null && seen.Add((long)xrefStm.Value))
                {
                    // Karma dosya: tablonun boş ya da yazmadığı nesneler akıştadır.
                    Dictionary<int, XrefEntry> hybrid = new Dictionary<int, XrefEntry>();
                    ReadXrefSection((long)xrefStm.Value, hybrid);
                    foreach (KeyValuePair<int, XrefEntry> kv in hybrid)
                    {
                        XrefEntry old;
                        if (kv.Value.Type != 0 && (!section.TryGetValue(kv.Key, out old) || old.Type == 0))
                            section[kv.Key] = kv.Value;
                    }
                }
                // Yeni düzeltme eskisini ezer: zincir yeniden eskiye okunur, ilk gelen kalır.
                foreach (KeyValuePair<int, XrefEntry> kv in section)
                    if (!_entries.ContainsKey(kv.Key)) _entries[kv.Key] = kv.Value;
                // Trailer keys follow the same rule as entries: the newest section that sets a key
                // wins.
                foreach (KeyValuePair<string, PdfObj> kv in trailer.Map)
                    if (!Trailer.Map.ContainsKey(kv.Key)) Trailer.Map[kv.Key] = kv.Value;
                any = true;
                PdfNum prev = trailer.Get("Prev") as PdfNum;
                offset = prev == null ? 0 : (long)prev.Value;
            }
            return any;
        }

        /// <summary>
        /// A classic table is made of "first count" subsection headers, each followed by count
        /// lines read as offset, generation and n/f. The table ends at "trailer", whose dictionary
        /// is then parsed. Within one section, the first line for a number is kept.
        /// </summary>
        private PdfDict ReadXrefSection(long offset, Dictionary<int, XrefEntry> section)
        {
            PdfLexer lexer = new PdfLexer(_data, (int)offset);
            int save = lexer.Position;
            if (lexer.ReadToken() == "xref")
            {
                while (true)
                {
                    save = lexer.Position;
                    string token = lexer.ReadToken();
                    if (token == "trailer") break;
                    int first, count;
                    if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out first)
                        || !int.TryParse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture, out count))
                        throw new InvalidOperationException("Xref tablosu bozuk.");
                    for (int i = 0; i < count; i++)
                    {
                        long off = long.Parse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture);
                        lexer.ReadToken(); // kuşak
                        string kind = lexer.ReadToken();
                        if (kind != "n" && kind != "f") throw new InvalidOperationException("Xref tablosu bozuk.");
                        if (!section.ContainsKey(first + i))
                            section[first + i] = new XrefEntry { Type = kind == "n" ? 1 : 0, Offset = off };
                    }
                }
                PdfDict trailer = new PdfParser(lexer, this).ParseObject() as PdfDict;
                if (trailer == null) throw new InvalidOperationException("Trailer sözlüğü okunamadı.");
                return trailer;
            }

            // Xref akışı: "N G obj <</Type/XRef ...>> stream"
            int num;
            // An xref stream is an indirect object whose Type is XRef; its decoded rows hold
            // fixed-width big-endian fields.
            PdfStream stream = ReadIndirectAt(offset, out num) as PdfStream;
            PdfName type = stream == null ? null : stream.Dict.Get("Type") as PdfName;
            if (type == null || type.Value != "XRef") throw new InvalidOperationException("Xref bulunamadı.");
            PdfArr w = stream.Dict.Get("W") as PdfArr;
            if (w == null || w.Items.Count < 3) throw new InvalidOperationException("Xref akışında /W yok.");
            // /W gives the byte width of each of the three fields; a non-number width counts as
            // zero.
            int[] widths = w.Items.Take(3).Select(x => x is PdfNum ? (int)((PdfNum)x).Value : 0).ToArray();
            int rowLength = widths.Sum();
            PdfNum size = stream.Dict.Get("Size") as PdfNum;
            PdfArr index = stream.Dict.Get("Index") as PdfArr;
            // /Index holds pairs of first number and count; without it, one range covers 0 to
            // Size.
            List<int> ranges = index != null
                ? index.Items.Select(x => x is PdfNum ? (int)((PdfNum)x).Value : 0).ToList()
                : new List<int> { 0, size == null ? 0 : (int)size.Value };
            byte[] rows = Decode(stream);
            int pos = 0;
            for (int r = 0; r + 1 < ranges.Count; r += 2)
            {
                // Also stops once the decoded rows run out, so a short stream yields fewer entries
                // instead of reading past the end.
                for (int i = 0; i < ranges[r + 1] && pos + rowLength <= rows.Length; i++)
                {
                    // A zero-width type field means type 1. For example, with W [1 2 1] the row 01
                    // 00 2A 00 is an in-file object at offset 42.
                    long f1 = widths[0] == 0 ? 1 : ReadBigEndian(rows, pos, widths[0]);
                    long f2 = ReadBigEndian(rows, pos + widths[0], widths[1]);
                    long f3 = ReadBigEndian(rows, pos + widths[0] + widths[1], widths[2]);
                    pos += rowLength;
                    int objNum = ranges[r] + i;
                    if (section.ContainsKey(objNum)) continue;
                    if (f1 == 1) section[objNum] = new XrefEntry { Type = 1, Offset = f2 };
                    else if (f1 == 2) section[objNum] = new XrefEntry { Type = 2, Stream = (int)f2, Index = (int)f3 };
                    else section[objNum] = new XrefEntry { Type = 0 };
                }
            }
            return stream.Dict;
        }

        /// <summary>
        /// Reads width bytes most significant first; a width of 0 yields 0.
        /// </summary>
        private static long ReadBigEndian(byte[] data, int pos, int width)
        {
            long v = 0;
            for (int i = 0; i < width; i++) v = (v << 8) | data[pos + i];
            return v;
        }

        /// <summary>
        /// Checks that every in-file entry points inside the data at "num gen obj" with the entry's
        /// own number. An offset of 0 or past the end fails the check.
        /// </summary>
        private bool XrefLandsOnObjects()
        {
            foreach (KeyValuePair<int, XrefEntry> kv in _entries)
            {
                if (kv.Value.Type != 1) continue;
                if (kv.Value.Offset <= 0 || kv.Value.Offset >= _data.Length) return false;
                PdfLexer lexer = new PdfLexer(_data, (int)kv.Value.Offset);
                int num, gen;
                if (!int.TryParse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture, out num) || num != kv.Key
                    || !int.TryParse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture, out gen)
                    || lexer.ReadToken() != "obj")
                    return false;
            }
            return true;
        }

        // Xref kullanılamıyor: dosyadaki her "N G obj" bulunur, sonuncusu geçerlidir.
        private void Rebuild()
        {
            // Starts from scratch: entries, cache and object-stream data from the failed chain are
            // cleared. Each "num gen obj" found by scanning overwrites earlier ones for the same
            // number, so the last definition in the file wins, as with appended updates.
            XrefRebuilt = true;
            _entries.Clear();
            _cache.Clear();
            _objectStreams.Clear();
            byte[] data = _data;
            for (int i = IndexOf(data, "obj", 0, data.Length); i >= 0; i = IndexOf(data, "obj", i + 3, data.Length))
            {
                // "obj" must be followed by whitespace, a delimiter or the end of data.
                if (i + 3 < data.Length && !PdfLexer.IsWhitespace(data[i + 3]) && !PdfLexer.IsDelimiter(data[i + 3])) continue;
                int p = i - 1;
                int genEnd, numEnd, numStart;
                // The byte before "obj" must be whitespace, which rules out "endobj".
                if (p < 0 || !PdfLexer.IsWhitespace(data[p])) continue;
                while (p >= 0 && PdfLexer.IsWhitespace(data[p])) p--;
                genEnd = p;
                while (p >= 0 && data[p] >= '0' && data[p] <= '9') p--;
                // The generation must be one or more digits preceded by whitespace.
                if (p == genEnd || p < 0 || !PdfLexer.IsWhitespace(data[p])) continue;
                while (p >= 0 && PdfLexer.IsWhitespace(data[p])) p--;
                numEnd = p;
                while (p >= 0 && data[p] >= '0' && data[p] <= '9') p--;
                if (p == numEnd) continue;
                // The object number must start the data or follow whitespace or a delimiter. For
                // example, "\n12 0 obj" records object 12 at the offset of its '1'.
                if (p >= 0 && !PdfLexer.IsWhitespace(data[p]) && !PdfLexer.IsDelimiter(data[p])) continue;
                numStart = p + 1;
                int num;
                // Numbers too large for int are skipped.
                if (!int.TryParse(Encoding.ASCII.GetString(data, numStart, numEnd - numStart + 1), NumberStyles.None, CultureInfo.InvariantCulture, out num))
                    continue;
                _entries[num] = new XrefEntry { Type = 1, Offset = numStart };
            }

            PdfDict trailer = new PdfDict();
            // Each "trailer" keyword is tried in file order; keys from later trailers overwrite
            // earlier ones, and dictionaries that fail to parse are ignored.
            for (int i = IndexOf(data, "trailer", 0, data.Length); i >= 0; i = IndexOf(data, "trailer", i + 7, data.Length))
            {
                try
                {
                    PdfDict t = new PdfParser(new PdfLexer(data, i + 7), this).ParseObject() as PdfDict;
                    if (t != null) foreach (KeyValuePair<string, PdfObj> kv in t.Map) trailer.Map[kv.Key] = kv.Value;
                }
                catch { }
            }

            // Streams are visited in offset order. Xref streams supply Root, Info, ID and Encrypt,
            // with later ones winning. Object streams register their members unless a direct
            // definition already exists for that number.
            foreach (int num in _entries.Keys.OrderBy(n => _entries[n].Offset).ToList())
            {
                PdfStream st;
                try { st = GetObject(num) as PdfStream; } catch { continue; }
                PdfName type = st == null ? null : st.Dict.Get("Type") as PdfName;
                if (type == null) continue;
                if (type.Value == "XRef")
                {
                    foreach (string key in new[] { "Root", "Info", "ID", "Encrypt" })
                        if (st.Dict.Get(key) != null) trailer.Map[key] = st.Dict.Get(key);
                }
                else if (type.Value == "ObjStm")
                {
                    HasObjectStreams = true;
                    try
                    {
                        int i = 0;
                        // Index is the position in the loaded offset map; lookups go by number,
                        // and BuildOrder uses Index only for sorting.
                        foreach (int inner in LoadObjectStream(num).Value.Keys)
                        {
                            if (!_entries.ContainsKey(inner))
                                _entries[inner] = new XrefEntry { Type = 2, Stream = num, Index = i };
                            i++;
                        }
                    }
                    catch { }
                }
            }
            // The rebuilt keys overwrite anything left in Trailer by the failed chain read.
            foreach (KeyValuePair<string, PdfObj> kv in trailer.Map)
                Trailer.Map[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Sort key: an in-file object gets its offset times 65536. A member of an in-file object
        /// stream gets the stream's key plus 1 plus its index, capped so it stays below the next
        /// offset. A stream at offset 1000 has key 65,536,000, and its member with index 3 has
        /// 65,536,004. Members of streams that are not in the file sort last, then by number.
        /// </summary>
        private void BuildOrder()
        {
            Func<int, long> offsetOf = n =>
            {
                XrefEntry e = _entries[n];
                if (e.Type == 1) return e.Offset * 65536;
                XrefEntry s;
                return _entries.TryGetValue(e.Stream, out s) && s.Type == 1 ? s.Offset * 65536 + 1 + Math.Min(e.Index, 65534) : long.MaxValue;
            };
            _order = _entries.Where(kv => kv.Value.Type != 0).Select(kv => kv.Key)
                .OrderBy(offsetOf).ThenBy(n => n).ToArray();
        }

        /// <summary>
        /// Returns the last Type Catalog dictionary in file order, or 0 if none. Objects that fail
        /// to read are skipped.
        /// </summary>
        private int FindCatalog()
        {
            int found = 0;
            foreach (int num in _order)
            {
                PdfDict d;
                try { d = GetObject(num) as PdfDict; } catch { continue; }
                PdfName type = d == null ? null : d.Get("Type") as PdfName;
                if (type != null && type.Value == "Catalog") found = num;
            }
            return found;
        }

        // ---------------- nesne okuma ----------------

        // "N G obj" ve ardından gelen nesneyi okur; "stream" gelirse ham (kodlu) veriyi alır.
        private PdfObj ReadIndirectAt(long offset, out int num)
        {
            // Expects "num gen obj" at the offset; the generation is read but not used.
            PdfLexer lexer = new PdfLexer(_data, (int)offset);
            int gen;
            if (!int.TryParse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture, out num)
                || !int.TryParse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture, out gen)
                || lexer.ReadToken() != "obj")
                throw new InvalidOperationException("Nesne başlığı (N G obj) bulunamadı: konum " + offset + ".");
            PdfObj obj = new PdfParser(lexer, this).ParseObject();
            PdfDict dict = obj as PdfDict;
            if (dict == null) return obj;
            // Looks ahead for "stream" after a dictionary and restores the position if it isn't
            // there.
            int save = lexer.Position;
            if (lexer.ReadToken() != "stream")
            {
                lexer.Position = save;
                return obj;
            }
            int start = lexer.Position;
            // The data begins after an optional CR and an optional LF that follow the keyword.
            if (start < _data.Length && _data[start] == '\r') start++;
            if (start < _data.Length && _data[start] == '\n') start++;

            int length = -1;
            PdfObj lengthObj = dict.Get("Length");
            // An indirect /Length is read through GetObject, so a self-reference is caught by the
            // loading set and treated as an unknown length.
            if (lengthObj is PdfRef)
            {
                try { lengthObj = GetObject(((PdfRef)lengthObj).Num); } catch { lengthObj = null; }
            }
            if (lengthObj is PdfNum) length = (int)((PdfNum)lengthObj).Value;
            // The declared length is trusted only if it fits in the data and "endstream" follows
            // it. Otherwise the data runs up to the next "endstream", minus one CRLF, LF or CR.
            // For "stream\r\nABC\r\nendstream" that gives a length of 3.
            if (length < 0 || start + (long)length > _data.Length || !EndstreamFollows(start + length))
            {
                int end = IndexOf(_data, "endstream", start, _data.Length);
                if (end < 0) end = _data.Length;
                else if (end > start && _data[end - 1] == '\n') end -= end - 1 > start && _data[end - 2] == '\r' ? 2 : 1;
                else if (end > start && _data[end - 1] == '\r') end--;
                length = end - start;
            }
            byte[] raw = new byte[length];
            Buffer.BlockCopy(_data, start, raw, 0, length);
            return new PdfStream { Dict = dict, Raw = raw };
        }

        private bool EndstreamFollows(int pos)
        {
            PdfLexer lexer = new PdfLexer(_data, pos);
            return lexer.ReadToken() == "endstream";
        }

        /// <summary>
        /// Parses the object at its recorded position in the decoded stream data, using a lexer
        /// over that data.
        /// </summary>
        private PdfObj ReadFromObjectStream(int num, XrefEntry entry)
        {
            KeyValuePair<byte[], Dictionary<int, int>> stm = LoadObjectStream(entry.Stream);
            int offset;
            if (!stm.Value.TryGetValue(num, out offset))
                throw new InvalidOperationException("Nesne " + num + " nesne akışında (" + entry.Stream + ") yok.");
            return new PdfParser(new PdfLexer(stm.Key, offset), this).ParseObject();
        }

        // Nesne akışını açar: çözülmüş veri ve nesne numarası → veri içindeki konum.
        private KeyValuePair<byte[], Dictionary<int, int>> LoadObjectStream(int streamNum)
        {
            // Decoded once per stream and cached. The header holds N pairs of object number and
            // offset, with offsets relative to /First. For example, with First 20 the pair "7 15"
            // puts object 7 at 35. A repeated number keeps its first offset.
            KeyValuePair<byte[], Dictionary<int, int>> loaded;
            if (_objectStreams.TryGetValue(streamNum, out loaded)) return loaded;
            PdfStream stream = GetObject(streamNum) as PdfStream;
            if (stream == null) throw new InvalidOperationException("Nesne akışı " + streamNum + " okunamadı.");
            byte[] data = Decode(stream);
            int n = (int)(((PdfNum)stream.Dict.Get("N")).Value);
            int first = (int)(((PdfNum)stream.Dict.Get("First")).Value);
            PdfLexer lexer = new PdfLexer(data, 0);
            Dictionary<int, int> offsets = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int objNum = int.Parse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture);
                int objOffset = int.Parse(lexer.ReadToken(), NumberStyles.None, CultureInfo.InvariantCulture);
                if (!offsets.ContainsKey(objNum)) offsets[objNum] = first + objOffset;
            }
            loaded = new KeyValuePair<byte[], Dictionary<int, int>>(data, offsets);
            _objectStreams[streamNum] = loaded;
            return loaded;
        }

        // Akış verisini çözer (FlateDecode + PNG öngörücü); xref ve nesne akışları için.
        private byte[] Decode(PdfStream stream)
        {
            // Used for xref and object streams only. /Filter may be a single name or an array, and
            // /DecodeParms is matched to each filter by its index. Any filter other than Flate
            // throws.
            PdfObj filter = Resolve(stream.Dict.Get("Filter"));
            PdfObj parms = Resolve(stream.Dict.Get("DecodeParms"));
            List<PdfObj> filters = filter is PdfArr ? ((PdfArr)filter).Items : filter == null ? new List<PdfObj>() : new List<PdfObj> { filter };
            byte[] data = stream.Raw;
            for (int i = 0; i < filters.Count; i++)
            {
                string name = (Resolve(filters[i]) as PdfName)?.Value;
                PdfDict p = parms is PdfArr ? Resolve(((PdfArr)parms).Items.ElementAtOrDefault(i)) as PdfDict : parms as PdfDict;
                if (name != "FlateDecode" && name != "Fl")
                    throw new InvalidOperationException("Desteklenmeyen akış filtresi: " + name);
                data = Unpredict(Inflate(data), p);
            }
            return data;
        }

        /// <summary>
        /// Skips the 2-byte zlib header so that DeflateStream can read the raw deflate data that
        /// follows. For a truncated stream, whatever was inflated is returned; the exception is
        /// rethrown only if nothing came out.
        /// </summary>
        private static byte[] Inflate(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                try
                {
                    using (MemoryStream input = new MemoryStream(data, 2, Math.Max(0, data.Length - 2)))
                    using (DeflateStream inflater = new DeflateStream(input, CompressionMode.Decompress))
                        inflater.CopyTo(output);
                }
                catch (Exception)
                {
                    // Kesik akış: çözülebilen kadarı kullanılır.
                    if (output.Length == 0) throw;
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Only PNG predictors (10 and up) are undone. Each row is one filter-type byte followed by
        /// rowLength bytes. For xref rows with Columns 5, Colors 1 and 8 bits, rowLength is 5 and
        /// bpp is 1, so the data is read in 6-byte chunks. Type 0 and unknown types leave bytes
        /// unchanged, and a trailing partial row is dropped.
        /// </summary>
        private byte[] Unpredict(byte[] data, PdfDict parms)
        {
            PdfNum predictor = parms == null ? null : Resolve(parms.Get("Predictor")) as PdfNum;
            if (predictor == null || predictor.Value < 10) return data;
            PdfNum columnsObj = Resolve(parms.Get("Columns")) as PdfNum;
            PdfNum colorsObj = Resolve(parms.Get("Colors")) as PdfNum;
            PdfNum bitsObj = Resolve(parms.Get("BitsPerComponent")) as PdfNum;
            int columns = columnsObj == null ? 1 : (int)columnsObj.Value;
            int colors = colorsObj == null ? 1 : (int)colorsObj.Value;
            int bits = bitsObj == null ? 8 : (int)bitsObj.Value;
            int bpp = Math.Max(1, colors * bits / 8);
            int rowLength = (columns * colors * bits + 7) / 8;
            // The row above the first row is taken as all zeros.
            byte[] previous = new byte[rowLength];
            using (MemoryStream output = new MemoryStream())
            {
                for (int pos = 0; pos + 1 + rowLength <= data.Length; pos += rowLength + 1)
                {
                    byte type = data[pos];
                    byte[] row = new byte[rowLength];
                    Buffer.BlockCopy(data, pos + 1, row, 0, rowLength);
                    for (int i = 0; i < rowLength; i++)
                    {
                        int left = i >= bpp ? row[i - bpp] : 0;
                        int up = previous[i];
                        int upLeft = i >= bpp ? previous[i - bpp] : 0;
                        switch (type)
                        {
                            case 1: row[i] = (byte)(row[i] + left); break;
                            case 2: row[i] = (byte)(row[i] + up); break;
                            case 3: row[i] = (byte)(row[i] + ((left + up) >> 1)); break;
                            case 4:
                                // Paeth: picks whichever of left, up or upper-left is closest to
                                // left + up - upLeft, preferring left, then up, on ties.
                                int pa = Math.Abs(up - upLeft), pb = Math.Abs(left - upLeft), pc = Math.Abs(left + up - 2 * upLeft);
                                row[i] = (byte)(row[i] + (pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft));
                                break;
                        }
                    }
                    output.Write(row, 0, rowLength);
                    previous = row;
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns the first start position at or after start where text fits before end, or -1.
        /// Characters are compared to bytes by numeric value.
        /// </summary>
        private static int IndexOf(byte[] data, string text, int start, int end)
        {
            byte first = (byte)text[0];
            end = Math.Min(end, data.Length) - text.Length;
            for (int i = Math.Max(0, start); i <= end; i++)
            {
                if (data[i] != first) continue;
                int k = 1;
                while (k < text.Length && data[i + k] == text[k]) k++;
                if (k == text.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Scans backwards from the end, so the match nearest the end of the file is returned.
        /// </summary>
        private static int LastIndexOf(byte[] data, string text)
        {
            for (int i = data.Length - text.Length; i >= 0; i--)
            {
                int k = 0;
                while (k < text.Length && data[i + k] == text[k]) k++;
                if (k == text.Length) return i;
            }
            return -1;
        }
    }
}
