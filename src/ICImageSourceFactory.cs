/*
 * Lists the capture devices reported by a lazily created ICImagingControl, skips names on an
 * ignore list and records a serial for each. The list is rebuilt, and DeviceListChnaged raised,
 * whenever the control reports a device list change. CreateSource opens an ICImageSource by
 * display name "name (serial)" or by bare device name. One lock guards the name list and serial
 * map across rebuilds, lookups and enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TIS.Imaging;
using System.Collections.Concurrent;
using System.IO.Compression;
using FilterLibNet;

namespace ImageSource
{
  public class ICImageSourceFactory : ImageSourceFactory
  {
    private TIS.Imaging.ICImagingControl _ic = null;

    /// <summary>
    /// Matched as a case-insensitive substring, so any device whose name contains mc4 in any case
    /// is skipped.
    /// </summary>
    private List<string> IgnoreList = new List<string>
      {
        "mc4"
      };

    Dictionary<string, string> _serialDict = null;
    List<string> _devices = null;
    object _deviceListLock = new object();

    public event EventHandler<DeviceListChangedEventArgs> DeviceListChnaged;
    protected void OnDeviceListChanged()
    {
      if(DeviceListChnaged != null)
      {
        // Handlers get a copy, so later rebuilds don't change the list they received.
        DeviceListChnaged(this, new DeviceListChangedEventArgs()
        {
          DeviceList = _devices.ToList()
        });
      }
    }

    public string FileFilter
    {
      get
      {
        return string.Empty;
      }
    }

    private void UpdateDeviceList()
    {
      lock(_deviceListLock)
      {
        // Fresh collections per rebuild; a device that throws, such as a duplicate name failing in
        // Add, is logged and left out while the rest still load.
        _serialDict = new Dictionary<string, string>();
        _devices = new List<string>();

        foreach(var device in IC.Devices)
        {
          try
          {
            if(!IgnoreList.Any(s => device.Name.ToUpper().Contains(s.ToUpper())))
            {
              string serial = string.Empty;
              device.GetSerialNumber(out serial);
              if(string.IsNullOrEmpty(serial))
              {
                serial = SerialFromName(device.Name);
              }

              _serialDict.Add(device.Name, serial);
              _devices.Add(device.Name);
            }
          }
          catch(Exception ex)
          {
            Util.Log.WriteException(ex);
          }

          IC.Device = "";
        }
      }
    }

    public static string SerialFromName(string name)
    {
      // Math.Abs throws OverflowException when the hash is int.MinValue.
      return Math.Abs(name.GetHashCode()).ToString();
    }

    public string GetDeviceSerialNumber(string name)
    {
      lock(_deviceListLock)
      {
        if(_serialDict.ContainsKey(name))
        {
          return _serialDict[name];
        }
      }

      return string.Empty;
    }

    private TIS.Imaging.ICImagingControl IC
    {
      get
      {
        if(_ic == null)
        {
          _ic = new TIS.Imaging.ICImagingControl();
        }

        return _ic;
      }
    }

    public ICImageSourceFactory()
      : base()
    {
      UpdateDeviceList();
      IC.DeviceListChanged += (s, e) =>
      {
        UpdateDeviceList();
        OnDeviceListChanged();
      };
    }

    public ImageSource CreateSource(string name, ImageSourceEventContext context)
    {
      lock(_deviceListLock)
      {
        //This really is a terrible hack, but this way we do not have to save the device name in the cfg file.
        //In the future we need to save the serial number in the config file.
        try
        {
          // Example: an entry "Cam" with serial "123" matches the name "Cam (123)". First throws
          // InvalidOperationException when nothing matches, and the catch then accepts a bare
          // device name.
          var serialItem = _serialDict.First(kv => kv.Key + " (" + kv.Value + ")" == name);
          return new ICImageSource(serialItem.Key, context);
        }
        catch(InvalidOperationException)
        {
          if(_devices.Contains(name))
          {
            return new ICImageSource(name, context);
          }
          else
          {
            throw new Exception("Device does not exist.");
          }
        }
      }
    }

    public IEnumerable<string> Sources
    {
      get
      {
        // The lock is taken at the first MoveNext and held until enumeration ends or is disposed,
        // so a rebuild waits for consumers.
        lock(_deviceListLock)
        {
          foreach(var name in _devices)
          {
            yield return name;
          }
        }
      }
    }
  }
}
