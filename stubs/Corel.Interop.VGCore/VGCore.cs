// Stand-in for CorelDRAW's object model (Corel.Interop.VGCore) on machines without CorelDRAW.
// Compile-only: interfaces and enums with just the members the add-in calls, no behaviour.
// Inside CorelDRAW the real interop assembly takes its place.
using System.Collections;

namespace Corel.Interop.VGCore
{
    /// <summary>
    /// Declares CorelDRAW's automation object model as bodiless interfaces, so the add-in compiles
    /// against them, but anything that implements them has to come from elsewhere at run time. Each
    /// short name, such as Shape, Document or Application, only inherits an IVG-, ICUI- or
    /// ICorel-prefixed interface that lists the members. Application also inherits
    /// DIVGApplicationEvents_Event, which carries the selection-change, document open, new and
    /// close events. Most of the enums hold only one or a few named members with fixed numbers, so
    /// casting any other number gives an unnamed value of that enum here.
    /// </summary>
    public interface AppWindow : IVGAppWindow { }
    public interface Application : IVGApplication, DIVGApplicationEvents_Event { }
    public interface Color : IVGColor { }
    public interface ColorContext : IVGColorContext { }
    public interface ColorProfile : IVGColorProfile { }
    public interface CommandBars : ICUICommandBars { }
    public interface Curve : IVGCurve { }
    public interface Document : IVGDocument { }
    public interface Documents : IVGDocuments { }
    public interface Effect : IVGEffect { }
    public interface EffectLens : IVGEffectLens { }
    public interface Effects : IVGEffects { }
    public interface ExportFilter : ICorelExportFilter { }
    public interface Fill : IVGFill { }
    public interface FountainColor : IVGFountainColor { }
    public interface FountainColors : IVGFountainColors { }
    public interface FountainFill : IVGFountainFill { }
    public interface FrameWork : ICUIFrameWork { }
    public interface Layer : IVGLayer { }
    public interface Layers : IVGLayers { }
    public interface Node : IVGNode { }
    public interface Nodes : IVGNodes { }
    public interface Outline : IVGOutline { }
    public interface PDFVBASettings : IPDFVBASettings { }
    public interface Page : IVGPage { }
    public interface Pages : IVGPages { }
    public interface Palette : IVGPalette { }
    public interface PaletteManager : IVGPaletteManager { }
    public interface Palettes : IVGPalettes { }
    public interface Point : IVGPoint { }
    public interface PowerClip : IVGPowerClip { }
    public interface Properties : IVGProperties { }
    public interface Rect : IVGRect { }
    public interface Segment : IVGSegment { }
    public interface Segments : IVGSegments { }
    public interface Shape : IVGShape { }
    public interface ShapeRange : IVGShapeRange { }
    public interface Shapes : IVGShapes { }
    public interface StructExportOptions : IVGStructExportOptions { }
    public interface StructPaletteOptions : IVGStructPaletteOptions { }
    public interface StructPasteOptions : IVGStructPasteOptions { }
    public interface StructSaveAsOptions : IVGStructSaveAsOptions { }
    public interface SubPath : IVGSubPath { }
    public interface SubPaths : IVGSubPaths { }
    public interface Symbol : IVGSymbol { }
    public interface SymbolDefinition : IVGSymbolDefinition { }
    public interface Text : IVGText { }
    public interface TextRange : IVGTextRange { }
    public interface Transparency : IVGTransparency { }

    public interface ICUICommandBars { }
    public interface ICUIFrameWork { void ShowDocker(string Guid); }
    public interface ICorelExportFilter { void Finish(); }
    public interface IPDFVBASettings { bool Load(string SettingName); }
    public interface IVGAppWindow { int Handle { get; } }

    public interface IVGApplication
    {
        Documents Documents { get; }
        Document ActiveDocument { get; }
        Page ActivePage { get; }
        Palette ActivePalette { get; }
        Palettes Palettes { get; }
        Color CreateColor(string ColorString = null);
        AppWindow AppWindow { get; }
        Document OpenDocument(string FileName, int CodePage = 0);
        Document CreateDocument();
        int VersionMajor { get; }
        Layer ActiveLayer { get; }
        ShapeRange ActiveSelectionRange { get; }
        Color CreateRGBColor(int Red, int Green, int Blue);
        Color CreateCMYKColor(int Cyan, int Magenta, int Yellow, int Black);
        void Refresh();
        StructSaveAsOptions CreateStructSaveAsOptions();
        StructExportOptions CreateStructExportOptions();
        StructPaletteOptions CreateStructPaletteOptions();
        ShapeRange CreateShapeRange();
        Curve CreateCurve(Document Document = null);
        FrameWork FrameWork { get; }
        double ConvertUnits(double Value, cdrUnit FromUnit, cdrUnit ToUnit);
        StructPasteOptions CreateStructPasteOptions();
        PaletteManager PaletteManager { get; }
        Color CreateSpotColor(string PaletteIdentifier, int SpotColorID, int Tint = 100);
    }

