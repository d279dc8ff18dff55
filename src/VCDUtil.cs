/*
 * Lets the auto-WDR code reach single camera settings by name, finding each one afresh in the
 * source's property tree through FindInterface on every get and set. Nothing is cached, so results
 * follow whatever properties the source exposes at that moment. Getters and setters that test for
 * null look the interface up twice, once for the test and once for the access.
 */
using System.Linq;
using TIS.Imaging;

namespace ImageSource
{
    /// <summary>
    /// Reads and writes the properties that auto WDR works with, each through the source's
    /// properties when called, except MfoEnabled, which writes the camera's switch directly so
    /// that the property's change event does not run the WDR save and restore a second time.
    /// A property that the camera lacks reads as off and ignores writes.
    /// </summary>
    public class VCDUtil
    {
        private ICImageSource _source;

        public VCDUtil(ICImageSource source)
        {
            _source = source;
        }

        public PropertyInterface FindInterface(PropertyID propertyID, PropertyElementID elementID, PropertyInterfaceID interfaceID)
        {
            // Each step uses ?., so a null property list or an absent property, element or
            // interface gives null instead of throwing. Where IDs repeat, the first match wins.
            return _source.Properties?.FirstOrDefault(p => p.ID == propertyID)?.Elements.FirstOrDefault(e => e.ID == elementID)?.Interfaces.FirstOrDefault(i => i.ID == interfaceID);
        }

        private SwitchInterface MfoSwitchItf => FindInterface(PropertyID.MultiFrameOutputMode, PropertyElementID.Value, PropertyInterfaceID.Switch) as SwitchInterface;
        private SwitchInterface MfoAutoItf => FindInterface(PropertyID.MultiFrameOutputMode, PropertyElementID.Auto, PropertyInterfaceID.Switch) as SwitchInterface;
        private SwitchInterface MfoStackingItf => FindInterface(PropertyID.MultiFrameOutputMode, PropertyElementID.Stacking, PropertyInterfaceID.Switch) as SwitchInterface;
        private SwitchInterface TonemappingItf => FindInterface(PropertyID.ToneMapping, PropertyElementID.Value, PropertyInterfaceID.Switch) as SwitchInterface;

        public bool MfoAvailable => MfoSwitchItf != null;

        public bool MfoEnabled
        {
            get { return MfoSwitchItf != null && MfoSwitchItf.Switch; }
            set
            {
                // Written on the camera itself: a write through the property would run the WDR
                // save and restore a second time from the property's change event.
                var itf = _source.IC.VCDPropertyItems.FindInterface(VCDGUIDs.VCDID_MultiFrameOutputMode, VCDGUIDs.VCDElement_Value, VCDGUIDs.VCDInterface_Switch) as VCDSwitchProperty;
                // The cast gives null when the item is missing or is not a switch property, and
                // the write is then dropped.
                if (itf != null)
                    itf.Switch = value;
            }
        }

        public bool MfoAuto
        {
            get { return MfoAutoItf != null && MfoAutoItf.Switch; }
            set
            {
                if (MfoAutoItf != null)
                    MfoAutoItf.Switch = value;
            }
        }

        public bool MfoStacking
        {
            get { return MfoStackingItf != null && MfoStackingItf.Switch; }
            set
            {
                if (MfoStackingItf != null)
                    MfoStackingItf.Switch = value;
            }
        }

        public int MfoBufferCount
        {
            get
            {
                var itf = FindInterface(PropertyID.MultiFrameOutputMode, PropertyElementID.BufferCount, PropertyInterfaceID.Range) as RangeInterface;
                // Falls back to 1, the same default as WdrFilter.BufferCount, when the camera has
                // no buffer-count range.
                return itf != null ? itf.Value : 1;
            }
        }

        public bool TonemappingEnabled
        {
            get { return TonemappingItf != null && TonemappingItf.Switch; }
            set
            {
                if (TonemappingItf != null)
                    TonemappingItf.Switch = value;
            }
        }

        public float TonemappingIntensity
        {
            set
            {
                // Write-only; the float is widened to the interface's double.
                var itf = FindInterface(PropertyID.ToneMapping, PropertyElementID.ToneMappingIntensity, PropertyInterfaceID.Absolute1) as AbsoluetValueInterface;
                if (itf != null)
                    itf.Value = value;
            }
        }

        public bool HighlightReduction
        {
            set
            {
                var itf = FindInterface(PropertyID.HighlightReduction, PropertyElementID.Value, PropertyInterfaceID.Switch) as SwitchInterface;
                if (itf != null)
                    itf.Switch = value;
            }
        }

        /// <summary>
        /// These are public and give null on a camera without the matching item, so callers must
        /// check them.
        /// </summary>
        public SwitchInterface ExposureSwitchItf => FindInterface(PropertyID.Exposure, PropertyElementID.Auto, PropertyInterfaceID.Switch) as SwitchInterface;
        public SwitchInterface GainSwitchItf => FindInterface(PropertyID.Gain, PropertyElementID.Auto, PropertyInterfaceID.Switch) as SwitchInterface;
        public AbsoluetValueInterface GainInterface => FindInterface(PropertyID.Gain, PropertyElementID.Value, PropertyInterfaceID.Absolute1) as AbsoluetValueInterface;

        /// <summary>
        /// Both get and set dereference GainInterface directly, so on a camera without a gain value
        /// interface they throw NullReferenceException. The getter narrows double to float, so
        /// 12.3456789 reads as about 12.345679.
        /// </summary>
        public float GainValue
        {
            get { return (float)GainInterface.Value; }
            set { GainInterface.Value = value; }
        }

        public int BrightnessValue
        {
            set
            {
                // Brightness is an integer range, and this setter writes it without reading it
                // back.
                var itf = FindInterface(PropertyID.Brightness, PropertyElementID.Value, PropertyInterfaceID.Range) as RangeInterface;
                if (itf != null)
                    itf.Value = value;
            }
        }
    }
}
