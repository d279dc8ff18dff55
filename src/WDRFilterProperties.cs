/*
 * Exposes filter pipeline parameters as device properties. Most classes pass GenericFilterProperty
 * a filter name and a map from parameter names to element IDs. ColorMatrixProperty builds its
 * elements by hand so it can seed the debayer filter's nine matrix coefficients from the camera,
 * and the sharpness, denoise and stacking properties switch their filter on or off from the values
 * set. Every lookup goes by filter and parameter name, so these names must match the filters
 * UpdatePipeline adds.
 */
using FilterLibNet;
using System;
using System.Collections.Generic;
using System.Linq;
using TIS.Imaging;

namespace ImageSource
{
    /// <summary>
    /// Built from an on/off switch and a list of view modes through ICFilterProperty helpers, with
    /// no filter name given.
    /// </summary>
    public class PolarizationProperty : ICFilterProperty
    {
        public PolarizationProperty(VideoCaptureDevice device)
            : base(device, PropertyID.Polarization, "Image")
        {
            List<ICPropertyElement> elements = new List<ICPropertyElement>();

            elements.Add(AddSwitchProperty(PropertyElementID.Value, false));

            elements.Add(AddListElem(
                               PropertyElementID.ViewMode,
                               "SplitView",
                               "SplitView",
                                "SplitView",
                                "Average",
                                "PolValue",
                                "PolAngle",
                                "PolAngle3x3",
                                "Minimum",
                                "Maximum",
                                "0 Degrees",
                                "45 Degrees",
                                "90 Degrees",
                                "135 Degrees"

                ));

            Elements = elements;
        }
    }

    public class ColorMatrixProperty : GenericFilterProperty
    {
        /// <summary>
        /// Identifies the camera's own color matrix property item, read by GetDefaultMatrix and
        /// ColorMatrixItf.
        /// </summary>
        public static Guid VCDID_COLORMATRIX = new Guid("{7F7E24E3-7162-42EF-BF5D-99A359CB32F2}");
        /// <summary>
        /// Starting coefficients; entries 0-8 feed the float parameters in the order the loop finds
        /// them.
        /// </summary>
        private float[] _ccm;
        private float[] identityMatrix = new float[9] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        public ColorMatrixProperty(VideoCaptureDevice device)
            : base(device, PropertyID.ColorMatrix, "Color")
        {
            // Read before the elements are built so each float parameter can be seeded with it.
            _ccm = GetDefaultMatrix(device);

            var propMap = new Dictionary<string, PropertyElementID>
            {
                { "color correction", PropertyElementID.Value },

                { "rr", PropertyElementID.ColorMatrixRR },
                { "rg", PropertyElementID.ColorMatrixRG },
                { "rb", PropertyElementID.ColorMatrixRB },

                { "gr", PropertyElementID.ColorMatrixGR },
                { "gg", PropertyElementID.ColorMatrixGG },
                { "gb", PropertyElementID.ColorMatrixGB },

                { "br", PropertyElementID.ColorMatrixBR },
                { "bg", PropertyElementID.ColorMatrixBG },
                { "bb", PropertyElementID.ColorMatrixBB },
            };
            Params = new Dictionary<string, FilterParameter>();

            List<ICPropertyElement> elements = new List<ICPropertyElement>();

            // The debayer filter must exist in device.Pipeline; the loop reads filter.Parameters
            // with no null check.
            var filter = device.Pipeline.Filters.FirstOrDefault(f => f.Name == "debayer");

            this.Device = device;
            this.Filter = filter;
            int pIx = 0;
            foreach (var pname in propMap.Keys)
            {
                // Keys the filter does not have are skipped and get no element.
                var param = filter.Parameters.FirstOrDefault(p => p.Name == pname);

                if (param != null)
                {
                    var pid = propMap[pname];
                    var eid = ICPropertyFactory.ElementGuid(pid);
                    Params.Add(pname, param);
                    var itfs = new List<PropertyInterface>();
                    var el = new ICPropertyElement(this, pid, itfs, eid);

                    switch (param.Type)
                    {
                        case ParameterType.Float:
                            // pIx advances only for float parameters, so _ccm[k] goes to the k-th
                            // float parameter found while enumerating propMap, and a missing
                            // coefficient shifts later ones down by one; the parameter is also
                            // written so the pipeline starts with this matrix.
                            itfs.Add(new ICFilterProperty.CustomAbsInterface(el, (AbsFilterParameter)param, _ccm[pIx]));
                            ((AbsFilterParameter)param).Value = _ccm[pIx];
                            pIx++;
                            break;
                        // The color correction switch gets an interface with no seeded value.
                        case ParameterType.Switch:
                            itfs.Add(new ICFilterProperty.CustomSwitchInterface(el, (SwitchFilterParameter)param));
                            break;
                    }


                    elements.Add(el);
                }
            }

            Elements = elements;
        }

