/*
 * Presents the device's video norm as a virtual list property with one Value element, which
 * carries a string-list interface. The interface fills its values from the SDK's norm names, but
 * only when the device is valid and supports norms. It defaults to the first name and applies it
 * through Reset. Setting Value stops live video if it is running, sets the SDK norm, rebuilds the
 * VideoFormat list because the formats depend on the norm, then restarts live video and raises the
 * changed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TIS.Imaging;

namespace ImageSource
{
    /// <summary>
    /// Stateless representation of a D2D devices video format norm (PAL/NTSC)
    /// </summary>
    public class ICVideonormProperty : ICProperty
    {
        private static Guid VideoNormItfGuid = Guid.Parse("{c3712a38-b35f-48b5-a84a-f4a51452d3c1}");

        public ICVideonormProperty(ICImageSource source)
            : base(source, PropertyID.VideoNorm, Guid.Parse("{c12d0071-8035-432b-88ec-dc47e1390d8b}"), "Virtual")
        {
            // The element is given the empty interface list before the interface is added, because
            // the interface reads the source through its element's property.
            List<PropertyInterface> interfaces = new List<PropertyInterface>();
            Elements = new List<ICPropertyElement>
            {
                new ICPropertyElement(this, PropertyElementID.Value, interfaces, Guid.Parse("{e68a7780-87f8-465b-acc7-cc9a97436de2}"))
            };
            interfaces.Add(new VideonormListInterface(Elements.First() as ICPropertyElement));
        }

        class VideonormListInterface : ICPropertyInterface, ListValueInterface
        {
            ICImageSource _source;

            public override bool Available => true;
            public override bool ReadOnly => false;

            public VideonormListInterface(ICPropertyElement element)
                : base(element, PropertyInterfaceID.MapStrings)
            {
                Guid = VideoNormItfGuid;
                element.Name = "Videonorm";
                _source = (Element.Property as ICProperty).Source as ICImageSource;
                // If the device is invalid or has no norm, _values and _default stay null.
                Update();
            }

            string _value;
            public string Value
            {
                get { return _value; }
                set
                {
                    try
                    {
                        if (!_source.DeviceValid)
                        {
                            return;
                        }
                    }
                    catch
                    {
                        return;
                    }
                    // _values stays null when Update returned early, so this check then throws
                    // instead of rejecting the name.
                    if (!_values.Contains(value))
                    {
                        throw new Exception("Videonorm does not Exist");
                    }

                    if (OnPropertyChange().Cancel)
                    {
                        return;
                    }

                    bool runlive = _source.LiveVideoRunning;
                    // Changing VideoFormat implies Stopping stream
                    if (runlive)
                    {
                        _source.StopLive();
                    }
                    _value = value;
                    // The norm name goes straight to the SDK with no lookup.
                    _source.IC.VideoNorm = _value;

                    // VideoNorm change implies Videoformat change
                    if (_source.Properties != null)
                    {
                        Property prop = _source.Properties.FirstOrDefault(p => p.ID == PropertyID.VideoFormat);
                        if (prop != null)
                        {
                            PropertyElement elem = prop.Elements.FirstOrDefault(e => e.ID == PropertyElementID.Value);
                            if (elem != null)
                            {
                                PropertyInterface itf = elem.Interfaces.FirstOrDefault(i => i.ID == PropertyInterfaceID.MapStrings);
                                if (itf != null)
                                {
                                    // This rebuilds the format list and resets it to its default.
                                    // Live video is already stopped here, so the format setter
                                    // sees it as not running and does not restart it.
                                    itf.Update();
                                }
                            }
                        }
                    }

                    if (runlive)
                    {
                        _source.StartLive();
                    }
                    OnPropertyChanged();
                }
            }

            string _default;
            public string Default => _default;

            List<string> _values;
            public IEnumerable<string> Values => _values.ToList();

            public override void Update()
            {
                // Check if Device is Valid and open
                if (!_source.DeviceValid || !_source.IC.VideoNormAvailable)
                {
                    return;
                }

                _values = _source.IC.VideoNorms.Select(norm => norm.Name).ToList();
                // The default is the first norm the SDK lists.
                _default = _source.IC.VideoNorms[0].Name;

                // Applies the default through the Value setter, which also rebuilds the format
                // list.
                Reset();
            }

            public override void Reset()
            {
                Value = Default;
            }
        }
    }
}
