/*
 * Declares the COM kernel-streaming property-set interface and wraps two uses of it.
 * IsPropertySetSupported checks that a property can be read. Get<T> then reads the property into a
 * struct by marshalling the returned bytes through unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;

namespace ImageSource.COM
{
    [Guid("31EFAC30-515C-11d0-A9AA-00AA0061BE93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IKSPropertySet
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the int return value instead of turning failures into
        /// exceptions, which is why the helpers compare results with 0.
        /// </summary>
        [PreserveSig]
        int Set([In] ref Guid guidPropSet, int dwPropID, IntPtr pInstanceData, int cbInstanceData, IntPtr pPropData, int cbPropData);

        [PreserveSig]
        int Get([In] ref Guid guidPropSet, int dwPropID, IntPtr pInstanceData, int cbInstanceData, IntPtr pPropData, int cbPropData, out int pcbReturned);

        [PreserveSig]
        int QuerySupported([In] ref Guid guidPropSet, int dwPropID, out int pTypeSupport);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct COLOR_ENHANCE_PROP_S
    {
        public int Value;
    }

    public static class KsPropertySet
    {
        private const int KSPROPERTY_SUPPORT_GET = 1;

        public static bool IsPropertySetSupported(IKSPropertySet ksps, Guid propertySet, int propertyID)
        {
            int support;
            // A null set or a failing QuerySupported gives false. Otherwise only the
            // KSPROPERTY_SUPPORT_GET bit of the mask is tested, so a property that can be set but
            // not read also gives false.
            return ksps != null && ksps.QuerySupported(ref propertySet, propertyID, out support) == 0 && (support & KSPROPERTY_SUPPORT_GET) != 0;
        }

        public static T Get<T>(IKSPropertySet ksps, Guid propertySet, int propertyID) where T : struct
        {
            // The buffer is sized from T's marshalled layout, e.g. 4 bytes for
            // COLOR_ENHANCE_PROP_S, and is freed in finally even when the call throws. Any
            // non-zero HRESULT, including success codes such as 1, becomes a COMException.
            int size = Marshal.SizeOf(typeof(T));
            IntPtr data = Marshal.AllocHGlobal(size);
            try
            {
                int returned;
                int hr = ksps.Get(ref propertySet, propertyID, IntPtr.Zero, 0, data, size, out returned);
                if (hr != 0)
                    throw new COMException("The property set request failed.", hr);
                return (T)Marshal.PtrToStructure(data, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }
    }
}