        /// <summary>
        /// Starts from identity. For an ICImageSource with a color matrix item, it switches the
        /// camera's color correction off and reads the nine coefficients, an unreadable one as 0.
        /// If all nine equal identity, or the item is absent, the source's ColorMatrix is used
        /// instead; a device that is not an ICImageSource gets identity.
        /// </summary>
        private float[] GetDefaultMatrix(VideoCaptureDevice device)
        {
            float[] default_mat = new float[9] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            bool isDefault = true;
            if (device.Source is ICImageSource)
            {
                TIS.Imaging.ICImagingControl ic = (device.Source as ICImageSource).IC;
                var colorMatrixItem = ic.VCDPropertyItems.FindItem(VCDID_COLORMATRIX);

                if (colorMatrixItem != null)
                {
                    var switchProperty = (VCDSwitchProperty)colorMatrixItem.FindInterface(VCDGUIDs.VCDElement_Value, VCDGUIDs.VCDInterface_Switch);
                    if (switchProperty != null)
                    {
                        switchProperty.Switch = false;
                    }

                    default_mat = new float[9] {
                    GetColorMatrix(ic, 0),GetColorMatrix(ic, 1),GetColorMatrix(ic, 2),
                    GetColorMatrix(ic, 3),GetColorMatrix(ic, 4),GetColorMatrix(ic, 5),
                    GetColorMatrix(ic, 6),GetColorMatrix(ic, 7),GetColorMatrix(ic, 8) };

                    for (int i = 0; i < identityMatrix.Length; i++)
                    {

                        // One differing coefficient is enough to keep the camera's matrix.
                        if (default_mat[i] != identityMatrix[i])
                        {
                            isDefault = false;
                            break;

                        }
                    }

                }
            }

            if (isDefault && device.Source is ICImageSource)
            {
                default_mat = (device.Source as ICImageSource).ColorMatrix.ToArray();
            }
            return default_mat;
        }

        static VCDAbsoluteValueProperty ColorMatrixItf(TIS.Imaging.ICImagingControl ic, int index)
        {
            // The index is clamped to 0-8 and inserted as one character of the element GUID, so
            // index 12 reads element 8 and -1 reads element 0.
            Guid elementGuid = new Guid(string.Format("{{57480AA{0}-2883-4C7D-A066-357D07C4527D}}", Math.Max(0, Math.Min(8, index))));

            return (VCDAbsoluteValueProperty)ic.VCDPropertyItems.FindInterface(VCDID_COLORMATRIX, elementGuid, VCDGUIDs.VCDInterface_AbsoluteValue);
        }

        private static float GetColorMatrix(TIS.Imaging.ICImagingControl ic, int index)
        {
            VCDAbsoluteValueProperty itf = ColorMatrixItf(ic, index);

            if (itf == null)
            {
                // A missing element reads as 0, which on the diagonal also makes the matrix differ
                // from identity in GetDefaultMatrix.
                return 0;
            }

            return (float)itf.Value;

        }

    }
    /// <summary>
    /// Shared base for the sharpness and denoise properties, which both drive the one
    /// sharpness_denoise filter.
    /// </summary>
    public class SharpnessDenoiseBase : GenericFilterProperty
    {
        protected RangeFilterParameter pSharpness;
        protected RangeFilterParameter pDenoise;

        protected Filter filter;
        protected List<PropertyInterface> interfaces;

