/*
 * Opens one named camera through an ICImagingControl and reads driver and camera information to
 * set device class, Bayer layout and color matrix. It attaches a frame sink whose filter container
 * runs the WDR filter and, for one device subclass, a polarization filter, then passes frames on
 * as image-ready events. The WDR filter must exist before the sink is built, and the property list
 * with its VCDUtil helper before WDR state is synced. Once UpdatePropertyEvents hooks them,
 * property interface events drive the filters and reach the event context.
 */
using System;
using System.Windows.Forms;

using System.Drawing.Imaging;
using TIS.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using ImageSource.COM;
using FilterLibNet;
using System.Xml.Linq;
using System.Linq;

namespace ImageSource
{
  public class ICImageSource : ImageSource
  {
    private static class NativeMethods
    {
      [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
      public static extern unsafe void* MemCpy(void* dest, void* src, int count);
    }

    public List<Property> PropertyList { get; private set; }

    private TIS.Imaging.ICImagingControl _ic = null;
    private ImageSourceEventContext _eventContext = null;

    /// <summary>
    /// The one instance handed to every FrameFilterContainer that CreateSink builds, so settings
    /// made by AutoWDR and RemapMultiFrameOutputModeProperty survive sink rebuilds.
    /// </summary>
    WdrFilter _wdrFilter = null;
    /// <summary>
    /// Stays null except for the device subclass handled in SetInternalDevice; itf_PropertyChanged
    /// only touches it when it is set.
    /// </summary>
    PolarizationFilter _polarizationFilter = null;

    private bool _autoWDR = false;
    /// <summary>
    /// True while the AutoWDR setter rewrites the multi-frame-output settings;
    /// RemapMultiFrameOutputModeProperty returns early during that time.
    /// </summary>
    private bool _blockMfoRemap = false;

    /// <summary>
    /// These fields are filled by PrepareWDRSpecificProperties and written back by
    /// ResetWDRSpecificProperties; they hold device values only after a Prepare call.
    /// </summary>
    private bool _tonemappingWasEnabled;
    private bool gainAuto;
    private bool exposureAuto;
    private float lastGainValue;
    private int lastReferenceValue;
    private bool lastWbSwitch;

    private VCDUtil VCDUtil;

    public bool IsSony13MP { get; private set; }
    public DeviceType DeviceType { get; private set; }
    public DeviceClass DeviceClass { get; private set; }
    public string SerialNumber { get; private set; }

    private string _deviceName = String.Empty;

    public ICImageSource(string name, ImageSourceEventContext eventContext)
      : base()
    {
      _eventContext = eventContext;
      _eventContext.OnDevicePrepare();

      // Created before SetInternalDevice because CreateSink passes it to the filter container.
      _wdrFilter = new WdrFilter(this);

      SetInternalDevice(name);

      InitProperties();

      // InitProperties creates VCDUtil, which InitWDR reads, so these two calls cannot swap.
      InitWDR();

      _eventContext.OnDevicePrepared();
    }

    public TIS.Imaging.ICImagingControl IC
    {
      get
      {
        return _ic;
      }
    }

    /// <summary>
    /// Dispose nulls the control, so after it DeviceValid, LiveVideoRunning, StartLive, StopLive
    /// and Properties throw ObjectDisposedException through this check.
    /// </summary>
    private void ValidateDevice()
    {
      if(_disposed || _ic == null)
      {
        throw new ObjectDisposedException("Object disposed");
      }
    }

    public override string ToString()
    {
      return _ic.Device;
    }

