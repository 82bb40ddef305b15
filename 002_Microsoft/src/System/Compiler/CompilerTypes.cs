/*
 * Declares flag enums, a two-field struct and two COM interfaces, none with behavior. Several
 * enums mix single-bit flags with masks that select a small numeric field inside the value, so
 * those parts are tested by masking and comparing rather than by single-bit checks.
 */
namespace System.Compiler
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    public enum Anonymity
    {
        Unknown = 0,
        None = 1,
        Structural = 2,
        Full = 3
    }

    /// <summary>
    /// Bits 4 to 7 hold one compatibility value rather than separate flags, so mask with
    /// CompatibilityMask (0xf0) and compare: 0x30 &amp; 0xf0 = 0x30 is NonSideBySideMachine, yet it
    /// also contains the 0x10 bit. NowPlatform (6) is Library | Platform.
    /// </summary>
    [Flags]
    public enum AssemblyFlags
    {
        None = 0,
        PublicKey = 1,
        Library = 2,
        Platform = 4,
        NowPlatform = 6,
        SideBySideCompatible = 0,
        NonSideBySideCompatible = 0x10,
        NonSideBySideProcess = 0x20,
        NonSideBySideMachine = 0x30,
        CompatibilityMask = 0xf0,
        Retargetable = 0x100,
        DisableJITcompileOptimizer = 0x4000,
        EnableJITcompileTracking = 0x8000
    }

    public enum AssemblyHashAlgorithm
    {
        None = 0,
        MD5 = 0x8003,
        SHA1 = 0x8004
    }

    public struct COR_FIELD_OFFSET
    {
        public uint ridOfField;
        public uint ulOffset;
    }

    /// <summary>
    /// The low three bits, selected by ArgumentConvention (7), hold one convention number from 0 to
    /// 5, and Generic, HasThis and ExplicitThis are bits above them. Example: 0x22 &amp; 7 = 2,
    /// StandardCall with HasThis.
    /// </summary>
    [Flags]
    public enum CallingConventionFlags
    {
        Default = 0,
        C = 1,
        StandardCall = 2,
        ThisCall = 3,
        FastCall = 4,
        VarArg = 5,
        ArgumentConvention = 7,
        Generic = 0x10,
        HasThis = 0x20,
        ExplicitThis = 0x40
    }

    public enum CciMemberKind
    {
        Unknown = 0,
        Regular = 1,
        Auxiliary = 2,
        FrameGuardGetter = 3
    }

    public enum ComprehensionBindingMode
    {
        In = 0,
        Gets = 1
    }

    public enum ComprehensionMode
    {
        Reduction = 0,
        Comprehension = 1
    }

    [Flags]
    public enum EventFlags
    {
        None = 0,
        SpecialName = 0x200,
        ReservedMask = 0x400,
        RTSpecialName = 0x400,
        Extend = 0x1000000
    }

    /// <summary>
    /// FieldAccessMask (7) selects an access number from 0 to 6: for Public | Static (0x16), 0x16
    /// &amp; 7 = 6 gives Public. ReservedMask 0x9500 equals HasDefault | HasFieldMarshal |
    /// RTSpecialName | HasFieldRVA.
    /// </summary>
    [Flags]
    public enum FieldFlags
    {
        None = 0,
        FieldAccessMask = 7,
        CompilerControlled = 0,
        Private = 1,
        FamANDAssem = 2,
        Assembly = 3,
        Family = 4,
        FamORAssem = 5,
        Public = 6,
        Static = 0x10,
        InitOnly = 0x20,
        Literal = 0x40,
        NotSerialized = 0x80,
        SpecialName = 0x200,
        PinvokeImpl = 0x2000,
        ReservedMask = 0x9500,
        RTSpecialName = 0x400,
        HasFieldMarshal = 0x1000,
        HasDefault = 0x8000,
        HasFieldRVA = 0x100
    }

    [Flags]
    public enum FileFlags
    {
        ContainsMetaData = 0,
        ContainsNoMetaData = 1
    }

    /// <summary>
    /// Methods of a ComImport interface map to vtable slots in declaration order, so members must
    /// not be reordered or removed.
    /// </summary>
    [ComImport]
    [Guid("7C23FF90-33AF-11D3-95DA-00A024A85B51")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IApplicationContext
    {
        void SetContextNameObject(IAssemblyName pName);
        void GetContextNameObject(out IAssemblyName ppName);
        void Set([MarshalAs(UnmanagedType.LPWStr)] string szName, int pvValue, uint cbValue, uint dwFlags);
        void Get([MarshalAs(UnmanagedType.LPWStr)] string szName, out int pvValue, ref uint pcbValue, uint dwFlags);
        void GetDynamicDirectory(out int wzDynamicDir, ref uint pdwSize);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("21B8916C-F28E-11D2-A473-00C04F8EF448")]
    internal interface IAssemblyEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of turning a failure into an
        /// exception, so callers must check the value.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetNextAssembly(out IApplicationContext ppAppCtx, out IAssemblyName ppName, uint dwFlags);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Clone(out IAssemblyEnum ppEnum);
    }
}
