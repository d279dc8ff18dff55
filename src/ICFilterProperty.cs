/*
 * Exposes software-side settings of a VideoCaptureDevice as properties in the same element and
 * interface model as the camera properties. ICFilterProperty holds the device and offers helpers
 * that build elements whose switch or list values are held in memory. GenericFilterProperty
 * instead binds each element to a named parameter of a filter in device.Pipeline and picks the
 * interface class by the parameter's type. Writes go through CustomInterface.Set, which wraps the
 * write in Change and then calls the owning property's PropertyChanged hook, so subclasses can
 * react to element changes.
 */
using FilterLibNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageSource
{
    /// <summary>
    /// A property of a VideoCaptureDevice whose elements are pipeline parameters or values held
    /// in software.
    /// </summary>
    public class ICFilterProperty : ICProperty
    {
        public ICFilterProperty(VideoCaptureDevice device, PropertyID id, string category)
            : base(device.Source, id, ICPropertyFactory.MakeGuid(id), category)
        {
            Device = device;
        }

        public VideoCaptureDevice Device { get; set; }

        /// <summary>
        /// Hook called after each write made through CustomInterface.Set, receiving the interface
        /// that changed. It is empty here, so properties that only store values need not override
        /// it.
        /// </summary>
        public virtual void PropertyChanged(PropertyInterface itf)
        {
        }

        /// <summary>
        /// The returned element is not added to Elements; callers add it themselves, as the
        /// debug-overlay, smooth-motion and shading properties do.
        /// </summary>
        public ICPropertyElement AddSwitchProperty(PropertyElementID id, bool defaultValue)
        {
            var interfaces = new List<PropertyInterface>();
            var element = new ICPropertyElement(this, id, interfaces, ICPropertyFactory.ElementGuid(id));
            interfaces.Add(new CustomSwitchInterface(element, defaultValue));
            return element;
        }

        public ICPropertyElement AddListElem(PropertyElementID id, string defaultValue, params string[] values)
        {
            var interfaces = new List<PropertyInterface>();
            var element = new ICPropertyElement(this, id, interfaces, ICPropertyFactory.ElementGuid(id));
            // A null parameter makes the list keep its value in its own _value field only.
            interfaces.Add(new CustomListInterface(element, null, defaultValue, values));
            return element;
        }

        public abstract class CustomInterface : ICPropertyInterface
        {
            protected CustomInterface(ICPropertyElement element, PropertyInterfaceID id)
                : base(element, id)
            {
            }

            public override bool Available => true;
            public override bool ReadOnly => false;

            public override void Update()
            {
            }

            /// <summary>
            /// The hook runs inside the Change action right after the write, so it sees the new
            /// value. If the element's property is not an ICFilterProperty, the hook is skipped.
            /// </summary>
            protected void Set(Action write)
            {
                Change(() =>
                {
                    write();
                    (Element.Property as ICFilterProperty)?.PropertyChanged(this);
                });
            }
        }

        public class CustomAbsInterface : CustomInterface, AbsoluetValueInterface
        {
            AbsFilterParameter _param;

            public CustomAbsInterface(ICPropertyElement element, AbsFilterParameter param, float defaultValue)
                : base(element, PropertyInterfaceID.Absolute1)
            {
                _param = param;
                // The caller supplies the default rather than it being read here; AddParam passes
                // the parameter's own Default.
                Default = defaultValue;
            }

            public double Default { get; private set; }

            public double Value
            {
                get { return _param.Value; }
                // The double is narrowed to float to fit the parameter, so the getter can return a
                // value slightly different from the one written.
                set { Set(() => _param.Value = (float)value); }
            }

            public override void Reset()
            {
                Value = Default;
            }
        }

        public class CustomRangeInterface : CustomInterface, RangeInterface
        {
            RangeFilterParameter _param;

            public CustomRangeInterface(ICPropertyElement element, RangeFilterParameter param)
                : base(element, PropertyInterfaceID.Range)
            {
                _param = param;
            }

            public int Default => _param.Default;

            public int Value
            {
                get { return _param.Value; }
                set { Set(() => _param.Value = value); }
            }

            public override void Reset()
            {
                Value = Default;
            }
        }

        public class CustomSwitchInterface : CustomInterface, SwitchInterface
        {
            SwitchFilterParameter _param;
            bool _value;

            /// <summary>
            /// Chains to the bool constructor with the parameter's default and then binds the
            /// parameter, so _value starts at that default while reads go to the parameter.
            /// </summary>
            public CustomSwitchInterface(ICPropertyElement element, SwitchFilterParameter param)
                : this(element, param.Default)
            {
                _param = param;
            }

            public CustomSwitchInterface(ICPropertyElement element, bool defaultValue)
                : base(element, PropertyInterfaceID.Switch)
            {
                Default = defaultValue;
                _value = defaultValue;
            }

            public bool Default { get; private set; }

            public bool Switch
            {
                // With a bound parameter, the parameter holds the state and _value only mirrors
                // it; without one, _value holds the state. The setter writes both so they stay in
                // step.
                get { return _param != null ? _param.Value : _value; }
                set
                {
                    Set(() =>
                    {
                        _value = value;
                        if (_param != null)
                            _param.Value = value;
                    });
                }
            }

            public override void Reset()
            {
                Switch = Default;
            }
        }

        public class CustomListInterface : CustomInterface, ListValueInterface
        {
            ListFilterParameter _param;
            string _value;

            public CustomListInterface(ICPropertyElement element, ListFilterParameter param, string defaultValue, IEnumerable<string> values)
                : base(element, PropertyInterfaceID.MapStrings)
            {
                _param = param;
                Default = defaultValue;
                // Duplicates are dropped, and ToList copies the strings, so later changes to the
                // passed sequence are not seen.
                Values = values.Distinct().ToList();
                // defaultValue needs to be one of values, because Reset writes it through the
                // Value setter, which rejects unknown strings.
                _value = defaultValue;
            }

            public string Default { get; private set; }
            public IEnumerable<string> Values { get; private set; }

            public string Value
            {
                get { return _param != null ? _param.Value : _value; }
                set
                {
                    // Unknown strings are rejected before Set, so neither the stored value nor the
                    // parameter changes and Change is not called.
                    if (!Values.Contains(value))
                        throw new Exception("Value does not Exist");
                    Set(() =>
                    {
                        _value = value;
                        if (_param != null)
                            _param.Value = value;
                    });
                }
            }

            public override void Reset()
            {
                Value = Default;
            }
        }
    }

    /// <summary>
    /// Offers parameters of one pipeline filter as elements; reading and writing go to the parameter.
    /// </summary>
    public class GenericFilterProperty : ICFilterProperty
    {
        public GenericFilterProperty(VideoCaptureDevice device, PropertyID id, string category)
            : base(device, id, category)
        {
            // AddParam fills Params keyed by parameter name, so a later parameter with the same
            // name replaces the earlier one.
            Params = new Dictionary<string, FilterParameter>();
        }

        public GenericFilterProperty(VideoCaptureDevice device, PropertyID id, string filterName, string paramName, string category)
            : this(device, id, category, filterName, new Dictionary<string, PropertyElementID> { { paramName, PropertyElementID.Value } })
        {
        }

        public GenericFilterProperty(VideoCaptureDevice device, PropertyID id, string category, string filterName, Dictionary<string, PropertyElementID> parameters)
            : this(device, id, category)
        {
            // This GUID also hashes the filter name, so properties with the same PropertyID over
            // different filters get distinct GUIDs. It replaces the id-only GUID passed to the
            // base constructor.
            Guid = ICPropertyFactory.MakeGuid(id, filterName);
            // Only the first filter with that name is used, and a missing filter throws before any
            // element is built.
            Filter = device.Pipeline.Filters.FirstOrDefault(f => f.Name == filterName);
            if (Filter == null)
                throw new Exception("The pipeline has no filter " + filterName + ".");
            // Each entry maps a parameter name to the element ID it is offered under; the
            // five-argument constructor, for example, maps paramName to Value.
            Elements = parameters.Select(p => AddParam(Filter[p.Key], p.Value)).ToList();
        }

        public Dictionary<string, FilterParameter> Params { get; set; }
        public Filter Filter { get; set; }

        public ICPropertyElement AddParam(FilterParameter param, PropertyElementID id)
        {
            Params[param.Name] = param;
            var interfaces = new List<PropertyInterface>();
            // The element GUID includes the parameter name, so parameters offered under the same
            // element ID still get different GUIDs.
            var element = new ICPropertyElement(this, id, interfaces, ICPropertyFactory.ElementGuid(id, param.Name)) { Name = param.Name };
            // A parameter of none of these four types gives an element with no interface. The list
            // interface takes the parameter's current value as its default.
            if (param is AbsFilterParameter)
                interfaces.Add(new CustomAbsInterface(element, (AbsFilterParameter)param, ((AbsFilterParameter)param).Default));
            else if (param is RangeFilterParameter)
                interfaces.Add(new CustomRangeInterface(element, (RangeFilterParameter)param));
            else if (param is SwitchFilterParameter)
                interfaces.Add(new CustomSwitchInterface(element, (SwitchFilterParameter)param));
            else if (param is ListFilterParameter)
                interfaces.Add(new CustomListInterface(element, (ListFilterParameter)param, ((ListFilterParameter)param).Value, ((ListFilterParameter)param).Values));
            return element;
        }
    }

    public class ICDebugOverlayProperty : ICFilterProperty
    {
        public ICDebugOverlayProperty(VideoCaptureDevice device)
            : base(device, PropertyID.DebugOverlay, "Debug")
        {
            // The switch starts off and is held in the interface itself, since AddSwitchProperty
            // binds no pipeline parameter.
            Elements = new List<ICPropertyElement> { AddSwitchProperty(PropertyElementID.Value, false) };
        }
    }

    public class ICSmoothMotion : ICFilterProperty
    {
        public ICSmoothMotion(VideoCaptureDevice device)
            : base(device, PropertyID.SmoothMotion, "Image")
        {
            Elements = new List<ICPropertyElement> { AddSwitchProperty(PropertyElementID.Value, false) };
        }
    }

    public class ICShadingProperty : ICFilterProperty
    {
        public ICShadingProperty(VideoCaptureDevice device)
            : base(device, PropertyID.Shading, "Lens Correction")
        {
            Elements = new List<ICPropertyElement> { AddSwitchProperty(PropertyElementID.Value, false) };
        }
    }
}
