// Stand-in for TIS.Imaging's VCD property model, the camera SDK's item → element → interface tree; values live in the simulated camera.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TIS.Imaging
{
    public static class VCDGUIDs
    {
        public static readonly Guid VCDID_Exposure = new Guid("33EFC040-5967-4B36-B22F-8169567CBD75");
        public static readonly Guid VCDID_Gain = new Guid("9C4881B9-6506-4CF7-8777-FBF50DFED8DD");
        public static readonly Guid VCDID_WhiteBalance = new Guid("E8484245-57CF-4AD8-B48F-92979C439FD6");
        public static readonly Guid VCDID_TriggerMode = new Guid("88F99777-5EC4-4084-A8B0-A6BA3E5974A5");
        public static readonly Guid VCDID_HighlightReduction = new Guid("5BB6103E-4664-44C1-8432-D9C82C5CA878");
        public static readonly Guid VCDID_MultiFrameOutputMode = new Guid("4C06F7C5-A3CB-423F-856C-4705462AA2F2");

        public static readonly Guid VCDElement_Value = new Guid("F11A9CED-17D4-419C-BCBF-7A4FED753D9A");
        public static readonly Guid VCDElement_Auto = new Guid("09B9521C-CAFB-48B2-9658-08E8860A3FDF");
        public static readonly Guid VCDElement_AutoReference = new Guid("E1C90F26-C571-4D07-87D7-E660BEBDEF98");
        public static readonly Guid VCDElement_SoftwareTrigger = new Guid("90C7C57D-E7E4-40C4-B832-7F0FDD53F45F");
        public static readonly Guid VCDElement_TriggerPolarity = new Guid("870B1D91-A435-40A0-8EE5-BCC4354DF344");
        public static readonly Guid VCDElement_MultiFrameOutputBufferCount = new Guid("97D83C03-4F8B-4484-B6F8-EA3C5E77A5C4");
        public static readonly Guid VCDElement_WhiteBalanceRed = new Guid("233FB632-1E58-464D-B751-1AD213892293");
        public static readonly Guid VCDElement_WhiteBalanceBlue = new Guid("3F9E0137-F2EC-4D9D-B904-05397B6102AE");

        public static readonly Guid VCDInterface_Range = new Guid("08641249-F75B-4F05-9A77-F71461427BDA");
        public static readonly Guid VCDInterface_AbsoluteValue = new Guid("423DF79B-F7C3-486C-91E4-297069549E62");
        public static readonly Guid VCDInterface_Switch = new Guid("7D666194-B5FB-4D94-8192-98ED3E895D39");
        public static readonly Guid VCDInterface_MapStrings = new Guid("C247A740-7AE4-4293-ABD5-210922C25CC1");
        public static readonly Guid VCDInterface_Button = new Guid("6242C013-A187-4031-A1A5-2E212A1EB5FE");
    }

    public class VCDPropertyItems : IEnumerable<VCDPropertyItem>
    {
        private readonly VCDPropertyItem[] _items;

        internal VCDPropertyItems(params VCDPropertyItem[] items)
        {
            _items = items;
        }

        public VCDPropertyItem FindItem(Guid item)
        {
            return _items.FirstOrDefault(i => i.ItemID == item);
        }

        public VCDPropertyInterface FindInterface(Guid item, Guid element, Guid itf)
        {
            return FindItem(item)?.FindInterface(element, itf);
        }

        public IEnumerator<VCDPropertyItem> GetEnumerator()
        {
            return ((IEnumerable<VCDPropertyItem>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class VCDPropertyItem
    {
        internal VCDPropertyItem(string name, Guid id, params VCDPropertyElement[] elements)
        {
            Name = name;
            ItemID = id;
            Elements = elements;
        }

        public string Name { get; }
        public Guid ItemID { get; }
        public IReadOnlyList<VCDPropertyElement> Elements { get; }

        public VCDPropertyInterface FindInterface(Guid element, Guid itf)
        {
            return Elements.FirstOrDefault(e => e.ElementID == element)?.Interfaces.FirstOrDefault(i => i.InterfaceID == itf);
        }
    }

    public class VCDPropertyElement
    {
        internal VCDPropertyElement(string name, Guid id, params VCDPropertyInterface[] interfaces)
        {
            Name = name;
            ElementID = id;
            Interfaces = interfaces;
        }

        public string Name { get; }
        public Guid ElementID { get; }
        public IReadOnlyList<VCDPropertyInterface> Interfaces { get; }
    }

    public abstract class VCDPropertyInterface
    {
        protected VCDPropertyInterface(Guid interfaceId)
        {
            InterfaceID = interfaceId;
        }

        public Guid InterfaceID { get; }
        /// <summary>
        /// Available is fixed at true and ReadOnly at false in this stub, whatever the element. In
        /// IC Imaging Control, both report the element's current state on the device.
        /// </summary>
        public bool Available => true;
        public bool ReadOnly => false;

        protected static T InRange<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Outside " + min + ".." + max);
            }
            return value;
        }
    }

    public class VCDRangeProperty : VCDPropertyInterface
    {
        private int _value;

        internal VCDRangeProperty(int min, int max, int defaultValue)
            : base(VCDGUIDs.VCDInterface_Range)
        {
            RangeMin = min;
            RangeMax = max;
            Default = _value = defaultValue;
        }

        public int Value
        {
            get { return _value; }
            set { _value = InRange(value, RangeMin, RangeMax); }
        }

        public int RangeMin { get; }
        public int RangeMax { get; }
        public int Default { get; }
    }

    public class VCDAbsoluteValueProperty : VCDPropertyInterface
    {
        private double _value;

        internal VCDAbsoluteValueProperty(double min, double max, double defaultValue)
            : base(VCDGUIDs.VCDInterface_AbsoluteValue)
        {
            RangeMin = min;
            RangeMax = max;
            Default = _value = defaultValue;
        }

        public double Value
        {
            get { return _value; }
            set { _value = InRange(value, RangeMin, RangeMax); }
        }

        public double RangeMin { get; }
        public double RangeMax { get; }
        public double Default { get; }
    }

    public class VCDSwitchProperty : VCDPropertyInterface
    {
        internal VCDSwitchProperty(bool defaultValue)
            : base(VCDGUIDs.VCDInterface_Switch)
        {
            Default = Switch = defaultValue;
        }

        public bool Switch { get; set; }
        public bool Default { get; }
    }

    public class VCDMapStringsProperty : VCDPropertyInterface
    {
        private string _string;

        internal VCDMapStringsProperty(params string[] strings)
            : base(VCDGUIDs.VCDInterface_MapStrings)
        {
            Strings = strings;
            Default = _string = strings[0];
        }

        public string String
        {
            get { return _string; }
            set
            {
                if (!Strings.Contains(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Not one of the listed strings");
                }
                _string = value;
            }
        }

        public string[] Strings { get; }
        public string Default { get; }
    }

    public class VCDButtonProperty : VCDPropertyInterface
    {
        private int _pushes;

        internal VCDButtonProperty()
            : base(VCDGUIDs.VCDInterface_Button)
        {
        }

        internal int Pushes => Volatile.Read(ref _pushes);

        /// <summary>
        /// In this stub a push only raises a counter. The live loop in ICImagingControl compares
        /// that counter with its own count to let one triggered frame through. In the SDK, a push
        /// sends a software trigger to the camera.
        /// </summary>
        public void Push()
        {
            Interlocked.Increment(ref _pushes);
        }
    }
}
