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
    internal sealed class PdfParser
    {
        private readonly PdfLexer _lexer;
        private readonly PdfDocument _document;

        public PdfParser(PdfLexer lexer, PdfDocument document)
        {
            _lexer = lexer;
            _document = document;
        }

        public PdfObj ParseObject()
        {
            return ParseObject(0);
        }

        private PdfObj ParseObject(int depth)
        {
            if (depth > 64)
                throw new InvalidOperationException("PDF nesnesi çok iç içe.");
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
            return new PdfName { Value = "?" + token };
        }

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

        private static int HexValue(byte b)
        {
            if (b >= '0' && b <= '9') return b - '0';
            if (b >= 'a' && b <= 'f') return b - 'a' + 10;
            if (b >= 'A' && b <= 'F') return b - 'A' + 10;
            return -1;
        }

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
                if (name == null || name.Value.StartsWith("?"))
                    throw new InvalidOperationException("Sözlük anahtarı bekleniyordu.");
                if (_lexer.PeekByte() == '>' && _lexer.Position + 1 < data.Length && data[_lexer.Position + 1] == '>')
                {
                    dict.Map[name.Value] = PdfNull.Instance;
                    continue;
                }
                dict.Map[name.Value] = ParseObject(depth + 1);
            }
            return dict;
        }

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
        public static byte[] Normalize(PdfDocument doc)
        {
            string notes;
            return Normalize(doc, out notes);
        }

        public static byte[] Normalize(PdfDocument doc, out string notes)
        {
            if (doc.Encrypted)
                throw new InvalidOperationException(
                    "Şifreli PDF onarılamaz (içerik çözülemiyor). Önce şifreyi/izinleri kaldırın.");
            List<string> repairs = new List<string>();

            SortedDictionary<int, PdfObj> objects = new SortedDictionary<int, PdfObj>();
            List<int> missing = new List<int>();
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
                    if (d.Get("Linearized") != null)
                        continue;
                }
                objects[num] = o;
            }
            if (missing.Count > 0)
                repairs.Add(missing.Count + " nesne okunamadığı için atlandı ("
                    + string.Join(", ", missing.Take(8)) + (missing.Count > 8 ? "…" : "") + ").");

            PdfObj root = doc.Trailer.Get("Root");
            int nextNum = objects.Count == 0 ? 0 : objects.Keys.Max();

            // Sayfa ağacı (Root/Pages) kaybolduysa ama Type=/Page nesneleri bulunduysa:
            if (!PageTreeHasPages(doc, objects, root))
            {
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
                    catalog = CloneDict(catalog);
                    catalog.Map["Pages"] = pagesRef;
                    objects[catalogNum] = catalog;
                    root = new PdfRef { Num = catalogNum, Gen = 0 };
                    repairs.Add("Kayıp sayfa ağacı yeniden kuruldu: " + pageNums.Count
                        + " sayfa, nesne numarası sırasıyla"
                        + (pageNums.Count > 1 ? " (sayfa sırası kontrol edilmeli)" : "") + ".");
                }
            }

            DanglingPruner pruner = new DanglingPruner(objects);
            foreach (int num in objects.Keys.ToList())
                pruner.Walk(objects[num], null);
            if (pruner.Removed > 0 || pruner.Placeholders > 0)
                repairs.Add("Dosya eksik/kesik görünüyor: bulunamayan " + (pruner.Removed + pruner.Placeholders)
                    + " nesneye giden başvuru temizlendi"
                    + (pruner.Placeholders > 0 ? " (" + pruner.Placeholders + " görsel boş yer tutucuyla değiştirildi; o görseller dosyada yok)" : "")
                    + ".");

            foreach (int num in objects.Keys.ToList())
            {
                PdfStream st = objects[num] as PdfStream;
                if (st == null) continue;
                PdfName t = st.Dict.Get("Type") as PdfName;
                if (t == null || t.Value != "Metadata" || st.Dict.Get("Filter") != null)
                    continue;
                byte[] trimmed = TrimXmpAncestors(st.Raw);
                if (trimmed != null)
                {
                    repairs.Add("Şişmiş XMP üst verisi ("
                        + (st.Raw.Length / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture)
                        + " MB, Photoshop belge ataları listesi) temizlendi; görsel ve yazı etkilenmez.");
                    objects[num] = new PdfStream { Dict = st.Dict, Raw = trimmed };
                }
            }

            using (MemoryStream output = new MemoryStream())
            {
                WriteAscii(output, "%PDF-" + (doc.Version == "?" ? "1.7" : doc.Version) + "\n%âãÏÓ\n");
                Dictionary<int, long> offsets = new Dictionary<int, long>();
                foreach (KeyValuePair<int, PdfObj> kv in objects)
                {
                    int num = kv.Key;
                    PdfObj obj = kv.Value;
                    PdfStream st = obj as PdfStream;
                    offsets[num] = output.Position;
                    WriteAscii(output, num.ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
                    if (st != null)
                    {
                        PdfDict d = CloneDict(st.Dict);
                        d.Map["Length"] = new PdfNum { Value = st.Raw.Length, IsInt = true };
                        Write(output, d);
                        WriteAscii(output, "\nstream\n");
                        output.Write(st.Raw, 0, st.Raw.Length);
                        WriteAscii(output, "\nendstream");
                    }
                    else
                    {
                        Write(output, obj);
                    }
                    WriteAscii(output, "\nendobj\n");
                }

                long xrefPos = output.Position;
                int maxNum = objects.Count == 0 ? 0 : objects.Keys.Max();
                int size = maxNum + 1;
                WriteAscii(output, "xref\n0 " + size.ToString(CultureInfo.InvariantCulture) + "\n");
                for (int i = 0; i < size; i++)
                {
                    if (i == 0)
                    {
                        WriteAscii(output, "0000000000 65535 f \n");
                        continue;
                    }
                    long off;
                    if (offsets.TryGetValue(i, out off))
                        WriteAscii(output, off.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                    else
                        WriteAscii(output, "0000000000 00000 f \n");
                }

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
                WriteAscii(output, "\nstartxref\n" + xrefPos.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");

                notes = string.Join(" ", repairs);
                return output.ToArray();
            }
        }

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

        private static PdfDict CloneDict(PdfDict source)
        {
            PdfDict copy = new PdfDict();
            foreach (KeyValuePair<string, PdfObj> kv in source.Map)
                copy.Map[kv.Key] = kv.Value;
            return copy;
        }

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
                if (node == null || !visited.Add(node)) continue;
                PdfName type = node.Get("Type") as PdfName;
                PdfArr kids = node.Get("Kids") as PdfArr;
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

        private static void Serialize(StringBuilder sb, PdfObj obj)
        {
            if (obj == null || obj is PdfNull) { sb.Append("null"); return; }
            if (obj is PdfBool) { sb.Append(((PdfBool)obj).Value ? "true" : "false"); return; }
            if (obj is PdfNum)
            {
                PdfNum n = (PdfNum)obj;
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
                    if (ch <= 32 || ch >= 127 || "()<>[]{}/%#".IndexOf(ch) >= 0)
                        sb.Append('#').Append(((int)ch & 0xff).ToString("X2", CultureInfo.InvariantCulture));
                    else
                        sb.Append(ch);
                }
                return;
            }
            if (obj is PdfStr)
            {
                sb.Append('<');
                foreach (byte b in ((PdfStr)obj).Bytes)
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                sb.Append('>');
                return;
            }
            if (obj is PdfRef)
            {
                sb.Append(((PdfRef)obj).Num.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(((PdfRef)obj).Gen.ToString(CultureInfo.InvariantCulture)).Append(" R");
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

        private sealed class DanglingPruner
        {
            private readonly SortedDictionary<int, PdfObj> _objects;
            public int Removed;
            public int Placeholders;
            public DanglingPruner(SortedDictionary<int, PdfObj> objects) { _objects = objects; }

            public void Walk(PdfObj obj, string parentKey)
            {
                PdfStream st = obj as PdfStream;
                if (st != null) obj = st.Dict;
                PdfDict dict = obj as PdfDict;
                if (dict != null)
                {
                    foreach (string key in dict.Map.Keys.ToList())
                    {
                        PdfObj value = dict.Map[key];
                        PdfRef r = value as PdfRef;
                        if (r != null)
                        {
                            if (!_objects.ContainsKey(r.Num))
                            {
                                if (parentKey == "XObject")
                                {
                                    // Eksik resim: boş yer tutucu
                                    PdfDict form = new PdfDict();
                                    form.Map["Type"] = new PdfName { Value = "XObject" };
                                    form.Map["Subtype"] = new PdfName { Value = "Form" };
                                    form.Map["BBox"] = new PdfArr { Items = {
                                        new PdfNum { Value = 0, IsInt = true }, new PdfNum { Value = 0, IsInt = true },
                                        new PdfNum { Value = 1, IsInt = true }, new PdfNum { Value = 1, IsInt = true } } };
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
                            Walk(value, key);
                        }
                    }
                    return;
                }
                PdfArr arr = obj as PdfArr;
                if (arr != null)
                {
                    for (int i = arr.Items.Count - 1; i >= 0; i--)
                    {
                        PdfRef r = arr.Items[i] as PdfRef;
                        if (r != null)
                        {
                            if (!_objects.ContainsKey(r.Num))
                            {
                                arr.Items.RemoveAt(i);
                                Removed++;
                            }
                        }
                        else
                        {
                            Walk(arr.Items[i], parentKey);
                        }
                    }
                }
            }
        }
    }
}
