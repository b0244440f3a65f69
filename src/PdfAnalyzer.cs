using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaBex.Addin
{
    // PDF nesne modeli + analiz. Sadece .NET Framework BCL; dış paket yok.

    internal abstract class PdfObj { }
    internal sealed class PdfNull : PdfObj { public static readonly PdfNull Instance = new PdfNull(); }
    internal sealed class PdfBool : PdfObj { public bool Value; }
    internal sealed class PdfNum : PdfObj { public double Value; public bool IsInt; }
    internal sealed class PdfName : PdfObj { public string Value; }
    internal sealed class PdfStr : PdfObj { public byte[] Bytes; }
    internal sealed class PdfRef : PdfObj { public int Num; public int Gen; }
    internal sealed class PdfArr : PdfObj { public List<PdfObj> Items = new List<PdfObj>(); }
    internal sealed class PdfDict : PdfObj
    {
        public Dictionary<string, PdfObj> Map = new Dictionary<string, PdfObj>(StringComparer.Ordinal);
        public PdfObj Get(string key) { PdfObj v; return Map.TryGetValue(key, out v) ? v : null; }
    }
    internal sealed class PdfStream : PdfObj
    {
        public PdfDict Dict;
        public byte[] Raw;                       // ham (filtreli) veri
    }

    internal static class PdfAnalyzer
    {
        // Gömülmeden de kullanılabilen standart 14 PDF yazı tipi.
        private static readonly HashSet<string> Standard14 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique",
            "Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique",
            "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic",
            "Symbol", "ZapfDingbats"
        };

        // Dosya yapısındaki eksik başvurular. Her nesnenin (ve onun sözlüklerinin)
        // başvurduğu nesne numaraları var olanlar kümesiyle karşılaştırılır; kümede
        // olmayan her başvuru eksik sayılır. ObjStm ve XRef akışları atlanır.
        // Ayrıca sıkıştırılmamış bir Metadata (XMP) akışı Photoshop'un atalar listesini
        // taşıyorsa akışın boyutu şişkinlik olarak bildirilir.
        private static int CountMissingReferences(PdfDocument doc, out long xmpBloat)
        {
            xmpBloat = 0;
            long bloat = 0;
            var known = new HashSet<int>(doc.ObjectNumbers.Where(n => { try { return !(doc.GetObject(n) is PdfNull); } catch { return false; } }));
            int missing = 0;

            Action<PdfObj> walk = null;
            walk = obj =>
            {
                var s = obj as PdfStream; if (s != null) obj = s.Dict;
                var d = obj as PdfDict;
                var a = obj as PdfArr;
                if (d != null)
                {
                    foreach (var v in d.Map.Values.ToList())
                    {
                        var r = v as PdfRef;
                        if (r != null) { if (!known.Contains(r.Num)) missing++; continue; }
                        walk(v);
                    }
                }
                else if (a != null)
                {
                    foreach (var v in a.Items)
                    {
                        var r = v as PdfRef;
                        if (r != null) { if (!known.Contains(r.Num)) missing++; continue; }
                        walk(v);
                    }
                }
            };

            foreach (int n in doc.ObjectNumbers)
            {
                PdfObj o;
                try { o = doc.GetObject(n); } catch { continue; }
                PdfStream str = o as PdfStream;
                PdfDict dict = str != null ? str.Dict : o as PdfDict;
                if (dict != null)
                {
                    var type = dict.Get("Type") as PdfName;
                    if (type != null && (type.Value == "ObjStm" || type.Value == "XRef")) continue;
                    if (type != null && type.Value == "Metadata" && str != null
                        && dict.Get("Filter") == null && PdfWriter.TrimXmpAncestors(str.Raw) != null)
                        bloat = str.Raw.Length;
                }
                walk(o);
            }
            xmpBloat = bloat;
            return missing;
        }

        // Postscript adından insan okuyabilir bir aile tahmini.
        public static string FontFamilyGuess(string name)
        {
            string s = (name ?? "").Trim();
            s = System.Text.RegularExpressions.Regex.Replace(s, "(PSMT|MT)$", "");
            s = s.Replace('-', ' ').Replace(',', ' ').Replace('_', ' ');
            s = System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])", " ");
            return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        }

        public static PdfReport Analyze(PdfDocument doc)
        {
            var report = new PdfReport
            {
                Version = doc.Version, Encrypted = doc.Encrypted,
                XrefRebuilt = doc.XrefRebuilt, HasObjectStreams = doc.HasObjectStreams
            };

            PdfDict root = doc.Resolve(doc.Trailer.Get("Root")) as PdfDict;
            ReadInfo(doc, report);

            if (root != null)
            {
                report.OptionalContent = doc.Resolve(root.Get("OCProperties")) is PdfDict;
                var visited = new HashSet<object>(ReferenceComparer.Instance);
                var resVisited = new HashSet<object>(ReferenceComparer.Instance);
                var fonts = new HashSet<string>(StringComparer.Ordinal);
                WalkPages(doc, doc.Resolve(root.Get("Pages")) as PdfDict, null, report, visited, resVisited, fonts, 0);
            }

            // Yapısal bozukluk: kökten hiç sayfaya ulaşılamadıysa dosyadaki Page nesneleri
            // doğrudan taranır; bulunanlar sayfa ağacının kopuk olduğunu gösterir.
            if (report.PageCount == 0 && !doc.Encrypted)
            {
                var volatileVisited = new HashSet<object>(ReferenceComparer.Instance);
                var volatileFonts = new HashSet<string>(StringComparer.Ordinal);
                foreach (int n in doc.ObjectNumbers)
                {
                    PdfDict dd = null;
                    try { dd = doc.GetObject(n) as PdfDict; } catch { }
                    var tVal = dd == null ? null : doc.Resolve(dd.Get("Type")) as PdfName;
                    if (tVal != null && tVal.Value == "Page")
                    {
                        report.OrphanPages++;
                        WalkResources(doc, doc.Resolve(dd.Get("Resources")) as PdfDict,
                                      report, volatileVisited, volatileFonts, 0);
                    }
                }
                if (report.OrphanPages > 0) { report.PageTreeBroken = true; report.PageCount = report.OrphanPages; }
            }

            if (!doc.Encrypted)
            {
                long bloat;
                report.MissingReferences = CountMissingReferences(doc, out bloat);
                report.XmpBloatBytes = bloat;
            }

            foreach (int n in doc.ObjectNumbers.Take(3))
            {
                PdfDict d = null;
                try { d = doc.GetObject(n) as PdfDict; } catch { }
                if (d != null && d.Get("Linearized") != null) report.Linearized = true;
            }

            BuildIssues(report);
            return report;
        }

        // ---------------- sayfa gezintisi ----------------

        private static void ReadInfo(PdfDocument doc, PdfReport report)
        {
            try
            {
                if (doc.Encrypted) return;
                PdfDict info = doc.Resolve(doc.Trailer.Get("Info")) as PdfDict;
                if (info == null) return;
                report.Producer = TextOf(doc.Resolve(info.Get("Producer")));
                report.Creator = TextOf(doc.Resolve(info.Get("Creator")));
            }
            catch { }
        }

        private static string TextOf(PdfObj obj)
        {
            var s = obj as PdfStr;
            if (s == null || s.Bytes == null) return "";
            var b = s.Bytes;
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
            return System.Text.Encoding.GetEncoding(28591).GetString(b);
        }

        private static void WalkPages(PdfDocument doc, PdfDict node, PdfDict inheritedResources,
                                      PdfReport report, HashSet<object> visitedPages,
                                      HashSet<object> visitedResources, HashSet<string> fontKeys, int depth)
        {
            if (node == null || depth > 40) return;
            if (!visitedPages.Add(node)) return;

            PdfDict resources = doc.Resolve(node.Get("Resources")) as PdfDict ?? inheritedResources;
            PdfArr kids = doc.Resolve(node.Get("Kids")) as PdfArr;
            PdfName type = doc.Resolve(node.Get("Type")) as PdfName;

            if ((kids != null || node.Get("Kids") != null || IsName(type, "Pages")) && (type == null || type.Value != "Page"))
            {
                foreach (var k in kids == null ? new List<PdfObj>() : kids.Items)
                    WalkPages(doc, doc.Resolve(k) as PdfDict, resources, report, visitedPages, visitedResources, fontKeys, depth + 1);
                return;
            }

            report.PageCount++;
            PdfDict group = doc.Resolve(node.Get("Group")) as PdfDict;
            if (group != null && IsName(doc.Resolve(group.Get("S")), "Transparency")) report.TransparencyGroups++;
            WalkResources(doc, resources, report, visitedResources, fontKeys, 0);
        }

        private static bool IsName(PdfObj obj, string value)
        {
            PdfName n = obj as PdfName;
            return n != null && n.Value == value;
        }

        private static void WalkResources(PdfDocument doc, PdfDict resources, PdfReport report,
                                          HashSet<object> visited, HashSet<string> fontKeys, int depth)
        {
            if (resources == null || depth > 12) return;
            if (!visited.Add(resources)) return;

            // Fontlar
            PdfDict fonts = doc.Resolve(resources.Get("Font")) as PdfDict;
            if (fonts != null)
                foreach (var kv in fonts.Map)
                    AddFont(doc, kv.Value, report, fontKeys);

            // XObject'ler: görseller ve iç içe formlar
            PdfDict xobjects = doc.Resolve(resources.Get("XObject")) as PdfDict;
            if (xobjects != null)
                foreach (var kv in xobjects.Map)
                {
                    PdfStream s = doc.Resolve(kv.Value) as PdfStream;
                    if (s == null || !visited.Add(s)) continue;
                    PdfObj sub = doc.Resolve(s.Dict.Get("Subtype"));
                    if (IsName(sub, "Image"))
                    {
                        report.Images++;
                        if (doc.Resolve(s.Dict.Get("SMask")) is PdfStream) report.SoftMasks++;
                        PdfObj cs = doc.Resolve(s.Dict.Get("ColorSpace"));
                        CountColorSpace(doc, cs, report);
                    }
                    else if (IsName(sub, "Form"))
                    {
                        PdfDict g = doc.Resolve(s.Dict.Get("Group")) as PdfDict;
                        if (g != null && IsName(doc.Resolve(g.Get("S")), "Transparency")) report.TransparencyGroups++;
                        WalkResources(doc, doc.Resolve(s.Dict.Get("Resources")) as PdfDict,
                                      report, visited, fontKeys, depth + 1);
                    }
                }

            // ExtGState: opaklık, karışım modu, yumuşak maske, overprint
            PdfDict gstates = doc.Resolve(resources.Get("ExtGState")) as PdfDict;
            if (gstates != null)
                foreach (var kv in gstates.Map)
                {
                    PdfDict g = doc.Resolve(kv.Value) as PdfDict;
                    if (g == null || !visited.Add(g)) continue;
                    if (doc.Resolve(g.Get("SMask")) is PdfDict) report.SoftMasks++;
                    PdfObj bm = doc.Resolve(g.Get("BM"));
                    var bmName = bm as PdfName;
                    var bmArr = bm as PdfArr;
                    if (bmArr != null && bmArr.Items.Count > 0) bmName = doc.Resolve(bmArr.Items[0]) as PdfName;
                    if (bmName != null && bmName.Value != "Normal" && bmName.Value != "Compatible")
                        report.BlendModes.Add(bmName.Value);
                    foreach (string key in new[] { "ca", "CA" })
                        if (doc.Resolve(g.Get(key)) is PdfNum op && op.Value < 0.999) { report.OpacityStates++; break; }
                    if ((doc.Resolve(g.Get("OP")) as PdfBool)?.Value == true ||
                        (doc.Resolve(g.Get("op")) as PdfBool)?.Value == true)
                        report.OverprintStates++;
                }

            // Desenler ve gölgelemeler
            PdfDict patterns = doc.Resolve(resources.Get("Pattern")) as PdfDict;
            if (patterns != null)
                foreach (var kv in patterns.Map)
                {
                    report.Patterns++;
                    PdfStream ps = doc.Resolve(kv.Value) as PdfStream;
                    if (ps != null && visited.Add(ps))
                        WalkResources(doc, doc.Resolve(ps.Dict.Get("Resources")) as PdfDict,
                                      report, visited, fontKeys, depth + 1);
                }
            PdfDict shadings = doc.Resolve(resources.Get("Shading")) as PdfDict;
            if (shadings != null) report.Shadings += shadings.Map.Count;

            // Renk uzayları: ICC, spot, DeviceN
            PdfDict cspaces = doc.Resolve(resources.Get("ColorSpace")) as PdfDict;
            if (cspaces != null)
                foreach (var kv in cspaces.Map)
                    CountColorSpace(doc, doc.Resolve(kv.Value), report);
        }

        private static void CountColorSpace(PdfDocument doc, PdfObj colorSpace, PdfReport report)
        {
            PdfArr cs = colorSpace as PdfArr;
            if (cs == null || cs.Items.Count == 0) return;
            PdfName cn = doc.Resolve(cs.Items[0]) as PdfName;
            if (cn == null) return;
            if (cn.Value == "ICCBased") { report.IccProfiles++; return; }
            if (cn.Value == "Separation" && cs.Items.Count > 1)
            {
                PdfName comp = doc.Resolve(cs.Items[1]) as PdfName;
                if (comp != null && comp.Value != "All" && comp.Value != "None") report.SpotColors.Add(comp.Value);
            }
            else if (cn.Value == "DeviceN" && cs.Items.Count > 1)
            {
                PdfArr names = doc.Resolve(cs.Items[1]) as PdfArr;
                if (names != null)
                    foreach (var n in names.Items)
                    {
                        PdfName nm = doc.Resolve(n) as PdfName;
                        if (nm != null && nm.Value != "None") report.SpotColors.Add(nm.Value);
                    }
            }
            else if (cn.Value == "Indexed" && cs.Items.Count > 1)
                CountColorSpace(doc, doc.Resolve(cs.Items[1]), report);
        }

        private static void AddFont(PdfDocument doc, PdfObj fontRef, PdfReport report, HashSet<string> fontKeys)
        {
            PdfDict font = doc.Resolve(fontRef) as PdfDict;
            if (font == null) return;
            string subtype = (doc.Resolve(font.Get("Subtype")) as PdfName)?.Value ?? "";
            string name = (doc.Resolve(font.Get("BaseFont")) as PdfName)?.Value ?? "";
            PdfDict descriptor = doc.Resolve(font.Get("FontDescriptor")) as PdfDict;
            if (subtype == "Type0")
            {
                PdfArr desc = doc.Resolve(font.Get("DescendantFonts")) as PdfArr;
                PdfDict cid = desc != null && desc.Items.Count > 0 ? doc.Resolve(desc.Items[0]) as PdfDict : null;
                if (cid != null) descriptor = doc.Resolve(cid.Get("FontDescriptor")) as PdfDict ?? descriptor;
            }
            string displayName = name;
            bool subset = false;
            if (displayName.Length > 7 && displayName[6] == '+' &&
                displayName.Take(6).All(c => c >= 'A' && c <= 'Z'))
            {
                subset = true;
                displayName = displayName.Substring(7);
            }
            var info = new PdfFontInfo { Name = displayName, Subtype = subtype, Subset = subset, Type3 = subtype == "Type3" };
            if (descriptor != null)
            {
                foreach (string key in new[] { "FontFile", "FontFile2", "FontFile3" })
                    if (doc.Resolve(descriptor.Get(key)) is PdfStream ff)
                    {
                        info.Embedded = true;
                        if (key == "FontFile3")
                            info.FontFileKind = (doc.Resolve(ff.Dict.Get("Subtype")) as PdfName)?.Value ?? "FontFile3";
                        else info.FontFileKind = key == "FontFile" ? "Type1" : "TrueType";
                        break;
                    }
            }
            info.Standard14 = !info.Embedded && Standard14.Contains(displayName);
            string key2 = info.Name + "|" + info.Subtype + "|" + info.Embedded;
            if (fontKeys.Add(key2)) report.Fonts.Add(info);
        }

        private static void BuildIssues(PdfReport report)
        {
            Action<string, string, string> add = (severity, message, fix) =>
                report.Issues.Add(new PdfIssue { Severity = severity, Message = message, Fix = fix });

            if (report.XmpBloatBytes > 0)
                add("Uyarı", "Dosyanın üst verisi (XMP) "
                    + (report.XmpBloatBytes / 1048576.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + " MB: Photoshop'un belge ataları listesi şişmiş (içerikle ilgisi yok). Açılışı yavaşlatır; \"Onar ve aç\" bu listeyi atar ve dosya küçülür.", "repair");
            if (report.MissingReferences > 0)
                add("Hata", "Dosya eksik ya da kesik: " + report.MissingReferences + " başvuru dosyada bulunmayan nesnelere gidiyor (genellikle indirme/kaydetme yarıda kesilmiştir). Corel bu yüzden açamaz. \"Onar ve aç\" kayıp başvuruları temizler; kayıp görseller geri gelmez, dosyada kalan yazı ve çizimler korunur. Mümkünse dosyayı kaynağından yeniden alın.", "repair");
            // Sayfa ağacı (Pages düğümü) kopmuşsa Corel de Ghostscript de "sayfa yok" der.
            if (report.PageTreeBroken)
                add("Hata", "Sayfa ağacı (Pages düğümü) dosyada kayıp: " + report.OrphanPages + " sayfa nesnesi var ama kökten ulaşılamıyor. Corel de Ghostscript de bu yüzden \"sayfa yok\" der. \"Onar ve aç\" sayfa ağacını yeniden kurar (çok sayfalıda sayfa sırası kontrol edilmeli).", "repair");
            else if (report.PageCount == 0 && !report.Encrypted)
                add("Hata", "Hiç sayfa bulunamadı: dosya eksik indirilmiş (kesik) ya da sayfa nesneleri tamamen kayıp. Dosyayı yeniden indirin/dışa aktarın.", "none");
            if (report.Encrypted)
                add("Uyarı", "Dosya şifreli: içerik çözülemediği için analiz sınırlı. Şifre/izin kaldırılmış bir kopyayla deneyin.", "none");
            if (report.XrefRebuilt)
                add("Hata", "Dosyanın çapraz başvuru (xref) tablosu bozuk; yapı taranarak yeniden kuruldu. Bu, \"dosya bozuk\" hatasının en sık nedenidir. Onarılmış kopya önerilir.", "repair");
            else if (report.HasObjectStreams)
                add("Bilgi", "Sıkıştırılmış nesne akışları kullanılıyor (PDF 1.5+; Canva/Illustrator). Bazı Corel sürümleri bunlarda takılabilir; onarılmış kopya yardımcı olur.", "repair");

            foreach (var f in report.Fonts.Where(f => f.Missing))
                add("Uyarı", "Gömülü olmayan yazı tipi: \"" + f.Name + "\". Bilgisayarda kurulu değilse Corel başka bir fontla değiştirir.", "fonts");
            foreach (var f in report.Fonts.Where(f => f.Type3))
                add("Uyarı", "Type 3 yazı tipi: \"" + f.Name + "\". Corel bunları sık bozuk gösterir; yazıları eğriye çevirmek güvenli yoldur.", "curves");
            foreach (var f in report.Fonts.Where(f => f.Embedded && f.Subset
                && (f.FontFileKind == "Type1C" || f.FontFileKind == "CIDFontType0C" || f.FontFileKind == "OpenType" || f.Subtype == "Type0")))
                add("Bilgi", "Alt kümeli " + (string.IsNullOrEmpty(f.FontFileKind) ? f.Subtype : f.FontFileKind)
                    + " yazı tipi: \"" + f.Name + "\" (yalnız kullanılan harfler gömülü). Corel'de harfler kayabilir ya da düzenlenemez; eğriye çevirmek önerilir.", "curves");
            if (report.SoftMasks > 0)
                add("Uyarı", report.SoftMasks + " yumuşak maske (gölge, geçişli saydamlık). Corel'de farklı çıkabilir; düzleştirme önerilir.", "flatten");
            if (report.BlendModes.Count > 0)
                add("Uyarı", "Karışım modu: " + string.Join(", ", report.BlendModes.OrderBy(x => x))
                    + ". Corel bunları yok sayabilir ya da farklı uygular; düzleştirme önerilir.", "flatten");
            if (report.OpacityStates > 0) add("Bilgi", report.OpacityStates + " opaklık (saydamlık) ayarı var.", "flatten");
            if (report.TransparencyGroups > 0) add("Bilgi", report.TransparencyGroups + " saydamlık grubu var (lens benzeri efektlerin kaynağı).", "flatten");
            if (report.OverprintStates > 0) add("Bilgi", report.OverprintStates + " overprint ayarı var; baskıda beklenmedik çakışmalara yol açabilir.", "none");
            if (report.OptionalContent) add("Bilgi", "İsteğe bağlı içerik (katmanlar, OCG) var; gizli katmanlar Corel'de görünür olabilir.", "none");
            if (report.Shadings + report.Patterns > 0) add("Bilgi", (report.Shadings + report.Patterns) + " gölgeleme/desen nesnesi var.", "none");
            // Riskli özellik bulunmasa bile bir bilgi satırı eklenir
            if (report.Issues.Count == 0)
                add("Bilgi", "Bilinen riskli bir özellik bulunamadı. Corel yine de açamıyorsa dosya yapısı onarılmış kopyayla denenebilir.", "repair");
        }

        // Nesne kimliğine göre karşılaştırma (aynı nesneyi iki kez gezmemek için)
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
