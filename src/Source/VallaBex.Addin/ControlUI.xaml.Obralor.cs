using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;

namespace VallaBex.Addin
{
    public partial class ControlUI
    {
        #region Obralor Çizim Sırası

        private static double DistanceSquared(Shape s, double x, double y)
        {
            return (s.CenterX - x) * (s.CenterX - x) + (s.CenterY - y) * (s.CenterY - y);
        }

        private void SortObralorPours(ListBox list, IList<Shape> original, int mode)
        {
            var shapes = new List<Shape>(original);
            if (mode == 1) shapes.Reverse();
            else if (mode == 2) shapes = shapes.OrderBy(x => x.ZOrder).ToList();
            else
            {
                var remaining = shapes;
                shapes = new List<Shape>();
                double x = 0, y = 0;
                while (remaining.Count > 0)
                {
                    var nearest = remaining.OrderBy(p => DistanceSquared(p, x, y)).First();
                    shapes.Add(nearest); remaining.Remove(nearest); x = nearest.CenterX; y = nearest.CenterY;
                }
            }

            list.Items.Clear();
            foreach (var shape in shapes) list.Items.Add(ToObralorShapeItem(shape));
        }

        #endregion
        #region Obralor Tahta Okuma

        private void ReadObralorBoard(ObralorV5Settings settings, ListBox horizontal, ListBox vertical, bool boardStep)
        {
            if (horizontal.Items.Count == 0 || vertical.Items.Count == 0)
                throw new InvalidOperationException("Yatay/dikey etiket listesi boş.");

            Shape label = GetObralorReferences()[0];
            settings.LabelWidth = ToMillimeters(label.SizeWidth);
            settings.LabelHeight = ToMillimeters(label.SizeHeight);
            settings.HorizontalCount = horizontal.Items.Count;
            settings.VerticalCount = vertical.Items.Count;
            settings.HorizontalOffsets.Clear();
            foreach (ObralorShapeItem item in horizontal.Items)
                settings.HorizontalOffsets.Add(ToMillimeters(item.Shape.LeftX - label.LeftX));
            settings.HorizontalStep = horizontal.Items.Count > 1 ? Math.Abs(settings.HorizontalOffsets[1] - settings.HorizontalOffsets[0]) : 0;
            settings.LabelVerticalStep = vertical.Items.Count > 1 ? Math.Abs(ToMillimeters(((ObralorShapeItem)vertical.Items[1]).Shape.BottomY - ((ObralorShapeItem)vertical.Items[0]).Shape.BottomY)) : 0;

            // Tahta: siyah 0,2/0,4 mm çizgili nesne aranır; yoksa sayfa çerçeve kabul edilir.
            string boardNote;
            Shape boardShape = FindObralorBoardFrame(out boardNote);

            Corel.Interop.VGCore.Page page = _corelApplication.ActivePage;
            double boardWidth = boardShape != null ? boardShape.SizeWidth : page.SizeWidth;
            double boardHeight = boardShape != null ? boardShape.SizeHeight : page.SizeHeight;
            double boardVerticalStep = ToMillimeters(boardHeight);
            int rows = Math.Max(1, LabelDuplicateEngine.VbaInteger(page.SizeHeight / boardHeight));
            int columns = Math.Max(1, LabelDuplicateEngine.VbaInteger(page.SizeWidth / boardWidth));
            settings.BoardRows = rows;
            settings.LabelsPerBoardRow = (double)vertical.Items.Count / rows;
            settings.BoardVerticalStep = boardVerticalStep;
            settings.BoardWidth = ToMillimeters(boardWidth);
            settings.BoardHeight = boardVerticalStep;
            settings.BoardColumns = columns;
            settings.BoardNote = boardNote;
            settings.BoardHorizontalGap = columns > 1 ? Math.Round(ToMillimeters(page.SizeWidth - columns * boardWidth), 2) : 0;
            settings.BoardVerticalGap = rows > 1 ? Math.Round(ToMillimeters(page.SizeHeight - rows * boardHeight), 2) : 0;
            settings.HorizontalGap = horizontal.Items.Count > 1
                ? Math.Round(ToMillimeters(((ObralorShapeItem)horizontal.Items[1]).Shape.LeftX - ((ObralorShapeItem)horizontal.Items[0]).Shape.LeftX - ((ObralorShapeItem)horizontal.Items[1]).Shape.SizeWidth), 2)
                : 0;
            settings.VerticalGap = vertical.Items.Count > 1
                ? Math.Round(ToMillimeters(((ObralorShapeItem)vertical.Items[1]).Shape.BottomY - ((ObralorShapeItem)vertical.Items[0]).Shape.BottomY - ((ObralorShapeItem)vertical.Items[1]).Shape.SizeHeight), 2)
                : 0;

            settings.VerticalStep = boardStep ? settings.BoardVerticalStep : settings.LabelVerticalStep;
            ObralorV5Engine.ResolveNeedlePlan(settings, vertical.Items.Count);

            ShapeRange adj = _corelApplication.ActiveLayer.Shapes.FindShapes(null, cdrShapeType.cdrNoShape, true, "(@outline.color = 'RDG_GLOSS')");
            settings.UseAdjustmentPosition = adj.Count > 0;
            if (adj.Count > 0)
            {
                settings.AdjustmentX = ToMillimeters(adj.Shapes.First.CenterX);
                settings.AdjustmentY = ToMillimeters(adj.Shapes.First.CenterY);
            }
        }

