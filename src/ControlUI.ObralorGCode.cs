/*
 * Turns the selected pour shapes into G-code for labels laid out on a board. It also holds the
 * geometry steps behind that output. ShowObralorV5Window fills three object lists and reads the
 * machine settings. On Calculate, it runs ReadObralorBoard to measure label and board spacing,
 * then PrepareObralorPaths to turn each pour into point lists weighted by the label it sits on,
 * and hands both results to ObralorV5Engine. FindObralorBoardFrame and IsBlackOutline pick the
 * board frame by outline width and colour, falling back to the page size. Temporary duplicates are
 * made inside one command group and deleted afterwards, and the last calculation and a board-scan
 * inventory are written under the data directory.
 */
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

        /// <summary>
        /// Squared distance from a shape's centre to a point. It is only used to order shapes, so
        /// skipping the square root does not change which shape comes out nearest.
        /// </summary>
        private static double DistanceSquared(Shape s, double x, double y)
        {
            return (s.CenterX - x) * (s.CenterX - x) + (s.CenterY - y) * (s.CenterY - y);
        }

        /// <summary>
        /// Refills the pour list in one of three orders. Mode 1 reverses the given order, mode 2
        /// sorts by ZOrder, and any other value walks greedily from the origin to the nearest
        /// remaining centre.
        /// </summary>
        private void SortObralorPours(ListBox list, IList<Shape> original, int mode)
        {
            // Works on a copy so the caller's list keeps its order. The list box is then refilled
            // with fresh items, so any current selection is lost.
            var shapes = new List<Shape>(original);
            if (mode == 1) shapes.Reverse();
            else if (mode == 2) shapes = shapes.OrderBy(x => x.ZOrder).ToList();
            else
            {
                // The copy becomes the pool that is drained, while shapes is rebuilt in visiting
                // order.
                var remaining = shapes;
                shapes = new List<Shape>();
                // The walk starts at (0,0). Example: centres (10,0), (2,0) and (5,0) are visited
                // as (2,0), (5,0), (10,0), because each step measures from the previously picked
                // centre rather than from the origin.
                double x = 0, y = 0;
                while (remaining.Count > 0)
                {
                    // OrderBy is stable, so on equal distances the shape that is earlier in the
                    // current order wins. Each step scans every remaining shape, so n pours cost
                    // about n squared distance checks.
                    var nearest = remaining.OrderBy(p => DistanceSquared(p, x, y)).First();
                    shapes.Add(nearest); remaining.Remove(nearest); x = nearest.CenterX; y = nearest.CenterY;
                }
            }

            // Clearing before adding keeps exactly one list item per shape.
            list.Items.Clear();
            foreach (var shape in shapes) list.Items.Add(ToObralorShapeItem(shape));
        }

        #endregion
        #region Obralor Tahta Okuma

        /// <summary>
        /// Fills the label and board measurements in settings. The first two horizontal items set
        /// the horizontal step and gap, and the first two vertical items set the vertical step and
        /// gap, so list order matters. boardStep decides whether the vertical step is the board
        /// height or the label pitch.
        /// </summary>
        private void ReadObralorBoard(ObralorV5Settings settings, ListBox horizontal, ListBox vertical, bool boardStep)
        {
            if (horizontal.Items.Count == 0 || vertical.Items.Count == 0)
                throw new InvalidOperationException("Yatay/dikey etiket listesi boş.");

            // The size of the first reference shape is taken as the label size, and the horizontal
            // offsets below are measured from its left edge.
            Shape label = GetObralorReferences()[0];
            settings.LabelWidth = ToMillimeters(label.SizeWidth);
            settings.LabelHeight = ToMillimeters(label.SizeHeight);
            settings.HorizontalCount = horizontal.Items.Count;
            settings.VerticalCount = vertical.Items.Count;
            settings.HorizontalOffsets.Clear();
            foreach (ObralorShapeItem item in horizontal.Items)
                settings.HorizontalOffsets.Add(ToMillimeters(item.Shape.LeftX - label.LeftX));
            // The step is the absolute difference of the first two offsets. A single label gives
            // 0.
            settings.HorizontalStep = horizontal.Items.Count > 1 ? Math.Abs(settings.HorizontalOffsets[1] - settings.HorizontalOffsets[0]) : 0;
            // Example: bottom edges at 10 and 70 give 60 in either list order because of Math.Abs.
            settings.LabelVerticalStep = vertical.Items.Count > 1 ? Math.Abs(ToMillimeters(((ObralorShapeItem)vertical.Items[1]).Shape.BottomY - ((ObralorShapeItem)vertical.Items[0]).Shape.BottomY)) : 0;

            // Tahta: siyah 0,2/0,4 mm çizgili nesne aranır; yoksa sayfa çerçeve kabul edilir.
            string boardNote;
            // The note returned here is stored in settings so the dialog can show how the board
            // was found.
            Shape boardShape = FindObralorBoardFrame(out boardNote);

            Corel.Interop.VGCore.Page page = _corelApplication.ActivePage;
            // When no frame is found, the page size stands for the board, which gives one row and
            // one column.
            double boardWidth = boardShape != null ? boardShape.SizeWidth : page.SizeWidth;
            double boardHeight = boardShape != null ? boardShape.SizeHeight : page.SizeHeight;
            double boardVerticalStep = ToMillimeters(boardHeight);
            // Rows and columns count how many boards fit on the page, never fewer than 1. Example:
            // a page 600 high with a board 200 high gives 3 rows.
            int rows = Math.Max(1, LabelDuplicateEngine.VbaInteger(page.SizeHeight / boardHeight));
            int columns = Math.Max(1, LabelDuplicateEngine.VbaInteger(page.SizeWidth / boardWidth));
            settings.BoardRows = rows;
            // This can be fractional: 10 vertical labels over 3 rows gives 3.33.
            settings.LabelsPerBoardRow = (double)vertical.Items.Count / rows;
            settings.BoardVerticalStep = boardVerticalStep;
            settings.BoardWidth = ToMillimeters(boardWidth);
            settings.BoardHeight = boardVerticalStep;
            settings.BoardColumns = columns;
            settings.BoardNote = boardNote;
            // The gap is the page width left over after the whole boards, rounded to 0.01 mm.
            // Example: a 620 mm page with two 300 mm boards gives 20. It is set only when there is
            // more than one column.
            settings.BoardHorizontalGap = columns > 1 ? Math.Round(ToMillimeters(page.SizeWidth - columns * boardWidth), 2) : 0;
            settings.BoardVerticalGap = rows > 1 ? Math.Round(ToMillimeters(page.SizeHeight - rows * boardHeight), 2) : 0;
            // Gap between the first two horizontal labels: the left edge of the second, minus the
            // left edge of the first, minus the width of the second. Example: left edges 0 and 55
            // with width 50 give 5.
            settings.HorizontalGap = horizontal.Items.Count > 1
                ? Math.Round(ToMillimeters(((ObralorShapeItem)horizontal.Items[1]).Shape.LeftX - ((ObralorShapeItem)horizontal.Items[0]).Shape.LeftX - ((ObralorShapeItem)horizontal.Items[1]).Shape.SizeWidth), 2)
                : 0;
            // Same rule on bottom edges and the second label's height: bottoms 0 and 65 with
            // height 60 give 5. There is no Math.Abs here, so the sign follows the list order.
            settings.VerticalGap = vertical.Items.Count > 1
                ? Math.Round(ToMillimeters(((ObralorShapeItem)vertical.Items[1]).Shape.BottomY - ((ObralorShapeItem)vertical.Items[0]).Shape.BottomY - ((ObralorShapeItem)vertical.Items[1]).Shape.SizeHeight), 2)
                : 0;

            // The "Tahta kadar" choice (turn combo index 0) passes true and uses the board height.
            settings.VerticalStep = boardStep ? settings.BoardVerticalStep : settings.LabelVerticalStep;
            // ResolveNeedlePlan reads settings, so it must stay after every board value above has
            // been filled.
            ObralorV5Engine.ResolveNeedlePlan(settings, vertical.Items.Count);

            // The recursive query also looks into groups on the active layer. Any shape whose
            // outline colour matches RDG_GLOSS enables an adjustment position, taken from the
            // first match's centre in millimetres.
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
            // A null note means the direct query found the frame; the scan below always sets a
            // note.
            note = null;
            try
            {
                // Object-model query on the active layer for a black outline of exactly 0.4 or 0.2
                // mm. If the query throws, the method falls through to the scan.
                ShapeRange board = _corelApplication.ActiveLayer.Shapes.FindShapes(null, cdrShapeType.cdrNoShape, true,
                    "(@outline.width = {0.4 mm} or @outline.width = {0.2 mm}) and (@outline.color = 'Black')");
                // The first match is returned with no size comparison.
                if (board.Count > 0) return board.Shapes.First;
            }
            catch
            {
                // Sorgu başarısız; taramaya düşülür.
            }

            // Sorgu sonuç vermezse sayfa ve ana sayfa katmanlarında kalınlık ve renk okunarak taranır.
            var layers = new List<Layer>();
            // Page layers are listed first, then master-page layers. If a source cannot be
            // enumerated, it is skipped silently.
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
                // Leaf shapes are walked, so frames nested inside groups are still seen. A layer
                // whose shapes cannot be walked is skipped entirely.
                var leaves = new List<Shape>();
                try { foreach (Shape root in layer.Shapes) AddLeafShapes(root, leaves); }
                catch { continue; }

                foreach (Shape shape in leaves)
                {
                    double widthMm;
                    try
                    {
                        // Shapes without an outline, or whose outline cannot be read, are not
                        // considered.
                        if (shape.Outline.Type == cdrOutlineType.cdrNoOutline) continue;
                        widthMm = ToMillimeters(shape.Outline.Width);
                    }
                    catch { continue; }
                    // Only outlines from 0.1 to 0.5 mm are logged at all. This range is wider than
                    // the match window, so near misses still appear in the inventory.
                    if (widthMm < 0.1 || widthMm > 0.5) continue;

                    string colorText;
                    bool black = IsBlackOutline(shape, out colorText);
                    // Widths within 0.03 mm of 0.4 or 0.2 match. Example: 0.22 matches, 0.25 does
                    // not.
                    bool widthMatch = Math.Abs(widthMm - 0.4) <= 0.03 || Math.Abs(widthMm - 0.2) <= 0.03;
                    // Each logged line gives layer, name, key, size, width and colour text, and
                    // candidates are tagged ADAY.
                    diagnostics.Add((layer.Name ?? "?") + " | " + GetShapeDisplayName(shape) + " [" + ShapeKey(shape) + "] | " +
                        ToMillimeters(shape.SizeWidth).ToString("0.##") + " × " + ToMillimeters(shape.SizeHeight).ToString("0.##") + " mm | kalınlık " +
                        widthMm.ToString("0.###") + " mm | renk " + colorText + (widthMatch && black ? " | ADAY" : ""));
                    if (!widthMatch || !black) continue;

                    double area = shape.SizeWidth * shape.SizeHeight;
                    // Whether a shape is on the active layer is decided by an ordinal comparison
                    // of layer names.
                    bool isActive = string.Equals(layer.Name, activeLayerName, StringComparison.Ordinal);
                    // The first candidate is always taken. A candidate on the active layer then
                    // replaces one that is not. Otherwise a larger area wins only within the same
                    // layer status. Example: an active-layer frame of area 100 stays chosen over a
                    // non-active one of area 500.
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
                // The inventory file is overwritten on every scan, and any write failure is
                // swallowed so the dialog carries on.
                string inventory = Path.Combine(_dataDirectory, "Obralor", "board-diagnostics.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(inventory));
                // A header line with the current timestamp comes first, then either every logged
                // shape or a single placeholder line when no 0.1–0.5 mm outline was seen.
                File.WriteAllLines(inventory, new[] { "VBA sorgusu (aktif katman, siyah 0,2/0,4 mm) sonuç vermedi: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Yönetilen tarama adayları:" }.Concat(diagnostics.Count == 0 ? new[] { "(0,1–0,5 mm çizgili nesne yok)" } : diagnostics.ToArray()));
            }
            catch { }
            if (fallback != null)
            {
                // The note names the chosen shape so the user can check it.
                note = "Tabla çizgisi yönetilen taramayla bulundu (" + GetShapeDisplayName(fallback) + " [" + ShapeKey(fallback) + "]).";
                return fallback;
            }
            // With no candidate, the warning note is set and null is returned, so ReadObralorBoard
            // uses the page size.
            note = "UYARI: Tabla çizgisi bulunamadı (siyah 0,2/0,4 mm çerçeve). Sayfa ölçüsü tabla kabul edildi; Tahta Kadar tur adımı ve tahta sayıları sayfaya göre. Adaylar: Obralor\\board-diagnostics.txt";
            return null;
        }

        /// <summary>
        /// Decides whether an outline counts as black, and builds the colour text used in the
        /// inventory. Any failure while reading or converting returns false.
        /// </summary>
        private bool IsBlackOutline(Shape shape, out string colorText)
        {
            // "?" stays when the colour cannot be read.
            colorText = "?";
            try
            {
                Color c = shape.Outline.Color;
                try { colorText = c.ToString(); } catch { }
                // A registration colour counts as black without any conversion.
                if (c.Type == cdrColorType.cdrColorRegistration) return true;
                // Conversion is done on a copy so the shape's own outline colour is left
                // unchanged.
                Color copy = c.GetCopy();
                ColorContext ctx = _corelApplication.ActiveDocument.ColorContext;
                // The document colour context is used as both source and target for the CMYK
                // conversion.
                copy.ConvertTo(cdrColorType.cdrColorCMYK, ctx, ctx);
                colorText += " → C" + copy.CMYKCyan + " M" + copy.CMYKMagenta + " Y" + copy.CMYKYellow + " K" + copy.CMYKBlack;
                // Black means K at least 85 and each of C, M and Y at most 20. Example: C10 M10
                // Y10 K90 passes, while C30 M0 Y0 K100 fails on cyan.
                return copy.CMYKBlack >= 85 && copy.CMYKCyan <= 20 && copy.CMYKMagenta <= 20 && copy.CMYKYellow <= 20;
            }
            catch { return false; }
        }

        #endregion

        #region Obralor Hazırlık

        /// <summary>
        /// Converts pours into paths in three passes. First, reference label shapes become label
        /// records with parent links. Next, each pour is tied to exactly one root label and its
        /// nodes are read. Last, each root's coefficient is copied onto its paths and the stroke
        /// height is set. It throws for an open label area, an unconvertible pour, a pour touching
        /// zero or several labels, or an empty pour list.
        /// </summary>
        private List<ObralorPath> PrepareObralorPaths(IList<Shape> pours, ObralorV5Settings settings)
        {
            ObralorPreparation preparation = new ObralorPreparation { Tabla = settings };
            var paths = new List<ObralorPath>();
            var rootLabels = new List<Tuple<Shape, ObralorLabelRecord>>();
            // Every temporary shape created here is added to owned so the finally block can delete
            // it.
            var owned = new List<Shape>();
            Document document = _corelApplication.ActiveDocument;
            // The unit is saved so it can be restored. The command group wraps all duplicates and
            // deletions.
            cdrUnit oldUnit = document.Unit;
            document.BeginCommandGroup("Obralor V6 alan analizi");
            try
            {
                // With the unit set to millimetres, the contour offsets, areas, lengths and node
                // positions read below are in millimetres.
                document.Unit = cdrUnit.cdrMillimeter;
                foreach (Shape original in GetObralorReferences())
                {
                    // The original is never converted; only its in-place duplicate is.
                    Shape copy = original.Duplicate(0, 0); owned.Add(copy);
                    // Whether the shape is a rectangle is checked before ConvertToCurves, because
                    // conversion changes the type.
                    bool rectangle = copy.Type == cdrShapeType.cdrRectangleShape;
                    copy.ConvertToCurves();
                    // Each label area must end up as one closed curve.
                    if (copy.Type != cdrShapeType.cdrCurveShape || !copy.Curve.Closed) throw new InvalidOperationException("Etiket alanı kapalı bir eğri olmalıdır: " + ShapeKey(original));
                    if (rectangle)
                    {
                        // A rectangle goes through one outside and then two inside contours of
                        // 0.025 mm, each built from the previous result.
                        copy = ObralorContour(copy, cdrContourDirection.cdrContourOutside, 0.025, owned);
                        copy = ObralorContour(copy, cdrContourDirection.cdrContourInside, 0.025, owned);
                        copy = ObralorContour(copy, cdrContourDirection.cdrContourInside, 0.025, owned);
                    }
                    var children = new List<Shape>();
                    // A curve with several subpaths is split, and each part becomes its own child
                    // and label record.
                    if (copy.Curve.SubPaths.Count > 1)
                    {
                        foreach (Shape child in copy.BreakApartEx().Shapes) { children.Add(child); owned.Add(child); }
                    }
                    else children.Add(copy);
                    // Children are sorted by CenterX + CenterY. This order decides which parent
                    // FirstOrDefault picks when more than one container qualifies.
                    children = children.OrderBy(c => c.CenterX + c.CenterY).ToList();
                    var records = new Dictionary<Shape, ObralorLabelRecord>();
                    foreach (Shape child in children)
                    {
                        // The parent is the first other child holding at least 90% of this child's
                        // nodes. With no parent, Ana is "0", which marks a root label.
                        Shape first = children.FirstOrDefault(parent => parent != child && ObralorInsidePercent(parent, child) >= 90);
                        ObralorLabelRecord record = new ObralorLabelRecord
                        {
                            Ana = first == null ? "0" : ShapeKey(first), Kendi = ShapeKey(child), SourceId = ShapeKey(original),
                            Alan = Math.Abs(child.Curve.Area), Cevre = child.Curve.Length, Kalinlik = settings.Thickness
                        };
                        // Etiket keeps every record, nested ones included, for CalculateLabels.
                        records[child] = record; preparation.Etiket.Add(record);
                    }
                    foreach (var pair in records)
                    {
                        var record = pair.Value;
                        // Only root labels can own pours.
                        if (record.Ana != "0") continue;
                        rootLabels.Add(Tuple.Create(pair.Key, record));
                    }
                }

                // Label values are computed before any pour is matched, and CalculateCoefficients
                // later uses them.
                ObralorCalculation.CalculateLabels(preparation.Etiket);
                foreach (Shape pour in pours)
                {
                    // Bounding-box overlap with strict inequalities, so a pour that only touches a
                    // label's edge does not count.
                    var owner = rootLabels.Where(item => item.Item1.LeftX < pour.RightX && item.Item1.RightX > pour.LeftX && item.Item1.BottomY < pour.TopY && item.Item1.TopY > pour.BottomY).ToList();
                    // The message includes the number of matches, so zero and ambiguous cases can
                    // be told apart.
                    if (owner.Count != 1) throw new InvalidOperationException("Döküm nesnesi tek bir etiket alanına bağlanamadı: " + ShapeKey(pour) + " (" + owner.Count + " eşleşme)");
                    ObralorLabelRecord record = owner[0].Item2;
                    // Every leaf of the pour becomes one path whose GroupId is the pour's key.
                    var leaves = new List<Shape>(); AddLeafShapes(pour, leaves); double totalArea = 0;
                    foreach (Shape original in leaves)
                    {
                        Shape copy = original.Duplicate(0, 0); owned.Add(copy); copy.ConvertToCurves();
                        if (copy.Type != cdrShapeType.cdrCurveShape) throw new InvalidOperationException("Eğriye çevrilemeyen döküm nesnesi: " + ShapeKey(original));
                        // Subdivision applies only when the pour itself is a single curve of at
                        // most two nodes; leaves inside a group are not subdivided.
                        if (ShapeKey(original) == ShapeKey(pour) && original.Type == cdrShapeType.cdrCurveShape && copy.Curve.Nodes.Count <= 2)
                            PrepareObralorTwoNodeCurve(copy, settings.TwoNodeStep);
                        ObralorPath path = new ObralorPath { Id = ShapeKey(original), GroupId = ShapeKey(pour), Closed = copy.Curve.Closed, CenterX = original.CenterX, CenterY = original.CenterY, OutlineWidth = original.Outline.Width };
                        // Area rule: an ellipse uses bounding width × height, any other closed
                        // curve uses its absolute area, and an open path uses length × outline
                        // width. Example: a 20 mm open line with a 0.5 mm outline gives 10.
                        path.Area = path.Closed ? (original.Type == cdrShapeType.cdrEllipseShape ? original.SizeWidth * original.SizeHeight : Math.Abs(copy.Curve.Area)) : copy.Curve.Length * original.Outline.Width;
                        // Node indexes are 1-based.
                        for (int i = 1; i <= copy.Curve.Nodes.Count; i++)
                        {
                            Node node = copy.Curve.Nodes[i];
                            // Each point stores its distance from the previous node, and 0 for the
                            // first node.
                            path.Points.Add(new ObralorPoint { X = node.PositionX, Y = node.PositionY, IsEnding = node.IsEnding, DistanceFromPrevious = i == 1 ? 0 : node.GetDistanceFrom(copy.Curve.Nodes[i - 1]) });
                        }
                        paths.Add(path); totalArea += path.Area;
                    }
                    // The pour record sums its leaf areas and links to the root label by key.
                    preparation.Dokum.Add(new ObralorPourRecord { Kendi = ShapeKey(pour), Etiket = record.Kendi, Alan = totalArea });
                }

                ObralorCalculation.CalculateCoefficients(preparation.Etiket, preparation.Dokum);
                // The chain goes from root label, to pour records whose Etiket is that label's
                // key, to paths whose GroupId is the pour's key. Each path receives the label's
                // coefficient.
                foreach (var root in rootLabels)
                    foreach (var record in preparation.Dokum.Where(p => p.Etiket == root.Item2.Kendi))
                        foreach (var path in paths.Where(p => p.GroupId == record.Kendi)) path.Coefficient = root.Item2.ObralorKatsayi;
                ObralorPourRecord firstPour = preparation.Dokum.FirstOrDefault();
                // Reached when the pour list was empty, since each pour adds one record.
                if (firstPour == null) throw new InvalidOperationException("Döküm nesnesi seçilmedi.");
                // A manual value above 0 wins. Otherwise the SY of the label owning the first pour
                // is used, rounded half to even: 12.125 becomes 12.12.
                settings.CylinderHeight = settings.ManualCylinderHeight > 0 ? settings.ManualCylinderHeight
                    : Math.Round(preparation.Etiket.First(l => l.Kendi == firstPour.Etiket).SY, 2, MidpointRounding.ToEven);
                Directory.CreateDirectory(Path.Combine(_dataDirectory, "Obralor"));
                // The whole preparation is saved as JSON with no length limit, overwriting the
                // previous run.
                File.WriteAllText(Path.Combine(_dataDirectory, "Obralor", "last-calculation.json"), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(preparation));
                return paths;
            }
            finally
            {
                // Shapes are deleted newest first, and each deletion is isolated so one failure
                // does not stop the rest.
                for (int i = owned.Count - 1; i >= 0; i--) try { owned[i].Delete(); } catch { }
                // The unit is restored and the command group closed even when an exception was
                // thrown.
                document.Unit = oldUnit; document.EndCommandGroup();
            }
        }

        /// <summary>
        /// Builds a one-step contour at the given offset and returns it as a single curve. Every
        /// shape it creates is recorded in owned.
        /// </summary>
        private Shape ObralorContour(Shape shape, cdrContourDirection direction, double offset, List<Shape> owned)
        {
            // CMYK black is passed for all contour colour arguments.
            Color black = _corelApplication.CreateCMYKColor(0, 0, 0, 100);
            ShapeRange sr = shape.CreateContour(direction, offset, 1, cdrFountainFillBlendType.cdrDirectFountainFillBlend, black, black, black, 0, 0, cdrContourEndCapType.cdrContourSquareCap, cdrContourCornerType.cdrContourCornerMiteredOffsetBevel, 15).Separate();
            // All separated parts are recorded so the caller's finally deletes them.
            foreach (Shape s in sr.Shapes) owned.Add(s);
            Shape result = sr.Shapes.First;
            // A grouped result is ungrouped and combined into one shape before conversion.
            if (result.Type == cdrShapeType.cdrGroupShape) result = result.UngroupEx().Combine();
            owned.Add(result);
            result.ConvertToCurves();
            return result;
        }

        /// <summary>
        /// Splits a curve of at most two nodes into straight pieces of equal parametric length.
        /// </summary>
        private static void PrepareObralorTwoNodeCurve(Shape copy, double step)
        {
            // NodeSteps decides the piece count, and stepLength is the total length divided by
            // that count.
            int steps = ObralorCalculation.NodeSteps(copy.Curve.Length, step);
            // Breaking at the first node opens the curve, so segments run from its start.
            copy.Curve.Nodes.First.BreakApart();
            double stepLength = copy.Curve.Length / steps;
            // Each pass either cuts segment i+1 at stepLength from its start and moves on, or,
            // when that segment is not longer than stepLength, deletes its end node to merge it
            // with the next. Example: a straight 10 mm line with 5 steps has stepLength 2, is cut
            // at 2, 4, 6 and 8, and ends with 5 segments.
            for (int i = 0, guard = 0; i < steps - 1; )
            {
                // The guard and the segment-count check turn a runaway loop into an exception.
                if (++guard > 200000 || i + 1 > copy.Curve.Segments.Count) throw new InvalidOperationException("İki düğümlü çizgi adımlara bölünemedi.");
                Segment segment = copy.Curve.Segments[i + 1];
                // The cut uses a parametric fraction, which on a straight segment equals the
                // length fraction. The new node is made a cusp and its segment a line.
                if (segment.Length > stepLength) { Node node = segment.AddNodeAt(stepLength / segment.Length, cdrSegmentOffsetType.cdrParamSegmentOffset); node.Type = cdrNodeType.cdrCuspNode; node.Segment.Type = cdrSegmentType.cdrLineSegment; i++; }
                else segment.EndNode.Delete();
            }
            // The end node is also set to cusp with a line segment.
            copy.Curve.Nodes.Last.Type = cdrNodeType.cdrCuspNode;
            copy.Curve.Nodes.Last.Segment.Type = cdrSegmentType.cdrLineSegment;
        }

        /// <summary>
        /// Returns the percentage of the target's nodes that fall inside or on the container.
        /// </summary>
        private double ObralorInsidePercent(Shape container, Shape target)
        {
            // Shapes whose bounding boxes do not overlap return 0 without making a duplicate.
            if (target.RightX < container.LeftX || target.TopY < container.BottomY || target.LeftX > container.RightX || target.BottomY > container.TopY) return 0;
            // The target is duplicated so converting to curves does not change it.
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
                        // Any nonzero IsOnShape result counts, so nodes on the outline count as
                        // inside.
                        if (container.IsOnShape(node.PositionX, node.PositionY, -1) != 0) inside++;
                    }
                // Example: 9 of 10 nodes gives 90, which just meets the parent threshold. No nodes
                // gives 0.
                return total == 0 ? 0 : 100.0 * inside / total;
            }
            finally
            {
                // The duplicate is deleted whether or not counting succeeded.
                copy.Delete();
            }
        }

        #endregion

        #region Obralor Penceresi

        // Seçimdeki döküm nesneleri, tabladaki yatay/dikey etiketler ve makine ayarlarıyla G-code üretir.
        private void ShowObralorV5Window()
        {
            // scope holds every control and callback of the dialog, and the lambdas below capture
            // it.
            var scope = new ObralorDialogScope
            {
                owner = this,
                fields = new Dictionary<string, Control>(),
                flags = new Dictionary<string, CheckBox>(),
                horizontal = CreateObralorObjectList(),
                vertical = CreateObralorObjectList(),
                pours = CreateObralorObjectList(),
                originals = new List<Shape>(),
                output = ObralorCodeBox(),
                first = ObralorCodeBox(),
                column1 = new System.Windows.Controls.Grid(),
                lists = new System.Windows.Controls.Grid()
            };
            // The selection is read once, when the window opens.
            foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes) scope.originals.Add(shape);
            PopulateObralorObjectLists(scope.horizontal, scope.vertical, scope.pours);
            scope.refreshEnabled = scope.RefreshEnabled;
            // invalidate clears results and disables Copy. Save follows automatically through its
            // binding.
            scope.invalidate = () => { scope.ClearResults(); scope.copy.IsEnabled = false; };
            scope.fillSummary = scope.FillSummary;
            scope.refreshOnChecked = scope.OnFlagChecked;
            scope.refreshOnUnchecked = scope.OnFlagUnchecked;
            scope.invalidateOnFieldText = scope.OnFieldTextChanged;
            scope.invalidateOnSelection = scope.OnFieldSelectionChanged;
            scope.invalidateOnBoxText = scope.OnBoxTextChanged;
            scope.invalidateOnChecked = scope.OnOptionChecked;
            scope.invalidateOnUnchecked = scope.OnOptionUnchecked;

            string documentName = Path.GetFileNameWithoutExtension(_corelApplication.ActiveDocument.Name);
            // When the thickness field on the main panel is blank, 1.7 formatted by F2 is used.
            string thickness = string.IsNullOrWhiteSpace(ObralorThicknessText.Text) ? F2(1.7) : ObralorThicknessText.Text;
            var basics = ObralorRows(150);
            // The key given to AddBox is what the Read helpers look up, not the row label. "Elle
            // strok" differs from its label "Elle strok (0 = hesapla)", so keep keys and reads in
            // step when renaming.
            ObralorRow(basics, "Dosya adı", scope.AddBox("Dosya adı", documentName));
            // Quantity comes from the page name, and the needle count defaults to the number of
            // vertical labels.
            ObralorRow(basics, "Adet", scope.AddBox("Adet", ObralorV5Engine.QuantityFromPageName(_corelApplication.ActivePage.Name)));
            ObralorRow(basics, "İğne sayısı", scope.AddBox("İğne sayısı", scope.vertical.Items.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            ObralorRow(basics, "Dozaj", scope.AddBox("Dozaj", "100"), "%");
            ObralorRow(basics, "Hız", scope.AddBox("Hız", "1000"), "F");
            ObralorRow(basics, "Et kalınlığı", scope.AddBox("Et kalınlığı", thickness), "mm");
            ObralorRow(basics, "Elle strok (0 = hesapla)", scope.AddBox("Elle strok", "0"), "mm");
            ObralorRow(basics, "İki düğümlü çizgi adımı", scope.AddBox("İki düğümlü çizgi adımı", F2(2)), "mm");

            var pouring = ObralorRows(150);
            // Combo indexes are read in prepare. Direction index 1 means vertical, movement index
            // 1 means bidirectional, and turn index 0 means stepping by board height.
            scope.pourDirection = ObralorCombo(new object[] { "Yatay", "Dikey" }, "Yatay", false);
            scope.movement = ObralorCombo(new object[] { "Tek yön", "Çift yön (geri dönüşlü)" }, "Tek yön", false);
            scope.turn = ObralorCombo(new object[] { "Tahta kadar", "Etiket kadar" }, "Tahta kadar", false);
            scope.sort = ObralorCombo(new object[] { "En yakın (0,0'dan)", "Ters sıra", "Nesne sırası (Z)" }, "En yakın (0,0'dan)", false);
            ObralorRow(pouring, "Döküm yönü", scope.pourDirection);
            ObralorRow(pouring, "Hareket", scope.movement);
            ObralorRow(pouring, "Tur adımı", scope.turn);
            // The first argument of AddFlag is the key that IsFlagSet checks.
            foreach (var option in new[] { scope.AddFlag("Reverse", "Geri dönüşte döküm sırasını ters çevir"), scope.AddFlag("Macro", "Makro kipi (M555/M556)"),
                scope.AddFlag("M3M5", "M3/M5 kullan"), scope.AddFlag("Before", "Dökümden önce bekle (M2)"),
                scope.AddFlag("Repeated", "Tekrarlamalı kod (O9001 alt programı)"), scope.AddFlag("Optimize", "Etiket sonlarını alt programa topla (M98 P9000)") })
                ObralorRow(pouring, null, option);

            var options = ObralorRows(190);
            scope.depthBox = scope.AddBox("Derinlik", "0");
            scope.afterBox = scope.AddBox("Döküm sonrası bekleme", F2(0.5));
            scope.backlashBox = scope.AddBox("Backlash", "0");
            scope.firstBox = scope.AddBox("İlk çizgi bekleme", F2(0.5));
            AddObralorOptionRow(options, scope.AddFlag("Depth", "Derinlik (A)"), scope.depthBox, "°");
            AddObralorOptionRow(options, scope.AddFlag("After", "Döküm sonrası bekle"), scope.afterBox, "sn");
            AddObralorOptionRow(options, scope.AddFlag("Backlash", "Backlash ekle"), scope.backlashBox, "mm");
            AddObralorOptionRow(options, scope.AddFlag("First", "İlk çizgide bekle"), scope.firstBox, "sn");
            AddObralorOptionRow(options, scope.AddFlag("Small", "Az obralorda bekle, sınır"), scope.AddBox("Az obralor sınırı", "1"), "mm");
            ObralorRow(options, "Az obralor bekleme", scope.AddBox("Az obralor bekleme", F2(0.5)), "sn");
            AddObralorOptionRow(options, scope.AddFlag("End", "Bitiş konumu X"), scope.AddBox("Bitiş X", "0"), "mm");
            ObralorRow(options, "Bitiş Y", scope.AddBox("Bitiş Y", "0"), "mm");
            ObralorRow(options, "Bitiş A", scope.AddBox("Bitiş A", "90"), "°");

            var summary = ObralorRows(150);
            scope.perPourBox = ObralorBox("", true);
            scope.turnsBox = ObralorBox("", true);
            scope.strokeBox = ObralorBox("", true);
            scope.boardNoteText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(2, 4, 2, 0) };
            ObralorRow(summary, "Eşzamanlı döküm", scope.perPourBox);
            ObralorRow(summary, "Tur", scope.turnsBox);
            ObralorRow(summary, "Strok (SY)", scope.strokeBox, "mm");
            ObralorRow(summary, null, scope.boardNoteText);

            scope.calculate = new Button { Content = "Hesapla", Height = 34, Margin = new Thickness(2), IsDefault = true };
            scope.copy = new Button { Content = "Kopyala", Height = 34, Margin = new Thickness(2), IsEnabled = false };
            var save = new Button { Content = "Dosyaya Kaydet", Height = 34, Margin = new Thickness(2) };
            // Save's IsEnabled is bound to Copy's, so both are enabled only after a successful
            // calculation.
            save.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = scope.copy });
            var buttons = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
            buttons.Children.Add(scope.calculate);
            buttons.Children.Add(scope.copy);
            buttons.Children.Add(save);

            // Each group gets its own auto-height row in the left column, in this order.
            foreach (var element in new UIElement[] { ObralorGroup("Genel", basics), ObralorGroup("Döküm", pouring), ObralorGroup("Bekleme ve konum", options), ObralorGroup("Özet", summary), buttons })
            {
                scope.column1.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                scope.AddToColumn(element, scope.column1.RowDefinitions.Count - 1);
            }

            var poursPanel = new DockPanel();
            DockPanel.SetDock(scope.sort, Dock.Top);
            poursPanel.Children.Add(scope.sort);
            poursPanel.Children.Add(ObralorListWithArrows(scope.pours));
            var listElements = new UIElement[]
            {
                ObralorFrame(ObralorListWithArrows(scope.horizontal), "Yatay etiketler"),
                ObralorFrame(ObralorListWithArrows(scope.vertical), "Dikey etiketler"),
                ObralorFrame(poursPanel, "Döküm nesneleri (sıra)"),
                ObralorFrame(scope.output, "G-Code"),
                ObralorFrame(scope.first, "İlk etiket")
            };
            // Star heights 1:1:2:4:2 give the G-code box four tenths of the right column.
            foreach (var height in new[] { 1.0, 1.0, 2.0, 4.0, 2.0 })
                scope.lists.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height, GridUnitType.Star) });
            for (int row = 0; row < listElements.Length; row++) scope.AddToLists(listElements[row], row);

            var root = new System.Windows.Controls.Grid { Margin = new Thickness(8) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new ScrollViewer { Content = scope.column1, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            System.Windows.Controls.Grid.SetColumn(scope.lists, 1);
            root.Children.Add(left);
            root.Children.Add(scope.lists);
            scope.window = new System.Windows.Window
            {
                Title = "Obralor Etiket V6",
                Width = 1180,
                Height = 820,
                MinWidth = 900,
                MinHeight = 600,
                Content = root,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // Builds settings from scratch on every run. repeated chooses GenerateRepeated instead
            // of Generate.
            scope.prepare = repeated =>
            {
                try
                {
                    // Clearing first means a failed run leaves no stale output and keeps Copy
                    // disabled.
                    scope.invalidate();
                    var settings = new ObralorV5Settings
                    {
                        FileName = scope.ReadText("Dosya adı"),
                        Quantity = scope.ReadInt("Adet"),
                        NeedleCount = scope.ReadInt("İğne sayısı"),
                        DosePercent = scope.ReadDouble("Dozaj"),
                        Speed = scope.ReadDouble("Hız"),
                        Thickness = scope.ReadDouble("Et kalınlığı"),
                        ManualCylinderHeight = scope.ReadDouble("Elle strok"),
                        TwoNodeStep = scope.ReadDouble("İki düğümlü çizgi adımı"),
                        PourHorizontal = scope.pourDirection.SelectedIndex != 1,
                        Bidirectional = scope.movement.SelectedIndex == 1,
                        ReversePourOrder = scope.IsFlagSet("Reverse"),
                        MacroMode = scope.IsFlagSet("Macro"),
                        UseM3M5 = scope.IsFlagSet("M3M5"),
                        PauseBeforePour = scope.IsFlagSet("Before"),
                        UseDepth = scope.IsFlagSet("Depth"),
                        Depth = scope.ReadDouble("Derinlik"),
                        PauseAfterPour = scope.IsFlagSet("After"),
                        PauseSeconds = scope.ReadDouble("Döküm sonrası bekleme"),
                        UseBacklash = scope.IsFlagSet("Backlash"),
                        Backlash = scope.ReadDouble("Backlash"),
                        FirstLinePause = scope.IsFlagSet("First"),
                        FirstLinePauseSeconds = scope.ReadDouble("İlk çizgi bekleme"),
                        PauseSmallDrops = scope.IsFlagSet("Small"),
                        SmallDropThreshold = scope.ReadDouble("Az obralor sınırı"),
                        SmallDropPause = scope.ReadDouble("Az obralor bekleme"),
                        UseEndPosition = scope.IsFlagSet("End"),
                        EndX = scope.ReadDouble("Bitiş X"),
                        EndY = scope.ReadDouble("Bitiş Y"),
                        EndA = scope.ReadDouble("Bitiş A")
                    };
                    if (scope.pours.Items.Count == 0) throw new InvalidOperationException("Döküm nesnesi seçilmedi.");
                    // Board measurement must run before path preparation, which reads Thickness,
                    // TwoNodeStep and ManualCylinderHeight and sets CylinderHeight.
                    ReadObralorBoard(settings, scope.horizontal, scope.vertical, scope.turn.SelectedIndex == 0);
                    // Pours are passed in the list's current order, which the sort combo and the
                    // arrow buttons change.
                    var paths = PrepareObralorPaths(scope.pours.Items.Cast<ObralorShapeItem>().Select(item => item.Shape).ToList(), settings);
                    var engine = new ObralorV5Engine(settings);
                    string code = repeated ? engine.GenerateRepeated(paths) : engine.Generate(paths);
                    // The optimizer rewrites the finished text, after either generator.
                    if (scope.IsFlagSet("Optimize")) code = ObralorRepeatedGCodeOptimizer.Optimize(code);
                    scope.output.Text = code;
                    scope.first.Text = engine.FirstLabelCode ?? string.Empty;
                    scope.lastSettings = settings;
                    // A manual stroke is shown as entered. fillSummary fills in the remaining
                    // summary values.
                    if (settings.ManualCylinderHeight > 0) scope.strokeBox.Text = settings.ManualCylinderHeight.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                    scope.fillSummary(settings);
                    scope.copy.IsEnabled = true;
                }
                catch (Exception error)
                {
                    // Any failure is shown as a warning, and the window stays open.
                    CorelHost.Message(error.Message, "Obralor Etiket V6", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            // The Repeated flag is read at click time, not when the window opens.
            scope.calculate.Click += (s, e) => scope.prepare(scope.IsFlagSet("Repeated"));
            scope.copy.Click += (s, e) =>
            {
                System.Windows.Clipboard.SetText(scope.output.Text);
                // Marking the event handled keeps it from the root-level OnButtonClick handler,
                // which was added without handledEventsToo.
                e.Handled = true;
            };
            save.Click += (s, e) =>
            {
                e.Handled = true;
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "G-Code Kaydet",
                    Filter = "G-Code (*.nc)|*.nc|Metin (*.txt)|*.txt|Tüm dosyalar (*.*)|*.*",
                    FileName = SanitizeFileName(scope.lastSettings?.FileName ?? documentName),
                    AddExtension = true,
                    DefaultExt = ".nc",
                    OverwritePrompt = true
                };
                if (dialog.ShowDialog(scope.window) != true) return;
                // Written as UTF-8 without a byte-order mark.
                try { File.WriteAllText(dialog.FileName, scope.output.Text, new System.Text.UTF8Encoding(false)); }
                catch (Exception error) { CorelHost.Message(error.Message, "G-Code Kaydet", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };

            // A sort change both re-sorts and invalidates, in that order.
            scope.sort.SelectionChanged += scope.OnSortChanged;
            scope.sort.SelectionChanged += scope.invalidateOnSelection;
            scope.pourDirection.SelectionChanged += scope.OnPourDirectionChanged;
            scope.movement.SelectionChanged += scope.OnMovementChanged;
            scope.turn.SelectionChanged += scope.invalidateOnSelection;
            scope.horizontal.SelectionChanged += scope.OnHorizontalChanged;
            scope.vertical.SelectionChanged += scope.OnVerticalChanged;
            // Text handlers are attached after all defaults are set, so filling the fields does
            // not trigger invalidation.
            foreach (var field in scope.fields.Values.OfType<TextBox>()) field.TextChanged += scope.invalidateOnFieldText;
            foreach (var flag in scope.flags.Values)
            {
                flag.Checked += scope.invalidateOnChecked;
                flag.Unchecked += scope.invalidateOnUnchecked;
                // Each flag both invalidates results and refreshes enabled states.
                flag.Checked += scope.refreshOnChecked;
                flag.Unchecked += scope.refreshOnUnchecked;
            }
            // Receives every Click raised inside the window that was not already marked handled.
            root.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(scope.OnButtonClick));
            // Sets the initial enabled states before the window is shown.
            scope.refreshEnabled();
            PrepareModernWindow(scope.window);
            // The dialog is modal, so this method returns only when it closes.
            scope.window.ShowDialog();
        }

        #endregion
        #region Obralor Yardımcılar

        private ObralorShapeItem ToObralorShapeItem(Shape shape)
        {
            // The list text is a kind mark, the display name, the key in brackets, and the size in
            // millimetres.
            return new ObralorShapeItem { Shape = shape, Text = ObralorShapeKindMark(shape) + " " + GetShapeDisplayName(shape) + " [" + ShapeKey(shape) + "] " + ToMillimeters(shape.SizeWidth).ToString("0.##") + " × " + ToMillimeters(shape.SizeHeight).ToString("0.##") + " mm" };
        }

        private static string ObralorShapeKindMark(Shape shape)
        {
            // "8" marks a closed curve, "~" an open curve, and "O" any other shape or a shape
            // whose type cannot be read.
            try { return shape.Type == cdrShapeType.cdrCurveShape ? (shape.Curve.Closed ? "8" : "~") : "O"; } catch { return "O"; }
        }

        /// <summary>
        /// direction is added to the selected index. Nothing happens with no selection or when the
        /// move would leave the list.
        /// </summary>
        private static void MoveObralorListItem(ListBox list, int direction)
        {
            int oldIndex = list.SelectedIndex, newIndex = oldIndex + direction;
            if (oldIndex < 0 || newIndex < 0 || newIndex >= list.Items.Count) return;
            // The item is removed, then reinserted at the new index, and stays selected and in
            // view.
            object item = list.Items[oldIndex]; list.Items.RemoveAt(oldIndex); list.Items.Insert(newIndex, item);
            list.SelectedIndex = newIndex; list.ScrollIntoView(item);
        }

        private ListBox CreateObralorObjectList()
        {
            ListBox list = new ListBox { Margin = new Thickness(0, 0, 2, 0), MinHeight = 60, FontSize = 12 };

            // Yatay kaydırma kapalı; tam ad araç ipucunda görünür.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            System.Windows.Style rowStyle = new System.Windows.Style(typeof(ListBoxItem));
            // The tooltip binds to the item's Text property.
            rowStyle.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding("Text")));
            rowStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(4, 2, 4, 2)));
            list.ItemContainerStyle = rowStyle;
            // Selecting a row selects its shape in the document, and any failure there is ignored.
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
