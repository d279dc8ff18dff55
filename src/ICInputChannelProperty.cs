/*
 * Offers the device's input channels as a string list property whose value is written to
 * source.IC.InputChannel. The list interface reads the channel names from the source on
 * construction and on Update, and takes the first name as the default. It then applies that
 * default through Reset, so building the property already selects the first channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageSource
{
    /// <summary>
    /// The input channels of a device that has them (e.g. a video converter's composite and S-Video).
    /// </summary>
    public class ICInputChannelProperty : ICProperty
    {
        public ICInputChannelProperty(ICImageSource source)
            : base(source, PropertyID.InputChannel, ICPropertyFactory.MakeGuid(PropertyID.InputChannel), "Virtual")
        {
            List<PropertyInterface> interfaces = new List<PropertyInterface>();
            Elements = new List<ICPropertyElement>
            {
                new ICPropertyElement(this, PropertyElementID.Value, interfaces, ICPropertyFactory.ElementGuid(PropertyElementID.Value))
            };
            interfaces.Add(new InputChannelListInterface(Elements.First() as ICPropertyElement));
        }

        class InputChannelListInterface : ICPropertyInterface, ListValueInterface
        {
            ICImageSource _source;
            string _value;
            List<string> _values;

            public override bool Available => true;
            public override bool ReadOnly => false;

            public InputChannelListInterface(ICPropertyElement element)
                : base(element, PropertyInterfaceID.MapStrings)
            {
                element.Name = "InputChannel";
                // The source is reached through the element because the constructor receives only
                // the element.
                _source = (Element.Property as ICProperty).Source as ICImageSource;
                Update();
            }

            public string Value
            {
                get { return _value; }
                set
                {
                    if (!_values.Contains(value))
                    {
                        throw new Exception("Input channel does not Exist");
                    }
                    if (OnPropertyChange().Cancel)
                    {
                        return;
                    }

                    // Running live video is stopped before the switch and restarted afterwards. If
                    // the channel write throws, live video stays stopped.
                    bool runlive = _source.LiveVideoRunning;
                    if (runlive)
                    {
                        _source.StopLive();
                    }
                    _value = value;
                    _source.IC.InputChannel = _value;
                    if (runlive)
                    {
                        _source.StartLive();
                    }
                    OnPropertyChanged();
                }
            }

            public string Default { get; private set; }
            public IEnumerable<string> Values => _values.ToList();

            public override void Update()
            {
                _values = _source.IC.InputChannels.Select(c => c.Name).ToList();
                // _values[0] throws when the device reports no channels; CreateProperties adds
                // this property only when an input channel is available.
                Default = _values[0];
                // Reset goes through the Value setter, so each Update raises the change events and
                // may stop and restart live video.
                Reset();
            }

            public override void Reset()
            {
                Value = Default;
            }
        }
    }
}