    private void SetInternalDevice(string name)
    {
      Util.Log.WriteLine("SetInternalDevice");
      if(string.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException("Invalid device name.");
      }

      _deviceName = name;
      _ic = new TIS.Imaging.ICImagingControl { OverlayBitmapPosition = TIS.Imaging.PathPositions.None }; // create the ICImagingControl object
      // The name must equal an enumerated device name exactly, otherwise construction fails.
      if(!_ic.Devices.Any(device => device.Name == name))
      {
        throw new Exception("Device does not exist.");
      }

      _ic.Device = name;

      // Any exception in this block, CreateSink included, becomes a generic open failure and the
      // original exception is dropped. When the device is not valid nothing below runs, so no sink
      // is made and no handlers are attached.
      try
      {
        if(_ic.DeviceValid)
        {
          string serialNumber = string.Empty;
          if(_ic.DeviceCurrent.GetSerialNumber(out serialNumber))
          {
            this.SerialNumber = serialNumber;
          }
          else
          {
            // Without a readable serial, a number derived from the name is used, the same one the
            // factory uses when listing devices.
            this.SerialNumber = ICImageSourceFactory.SerialFromName(name);
          }

          try
          {
            var devDriverInfo = new global::ImageSource.TISDriverInfoPropertySet(_ic.DeviceCurrent.GetInternalInterface<IKSPropertySet>());
            var devCamInfo = CameraInfo.CameraInformation.Get(_ic.DeviceCurrent.GetInternalInterface<object>());

            LogDeviceInfo(devDriverInfo, devCamInfo);

            this.DeviceType = devDriverInfo.DeviceType;
            this.DeviceClass = devDriverInfo.DeviceClass;

            // Converter and HD-SDI classes skip the subclass checks; every other class may get the
            // polarization filter or the flag set below.
            switch(devDriverInfo.DeviceClass)
            {
              case DeviceClass.USBCONVERTER_CONEXANT:
              case DeviceClass.HDSDI:
                break;

              default:
                switch(devDriverInfo.DeviceSubClass)
                {
                  // The DMx 27BG01 has a filter that allows the horizontal or the vertical polarization to pass through.
                  // All other polarization angles are influenced by the mixture of the horizontal and vertical intensities.
                  // In order to calculate the correct intensity and color values, we need a debayering.
                  // This needs to take place before the wdr.
                  case 37889:
                    _polarizationFilter = new PolarizationFilter();
                    break;

                  case 33799:
                  case 33863:
                  case 33879:
                    IsSony13MP = true;
                    break;
                }
                break;
            }
            // Both lookups run only when driver and camera information were read; a failure lands
            // in the catch, which also keeps the identity color matrix.
            UpdateBayerFormat(devDriverInfo, devCamInfo);
            UpdateColorMatrix(devDriverInfo, devCamInfo);

          }
          catch
          {
            this.DeviceType = global::ImageSource.DeviceType.Sensor_Bayer;
            this.DeviceClass = global::ImageSource.DeviceClass.UVC;
            //Somtimes we cannot get the driver properies or camera information.
            //This will happen when we have an old firmware or driver.
            //We have to assume Bayer in this case.
            this.BayerFormat = global::ImageSource.BayerFormat.RGGB;
            IsSony13MP = false;
          }

          // The sink's frame type follows the current video format, so it is built only after the
          // device has been selected.
          CreateSink();

          // don't show the live video in a window
          _ic.LiveDisplay = false;
          // don't show overlay path onlive image
          _ic.OverlayBitmapPosition = TIS.Imaging.PathPositions.None;

          // we want to know as a device was lost (e.g. unplugged)
          _ic.DeviceLost += _ic_DeviceLost;
          _ic.ImageAvailableExecutionMode = default(EventExecutionMode);
          _ic.DeviceLostExecutionMode = default(EventExecutionMode);
        }
      }
      catch
      {
        throw new Exception("Failed to open video capture device.");
      }
    }

    /// <summary>
    /// Identity 3x3 matrix, replaced only when UpdateColorMatrix sees camera info device type 4.
    /// </summary>
    float[] _colorMatrix = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
    public float[] ColorMatrix
    {
      get
      {
        return _colorMatrix;
      }
    }

    private void UpdateColorMatrix(global::ImageSource.TISDriverInfoPropertySet driverInfo, CameraInfo.ICameraInformation camInfo)
    {
      if(camInfo.DeviceType == (CameraInfo.DeviceType)4)
      {
        _colorMatrix = ColorMatrixInfo.GetColorMatrix(_ic.Device, camInfo.SensorType, driverInfo.DeviceSubClass);
      }
    }

