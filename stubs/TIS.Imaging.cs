// Stand-in for TIS.Imaging, the camera SDK: imaging control, devices, formats, sinks and frame filters over the simulated cameras.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace TIS.Imaging
{
    public enum PathPositions
    {
        None
    }

    public enum EventExecutionMode
    {
    }

    /// <summary>
    /// The SDK's ICImagingControl is a Windows Forms control that can display live video. This stub
    /// is a plain class that shows nothing. Each instance adds itself to SimulatedCameras.Controls
    /// so that plugging and unplugging simulated cameras can reach it, and Dispose removes it.
    /// </summary>
    public class ICImagingControl : IDisposable
    {
        private static readonly float[] _rates = { 7.5f, 15, 30, 60 };

        private SimulatedCamera _camera;
        private bool _lost;
        private VideoFormat _format;
        private float _frameRate;
        private string _videoNorm;
        private string _inputChannel;
        private Thread _thread;
        private ManualResetEvent _stop;

        public ICImagingControl()
        {
            lock (SimulatedCameras.Controls)
            {
                SimulatedCameras.Controls.Add(this);
            }
        }

        public class DeviceLostEventArgs : EventArgs
        {
        }

        public event EventHandler<DeviceLostEventArgs> DeviceLost;
        public event EventHandler DeviceListChanged;

        public PathPositions OverlayBitmapPosition { get; set; }
        public bool LiveDisplay { get; set; }
        public EventExecutionMode ImageAvailableExecutionMode { get; set; }
        public EventExecutionMode DeviceLostExecutionMode { get; set; }
        public FrameHandlerSink Sink { get; set; }
        public bool LivePause { get; set; }

        public Device[] Devices => SimulatedCamera.All.Where(c => c.Plugged).Select(c => new Device(c)).ToArray();

        public string Device
        {
            get { return _camera?.Name ?? ""; }
            set
            {
                LiveStop();
                _camera = null;
                if (value == "")
                {
                    return;
                }
                _camera = SimulatedCamera.All.FirstOrDefault(c => c.Plugged && c.Name == value) ?? throw new ArgumentException("No device named " + value);
                _lost = false;
                _videoNorm = _camera.Norms.Select(n => n.Name).FirstOrDefault() ?? "";
                _inputChannel = _camera.Channels.FirstOrDefault() ?? "";
                var desc = VideoFormatDescs[0];
                _format = desc.CreateVideoFormat(desc.MaxSize);
                _frameRate = 30;
            }
        }

        public bool DeviceValid => _camera != null && !_lost;
        public Device DeviceCurrent => _camera == null ? null : new Device(_camera);
        public VCDPropertyItems VCDPropertyItems => _camera?.Items ?? new VCDPropertyItems();

        public VideoFormat VideoFormatCurrent => _format;
        public VideoFormatDesc[] VideoFormatDescs => _camera.Descs(_videoNorm);
        public VideoFormat[] VideoFormats => VideoFormatDescs.Select(d => d.CreateVideoFormat(d.MaxSize)).ToArray();

        public VideoFormat VideoFormat
        {
            set
            {
                _format = value;
                if (!DeviceFrameRates.Contains(_frameRate))
                {
                    _frameRate = 30;
                }
            }
        }

        public bool DeviceFrameRateAvailable => DeviceValid;
        /// <summary>
        /// A fixed list from _rates stands in for the frame rates the SDK reads from the device for
        /// the current format. It drops 60 when the format is wider than 1920, so a 2448-wide
        /// format offers 7.5, 15 and 30. The VideoFormat setter falls back to 30 when the old rate
        /// is no longer listed.
        /// </summary>
        public float[] DeviceFrameRates => _rates.Where(r => r < 60 || _format.Width <= 1920).ToArray();

        public float DeviceFrameRate
        {
            get { return _frameRate; }
            set { _frameRate = DeviceFrameRates.Contains(value) ? value : throw new ArgumentOutOfRangeException(nameof(value)); }
        }

        public bool VideoNormAvailable => DeviceValid && _camera.Norms.Length > 0;
        public VideoNormItem[] VideoNorms => _camera.Norms.Select(n => new VideoNormItem(n.Name)).ToArray();

        public string VideoNorm
        {
            get { return _videoNorm; }
            set
            {
                _videoNorm = _camera.Norms.Any(n => n.Name == value) ? value : throw new ArgumentException("No video norm " + value);
                var desc = VideoFormatDescs.First(d => d.Subtype == _format.FrameType.Subtype);
                _format = desc.CreateVideoFormat(desc.MaxSize);
            }
        }

        public bool InputChannelAvailable => DeviceValid && _camera.Channels.Length > 0;
        public InputChannelItem[] InputChannels => _camera.Channels.Select(c => new InputChannelItem(c)).ToArray();

        public string InputChannel
        {
            get { return _inputChannel; }
            set { _inputChannel = _camera.Channels.Contains(value) ? value : throw new ArgumentException("No input channel " + value); }
        }

        public FrameFilter FrameFilterCreate(FrameFilterImpl impl)
        {
            return new FrameFilter(impl);
        }

        public bool LiveVideoRunning => _thread != null;

        public void LiveStart()
        {
            if (_thread != null)
            {
                return;
            }
            if (!DeviceValid)
            {
                throw new InvalidOperationException("No valid device.");
            }
            var type = new FrameType(Sink?.FrameType.Subtype ?? _format.FrameType.Subtype, _format.Width, _format.Height);
            var filters = Sink?.FrameFilters.Select(f => f.Impl).ToArray() ?? new FrameFilterImpl[0];
            foreach (var filter in filters)
            {
                // Each filter gets the same type as input and output. This stub never calls the
                // filters' GetSupportedInputTypes or GetTransformOutputTypes, which the SDK uses
                // to negotiate the types a filter accepts and produces.
                filter.NotifyStart(type, type);
            }
            var stop = _stop = new ManualResetEvent(false);
            _thread = new Thread(() => Run(_camera, type, filters, 1000 / _frameRate, stop)) { IsBackground = true };
            _thread.Start();
        }

        public void LiveStop()
        {
            var thread = _thread;
            if (thread == null)
            {
                return;
            }
            _thread = null;
            _stop.Set();
            if (thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }
        }

        private void Run(SimulatedCamera camera, FrameType type, FrameFilterImpl[] filters, double period, WaitHandle stop)
        {
            int size = type.Width * type.Height * MediaSubtypes.BitsPerPixel(type.Subtype) / 8;
            var src = new Frame(type, Marshal.AllocHGlobal(size));
            var dest = new Frame(type, Marshal.AllocHGlobal(size));
            int triggers = camera.TriggerButton?.Pushes ?? 0;
            var watch = Stopwatch.StartNew();
            double due = 0;
            long n = 0;
            int k = 0;
            try
            {
                while (!stop.WaitOne(Math.Max(0, (int)(due - watch.Elapsed.TotalMilliseconds))))
                {
                    due = Math.Max(due + period, watch.Elapsed.TotalMilliseconds);
                    int burst = camera.BurstLength;
                    if (k >= burst)
                    {
                        k = 0;
                    }
                    if (LivePause || camera.Silent)
                    {
                        continue;
                    }
                    if (k == 0 && camera.TriggerOn)
                    {
                        if (camera.TriggerButton.Pushes == triggers)
                        {
                            continue;
                        }
                        triggers++;
                    }
                    camera.Fill(src.Data, type, n, k);
                    src.SampleInfo = (uint)((k << 20) | (k << 22));
                    foreach (var filter in filters)
                    {
                        filter.Transform(src, dest);
                    }
                    n++;
                    k++;
                }
            }
            finally
            {
                foreach (var filter in filters)
                {
                    filter.NotifyStop();
                }
                Marshal.FreeHGlobal(src.Data);
                Marshal.FreeHGlobal(dest.Data);
            }
        }

        internal void Lose(SimulatedCamera camera)
        {
            if (_camera == camera && !_lost)
            {
                LiveStop();
                _lost = true;
                DeviceLost?.Invoke(this, new DeviceLostEventArgs());
            }
        }

        internal void OnDeviceListChanged()
        {
            DeviceListChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            LiveStop();
            _camera = null;
            lock (SimulatedCameras.Controls)
            {
                SimulatedCameras.Controls.Remove(this);
            }
        }
    }

    public class Device
    {
        private readonly SimulatedCamera _camera;

        internal Device(SimulatedCamera camera)
        {
            _camera = camera;
        }

        public string Name => _camera.Name;

        public bool GetSerialNumber(out string serial)
        {
            serial = _camera.Serial ?? "";
            return _camera.Serial != null;
        }

        public T GetInternalInterface<T>()
        {
            if (typeof(T) == typeof(object))
            {
                return (T)(object)_camera;
            }
            return (T)new DriverInfoProxy(typeof(T), _camera).GetTransparentProxy();
        }
    }

    public class VideoNormItem
    {
        internal VideoNormItem(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class InputChannelItem
    {
        internal InputChannelItem(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class MediaSubtypes
    {
        public const string Y800 = "Y800";
        public const string Y16 = "Y16";
        public const string RGB32 = "RGB32";
        public const string RGB24 = "RGB24";
        public const string BY8 = "BY8";
        public const string UYVY = "UYVY";

        internal static int BitsPerPixel(string subtype)
        {
            return subtype == Y800 || subtype == BY8 ? 8 : subtype == RGB24 ? 24 : subtype == RGB32 ? 32 : 16;
        }
    }

    public class FrameType
    {
        public FrameType()
            : this("", 0, 0)
        {
        }

        public FrameType(string subtypeOrFourCC)
            : this(subtypeOrFourCC, 0, 0)
        {
        }

        internal FrameType(string subtype, int width, int height)
        {
            Subtype = subtype;
            Width = width;
            Height = height;
        }

        public string Subtype { get; }
        public string FourCC => Subtype;
        public int Width { get; }
        public int Height { get; }
        public Size Size => new Size(Width, Height);
        public string Name => Subtype + " (" + Width + "x" + Height + ")";
    }

    public class VideoFormatDesc
    {
        internal VideoFormatDesc(string subtype, int binning, int skipping, Size maxSize)
        {
            Subtype = subtype;
            BinningFactorHorizontal = BinningFactorVertical = binning;
            SkippingFactorHorizontal = SkippingFactorVertical = skipping;
            MaxSize = maxSize;
        }

        public string Subtype { get; }
        public int BinningFactorHorizontal { get; }
        public int BinningFactorVertical { get; }
        public int SkippingFactorHorizontal { get; }
        public int SkippingFactorVertical { get; }
        public Size MaxSize { get; }

        public bool IsValidSize(Size size)
        {
            return size.Width > 0 && size.Height > 0 && size.Width <= MaxSize.Width && size.Height <= MaxSize.Height
                && size.Width % 2 == 0 && size.Height % 2 == 0;
        }

        public VideoFormat CreateVideoFormat(Size size)
        {
            return IsValidSize(size) ? new VideoFormat(this, size) : throw new ArgumentOutOfRangeException(nameof(size));
        }
    }

    public class VideoFormat
    {
        private readonly VideoFormatDesc _desc;

        internal VideoFormat(VideoFormatDesc desc, Size size)
        {
            _desc = desc;
            FrameType = new FrameType(desc.Subtype, size.Width, size.Height);
        }

        public FrameType FrameType { get; }
        public string Name => FrameType.Name;
        public int Width => FrameType.Width;
        public int Height => FrameType.Height;
        public int BitsPerPixel => MediaSubtypes.BitsPerPixel(FrameType.Subtype);
        public int BinningFactorHorizontal => _desc.BinningFactorHorizontal;
        public int BinningFactorVertical => _desc.BinningFactorVertical;
        public int SkippingFactorHorizontal => _desc.SkippingFactorHorizontal;
        public int SkippingFactorVertical => _desc.SkippingFactorVertical;
    }

    public class FrameHandlerSink : IDisposable
    {
        /// <summary>
        /// In this stub, snapMode and bufferCount are ignored and only the frame type is kept.
        /// Frames go straight from the live loop through FrameFilters, with no buffers in between.
        /// </summary>
        public FrameHandlerSink(bool snapMode, int bufferCount, FrameType frameType)
        {
            FrameType = frameType;
        }

        public FrameType FrameType { get; }
        public List<FrameFilter> FrameFilters { get; } = new List<FrameFilter>();

        public void Dispose()
        {
            FrameFilters.Clear();
        }
    }

    public class FrameFilter
    {
        internal FrameFilter(FrameFilterImpl impl)
        {
            Impl = impl;
        }

        internal FrameFilterImpl Impl { get; }
    }

    public abstract class FrameFilterImpl
    {
        public abstract void GetSupportedInputTypes(ArrayList frameTypes);
        public abstract bool GetTransformOutputTypes(FrameType inType, ArrayList outTypes);
        public abstract bool Transform(IFrame src, IFrame dest);

        public virtual void NotifyStart(FrameType inType, FrameType outType)
        {
        }

        public virtual void NotifyStop()
        {
        }
    }

    public interface IFrame
    {
        FrameType FrameType { get; }
        IntPtr GetIntPtr();
    }

    internal class Frame : IFrame
    {
        internal Frame(FrameType type, IntPtr data)
        {
            FrameType = type;
            Data = data;
        }

        public FrameType FrameType { get; }
        internal IntPtr Data { get; }
        internal uint SampleInfo { get; set; }

        public IntPtr GetIntPtr()
        {
            return Data;
        }
    }

    public static class MediaSampleInfo
    {
        private const uint SampleInfoCode = 322371589;

        public static bool TryQueryRaw(IFrame frame, uint code, out byte[] bytes)
        {
            bytes = frame is Frame simulated && code == SampleInfoCode ? BitConverter.GetBytes(simulated.SampleInfo) : new byte[0];
            return bytes.Length > 0;
        }
    }
}
