/*
 * Reads driver and device identification through a kernel-streaming property set interface. The
 * constructor checks that the device-info request is supported. Each getter then asks the driver
 * again and fills one of two private structs laid out like the driver's reply. The colour-enhance
 * value comes from a second property set and reports failure as -2 instead of throwing.
 */
using ImageSource.COM;
using System;
using System.Runtime.InteropServices;

namespace ImageSource
{
    internal class TISDriverInfoPropertySet
    {
        /// <summary>
        /// Identifies the custom property set. Requests within it are the RequestID values cast to
        /// int.
        /// </summary>
        private static Guid TISDriverInfoPropertySetID = new Guid(0x8e33f1f8, 0xb53b, 0x4a30, 0xb9, 0xb6, 0xaf, 0xbb, 0xcb, 0xd1, 0x82, 0xb4);
        private static Guid PROPSETID_COLOR_ENHANCE = Guid.Parse("{8CBCF1C6-53C3-4d79-8EDB-C0646575DAC8}");

        private IKSPropertySet _ksps;

        public TISDriverInfoPropertySet(IKSPropertySet ksps)
        {
            // Only the DeviceInfo request is checked here. DriverVersion uses the DriverInfo
            // request, which this check does not test.
            if (!KsPropertySet.IsPropertySetSupported(ksps, TISDriverInfoPropertySetID, (int)RequestID.DeviceInfo))
            {
                throw new Exception("The specified interface does not support the DriverInfo custom property set.");
            }

            _ksps = ksps;
        }

        public DeviceClass DeviceClass
        {
            // Each read fetches the whole DeviceInfo block again, so reading several properties
            // makes one driver request each.
            get { return KsPropertySet.Get<DeviceInfo>(_ksps, TISDriverInfoPropertySetID, (int)RequestID.DeviceInfo).DeviceClass; }
        }

        public uint DeviceSubClass
        {
            get { return KsPropertySet.Get<DeviceInfo>(_ksps, TISDriverInfoPropertySetID, (int)RequestID.DeviceInfo).DeviceSubClass; }
        }

        public DeviceType DeviceType
        {
            get { return KsPropertySet.Get<DeviceInfo>(_ksps, TISDriverInfoPropertySetID, (int)RequestID.DeviceInfo).DeviceType; }
        }

        public string ModelName
        {
            get { return KsPropertySet.Get<DeviceInfo>(_ksps, TISDriverInfoPropertySetID, (int)RequestID.DeviceInfo).ModelName; }
        }

        public string VendorName
        {
            get { return KsPropertySet.Get<DeviceInfo>(_ksps, TISDriverInfoPropertySetID, (int)RequestID.DeviceInfo).VendorName; }
        }

        public Version DriverVersion
        {
            get { return KsPropertySet.Get<DriverInfo>(_ksps, TISDriverInfoPropertySetID, (int)RequestID.DriverInfo).DriverVersion; }
        }

        public int ColorEnhancePropValue
        {
            get
            {
                try
                {
                    // Any exception from this request is caught and turned into -2, so callers
                    // must treat -2 as "not available".
                    return KsPropertySet.Get<COLOR_ENHANCE_PROP_S>(_ksps, PROPSETID_COLOR_ENHANCE, 12).Value;
                }
                catch
                {
                    return -2;
                }
            }
        }

        public String DeviceAddInfo
        {
            get { return KsPropertySet.Get<DeviceInfo>(_ksps, TISDriverInfoPropertySetID, (int)RequestID.DeviceInfo).DeviceAddInfo; }
        }

        /// <summary>
        /// The numeric values 0 and 1 are sent to the driver as request ids, so the member order
        /// must not change.
        /// </summary>
        private enum RequestID
        {
            DriverInfo,
            DeviceInfo,
        }

        /// <summary>
        /// Field order and sizes must match the data the driver returns, because Get fills the
        /// struct directly from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 0)]
        private unsafe struct DriverInfo
        {
            private DriverClass _driverClass;
            private uint _driverSubClass;
            private ushort _driverVersionRevision;
            private ushort _driverVersionBuild;
            private ushort _driverVersionMinor;
            private ushort _driverVersionMajor;

            public DriverClass DriverClass
            {
                get { return _driverClass; }
            }

            public Version DriverVersion
            {
                // The version parts are stored revision first but passed major first. For example,
                // stored values 3, 2, 1, 5 give 5.1.2.3.
                get { return new Version(_driverVersionMajor, _driverVersionMinor, _driverVersionBuild, _driverVersionRevision); }
            }

            private fixed char DriverAddInfo[64];
        }

        [StructLayout(LayoutKind.Sequential, Pack = 0)]
        private unsafe struct DeviceInfo
        {
            private uint _vendorId;
            /// <summary>
            /// Each 128-byte buffer holds UTF-16 text of up to 64 characters, decoded up to the
            /// first null character.
            /// </summary>
            private fixed byte _vendorNameBuffer[128];
            private fixed byte _modelNameBuffer[128];
            private long _serialNumber;
            private DeviceClass _deviceClass;
            private uint _deviceSubClass;
            private DeviceType _deviceType;
            private ulong _deviceVersion;
            private fixed byte _deviceAddInfo[128];

            public DeviceClass DeviceClass
            {
                get { return _deviceClass; }
            }

            public uint DeviceSubClass
            {
                get { return _deviceSubClass; }
            }

            public DeviceType DeviceType
            {
                get { return _deviceType; }
            }

            public String ModelName
            {
                // fixed pins the buffer so its address stays valid while PtrToStringUni reads up
                // to the first null character.
                get { fixed (byte* p = _modelNameBuffer) return Marshal.PtrToStringUni((IntPtr)p); }
            }

            public String VendorName
            {
                get { fixed (byte* p = _vendorNameBuffer) return Marshal.PtrToStringUni((IntPtr)p); }
            }

            public String DeviceAddInfo
            {
                get { fixed (byte* p = _deviceAddInfo) return Marshal.PtrToStringUni((IntPtr)p); }
            }
        }
    }
}