    private void UpdateBayerFormat(global::ImageSource.TISDriverInfoPropertySet driverInfo, CameraInfo.ICameraInformation camInfo)
    {
      if(camInfo.DeviceType == CameraInfo.DeviceType.Mono)
      {
        this.BayerFormat = global::ImageSource.BayerFormat.MONO;
      }
      else
      {
        // -2 falls back to a table lookup by device name, sensor and subclass; 0 to 3 give BGGR,
        // GBRG, GRBG and RGGB; any other value is treated as mono.
        switch(driverInfo.ColorEnhancePropValue)
        {
          //Old, but supported cameras do not have the ColorEnhancePropValue. Therefore, the format is looked up.
          case -2:
            {
              this.BayerFormat = BayerPatternInfo.GetBayerFormat(_ic.Device, camInfo.SensorType, driverInfo.DeviceSubClass);
            }
            break;
          case 0:
            this.BayerFormat = global::ImageSource.BayerFormat.BGGR;
            break;
          case 1:
            this.BayerFormat = global::ImageSource.BayerFormat.GBRG;
            break;
          case 2:
            this.BayerFormat = global::ImageSource.BayerFormat.GRBG;
            break;
          case 3:
            this.BayerFormat = global::ImageSource.BayerFormat.RGGB;
            break;
          default:
            this.BayerFormat = global::ImageSource.BayerFormat.MONO;
            break;
        }
      }
    }

    private void LogDeviceInfo(global::ImageSource.TISDriverInfoPropertySet driverInfo, CameraInfo.ICameraInformation camInfo)
    {
      int pixDepth = driverInfo.ColorEnhancePropValue;
      // Indexed by 2 plus ColorEnhancePropValue, so -2 logs "Not Supported", -1 "MONO", 0 "BGGR"
      // and 3 "RGGB", in line with UpdateBayerFormat; values outside -2..3 throw
      // IndexOutOfRangeException.
      string[] bayerPattern = { "Not Supported", "MONO", "BGGR", "GBRG", "GRBG", "RGGB" };

      Util.Log.WriteLine("ModelName: " + driverInfo.ModelName);
      Util.Log.WriteLine("DeviceClass: " + driverInfo.DeviceClass);
      Util.Log.WriteLine("DeviceSubClass: " + driverInfo.DeviceSubClass);
      Util.Log.WriteLine("Driver Version: " + driverInfo.DriverVersion.ToString());
      Util.Log.WriteLine("Sensor: " + bayerPattern[2 + pixDepth] + "(" + camInfo.DeviceType.ToString() + ")");
      Util.Log.WriteLine("-------------------------------------------------------------");
    }

    private void CreateSink()
    {
      // The old sink is disposed before being replaced, since this runs again on every video
      // format change.
      _ic.Sink?.Dispose();
      FrameHandlerSink frameHandlerSink = null;
      // Y16 and Y800 keep their own subtype, RGB6 stays RGB6, and any other format is delivered as
      // RGB32.
      if(_ic.VideoFormatCurrent.FrameType.Subtype == TIS.Imaging.MediaSubtypes.Y16 ||
          _ic.VideoFormatCurrent.FrameType.Subtype == TIS.Imaging.MediaSubtypes.Y800)

      {
        frameHandlerSink = new TIS.Imaging.FrameHandlerSink(false, 0, new TIS.Imaging.FrameType(_ic.VideoFormatCurrent.FrameType.Subtype));
        _ic.Sink = frameHandlerSink;
      }
      else if(_ic.VideoFormatCurrent.FrameType.FourCC == "RGB6")
      {
        frameHandlerSink = new TIS.Imaging.FrameHandlerSink(false, 0, new TIS.Imaging.FrameType("RGB6"));
        _ic.Sink = frameHandlerSink;
      }
      else
      {
        frameHandlerSink = new TIS.Imaging.FrameHandlerSink(false, 0, new TIS.Imaging.FrameType("RGB32"));
        _ic.Sink = frameHandlerSink;
      }

      //Create instance of FrameFilterContainer
      FrameFilterContainer filterContainer = new FrameFilterContainer(_wdrFilter, _polarizationFilter, _ic.Device);
      filterContainer.ImageAvailable += _ic_ImageAvailable;

      frameHandlerSink.FrameFilters.Add(_ic.FrameFilterCreate(filterContainer));
    }

    private void InitProperties()
    {
      PropertyList = ICPropertyFactory.CreateProperties(this);
      _properties = PropertyList;

      // Put at index 0 so binning/skipping comes first; _properties refers to the same list, so
      // nothing is copied.
      PropertyList.Insert(0, new ICBinningSkippingProperty(this));
      _properties = PropertyList;

      VCDUtil = new VCDUtil(this);
    }

