/*
 * Declares, with their fixed COM interface IDs, the interfaces through which Office and the add-in
 * call each other, so the runtime can map them onto Office's own. Each member carries an explicit
 * DispId and BSTR, IDispatch or SAFEARRAY marshalling, which must stay as declared for late-bound
 * and vtable calls to line up.
 */
using System;
using System.Runtime.InteropServices;

namespace LorraVel.AI
{
    /// <summary>
    /// Hand-defined Office COM interfaces: IDTExtensibility2 is the COM
    /// add-in contract, IRibbonExtensibility and IRibbonControl are what let
    /// a COM add-in hand the ribbon its custom UI XML.
    /// </summary>
    [ComImport, Guid("000C0396-0000-0000-C000-000000000046"),
     TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// Takes the ribbon ID that Office is loading and returns the UI XML for it, both crossing
        /// as BSTRs.
        /// </summary>
        [DispId(1)][return: MarshalAs(UnmanagedType.BStr)]
        String GetCustomUI([In, MarshalAs(UnmanagedType.BStr)] String RibbonID);
    }

    [ComImport, Guid("000C0395-0000-0000-C000-000000000046"),
     TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IRibbonControl
    {
        [DispId(1)] String Id { [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// Context is marshalled as IDispatch, so it arrives as a late-bound object.
        /// </summary>
        [DispId(2)] Object Context { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        [DispId(3)] String Tag { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"),
     TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Each lifecycle callback takes the custom array by ref as a SAFEARRAY of VARIANTs, and
        /// the declared order of these methods sets their vtable slots.
        /// </summary>
        [DispId(1)] void OnConnection([In, MarshalAs(UnmanagedType.IDispatch)] Object Application,
            [In] Int32 ConnectMode, [In, MarshalAs(UnmanagedType.IDispatch)] Object AddInInst,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(2)] void OnDisconnection([In] Int32 RemoveMode,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(3)] void OnAddInsUpdate([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(4)] void OnStartupComplete([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(5)] void OnBeginShutdown([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
    }
}
