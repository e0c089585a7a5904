/*
 * Declares the delegate types for two COM events that the capture manager raises: one for a device
 * being added and one for a device being removed, which also gets its index.
 */
namespace LCCoreLib
{
    /// <summary>
    /// TypeIdentifier gives each delegate a scope GUID and name, so the runtime treats it as
    /// equivalent to the same COM type defined in other assemblies.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("b45597f8-c854-495f-8892-2a9f95a7a5ef", "LCCoreLib._ILCCaptureManagerEvents_OnAddDeviceEventHandler")]
    public delegate void _ILCCaptureManagerEvents_OnAddDeviceEventHandler([System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pDevice);

    [System.Runtime.InteropServices.TypeIdentifier("b45597f8-c854-495f-8892-2a9f95a7a5ef", "LCCoreLib._ILCCaptureManagerEvents_OnDelDeviceEventHandler")]
	public delegate void _ILCCaptureManagerEvents_OnDelDeviceEventHandler([System.Runtime.InteropServices.InAttribute()] int DeviceIndex, [System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pDevice);
}