    /// <summary>
    /// Subscribes to every interface of every element of every property; until this runs no
    /// property change reaches the filters or the event context.
    /// </summary>
    public void UpdatePropertyEvents()
    {
      foreach(var property in Properties)
      {
        foreach(var element in property.Elements)
        {
          foreach(var itf in element.Interfaces)
          {
            itf.PropertyBeforeChange += itf_PropertyChange;
            itf.PropertyChanged += itf_PropertyChanged;
            itf.PropertyChanging += itf_PropertyChanging;
            if(itf is ICPropertyInterface)
            {
              (itf as ICPropertyInterface).PropertyInvalid += itf_PropertyInvalid;
            }
          }
        }
      }
    }

    private void itf_PropertyInvalid(object sender, PropertyUpdateEventArgs e)
    {
      _eventContext.OnPropertyInvalid(e);
    }

    private void _ic_DeviceLost(object sender, TIS.Imaging.ICImagingControl.DeviceLostEventArgs e)
    {
      _eventContext.OnDeviceLost(new DeviceLostEventArgs(this)
      {
        DeviceName = _deviceName
      });
    }

    private void InitWDR()
    {
      // Initial WDR filter state is taken from whatever the device reports for multi-frame output.
      RemapMultiFrameOutputModeProperty();
    }

    public bool AutoWDR
    {
      get
      {
        return _autoWDR;
      }

      set
      {
        if(_autoWDR != value)
        {
          _blockMfoRemap = true;

          // With multi-frame output the device settings and the WDR filter are switched together;
          // without it only highlight reduction and tonemapping are toggled on the device.
          if(VCDUtil.MfoAvailable)
          {
            if(value)
            {
              //Auto exposure will set the Exposure Auto reference to high.
              //This leads to problesm ins auto wdr, therefore it is set to some low value in auto wdr.
              //In case a user has changed this property before auto wdr is activated, we need to save this.

              _tonemappingWasEnabled = VCDUtil.TonemappingEnabled;

              //We always have the tonemapping enabled in AUTO WDR Mode.
              //This preserved highlights that may ve too dark without tonemapping.
              VCDUtil.TonemappingEnabled = true;
              VCDUtil.TonemappingIntensity = 1.5f;
            }
            else
            {
              // Puts back the tonemapping state saved when auto WDR was switched on.
              VCDUtil.TonemappingEnabled = _tonemappingWasEnabled;
            }

            VCDUtil.MfoEnabled = value;
            VCDUtil.MfoStacking = value;
            VCDUtil.MfoAuto = value;

            // Buffer count read back from the device after the MFO settings above were written.
            _wdrFilter.BufferCount = VCDUtil.MfoBufferCount;
            _wdrFilter.Stacking = value;
            _wdrFilter.Enabled = value;
            _wdrFilter.AutoExposure = value;

            // The outer check guarantees a transition, so Prepare runs on off-to-on and Reset on
            // on-to-off, capturing saved values before restoring them.
            if(!_autoWDR & value)
            {
              PrepareWDRSpecificProperties();
            }
            else if(_autoWDR && !value)
            {
              ResetWDRSpecificProperties();
            }
          }
          else
          {
            VCDUtil.HighlightReduction = value;
            VCDUtil.TonemappingEnabled = value;
          }

          // Stored only after the checks above, which compare against the old value.
          _autoWDR = value;

          _blockMfoRemap = false;
        }
      }
    }

    /// <summary>
    /// Saves and turns off auto exposure, auto gain and auto white balance, saves gain and sets it
    /// to 0, saves the exposure auto reference and sets it to 128, and sets brightness to 0.
    /// Settings the device lacks are skipped.
    /// </summary>
    private void PrepareWDRSpecificProperties()
    {
      if(VCDUtil.ExposureSwitchItf != null)
      {
        exposureAuto = VCDUtil.ExposureSwitchItf.Switch;
        VCDUtil.ExposureSwitchItf.Switch = false;
      }

      if(VCDUtil.GainSwitchItf != null)
      {
        gainAuto = VCDUtil.GainSwitchItf.Switch;
        VCDUtil.GainSwitchItf.Switch = false;
      }

      if (VCDUtil.GainInterface != null)
      {
        lastGainValue = VCDUtil.GainValue;
        VCDUtil.GainValue = 0;
      }

      var referenceItf = (RangeInterface)VCDUtil.FindInterface(PropertyID.Exposure, PropertyElementID.AutoReference, PropertyInterfaceID.Range);
      if(referenceItf != null)
      {
        lastReferenceValue = referenceItf.Value;
        referenceItf.Value = 128;
      }

      VCDUtil.BrightnessValue = 0;
      var wbAutoItf = (SwitchInterface)VCDUtil.FindInterface(PropertyID.WhiteBalance, PropertyElementID.Auto, PropertyInterfaceID.Switch);
      if(wbAutoItf != null)
      {
        lastWbSwitch = wbAutoItf.Switch;
        wbAutoItf.Switch = false;
      }
    }