        public SharpnessDenoiseBase(VideoCaptureDevice source, PropertyID id)
            : base(source, id, "Image")
        {
            // If the filter is missing, both parameters stay null and PropertyChanged changes
            // nothing.
            filter = source.Pipeline.Filters.FirstOrDefault(f => f.Name == "sharpness_denoise");

            if (filter != null)
            {
                // These casts throw if a parameter with this name is not a RangeFilterParameter.
                pSharpness = (RangeFilterParameter)filter.Parameters.FirstOrDefault(p => p.Name == "sharpness");
                pDenoise = (RangeFilterParameter)filter.Parameters.FirstOrDefault(p => p.Name == "denoise");
            }
        }
        public override void PropertyChanged(PropertyInterface itf)
        {
            // The filter runs while either value is nonzero, whichever property changed: sharpness
            // 0 with denoise 3 keeps it on, both 0 turns it off.
            if (pSharpness != null && pDenoise != null)
            {
                filter.Enabled = (pSharpness.Value != 0) || (pDenoise.Value != 0);
            }
            else if (pSharpness != null)
            {
                filter.Enabled = (pSharpness.Value != 0);
            }
            else if (pDenoise != null)
            {
                filter.Enabled = (pDenoise.Value != 0);
            }
        }
    }
    public class ICSharpnessProperty : SharpnessDenoiseBase
    {
        public ICSharpnessProperty(VideoCaptureDevice source)
            : base(source, PropertyID.Sharpness)
        {
            this.Elements = new List<ICPropertyElement>
            {
                AddParam(pSharpness, PropertyElementID.Value)
            };

        }
    }
    public class ICDenoiseProperty : SharpnessDenoiseBase
    {
        public ICDenoiseProperty(VideoCaptureDevice source)
            : base(source, PropertyID.Denoise)
        {
            this.Elements = new List<ICPropertyElement>
            {
                AddParam(pDenoise, PropertyElementID.Value)
            };
        }
    }
    public class ICStackingProperty : GenericFilterProperty
    {
        public ICStackingProperty(VideoCaptureDevice source)
            : base(source, PropertyID.Stacking, "Image", "stacking", new Dictionary<string, PropertyElementID>
            {
                { "factor", PropertyElementID.Value }
            })
        {

        }
        /// <summary>
        /// Stacking is on exactly when factor is above 0, so factor 0 switches the filter off; itf
        /// must be a RangeInterface and the filter needs a switch parameter named enabled.
        /// </summary>
        public override void PropertyChanged(PropertyInterface itf)
        {
            (Filter["enabled"] as SwitchFilterParameter).Value = (((RangeInterface)itf).Value > 0);
        }
    }
    /// <summary>
    /// Targets the perspective filter, which UpdatePipeline adds only for GPU_PREFERRED devices.
    /// </summary>
    public class ICPerspectiveCorrectionProperty : GenericFilterProperty
    {
        public ICPerspectiveCorrectionProperty(VideoCaptureDevice source)
            : base(source, PropertyID.PerspectiveCorrection, "Lens Correction", "perspective", new Dictionary<string, PropertyElementID>
            {
                { "enabled", PropertyElementID.Value },
                { "strength", PropertyElementID.PerspectiveCorrectionStrength },
                { "v_offset", PropertyElementID.PerspectiveCorrectionOffsetY },
                { "h_offset", PropertyElementID.PerspectiveCorrectionOffsetX },
            })
        {

        }
    }
    /// <summary>
    /// Reads its parameters from the debayer filter, which UpdatePipeline adds for every device
    /// type.
    /// </summary>
    public class ICTonemappingProperty : GenericFilterProperty
    {

        public ICTonemappingProperty(VideoCaptureDevice source)
            : base(source, PropertyID.ToneMapping, "Image", "debayer", new Dictionary<string, PropertyElementID>
            {
                { "tonemapping", PropertyElementID.Value },
                { "tonemapping_intensity", PropertyElementID.ToneMappingIntensity},
                { "tonemapping_global_brightness", PropertyElementID.ToneMappingContrast}
            })
        {

        }
    }
    /// <summary>
    /// Targets the vingetting filter, which UpdatePipeline adds only for GPU_PREFERRED devices.
    /// </summary>
    public class ICVingettingProperty : GenericFilterProperty
    {
        public ICVingettingProperty(VideoCaptureDevice source)
            : base(source, PropertyID.Vignetting, "Lens Correction", "vingetting", new Dictionary<string, PropertyElementID>
            {
                { "enabled", PropertyElementID.Value },
                { "power", PropertyElementID.VingettingPower },
                { "lower_bound", PropertyElementID.VingettingLowerBound },
                { "higher_bound", PropertyElementID.VingettingHigherBound },
                { "inner_offset", PropertyElementID.VingettingInner },
            })
        {

        }
    }
}