        // Önce aktif katmanda siyah, 0,4 veya 0,2 mm çizgili nesne sorgulanır.
        private Shape FindObralorBoardFrame(out string note)
        {
            note = null;
            try
            {
                ShapeRange board = _corelApplication.ActiveLayer.Shapes.FindShapes(null, cdrShapeType.cdrNoShape, true,
                    "(@outline.width = {0.4 mm} or @outline.width = {0.2 mm}) and (@outline.color = 'Black')");
                if (board.Count > 0) return board.Shapes.First;
            }
            catch
            {
                // Sorgu başarısız; taramaya düşülür.
            }

            // Sorgu sonuç vermezse sayfa ve ana sayfa katmanlarında kalınlık ve renk okunarak taranır.
            var layers = new List<Layer>();
            try { foreach (Layer l in _corelApplication.ActivePage.Layers) layers.Add(l); } catch { }
            try { foreach (Layer l in _corelApplication.ActiveDocument.MasterPage.Layers) layers.Add(l); } catch { }

            var diagnostics = new List<string>();
            Shape fallback = null;
            double fallbackArea = 0;
            bool fallbackActiveLayer = false;
            string activeLayerName = null;
            try { activeLayerName = _corelApplication.ActiveLayer.Name; } catch { }
            foreach (Layer layer in layers)
            {
                var leaves = new List<Shape>();
                try { foreach (Shape root in layer.Shapes) AddLeafShapes(root, leaves); }
                catch { continue; }

                foreach (Shape shape in leaves)
                {
                    double widthMm;
                    try
                    {
                        if (shape.Outline.Type == cdrOutlineType.cdrNoOutline) continue;
                        widthMm = ToMillimeters(shape.Outline.Width);
                    }
                    catch { continue; }
                    if (widthMm < 0.1 || widthMm > 0.5) continue;

                    string colorText;
                    bool black = IsBlackOutline(shape, out colorText);
                    bool widthMatch = Math.Abs(widthMm - 0.4) <= 0.03 || Math.Abs(widthMm - 0.2) <= 0.03;
                    diagnostics.Add((layer.Name ?? "?") + " | " + GetShapeDisplayName(shape) + " [" + ShapeKey(shape) + "] | " +
                        ToMillimeters(shape.SizeWidth).ToString("0.##") + " × " + ToMillimeters(shape.SizeHeight).ToString("0.##") + " mm | kalınlık " +
                        widthMm.ToString("0.###") + " mm | renk " + colorText + (widthMatch && black ? " | ADAY" : ""));
                    if (!widthMatch || !black) continue;

                    double area = shape.SizeWidth * shape.SizeHeight;
                    bool isActive = string.Equals(layer.Name, activeLayerName, StringComparison.Ordinal);
                    if (fallback == null || (isActive && !fallbackActiveLayer) || (isActive == fallbackActiveLayer && area > fallbackArea))
                    {
                        fallback = shape;
                        fallbackArea = area;
                        fallbackActiveLayer = isActive;
                    }
                }
            }

            // Tanıma hatası ayıklama için sabit bir dosyaya tam tarama envanteri; UI akışı kesintisiz.
            try
            {
                string inventory = Path.Combine(_dataDirectory, "Obralor", "board-diagnostics.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(inventory));
                File.WriteAllLines(inventory, new[] { "VBA sorgusu (aktif katman, siyah 0,2/0,4 mm) sonuç vermedi: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Yönetilen tarama adayları:" }.Concat(diagnostics.Count == 0 ? new[] { "(0,1–0,5 mm çizgili nesne yok)" } : diagnostics.ToArray()));
            }
            catch { }
            if (fallback != null)
            {
                note = "Tabla çizgisi yönetilen taramayla bulundu (" + GetShapeDisplayName(fallback) + " [" + ShapeKey(fallback) + "]).";
                return fallback;
            }
            note = "UYARI: Tabla çizgisi bulunamadı (siyah 0,2/0,4 mm çerçeve). Sayfa ölçüsü tabla kabul edildi; Tahta Kadar tur adımı ve tahta sayıları sayfaya göre. Adaylar: Obralor\\board-diagnostics.txt";
            return null;
        }

        private bool IsBlackOutline(Shape shape, out string colorText)
        {
            colorText = "?";
            try
            {
                Color c = shape.Outline.Color;
                try { colorText = c.ToString(); } catch { }
                if (c.Type == cdrColorType.cdrColorRegistration) return true;
                Color copy = c.GetCopy();
                ColorContext ctx = _corelApplication.ActiveDocument.ColorContext;
                copy.ConvertTo(cdrColorType.cdrColorCMYK, ctx, ctx);
                colorText += " → C" + copy.CMYKCyan + " M" + copy.CMYKMagenta + " Y" + copy.CMYKYellow + " K" + copy.CMYKBlack;
                return copy.CMYKBlack >= 85 && copy.CMYKCyan <= 20 && copy.CMYKMagenta <= 20 && copy.CMYKYellow <= 20;
            }
            catch { return false; }
        }

        #endregion

        #region Obralor Hazırlık

        private List<ObralorPath> PrepareObralorPaths(IList<Shape> pours, ObralorV5Settings settings)
        {
            ObralorPreparation preparation = new ObralorPreparation { Tabla = settings };
            var @out = new List<ObralorPath>();
            var temp = new List<Tuple<Shape, ObralorLabelRecord>>();
            var owned = new List<Shape>();
            Document document = _corelApplication.ActiveDocument;
            cdrUnit oldUnit = document.Unit;
            document.BeginCommandGroup("Obralor V6 alan analizi");
            try
            {
                document.Unit = cdrUnit.cdrMillimeter;
                foreach (Shape original in GetObralorReferences())
                {
                    Shape copy = original.Duplicate(0, 0); owned.Add(copy);
                    bool rectangle = copy.Type == cdrShapeType.cdrCurveShape;
                    copy.ConvertToCurves();
                    if (copy.Type != cdrShapeType.cdrCurveShape || !copy.Curve.Closed) throw new InvalidOperationException("Etiket alanı kapalı bir eğri olmalıdır: " + ShapeKey(original));
                    if (rectangle)
                    {
                        copy = ObralorContour(copy, cdrContourDirection.cdrContourOutside, 0.025, owned);
                        copy = ObralorContour(copy, cdrContourDirection.cdrContourInside, 0.025, owned);
                        copy = ObralorContour(copy, cdrContourDirection.cdrContourInside, 0.025, owned);
                    }
                    var children = new List<Shape>();
                    if (copy.Curve.SubPaths.Count > 1)
                    {
                        foreach (Shape child in copy.BreakApartEx().Shapes) { children.Add(child); owned.Add(child); }
                    }
                    else children.Add(copy);
                    children = children.OrderBy(c => c.CenterX + c.CenterY).ToList();
                    var records = new Dictionary<Shape, ObralorLabelRecord>();
                    foreach (Shape child in children)
                    {
                        Shape first = children.FirstOrDefault(parent => parent != child && ObralorInsidePercent(parent, child) >= 90);
                        ObralorLabelRecord record = new ObralorLabelRecord
                        {
                            Ana = first == null ? "0" : ShapeKey(first), Kendi = ShapeKey(child), SourceId = ShapeKey(original),
                            Alan = Math.Abs(child.Curve.Area), Cevre = child.Curve.Length, Kalinlik = settings.Thickness
                        };
                        records[child] = record; preparation.Etiket.Add(record);
                    }
                    foreach (var pair in records)
                    {
                        var record = pair.Value;
                        if (record.Ana != "0") continue;
                        temp.Add(Tuple.Create(pair.Key, record));
                    }
                }

                ObralorCalculation.CalculateLabels(preparation.Etiket);
                foreach (Shape pour in pours)
                {
                    var owner = temp.Where(item => item.Item1.LeftX < pour.RightX && item.Item1.RightX > pour.LeftX && item.Item1.BottomY < pour.TopY && item.Item1.TopY > pour.BottomY).ToList();
                    if (owner.Count != 1) throw new InvalidOperationException("Döküm nesnesi tek bir etiket alanına bağlanamadı: " + ShapeKey(pour) + " (" + owner.Count + " eşleşme)");
                    ObralorLabelRecord record = owner[0].Item2;
                    var leaves = new List<Shape>(); AddLeafShapes(pour, leaves); double totalArea = 0;
                    foreach (Shape original in leaves)
                    {
                        Shape copy = original.Duplicate(0, 0); owned.Add(copy); copy.ConvertToCurves();
                        if (copy.Type != cdrShapeType.cdrCurveShape) throw new InvalidOperationException("Eğriye çevrilemeyen döküm nesnesi: " + ShapeKey(original));
                        if (ShapeKey(original) == ShapeKey(pour) && original.Type == cdrShapeType.cdrCurveShape && copy.Curve.Nodes.Count <= 2)
                            PrepareObralorTwoNodeCurve(copy, settings.TwoNodeStep);
                        ObralorPath path = new ObralorPath { Id = ShapeKey(original), GroupId = ShapeKey(pour), Closed = copy.Curve.Closed, CenterX = original.CenterX, CenterY = original.CenterY, OutlineWidth = original.Outline.Width };
                        path.Area = path.Closed ? (original.Type == cdrShapeType.cdrEllipseShape ? original.SizeWidth * original.SizeHeight : Math.Abs(copy.Curve.Area)) : copy.Curve.Length * original.Outline.Width;
                        for (int i = 1; i <= copy.Curve.Nodes.Count; i++)
                        {
                            Node node = copy.Curve.Nodes[i];
                            path.Points.Add(new ObralorPoint { X = node.PositionX, Y = node.PositionY, IsEnding = node.IsEnding, DistanceFromPrevious = i == 1 ? 0 : node.GetDistanceFrom(copy.Curve.Nodes[i - 1]) });
                        }
                        @out.Add(path); totalArea += path.Area;
                    }
                    preparation.Dokum.Add(new ObralorPourRecord { Kendi = ShapeKey(pour), Etiket = record.Kendi, Alan = totalArea });
                }

                ObralorCalculation.CalculateCoefficients(preparation.Etiket, preparation.Dokum);
                foreach (var root in temp)
                    foreach (var record in preparation.Dokum.Where(p => p.Etiket == root.Item2.Kendi))
                        foreach (var path in @out.Where(p => p.GroupId == record.Kendi)) path.Coefficient = root.Item2.ObralorKatsayi;
                ObralorPourRecord firstPour = preparation.Dokum.FirstOrDefault();
                if (firstPour == null) throw new InvalidOperationException("Döküm nesnesi seçilmedi.");
                settings.CylinderHeight = settings.ManualCylinderHeight > 0 ? settings.ManualCylinderHeight
                    : Math.Round(preparation.Etiket.First(l => l.Kendi == firstPour.Etiket).SY, 2, MidpointRounding.ToEven);
                Directory.CreateDirectory(Path.Combine(_dataDirectory, "Obralor"));
                File.WriteAllText(Path.Combine(_dataDirectory, "Obralor", "last-calculation.json"), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(preparation));
                return @out;
            }
            finally
            {
                for (int i = owned.Count - 1; i >= 0; i--) try { owned[i].Delete(); } catch { }
                document.Unit = oldUnit; document.EndCommandGroup();
            }
        }

        private Shape ObralorContour(Shape shape, cdrContourDirection direction, double offset, List<Shape> owned)
        {
            Color black = _corelApplication.CreateCMYKColor(0, 0, 0, 100);
            ShapeRange sr = shape.CreateContour(direction, offset, 1, cdrFountainFillBlendType.cdrDirectFountainFillBlend, black, black, black, 0, 0, cdrContourEndCapType.cdrContourSquareCap, cdrContourCornerType.cdrContourCornerMiteredOffsetBevel, 15).Separate();
            foreach (Shape s in sr.Shapes) owned.Add(s);
            Shape result = sr.Shapes.First;
            if (result.Type == cdrShapeType.cdrGroupShape) result = result.UngroupEx().Combine();
            owned.Add(result);
            result.ConvertToCurves();
            return result;
        }

        private static void PrepareObralorTwoNodeCurve(Shape copy, double step)
        {
            int steps = ObralorCalculation.NodeSteps(copy.Curve.Length, step);
            copy.Curve.Nodes.First.BreakApart();
            double l = copy.Curve.Length / steps;
            for (int i = 0, guard = 0; i < steps - 1; )
            {
                if (++guard > 200000 || i + 1 > copy.Curve.Segments.Count) throw new InvalidOperationException("İki düğümlü çizgi adımlara bölünemedi.");
                Segment segment = copy.Curve.Segments[i + 1];
                if (segment.Length > l) { Node node = segment.AddNodeAt(l / segment.Length, cdrSegmentOffsetType.cdrParamSegmentOffset); node.Type = cdrNodeType.cdrCuspNode; node.Segment.Type = cdrSegmentType.cdrLineSegment; i++; }
                else segment.EndNode.Delete();
            }
            copy.Curve.Nodes.Last.Type = cdrNodeType.cdrCuspNode;
            copy.Curve.Nodes.Last.Segment.Type = cdrSegmentType.cdrLineSegment;
        }

        private double ObralorInsidePercent(Shape container, Shape target)
        {
            if (target.RightX < container.LeftX || target.TopY < container.BottomY || target.LeftX > container.RightX || target.BottomY > container.TopY) return 0;
            Shape copy = target.Duplicate(0, 0);
            try
            {
                copy.ConvertToCurves();
                var leaves = new List<Shape>(); AddLeafShapes(copy, leaves);
                int inside = 0, total = 0;
                foreach (Shape leaf in leaves)
                    foreach (Node node in leaf.Curve.Nodes)
                    {
                        total++;
                        if (container.IsOnShape(node.PositionX, node.PositionY, -1) != 0) inside++;
                    }
                return total == 0 ? 0 : 100.0 * inside / total;
            }
            finally
            {
                copy.Delete();
            }
        }

        #endregion
        #region Obralor Yardımcılar

        private ObralorShapeItem ToObralorShapeItem(Shape shape)
        {
            return new ObralorShapeItem { Shape = shape, Text = ObralorShapeKindMark(shape) + " " + GetShapeDisplayName(shape) + " [" + ShapeKey(shape) + "] " + ToMillimeters(shape.SizeWidth).ToString("0.##") + " × " + ToMillimeters(shape.SizeHeight).ToString("0.##") + " mm" };
        }

        private static string ObralorShapeKindMark(Shape shape)
        {
            try { return shape.Type == cdrShapeType.cdrCurveShape ? (shape.Curve.Closed ? "8" : "~") : "O"; } catch { return "O"; }
        }

        private static void MoveObralorListItem(ListBox list, int direction)
        {
            int oldIndex = list.SelectedIndex, newIndex = oldIndex + direction;
            if (oldIndex < 0 || newIndex < 0 || newIndex >= list.Items.Count) return;
            object item = list.Items[oldIndex]; list.Items.RemoveAt(oldIndex); list.Items.Insert(newIndex, item);
            list.SelectedIndex = newIndex; list.ScrollIntoView(item);
        }

        private ListBox CreateObralorObjectList()
        {
            ListBox list = new ListBox { Margin = new Thickness(0, 0, 2, 0), MinHeight = 60, FontSize = 12 };

            // Yatay kaydırma kapalı; tam ad araç ipucunda görünür.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            System.Windows.Style rowStyle = new System.Windows.Style(typeof(ListBoxItem));
            rowStyle.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding("Text")));
            rowStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(4, 2, 4, 2)));
            list.ItemContainerStyle = rowStyle;
            list.SelectionChanged += (s, e) =>
            {
                ObralorShapeItem item = list.SelectedItem as ObralorShapeItem;
                if (item != null)
                {
                    try { item.Shape.CreateSelection(); } catch { }
                }
            };
            return list;
        }

        #endregion
    }
}
