// Stand-in for the cameras behind TIS.Imaging: four simulated cameras with their settings, frame pattern and driver-info property sets.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;

namespace TIS.Imaging
{
    public static class SimulatedCameras
    {
        internal static readonly List<ICImagingControl> Controls = new List<ICImagingControl>();

        public static void Unplug(string name)
        {
            var camera = SimulatedCamera.Find(name);
            camera.Plugged = false;
            foreach (var control in Snapshot())
            {
                control.Lose(camera);
            }
            foreach (var control in Snapshot())
            {
                control.OnDeviceListChanged();
            }
        }

        public static void Plug(string name)
        {
            SimulatedCamera.Find(name).Plugged = true;
            foreach (var control in Snapshot())
            {
                control.OnDeviceListChanged();
            }
        }

        public static void SetSilent(string name, bool silent)
        {
            SimulatedCamera.Find(name).Silent = silent;
        }

        public static void SetDriverInfo(string name, bool answers)
        {
            SimulatedCamera.Find(name).DriverInfo = answers;
        }

        private static ICImagingControl[] Snapshot()
        {
            lock (Controls)
            {
                return Controls.ToArray();
            }
        }
    }

    internal sealed class SimulatedCamera
    {
        internal enum SensorKind
        {
            Colour,
            Mono,
            Bayer,
            Polarization
        }

        private static readonly Guid DriverInfoSet = new Guid("8e33f1f8-b53b-4a30-b9b6-afbbcbd182b4");
        private static readonly Guid ColorEnhanceSet = new Guid("8CBCF1C6-53C3-4d79-8EDB-C0646575DAC8");
        private static readonly Guid ColorMatrixItem = new Guid("7F7E24E3-7162-42EF-BF5D-99A359CB32F2");
        private static readonly double[] ColorMatrix = { 1.5, -0.3, -0.2, -0.25, 1.4, -0.15, -0.1, -0.5, 1.6 };

        internal static readonly SimulatedCamera[] All =
        {
            new SimulatedCamera("Mono Camera X250", "10000001", SensorKind.Mono, "IMX250", 32000)
            {
                Factor = 2,
                Items = new VCDPropertyItems(Exposure(true), Gain(), Trigger(true),
                    new VCDPropertyItem("Highlight Reduction", VCDGUIDs.VCDID_HighlightReduction, Value(new VCDSwitchProperty(false))),
                    new VCDPropertyItem("Multi Frame Output Mode", VCDGUIDs.VCDID_MultiFrameOutputMode, Value(new VCDSwitchProperty(false)),
                        new VCDPropertyElement("Buffer Count", VCDGUIDs.VCDElement_MultiFrameOutputBufferCount, new VCDRangeProperty(2, 4, 4))))
            },
            new SimulatedCamera("Colour Camera X264", "10000002", SensorKind.Bayer, "IMX264", 32001)
            {
                Items = new VCDPropertyItems(Exposure(false), Gain(),
                    new VCDPropertyItem("White Balance", VCDGUIDs.VCDID_WhiteBalance,
                        new VCDPropertyElement("Auto", VCDGUIDs.VCDElement_Auto, new VCDSwitchProperty(true)),
                        new VCDPropertyElement("Red", VCDGUIDs.VCDElement_WhiteBalanceRed, new VCDRangeProperty(0, 255, 64)),
                        new VCDPropertyElement("Blue", VCDGUIDs.VCDElement_WhiteBalanceBlue, new VCDRangeProperty(0, 255, 64))),
                    Trigger(false),
                    new VCDPropertyItem("Colour Matrix", ColorMatrixItem, new[] { Value(new VCDSwitchProperty(true)) }.Concat(
                        ColorMatrix.Select((v, i) => new VCDPropertyElement("Matrix " + i, new Guid("57480AA" + i + "-2883-4C7D-A066-357D07C4527D"),
                            new VCDAbsoluteValueProperty(-4, 4, v)))).ToArray()))
            },
            new SimulatedCamera("DMK 37UX250-P", "10000003", SensorKind.Polarization, "IMX250MZR", 37889)
            {
                Items = new VCDPropertyItems(Exposure(false), Gain(), Trigger(false))
            },
            new SimulatedCamera("Video Converter", null, SensorKind.Colour, "", 0)
            {
                Subtypes = new[] { MediaSubtypes.UYVY, MediaSubtypes.RGB32 },
                Norms = new[] { ("PAL", new Size(720, 576)), ("NTSC", new Size(720, 480)) },
                Channels = new[] { "Composite", "S-Video" }
            }
        };

