/*
 * Extracts the font families used in a CorelDRAW drawing, plus a charset code for each, from
 * either of two container layouts. Read checks the first four bytes of the file. A zip package
 * goes through ReadZip, which sends the binary font table to ParseFontTable and the text-style
 * data entries to ParseTextStyleJson. A RIFF file goes through ParseRiff, which scans the raw
 * bytes and every inflated CPng block with ScanFntt. The results are CdrFontEntry objects, and
 * UsedFamilies reduces them to distinct names, dropping script-default entries through
 * IsScriptDefault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VallaBex.Addin
{
    public static class CdrFontTable
    {
        /// <summary>
        /// Charset codes that IsScriptDefault treats as script defaults; ParseTextStyleJson assigns
        /// 128 and 178 from this set to fonts found under farEast/asian and RTL sections.
        /// </summary>
        private static readonly int[] AsianOrRtlCharsets = { 128, 129, 130, 134, 136, 177, 178 };
        /// <summary>
        /// Captures a JSON "font" string value of 1 to 80 quote-free characters; group 1 is still
        /// raw, so JSON escapes such as \/ remain in it.
        /// </summary>
        private static readonly Regex FontProperty = new Regex("\"font\"\\s*:\\s*\"([^\"]{1,80})\"", RegexOptions.Compiled);
        /// <summary>
        /// The charset must be a quoted string of one to three digits; an unquoted number is not
        /// matched, and three digits always parse as an int.
        /// </summary>
        private static readonly Regex CharsetProperty = new Regex("\"charset\"\\s*:\\s*\"(\\d{1,3})\"", RegexOptions.Compiled);
        /// <summary>
        /// The trailing $ makes this match only a key whose colon ends the inspected text, that is,
        /// the key that directly owns the object that follows.
        /// </summary>
        private static readonly Regex SectionKey = new Regex("\"(\\w+)\"\\s*:\\s*$", RegexOptions.Compiled);

        public static bool IsAsianOrRtlCharset(int charset) { return AsianOrRtlCharsets.Contains(charset); }

        /// <summary>
        /// Returns an empty list when the path is blank or missing, the file has fewer than four
        /// bytes, the signature is neither zip nor RIFF, or any exception is thrown while reading
        /// or parsing.
        /// </summary>
        public static List<CdrFontEntry> Read(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new List<CdrFontEntry>();
                byte[] head = new byte[4];
                // The header stream is closed before dispatching, because ReadZip and
                // File.ReadAllBytes open the file again.
                using (var fs = File.OpenRead(path)) { if (fs.Read(head, 0, 4) < 4) return new List<CdrFontEntry>(); }
                if (head[0] == 0x50 && head[1] == 0x4B) return ReadZip(path);  // PK — zip
                if (head[0] == 0x52 && head[1] == 0x49 && head[2] == 0x46 && head[3] == 0x46) return ParseRiff(File.ReadAllBytes(path));  // RIFF
            }
            catch { /* sessizce geç */ }
            return new List<CdrFontEntry>();
        }

        /// <summary>
        /// Keeps the first-seen order and the first spelling: "Arial" followed by "arial " yields
        /// only "Arial", because the set ignores case and names are trimmed before the check.
        /// </summary>
        public static List<string> UsedFamilies(IEnumerable<CdrFontEntry> entries)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrWhiteSpace(e.Family) || e.IsScriptDefault) continue;  // System/Default hariç
                string n = e.Family.Trim();
                if (seen.Add(n)) list.Add(n);
            }
            return list;
        }

        // ==================== zip ====================
        private static List<CdrFontEntry> ReadZip(string path)
        {
            // Only the entry font/fontTable.dat and .dat entries under content/data/ are read. A
            // failure inside one entry's parser drops only that entry, but an error opening the
            // archive reaches Read's catch.
            var result = new List<CdrFontEntry>();
            using (var fs = File.OpenRead(path))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                foreach (var e in zip.Entries)
                {
                    // Backslashes are normalised so that entries stored with Windows separators
                    // still match the forward-slash paths below.
                    string p = e.FullName.Replace('\\', '/');
                    bool fontTable = string.Equals(p, "font/fontTable.dat", StringComparison.OrdinalIgnoreCase);
                    bool textStyle = p.StartsWith("content/data/", StringComparison.OrdinalIgnoreCase) && p.EndsWith(".dat", StringComparison.OrdinalIgnoreCase);
                    if (!fontTable && !textStyle) continue;
                    // ZipArchiveEntry.Length is the uncompressed size, so this cap bounds the
                    // memory buffer filled below.
                    if (e.Length > 64 * 1024 * 1024) continue;  // aşırı büyük entry'i atla
                    byte[] raw;
                    using (var s = e.Open())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        raw = ms.ToArray();
                    }
                    try
                    {
                        // The font table is binary and goes to ParseFontTable; every other kept
                        // entry is decoded as UTF-8 text and scanned as JSON.
                        result.AddRange(fontTable ? ParseFontTable(raw) : ParseTextStyleJson(Encoding.UTF8.GetString(raw)));
                    }
                    catch { /* bozuk entry'i atla */ }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses regular expressions instead of a JSON parser. Each "font" value becomes one entry,
        /// so duplicates stay in the list. The charset comes from the enclosing object or, failing
        /// that, from the section key just before it.
        /// </summary>
        public static List<CdrFontEntry> ParseTextStyleJson(string text)
        {
            // Metni "font":"..." çiftlerinin çevresiyle tarayıp,
            // yanındaki charset'i (varsa) ve üstteki bölüm anahtarını (farEast/asian/RTL) okuyarak bul.
            var entries = new List<CdrFontEntry>();
            if (string.IsNullOrEmpty(text)) return entries;
            foreach (Match m in FontProperty.Matches(text))
            {
                // Unescapes \/ before cleaning; a name that CleanName rejects (empty or containing
                // control characters) is skipped.
                var fam = CleanName(m.Groups[1].Value.Replace(@"\/", "/"));
                if (fam == null) continue;
                // Nesne sınırı: geriye { bul, ileriye } bul.
                int start = text.LastIndexOf('{', m.Index);
                int end = text.IndexOf('}', m.Index + m.Length);
                // A brace more than 4000 characters away is treated as not belonging to this
                // value, and a window of 400 characters on each side is used instead.
                if (start < 0 || start < m.Index - 4000) start = Math.Max(0, m.Index - 400);
                if (end < 0 || end > m.Index + 4000) end = Math.Min(text.Length - 1, m.Index + 400);
                // Example: with no braces and the match at index 1000, start becomes 600 and end
                // becomes 1400 (or the last index of the text), giving 801 characters.
                string obj = text.Substring(start, end - start + 1);
                int charset = -1;
                var cm = CharsetProperty.Match(obj);
                if (cm.Success) int.TryParse(cm.Groups[1].Value, out charset);
                if (charset < 0)
                {
                    // Script-bölümü: üstteki context'te farEast/asian/RTL anahtarı varsa.
                    var subC = text.Substring(Math.Max(0, start - 40), Math.Min(40, start));
                    var sk = SectionKey.Match(subC);
                    string section = sk.Success ? sk.Groups[1].Value : string.Empty;
                    // A missing or unknown section key gives charset 0, which is not in the
                    // script-default set.
                    charset = section.Equals("farEast", StringComparison.OrdinalIgnoreCase) || section.Equals("asian", StringComparison.OrdinalIgnoreCase) ? 128
                            : section.Equals("RTL", StringComparison.OrdinalIgnoreCase) ? 178 : 0;
                }
                entries.Add(new CdrFontEntry { Family = fam, Charset = charset });
            }
            return entries;
        }

        // fontTable.dat serileştirmesi: her kayıt u32 length-prefix'li;
        // font adı u32 sayaçlı UTF-16 olarak okunur.
        public static List<CdrFontEntry> ParseFontTable(byte[] data)
        {
            var result = new List<CdrFontEntry>();
            // 20 bytes is the 16-byte header that is skipped plus one 4-byte record length.
            if (data == null || data.Length < 20) return result;
            int p = 16;  // format sürüm + batch header
            while (p + 4 <= data.Length)
            {
                uint len = BitConverter.ToUInt32(data, p);
                // A zero length is treated as padding: the scan moves ahead 4 bytes and continues.
                if (len == 0) { p += 4; continue; }
                // 22 is the fixed part of a record body: 4 + 4 + 10 bytes, plus the 4-byte name
                // count. A shorter or overrunning record stops the whole scan, and records before
                // it are kept.
                if (len < 22 || p + 4 + (long)len > data.Length) break;
                int e = p + 4;
                uint art = BitConverter.ToUInt32(data, e); e += 4;
                uint flags = BitConverter.ToUInt32(data, e); e += 4;
                e += 10;  // externalID + referenceCount + stable
                // The name read is bounded by this record's end, so a bad count cannot read into
                // the next record.
                string name = ReadCountedUtf16(data, ref e, p + 4 + (int)len);
                if (!string.IsNullOrWhiteSpace(name))
                    result.Add(new CdrFontEntry { Family = name, Charset = (int)((art >> 16) & 0xFF), Flags = flags });
                // The next record begins right after this one, whether or not a name was accepted.
                p += 4 + (int)len;
            }
            return result;
        }

        /// <summary>
        /// Reads a 32-bit count of UTF-16 code units and then the text, advancing p past both. A
        /// count of 0, a count over 256, or text that does not fit before end returns null; for
        /// example, a count of 5 reads 10 bytes.
        /// </summary>
        private static string ReadCountedUtf16(byte[] data, ref int p, int end)
        {
            if (p + 4 > end) return null;
            uint len = BitConverter.ToUInt32(data, p); p += 4;
            if (len == 0 || len > 256 || p + 2 * (int)len > end) return null;
            string s = Encoding.Unicode.GetString(data, p, 2 * (int)len);
            p += 2 * (int)len;
            return CleanName(s);
        }


        /// <summary>
        /// Truncates at the first NUL and trims. An empty result, or one containing any character
        /// below 0x20, becomes null so that callers skip it.
        /// </summary>
        private static string CleanName(string s)
        {
            if (s == null) return null;
            int z = s.IndexOf('\0');
            if (z >= 0) s = s.Substring(0, z);
            s = s.Trim();
            if (s.Length == 0 || s.Any(c => c < 0x20)) return null;
            return s;
        }

        // ==================== RIFF ====================
        public static List<CdrFontEntry> ParseRiff(byte[] data)
        {
            var result = new List<CdrFontEntry>();
            // vrsn is looked for only in the first 64 bytes, and the 16-bit value 8 bytes after
            // the tag is the version; if the tag is not found, the version stays 0 and names are
            // read as single bytes.
            if (data == null || data.Length < 16) return result;
            int version = 0;
            var v = IndexOf(data, Encoding.ASCII.GetBytes("vrsn"), 0, Math.Min(data.Length, 64));
            if (v >= 0 && v + 10 <= data.Length) version = BitConverter.ToUInt16(data, v + 8);
            // İçindeki sıkıştırılmış CPng bölümlerini de gez
            var chunks = new List<byte[]> { data };
            // The raw buffer is scanned as well as each inflated CPng payload, because font
            // records can sit in either.
            chunks.AddRange(InflateCpng(data));
            foreach (var buf in chunks) ScanFntt(buf, version, result);
            // Removes duplicate families ignoring case and keeps the first entry of each, so its
            // charset is the one found first, in the raw buffer before the inflated blocks.
            return result.GroupBy(e => e.Family, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        private static IEnumerable<byte[]> InflateCpng(byte[] data)
        {
            var list = new List<byte[]>();
            byte[] tag = Encoding.ASCII.GetBytes("CPng");
            int pos = 0;
            while (true)
            {
                int i = IndexOf(data, tag, pos, data.Length);
                // A tag needs 12 bytes (tag, size, 4 more bytes) to be used; a tag closer to the
                // end stops the search.
                if (i < 0 || i + 12 > data.Length) break;
                int size = (int)BitConverter.ToUInt32(data, i + 4);
                int dataStart = i + 8 + 4;
                // The compressed length is the declared size minus the 4 bytes after the size
                // field, clipped to the bytes left in the buffer.
                int deflateLen = Math.Min(size - 4, data.Length - dataStart);
                if (deflateLen > 2)
                {
                    try
                    {
                        // The first two payload bytes are skipped and the rest is decoded as raw
                        // deflate; a block that fails to inflate is left out.
                        using (var ms = new MemoryStream(data, dataStart + 2, deflateLen - 2))
                        using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                        using (var outMs = new MemoryStream())
                        {
                            ds.CopyTo(outMs);
                            list.Add(outMs.ToArray());
                        }
                    }
                    catch { /* bozuk bölüm */ }
                }
                // Example: a tag at 10 with size 100 resumes the search at 118. Math.Max makes the
                // search move forward even when the size is 0.
                pos = i + 8 + Math.Max(size, 1);
            }
            return list;
        }

        /// <summary>
        /// Starts at the first fntt tag and repeatedly looks for the next "font" tag within 4096
        /// bytes of the previous one, so a gap larger than that ends the scan. The guard caps it at
        /// 500 records per buffer.
        /// </summary>
        private static void ScanFntt(byte[] buf, int version, List<CdrFontEntry> result)
        {
            byte[] ff = Encoding.ASCII.GetBytes("fntt");
            byte[] fb = Encoding.ASCII.GetBytes("font");
            int outer = IndexOf(buf, ff, 0, buf.Length);
            if (outer < 0) return;
            int scan = outer;
            int guard = 0;
            while (guard++ < 500)
            {
                int inner = IndexOf(buf, fb, scan + 4, Math.Min(buf.Length, scan + 4 + 4096));
                if (inner < 0) break;
                // The charset is the 16-bit value 2 bytes past p, and only its low byte is kept;
                // the name starts 18 bytes past p.
                int p = inner + 8;                     // size'ı atla
                if (p + 18 > buf.Length) break;
                int charset = BitConverter.ToUInt16(buf, p + 2);
                p += 18;                               // charset + flags + actualSize + reserved
                // From version 1200 on, names are read as NUL-terminated UTF-16; older files use
                // one byte per character.
                string name = version >= 1200 ? ReadZUtf16(buf, p) : ReadZAnsi(buf, p);
                if (!string.IsNullOrWhiteSpace(name)) result.Add(new CdrFontEntry { Family = name, Charset = charset & 0xFF });
                // The next search starts 4 bytes past this tag, so the same tag is not found
                // twice.
                scan = inner;
            }
        }

        private static string ReadZUtf16(byte[] buf, int p)
        {
            var sb = new StringBuilder();
            // Stops at a NUL code unit, at the end of the buffer, or at 64 characters.
            while (p + 1 < buf.Length && sb.Length < 64)
            {
                int ch = buf[p] | (buf[p + 1] << 8);
                if (ch == 0) break;
                sb.Append((char)ch);
                p += 2;
            }
            return CleanName(sb.ToString());
        }

        private static string ReadZAnsi(byte[] buf, int p)
        {
            var sb = new StringBuilder();
            while (p < buf.Length && sb.Length < 64)
            {
                byte b = buf[p++];
                if (b == 0) break;
                // Each byte becomes the char with the same code (0 to 255); no code page is
                // applied.
                sb.Append((char)b);
            }
            return CleanName(sb.ToString());
        }

        /// <summary>
        /// Finds the first position in [start, end) where the whole pattern fits before end and the
        /// buffer's end, and returns -1 if there is none.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern, int start, int end)
        {
            end = Math.Min(end, data.Length) - pattern.Length;
            for (int i = Math.Max(0, start); i <= end; i++)
            {
                int k = 0;
                while (k < pattern.Length && data[i + k] == pattern[k]) k++;
                if (k == pattern.Length) return i;
            }
            return -1;
        }
    }

    public sealed class CdrFontEntry
    {
        public string Family { get; set; }
        public int Charset { get; set; }
        public uint Flags { get; set; }

        /// <summary>
        /// True for charsets in the Asian/RTL set and for the names System and Default, compared
        /// after trimming and ignoring case; UsedFamilies leaves these entries out.
        /// </summary>
        public bool IsScriptDefault =>
            CdrFontTable.IsAsianOrRtlCharset(Charset)
            || string.Equals(Family?.Trim(), "System", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Family?.Trim(), "Default", StringComparison.OrdinalIgnoreCase);
    }
}
