/*
 * Exposes the device frame rate as a one-element list property whose choices are the rates the
 * control reports, written with a dot as decimal separator. A nested list interface holds those
 * strings, a string-to-rate lookup, a default and the selected entry. Update rebuilds them from
 * the device and selects the rate nearest 30. Each accepted selection writes the mapped rate to
 * the device, stopping and restarting live video around the write when it was running.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageSource
{
  public class ICFramerateProperty : ICProperty
  {
    class FramerateListInterface : ICPropertyInterface, ListValueInterface
    {
      private ICImageSource _source = null;
      string _value = null;
      string _default = null;
      List<string> _values = new List<string>();

      /// <summary>
      /// Turns each displayed string back into the float written to the device; stays null until
      /// Update finds a valid device that reports frame rates.
      /// </summary>
      Dictionary<string, float> _fpsDict = null;

      public override bool Available
      {
        get
        {
          return true;
        }
      }

      public override bool ReadOnly
      {
        get
        {
          return false;
        }
      }

      public FramerateListInterface(ICPropertyElement element)
        : base(element, PropertyInterfaceID.MapStrings)
      {
        Guid = Guid.Parse("{2073909F-C0FC-4BAB-9724-078EFE771580}");
        element.Name = "Framerate";
        ICProperty property = element.Property as ICProperty;
        _source = property.Source as ICImageSource;
        Update();
      }

      //Implementation of ListValueInterface
      #region ListValueInterface
      public string Value
      {
        get
        {
          return _value;
        }

        set
        {
          try
          {
            // An invalid device, or an exception from this check, leaves the selection unchanged
            // without error, while an unknown string throws.
            if (!_source.DeviceValid)
            {
              return;
            }
          }
          catch
          {
            return;
          }

          if (!_values.Contains(value))
          {
            throw new Exception("Framerate does not Exist");
          }

          // A listener cancelling the before-change event leaves both the stored value and the
          // device untouched.
          if (OnPropertyChange().Cancel)
          {
            return;
          }

          var live = _source.LiveVideoRunning;

          if (live)
          {
            _source.StopLive();
          }

          _value = value;
          _source.IC.DeviceFrameRate = _fpsDict[_value];
          System.Console.WriteLine("ICImagingControl::DeviceFrameRate");

          if (live)
          {
            _source.StartLive();
          }

          OnPropertyChanged();
        }
      }

      public string Default
      {
        get
        {
          return _default;
        }
      }

      public IEnumerable<string> Values
      {
        get
        {
          return _values.ToList();
        }
      }

      #endregion

      public override void Update()
      {
        if (_source.DeviceValid && _source.IC.DeviceFrameRateAvailable)
        {
          var rates = _source.IC.DeviceFrameRates.ToList();

          // Commas become dots so keys look alike in every culture, e.g. a rate printed as 29,97
          // becomes the key 29.97. Two rates that print alike would make ToDictionary throw.
          _fpsDict = rates.ToDictionary(fps => fps.ToString().Replace(",", "."));
          _values = rates.Select(fps => fps.ToString().Replace(",", ".")).ToList();

          _default = rates.Max().ToString().Replace(",", ".");
          // Goes through the Value setter, so the change events fire and live video may restart.
          // Example: rates 15, 25, 60 give distances 15, 5, 30, so 25 is chosen; on a tie the
          // earlier list entry wins.
          Value = _values.OrderBy(item => Math.Abs(30 - _fpsDict[item])).First();
        }
      }

      public override void Reset()
      {
        Value = Default;
      }
    }

    public ICFramerateProperty(ICImageSource source)
      : base(source, PropertyID.Framerate, Guid.Parse("{EEF737AF-D7ED-46E2-AD34-7790FB095458}"), "Virtual")
    {
      var resInterfaces = new List<PropertyInterface>();
      Elements = new List<ICPropertyElement>()
      {
        new ICPropertyElement(this,PropertyElementID.Value,resInterfaces, Guid.Parse("{27F458CC-15FD-4FD7-B968-9CABB71FC457}"))
      };

      // resInterfaces is the same list instance given to the element, so the interface is added
      // after the element exists, which its constructor needs to reach Property and Source.
      resInterfaces.Add(new FramerateListInterface(Elements.First() as ICPropertyElement));
    }
  }
}
