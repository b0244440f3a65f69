/*
 * Declares embedded COM interop types for a drawing host's automation model: three interfaces, for
 * a range of shapes, a shape collection and a sub-path, plus the enumerations that their members
 * and related calls take. No member has a body; each one is a runtime-implemented COM call, so a
 * caller gets a COM object typed as one of these interfaces and every call goes into the host. The
 * interfaces lead into one another through their return types: the collection's All and FindShapes
 * return ranges, a range exposes a Shapes collection, and a sub-path returns nodes and segments.
 * TypeIdentifier makes each type equivalent to other embedded copies with the same GUID or
 * scope-and-name, so GUIDs, member order, DispIds and enum values must match the host's type
 * library.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Corel.Interop.VGCore
{
    /// <summary>
    /// Without an InterfaceType attribute a ComImport interface is treated as dual, and the runtime
    /// assigns vtable slots in declaration order. Reordering, inserting or removing members
    /// therefore changes which native slot each call reaches, even though the DispIds stay the
    /// same.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [Guid("B058005E-9AA4-44FD-9547-4F91EB757AC4")]
    [TypeIdentifier]
    public interface IVGShapeRange : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard DISPID_NEWENUM. Redeclaring GetEnumerator with new makes
        /// foreach bind to the host's enumerator, and the custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator whose Current is a plain object that callers must cast.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// Read-only and fetched from the host on every access, so a loop that tests Count on each
        /// pass makes a COM call each time.
        /// </summary>
        [DispId(1610743812)]
        int Count { [DispId(1610743812), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        /// <summary>
        /// The shape is marshaled as a COM interface pointer rather than copied, so the range
        /// receives the caller's live object.
        /// </summary>
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Add([In][MarshalAs(UnmanagedType.Interface)] Shape Shape);

        [DispId(1610743819)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Copy();

        [DispId(1610743821)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Delete();

        /// <summary>
        /// Both offsets are optional and default to 0; C# fills in omitted arguments at compile
        /// time. A call such as Duplicate(10) therefore sends OffsetX 10 and OffsetY 0.
        /// </summary>
        [DispId(1610743825)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ShapeRange Duplicate([In] double OffsetX = 0, [In] double OffsetY = 0);

        [DispId(1610743827)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape Group();

        [DispId(1610743836)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Rotate([In] double Angle);

        [DispId(1610743840)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void UngroupAll();

        /// <summary>
        /// Both accessors share one DispId, as COM property get/put pairs do; the setter's value is
        /// passed in only.
        /// </summary>
        [DispId(1610743846)]
        double SizeWidth { [DispId(1610743846), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(1610743846), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][param: In] set; }

        [DispId(1610743848)]
        double SizeHeight { [DispId(1610743848), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(1610743848), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][param: In] set; }

        /// <summary>
        /// If the second argument is omitted, the compile-time default cdrTriState.cdrUndefined is
        /// sent, not a value the host picks.
        /// </summary>
        [DispId(1610743854)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddToPowerClip([In][MarshalAs(UnmanagedType.Interface)] Shape Shape, [In] cdrTriState CenterInContainer = cdrTriState.cdrUndefined);

        [DispId(1610743856)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddRange([In][MarshalAs(UnmanagedType.Interface)] ShapeRange ShapeRange);

        [DispId(1610743860)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape Combine();

        [DispId(1610743870)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void CreateSelection();

        [DispId(1610743871)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RemoveFromSelection();

        [DispId(1610743898)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void MoveToLayer([In][MarshalAs(UnmanagedType.Interface)] Layer Layer);

        /// <summary>
        /// The alignment argument takes cdrAlignType values, declared further down in this file.
        /// </summary>
        [DispId(1610743904)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AlignRangeToShapeRange([In] cdrAlignType Type, [In][MarshalAs(UnmanagedType.Interface)] ShapeRange ShapeRange);

        [DispId(1610743906)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AlignRangeToPageCenter([In] cdrAlignType Type);

        /// <summary>
        /// LeftX, RightX, TopY and BottomY are four separate get/put pairs with consecutive
        /// DispIds. Each get and each set is its own COM call, so reading all four edges costs four
        /// round trips.
        /// </summary>
        [DispId(1610743925)]
        double LeftX { [DispId(1610743925), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(1610743925), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][param: In] set; }

        [DispId(1610743926)]
        double RightX { [DispId(1610743926), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(1610743926), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][param: In] set; }

        [DispId(1610743927)]
        double TopY { [DispId(1610743927), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(1610743927), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][param: In] set; }

        [DispId(1610743928)]
        double BottomY { [DispId(1610743928), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(1610743928), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][param: In] set; }

        /// <summary>
        /// Returns the range's contents as the collection interface declared next, which can be
        /// indexed, searched and enumerated.
        /// </summary>
        [DispId(1610743929)]
        Shapes Shapes { [DispId(1610743929), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Position is given as a reference point plus x and y, all passed as input only; no value
        /// comes back.
        /// </summary>
        [DispId(1610743940)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetPositionEx([In] cdrReferencePoint ReferencePoint, [In] double x, [In] double y);
    }

    /// <summary>
    /// Unlike IVGShapeRange this interface has no DefaultMember attribute; its default access is
    /// the DispId 0 indexer below.
    /// </summary>
    [ComImport]
    [Guid("B058005F-9AA4-44FD-9547-4F91EB757AC4")]
    [TypeIdentifier]
    public interface IVGShapes : IEnumerable
    {
        /// <summary>
        /// DispId 0 is DISPID_VALUE, the default member. The object argument is marshaled as a
        /// VARIANT whose type follows the boxed value: passing the int 3 sends VT_I4 and passing a
        /// string sends VT_BSTR. One indexer therefore covers lookup by position and by name.
        /// </summary>
        [DispId(0)]
        Shape this[[In][MarshalAs(UnmanagedType.Struct)] object IndexOrName] { [DispId(0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Same enumerator bridge as in IVGShapeRange: foreach yields objects through the
        /// IEnumVARIANT-to-IEnumerator marshaler.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        [DispId(1610743812)]
        int Count { [DispId(1610743812), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        [DispId(1610743814)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ShapeRange All();

        /// <summary>
        /// Every parameter is Optional. Type defaults to cdrNoShape and Recursive defaults to true
        /// through DefaultParameterValue. Name and Query carry no default value, so C# passes null
        /// for them when they are omitted. Strings are sent as BSTRs, and the bool is sent as a
        /// VARIANT_BOOL, which is the default for bools on COM interface methods.
        /// </summary>
        [DispId(1610743817)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ShapeRange FindShapes([Optional][MarshalAs(UnmanagedType.BStr)][In] string Name, [Optional][DefaultParameterValue(cdrShapeType.cdrNoShape)][In] cdrShapeType Type, [Optional][DefaultParameterValue(true)][In] bool Recursive, [Optional][MarshalAs(UnmanagedType.BStr)][In] string Query);

        /// <summary>
        /// First and Last are read-only get calls that return interface pointers, so each read
        /// crosses into the host.
        /// </summary>
        [DispId(1610743818)]
        Shape First { [DispId(1610743818), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(1610743819)]
        Shape Last { [DispId(1610743819), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Most members here are read-only properties; only Closed can be set, and ReverseDirection and
    /// AppendLineSegment are the other calls that take action.
    /// </summary>
    [ComImport]
    [Guid("B058006A-9AA4-44FD-9547-4F91EB757AC4")]
    [TypeIdentifier]
    public interface IVGSubPath
    {
        [DispId(1610743810)]
        Nodes Nodes { [DispId(1610743810), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(1610743813)]
        double Length { [DispId(1610743813), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        /// <summary>
        /// The bool crosses as a VARIANT_BOOL, 16 bits with -1 for true, and the interop layer
        /// converts it both ways.
        /// </summary>
        [DispId(1610743814)]
        bool Closed { [DispId(1610743814), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(1610743814), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][param: In] set; }

        [DispId(1610743823)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReverseDirection();

        /// <summary>
        /// AppendAtBeginning defaults to false, so a call that omits it passes false to the host.
        /// The new segment comes back as an interface pointer.
        /// </summary>
        [DispId(1610743830)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Segment AppendLineSegment([In] double x, [In] double y, [In] bool AppendAtBeginning = false);

        /// <summary>
        /// Results come back only through the two out parameters. If Offset and OffsetType are
        /// omitted, 0.5 with cdrRelativeSegmentOffset is sent.
        /// </summary>
        [DispId(1610743832)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetPointPositionAt(out double x, out double y, [In] double Offset = 0.5, [In] cdrSegmentOffsetType OffsetType = cdrSegmentOffsetType.cdrRelativeSegmentOffset);

        [DispId(1610743843)]
        Node StartNode { [DispId(1610743843), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(1610743844)]
        Node EndNode { [DispId(1610743844), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Read-only and computed by the host, like Length and Area, so repeated reads repeat the
        /// COM call.
        /// </summary>
        [DispId(1610743858)]
        bool IsClockwise { [DispId(1610743858), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        [DispId(1610743859)]
        double Area { [DispId(1610743859), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
    }

    /// <summary>
    /// Horizontal choices sit in the low two bits and vertical choices in the next two. Each center
    /// value is the OR of its two edges: HCenter 3 = 1|2 and VCenter 12 = 4|8.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrAlignType")]
    public enum cdrAlignType
    {
        /// <summary>
        /// There is no member with value 0, so default(cdrAlignType) is an unnamed value.
        /// </summary>
        cdrAlignLeft = 1,
        cdrAlignRight = 2,
        cdrAlignHCenter = 3,
        cdrAlignTop = 4,
        cdrAlignBottom = 8,
        cdrAlignVCenter = 12
    }

    /// <summary>
    /// Members have no explicit values, so they count from 0 in declaration order: cdrNoAlignment
    /// is 0 and default(cdrAlignment), and cdrMixedAlignment is 6.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrAlignment")]
    public enum cdrAlignment
    {
        cdrNoAlignment,
        cdrLeftAlignment,
        cdrRightAlignment,
        cdrCenterAlignment,
        cdrFullJustifyAlignment,
        cdrForceJustifyAlignment,
        cdrMixedAlignment
    }

    /// <summary>
    /// Implicit numbering makes cdrNoAntiAliasing 0, cdrNormalAntiAliasing 1 and cdrSupersampling
    /// 2.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrAntiAliasingType")]
    public enum cdrAntiAliasingType
    {
        cdrNoAntiAliasing,
        cdrNormalAntiAliasing,
        cdrSupersampling
    }

    /// <summary>
    /// Values are explicit with gaps, and unassigned members continue from the previous one. CMYK
    /// is 2, CMY is set to 4, then RGB 5, HSB 6, HLS 7, BlackAndWhite 8, Gray 9, YIQ 11, Lab 12 and
    /// PantoneHex 14.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrColorType")]
    public enum cdrColorType
    {
        cdrColorPantone = 1,
        cdrColorCMYK,
        cdrColorCMY = 4,
        cdrColorRGB,
        cdrColorHSB,
        cdrColorHLS,
        cdrColorBlackAndWhite,
        cdrColorGray,
        cdrColorYIQ = 11,
        cdrColorLab,
        cdrColorPantoneHex = 14,
        cdrColorRegistration = 20,
        cdrColorSpot = 25,
        /// <summary>
        /// Declaration order is not value order here: Mixed is 99 but is declared before UserInk 22
        /// and MultiChannel 26. Code that walks Enum.GetValues gets the values sorted, not in this
        /// order.
        /// </summary>
        cdrColorMixed = 99,
        cdrColorUserInk = 22,
        cdrColorMultiChannel = 26
    }

    /// <summary>
    /// Numbered implicitly from cdrCompareEquals 0 through cdrCompareAtMost 4.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCompareCondition")]
    public enum cdrCompareCondition
    {
        cdrCompareEquals,
        cdrCompareGreater,
        cdrCompareLess,
        cdrCompareAtLeast,
        cdrCompareAtMost
    }

    /// <summary>
    /// Each member is a distinct power of two, so values can be OR-combined; for example
    /// ShapeType|FillType gives 3.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCompareType")]
    public enum cdrCompareType
    {
        cdrCompareShapeType = 1,
        cdrCompareFillType = 2,
        cdrCompareFill = 4,
        cdrCompareOutlineWidth = 8,
        cdrCompareOutlineColor = 16,
        cdrCompareOutline = 32,
        cdrCompareShapeWidth = 64,
        cdrCompareShapeHeight = 128
    }

    /// <summary>
    /// With implicit numbering, cdrCompressionRLE_LW becomes 7, and cdrCompressionZIP is set to 7
    /// as well. Both names share one value, so ToString on 7 may return either name, and a switch
    /// cannot list both as separate cases. JPEG continues at 8.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCompressionType")]
    public enum cdrCompressionType
    {
        cdrCompressionNone,
        cdrCompressionLZW,
        cdrCompressionPackBits,
        cdrCompressionHuffman,
        cdrCompressionCCITT3_1d,
        cdrCompressionCCITT3_2d,
        cdrCompressionCCITT4,
        cdrCompressionRLE_LW,
        cdrCompressionZIP = 7,
        cdrCompressionJPEG
    }

    /// <summary>
    /// Numbered implicitly from cdrContourCornerBevel 0 through cdrContourCornerMiteredRound 5.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrContourCornerType")]
    public enum cdrContourCornerType
    {
        cdrContourCornerBevel,
        cdrContourCornerOffsetBevel,
        cdrContourCornerRound,
        cdrContourCornerMiteredBevel,
        cdrContourCornerMiteredOffsetBevel,
        cdrContourCornerMiteredRound
    }

    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrContourDirection")]
    public enum cdrContourDirection
    {
        cdrContourInside,
        cdrContourOutside,
        cdrContourToCenter
    }

    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrContourEndCapType")]
    public enum cdrContourEndCapType
    {
        cdrContourButtCap,
        cdrContourRoundCap,
        cdrContourSquareCap
    }

    /// <summary>
    /// Distinct single bits from 1 to 8, so several properties can be combined in one value; for
    /// example OutlineColor|Fill is 5. No member is 0.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCopyProperties")]
    public enum cdrCopyProperties
    {
        cdrCopyOutlineColor = 1,
        cdrCopyOutlinePen = 2,
        cdrCopyFill = 4,
        cdrCopyTextAttrs = 8
    }

    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrCurveElementType")]
    public enum cdrCurveElementType
    {
        cdrElementStart,
        cdrElementLine,
        cdrElementCurve,
        cdrElementControl
    }

    /// <summary>
    /// Implicit numbering runs from cdrBlend 0 to cdrInnerShadow 11, so inserting a member in the
    /// middle would shift every value after it.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrEffectType")]
    public enum cdrEffectType
    {
        cdrBlend,
        cdrExtrude,
        cdrEnvelope,
        cdrTextOnPath,
        cdrControlPath,
        cdrDropShadow,
        cdrContour,
        cdrDistortion,
        cdrPerspective,
        cdrLens,
        cdrCustomEffect,
        cdrInnerShadow
    }

    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrExportRange")]
    public enum cdrExportRange
    {
        cdrAllPages,
        cdrCurrentPage,
        cdrSelection
    }

    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFillMode")]
    public enum cdrFillMode
    {
        cdrFillAlternate,
        cdrFillWinding
    }

    /// <summary>
    /// NoFill through Postscript take 0 to 3. Texture is set to 8, then Pattern 9 and Hatch 10;
    /// nothing here is named 4 to 7.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFillType")]
    public enum cdrFillType
    {
        cdrNoFill,
        cdrUniformFill,
        cdrFountainFill,
        cdrPostscriptFill,
        cdrTextureFill = 8,
        cdrPatternFill,
        cdrHatchFill
    }

    /// <summary>
    /// Several names share a value: AI9 and PDF are 1333, CPT and CPT8 through CPT11 differ only
    /// where CPT8 is 1799, and EPS and PSEncapsulated are 1289. ToString on a shared value returns
    /// one of its names, and a switch cannot hold two aliased names as separate cases.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFilter")]
    public enum cdrFilter
    {
        /// <summary>
        /// As the zero member, cdrAutoSense is also default(cdrFilter), so an unassigned field of
        /// this type reads as cdrAutoSense.
        /// </summary>
        cdrAutoSense = 0,
        cdr3DMF = 1559,
        cdrAI = 1305,
        cdrAI9 = 1333,
        cdrAT1 = 1303,
        cdrAVI = 1536,
        cdrBMP = 769,
        cdrCAL = 800,
        cdrCDR = 1795,
        cdrCDT = 1800,
        cdrCDX = 1796,
        cdrCGM = 1280,
        cdrCLK = 1802,
        cdrCMX5 = 1794,
        cdrCMX6 = 1793,
        cdrCPT = 1808,
        cdrCPT10 = 1808,
        cdrCPT11 = 1808,
        cdrCPT8 = 1799,
        cdrCPT9 = 1808,
        cdrCPX = 1797,
        cdrCUR = 785,
        cdrDCS = 801,
        cdrDOC = 2068,
        cdrDRW = 1339,
        /// <summary>
        /// DRW and DSF both have the value 1339, and HPGL and PLT both have 1281, so these pairs
        /// compare equal.
        /// </summary>
        cdrDSF = 1339,
        cdrDWG = 1328,
        cdrDXF = 1296,
        cdrEMF = 1300,
        cdrEPS = 1289,
        cdrEPSPhotoPaint = 804,
        cdrEXE = 786,
        cdrFH = 1344,
        cdrFMV = 1329,
        cdrFPX = 806,
        cdrGEM = 1284,
        cdrGIF = 773,
        cdrGIFAnimation = 1558,
        cdrHPGL = 1281,
        cdrHTML = 1557,
        cdrICO = 784,
        cdrIMG = 787,
        cdrJP2 = 820,
        cdrJPC = 821,
        cdrJPEG = 774,
        cdrJPG2000Import = 818,
        cdrMAC = 791,
        cdrMacWord5 = 2052,
        cdrMET = 1291,
        cdrMIF = 2165,
        cdrNAP = 1292,
        cdrOS2BMP = 792,
        cdrPAT = 1801,
        cdrPCD = 775,
        cdrPCX = 770,
        cdrPDF = 1333,
        cdrPIC = 1334,
        cdrPICT = 1293,
        cdrPLT = 1281,
        cdrPNG = 802,
        cdrPP4 = 789,
        cdrPP5 = 803,
        cdrPPF = 819,
        cdrPPT = 1548,
        cdrPSD = 788,
        cdrPSEncapsulated = 1289,
        cdrPSInterpreted = 1290,
        cdrQTM = 1542,
        cdrQTVR = 1560,
        cdrQuattroPro = 2067,
        cdrRIFF = 807,
        cdrRTF = 2053,
        cdrSAM = 2063,
        cdrSCT = 776,
        cdrSHW = 1806,
        cdrSVG = 1345,
        cdrSVGZ = 1347,
        cdrSWF = 1343,
        cdrTGA = 771,
        cdrTIFF = 772,
        cdrTTF = 1302,
        cdrTXT = 2048,
        cdrVSD = 1315,
        cdrWI = 793,
        cdrWKS = 2066,
        cdrWMF = 1294,
        cdrWord2 = 2050,
        cdrWord55 = 2051,
        cdrWord95 = 2049,
        cdrWord2000 = 2068,
        cdrWP4 = 2058,
        cdrWP50 = 2057,
        cdrWP51 = 2056,
        cdrWP9 = 2055,
        /// <summary>
        /// Further aliases: WP9 and WPD are 2055, WS2000 and WSD are 2061, WI and WVL are 793, and
        /// DOC and Word2000 are 2068.
        /// </summary>
        cdrWPD = 2055,
        cdrWPG = 1287,
        cdrWPM = 2166,
        cdrWS4 = 2164,
        cdrWS6 = 2163,
        cdrWS7 = 2060,
        cdrWS2000 = 2061,
        cdrWSD = 2061,
        cdrWSW = 2059,
        cdrWVL = 793,
        cdrXCF = 816,
        cdrXLS = 2064,
        cdrXPM = 809,
        cdrXY = 2062,
        cdrCSL = 1810,
        cdrDES = 1805,
        cdrPSP = 822,
        cdrRAW = 823,
        /// <summary>
        /// Members at the end are not in value order, so lookups by value must not assume a sorted
        /// declaration.
        /// </summary>
        cdrCGZ = 2315,
        cdrCMX64 = 1811,
        cdrPUB = 1349,
        cdrHEIF = 824,
        cdrWEBP = 825
    }

    /// <summary>
    /// Implicit numbering from cdrNoFontLine 0 through cdrMixedFontLine 7, so default(cdrFontLine)
    /// is cdrNoFontLine.
    /// </summary>
    [TypeIdentifier("95E23C91-BC5A-49F3-8CD1-1FC515597048", "Corel.Interop.VGCore.cdrFontLine")]
    public enum cdrFontLine
    {
        cdrNoFontLine,
        cdrSingleThinFontLine,
        cdrSingleThinWordFontLine,
        cdrSingleThickFontLine,
        cdrSingleThickWordFontLine,
        cdrDoubleThinFontLine,
        cdrDoubleThinWordFontLine,
        cdrMixedFontLine
    }
}
