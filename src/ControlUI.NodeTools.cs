using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;

namespace VallaBex.Addin
{
    public partial class ControlUI: UserControl
    {
        private void ToolCreateSizeText_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                List<Shape> selectedShapes = new List<Shape>();

                foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
                    selectedShapes.Add(shape);

                Document document = _corelApplication.ActiveDocument;
                dynamic layer = document.ActiveLayer;
                double cutOffsetInDocumentUnits = _corelApplication.ConvertUnits(DtfCutMarginMm, cdrUnit.cdrMillimeter, document.Unit);
                ShapeRange createdTexts = _corelApplication.CreateShapeRange();
                List<string> labels = new List<string>();
                int cutContourSizeCount = 0;

                document.BeginCommandGroup("Ölçü Metni Oluştur");
                try
                {
                    foreach (Shape shape in selectedShapes)
                    {
                        double width = shape.SizeWidth;
                        double height = shape.SizeHeight;

                        // Gruplarda ölçü, grubun sınır kutusu yerine yalnızca CutContour şekillerinin sınırlarından hesaplanır.
                        if (shape.Type == cdrShapeType.cdrGroupShape)
                        {
                            ShapeRange cutContours = _corelApplication.CreateShapeRange();
                            AddCutContourShapes(shape, cutContours);
                            if (cutContours.Count > 0)
                            {
                                width = cutContours.SizeWidth;
                                height = cutContours.SizeHeight;
                                cutContourSizeCount++;
                            }
                        }

                        string label = "En: " + ToMillimeters(width).ToString("0.##", CultureInfo.CurrentCulture)
                            + " mm  ×  Boy: " + ToMillimeters(height).ToString("0.##", CultureInfo.CurrentCulture) + " mm";

                        Shape text = layer.CreateArtisticText(0.0, 0.0, label);
                        text.Text.Story.Alignment = cdrAlignment.cdrCenterAlignment;
                        text.Outline.SetNoOutline();
                        text.SetPositionEx(cdrReferencePoint.cdrTopMiddle, shape.CenterX, shape.BottomY - cutOffsetInDocumentUnits);
                        createdTexts.Add(text);
                        labels.Add(label);
                    }

                    createdTexts.CreateSelection();
                }
                finally
                {
                    document.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                ToolsStatusText.Text = (labels.Count == 1
                    ? "Ölçü metni oluşturuldu: " + labels[0]
                    : labels.Count + " nesne için ayrı ayrı ölçü metni oluşturuldu.")
                    + (cutContourSizeCount > 0
                        ? " (" + cutContourSizeCount + " grupta CutContour nesnelerinin ölçüsü kullanıldı.)"
                        : "");
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Ölçü Metni", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private static string GetShapeDisplayName(Shape shape)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(shape.Name))
                    return shape.Name;
            }
            catch
            {
            }

            try
            {
                return shape.Type.ToString().Replace("cdr", string.Empty).Replace("Shape", string.Empty);
            }
            catch
            {
                return "Nesne";
            }
        }

        private void MeasureTemporaryShape(Shape shape, TemporaryMeasurement item)
        {
            if (shape.Type == cdrShapeType.cdrGroupShape)
            {
                List<Shape> childShapes = new List<Shape>();

                foreach (Shape childShape in shape.Shapes)
                    childShapes.Add(childShape);

                foreach (Shape childShape in childShapes)
                    MeasureTemporaryShape(childShape, item);

                return;
            }

            if (shape.Type != cdrShapeType.cdrCurveShape)
            {
                try
                {
                    shape.ConvertToCurves();
                }
                catch
                {
                    return;
                }
            }

            if (shape.Type != cdrShapeType.cdrCurveShape)
                return;

            item.Curves.Add(shape);
            item.Area += Math.Abs(shape.Curve.Area);
            item.Length += shape.Curve.Length;

            if (!item.HasSample && shape.Curve.Nodes.Count > 0)
            {
                item.SampleX = shape.Curve.Nodes[1].PositionX;
                item.SampleY = shape.Curve.Nodes[1].PositionY;
                item.HasSample = true;
            }
        }

