/*
 * Builds the property list of an ICImageSource. The video-format and frame-rate properties are
 * always included; video norm and input channel are added when the device offers them. Each device
 * item whose GUID is in _items gets one camera property, with one element per recognised element
 * GUID and one wrapper per supported interface, so reads and writes pass straight to the
 * TIS.Imaging objects through Change. MakeGuid and ElementGuid derive fixed GUIDs from readable
 * parts for properties built outside this mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TIS.Imaging;

namespace ImageSource
{
    /// <summary>
    /// Builds the format properties and one property for each camera item that a caller looks up.
    /// Items whose PropertyID a pipeline property uses are not mapped.
    /// </summary>
    public static class ICPropertyFactory
    {
        /// <summary>
        /// Maps device item GUIDs to PropertyID; CreateProperties skips items missing here.
        /// </summary>
        private static readonly Dictionary<Guid, PropertyID> _items = new Dictionary<Guid, PropertyID>
        {
            { VCDGUIDs.VCDID_Exposure, PropertyID.Exposure },
            { VCDGUIDs.VCDID_Gain, PropertyID.Gain },
            { VCDGUIDs.VCDID_WhiteBalance, PropertyID.WhiteBalance },
            { VCDGUIDs.VCDID_TriggerMode, PropertyID.TriggerMode },
            { VCDGUIDs.VCDID_HighlightReduction, PropertyID.HighlightReduction },
            { VCDGUIDs.VCDID_MultiFrameOutputMode, PropertyID.MultiFrameOutputMode }
        };

        /// <summary>
        /// Elements whose GUID is absent are left out of their property, and CreateElement relies
        /// on every element it receives being in this table.
        /// </summary>
        private static readonly Dictionary<Guid, PropertyElementID> _elements = new Dictionary<Guid, PropertyElementID>
        {
            { VCDGUIDs.VCDElement_Value, PropertyElementID.Value },
            { VCDGUIDs.VCDElement_Auto, PropertyElementID.Auto },
            { VCDGUIDs.VCDElement_AutoReference, PropertyElementID.AutoReference },
            { VCDGUIDs.VCDElement_SoftwareTrigger, PropertyElementID.SoftwareTrigger },
            { VCDGUIDs.VCDElement_TriggerPolarity, PropertyElementID.TriggerPolarity },
            { VCDGUIDs.VCDElement_MultiFrameOutputBufferCount, PropertyElementID.BufferCount },
            { VCDGUIDs.VCDElement_WhiteBalanceRed, PropertyElementID.WhiteBalanceRed },
            { VCDGUIDs.VCDElement_WhiteBalanceBlue, PropertyElementID.WhiteBalanceBlue }
        };

        public static List<Property> CreateProperties(ICImageSource source)
        {
            // The returned list keeps this order: video format, frame rate, the optional norm and
            // channel, then the camera items in the device's order.
            var properties = new List<Property> { new ICVideoformatProperty(source), new ICFramerateProperty(source) };
            if (source.IC.VideoNormAvailable)
                properties.Add(new ICVideonormProperty(source));
            if (source.IC.InputChannelAvailable)
                properties.Add(new ICInputChannelProperty(source));

            foreach (var item in source.IC.VCDPropertyItems.Where(i => _items.ContainsKey(i.ItemID)))
            {
                // Camera properties keep the device's item GUID as their Guid, rather than one
                // from MakeGuid, and take the device's item name.
                var property = new ICProperty(source, _items[item.ItemID], item.ItemID, "Camera") { Name = item.Name };
                property.Elements = item.Elements.Where(e => _elements.ContainsKey(e.ElementID)).Select(e => CreateElement(property, e)).ToList();
                // Init runs after Elements is set, so it sees only the filtered elements.
                if (property.ID == PropertyID.MultiFrameOutputMode)
                    ICMultiFrameOutput_Elements.Init(property);
                properties.Add(property);
            }
            return properties;
        }

        /// <summary>
        /// The same parts give the same GUID in every run, so saved device states match.
        /// </summary>
        public static Guid MakeGuid(params object[] parts)
        {
            // MD5 yields exactly the 16 bytes the Guid constructor takes. Parts are joined with
            // "/" after ToString, so MakeGuid(PropertyID.Gain, "X") hashes "Gain/X", and a null
            // part joins as empty text: ElementGuid(PropertyElementID.Value) hashes
            // "element/Value/".
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(string.Join("/", parts))));
        }

        public static Guid ElementGuid(PropertyElementID id, string name = null)
        {
            // Passing the parameter name keeps apart elements that share an ID but sit on
            // different filter parameters.
            return MakeGuid("element", id, name);
        }

        private static ICPropertyElement CreateElement(ICProperty property, VCDPropertyElement vcdElement)
        {
            var interfaces = new List<PropertyInterface>();
            // The element keeps the device's element GUID rather than one from ElementGuid.
            var element = new ICPropertyElement(property, _elements[vcdElement.ElementID], interfaces, vcdElement.ElementID) { Name = vcdElement.Name };
            // Interfaces of other types are skipped, so an element may end up with several
            // interfaces or with none.
            foreach (var itf in vcdElement.Interfaces)
            {
                if (itf is VCDRangeProperty)
                    interfaces.Add(new VCDRangeInterface(element, (VCDRangeProperty)itf));
                else if (itf is VCDAbsoluteValueProperty)
                    interfaces.Add(new VCDAbsoluteValueInterface(element, (VCDAbsoluteValueProperty)itf));
                else if (itf is VCDSwitchProperty)
                    interfaces.Add(new VCDSwitchInterface(element, (VCDSwitchProperty)itf));
                else if (itf is VCDMapStringsProperty)
                    interfaces.Add(new VCDMapStringsInterface(element, (VCDMapStringsProperty)itf));
                else if (itf is VCDButtonProperty)
                    interfaces.Add(new VCDButtonInterface(element, (VCDButtonProperty)itf));
            }
            return element;
        }

        private abstract class VCDInterface<T> : ICPropertyInterface where T : VCDPropertyInterface
        {
            protected T _itf;

            protected VCDInterface(ICPropertyElement element, PropertyInterfaceID id, T itf)
                : base(element, id)
            {
                _itf = itf;
                // The wrapper takes the device interface's GUID instead of a derived one.
                Guid = itf.InterfaceID;
            }

            public override bool Available => _itf.Available;
            public override bool ReadOnly => _itf.ReadOnly;

            /// <summary>
            /// Empty because every access reads the device object directly.
            /// </summary>
            public override void Update()
            {
            }
        }

        private class VCDRangeInterface : VCDInterface<VCDRangeProperty>, RangeInterface
        {
            public VCDRangeInterface(ICPropertyElement element, VCDRangeProperty itf)
                : base(element, PropertyInterfaceID.Range, itf)
            {
            }

            public int Value
            {
                get { return _itf.Value; }
                set { Change(() => _itf.Value = value); }
            }

            public int Default => _itf.Default;

            public override void Reset()
            {
                Value = Default;
            }
        }

        private class VCDAbsoluteValueInterface : VCDInterface<VCDAbsoluteValueProperty>, AbsoluetValueInterface
        {
            public VCDAbsoluteValueInterface(ICPropertyElement element, VCDAbsoluteValueProperty itf)
                : base(element, PropertyInterfaceID.Absolute1, itf)
            {
            }

            public double Value
            {
                get { return _itf.Value; }
                set { Change(() => _itf.Value = value); }
            }

            public double Default => _itf.Default;

            public override void Reset()
            {
                Value = Default;
            }
        }

        private class VCDSwitchInterface : VCDInterface<VCDSwitchProperty>, SwitchInterface
        {
            public VCDSwitchInterface(ICPropertyElement element, VCDSwitchProperty itf)
                : base(element, PropertyInterfaceID.Switch, itf)
            {
            }

            public bool Switch
            {
                get { return _itf.Switch; }
                set
                {
                    // Writing the current value raises no events, so loading or resetting an unchanged
                    // multi-frame output switch does not run ICImageSource's WDR restore unprepared.
                    if (value != _itf.Switch)
                        Change(() => _itf.Switch = value);
                }
            }

            public bool Default => _itf.Default;

            public override void Reset()
            {
                Switch = Default;
            }
        }

        private class VCDMapStringsInterface : VCDInterface<VCDMapStringsProperty>, ListValueInterface
        {
            public VCDMapStringsInterface(ICPropertyElement element, VCDMapStringsProperty itf)
                : base(element, PropertyInterfaceID.MapStrings, itf)
            {
            }

            public string Value
            {
                get { return _itf.String; }
                // The string is passed to the device unchanged; this wrapper does not check it
                // against Values.
                set { Change(() => _itf.String = value); }
            }

            public string Default => _itf.Default;
            public IEnumerable<string> Values => _itf.Strings;

            public override void Reset()
            {
                Value = Default;
            }
        }

        private class VCDButtonInterface : VCDInterface<VCDButtonProperty>, ButtonInterface
        {
            public VCDButtonInterface(ICPropertyElement element, VCDButtonProperty itf)
                : base(element, PropertyInterfaceID.Button, itf)
            {
            }

            public void Push()
            {
                // A push goes through Change the same way a value write does.
                Change(() => _itf.Push());
            }

            /// <summary>
            /// Empty because a button holds no value to restore.
            /// </summary>
            public override void Reset()
            {
            }
        }
    }
}