        private SimulatedCamera(string name, string serial, SensorKind sensor, string sensorName, uint subClass)
        {
            Name = name;
            Serial = serial;
            Sensor = sensor;
            SensorName = sensorName;
            SubClass = subClass;
        }

        internal string Name { get; }
        internal string Serial { get; }
        internal SensorKind Sensor { get; }
        internal string SensorName { get; }
        internal uint SubClass { get; }
        internal string[] Subtypes { get; private set; } = { MediaSubtypes.Y800, MediaSubtypes.Y16 };
        internal int Factor { get; private set; } = 1;
        internal (string Name, Size Size)[] Norms { get; private set; } = { };
        internal string[] Channels { get; private set; } = { };
        internal VCDPropertyItems Items { get; private set; } = new VCDPropertyItems();
        internal volatile bool Plugged = true;
        internal volatile bool Silent;
        internal volatile bool DriverInfo = true;

        internal bool TriggerOn => (Items.FindInterface(VCDGUIDs.VCDID_TriggerMode, VCDGUIDs.VCDElement_Value, VCDGUIDs.VCDInterface_Switch) as VCDSwitchProperty)?.Switch == true;
        internal VCDButtonProperty TriggerButton => Items.FindInterface(VCDGUIDs.VCDID_TriggerMode, VCDGUIDs.VCDElement_SoftwareTrigger, VCDGUIDs.VCDInterface_Button) as VCDButtonProperty;

        internal int BurstLength
        {
            get
            {
                var on = Items.FindInterface(VCDGUIDs.VCDID_MultiFrameOutputMode, VCDGUIDs.VCDElement_Value, VCDGUIDs.VCDInterface_Switch) as VCDSwitchProperty;
                var count = Items.FindInterface(VCDGUIDs.VCDID_MultiFrameOutputMode, VCDGUIDs.VCDElement_MultiFrameOutputBufferCount, VCDGUIDs.VCDInterface_Range) as VCDRangeProperty;
                return on?.Switch == true ? count.Value : 1;
            }
        }

        internal static SimulatedCamera Find(string name)
        {
            return All.FirstOrDefault(c => c.Name == name) ?? throw new ArgumentException("No simulated camera named " + name);
        }

        internal VideoFormatDesc[] Descs(string norm)
        {
            var size = Norms.Length > 0 ? Norms.First(n => n.Name == norm).Size : new Size(2448, 2048);
            var descs = Subtypes.Select(s => new VideoFormatDesc(s, 1, 1, size));
            if (Factor > 1)
            {
                var reduced = new Size(size.Width / Factor, size.Height / Factor);
                descs = descs.Concat(Subtypes.Select(s => new VideoFormatDesc(s, Factor, 1, reduced)))
                    .Concat(Subtypes.Select(s => new VideoFormatDesc(s, 1, Factor, reduced)));
            }
            return descs.ToArray();
        }

        // Pixel value v = (x + y + n) mod 256 shifted right by the burst index k; the converter's RGB32 is coloured.
        internal void Fill(IntPtr data, FrameType type, long n, int k)
        {
            int bpp = MediaSubtypes.BitsPerPixel(type.Subtype) / 8;
            int stride = type.Width * bpp;
            bool rgb32 = type.Subtype == MediaSubtypes.RGB32;
            bool colour = rgb32 && Sensor == SensorKind.Colour;
            var row = new byte[(type.Width + 256) * bpp];
            for (int i = 0; i < row.Length && !colour; i++)
            {
                row[i] = (byte)(rgb32 && i % 4 == 3 ? 255 : ((i / bpp) & 255) >> k);
            }
            for (int y = 0; y < type.Height; y++)
            {
                for (int x = 0; x < type.Width && colour; x++)
                {
                    row[4 * x] = (byte)(x + y + n);
                    row[4 * x + 1] = (byte)(y + n);
                    row[4 * x + 2] = (byte)(x + n);
                    row[4 * x + 3] = 255;
                }
                Marshal.Copy(row, colour ? 0 : (int)((y + n) & 255) * bpp, data + y * stride, stride);
            }
        }

