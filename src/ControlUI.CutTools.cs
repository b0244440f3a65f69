namespace VallaBex.Addin;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using Corel.Interop.VGCore;

public partial class ControlUI
{
    private void ToolLeaveNotch_Click(object sender, RoutedEventArgs e)
    {
        RunToolCommand("Çentik Bırak", selection =>
        {
            var converted = 0;
            foreach (Shape shape in selection.Shapes)
            {
                if (shape.Type != cdrShapeType.cdrCurveShape || shape.Curve.Nodes.Count <= 2) continue;
                dynamic longest = shape.Curve.SubPaths[1];
                for (var index = 2; index <= shape.Curve.SubPaths.Count; index++)
                {
                    if (shape.Curve.SubPaths[index].Length > longest.Length)
                        longest = shape.Curve.SubPaths[index];
                }
                longest.Nodes.First.BreakApart();
                longest.Segments.First.AddNodeAt(_corelApplication.ConvertUnits(0.4, cdrUnit.cdrMillimeter, _corelApplication.ActiveDocument.Unit), cdrSegmentOffsetType.cdrAbsoluteSegmentOffset).Type = cdrNodeType.cdrCuspNode;
                try
                {
                    longest.Nodes.First.Delete();
                }
                catch
                {
                }
                shape.Outline.Color = _corelApplication.CreateCMYKColor(0, 0, 0, 100);
                converted++;
            }
            ToolsStatusText.Text = $"{converted} eğriye çentik bırakıldı.";
        });
    }

