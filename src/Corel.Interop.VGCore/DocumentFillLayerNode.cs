/*
 * Declares managed views of four COM dual interfaces from the VGCore type library: a document, a
 * fill, a layer and a curve node. .NET code reaches the native objects through these views with
 * the runtime's COM interop. None of the members has a body. The runtime forwards each call to the
 * native object, converting strings to BSTRs and interface references to COM pointers as the
 * MarshalAs attributes direct. The interfaces link to each other and to other VGCore types such as
 * Page, Shape, Fill and Node only through their signatures, and each member carries the dispatch
 * ID used for late-bound calls.
 */
namespace Corel.Interop.VGCore {
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// ComImport marks the interface as a description of an existing COM interface identified by
    /// the Guid, so calls go to the native object rather than to managed code. InterfaceIsDual
    /// means the object can be called through its vtable or through IDispatch. TypeIdentifier lets
    /// the runtime treat this declaration as the same type as any other declaration carrying the
    /// same Guid. DefaultMember names Name as the default member, matching its dispatch ID of 0.
    /// </summary>
    [ComImport()]
    [DefaultMember("Name")]
    [Guid("B0580024-9AA4-44FD-9547-4F91EB757AC4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier()]
    public interface IVGDocument {
        
        /// <summary>
        /// Dispatch ID 0 is the COM default-value ID, so a late-bound caller that reads or assigns
        /// the object itself without a member name reaches this property. Getter and setter share
        /// one ID, and IDispatch tells them apart by invoke kind. The BStr marshaling turns the
        /// .NET string into a COM BSTR on set and back into a managed string on get.
        /// </summary>
        [DispId(0)]
        string Name { [DispId(0)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        
        /// <summary>
        /// Options is optional and interface-typed, with no recorded default value, so a C# caller
        /// may leave it out; FileName is the only argument that must be given.
        /// </summary>
        [DispId(1610743811)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SaveAs([In] [MarshalAs(UnmanagedType.BStr)] string FileName, [In] [Optional()] [MarshalAs(UnmanagedType.Interface)] StructSaveAsOptions Options);
        
        [DispId(1610743812)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Save();
        
        /// <summary>
        /// Getter-only, so the page collection can be read through this declaration but not
        /// replaced.
        /// </summary>
        [DispId(1610743813)]
        Pages Pages {
            [DispId(1610743813)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Read-write enum property; the enum crosses the COM boundary as its underlying integer
        /// value, so no MarshalAs attribute is needed.
        /// </summary>
        [DispId(1610743814)]
        cdrReferencePoint ReferencePoint { [DispId(1610743814)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1610743814)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        /// <summary>
        /// ActivePage and ActiveLayer are getter-only, and each read is a separate call into the
        /// native object rather than a value held on the managed side.
        /// </summary>
        [DispId(1610743818)]
        Page ActivePage {
            [DispId(1610743818)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        [DispId(1610743819)]
        Layer ActiveLayer {
            [DispId(1610743819)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        [DispId(1610743822)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Close();
        
        [DispId(1610743827)]
        cdrUnit Unit { [DispId(1610743827)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1610743827)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        /// <summary>
        /// AddPages returns a single Page even though NumberOfPages may ask for several.
        /// </summary>
        [DispId(1610743833)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Page AddPages([In()] int NumberOfPages);
        
        /// <summary>
        /// InsertPages takes its count and page number as plain ints and BeforePage as a bool,
        /// which COM interop passes as a VARIANT_BOOL, so true is sent as -1 and false as 0.
        /// </summary>
        [DispId(1610743834)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Page InsertPages([In()] int NumberOfPages, [In()] bool BeforePage, [In()] int Page);
        
        /// <summary>
        /// Selection is a method returning a single Shape, while SelectionRange further down is a
        /// getter returning a ShapeRange.
        /// </summary>
        [DispId(1610743835)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape Selection();
        
        /// <summary>
        /// Read-write bool that, like other bools here, travels as a VARIANT_BOOL.
        /// </summary>
        [DispId(1610743839)]
        bool Dirty { [DispId(1610743839)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1610743839)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        /// <summary>
        /// CommandName is optional. No value passes from BeginCommandGroup to EndCommandGroup, so
        /// the two calls are linked only through the document they are made on.
        /// </summary>
        [DispId(1610743843)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void BeginCommandGroup([In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string CommandName);
        
        [DispId(1610743844)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void EndCommandGroup();
        
        /// <summary>
        /// FilePath and FileName are getter-only, while FullFileName below also has a setter.
        /// </summary>
        [DispId(1610743845)]
        string FilePath {
            [DispId(1610743845)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        
        [DispId(1610743846)]
        string FileName {
            [DispId(1610743846)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        
        [DispId(1610743847)]
        string FullFileName { [DispId(1610743847)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1610743847)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        
        [DispId(1610743852)]
        ShapeRange SelectionRange {
            [DispId(1610743852)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Differs from AddPages by also taking the page Width and Height as doubles.
        /// </summary>
        [DispId(1610743865)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Page AddPagesEx([In()] int NumberOfPages, [In()] double Width, [In()] double Height);
        
        /// <summary>
        /// Range defaults to cdrCurrentPage when omitted. Options and PaletteOptions are optional
        /// interfaces with no recorded default, and the ExportFilter comes back as a COM interface
        /// reference.
        /// </summary>
        [DispId(1610743872)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ExportFilter ExportEx([In()] [MarshalAs(UnmanagedType.BStr)] string FileName, [In()] cdrFilter Filter, [In()] [Optional()] [DefaultParameterValue(cdrExportRange.cdrCurrentPage)] cdrExportRange Range, [In()] [Optional()] [MarshalAs(UnmanagedType.Interface)] StructExportOptions Options, [In()] [Optional()] [MarshalAs(UnmanagedType.Interface)] StructPaletteOptions PaletteOptions);
        
        /// <summary>
        /// Only FileName and Filter are required. Omitted arguments take the recorded defaults, so
        /// a call with two arguments exports with ResolutionX and ResolutionY of 72, Width and
        /// Height of 0, an RGB image type, normal anti-aliasing, no compression and UseColorProfile
        /// true. Dithered, Transparent and MaintainLayers are false in that call.
        /// </summary>
        [DispId(1610743873)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ExportFilter ExportBitmap([In()] [MarshalAs(UnmanagedType.BStr)] string FileName, [In()] cdrFilter Filter, [In()] [Optional()] [DefaultParameterValue(cdrExportRange.cdrCurrentPage)] cdrExportRange Range, [In()] [Optional()] [DefaultParameterValue(cdrImageType.cdrRGBColorImage)] cdrImageType ImageType, [In()] [Optional()] [DefaultParameterValue(0)] int Width, [In()] [Optional()] [DefaultParameterValue(0)] int Height, [In()] [Optional()] [DefaultParameterValue(72)] int ResolutionX, [In()] [Optional()] [DefaultParameterValue(72)] int ResolutionY, [In()] [Optional()] [DefaultParameterValue(cdrAntiAliasingType.cdrNormalAntiAliasing)] cdrAntiAliasingType AntiAliasingType, [In()] [Optional()] [DefaultParameterValue(false)] bool Dithered, [In()] [Optional()] [DefaultParameterValue(false)] bool Transparent, [In()] [Optional()] [DefaultParameterValue(true)] bool UseColorProfile, [In()] [Optional()] [DefaultParameterValue(false)] bool MaintainLayers, [In()] [Optional()] [DefaultParameterValue(cdrCompressionType.cdrCompressionNone)] cdrCompressionType Compression, [In()] [Optional()] [MarshalAs(UnmanagedType.Interface)] StructPaletteOptions PaletteOptions, [In()] [Optional()] [MarshalAs(UnmanagedType.Interface)] Rect ExportArea);
        
        [DispId(1610743876)]
        Properties Properties {
            [DispId(1610743876)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        [DispId(1610743887)]
        PDFVBASettings PDFSettings {
            [DispId(1610743887)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Takes only a file name as a BSTR; unlike SaveAs and ExportEx, no options object is
        /// passed with the call.
        /// </summary>
        [DispId(1610743888)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void PublishToPDF([In()] [MarshalAs(UnmanagedType.BStr)] string FileName);
        
        /// <summary>
        /// MasterPage and ColorContext are getter-only interface references.
        /// </summary>
        [DispId(1610743908)]
        Page MasterPage {
            [DispId(1610743908)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        [DispId(1610743953)]
        ColorContext ColorContext {
            [DispId(1610743953)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    /// <summary>
    /// Carries the same interop attributes as IVGDocument but no DefaultMember, so no default
    /// property is declared for late-bound access to the bare object.
    /// </summary>
    [ComImport()]
    [Guid("B0580038-9AA4-44FD-9547-4F91EB757AC4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier()]
    public interface IVGFill {
        
        /// <summary>
        /// Getter-only: the fill kind can be read here but is not set directly, while the Apply
        /// methods below take the inputs for particular fill kinds.
        /// </summary>
        [DispId(1610743808)]
        cdrFillType Type { [DispId(1610743808)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        
        /// <summary>
        /// UniformColor and Fountain are read-write interface properties whose setters pass the
        /// assigned object as a COM interface pointer.
        /// </summary>
        [DispId(1610743809)]
        Color UniformColor { [DispId(1610743809)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1610743809)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.Interface)] set; }
        
        [DispId(1610743811)]
        FountainFill Fountain { [DispId(1610743811)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(1610743811)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.Interface)] set; }
        
        [DispId(1610743819)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ApplyNoFill();
        
        /// <summary>
        /// ApplyNoFill takes no arguments, while ApplyUniformFill requires the Color to apply.
        /// </summary>
        [DispId(1610743820)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ApplyUniformFill([In()] [MarshalAs(UnmanagedType.Interface)] Color Color);
        
        /// <summary>
        /// StartColor and EndColor are optional with no recorded default. The other parameters use
        /// C# default values, which callers see the same way as the DefaultParameterValue form used
        /// elsewhere. A call with no arguments therefore asks for a linear fountain at angle 0 with
        /// 0 steps, edge pad 0, midpoint 50, direct blend and center offsets of 0.
        /// </summary>
        [DispId(1610743821)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FountainFill ApplyFountainFill([In()] [Optional()] [MarshalAs(UnmanagedType.Interface)] Color StartColor, [In()] [Optional()] [MarshalAs(UnmanagedType.Interface)] Color EndColor, [In()] cdrFountainFillType Type = cdrFountainFillType.cdrLinearFountainFill, [In()] double Angle = 0, [In()] int Steps = 0, [In()] int EdgePad = 0, [In()] int MidPoint = 50, [In()] cdrFountainFillBlendType BlendType = cdrFountainFillBlendType.cdrDirectFountainFillBlend, [In()] double CenterOffsetX = 0, [In()] double CenterOffsetY = 0);
        
        /// <summary>
        /// The source is typed as Fill, not IVGFill, and is passed as a COM interface pointer.
        /// </summary>
        [DispId(1610743826)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CopyAssign([In()] [MarshalAs(UnmanagedType.Interface)] Fill SourceFill);
    }
    
    /// <summary>
    /// Uses the same interop attribute set. Its creation methods return the new object as a Shape,
    /// except PasteEx, which returns a ShapeRange.
    /// </summary>
    [ComImport()]
    [Guid("B0580040-9AA4-44FD-9547-4F91EB757AC4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier()]
    public interface IVGLayer {
        
        /// <summary>
        /// Unlike IVGDocument.Name, this property has a nonzero dispatch ID and is not declared as
        /// a default member, so it is not the layer's default value for late-bound callers.
        /// </summary>
        [DispId(1610743810)]
        string Name { [DispId(1610743810)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1610743810)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        
        [DispId(1610743812)]
        Shapes Shapes {
            [DispId(1610743812)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Takes the four edge coordinates plus integer corner values that default to 0, whereas
        /// CreateRectangle2 takes a position, a size and double radii.
        /// </summary>
        [DispId(1610743830)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape CreateRectangle([In()] double Left, [In()] double Top, [In()] double Right, [In()] double Bottom, [In()] int CornerUL = 0, [In()] int CornerUR = 0, [In()] int CornerLR = 0, [In()] int CornerLL = 0);
        
        /// <summary>
        /// Only Left, Bottom and Text are required. LanguageID and CharSet default to
        /// cdrLanguageNone and cdrCharSetMixed, and Font is optional with no default. Size defaults
        /// to 0, Bold and Italic to cdrUndefined, and Underline and Alignment to their mixed
        /// values.
        /// </summary>
        [DispId(1610743835)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape CreateArtisticText([In()] double Left, [In()] double Bottom, [In()] [MarshalAs(UnmanagedType.BStr)] string Text, [In()] [Optional()] [DefaultParameterValue(cdrTextLanguage.cdrLanguageNone)] cdrTextLanguage LanguageID, [In()] [Optional()] [DefaultParameterValue(cdrTextCharSet.cdrCharSetMixed)] cdrTextCharSet CharSet, [In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string Font, [In()] float Size = 0, [In()] cdrTriState Bold = cdrTriState.cdrUndefined, [In()] cdrTriState Italic = cdrTriState.cdrUndefined, [In()] cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, [In()] cdrAlignment Alignment = cdrAlignment.cdrMixedAlignment);
        
        [DispId(1610743840)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape CreateCurve([In()] [MarshalAs(UnmanagedType.Interface)] Curve Source);
        
        /// <summary>
        /// Only CenterX, CenterY and Radius1 are required. A call with those three alone gives
        /// Radius2 0, StartAngle and EndAngle both 90, and Pie false.
        /// </summary>
        [DispId(1610743844)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape CreateEllipse2([In()] double CenterX, [In()] double CenterY, [In()] double Radius1, [In()] double Radius2 = 0, [In()] double StartAngle = 90, [In()] double EndAngle = 90, [In()] bool Pie = false);
        
        /// <summary>
        /// The four radii default to 0 when omitted, so a call with x, y, Width and Height alone
        /// passes zero for every corner.
        /// </summary>
        [DispId(1610743847)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Shape CreateRectangle2([In()] double x, [In()] double y, [In()] double Width, [In()] double Height, [In()] double RadiusUL = 0, [In()] double RadiusUR = 0, [In()] double RadiusLR = 0, [In()] double RadiusLL = 0);
        
        /// <summary>
        /// Options is optional, so PasteEx can be called with no arguments.
        /// </summary>
        [DispId(1610743881)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ShapeRange PasteEx([In()] [Optional()] [MarshalAs(UnmanagedType.Interface)] StructPasteOptions Options);
    }
    
    /// <summary>
    /// Exposes a node's position and type, plus operations that connect, split, delete, measure or
    /// round at the node.
    /// </summary>
    [ComImport()]
    [Guid("B0580042-9AA4-44FD-9547-4F91EB757AC4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier()]
    public interface IVGNode {
        
        /// <summary>
        /// PositionX and PositionY are separate read-write doubles, so moving a node on both axes
        /// takes two calls into the native object.
        /// </summary>
        [DispId(1610743810)]
        double PositionX { [DispId(1610743810)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1610743810)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        [DispId(1610743812)]
        double PositionY { [DispId(1610743812)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1610743812)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        /// <summary>
        /// Read-write node type passed as its underlying enum value, next to the getter-only
        /// IsEnding.
        /// </summary>
        [DispId(1610743814)]
        cdrNodeType Type { [DispId(1610743814)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1610743814)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        
        [DispId(1610743820)]
        bool IsEnding { [DispId(1610743820)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        
        /// <summary>
        /// ConnectWith and GetDistanceFrom take the other node as a Node interface reference;
        /// GetDistanceFrom returns its result as a double.
        /// </summary>
        [DispId(1610743822)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ConnectWith([In()] [MarshalAs(UnmanagedType.Interface)] Node Target);
        
        [DispId(1610743823)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void BreakApart();
        
        [DispId(1610743824)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Delete();
        
        [DispId(1610743830)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        double GetDistanceFrom([In()] [MarshalAs(UnmanagedType.Interface)] Node Node);
        
        [DispId(1610743831)]
        Segment Segment {
            [DispId(1610743831)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// The bool result comes back from a VARIANT_BOOL. CombineSmoothSegments defaults to true,
        /// so a caller that passes only Radius gets that setting.
        /// </summary>
        [DispId(1610743834)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool Fillet([In()] double Radius, [In()] bool CombineSmoothSegments = true);
    }
}