    /// <summary>
    /// Writes back what PrepareWDRSpecificProperties saved; without a preceding Prepare it writes
    /// the fields' defaults, false and 0.
    /// </summary>
    private void ResetWDRSpecificProperties()
    {
      if(VCDUtil.ExposureSwitchItf != null)
      {
        VCDUtil.ExposureSwitchItf.Switch = exposureAuto;
      }

      if(VCDUtil.GainSwitchItf != null)
      {
        VCDUtil.GainSwitchItf.Switch = gainAuto;
      }


      if (VCDUtil.GainInterface != null)
      {
        VCDUtil.GainValue = lastGainValue;
      }

      var referenceItf = (RangeInterface)VCDUtil.FindInterface(PropertyID.Exposure, PropertyElementID.AutoReference, PropertyInterfaceID.Range);
      if(referenceItf != null)
      {
        referenceItf.Value = lastReferenceValue;
      }

      var wbAutoItf = (SwitchInterface)VCDUtil.FindInterface(PropertyID.WhiteBalance, PropertyElementID.Auto, PropertyInterfaceID.Switch);
      if(wbAutoItf != null)
      {
        wbAutoItf.Switch = lastWbSwitch;
      }
    }

    //It is not defined in which order properties have to be set.
    //Therefore, mfoSwitch, mfoAuto, mfoStacking and mfoBufferCount may change their order.
    private void RemapMultiFrameOutputModeProperty()
    {
      // Set by the AutoWDR setter so its own writes don't re-drive the filter mid-update.
      if(_blockMfoRemap)
      {
        return;
      }

      //If PropertyID==MultiFrameOutputMode and ElementID==value => mfoSwitch => enable
      //If PropertyID==MultiFrameOutputMode and ElementID==auto => mfoAuto
      //If PropertyID==MultiFrameOutputMode and ElementID==stacking => mfoStacking
      //If PropertyID==MultiFrameOutputMode and ElementID==buffer => mfoBufferCount
      if(VCDUtil.MfoAvailable)
      {
        // While MFO is on, the filter copies auto, stacking and buffer count from the device.
        if(VCDUtil.MfoEnabled)
        {
          _wdrFilter.Enabled = true;
          _wdrFilter.AutoExposure = VCDUtil.MfoAuto;
          _wdrFilter.Stacking = VCDUtil.MfoStacking;
          _wdrFilter.BufferCount = VCDUtil.MfoBufferCount;
        }
        //If auto and stacking are both disabled, use the MultiFrameOutputMode to toggle the wdr on and off.
        else if(!VCDUtil.MfoEnabled ||
          (!VCDUtil.MfoAuto && !VCDUtil.MfoStacking))
        {
          // Reached only when MfoEnabled is false, so the filter is off whenever MFO is off,
          // whatever auto and stacking say.
          _wdrFilter.Enabled = false;
        }
      }
    }

