/*
 * Finds font families on the machine and in a library folder, matches names loosely, fetches
 * missing families from Google Fonts and installs files for the current user. InstalledFamilies
 * and IndexLibrary build the lookups that IsInstalled and FindInLibrary search. Both searches fall
 * back to BaseKey, which strips separators, camel-case joins and trailing style words, so a
 * PostScript-style name still meets its family. DownloadFromGoogle saves files under the library
 * root; InstallFontFiles then copies, registers and loads them and broadcasts a font change. All
 * network and file work is synchronous and blocks the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace VallaBex.Addin
{
    /// <summary>
    /// Font kütüphanesi: kurulu aileler, kütüphane klasörünün dizini, Google Fonts'tan indirme
    /// ve kullanıcıya (yönetici izni gerekmeden) kurma. WPF'e dokunmaz; arka iş parçacığında çalışır.
    /// </summary>
    internal static class FontLibraryService
    {
        /// <summary>
        /// The same subkey is read under both LocalMachine and CurrentUser but written only under
        /// CurrentUser.
        /// </summary>
        private const string FontsKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
        private const string GoogleCssUrl = "https://fonts.googleapis.com/css?family=";

        // Ailenin sonunda durabilen biçem sözcükleri: "Open Sans Semi Bold" → "Open Sans".
        private static readonly HashSet<string> StyleWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "regular", "normal", "bold", "italic", "oblique", "light", "medium", "semi", "semibold", "demi", "demibold",
            "extra", "extrabold", "extralight", "ultra", "ultrabold", "ultralight", "black", "heavy", "thin", "book",
            "condensed", "narrow", "ps", "mt", "psmt", "it"
        };

        /// <summary>
        /// Returns the union of the GDI+ installed-font list and the registry value names of both
        /// hives, compared case-insensitively. A failure in any source is swallowed, so the set can
        /// be partial but is never null.
        /// </summary>
        public static HashSet<string> InstalledFamilies()
        {
            var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var collection = new System.Drawing.Text.InstalledFontCollection())
                    foreach (var family in collection.Families) families.Add(family.Name);
            }
            catch { }
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(FontsKey))
                    {
                        if (key == null) continue;
                        // Registry value names look like "Cambria & Cambria Math (TrueType)". The
                        // trailing parenthesised tag is dropped and " & " splits collections,
                        // which adds "Cambria" and "Cambria Math".
                        foreach (string name in key.GetValueNames())
                            foreach (string face in Regex.Replace(name, @"\s*\([^)]*\)\s*$", "").Split(new[] { " & " }, StringSplitOptions.RemoveEmptyEntries))
                                families.Add(face.Trim());
                    }
                }
                catch { }
            }
            return families;
        }

        /// <summary>
        /// Maps each family name, case-insensitively, to every .ttf or .otf file found recursively
        /// under root. A missing or blank root yields an empty index.
        /// </summary>
        public static Dictionary<string, List<string>> IndexLibrary(string root)
        {
            var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return index;
            foreach (string file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(file);
                if (!ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".otf", StringComparison.OrdinalIgnoreCase)) continue;
                // Uses the typographic family (name id 16) first, then the family (id 1). Only
                // when the file has neither does it fall back to the file name run through
                // PdfAnalyzer.FontFamilyGuess and BaseName.
                string family = ReadFontName(file, 16) ?? ReadFontName(file, 1)
                    ?? BaseName(PdfAnalyzer.FontFamilyGuess(Path.GetFileNameWithoutExtension(file)));
                if (string.IsNullOrWhiteSpace(family)) continue;
                List<string> files;
                // Several weight and style files share one family, so each key collects a list.
                if (!index.TryGetValue(family, out files)) index[family] = files = new List<string>();
                files.Add(file);
            }
            return index;
        }

        /// <summary>
        /// Tries an exact trimmed match first, then compares BaseKey with every installed name. For
        /// example, "Roboto-BoldItalic" becomes "Roboto BoldItalic", then "Roboto Bold Italic",
        /// then "Roboto" once Italic and Bold are stripped, so it counts as installed when "Roboto"
        /// is. A name whose key is empty never matches.
        /// </summary>
        public static bool IsInstalled(string family, HashSet<string> installed)
        {
            if (string.IsNullOrWhiteSpace(family) || installed == null) return false;
            if (installed.Contains(family.Trim())) return true;
            string key = BaseKey(family);
            return key.Length > 0 && installed.Any(i => BaseKey(i) == key);
        }

        public static List<string> FindInLibrary(string family, Dictionary<string, List<string>> index)
        {
            if (string.IsNullOrWhiteSpace(family) || index == null) return new List<string>();
            List<string> exact;
            // Returns a copy, so the caller can change the list without altering the index.
            if (index.TryGetValue(family.Trim(), out exact)) return new List<string>(exact);
            string key = BaseKey(family);
            // Without an exact key, merges the files of every family whose BaseKey matches,
            // without duplicates.
            return index.Where(kv => key.Length > 0 && BaseKey(kv.Key) == key).SelectMany(kv => kv.Value).Distinct().ToList();
        }

        /// <summary>
        /// Tries the family as given, then its BaseName, and stops at the first name that yields
        /// any files. Returns the downloaded or already-present paths, or an empty list if no name
        /// worked.
        /// </summary>
        public static List<string> DownloadFromGoogle(string family, string root, Action<string> log)
        {
            var files = new List<string>();
            if (string.IsNullOrWhiteSpace(family)) return files;
            // Requests weights 100 to 900 both upright and italic:
            // "100,200,…,900,100italic,…,900italic".
            string weights = string.Join(",", Enumerable.Range(1, 9).Select(w => (w * 100).ToString()).Concat(Enumerable.Range(1, 9).Select(w => w * 100 + "italic")));
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            {
                foreach (string name in new[] { family.Trim(), BaseName(family) }.Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Tarayıcı kimliği gönderilmezse Google Fonts TTF adresleri verir.
                    string query = Uri.EscapeDataString(name).Replace("%20", "+");
                    // The query encodes spaces as "+", so "Open Sans" becomes "Open+Sans". On a
                    // non-success status for the weighted request, the plain family URL is tried;
                    // if that also fails, the name is skipped.
                    string css = GetText(client, GoogleCssUrl + query + ":" + weights) ?? GetText(client, GoogleCssUrl + query);
                    if (css == null) continue;
                    string folder = Path.Combine(root, SafeFileName(name));
                    Directory.CreateDirectory(folder);
                    // Deduplicates by URL, so a file served for several faces is fetched only
                    // once.
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Match face in Regex.Matches(css, @"@font-face\s*\{(?<body>[^}]*)\}"))
                    {
                        string body = face.Groups["body"].Value;
                        Match url = Regex.Match(body, @"url\((?<u>https?://[^)\s]+)\)");
                        if (!url.Success || !seen.Add(url.Groups["u"].Value)) continue;
                        string weight = Regex.Match(body, @"font-weight:\s*(\d+)").Groups[1].Value;
                        bool italic = Regex.IsMatch(body, @"font-style:\s*italic");
                        string ext = Path.GetExtension(new Uri(url.Groups["u"].Value).AbsolutePath);
                        // The file name is the safe family name without spaces, then the weight
                        // (400 when absent), "italic" if set, and the extension. Weight 700 italic
                        // of "Open Sans" gives "OpenSans-700italic.ttf" in the "Open Sans" folder;
                        // any extension other than .otf is saved as .ttf.
                        string target = Path.Combine(folder, SafeFileName(name).Replace(" ", "") + "-" + (weight.Length == 0 ? "400" : weight) + (italic ? "italic" : "")
                            + (ext.Equals(".otf", StringComparison.OrdinalIgnoreCase) ? ".otf" : ".ttf"));
                        // An existing file is kept rather than downloaded again, but its path is
                        // still returned.
                        if (!File.Exists(target))
                            File.WriteAllBytes(target, client.GetByteArrayAsync(url.Groups["u"].Value).GetAwaiter().GetResult());
                        files.Add(target);
                    }
                    // files accumulates across names, so the loop breaks on the first name that
                    // produced anything.
                    if (files.Count > 0)
                    {
                        log?.Invoke("Google Fonts: " + name + " indirildi (" + files.Count + " dosya).");
                        break;
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Copies each distinct file into the per-user fonts folder under LocalApplicationData,
        /// registers it under the CurrentUser Fonts key and loads it into the session.
        /// </summary>
        public static void InstallFontFiles(List<string> files, Action<string> log)
        {
            string fontsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(fontsDir);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FontsKey))
            {
                foreach (string file in files.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Each file has its own try, so one failure is logged and the remaining files
                    // still install.
                    try
                    {
                        string target = Path.Combine(fontsDir, Path.GetFileName(file));
                        // A same-named file already in the fonts folder is not overwritten, and
                        // the registry value then points at that existing copy.
                        if (!File.Exists(target)) File.Copy(file, target);
                        string face = ReadFontName(file, 4) ?? Path.GetFileNameWithoutExtension(file);
                        // The value name is the full font name (id 4), or else the file name,
                        // tagged "(OpenType)" for CFF outlines and "(TrueType)" otherwise. The
                        // value data is the copied path.
                        key.SetValue(face + (IsCff(file) ? " (OpenType)" : " (TrueType)"), target);
                        // AddFontResource returns the number of fonts added, so 0 means the file
                        // was not loaded.
                        if (AddFontResource(target) == 0)
                            log?.Invoke("Yüklenemedi: " + Path.GetFileName(file));
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke("Kurulamadı: " + Path.GetFileName(file) + " (" + ex.Message + ")");
                    }
                }
            }
            IntPtr result;
            // Sent once after the loop as a broadcast with a 1000 ms timeout, so running
            // applications can refresh their font lists.
            SendMessageTimeout(new IntPtr(0xffff), 0x001D, IntPtr.Zero, IntPtr.Zero, 0x0002, 1000, out result); // WM_FONTCHANGE
        }

        // "Times New Roman PS Bold" / "TimesNewRomanPS-BoldMT" → "timesnewroman"
        private static string BaseKey(string name)
        {
            return BaseName(name).Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>
        /// Drops a trailing "(...)" tag and turns '-', '_' and ',' into spaces. It then splits
        /// before an uppercase letter that follows a lowercase letter or digit, and strips trailing
        /// StyleWords while more than one word remains, so "Bold" alone stays "Bold".
        /// </summary>
        private static string BaseName(string name)
        {
            string s = Regex.Replace(name ?? "", @"\s*\([^)]*\)\s*$", "");
            s = Regex.Replace(s.Replace('-', ' ').Replace('_', ' ').Replace(',', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ");
            List<string> words = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            while (words.Count > 1 && StyleWords.Contains(words[words.Count - 1])) words.RemoveAt(words.Count - 1);
            return string.Join(" ", words);
        }

        private static string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Blocks on the request and returns the body for a success status, null otherwise.
        /// Exceptions from the request itself are not caught here.
        /// </summary>
        private static string GetText(HttpClient client, string url)
        {
            using (HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult())
                return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// OpenType files with CFF outlines begin with the tag "OTTO"; a short or unreadable file
        /// counts as not CFF.
        /// </summary>
        private static bool IsCff(string file)
        {
            try
            {
                using (var stream = File.OpenRead(file))
                {
                    var tag = new byte[4];
                    return stream.Read(tag, 0, 4) == 4 && Encoding.ASCII.GetString(tag) == "OTTO";
                }
            }
            catch { return false; }
        }

        // Yazı tipi dosyasının 'name' tablosundan bir ad (1 aile, 4 tam ad, 16 tipografik aile).
        private static string ReadFontName(string file, int nameId)
        {
            // Parses the OpenType directory, reading all values big-endian. The 12-byte header
            // holds the table count at bytes 4–5, and each 16-byte table record holds tag,
            // checksum, offset and length.
            try
            {
                using (var stream = File.OpenRead(file))
                {
                    // Loops until n bytes arrive or the stream ends; a short file leaves the rest
                    // of the buffer zeroed.
                    Func<int, byte[]> read = n => { var b = new byte[n]; int got = 0, r; while (got < n && (r = stream.Read(b, got, n - got)) > 0) got += r; return b; };
                    byte[] head = read(12);
                    int tables = (head[4] << 8) | head[5];
                    byte[] records = read(16 * tables);
                    for (int t = 0; t < tables; t++)
                    {
                        if (Encoding.ASCII.GetString(records, 16 * t, 4) != "name") continue;
                        stream.Position = (records[16 * t + 8] << 24) | (records[16 * t + 9] << 16) | (records[16 * t + 10] << 8) | records[16 * t + 11];
                        byte[] data = read((records[16 * t + 12] << 24) | (records[16 * t + 13] << 16) | (records[16 * t + 14] << 8) | records[16 * t + 15]);
                        Func<int, int> u16 = p => (data[p] << 8) | data[p + 1];
                        // The name table holds a record count at offset 2 and the start of string
                        // storage at offset 4. Its 12-byte records begin at offset 6 with
                        // platform, encoding, language, name id, length and offset.
                        int count = u16(2), strings = u16(4);
                        string fallback = null;
                        for (int i = 0; i < count; i++)
                        {
                            int r = 6 + 12 * i;
                            int platform = u16(r), language = u16(r + 4), id = u16(r + 6), length = u16(r + 8), offset = u16(r + 10);
                            if (id != nameId) continue;
                            // Windows-platform strings are UTF-16 big-endian. A US English record
                            // (0x409) is returned at once; another language is kept as the
                            // fallback if none is held yet.
                            if (platform == 3)
                            {
                                string name = Encoding.BigEndianUnicode.GetString(data, strings + offset, length).Trim();
                                if (language == 0x409) return name;
                                fallback = fallback ?? name;
                            }
                            else if (platform == 1 && fallback == null)
                            {
                                // A Macintosh-platform string, decoded as Latin-1 (code page
                                // 28591), becomes the fallback only if none is held yet, so the
                                // first matching record wins.
                                fallback = Encoding.GetEncoding(28591).GetString(data, strings + offset, length).Trim();
                            }
                        }
                        // Stops at the first "name" table, and an empty fallback becomes null. A
                        // parse error, such as a truncated file, also ends in null.
                        return string.IsNullOrEmpty(fallback) ? null : fallback;
                    }
                }
            }
            catch { }
            return null;
        }

        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceW", CharSet = CharSet.Unicode)]
        private static extern int AddFontResource(string fileName);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
    }
}
