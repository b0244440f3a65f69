using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaBex.Addin
{
    // Baskı birleştirme: tasarım blokları (satır x sütun kopya) sabit genişlikteki baskı
    // sayfalarına raf usulü dizilir. Ölçüler mm; yerleşim kopyanın sol-alt köşesi, başlangıç
    // sayfanın sol-alt köşesi.
    internal sealed class BaskiNestItem
    {
        public string Label { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Quantity { get; set; }
        public object Tag { get; set; }
        public BaskiNestFitOption NaturalOption { get; set; }
        public BaskiNestFitOption RotatedOption { get; set; }
    }

    internal sealed class BaskiNestFitOption
    {
        public bool Rotated { get; set; }
        public int ColumnsPerRow { get; set; }
        public int Rows { get; set; }
        public double BlockWidth { get; set; }
        public double BlockHeight { get; set; }
    }

    internal sealed class BaskiNestBlockPlan
    {
        public BaskiNestItem Item { get; set; }
        public bool Rotated { get; set; }
        public int ColumnsPerRow { get; set; }
        public int Rows { get; set; }
        public double BlockWidth { get; set; }
        public double BlockHeight { get; set; }
    }

    internal sealed class BaskiNestFitContext
    {
        public List<BaskiNestItem> WideNoFit { get; set; } = new List<BaskiNestItem>();
    }

    internal sealed class BaskiNestPlacement
    {
        public BaskiNestItem Item { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public bool Rotated { get; set; }
    }

    internal sealed class BaskiNestPage
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public List<BaskiNestPlacement> Placements { get; } = new List<BaskiNestPlacement>();
    }

    internal static class BaskiNestEngine
    {
        // Tasarımın bir yönde baskı genişliğine dizilişi; sığmıyorsa null.
        public static BaskiNestFitOption ComputeFit(BaskiNestItem item, double sheetWidth, bool rotated)
        {
            return Fit(item, sheetWidth, 0, 0, rotated);
        }

        // Eski pencerenin yolu: seçilen yönlerle dizer, sığmayan olursa kullanıcı mesajıyla durur.
        public static List<BaskiNestPage> Pack(List<BaskiNestBlockPlan> plans, double sheetWidth, double? sheetHeight, double gap)
        {
            return Layout(plans.Select(p => Tuple.Create(p.Item, p.Rotated)), sheetWidth, gap, sheetHeight ?? 0, true);
        }

        internal static BaskiNestFitOption Fit(BaskiNestItem item, double sheetWidth, double gap, double sheetLimit, bool rotated)
        {
            double w = rotated ? item.Height : item.Width;
            double h = rotated ? item.Width : item.Height;
            if (w <= 0 || h <= 0 || w > sheetWidth || (sheetLimit > 0 && h > sheetLimit))
                return null;
            int columns = Math.Max(1, Math.Min(Math.Max(1, item.Quantity), (int)Math.Floor((sheetWidth + gap) / (w + gap))));
            int rows = (int)Math.Ceiling(Math.Max(1, item.Quantity) / (double)columns);
            return new BaskiNestFitOption
            {
                Rotated = rotated,
                ColumnsPerRow = columns,
                Rows = rows,
                BlockWidth = columns * w + (columns - 1) * gap,
                BlockHeight = rows * h + (rows - 1) * gap
            };
        }

        // Raf dizimi: bloklar soldan sağa, raflar yukarıdan aşağı; azami uzunluk (0 = sınırsız)
        // dolunca blok kalan satırlarıyla yeni sayfada sürer. Sığmayan tasarım
        // throwOnMisfit ise hata verir, değilse atlanır.
        internal static List<BaskiNestPage> Layout(IEnumerable<Tuple<BaskiNestItem, bool>> blocks, double sheetWidth, double gap, double sheetLimit, bool throwOnMisfit)
        {
            var pages = new List<BaskiNestPage>();
            var tops = new List<double>();
            BaskiNestPage page = null;
            double shelfTop = 0, shelfHeight = 0, shelfRight = 0, used = 0;

            Action closePage = () =>
            {
                if (page == null) return;
                page.Height = used;
                for (int i = 0; i < page.Placements.Count; i++)
                {
                    BaskiNestPlacement placement = page.Placements[i];
                    double h = placement.Rotated ? placement.Item.Width : placement.Item.Height;
                    placement.Y = used - tops[i] - h;
                }
                pages.Add(page);
                page = null;
            };

            foreach (var block in blocks.OrderByDescending(b => b.Item2 ? b.Item1.Width : b.Item1.Height))
            {
                BaskiNestItem item = block.Item1;
                bool rotated = block.Item2;
                BaskiNestFitOption fit = Fit(item, sheetWidth, gap, sheetLimit, rotated);
                if (fit == null)
                {
                    if (!throwOnMisfit) continue;
                    throw new InvalidOperationException("'" + item.Label + "' tasarımı ("
                        + (rotated ? item.Height : item.Width).ToString("0.###") + " x "
                        + (rotated ? item.Width : item.Height).ToString("0.###")
                        + " mm) baskı alanına sığmıyor.");
                }
                double w = rotated ? item.Height : item.Width;
                double h = rotated ? item.Width : item.Height;
                int remaining = Math.Max(1, item.Quantity);
                while (remaining > 0)
                {
                    if (page == null)
                    {
                        page = new BaskiNestPage { Width = sheetWidth };
                        tops.Clear();
                        shelfTop = shelfHeight = shelfRight = used = 0;
                    }
                    int columns = Math.Min(fit.ColumnsPerRow, remaining);
                    double width = columns * w + (columns - 1) * gap;
                    if (shelfRight > 0 && shelfRight + gap + width > sheetWidth)
                    {
                        shelfTop += shelfHeight + gap;
                        shelfHeight = shelfRight = 0;
                    }
                    double left = shelfRight > 0 ? shelfRight + gap : 0;
                    int rowsFit = sheetLimit > 0 ? (int)Math.Floor((sheetLimit - shelfTop + gap) / (h + gap)) : int.MaxValue;
                    if (rowsFit < 1)
                    {
                        closePage();
                        continue;
                    }
                    int rows = Math.Min(rowsFit, (int)Math.Ceiling(remaining / (double)columns));
                    int count = Math.Min(remaining, rows * columns);
                    for (int n = 0; n < count; n++)
                    {
                        page.Placements.Add(new BaskiNestPlacement
                        {
                            Item = item,
                            Rotated = rotated,
                            X = left + (n % columns) * (w + gap)
                        });
                        tops.Add(shelfTop + (n / columns) * (h + gap));
                    }
                    remaining -= count;
                    double height = rows * h + (rows - 1) * gap;
                    shelfRight = left + width;
                    shelfHeight = Math.Max(shelfHeight, height);
                    used = Math.Max(used, shelfTop + height);
                    if (remaining > 0)
                        closePage();
                }
            }
            closePage();
            return pages;
        }
    }

    internal static class BaskiNestPlacementEngine
    {
        // Her tasarımın iki yöndeki dizilişini doldurur; adedi tek satıra sığmayıp
        // (adet × genişlik > baskı alanı) yön seçimi gerektirenleri döndürür.
        public static IEnumerable<BaskiNestFitContext> Analyze(List<BaskiNestItem> items, double sheetWidth, double gap, double sheetLimit)
        {
            var context = new BaskiNestFitContext();
            foreach (BaskiNestItem item in items)
            {
                item.NaturalOption = BaskiNestEngine.Fit(item, sheetWidth, gap, sheetLimit, false);
                item.RotatedOption = BaskiNestEngine.Fit(item, sheetWidth, gap, sheetLimit, true);
                if (item.NaturalOption != null && item.Quantity * item.Width > sheetWidth)
                    context.WideNoFit.Add(item);
            }
            return context.WideNoFit.Count > 0 ? new[] { context } : new BaskiNestFitContext[0];
        }

        // Seçilen (yoksa doğal, o da sığmıyorsa döndürülmüş) yönle dizer; hiçbir yönde
        // sığmayan tasarım atlanır, hiçbiri sığmazsa liste boş döner.
        public static List<BaskiNestPage> FitOrientations(List<BaskiNestItem> items, double sheetWidth, double gap, double sheetLimit, Dictionary<BaskiNestItem, BaskiNestFitOption> chosen)
        {
            var blocks = new List<Tuple<BaskiNestItem, bool>>();
            foreach (BaskiNestItem item in items)
            {
                BaskiNestFitOption option;
                if (!chosen.TryGetValue(item, out option))
                    option = BaskiNestEngine.Fit(item, sheetWidth, gap, sheetLimit, false)
                        ?? BaskiNestEngine.Fit(item, sheetWidth, gap, sheetLimit, true);
                if (option != null)
                    blocks.Add(Tuple.Create(item, option.Rotated));
            }
            return BaskiNestEngine.Layout(blocks, sheetWidth, gap, sheetLimit, false);
        }
    }
}