    public interface IVGColor
    {
        cdrColorType Type { get; }
        void RGBAssign(int Red, int Green, int Blue);
        int RGBRed { get; set; }
        int RGBGreen { get; set; }
        int RGBBlue { get; set; }
        int CMYKCyan { get; set; }
        int CMYKYellow { get; set; }
        int CMYKMagenta { get; set; }
        int CMYKBlack { get; set; }
        void ConvertToCMYK();
        int LabLuminance { get; set; }
        int LabComponentA { get; set; }
        int LabComponentB { get; set; }
        void ConvertToLab();
        int Tint { get; set; }
        bool IsSpot { get; }
        Color GetCopy();
        bool ConvertTo(cdrColorType ColorType, ColorContext DestinationColorContext = null, ColorContext SourceColorContext = null);
        string SpotColorName { get; }
        string get_Name(bool Components = false);
    }

    public interface IVGColorContext { ColorProfile CMYKColorProfile { get; set; } }
    public interface IVGColorProfile { string Name { get; } }

    public interface IVGCurve
    {
        double Length { get; }
        SubPaths SubPaths { get; }
        Nodes Nodes { get; }
        Segments Segments { get; }
        bool Closed { get; set; }
        SubPath CreateSubPath(double x, double y);
        CurveElement[] GetCurveInfo();
        double Area { get; }
        bool IntersectsWith(Curve Curve);
    }

    public interface IVGDocuments : IEnumerable { int Count { get; } }
    public interface IVGEffect { cdrEffectType Type { get; } EffectLens Lens { get; } ShapeRange Separate(); }
    public interface IVGEffectLens { cdrLensType Type { get; set; } int Rate { get; set; } }
    public interface IVGEffects : IEnumerable { int Count { get; } }
    public interface IVGFountainColor { Color Color { get; set; } }
    public interface IVGFountainColors : IEnumerable { int Count { get; } FountainColor First { get; } }

    public interface IVGFountainFill
    {
        cdrFountainFillType Type { get; set; }
        double Angle { get; }
        int EdgePad { get; }
        int Steps { get; set; }
        cdrFountainFillBlendType BlendType { get; set; }
        int MidPoint { get; set; }
        FountainColors Colors { get; set; }
        Color StartColor { get; set; }
        Color EndColor { get; set; }
        double CenterOffsetX { get; set; }
        double CenterOffsetY { get; set; }
    }

    public interface IVGLayers : IEnumerable { }
    public interface IVGNodes : IEnumerable { Node this[int Index] { get; } int Count { get; } Node First { get; } Node Last { get; } }

    public interface IVGOutline
    {
        double Width { get; set; }
        Color Color { get; set; }
        cdrOutlineType Type { get; set; }
        bool BehindFill { get; set; }
        cdrOutlineLineCaps LineCaps { get; set; }
        cdrOutlineLineJoin LineJoin { get; set; }
        bool ScaleWithShape { get; set; }
        void CopyAssign(Outline SourceOutline);
        double MiterLimit { get; set; }
        void SetNoOutline();
        cdrOutlineJustification Justification { get; set; }
    }

    public interface IVGPage
    {
        string Name { get; set; }
        Layers Layers { get; }
        Shapes Shapes { get; }
        Layer ActiveLayer { get; }
        double SizeWidth { get; set; }
        double SizeHeight { get; set; }
        int Index { get; }
        void Activate();
        Shape FindShape(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, int StaticID = 0, bool Recursive = true);
        void SetSize(double Width, double Height);
        double CenterX { get; }
        double CenterY { get; }
        double LeftX { get; }
        double BottomY { get; }
        double TopY { get; }
    }

    public interface IVGPages : IEnumerable { Page this[int Index] { get; } int Count { get; } }
    public interface IVGPalette { string Name { get; set; } string FileName { get; } int FindColor(string Name); Color get_Color(int Index); }
    public interface IVGPaletteManager { Palettes OpenPalettes { get; } Palette LoadPalette(string FileName); }
    public interface IVGPalettes : IEnumerable { Palette this[object IndexOrName] { get; } int Count { get; } }
    public interface IVGPoint { }
    public interface IVGPowerClip { Shapes Shapes { get; } ShapeRange ExtractShapes(); }
    public interface IVGProperties { object this[string Name, int ID] { get; set; } void Delete(string Name, int ID); bool Exists(string Name, int ID); }
    public interface IVGRect { }

    public interface IVGSegment
    {
        cdrSegmentType Type { get; set; }
        double Length { get; }
        Node AddNodeAt(double Offset = 0.5, cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrParamSegmentOffset);
        Node EndNode { get; }
    }

    public interface IVGSegments : IEnumerable { Segment this[int Index] { get; } int Count { get; } }

