/*
 * Adds Auto and Stacking elements to an existing multi-frame-output property, each holding one
 * switch interface. The switches keep state in memory only: Update reads nothing from the device,
 * both start false, and Reset returns them to false. Each reports itself available only while the
 * property's Value switch is on. A write raises the cancellable before-change event, then the
 * changed event, through which ICImageSource, once subscribed, resyncs its WDR filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TIS.Imaging;

namespace ImageSource
{
  public static class ICMultiFrameOutput_Elements
  {
    /// <summary>
    /// Element ids; the interface ids follow below.
    /// </summary>
    static Guid ICMultiFrameOutputAutoElement = Guid.Parse("{ec1b57e6-2592-4a35-85d8-f6932b4eac6f}");
    static Guid ICMultiFrameOutputStackingElement = Guid.Parse("{eaa69b63-1876-4408-80d9-e69407a9df07}");

    static Guid ICMultiFrameOutputAutoInterface = Guid.Parse("{2bdba8e8-b58a-48d1-b25f-106b2d9b0bf9}");
    static Guid ICMultiFrameOutputStackingInterface = Guid.Parse("{4416774f-343a-4024-9929-7fb30a5e0ea7}");

    private class ICMultiFrameOutputAutoItf : ICPropertyInterface, SwitchInterface
    {
      private ICImageSource _source = null;
      bool _value = false;
      bool _default = false;
      /// <summary>
      /// Found once in the constructor; Available reads its current state each time.
      /// </summary>
      SwitchInterface _multiFrameOutputModeSwitch;

      public override bool Available
      {
        get
        {
          return _multiFrameOutputModeSwitch.Switch;
        }
      }

      public override bool ReadOnly
      {
        get
        {
          return false;
        }
      }

      public ICMultiFrameOutputAutoItf(Property multiFrameOutputProperty, ICPropertyElement element, Guid guid)
        : base(element, PropertyInterfaceID.Switch)
      {
        Guid = guid;
        element.Name = "Auto";
        ICProperty property = element.Property as ICProperty;
        _source = property.Source as ICImageSource;

        // The property must already have a Value element with a Switch interface, otherwise First
        // throws InvalidOperationException; a match that is not a SwitchInterface leaves null, and
        // Available then throws.
        _multiFrameOutputModeSwitch = multiFrameOutputProperty.Elements
          .First(e => e.ID == PropertyElementID.Value).Interfaces
          .First(i => i.ID == PropertyInterfaceID.Switch) as SwitchInterface;
        Update();
      }

      //Implementation of ValueInterface
      #region ValueInterface
      public bool Switch
      {
        get
        {
          return _value;
        }

        set
        {
          // A cancelled change keeps the stored value and raises no changed event.
          if(OnPropertyChange().Cancel)
          {
            return;
          }

          _value = value;
          OnPropertyChanged();
        }
      }
      public bool Default
      {
        get
        {
          return _default;
        }
      }
      #endregion

      /// <summary>
      /// Empty, so the constructor's Update call leaves the switch false.
      /// </summary>
      public override void Update()
      {
      }

      public override void Reset()
      {
        Switch = Default;
      }
    }

    private class ICMultiFrameOutputStackingItf : ICPropertyInterface, SwitchInterface
    {
      private ICImageSource _source = null;
      bool _value = false;
      bool _default = false;
      SwitchInterface _multiFrameOutputModeSwitch;

      public override bool Available
      {
        get
        {
          return _multiFrameOutputModeSwitch.Switch;
        }
      }

      public override bool ReadOnly
      {
        get
        {
          return false;
        }
      }

      public ICMultiFrameOutputStackingItf(Property multiFrameOutputProperty, ICPropertyElement element, Guid guid)
        : base(element, PropertyInterfaceID.Switch)
      {
        Guid = guid;
        element.Name = "Stacking";
        ICProperty property = element.Property as ICProperty;
        _source = property.Source as ICImageSource;

        // Same lookup and requirements as in the Auto interface.
        _multiFrameOutputModeSwitch = multiFrameOutputProperty.Elements
          .First(e => e.ID == PropertyElementID.Value).Interfaces
          .First(i => i.ID == PropertyInterfaceID.Switch) as SwitchInterface;
        Update();
      }

      //Implementation of ValueInterface
      #region ValueInterface
      public bool Switch
      {
        get
        {
          return _value;
        }

        set
        {
          // Same cancel behavior as the Auto switch.
          if(OnPropertyChange().Cancel)
          {
            return;
          }

          _value = value;
          OnPropertyChanged();
        }
      }
      public bool Default
      {
        get
        {
          return _default;
        }
      }
      #endregion

      public override void Update()
      {
      }

      public override void Reset()
      {
        Switch = Default;
      }
    }

    /// <summary>
    /// Elements start with empty interface lists that are filled afterwards, since each interface
    /// constructor needs its element. The casts rely on Interfaces returning the list passed in;
    /// AddElements then attaches both elements to the property.
    /// </summary>
    public static void Init(Property multiFrameOutputProperty)
    {
      var multiFrameOutputAutoElement = new ICPropertyElement(multiFrameOutputProperty, PropertyElementID.Auto, new List<PropertyInterface>(),
        ICMultiFrameOutputAutoElement);
      var multiFrameOutputStackingElement = new ICPropertyElement(multiFrameOutputProperty, PropertyElementID.Stacking, new List<PropertyInterface>(),
        ICMultiFrameOutputStackingInterface);

      (multiFrameOutputAutoElement.Interfaces as List<PropertyInterface>)
        .Add(new ICMultiFrameOutputAutoItf(multiFrameOutputProperty, multiFrameOutputAutoElement, ICMultiFrameOutputAutoInterface));
      (multiFrameOutputStackingElement.Interfaces as List<PropertyInterface>)
        .Add(new ICMultiFrameOutputStackingItf(multiFrameOutputProperty, multiFrameOutputStackingElement, ICMultiFrameOutputStackingInterface));

      (multiFrameOutputProperty as ICProperty).AddElements(new List<PropertyElement>()
      {
        multiFrameOutputAutoElement,
        multiFrameOutputStackingElement
      });
    }
  }
}