    private void ToolConvertLensToBitmap_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureActiveDocument();
            if (!PromptNumber("Lensleri Bitmap Yap", "Çözünürlük (DPI)", "600", out var resolution)
                || resolution is < 72 or > 2400) return;
            var document = _corelApplication.ActiveDocument;
            document.BeginCommandGroup("Lensleri Bitmap Yap");
            var converted = 0;
            try
            {
                var shapes = new List<Shape>();
                foreach (Shape shape in _corelApplication.ActivePage.Shapes)
                    shapes.Add(shape);
                foreach (var shape in shapes)
                {
                    try
                    {
                        if (shape.Transparency.Type == cdrTransparencyType.cdrNoTransparency
                            || (shape.Name ?? string.Empty).EndsWith(" Converted", StringComparison.OrdinalIgnoreCase)) continue;
                        var bitmap = shape.ConvertToBitmap(32, false, false, true, (int)resolution,
                            cdrAntiAliasingType.cdrNormalAntiAliasing, true, false);
                        (bitmap ?? shape).Name = $"{++converted} Converted";
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                document.EndCommandGroup();
                _corelApplication.Refresh();
            }
            ToolsStatusText.Text = $"{converted} lens/transparan nesne bitmap yapıldı.";
        }
        catch (Exception exception)
        {
            CorelHost.Message(exception.Message, "Lensleri Bitmap Yap",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ToolShowLength_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSelection();
            double length = 0;
            foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes)
            {
                try { length += shape.Curve.Length; } catch { /* Non-curve shapes contribute zero. */ }
            }
            length = _corelApplication.ConvertUnits(length,
                _corelApplication.ActiveDocument.Unit, cdrUnit.cdrMillimeter);
            CorelHost.Message($"{length.ToString("N3", System.Globalization.CultureInfo.CurrentCulture)} mm",
                "Toplam Eğri Uzunluğu", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            CorelHost.Message(exception.Message, "Eğri Uzunluğu",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ToolBreakApart_Click(object sender, RoutedEventArgs e)
    {
        RunToolCommand("Eğriyi Parçalara Ayır", selection =>
        {
            var source = selection.Shapes.First;
            source.ConvertToCurves();
            var result = source.Type == cdrShapeType.cdrGroupShape
                ? source.UngroupEx()
                : source.BreakApartEx();
            if (result.Count > 1) result = result.Combine().BreakApartEx();
            result.CreateSelection();
            ToolsStatusText.Text = $"{result.Count} bağımsız parça oluşturuldu.";
        });
    }

    private void ToolOrderLeftToRight_Click(object sender, RoutedEventArgs e)
    {
        RunToolCommand("Soldan Sağa Sırala", selection =>
        {
            var shapes = new List<Shape>();
            foreach (Shape shape in selection.Shapes) shapes.Add(shape);
            shapes.Sort((a, b) => a.LeftX.CompareTo(b.LeftX));
            for (var index = shapes.Count - 1; index >= 0; index--) shapes[index].OrderToFront();
            selection.CreateSelection();
            ToolsStatusText.Text = $"{shapes.Count} nesne soldan sağa katman sırasına alındı.";
        });
    }

    private void ToolNearestCutOrder_Click(object sender, RoutedEventArgs e)
    {
        RunToolCommand("En Yakın Kesim Sırası", selection =>
        {
            var remaining = new List<Shape>();
            foreach (Shape shape in selection.Shapes) remaining.Add(shape);
            var ordered = new List<Shape>();
            double currentX = 0, currentY = 0;
            while (remaining.Count > 0)
            {
                var best = 0;
                var bestDistance = double.MaxValue;
                for (var index = 0; index < remaining.Count; index++)
                {
                    var dx = remaining[index].CenterX - currentX;
                    var dy = remaining[index].CenterY - currentY;
                    var distance = dx * dx + dy * dy;
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    best = index;
                }
                var shape = remaining[best];
                remaining.RemoveAt(best);
                ordered.Add(shape);
                currentX = shape.CenterX;
                currentY = shape.CenterY;
            }
            for (var index = ordered.Count - 1; index >= 0; index--) ordered[index].OrderToFront();
            selection.CreateSelection();
            ToolsStatusText.Text = $"{ordered.Count} nesne en yakın komşu kesim sırasına alındı.";
        });
    }

    private void ToolCutBleed_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSelection();
            if (!PromptNumber("Kesim Şişirme", "Şişirme payı (mm)", "0,75", out var bleedMm) || bleedMm <= 0) return;

            var document = _corelApplication.ActiveDocument;
            EnsureProductionPalettesLoaded();
            var cutContour = FindPaletteColor("CutContour")
                ?? throw new InvalidOperationException("Roland VersaWorks paletinde CutContour spot rengi bulunamadı.");
            var offset = _corelApplication.ConvertUnits(bleedMm, cdrUnit.cdrMillimeter, document.Unit);

            var source = new List<Shape>();
            foreach (Shape shape in _corelApplication.ActiveSelectionRange.Shapes) source.Add(shape);
            var results = _corelApplication.CreateShapeRange();
            var bleeded = 0;
            var lines = 0;
            var noFillCount = 0;
            var groupCount = 0;
            document.BeginCommandGroup("Kesim Şişirme");
            try
            {
                foreach (var shape in source)
                {
                    if (shape.Type == cdrShapeType.cdrGroupShape)
                    {
                        // Groups are skipped and reported in the status summary.
                        groupCount++;
                        continue;
                    }

                    Shape helper;
                    if (HasPowerClipContents(shape))
                    {
                        helper = BleedPowerClipContainer(shape, offset, cutContour);
                        bleeded++;
                    }
                    else
                    {
                        helper = shape.Duplicate(0, 0);
                        helper.Fill.ApplyNoFill();
                        ApplyCutContourOutline(helper, cutContour);
                        var type = SafeFillType(shape);
                        if (type == cdrFillType.cdrNoFill)
                        {
                            // Unfilled shapes only get the cut line.
                            noFillCount++;
                        }
                        else if (type == cdrFillType.cdrUniformFill)
                        {
                            // Uniform fills are bled with an outline in the fill colour.
                            ApplyUniformBleedStroke(shape, offset);
                            bleeded++;
                        }
                        else
                        {
                            // Other fills: an outside contour carrying the original fill replaces the shape.
                            var bleedHelper = CreateBleedContourShape(shape, offset, _corelApplication.CreateCMYKColor(0, 0, 0, 100));
                            CopyFillLikeCopyProperties(bleedHelper, shape);
                            bleedHelper.Outline.SetNoOutline();
                            bleedHelper.OrderBackOf(shape);
                            shape.Delete();
                            bleeded++;
                        }
                    }
                    results.Add(helper);
                    lines++;
                }
                if (results.Count > 0) results.CreateSelection();
            }
            finally
            {
                document.EndCommandGroup();
                _corelApplication.Refresh();
            }
            var summary = $"{bleeded} nesne şişirildi, {lines} kesim çizgisi oluşturuldu.";
            if (noFillCount > 0) summary += $" Dolgusuz {noFillCount} nesnede yalnız kesim çizgisi çıkarıldı.";
            if (groupCount > 0) summary += $" {groupCount} grup atlandı (önce gruptan çıkarın ya da PowerClip içine alın).";
            ToolsStatusText.Text = summary;
        }
        catch (Exception exception)
        {
            CorelHost.Message(exception.Message, "Kesim Şişirme",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- Bleed helpers ----

    /// <summary>True when the shape has PowerClip contents; false if the check fails.</summary>
    private static bool HasPowerClipContents(Shape shape)
    {
        try { return shape.PowerClip != null; }
        catch { return false; }
    }

    private static cdrFillType SafeFillType(Shape shape)
    {
        try { return shape.Fill.Type; } catch { return cdrFillType.cdrNoFill; }
    }

    /// <summary>Give a cut-contour shape a hairline outline in the cut contour colour.</summary>
    private static void ApplyCutContourOutline(Shape shape, Color cutContour)
    {
        try
        {
            if (shape.Outline.Type == cdrOutlineType.cdrNoOutline)
            {
                shape.Outline.Type = cdrOutlineType.cdrOutline;
                shape.Outline.Width = 0;
            }
        }
        catch
        {
            // Fall through and still set the color.
        }
        shape.Outline.Color = cutContour;
    }

    /// <summary>Uniform-fill shape → give the original an outline of twice the offset in its own fill colour,
    /// drawn behind the fill, so the shape grows by the offset on every side.</summary>
    private static void ApplyUniformBleedStroke(Shape shape, double offset)
    {
        var fillColor = shape.Fill.UniformColor.GetCopy();
        var outline = shape.Outline;
        if (outline.Type == cdrOutlineType.cdrNoOutline)
        {
            outline.Type = cdrOutlineType.cdrOutline;
        }
        outline.Width = offset * 2;
        outline.Color = fillColor;
        outline.BehindFill = true;
        outline.ScaleWithShape = false;
        outline.LineCaps = cdrOutlineLineCaps.cdrOutlineButtLineCaps;
        outline.LineJoin = cdrOutlineLineJoin.cdrOutlineMiterLineJoin;
        outline.MiterLimit = 5.0;
        outline.Justification = cdrOutlineJustification.cdrOutlineJustificationMiddle;
    }

    /// <summary>Use Corel's contour engine to create the expanded bleed shape.</summary>
    private static Shape CreateBleedContourShape(Shape shape, double offset, Color seed)
    {
        // IVGShape.CreateContour(cdrContourDirection, Double, Integer, cdrFountainFillBlendType, Color, Color, Color, Integer, Integer, cdrContourEndCapType, cdrContourCornerType, Double)
        var result = ((IVGShape)shape).CreateContour(
            cdrContourDirection.cdrContourOutside, offset, 1,
            cdrFountainFillBlendType.cdrDirectFountainFillBlend, seed, seed, seed, 0, 0,
            cdrContourEndCapType.cdrContourSquareCap, cdrContourCornerType.cdrContourCornerMiteredOffsetBevel, 15.0).Separate();
        Shape bleedHelper = null;
        foreach (Shape child in result.Shapes) { bleedHelper = child; break; }
        if (bleedHelper == null)
            throw new InvalidOperationException("Kontur ayrıştırılamadı.");
        if (bleedHelper.Type == cdrShapeType.cdrGroupShape || bleedHelper.Type == cdrShapeType.cdrContourGroupShape)
        {
            // Take the first child if Corel returned a group.
            var grouped = bleedHelper.UngroupEx();
            Shape child = null;
            foreach (Shape candidate in grouped.Shapes) { child = candidate; break; }
            if (child != null) bleedHelper = child;
        }
        return bleedHelper;
    }

    /// <summary>Copies the visible fill from the original shape, falling back to rebuilding simple fills.</summary>
    private static void CopyFillLikeCopyProperties(Shape target, Shape source)
    {
        try
        {
            target.CopyPropertiesFrom(source, cdrCopyProperties.cdrCopyFill);
            return;
        }
        catch
        {
        }
        try { target.Fill.CopyAssign(source.Fill); return; }
        catch { }
        var fillType = SafeFillType(source);
        if (fillType == cdrFillType.cdrNoFill)
        {
            target.Fill.ApplyNoFill();
            return;
        }
        if (fillType == cdrFillType.cdrUniformFill)
        {
            target.Fill.ApplyUniformFill(source.Fill.UniformColor.GetCopy());
            return;
        }
        if (fillType == cdrFillType.cdrFountainFill)
        {
            var fountain = source.Fill.Fountain;
            target.Fill.ApplyFountainFill(fountain.StartColor, fountain.EndColor, fountain.Type,
                fountain.Angle, fountain.Steps, fountain.EdgePad, fountain.MidPoint,
                fountain.BlendType, fountain.CenterOffsetX, fountain.CenterOffsetY);
            try { target.Fill.Fountain.Colors = fountain.Colors; } catch { /* two-stop fill already copied */ }
            return;
        }
        throw new InvalidOperationException($"Dolgu kopyalanamadı (tür: {fillType}).");
    }
}
