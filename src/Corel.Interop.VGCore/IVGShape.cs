/*
 * Declares the managed view of a shape object held by a COM server, so .NET code can read and
 * change its geometry, styling, stacking order and effects. No C# code runs behind these members:
 * each call crosses into the COM object. Most object results come back as interface wrappers, such
 * as Shapes, Curve or ShapeRange, which can be called in turn. No member sets PreserveSig, so a
 * failing HRESULT from the server surfaces as an exception rather than a return code. Optional
 * parameters carry their defaults in metadata, so callers may omit trailing arguments or name only
 * the ones they change.
 */
namespace Corel.Interop.VGCore
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID is the identity the COM runtime matches on. Together with TypeIdentifier, it makes
    /// the runtime treat this interface as the same type as any other definition bearing this GUID.
    /// A wrong GUID makes the cast from the COM object fail.
    /// </summary>
    [Guid("B058005D-9AA4-44FD-9547-4F91EB757AC4")]
    [TypeIdentifier]
    [ComImport]
    public interface IVGShape
    {
        /// <summary>
        /// Read-only: only a getter is declared, so assigning StaticID does not compile.
        /// </summary>
        [DispId(0x60020002)]
        int StaticID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)] get; }
        /// <summary>
        /// Returns nothing, so any change it makes has to be observed by reading members such as
        /// Type or Curve again afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)]
        void ConvertToCurves();
        /// <summary>
        /// Getter and setter share one DispId, the usual pairing of a COM property get and put.
        /// BStr marshalling converts between a .NET string and a COM BSTR in each direction.
        /// </summary>
        [DispId(0x60020004)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
        /// <summary>
        /// Object-valued getters return a COM interface pointer wrapped for .NET use. Each read is
        /// a fresh call into the server, so holding the result in a local avoids repeated round
        /// trips.
        /// </summary>
        [DispId(0x60020006)]
        Shapes Shapes { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020006)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Plain doubles need no MarshalAs. The In on the setter value means it is sent to the
        /// server and never copied back.
        /// </summary>
        [DispId(0x6002000c)]
        double SizeWidth
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000c)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000c)]
            [param: In]
            set;
        }
        [DispId(0x6002000e)]
        double SizeHeight
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000e)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000e)]
            [param: In]
            set;
        }
        [DispId(0x60020012)]
        Curve Curve { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020012)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x60020014)]
        cdrShapeType Type { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020014)] get; }
        [DispId(0x60020015)]
        Outline Outline { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020015)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Unlike Outline, Fill also declares a setter taking an interface pointer, so a Fill
        /// object can be assigned here as well as read.
        /// </summary>
        [DispId(0x60020016)]
        Fill Fill
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020016)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020016)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }
        [DispId(0x60020017)]
        Text Text { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020017)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020018)]
        void Delete();
        /// <summary>
        /// Both offsets default to 0.0, so Duplicate() compiles to Duplicate(0.0, 0.0). The
        /// defaults are written into the caller at compile time, so changing them here only affects
        /// code rebuilt against this interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020019)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape Duplicate([In, Optional, DefaultParameterValue(0.0)] double OffsetX, [In, Optional, DefaultParameterValue(0.0)] double OffsetY);
        /// <summary>
        /// Unlike Duplicate, neither delta is optional, so both must be given even when one is
        /// zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002001b)]
        void Move([In] double DeltaX, [In] double DeltaY);
        [DispId(0x6002001c)]
        double RotationAngle
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002001c)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002001c)]
            [param: In]
            set;
        }
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020022)]
        void Rotate([In] double Angle);
        /// <summary>
        /// Defaults are written in hex: BitDepth 0x18 is 24, Resolution 0x48 is 72 and
        /// OverprintBlackLimit 0x5f is 95. With named arguments a caller can change one, as in
        /// ConvertToBitmap(Resolution: 300), and every other parameter keeps its listed default.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020023)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape ConvertToBitmap([In, Optional, DefaultParameterValue(0x18)] int BitDepth, [In, Optional, DefaultParameterValue(false)] bool Grayscale, [In, Optional, DefaultParameterValue(true)] bool Dithered, [In, Optional, DefaultParameterValue(true)] bool TransparentBG, [In, Optional, DefaultParameterValue(0x48)] int Resolution, [In, Optional, DefaultParameterValue(cdrAntiAliasingType.cdrNormalAntiAliasing)] cdrAntiAliasingType AntiAliasing, [In, Optional, DefaultParameterValue(true)] bool UseColorProfile, [In, Optional, DefaultParameterValue(false)] bool MultiChannel, [In, Optional, DefaultParameterValue(false)] bool AlwaysOverprintBlack, [In, Optional, DefaultParameterValue(0x5f)] int OverprintBlackLimit);
        [DispId(0x60020027), MethodImpl(MethodImplOptions.InternalCall)]
        void OrderToFront();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002002b)]
        void OrderFrontOf([In, MarshalAs(UnmanagedType.Interface)] Shape Shape);
        [DispId(0x6002002c), MethodImpl(MethodImplOptions.InternalCall)]
        void OrderBackOf([In, MarshalAs(UnmanagedType.Interface)] Shape Shape);
        /// <summary>
        /// Layer has a setter, and MoveToLayer below also takes a Layer; both pass it as an
        /// interface pointer.
        /// </summary>
        [DispId(0x60020031)]
        Layer Layer
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020031)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020031)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }
        /// <summary>
        /// x and y are required, while HotArea defaults to -1.0 when omitted. The result is an enum
        /// value rather than a bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020035)]
        cdrPositionOfPointOverShape IsOnShape([In] double x, [In] double y, [In, Optional, DefaultParameterValue(-1.0)] double HotArea);
        /// <summary>
        /// Both sizes default to 0.0, so SetSize() with no arguments passes zero for each.
        /// SetSizeEx below adds a required center point before the same two optional sizes.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002003c)]
        void SetSize([In, Optional, DefaultParameterValue(0.0)] double Width, [In, Optional, DefaultParameterValue(0.0)] double Height);
        [DispId(0x60020047)]
        Effects Effects { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020047)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// All twelve parameters are optional. The three Color parameters carry no
        /// DefaultParameterValue, unlike the rest. Offset and MiterLimit default to 0.0, Steps to
        /// 1, and both accelerations to 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020056)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Effect CreateContour([In, Optional, DefaultParameterValue(cdrContourDirection.cdrContourOutside)] cdrContourDirection Direction, [In, Optional, DefaultParameterValue(0.0)] double Offset, [In, Optional, DefaultParameterValue(1)] int Steps, [In, Optional, DefaultParameterValue(cdrFountainFillBlendType.cdrDirectFountainFillBlend)] cdrFountainFillBlendType BlendType, [In, Optional, MarshalAs(UnmanagedType.Interface)] Color OutlineColor, [In, Optional, MarshalAs(UnmanagedType.Interface)] Color FillColor, [In, Optional, MarshalAs(UnmanagedType.Interface)] Color FillColor2, [In, Optional, DefaultParameterValue(0)] int SpacingAccel, [In, Optional, DefaultParameterValue(0)] int ColorAccel, [In, Optional, DefaultParameterValue(cdrContourEndCapType.cdrContourSquareCap)] cdrContourEndCapType EndCapType, [In, Optional, DefaultParameterValue(cdrContourCornerType.cdrContourCornerMiteredOffsetBevel)] cdrContourCornerType CornerType, [In, Optional, DefaultParameterValue(0.0)] double MiterLimit);
        /// <summary>
        /// Only the Shape is required; CenterInContainer defaults to the tri-state value
        /// cdrUndefined rather than to true or false.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002005b)]
        void AddToPowerClip([In, MarshalAs(UnmanagedType.Interface)] Shape Shape, [In, Optional, DefaultParameterValue(cdrTriState.cdrUndefined)] cdrTriState CenterInContainer);
        /// <summary>
        /// PowerClip and PowerClipParent both declare only getters, returning interface wrappers.
        /// </summary>
        [DispId(0x6002005d)]
        PowerClip PowerClip { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002005d)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x6002005e)]
        Shape PowerClipParent { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002005e)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// OverprintFill and OverprintOutline are separate read-write flags, each with its own
        /// DispId.
        /// </summary>
        [DispId(0x60020061)]
        bool OverprintFill
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020061)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020061)]
            [param: In]
            set;
        }
        [DispId(0x60020063)]
        bool OverprintOutline
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020063)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020063)]
            [param: In]
            set;
        }
        [DispId(0x6002006c)]
        Transparency Transparency { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002006c)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Rotate takes only an angle, but RotateEx also takes a center point, and all three values
        /// are required.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020071)]
        void RotateEx([In] double Angle, [In] double CenterX, [In] double CenterY);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020074)]
        void CreateSelection();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002007a)]
        void SetSizeEx([In] double CenterX, [In] double CenterY, [In, Optional, DefaultParameterValue(0.0)] double Width, [In, Optional, DefaultParameterValue(0.0)] double Height);
        /// <summary>
        /// Returns a ShapeRange wrapper, as BreakApartEx below does; neither takes arguments.
        /// </summary>
        [DispId(0x6002007c), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ShapeRange UngroupEx();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002007e)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ShapeRange BreakApartEx();
        [DispId(0x60020085)]
        Curve DisplayCurve { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020085)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Type and the target Shape are required; TextAlignOrigin defaults to
        /// cdrTextAlignBoundingBox.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002008a)]
        void AlignToShape([In] cdrAlignType Type, [In, MarshalAs(UnmanagedType.Interface)] Shape Shape, [In, Optional, DefaultParameterValue(cdrTextAlignOrigin.cdrTextAlignBoundingBox)] cdrTextAlignOrigin TextAlignOrigin);
        [DispId(0x60020091)]
        Symbol Symbol { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020091)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Name is sent as a BSTR, and the call returns a Shape interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020092)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape ConvertToSymbol([In, MarshalAs(UnmanagedType.BStr)] string Name);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020096)]
        void MoveToLayer([In, MarshalAs(UnmanagedType.Interface)] Layer Layer);
        /// <summary>
        /// Returns a bool. Condition defaults to cdrCompareEquals, so a two-argument call uses that
        /// condition.
        /// </summary>
        [DispId(0x6002009b), MethodImpl(MethodImplOptions.InternalCall)]
        bool CompareTo([In, MarshalAs(UnmanagedType.Interface)] Shape Shape, [In] cdrCompareType CompareType, [In, Optional, DefaultParameterValue(cdrCompareCondition.cdrCompareEquals)] cdrCompareCondition Condition);
        /// <summary>
        /// Radius is required; CombineSmoothSegments defaults to true.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200ab)]
        void Fillet([In] double Radius, [In, Optional, DefaultParameterValue(true)] bool CombineSmoothSegments);
        [DispId(0x600200ae)]
        cdrFillMode FillMode
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200ae)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200ae)]
            [param: In]
            set;
        }
        /// <summary>
        /// LeftX, RightX, TopY, BottomY, CenterX and CenterY are separate read-write doubles, each
        /// with its own DispId.
        /// </summary>
        [DispId(0x600200b0)]
        double LeftX
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b0)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b0)]
            [param: In]
            set;
        }
        [DispId(0x600200b1)]
        double RightX
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b1)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b1)]
            [param: In]
            set;
        }
        [DispId(0x600200b2)]
        double TopY
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b2)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b2)]
            [param: In]
            set;
        }
        [DispId(0x600200b3)]
        double BottomY
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b3)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200b3)]
            [param: In]
            set;
        }
        /// <summary>
        /// All three arguments are required, unlike the optional sizes of SetSize and SetSizeEx.
        /// </summary>
        [DispId(0x600200bf), MethodImpl(MethodImplOptions.InternalCall)]
        void SetPositionEx([In] cdrReferencePoint ReferencePoint, [In] double x, [In] double y);
        [DispId(0x600200c0)]
        double CenterX
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200c0)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200c0)]
            [param: In]
            set;
        }
        [DispId(0x600200c2)]
        double CenterY
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200c2)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200c2)]
            [param: In]
            set;
        }
        /// <summary>
        /// ZOrder has only a getter, so it can be read to check the result of the Order methods
        /// above but not assigned.
        /// </summary>
        [DispId(0x600200c8)]
        int ZOrder { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600200c8)] get; }
        /// <summary>
        /// Returns a bool. Source is passed as an interface pointer and Properties as a
        /// cdrCopyProperties value; both are required.
        /// </summary>
        [DispId(0x600200ca), MethodImpl(MethodImplOptions.InternalCall)]
        bool CopyPropertiesFrom([In, MarshalAs(UnmanagedType.Interface)] Shape Source, [In] cdrCopyProperties Properties);
    }
}