        private static bool ContainsPoint(TemporaryMeasurement item, double x, double y)
        {
            if (!item.HasSample)
                return false;

            foreach (Shape curve in item.Curves)
            {
                try
                {
                    if (curve.IsOnShape(x, y) != cdrPositionOfPointOverShape.cdrOutsideShape)
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private double ToMillimeters(double value)
        {
            return _corelApplication.ConvertUnits(value, _corelApplication.ActiveDocument.Unit, cdrUnit.cdrMillimeter);
        }

        private double ToSquareMillimeters(double value)
        {
            double millimeter = ToMillimeters(1.0);
            return value * millimeter * millimeter;
        }

        private void ToolExtractPowerClip_Click(object sender, RoutedEventArgs e)
        {
            RunToolCommand("PowerClip İçeriğini Çıkar", delegate(ShapeRange selection)
            {
                List<Shape> shapes = new List<Shape>();
                foreach (Shape shape in selection.Shapes) shapes.Add(shape);
                ShapeRange extractedShapes = _corelApplication.CreateShapeRange();

                foreach (Shape shape in shapes)
                {
                    try
                    {
                        extractedShapes.AddRange(shape.PowerClip.ExtractShapes());
                    }
                    catch
                    {
                    }
                }

                if (extractedShapes.Count == 0)
                    throw new InvalidOperationException("Seçimde çıkarılabilecek PowerClip içeriği bulunamadı.");

                extractedShapes.CreateSelection();
                ToolsStatusText.Text = extractedShapes.Count + " obje PowerClip dışına çıkarıldı.";
            });
        }

        private void ToolConnectNodes_Click(object sender, RoutedEventArgs e)
        {
            RunToolCommand("Çakışan Uçları Birleştir", delegate(ShapeRange selection)
            {
                int count = 0;

                foreach (Shape shape in selection.Shapes)
                {
                    if (shape.Type != cdrShapeType.cdrCurveShape)
                        continue;

                    bool merged = true;
                    int guard = 0;

                    while (merged && guard++ < 10000)
                    {
                        merged = false;

                        for (int firstIndex = 1; firstIndex <= shape.Curve.Nodes.Count && !merged; firstIndex++)
                        {
                            for (int secondIndex = firstIndex + 1; secondIndex <= shape.Curve.Nodes.Count; secondIndex++)
                            {
                                Node first = shape.Curve.Nodes[firstIndex];
                                Node second = shape.Curve.Nodes[secondIndex];

                                if (!first.IsEnding || !second.IsEnding)
                                    continue;
                                if (Math.Abs(first.PositionX - second.PositionX) >= 0.001 || Math.Abs(first.PositionY - second.PositionY) >= 0.001)
                                    continue;

                                first.ConnectWith(second);
                                count++;
                                merged = true;
                                break;
                            }
                        }
                    }
                }

                ToolsStatusText.Text = count + " çakışan uç birleştirildi.";
            });
        }

        private void ToolAddNodes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                double spacingMillimeters;
                if (!PromptNumber("Eşit Aralıkla Düğüm Ekle", "Düğüm aralığı (mm)", "2", out spacingMillimeters) || spacingMillimeters <= 0)
                    return;

                Document document = _corelApplication.ActiveDocument;
                double spacing = _corelApplication.ConvertUnits(spacingMillimeters, cdrUnit.cdrMillimeter, document.Unit);
                int count = 0;
                document.BeginCommandGroup("Eşit Aralıkla Düğüm Ekle");
                try
                {
                    foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
                    {
                        if (shape.Type != cdrShapeType.cdrCurveShape)
                            shape.ConvertToCurves();

                        double totalLength = shape.Curve.Length;
                        int intervals = Math.Max(1, (int)Math.Floor(totalLength / spacing));
                        double targetSpacing = totalLength / intervals;

                        for (double target = targetSpacing; target < totalLength - 0.000001; target += targetSpacing)
                        {
                            double remaining = target;
                            Segment keepSegment = null;

                            foreach (Segment segment in shape.Curve.Segments)
                            {
                                if (remaining <= segment.Length)
                                {
                                    keepSegment = segment;
                                    break;
                                }

                                remaining -= segment.Length;
                            }

                            if (keepSegment == null || keepSegment.Length <= 0.0)
                                continue;

                            keepSegment.AddNodeAt(remaining, cdrSegmentOffsetType.cdrAbsoluteSegmentOffset);
                            count++;
                        }
                    }
                }
                finally
                {
                    document.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                ToolsStatusText.Text = count + " düğüm eklendi; gerçek aralık eğri boyunca eşitlendi.";
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Düğüm Ekle", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void ToolFillet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                double radiusMillimeters;
                if (!PromptNumber("Köşeleri Yuvarla", "Yarıçap (mm)", "1,5", out radiusMillimeters) || radiusMillimeters <= 0)
                    return;
                FilletCuspNodes(radiusMillimeters);
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Köşeleri Yuvarla", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void FilletCuspNodes(double radiusMillimeters)
        {
            try
            {
                Document document = _corelApplication.ActiveDocument;
                double radius = _corelApplication.ConvertUnits(radiusMillimeters, cdrUnit.cdrMillimeter, document.Unit);
                int count = 0;
                document.BeginCommandGroup("Köşeleri Yuvarla");
                try
                {
                    foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
                    {
                        if (shape.Type != cdrShapeType.cdrCurveShape)
                            shape.ConvertToCurves();

                        for (int nodeIndex = shape.Curve.Nodes.Count; nodeIndex >= 1; nodeIndex--)
                        {
                            try
                            {
                                Node node = shape.Curve.Nodes[nodeIndex];
                                if (node.Type == cdrNodeType.cdrCuspNode)
                                {
                                    node.Fillet(radius);
                                    count++;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                finally
                {
                    document.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                ToolsStatusText.Text = count + " köşeye yuvarlatma uygulandı.";
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Köşeleri Yuvarla", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void ToolSelectedFillet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureSelection();
                double radiusMillimeters;
                if (!PromptNumber("Seçili Düğümü Yuvarla", "Yarıçap (mm)", "2", out radiusMillimeters) || radiusMillimeters <= 0)
                    return;

                Shape shape = _corelApplication.ActiveSelectionRange.Shapes.First;
                if (shape.Type != cdrShapeType.cdrCurveShape)
                    throw new InvalidOperationException("İlk seçili nesne bir eğri olmalıdır.");

                double radius = _corelApplication.ConvertUnits(radiusMillimeters, cdrUnit.cdrMillimeter, _corelApplication.ActiveDocument.Unit);
                dynamic shapeRange = ((dynamic)shape.Curve).Selection();
                if (shapeRange.Count < 1)
                {
                    FilletCuspNodes(radiusMillimeters);
                    return;
                }

                _corelApplication.ActiveDocument.BeginCommandGroup("Seçili Düğümü Yuvarla");
                int count = 0;
                try
                {
                    foreach (dynamic selectedNode in shapeRange)
                    {
                        Node node = (Node)selectedNode;
                        if (node.Type == cdrNodeType.cdrCuspNode)
                        {
                            node.Fillet(radius);
                            count++;
                        }
                    }
                }
                finally
                {
                    _corelApplication.ActiveDocument.EndCommandGroup();
                    _corelApplication.Refresh();
                }

                ToolsStatusText.Text = count + " seçili düğüm yuvarlandı.";
            }
            catch (Exception exception)
            {
                CorelHost.Message(exception.Message, "Seçili Düğümü Yuvarla", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
