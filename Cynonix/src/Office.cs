/*
 * Declares the COM interfaces that connect Office and the add-in. The host reaches the add-in for
 * connection events through IDTExtensibility2, for ribbon XML through IRibbonExtensibility and for
 * the task-pane factory through ICustomTaskPaneConsumer; ICynonix is what the add-in offers
 * outside callers and the ribbon. Each interface is dual with fixed DispIds, so late-bound callers
 * find the members by number and early-bound ones by layout. Changing a GUID, a DispId or the
 * order of members breaks the match with what callers expect.
 */
using System;
using System.Runtime.InteropServices;

namespace Cynonix
{
    // Office's own COM interfaces, declared as Office declares them (GUIDs and DispIds),
    // since no registry serves the interop assemblies.
    [ComImport, Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// The marshalling attributes make application and addInInst arrive as IDispatch and custom
        /// as a SafeArray of VARIANT passed by reference, so the signature lines up with the host's
        /// calls.
        /// </summary>
        [DispId(1)] void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object application, int connectMode, [MarshalAs(UnmanagedType.IDispatch)] object addInInst, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(2)] void OnDisconnection(int removeMode, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(3)] void OnAddInsUpdate([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(4)] void OnStartupComplete([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(5)] void OnBeginShutdown([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
    }

    [ComImport, Guid("000C0396-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// Called with the host's ribbon id; the string returned is the ribbon XML the host builds
        /// its buttons and callbacks from.
        /// </summary>
        [DispId(1)] string GetCustomUI(string ribbonId);
    }

    [ComImport, Guid("000C033E-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICustomTaskPaneConsumer
    {
        /// <summary>
        /// The factory comes as a plain IDispatch object, so it can only be used late-bound.
        /// </summary>
        [DispId(1)] void CTPFactoryAvailable([MarshalAs(UnmanagedType.IDispatch)] object factory);
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4
    }

    // The add-in's own default interface: what callers outside reach, and the ribbon callbacks.
    [ComVisible(true), Guid("8F3C6A41-2B7E-4D95-9C18-6E0A4B7D2F13"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICynonix
    {
        [DispId(1)] string Version();
        [DispId(2)] string Check();
        [DispId(3)] string CheckQuiet(string key);
        [DispId(4)] string Result();
        [DispId(5)] string ShowPane();
        [DispId(6)] string PaneEval(string js);
        [DispId(7)] string PaneLast();
        /// <summary>
        /// Office finds ribbon callbacks by name through IDispatch, so renaming GetImage or an On*
        /// member needs the matching getImage or onAction attribute in the ribbon XML changed too.
        /// </summary>
        [DispId(8)] object GetImage(object control);
        [DispId(9)] void OnCheck(object control);
        [DispId(10)] void OnPane(object control);
        [DispId(11)] void OnCtx(object control);
    }
}