    /// <summary>
    /// For the multi-frame-output Value element the sender is cast to SwitchInterface; turning it
    /// on saves and overrides exposure settings, turning it off restores them, and any element
    /// change then resyncs the WDR filter. Every change is forwarded to the event context last.
    /// </summary>
    void itf_PropertyChanged(object sender, PropertyUpdateEventArgs e)
    {
      if(e.PropertyID == PropertyID.MultiFrameOutputMode)
      {
        if(e.ElementID == PropertyElementID.Value)
        {
          if(((SwitchInterface)sender).Switch)
          {
            PrepareWDRSpecificProperties();
          }
          else
          {
            ResetWDRSpecificProperties();
          }
        }

        RemapMultiFrameOutputModeProperty();
      }

      if(_polarizationFilter != null)
      {
        if(e.PropertyID == PropertyID.Polarization)
        {
          if(e.ElementID == PropertyElementID.Value)
          {
            // For polarization elements e.Value carries the changed interface.
            SwitchInterface switchItf = (SwitchInterface)e.Value;
            if(switchItf != null)
            {
              _polarizationFilter.Enabled = switchItf.Switch;
            }
          }
          else if(e.ElementID == PropertyElementID.ViewMode)
          {
            ListValueInterface viewItf = (ListValueInterface)e.Value;
            if(viewItf != null)
            {
              _polarizationFilter.ViewMode = viewItf.Value;
            }
          }
        }
      }

      _eventContext.OnPropertyChanged(e);
    }

    void itf_PropertyChange(object sender, PropertyUpdateEventArgs e)
    {
      _eventContext.OnPropertyBeforeChange(e);
    }

    /// <summary>
    /// A video format change rebuilds the sink before listeners are told, so the sink's frame type
    /// matches VideoFormatCurrent.
    /// </summary>
    void itf_PropertyChanging(object sender, PropertyUpdateEventArgs e)
    {
      switch(e.PropertyID)
      {
        case PropertyID.VideoFormat:
          CreateSink();
          break;
      }
      _eventContext.OnPropertyChanging(e);
    }

    /// <summary>
    /// Frames are dropped unless StartLive has set the running flag.
    /// </summary>
    private void _ic_ImageAvailable(object sender, ImageReadyEventArgs e)
    {
      if(_liveVideoRunning)
      {
        _eventContext.OnImageReady(e);
      }
    }

    public bool LivePause
    {
      get
      {
        return _ic.LivePause;
      }
      set
      {
        _ic.LivePause = value;
      }
    }

    public BayerFormat BayerFormat
    { get; private set; }

    public bool DeviceValid
    {
      get
      {
        ValidateDevice();
        return _ic.DeviceValid;
      }
    }

    /// <summary>
    /// Set by StartLive and cleared by StopLive; volatile so the frame handler sees writes from
    /// other threads.
    /// </summary>
    volatile bool _liveVideoRunning = false;
    public bool LiveVideoRunning
    {
      get
      {
        ValidateDevice();
        // Reflects the control's own state, not _liveVideoRunning.
        return _ic.DeviceValid && _ic.LiveVideoRunning;
      }
    }

    public void StartLive()
    {
      ValidateDevice();
      if(_ic.DeviceValid && !_ic.LiveVideoRunning)
      {
        _eventContext.OnLiveStart();
        _ic.LiveStart();
        System.Console.WriteLine("ICImagingControl::StartLive");
        _eventContext.OnLiveStarted();
      }

      // Set even when the device is invalid or was already running.
      _liveVideoRunning = true;
    }

    public void StopLive()
    {
      ValidateDevice();
      // Cleared before stopping so frames arriving during the stop are no longer forwarded;
      // exceptions from stopping are swallowed.
      _liveVideoRunning = false;
      if(_ic.DeviceValid && _ic.LiveVideoRunning)
      {
        try
        {
          _eventContext.OnLiveStop();
          _ic.LiveStop();
          System.Console.WriteLine("ICImagingControl::StopLive");
        }
        catch
        { }
      }
    }

    IEnumerable<Property> _properties;
    public IEnumerable<Property> Properties
    {
      get
      {
        ValidateDevice();
        return _properties;
      }
    }

    #region IDisposable Members
    private bool _disposed = false;
    protected virtual void Dispose(bool disposing)
    {
      // Later calls return at once, so the control is released only once.
      if(_disposed)
      {
        return;
      }

      if(disposing)
      {
        if(_ic != null)
        {
          if(_ic.LiveVideoRunning)
          {
            _ic.LiveStop();
          }

          //for some reason is not disposed before the device.
          var sink = _ic.Sink;
          // The sink is detached from the control and disposed before the control itself.
          _ic.Sink = null;
          sink.Dispose();

          _ic.Dispose();
          _ic = null;

          // Forces a collection and waits for finalizers once the control is released.
          System.GC.Collect();
          System.GC.WaitForPendingFinalizers();
        }
      }
      _disposed = true;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