    public interface IVGStructExportOptions
    {
        int ResolutionX { get; set; }
        int ResolutionY { get; set; }
        cdrAntiAliasingType AntiAliasingType { get; set; }
        bool Overwrite { get; set; }
        bool Dithered { get; set; }
        bool Transparent { get; set; }
        bool UseColorProfile { get; set; }
        cdrCompressionType Compression { get; set; }
        bool MaintainLayers { get; set; }
        bool MaintainAspect { get; set; }
        bool Matted { get; set; }
        bool AlwaysOverprintBlack { get; set; }
    }

    public interface IVGStructPaletteOptions { }
    public interface IVGStructPasteOptions { }
    public interface IVGStructSaveAsOptions { cdrFilter Filter { get; set; } cdrExportRange Range { get; set; } bool Overwrite { get; set; } }
    public interface IVGSubPaths : IEnumerable { SubPath this[int Index] { get; } int Count { get; } }
    public interface IVGSymbol { SymbolDefinition Definition { get; } }

    public interface IVGSymbolDefinition
    {
        string Name { get; set; }
        string LinkLibraryPath { get; }
        bool Editable { get; }
        void EnterEditMode();
        void LeaveEditMode();
    }

    public interface IVGText { TextRange Story { get; } }
    public interface IVGTextRange { string Text { get; set; } string Font { get; set; } float Size { get; set; } cdrAlignment Alignment { get; set; } }
    public interface IVGTransparency { cdrTransparencyType Type { get; } }

    public struct CurveElement
    {
        public double PositionX;
        public double PositionY;
        public cdrCurveElementType ElementType;
        public cdrNodeType NodeType;
        public byte Flags;
    }

    public delegate void DIVGApplicationEvents_SelectionChangeEventHandler();
    public delegate void DIVGApplicationEvents_DocumentOpenEventHandler(Document Doc, string FileName);
    public delegate void DIVGApplicationEvents_DocumentNewEventHandler(Document Doc, bool FromTemplate, string Template, bool IncludeGraphics);
    public delegate void DIVGApplicationEvents_DocumentCloseEventHandler(Document Doc);

    public interface DIVGApplicationEvents_Event
    {
        event DIVGApplicationEvents_SelectionChangeEventHandler SelectionChange;
        event DIVGApplicationEvents_DocumentOpenEventHandler DocumentOpen;
        event DIVGApplicationEvents_DocumentNewEventHandler DocumentNew;
        event DIVGApplicationEvents_DocumentCloseEventHandler DocumentClose;
    }

    public enum cdrFountainFillBlendType { cdrDirectFountainFillBlend = 0 }
    public enum cdrFountainFillType { cdrLinearFountainFill = 1 }
    public enum cdrImageType { cdrRGBColorImage = 4 }
    public enum cdrLensType { cdrLensTransparency = 9 }
    public enum cdrNodeType { cdrCuspNode = 0 }
    public enum cdrOutlineJustification { cdrOutlineJustificationMiddle = 0 }
    public enum cdrOutlineLineCaps { cdrOutlineButtLineCaps = 0 }
    public enum cdrOutlineLineJoin { cdrOutlineMiterLineJoin = 0 }
    public enum cdrOutlineType { cdrNoOutline = 0, cdrOutline = 1 }
    public enum cdrPositionOfPointOverShape { cdrOutsideShape = 0 }

    public enum cdrReferencePoint
    {
        cdrTopRight = 1,
        cdrTopMiddle = 2,
        cdrTopLeft = 3,
        cdrMiddleLeft = 4,
        cdrBottomLeft = 5,
        cdrBottomMiddle = 6,
        cdrBottomRight = 7,
        cdrMiddleRight = 8,
        cdrCenter = 9
    }

    public enum cdrSegmentOffsetType { cdrAbsoluteSegmentOffset = 0, cdrRelativeSegmentOffset = 1, cdrParamSegmentOffset = 2 }
    public enum cdrSegmentType { cdrLineSegment = 0 }

    public enum cdrShapeType
    {
        cdrNoShape = 0,
        cdrRectangleShape = 1,
        cdrEllipseShape = 2,
        cdrCurveShape = 3,
        cdrBitmapShape = 5,
        cdrTextShape = 6,
        cdrGroupShape = 7,
        cdrContourGroupShape = 13,
        cdrSymbolShape = 23
    }

    public enum cdrTextAlignOrigin { cdrTextAlignBoundingBox = 2 }
    public enum cdrTextCharSet { cdrCharSetMixed = -1 }
    public enum cdrTextLanguage { cdrLanguageNone = 0 }
    public enum cdrTransparencyType { cdrNoTransparency = 0 }
    public enum cdrTriState { cdrFalse = 0, cdrUndefined = -2 }
    public enum cdrUnit { cdrMillimeter = 3 }
}