        internal byte[] DriverProperty(Guid set, int id)
        {
            if (!DriverInfo)
            {
                return null;
            }
            if (set == DriverInfoSet && id == 1)
            {
                var bytes = new byte[424];
                Encoding.Unicode.GetBytes("Simulated").CopyTo(bytes, 4);
                Encoding.Unicode.GetBytes(Name).CopyTo(bytes, 132);
                BitConverter.GetBytes(Serial == null ? 0 : long.Parse(Serial)).CopyTo(bytes, 264);
                BitConverter.GetBytes(Norms.Length > 0 ? 3 : 2).CopyTo(bytes, 272);
                BitConverter.GetBytes(SubClass).CopyTo(bytes, 276);
                BitConverter.GetBytes(Sensor == SensorKind.Bayer ? 2 : Sensor == SensorKind.Colour ? 0 : 1).CopyTo(bytes, 280);
                return bytes;
            }
            if (set == DriverInfoSet && id == 0)
            {
                var bytes = new byte[144];
                BitConverter.GetBytes(1).CopyTo(bytes, 0);
                BitConverter.GetBytes((ushort)4).CopyTo(bytes, 8);
                BitConverter.GetBytes((ushort)3).CopyTo(bytes, 10);
                BitConverter.GetBytes((ushort)2).CopyTo(bytes, 12);
                BitConverter.GetBytes((ushort)1).CopyTo(bytes, 14);
                return bytes;
            }
            if (set == ColorEnhanceSet && id == 12 && Sensor == SensorKind.Bayer)
            {
                return BitConverter.GetBytes(0);
            }
            return null;
        }

        private static VCDPropertyElement Value(VCDPropertyInterface itf)
        {
            return new VCDPropertyElement("Value", VCDGUIDs.VCDElement_Value, itf);
        }

        private static VCDPropertyItem Exposure(bool autoReference)
        {
            var elements = new List<VCDPropertyElement>
            {
                Value(new VCDAbsoluteValueProperty(0.0001, 4, 0.01)),
                new VCDPropertyElement("Auto", VCDGUIDs.VCDElement_Auto, new VCDSwitchProperty(true))
            };
            if (autoReference)
            {
                elements.Add(new VCDPropertyElement("Auto Reference", VCDGUIDs.VCDElement_AutoReference, new VCDRangeProperty(0, 255, 128)));
            }
            return new VCDPropertyItem("Exposure", VCDGUIDs.VCDID_Exposure, elements.ToArray());
        }

        private static VCDPropertyItem Gain()
        {
            return new VCDPropertyItem("Gain", VCDGUIDs.VCDID_Gain, Value(new VCDAbsoluteValueProperty(0, 48, 0)),
                new VCDPropertyElement("Auto", VCDGUIDs.VCDElement_Auto, new VCDSwitchProperty(false)));
        }

        private static VCDPropertyItem Trigger(bool polarity)
        {
            var elements = new List<VCDPropertyElement>
            {
                Value(new VCDSwitchProperty(false)),
                new VCDPropertyElement("Software Trigger", VCDGUIDs.VCDElement_SoftwareTrigger, new VCDButtonProperty())
            };
            if (polarity)
            {
                elements.Add(new VCDPropertyElement("Polarity", VCDGUIDs.VCDElement_TriggerPolarity, new VCDMapStringsProperty("Rising Edge", "Falling Edge")));
            }
            return new VCDPropertyItem("Trigger Mode", VCDGUIDs.VCDID_TriggerMode, elements.ToArray());
        }
    }

    /// <summary>
    /// Stands in for a driver interface through .NET remoting, answering calls from the simulated
    /// camera's DriverProperty bytes instead of a driver. QuerySupported and Get are answered from
    /// those bytes. Get copies no more than the caller's buffer size in args[5] and reports the
    /// copied count in args[6]. Set stores nothing and always returns the not-found code.
    /// </summary>
    internal sealed class DriverInfoProxy : RealProxy
    {
        private const int NotFound = unchecked((int)0x80070490);
        private readonly SimulatedCamera _camera;

        internal DriverInfoProxy(Type type, SimulatedCamera camera)
            : base(type)
        {
            _camera = camera;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var args = call.Args;
            var bytes = call.MethodName == "Set" ? null : _camera.DriverProperty((Guid)args[0], (int)args[1]);
            if (call.MethodName == "QuerySupported")
            {
                args[2] = bytes == null ? 0 : 1;
            }
            else if (call.MethodName == "Get")
            {
                args[6] = bytes == null ? 0 : Math.Min(bytes.Length, (int)args[5]);
                if (bytes != null)
                {
                    Marshal.Copy(bytes, 0, (IntPtr)args[4], (int)args[6]);
                }
            }
            return new ReturnMessage(bytes == null ? NotFound : 0, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
