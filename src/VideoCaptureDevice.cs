/*
 * Wraps one image source and runs every delivered frame through a filter pipeline, on Direct3D 11
 * or on the CPU depending on the GPU flag in a settings file. The source is chosen by name from
 * factory classes that are found by reflection across all loaded assemblies. Each frame enters
 * through OnImageReady, which does several things in order: it transforms the frame, serves any
 * pending color-pick, histogram-preview or snap request, raises ImageReady, and releases the
 * buffer unless a handler claimed it. Start, Stop and OnImageReady share _imgAvailLock and
 * _waitHandle, so Stop waits for a frame that is still being processed. Snaps, color picks and
 * histogram previews are requests set by flag on the caller's thread and fulfilled by a later
 * frame. Device properties, with filter properties added at construction, are found by ID, saved
 * to and loaded from XML by GUID, and reset in bulk.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;
using System.Globalization;

using TIS.Image;
using Util;
using FilterLibNet;

namespace ImageSource
{
    public class VideoCaptureDevice : ImageSourceEventContext, IDisposable
    {
        /// <summary>
        /// Loaded by the constructor before anything else, because Initialize and all per-frame
        /// code branch on its GPU flag.
        /// </summary>
        DeviceSettings _deviceSettings;
        /// <summary>
        /// Reads device.xml from ProgramPath, or writes a default file when there is none; any
        /// exception, from a bad file or a failed write, falls back to in-memory defaults without
        /// rethrowing.
        /// </summary>
        private void LoadSettings()
        {
            string path = Path.Combine(ProgramPath, "device.xml");
            try
            {
                if (File.Exists(path))
                    _deviceSettings = (DeviceSettings)Serialization.DeserializeFromXML(typeof(DeviceSettings), path);
                else
                {
                    _deviceSettings = new DeviceSettings();
                    // If this write throws, the catch below still leaves a fresh default object in
                    // place.
                    Serialization.SerializeToXML(typeof(DeviceSettings), _deviceSettings, path);
                }
            }
            catch
            {
                _deviceSettings = new DeviceSettings();
            }
        }
        /// <summary>
        /// FilterParams, DebugOverlayProperty and SmoothMotionProperty only add extra properties in
        /// CreateFilterProperties; GPU changes the pipeline type and the per-frame path.
        /// </summary>
        public class DeviceSettings
        {
            public bool FilterParams { get; set; }
            public bool DebugOverlayProperty { get; set; }
            public bool SmoothMotionProperty { get; set; }

            /// <summary>
            /// True selects a Direct3D 11 pipeline with top-down buffers and GPU sampling; false
            /// selects a CPU pipeline whose buffers are read bottom-up.
            /// </summary>
            public bool GPU { get; set; } = true;
        }

        private string _programPath;
        /// <summary>
        /// Computed once from the ApplicationData folder and AppName and then cached per instance,
        /// so changing the static AppName later does not move an existing device's settings.
        /// </summary>
        private string ProgramPath
        {
            get
            {
                if (string.IsNullOrEmpty(_programPath))
                {
                    _programPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
                }
                return _programPath;
            }
        }
        public static string AppName = "IC Measure";

        public static string DongledDeviceSerial { get; set; }

        /// <summary>
        /// Null until Factories is first read; GetDeviceSerialNumber reads this field directly, so
        /// it needs the list to have been built already.
        /// </summary>
        private static List<ImageSourceFactory> _factories;
        /// <summary>
        /// On first read, creates one instance of every class assignable to ImageSourceFactory,
        /// forwards each factory's DeviceListChnaged event to the static DeviceListChanged, and
        /// sorts the list by ToString so lookups that take the first match see a fixed order.
        /// </summary>
        private static List<ImageSourceFactory> Factories
        {
            get
            {
                try
                {
                    if (_factories == null)
                    {
                        var type = typeof(ImageSourceFactory);
                        // The query is lazy, so a ReflectionTypeLoadException from GetTypes
                        // surfaces inside the foreach below and reaches the first catch.
                        var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes()).Where(p => type.IsAssignableFrom(p));
                        _factories = new List<ImageSourceFactory>();
                        foreach (var t in types)
                        {
                            if (t.IsClass)
                                _factories.Add(Activator.CreateInstance(t) as ImageSourceFactory);
                        }
                        if (_factories != null)
                        {
                            foreach (var f in _factories)
                            {
                                // Each loop iteration captures its own f, so every handler reports
                                // the factory that raised the change.
                                f.DeviceListChnaged += (s, e) => { OnDeviceListChanged(e, f); };
                            }
                        }
                        // OrderBy builds a new list holding the same instances, so the
                        // subscriptions made above stay attached.
                        _factories = _factories.OrderBy(f => f.ToString()).ToList();
                    }

                    return _factories;
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // LoaderExceptions holds the per-type load failures; each one is logged before
                    // the exception is thrown again.
                    foreach (var ex2 in ex.LoaderExceptions)
                    {
                        Log.WriteException(ex2);
                    }
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Flattens the Sources of all factories in sorted factory order; the first read triggers
        /// factory discovery.
        /// </summary>
        public static IEnumerable<string> Devices
        {
            get
            {
                return from f in Factories from dev in f.Sources select dev;
            }
        }

        /// <summary>
        /// These are the names the constructor accepts for live devices.
        /// </summary>
        public static IEnumerable<string> UniqueDeviceList
        {
            get
            {
                return from device in Devices select UniqueDeviceName(device);
            }
        }

        /// <summary>
        /// Appends the serial in parentheses, for example "Cam" with serial "123" gives "Cam
        /// (123)", while an empty serial leaves "Cam".
        /// </summary>
        public static string UniqueDeviceName(string device)
        {
            return device + (GetDeviceSerialNumber(device) == string.Empty ? string.Empty : " (" + GetDeviceSerialNumber(device) + ")");
        }

        /// <summary>
        /// The first factory whose Sources contains the name answers; a name that no factory lists
        /// gives an empty string.
        /// </summary>
        public static string GetDeviceSerialNumber(string name)
        {
            foreach (var f in _factories)
            {
                if (f.Sources.Contains(name))
                {
                    return f.GetDeviceSerialNumber(name);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Static, so it covers every factory; the sender is the factory whose list changed, not a
        /// device.
        /// </summary>
        public static event EventHandler<DeviceListChangedEventArgs> DeviceListChanged;

        public event EventHandler<ImageReadyEventArgs> ImageReady;
        public event EventHandler<DeviceLostEventArgs> DeviceLost;
        public event EventHandler<PropertyUpdateEventArgs> PropertyInvalid;
        public event EventHandler<PropertyUpdateEventArgs> PropertyBeforeChange;
        public event EventHandler<PropertyUpdateEventArgs> PropertyChanged;
        public event EventHandler LiveStart;
        public event EventHandler LiveStarted;
        public event EventHandler LiveStop;
        public event EventHandler DevicePrepare;
        public event EventHandler DevicePrepared;
        public event EventHandler NoImagesInLiveMode;
        public event EventHandler PropertyChanging;
        public event EventHandler PipelineChange;
        public event EventHandler PipelineChnaged;

        protected void OnPipelineChange(EventArgs e)
        {
            if (PipelineChange != null)
                PipelineChange(this, e);
        }

        protected void OnPipelineChanged(EventArgs e)
        {
            if (PipelineChnaged != null)
                PipelineChnaged(this, e);
        }

        /// <summary>
        /// Frame size parsed from the video format string in PrepareDevice; PickColor uses it for
        /// clamping and the CPU color picker and histogram use it for row and scale math; an
        /// unparseable string gives (0,0).
        /// </summary>
        public Size VideoFormatCurrrent { get; private set; }

        public ImageSourceFactory Factory { get; private set; }

        public BayerFormat BayerFormat
        {
            get
            {
                return _source.BayerFormat;
            }
        }

        public string UniqueName
        {
            get { return UniqueDeviceName(this.Name); }
        }

        /// <summary>
        /// _imgAvailLock keeps StartLive/StopLive apart from frame processing, _cancelLock guards
        /// replacing and cancelling _cancel, and _snapImageLock admits one snap at a time and
        /// guards _snappedRaw.
        /// </summary>
        private object _imgAvailLock = new object();
        private object _cancelLock = new object();
        private object _snapImageLock = new object();
        /// <summary>
        /// _waitHandle is reset while a frame is processed and set otherwise, which Stop relies on;
        /// _snapWaitHandle is set by OnSnapImage when a snap result is ready.
        /// </summary>
        ManualResetEventSlim _waitHandle = new ManualResetEventSlim();
        ManualResetEventSlim _snapWaitHandle = new ManualResetEventSlim();

        /// <summary>
        /// Which kind of snap OnSnapImage should produce; SnapImage writes both before it arms
        /// _snapImage.
        /// </summary>
        volatile bool _snapRaw = true;
        volatile bool _snapTransformed = true;

        /// <summary>
        /// The name is either an existing file path or a unique device name; a file picks the first
        /// factory whose FileFilter contains the extension, and a device picks the first factory
        /// with a matching UniqueDeviceName. With no factory it throws; if the factory returns no
        /// source, construction finishes without Initialize.
        /// </summary>
        public VideoCaptureDevice(string name)
        {
            LoadSettings();

            if (File.Exists(name))
            {
                // For example "clip.AVI" gives ".avi", which is matched as a substring of the
                // lowercased FileFilter.
                string ext = Path.GetExtension(name).ToLower();
                Factory = Factories.FirstOrDefault(f => f.FileFilter.ToLower().Contains(ext));
            }
            else
            {
                // Matching goes through UniqueDeviceName, so a bare device name matches only when
                // that device reports no serial.
                Factory = Factories.FirstOrDefault(f => f.Sources.Any(device => name == UniqueDeviceName(device)));
            }

            if (Factory != null)
            {
                // Passing this as the event context lets the source call back into OnImageReady,
                // OnPropertyChanged and the other handlers.
                _source = Factory.CreateSource(name, this);

                if (_source != null)
                {
                    Initialize();
                }
            }
            else
                throw new Exception("Device does not exist.");

            // The event starts unset; setting it here lets Stop's Wait return even if no frame
            // ever arrived.
            _waitHandle.Set();
        }

        /// <summary>
        /// The order matters: PrepareDevice caches the format interfaces and frame size, the
        /// pipeline must exist before filter properties read Pipeline.Filters, and the event hookup
        /// must come last because it walks the property list as it stands at that moment.
        /// </summary>
        private void Initialize()
        {
            PrepareDevice();
            CreateFilterPipeline();
            CreateFilterProperties();

            if (_source is ICImageSource)
                (_source as ICImageSource).UpdatePropertyEvents();

            CreateGenericPropertyEvents();
        }

        void _filterPipeline_PipelineChanged(object sender, EventArgs e)
        {
            this.OnPipelineChanged(e);
        }

        void _filterPipeline_PipelineChange(object sender, EventArgs e)
        {
            this.OnPipelineChange(e);
        }

        public bool AutoWDR
        {
            get
            {
                return _source.AutoWDR;
            }
            set
            {
                _source.AutoWDR = value;
            }
        }

        /// <summary>
        /// Does nothing when no pipeline was created.
        /// </summary>
        public void ReleaseBuffer(FilterLibNet.Buffer buffer)
        {
            _filterPipeline?.ReleaseBuffer(buffer);
        }

        /// <summary>
        /// Returns the color sampled on an earlier frame, not at (x,y) now; it clamps and stores
        /// the coordinates and flags the next frame to sample. For example, with width 640, x=700
        /// becomes 639 and x=-5 becomes 0. On the GPU path the value lags one more request, because
        /// the readback happens before the new draw.
        /// </summary>
        public Color PickColor(int x, int y)
        {
            Color clr = Color.FromArgb(_lastColor);
            _mx = Math.Max(0, Math.Min(VideoFormatCurrrent.Width - 1, x));
            _my = Math.Max(0, Math.Min(VideoFormatCurrrent.Height - 1, y));
            _updateColorPick = true;
            return clr;
        }

        /// <summary>
        /// _histogramTarget is the GPU render target, _histImage the 256x256 bitmap filled from it
        /// or from the CPU buffer, and _outHistImage the descriptor handed out; _updateHistogram
        /// set to true asks the next frame to refresh _histImage.
        /// </summary>
        FilterLibNet.Buffer _histogramTarget;
        Bitmap _histImage;
        ImageDescriptor _outHistImage;
        volatile bool _updateHistogram = false;

        FilterLibNet.Buffer _colorPickTarget;
        volatile bool _updateColorPick = false;
        volatile int _lastColor = 0;
        volatile int _mx = 0;
        volatile int _my = 0;

        /// <summary>
        /// Handshake with the frame thread. While the previous request is still pending, it returns
        /// the old descriptor. Otherwise it copies _histImage into _outHistImage and raises the
        /// flag again, so each served frame yields at most one new image. The first call finds
        /// _histImage null, returns whatever _outHistImage holds (null before any fill) and only
        /// arms the request.
        /// </summary>
        public ImageDescriptor HistogramImage
        {
            get
            {
                if (_updateHistogram)
                    return _outHistImage;
                else
                {
                    if (_histImage != null)
                    {
                        ImageDescriptor.Create(new Size(256, 256), TIS.Image.ImageType.BGRA_32, ref _outHistImage, true);
                        _outHistImage._Fill(_histImage);
                    }
                    _updateHistogram = true;
                }
                return _outHistImage;
            }
        }

        /// <summary>
        /// Cached BGRA copy of _lastBuffer; every new frame clears _transformedImageReady, so
        /// GetTransformedImage downloads at most once per frame.
        /// </summary>
        ImageDescriptor _transformedImageDesc;
        volatile bool _transformedImageReady;
        /// <summary>
        /// The flag is set before the copy so repeated calls in the same frame return the cached
        /// descriptor; on an exception the flag is cleared so the next call retries. Returns null
        /// until a frame has been transformed.
        /// </summary>
        public unsafe ImageDescriptor GetTransformedImage()
        {
            if (!_transformedImageReady && _lastBuffer != null)
            {
                _transformedImageReady = true;
                TIS.Helper.InStackProfiler.StartSection("GetTransformedImage::ImageDownLoad");
                try
                {
                    ImageDescriptor.Create(new Size(_lastBuffer.Width, _lastBuffer.Height), TIS.Image.ImageType.BGRA_32, ref _transformedImageDesc, true);
                    using (var b = _lastBuffer.GetBufferData(AccesType.READ))
                    {
                        using (var d = _transformedImageDesc.GetImageData(ImageLockMode.WriteOnly))
                        {
                            // As in OnSnapImage, only the bottom-up CPU buffer is flipped.
                            if (_deviceSettings.GPU)
                                ColorConversion.CopyByLines((void*)d.Ptr, d.Stride, (void*)b.Ptr, b.Stride, b.Height, d.Stride);
                            else
                                ColorConversion.CopyByLinesFlipped((void*)d.Ptr, d.Stride, (void*)b.Ptr, b.Stride, b.Height, d.Stride);
                        };
                    }
                }
                catch
                {
                    _transformedImageReady = false;
                    throw;
                }
                finally
                {
                    TIS.Helper.InStackProfiler.EndSection();
                }
            }
            return _transformedImageDesc;
        }

        /// <summary>
        /// The pipeline is told to treat the frame as RGB when the format name contains "RGB", or
        /// when the source with one specific ToString name delivers BGRA_32 frames; a
        /// USBCONVERTER_CONEXANT device class overrides this to false. The returned buffer must
        /// later go back through ReleaseBuffer.
        /// </summary>
        private FilterLibNet.Buffer TransformImage(ImageDescriptor imgDesc)
        {
            bool isRGB = VideoFormat.Contains("RGB") || (this.Source.ToString() == "DMK 37UX250-P" && imgDesc.Type == TIS.Image.ImageType.BGRA_32);
            if (this.Source is ICImageSource && (this.Source as ICImageSource).DeviceClass == DeviceClass.USBCONVERTER_CONEXANT)
                isRGB = false;

            return _filterPipeline.Run(imgDesc, isRGB);
        }

        /// <summary>
        /// Most recent pipeline output, read by GetTransformedImage.
        /// </summary>
        FilterLibNet.Buffer _lastBuffer;
        /// <summary>
        /// Called by the source once per frame. Frames are dropped while _running is false;
        /// otherwise the frame is counted for the no-image watchdog. Resetting and then setting
        /// _waitHandle around the work lets Stop wait for it. Exceptions are logged rather than
        /// rethrown, and the buffer is still released unless a handler claimed it.
        /// </summary>
        public void OnImageReady(ImageReadyEventArgs e)
        {
            if (!_running)
                return;
            _frameCount++;
            _waitHandle.Reset();
            try
            {
                lock (_imgAvailLock)
                {
                    // A pause request copies this raw frame, so that SnapImage and TransformImage
                    // have something to work on while no frames arrive; the current frame is still
                    // processed normally.
                    if (_livePauseNextFrame)
                    {
                        _livePauseNextFrame = false;
                        _livePauseCopy = ImageDescriptor.CreateCopy(e.ImageDescriptor.Type, e.ImageDescriptor, ref _livePauseCopy, true);
                        _source.LivePause = true;
                    }
                    // Cleared before _lastBuffer is replaced, so GetTransformedImage does not
                    // return the previous frame's cached copy.
                    _transformedImageReady = false;

                    e.Buffer = TransformImage(e.ImageDescriptor);
                    _lastBuffer = e.Buffer;
                    if (e.Buffer is object)
                    {
                        // DateTime ticks are 100 ns, so dividing by 10 gives microseconds;
                        // _startTime keeps the first frame's time, with 0 meaning not yet set.
                        var curTicks = DateTime.Now.Ticks / 10;
                        if (_startTime == 0)
                            _startTime = curTicks;

                        e.Buffer.TimeStamp = curTicks;
                        // Both GPU updates render through the pipeline's shared D3D11 device;
                        // clearing the target afterwards keeps later pipeline draws from landing
                        // in the histogram or color-pick buffer, and Flush submits the queued
                        // work.
                        if (_deviceSettings.GPU)
                        {
                            var d3d11 = _filterPipeline.D3D11Device;
                            UpdateColorPicker(d3d11, e.Buffer);
                            UpdateHistogramImage(d3d11, e.Buffer);

                            _filterPipeline.D3D11Device.SetTarget(null);
                            _filterPipeline.D3D11Device.Flush();
                        }
                        else
                        {
                            UpdateColorPickerCPU(e.Buffer);
                            UpdateHistogramImageCPU(e.Buffer);
                        }
                        TIS.Helper.InStackProfiler.StartSection("VideoCaptureDevice::OnImageReady");
                        if (ImageReady != null)
                            ImageReady(this, e);
                        TIS.Helper.InStackProfiler.EndSection();
                        // The flag is cleared before serving, so one frame fulfils a snap request
                        // only once.
                        if (_snapImage)
                        {
                            _snapImage = false;
                            OnSnapImage(e.Buffer, e.ImageDescriptor);
                        }

                        // A handler that sets BufferHandled takes ownership and must call
                        // ReleaseBuffer itself.
                        if (!e.BufferHandled)
                        {
                            ReleaseBuffer(e.Buffer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.Log.WriteException(ex);
                if (e.Buffer != null && !e.BufferHandled)
                    ReleaseBuffer(e.Buffer);
            }
            finally
            {
                // Always set, even after an exception, so Stop cannot hang.
                _waitHandle.Set();
            }
        }

        /// <summary>
        /// GPU buffers are top-down and are wrapped as they are. CPU buffers are bottom-up, so the
        /// wrapper starts at the last row and uses a negative stride; for example, height 480 and
        /// stride 2560 start at Ptr + 479*2560 and step back 2560 bytes per row.
        /// </summary>
        private unsafe ImageData ImageDataFromBufferData(BufferData buffer, bool d3d11)
        {
            ImageData img = null;

            if (d3d11)
                img = ImageData.FromPtr((IntPtr)buffer.Ptr, buffer.Width, buffer.Height, buffer.Stride, TIS.Image.ImageType.BGRA_32);
            else
                img = ImageData.FromPtr((IntPtr)(buffer.Ptr + (buffer.Height - 1) * buffer.Stride), buffer.Width, buffer.Height, -buffer.Stride, TIS.Image.ImageType.BGRA_32);

            return img;
        }

        /// <summary>
        /// Static; the sender is the factory, not a device instance.
        /// </summary>
        public static void OnDeviceListChanged(DeviceListChangedEventArgs e, ImageSourceFactory f)
        {
            if (DeviceListChanged != null)
                DeviceListChanged(f, e);
        }

        public void OnDeviceLost(DeviceLostEventArgs e)
        {
            if (DeviceLost != null)
                DeviceLost(this, e);
        }

        public void OnDevicePrepare()
        {
            if (DevicePrepare != null)
                DevicePrepare(this, EventArgs.Empty);
        }

        public void OnDevicePrepared()
        {
            if (DevicePrepared != null)
                DevicePrepared(this, EventArgs.Empty);
        }

        public void OnLiveStart()
        {
            if (LiveStart != null)
                LiveStart(this, EventArgs.Empty);
        }

        /// <summary>
        /// Arms the no-image watchdog before listeners are told that live video started.
        /// </summary>
        public void OnLiveStarted()
        {
            this.CheckIfNoImagesInLiveMode();
            if (LiveStarted != null)
                LiveStarted(this, EventArgs.Empty);
        }

        public void OnLiveStop()
        {
            if (LiveStop != null)
                LiveStop(this, EventArgs.Empty);
        }

        public void OnPropertyInvalid(PropertyUpdateEventArgs e)
        {
            if (PropertyInvalid != null)
                PropertyInvalid(this, e);
        }

        /// <summary>
        /// A VideoFormat change re-runs PrepareDevice, so VideoFormatCurrrent follows the format
        /// string then reported, and asks the pipeline to update its buffers before listeners are
        /// notified.
        /// </summary>
        public void OnPropertyChanging(PropertyUpdateEventArgs e)
        {
            if (e.PropertyID == PropertyID.VideoFormat)
            {
                PrepareDevice();
                if (_filterPipeline != null)
                    _filterPipeline.UpdateBuffers();
            }

            if (PropertyChanging != null)
                PropertyChanging(this, e);
        }

        public void OnPropertyBeforeChange(PropertyUpdateEventArgs e)
        {
            if (PropertyBeforeChange != null)
                PropertyBeforeChange(this, e);
        }

        /// <summary>
        /// False when the device has no trigger switch interface.
        /// </summary>
        public bool TriggerEnabled
        {
            get
            {
                SwitchInterface itf = FindInterface(PropertyID.TriggerMode, PropertyElementID.Value, PropertyInterfaceID.Switch) as SwitchInterface;
                return itf != null && itf.Switch;
            }
        }

        /// <summary>
        /// _frameCount is raised per frame and zeroed when the watchdog is armed; _running gates
        /// OnImageReady; _timer is the one-shot watchdog.
        /// </summary>
        volatile int _frameCount = 0;
        volatile bool _running = false;
        Timer _timer;

        /// <summary>
        /// Only while live and with the trigger off or unavailable, this replaces any earlier timer
        /// with a one-shot that fires after 5000 ms and raises NoImagesInLiveMode if no frame was
        /// counted by then; in trigger mode missing frames are expected. When not live, the timer
        /// is just disposed.
        /// </summary>
        private void CheckIfNoImagesInLiveMode()
        {
            if (LiveVideoRunning)
            {
                SwitchInterface itf = FindInterface(PropertyID.TriggerMode, PropertyElementID.Value, PropertyInterfaceID.Switch) as SwitchInterface;
                if (itf == null || !itf.Available || !itf.Switch)
                {
                    if (_timer != null)
                        _timer.Dispose();
                    _timer = new Timer(o =>
                    {
                        if (_frameCount == 0)
                        {
                            if (NoImagesInLiveMode != null)
                                NoImagesInLiveMode(this, EventArgs.Empty);
                        }
                    });

                    // The counter is zeroed after the timer is created but before Change starts
                    // it, so only frames after arming count.
                    _frameCount = 0;
                    _timer.Change(5000, Timeout.Infinite);
                }
            }
            else
            {
                if (_timer != null)
                    _timer.Dispose();
            }
        }

        /// <summary>
        /// After a video format change, the GPU color-pick and histogram targets are disposed so
        /// they are created again at the next request; the Brightness and Contrast cases do nothing
        /// extra before forwarding.
        /// </summary>
        public void OnPropertyChanged(PropertyUpdateEventArgs e)
        {
            PropertyID prop = e.PropertyID;
            switch (prop)
            {
                case PropertyID.Brightness:
                    break;
                case PropertyID.Contrast:
                    break;
                case PropertyID.VideoFormat:
                    DisposeBuffers();
                    break;
            }
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        /// <summary>
        /// Subscribes before UpdatePipeline, so pipeline change notifications raised while the
        /// first pipeline is built are forwarded as well; the device type comes from the GPU
        /// setting.
        /// </summary>
        private void CreateFilterPipeline()
        {
            _filterPipeline = new ICFilterPipeline(this);
            _filterPipeline.PipelineChange += new EventHandler(_filterPipeline_PipelineChange);
            _filterPipeline.PipelineChanged += new EventHandler(_filterPipeline_PipelineChanged);
            _filterPipeline.UpdatePipeline(_deviceSettings.GPU ? FilterLibNet.DeviceType.Direct3D11 : FilterLibNet.DeviceType.CPU, Source, FilterLibNet.ImageType.Unknown);
        }

        /// <summary>
        /// Adds the filter-based properties according to the available formats: isRGB means any
        /// format contains RGB, MJPG or YUY2, and isMono means any contains Y16 or Y800. Hue,
        /// saturation and the color matrix are added only when the source reports a Bayer format
        /// and also offers mono or RGB formats. For example, a Bayer source listing Y800 gets them
        /// and a source with BayerFormat NONE does not.
        /// </summary>
        private void CreateFilterProperties()
        {
            // Checking VideoFormatsAvailable first keeps VideoFormats from being read through a
            // null or empty interface.
            var isRGB = VideoFormatsAvailable && VideoFormats.Any(f => f.Contains("RGB") || f.Contains("MJPG") || f.Contains("YUY2"));
            var isMono = VideoFormatsAvailable && VideoFormats.Any(f => f.Contains("Y16") || f.Contains("Y800"));

            var debayerAndBlackAndWhite = !(_source.BayerFormat != BayerFormat.NONE && (isMono || isRGB));

            ////add filter properties
            _source.PropertyList.Add(new GenericFilterProperty(this, PropertyID.Brightness, "debayer", "brightness", "Exposure"));
            _source.PropertyList.Add(new GenericFilterProperty(this, PropertyID.Contrast, "debayer", "contrast", "Exposure"));
            if (!debayerAndBlackAndWhite)
            {
                _source.PropertyList.Add(new GenericFilterProperty(this, PropertyID.Hue, "debayer", "hue", "Color"));
                _source.PropertyList.Add(new GenericFilterProperty(this, PropertyID.Saturation, "debayer", "saturation", "Color"));
                _source.PropertyList.Add(new ColorMatrixProperty(this));
            }
            _source.PropertyList.Add(new GenericFilterProperty(this, PropertyID.Gamma, "debayer", "gamma", "Image"));
            _source.PropertyList.Add(new ICSharpnessProperty(this));
            _source.PropertyList.Add(new ICDenoiseProperty(this));
            if (_source.ToString() == "DMK 37UX250-P")
                _source.PropertyList.Add(new PolarizationProperty(this));


            var iCImageSource = (this.Source as ICImageSource);
            if (_deviceSettings.GPU && isMono)
            {
                if (iCImageSource == null || (iCImageSource.DeviceClass != DeviceClass.USBCONVERTER_CONEXANT && iCImageSource.DeviceClass != DeviceClass.HDSDI))
                    if (_source.ToString() != "DMK 37UX250-P")
                        _source.PropertyList.Add(new ICStackingProperty(this));
            }

            // For example, a CPU pipeline with a mono format gets no tonemapping, while a CPU
            // pipeline with only RGB formats does.
            if (_deviceSettings.GPU || !isMono)
                _source.PropertyList.Add(new ICTonemappingProperty(this));

            // IC sources offering a 16-bit Y16 format get the extra 16-bit element on their
            // tonemapping property, if one is found.
            if (_source is ICImageSource)
            {
                if (this.VideoFormats.Any(f => f.Contains("Y16")))
                {
                    Property toneMapProperty = _source.Properties.FirstOrDefault(p => p.ID == PropertyID.ToneMapping);
                    if (toneMapProperty != null)
                    {
                        InitTonemappingExt(_source as ICImageSource, toneMapProperty);
                    }
                }
            }
            if (_deviceSettings != null)
            {
                if (_deviceSettings.DebugOverlayProperty)
                    _source.PropertyList.Add(new ICDebugOverlayProperty(this));

                if (_deviceSettings.GPU)
                {
                    // An exception while building one of these properties is logged; any remaining
                    // ones in this block are skipped and construction continues.
                    try
                    {
                        _source.PropertyList.Add(new ICPerspectiveCorrectionProperty(this));
                        _source.PropertyList.Add(new ICVingettingProperty(this));
                        if (isMono)
                            _source.PropertyList.Add(new ICShadingProperty(this));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex);
                    }
                }
                if (_deviceSettings.SmoothMotionProperty)
                    _source.PropertyList.Add(new ICSmoothMotion(this));


                // Adds one property per pipeline filter, all sharing
                // PropertyID.FilterPipelineProperty and named after the filter, with every
                // parameter mapped to an Unknown element ID; two parameters with the same name in
                // one filter make Dictionary.Add throw.
                if (_deviceSettings.FilterParams)
                {
                    foreach (var f in Pipeline.Filters)
                    {
                        Dictionary<string, PropertyElementID> parameters = new Dictionary<string, PropertyElementID>();

                        foreach (var p in f.Parameters)
                            parameters.Add(p.Name, PropertyElementID.Unknown);

                        GenericFilterProperty filterProperty = new GenericFilterProperty(this, PropertyID.FilterPipelineProperty, "Filter Pipeline", f.Name, parameters);
                        filterProperty.Name = f.Name;
                        _source.PropertyList.Add(filterProperty);
                    }
                }
            }
            // Orders the list by numeric property ID; List.Sort is not stable, so properties
            // sharing an ID, such as the per-filter ones, can come out in any order.
            _source.PropertyList.Sort((a, b) => (int)a.ID - (int)b.ID);
        }

        /// <summary>
        /// Only these three property types get their interface events routed to this class's On
        /// handlers; calling it again would add a second set of handlers.
        /// </summary>
        private void CreateGenericPropertyEvents()
        {
            foreach (var p in _source.PropertyList)
            {
                if (p is GenericFilterProperty || p is ICDebugOverlayProperty || p is ICSmoothMotion)
                {
                    foreach (var element in p.Elements)
                        foreach (var i in element.Interfaces)
                        {
                            i.PropertyBeforeChange += (s, e) => { OnPropertyBeforeChange(e); };
                            i.PropertyChanged += (s, e) => { OnPropertyChanged(e); };
                            i.PropertyChanging += (s, e) => { OnPropertyChanging(e); };
                        }
                }
            }
        }

        /// <summary>
        /// The element is created first because the switch interface takes it as its owner; the
        /// switch is then appended to the same list object that was passed to the element, and the
        /// element is attached to the property.
        /// </summary>
        public static void InitTonemappingExt(ICImageSource source, Property p)
        {
            // Add tonemapping custom element.
            var itfs = new List<PropertyInterface>();
            var element = new ICPropertyElement(p, PropertyElementID.ToneMapping16Bit, itfs, ICPropertyFactory.ElementGuid(PropertyElementID.ToneMapping16Bit));
            itfs.Add(new ICFilterProperty.CustomSwitchInterface(element, true));
            ((PropertyBase)p).AddElements(new List<PropertyElement>() { element });
        }

        ICFilterPipeline _filterPipeline;

        public FilterPipeline Pipeline
        {
            get { return _filterPipeline.Pipeline; }
        }

        public override string  ToString()
        {
 	         return _source.ToString();
        }

        /// <summary>
        /// Caches the list interfaces by property ID; missing ones stay null, and the matching
        /// *Available properties then report false. VideoFormatCurrrent is only updated when a
        /// format interface exists.
        /// </summary>
        private void PrepareDevice()
        {
            if (_source != null)
            {
                _pVideoformat = this.FindInterface<ListValueInterface>(PropertyID.VideoFormat, PropertyElementID.Value);
                if (_pVideoformat != null)
                    VideoFormatCurrrent = ParseVideoformatString(this.VideoFormat);
                _pFramerates = this.FindInterface<ListValueInterface>(PropertyID.Framerate, PropertyElementID.Value);
                _pVideonorm = this.FindInterface<ListValueInterface>(PropertyID.VideoNorm, PropertyElementID.Value);
                _pInputChannel = this.FindInterface<ListValueInterface>(PropertyID.InputChannel, PropertyElementID.Value);
                _pBinningSkippingMode = this.FindInterface<ListValueInterface>(PropertyID.BinningSkipping, PropertyElementID.Value);
            }
        }

        /// <summary>
        /// Expects the size as the second space-separated token in parentheses; for example "Y800
        /// (640x480)" gives "(640x480)", then "640x480" after stripping the first and last
        /// characters, then Size(640,480). With no space it returns (0,0); non-numeric sizes make
        /// Convert throw.
        /// </summary>
        private Size ParseVideoformatString(string formatStr)
        {
            var sparr = formatStr.Split(' ');
            if (sparr.Length > 1)
            {
                sparr[1] = sparr[1].Substring(1, sparr[1].Length - 2);
                sparr = sparr[1].Split('x');
                if (sparr.Length > 1)
                {
                    return new Size(Convert.ToInt32(sparr[0]), Convert.ToInt32(sparr[1]));
                }
            }
            return new Size(0, 0);
        }

        ImageSource _source;
        public ImageSource Source
        {
            get { return _source; }
        }

        /// <summary>
        /// StartLive runs under the frame lock so it never overlaps frame processing; _running is
        /// set afterwards, so frames delivered during the start are dropped.
        /// </summary>
        public void Start()
        {
            lock (_imgAvailLock)
            {
                _source.StartLive();
            }
            _running = true;
        }

        /// <summary>
        /// Clearing _running first makes new frames return early; waiting on _waitHandle lets a
        /// frame already in progress finish before StopLive runs under the lock.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _waitHandle.Wait();
            lock (_imgAvailLock)
            {
                _source.StopLive();
            }
        }

        ListValueInterface _pVideoformat;
        public bool VideoFormatsAvailable
        {
            get
            {
                return GetListValueInterfaceAvailable(_pVideoformat);
            }
        }
        /// <summary>
        /// Returns null when the interface has no values; reading it with _pVideoformat null
        /// throws, so check VideoFormatsAvailable first.
        /// </summary>
        public IEnumerable<string> VideoFormats
        {
            get
            {
                {
                    if (_pVideoformat.Values != null)
                        return from x in _pVideoformat.Values select x;
                    else
                        return null;
                }
            }
        }
        public string VideoFormat
        {
            get { return _pVideoformat.Value; }
            set { _pVideoformat.Value = value; }
        }

        public bool TonemappingEnabled
        {
            get
            {
                var s = this.FindInterface<SwitchInterface>(PropertyID.ToneMapping, PropertyElementID.Value);
                return s != null && s.Switch;
            }
            set
            {
                var s = this.FindInterface<SwitchInterface>(PropertyID.ToneMapping, PropertyElementID.Value);
                if (s != null)
                    s.Switch = value;
            }
        }

        ListValueInterface _pFramerates;
        public bool FramerateAvailable
        {
            get
            {
                return GetListValueInterfaceAvailable(_pFramerates);
            }
        }
        /// <summary>
        /// Framerates, InputChannels, VideoNorms and their value properties dereference their
        /// interface directly, so check the matching *Available property first.
        /// </summary>
        public IEnumerable<string> Framerates
        {
            get
            {
                return _pFramerates.Values;
            }
        }
        public string Framerate
        {
            get { return _pFramerates.Value; }
            set { _pFramerates.Value = value; }
        }

        ListValueInterface _pInputChannel;
        public bool InputChannelAvailable
        {
            get
            {
                return GetListValueInterfaceAvailable(_pInputChannel);
            }
        }
        public IEnumerable<string> InputChannels
        {
            get
            {
                return _pInputChannel.Values;
            }
        }
        public string InputChannel
        {
            get { return _pInputChannel.Value; }
            set { _pInputChannel.Value = value; }
        }

        ListValueInterface _pVideonorm;
        public bool VideoNormAvailable
        {
            get
            {
                return GetListValueInterfaceAvailable(_pVideonorm);
            }
        }
        public IEnumerable<string> VideoNorms
        {
            get
            {
                return _pVideonorm.Values;
            }
        }
        public string VideoNorm
        {
            get { return _pVideonorm.Value; }
            set { _pVideonorm.Value = value; }
        }

        /// <summary>
        /// Setting true is deferred: the next frame is copied and then the source is paused, so the
        /// getter reads false until that frame arrives. Setting false unpauses at once.
        /// </summary>
        public bool Pause
        {
            get
            {
                return _source.LivePause;
            }
            set
            {
                if (value)
                    _livePauseNextFrame = true;
                else
                    _source.LivePause = value;
            }
        }

        ListValueInterface _pBinningSkippingMode;
        public string BinningSkipping
        {
            get { return _pBinningSkippingMode.Value; }
            set { _pBinningSkippingMode.Value = value; }
        }
        public bool BinningSkippingModeAvailable
        {
            get
            {
                return GetListValueInterfaceAvailable(_pBinningSkippingMode);
            }
        }
        public IEnumerable<string> BinningSkippingModes
        {
            get
            {
                {
                    if (_pBinningSkippingMode.Values != null)
                        return from x in _pBinningSkippingMode.Values select x;
                    else
                        return null;
                }
            }
        }

        public string Name
        {
            get { return _source.ToString(); }
        }

        public bool DeviceValid
        {
            get { return _source.DeviceValid; }
        }

        public bool LiveVideoRunning
        {
            get { return _source.LiveVideoRunning; }
        }

        /// <summary>
        /// Finds the property by ID, then the element by ID, then the first interface whose ID is
        /// the one tied to T: Absolute1, Range, MapStrings, Switch or Button. Any other T, or a
        /// miss at any step, gives null.
        /// </summary>
        public T FindInterface<T>(PropertyID propertyID, PropertyElementID elementID) where T : class, PropertyInterface
        {
            return Properties?.FirstOrDefault(p => p.ID == propertyID)?.Elements.FirstOrDefault(e => e.ID == elementID)?.Interfaces.FirstOrDefault(itf =>
                    {
                        if (typeof(T) == typeof(AbsoluetValueInterface))
                        {
                            if (itf.ID == PropertyInterfaceID.Absolute1)
                                return true;
                        }
                        if (typeof(T) == typeof(RangeInterface))
                        {
                            if (itf.ID == PropertyInterfaceID.Range)
                                return true;
                        }
                        if (typeof(T) == typeof(ListValueInterface))
                        {
                            if (itf.ID == PropertyInterfaceID.MapStrings)
                                return true;
                        }
                        if (typeof(T) == typeof(SwitchInterface))
                        {
                            if (itf.ID == PropertyInterfaceID.Switch)
                                return true;
                        }
                        if (typeof(T) == typeof(ButtonInterface))
                        {
                            if (itf.ID == PropertyInterfaceID.Button)
                                return true;
                        }
                        return false;
                    }) as T;
        }

        /// <summary>
        /// Untyped variant that matches the interface ID directly; the caller casts the result.
        /// </summary>
        public PropertyInterface FindInterface(PropertyID propertyID, PropertyElementID elementID, PropertyInterfaceID interfaceID)
        {
            return Properties?.FirstOrDefault(p => p.ID == propertyID)?.Elements.FirstOrDefault(e => e.ID == elementID)?.Interfaces.FirstOrDefault(itf => itf.ID == interfaceID);
        }

        public IEnumerable<Property> Properties
        {
            get
            {
                return _source.Properties;
            }
        }

        CancellationTokenSource _cancel;
        /// <summary>
        /// Cancels the token of the current or last SnapImage wait, which makes SnapImage return
        /// null; it expects SnapImage to have run at least once, since _cancel is created there.
        /// </summary>
        public void CancelAsyncImageSnap()
        {
            lock (_cancelLock)
            {
                _cancel.Cancel();
            }
        }

        /// <summary>
        /// Commas are turned into dots and parsed with the invariant culture, so "29,97" gives
        /// 29.97f; returns 1 when no frame rate interface is usable.
        /// </summary>
        public float DeviceFramerate
        {
            get
            {

                if (FramerateAvailable)
                    return float.Parse(this.Framerate.Replace(",", "."), CultureInfo.InvariantCulture.NumberFormat);
                else
                    return 1;
            }
        }

        Bitmap _snappedImage;
        volatile bool _snapImage;
        /// <summary>
        /// Allows one snap at a time. It sets the kind flags, arms _snapImage, and blocks until a
        /// frame serves the request or the wait is cancelled. While paused, no frames come, so the
        /// snap is served right here from _livePauseCopy and the wait returns at once. Returns a
        /// bitmap for transformed snaps and null for raw-only ones; raw results are read through
        /// ImageActiveBuffer.
        /// </summary>
        public Bitmap SnapImage(bool transformed = true, bool raw = false)
        {
            lock (_snapImageLock)
            {
                Bitmap res = null;
                try
                {
                    lock (_cancelLock)
                    {
                        if (_cancel != null)
                            _cancel.Dispose();
                        _cancel = new CancellationTokenSource();
                    }
                    _snapWaitHandle.Reset();

                    // The kind flags are written before _snapImage is set, so the frame thread
                    // sees them by the time it sees the request.
                    _snapRaw = raw;
                    _snapTransformed = transformed;

                    _snapImage = true;
                    if (_source.LivePause)
                    {
                        _snapImage = false;
                        var img = TransformImage(_livePauseCopy);
                        OnSnapImage(img, _livePauseCopy);
                        _filterPipeline.ReleaseBuffer(img);
                    }


                    // Throws OperationCanceledException when CancelAsyncImageSnap runs, which the
                    // catch below turns into a null result.
                    _snapWaitHandle.Wait(_cancel.Token);
                    // Returns a copy, so the caller's bitmap stays independent of _snappedImage,
                    // which is reused by the next snap.
                    if (transformed)
                        res = new Bitmap(_snappedImage);
                }
                catch (OperationCanceledException)
                {
                    res = null;
                }
                return res;
            }
        }

        /// <summary>
        /// Produces one result per call: the transformed bitmap takes precedence, so if both flags
        /// are set only the bitmap is made here. _snapWaitHandle is set in every case, releasing
        /// SnapImage even when neither flag was set.
        /// </summary>
        private unsafe void OnSnapImage(FilterLibNet.Buffer buffer, ImageDescriptor imgDesc)
        {
            if (_snapTransformed)
            {
                _snapTransformed = false;
                ImageUtil.CreateBitmap(buffer.Width, buffer.Height, ref _snappedImage);
                using (FilterLibNet.BufferData img = buffer.GetBufferData(FilterLibNet.AccesType.READ))
                {
                    var bmp = _snappedImage.LockBits(new Rectangle(0, 0, _snappedImage.Width, _snappedImage.Height), ImageLockMode.WriteOnly, _snappedImage.PixelFormat);
                    if (_deviceSettings.GPU)
                        ColorConversion.CopyByLines((void*)bmp.Scan0, bmp.Stride, (void*)img.Ptr, img.Stride, img.Height, bmp.Stride);
                    else
                        ColorConversion.CopyByLinesFlipped((void*)bmp.Scan0, bmp.Stride, (void*)img.Ptr, img.Stride, img.Height, bmp.Stride);
                    _snappedImage.UnlockBits(bmp);
                }
            }
            else if (_snapRaw)
            {
                _snapRaw = false;
                if (_snappedRaw != null)
                    _snappedRaw.Dispose();
                // Keeps the unprocessed frame as a new descriptor and disposes the previous one.
                _snappedRaw = new ImageDescriptor(imgDesc);
            }
            _snapWaitHandle.Set();
        }

        ImageDescriptor _snappedRaw;

        public ImageDescriptor ImageActiveBuffer
        {
            get
            {
                lock (_snapImageLock)
                {
                    // Copied under the snap lock so that a concurrent raw snap cannot replace
                    // _snappedRaw mid-copy.
                    return new ImageDescriptor(_snappedRaw);
                }
            }
        }

        /// <summary>
        /// Runs SnapImage with its defaults on a started task; CancelAsyncImageSnap ends the wait.
        /// </summary>
        public Task<Bitmap> SnapImageAsync()
        {
            Task<Bitmap> task = new Task<Bitmap>(() =>
            {
                return SnapImage();
            });
            task.Start();
            return task;
        }

        public string SerialNumber
        {
            get { return _source.SerialNumber; }
        }

        long _startTime = 0;

        /// <summary>
        /// Writes a root Properties element with one child per property, named by its ID and
        /// carrying its GUID. Under it, each element except OnePush and those with a Button
        /// interface is written, using the element's first interface and its GUIDs. Doubles use G17
        /// with the invariant culture so they read back exactly; interface types not listed write
        /// an empty string.
        /// </summary>
        public void SaveDeviceState(string filename)
        {
            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("Properties",
                from p in Properties
                select new XElement(p.ID.ToString(),
                        new XAttribute("Item", p.Guid.ToString()),
                               from i in (from e in p.Elements where e.ID != PropertyElementID.OnePush && !e.Interfaces.Any(itf => itf.ID == PropertyInterfaceID.Button) select e).Select(e => e.Interfaces.First())
                               select new XElement(i.Element.ID.ToString(),
                                   new XAttribute("Element", i.Element.Guid.ToString()),
                                   new XAttribute("Interface", i.Guid.ToString()),
                        i is AbsoluetValueInterface ? (i as AbsoluetValueInterface).Value.ToString("G17", CultureInfo.InvariantCulture) :
                        i is RangeInterface ? (i as RangeInterface).Value.ToString() :
                        i is SwitchInterface ? (i as SwitchInterface).Switch.ToString() :
                        i is ListValueInterface ? (i as ListValueInterface).Value.ToString() : ""))));
            doc.Save(@filename);
        }

        /// <summary>
        /// Entries are matched by GUID rather than by element name, and entries with no matching
        /// property, element or interface are skipped. A missing attribute throws
        /// NullReferenceException and a malformed GUID throws FormatException.
        /// </summary>
        public void LoadDevieState(string filename)
        {
            XDocument doc = XDocument.Load(@filename);
            // doc.Elements() yields only the root, so the next level is each property entry and
            // the innermost level each element entry.
            doc.Elements().ToList().ForEach(docPropertyElement =>
            {
                docPropertyElement.Elements().ToList().ForEach(docItemElement =>
                {
                    docItemElement.Elements().ToList().ForEach(docElement =>
                    {
                        if (Properties == null)
                            return;
                        var property = Properties.FirstOrDefault(p => p.Guid == Guid.Parse(docItemElement.Attribute("Item").Value));
                        if (property == null)
                            return;
                        var element = property.Elements.FirstOrDefault(e => e.Guid == Guid.Parse(docElement.Attribute("Element").Value));
                        if (element == null)
                            return;
                        var itf = element.Interfaces.FirstOrDefault(i => i.Guid == Guid.Parse(docElement.Attribute("Interface").Value));
                        itf?.Load(docElement.Value);
                    });
                });
            });
        }

        public string PipelineProfilerString
        {
            get { return _filterPipeline?.Pipeline?.ProfilerString; }
        }

        /// <summary>
        /// Resets every available, writable interface except those under the format, frame rate,
        /// binning, input channel, video norm and debug overlay properties, so the capture mode
        /// survives. An exception from one reset is swallowed, so the rest still run.
        /// </summary>
        public void ResetProperties()
        {
            Properties.Where(p => p.ID != PropertyID.VideoFormat && p.ID != PropertyID.Framerate && p.ID != PropertyID.BinningSkipping && p.ID != PropertyID.InputChannel && p.ID != PropertyID.VideoNorm && p.ID != PropertyID.DebugOverlay).ToList().ForEach(p =>
            {
                p.Elements.ToList().ForEach(e =>
                {
                    e.Interfaces.ToList().ForEach(i =>
                    {
                        try
                        {
                            if (i.Available && !i.ReadOnly)
                                i.Reset();
                        }
                        catch
                        {
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Reads the 32-bit pixel directly; CPU buffers are bottom-up, so with height 480 a pick at
        /// _my=0 reads row 479.
        /// </summary>
        unsafe void UpdateColorPickerCPU(FilterLibNet.Buffer buffer)
        {
            if (_updateColorPick)
            {
                using (var data = buffer.GetBufferData(AccesType.READ))
                {
                    _lastColor = *(int*)(data.Ptr + (VideoFormatCurrrent.Height - 1 - _my) * data.Stride + _mx * 4);
                }
                _updateColorPick = false;
            }
        }

        /// <summary>
        /// A 1x1 target is created on first use. The value read is what the previous request drew;
        /// then the current frame is drawn shifted by (-_mx,-_my) so the picked pixel lands at the
        /// origin, ready for the next request. The first request therefore returns the new target's
        /// initial content.
        /// </summary>
        private unsafe bool UpdateColorPicker(FilterLibNet.D3D11Device d3d11, FilterLibNet.Buffer buffer)
        {
            if (_updateColorPick)
            {
                TIS.Helper.InStackProfiler.StartSection("UpdateColorPicker");

                _updateColorPick = false;
                if (_colorPickTarget == null)
                    _colorPickTarget = _filterPipeline.CreateBuffer(1, 1, FilterLibNet.ImageType.Direct3D11, true);

                using (var bd = _colorPickTarget.GetBufferData(AccesType.READ))
                {
                    _lastColor = *(int*)bd.Ptr;
                }
                UpdateBuffer(d3d11, buffer, _colorPickTarget, 1f, 1f, -_mx, -_my);
                TIS.Helper.InStackProfiler.EndSection();
                return true;
            }
            return false;
        }

        private unsafe void UpdateHistogramImageCPU(FilterLibNet.Buffer buffer)
        {
            if (_updateHistogram)
            {
                if (_histImage == null)
                    _histImage = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
                // Nearest-neighbour downsampling to 256x256; for example, a width of 1024 gives sx
                // = 4, so output column 10 takes input column 40.
                float sx = (float)VideoFormatCurrrent.Width / 256.0f;
                float sy = (float)VideoFormatCurrrent.Height / 256.0f;
                var outImg = _histImage.LockBits(new Rectangle(0, 0, 256, 256), ImageLockMode.WriteOnly, _histImage.PixelFormat);
                byte* outPtr = (byte*)outImg.Scan0;
                using (var bd = buffer.GetBufferData(FilterLibNet.AccesType.READ))
                {
                    for (int y = 0; y < 256; y++)
                    {
                        int isy = (int)(y * sy);
                        // CPU buffers are bottom-up, so row isy is counted from the last one.
                        RGB32* inPtr = (RGB32*)(bd.Ptr + (bd.Height - 1 - isy) * bd.Stride);
                        RGB32* outIPtr = (RGB32*)(outPtr + y * outImg.Stride);
                        for (int x = 0; x < 256; x++)
                        {
                            int isx = (int)(x * sx);
                            outIPtr[x] = inPtr[isx];
                        }
                    }
                }
                _histImage.UnlockBits(outImg);
                _updateHistogram = false;
            }
        }

        /// <summary>
        /// Imports the C runtime memcpy for the raw 256x256 copy in UpdateHistogramImage.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
            public static unsafe extern void* MemCpy(void* dest, void* src, int count);
        }

        /// <summary>
        /// The target and the bitmap are created together and only once. The bitmap receives what
        /// the target held from the previous request, and then the current frame is drawn into the
        /// target, so the preview runs one request behind.
        /// </summary>
        private unsafe bool UpdateHistogramImage(FilterLibNet.D3D11Device d3d11, FilterLibNet.Buffer buffer)
        {
            if (_updateHistogram)
            {
                TIS.Helper.InStackProfiler.StartSection("UpdateHistogramImage");
                if (_histogramTarget == null)
                {
                    _histogramTarget = _filterPipeline.CreateBuffer(256, 256, FilterLibNet.ImageType.Direct3D11, true);
                    _histImage?.Dispose();
                    _histImage = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
                }

                var outImg = _histImage.LockBits(new Rectangle(0, 0, 256, 256), ImageLockMode.WriteOnly, _histImage.PixelFormat);
                using (var bd = _histogramTarget.GetBufferData(AccesType.READ))
                {
                    // Copies 256*256*4 = 262144 bytes in one block, so both sides must have a
                    // 1024-byte row stride.
                    NativeMethods.MemCpy((void*)outImg.Scan0, (void*)bd.Ptr, 256 * 256 * 4);
                }
                _histImage.UnlockBits(outImg);
                _updateHistogram = false;
                // Scales the frame down to the target size; for example, a width of 1920 gives sx
                // = 256/1920, about 0.133.
                float sx = 256.0f / buffer.Width;
                float sy = 256.0f / buffer.Height;

                UpdateBuffer(d3d11, buffer, _histogramTarget, sx, sy, 0, 0);
                TIS.Helper.InStackProfiler.EndSection();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws buffer into target with nearest filtering, using a scale and an offset; the matrix
        /// is pushed and popped so the scale does not leak into later pipeline drawing.
        /// </summary>
        private void UpdateBuffer(FilterLibNet.D3D11Device d3d11, FilterLibNet.Buffer buffer, FilterLibNet.Buffer target, float sx, float sy, float tx, float ty)
        {
            d3d11.SetFilter(FilterLibNet.D3D11Device.FilterMode.NEAREST);

            d3d11.PushMatrix();
            d3d11.Scale(sx, sy);
            d3d11.UpdateMatrix();

            d3d11.SetTarget(target);
            d3d11.SetViewport(0, 0, target.Width, target.Height);
            d3d11.SetKernel(null);
            d3d11.DrawBuffer(buffer, tx, ty);

            d3d11.PopMatrix();
            d3d11.CopyResource(target);
        }

        /// <summary>
        /// The fields are nulled so the next color-pick or histogram request creates new targets.
        /// </summary>
        private void DisposeBuffers()
        {
            if (_colorPickTarget != null)
            {
                _colorPickTarget.Dispose();
                _colorPickTarget = null;
            }
            if (_histogramTarget != null)
            {
                _histogramTarget.Dispose();
                _histogramTarget = null;
            }
        }

        /// <summary>
        /// Same cleanup as Dispose, except that the source is left open.
        /// </summary>
        private void Release()
        {
            DisposeBuffers();
            if (_histImage != null)
            {
                _histImage.Dispose();
                _histImage = null;
            }
            if (_filterPipeline != null)
                _filterPipeline.ClosePipeline();
        }

        /// <summary>
        /// An exception from Available or Values counts as unavailable, and so does an empty value
        /// list.
        /// </summary>
        private bool GetListValueInterfaceAvailable(ListValueInterface itf)
        {
            try
            {
                return itf != null && itf.Available && itf.Values.Count() > 0;
            }
            catch
            {
                return false;
            }
        }

        volatile bool _disposed = false;
        /// <summary>
        /// _disposed makes a second call do nothing; GPU targets and the bitmap are freed before
        /// the source is disposed and the pipeline closed.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                DisposeBuffers();
                if (_histImage != null)
                {
                    _histImage.Dispose();
                    _histImage = null;
                }
                if (_source != null)
                    _source.Dispose();
                if (_filterPipeline != null)
                    _filterPipeline.ClosePipeline();
            }
        }

        /// <summary>
        /// _livePauseCopy is the raw frame kept when a pause was requested, used for snaps while
        /// paused; _livePauseNextFrame is the pause request that the next frame consumes.
        /// </summary>
        ImageDescriptor _livePauseCopy;
        volatile bool _livePauseNextFrame = false;
    }
}
