/*
 * Presents a device's video formats as a virtual list property with one Value element, which
 * carries a string-list interface. The nested list interface builds the list from the imaging
 * control. It reads the current binning or skipping choice from the BinningSkipping property, asks
 * the SDK for matching formats, copies them into the outer property's Formats, and keeps their
 * names as the allowed values, with the first name as the default. Setting Value stops live video
 * if it is running, applies the matching SDK format, refreshes the Framerate list, raises change
 * events and restarts live video. Update and UpdateFromBinning both rebuild the list before they
 * choose a value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TIS.Imaging;

namespace ImageSource
{
    /// <summary>
    /// Stateless representation of a D2D device's video formats.
    /// </summary>
    public class ICVideoformatProperty : ICProperty, VideoFormatProperty
    {
        /// <summary>
        /// Identifiers passed to the base classes as the item, element and interface Guid.
        /// </summary>
        private static Guid VideoFormatItemGuid = Guid.Parse("{4E61329E-0D6B-4CB6-9FB4-4D5C6DFFA593}");
        private static Guid VideoFormatElementGuid = Guid.Parse("{AA746763-3EAC-44E9-A4C2-3AB514400170}");
        private static Guid VideoFormatItfGuid = Guid.Parse("{E69469C8-C17E-4B0C-BB4D-0C427927AB7E}");

        public ICVideoformatProperty(ICImageSource source)
            : base(source, PropertyID.VideoFormat, VideoFormatItemGuid, "Virtual")
        {
            // The interface list starts empty and goes to the element first, because the interface
            // constructor needs an element that already belongs to this property, so it can reach
            // the image source through Element.Property.
            List<PropertyInterface> interfaces = new List<PropertyInterface>();
            Elements = new List<ICPropertyElement>
            {
                new ICPropertyElement(this, PropertyElementID.Value, interfaces, VideoFormatElementGuid)
            };
            // Creating the interface runs Update, so the list is filled and the default is
            // selected during construction, as long as the device is valid.
            interfaces.Add(new VideoFormatListInterface(Elements.First() as ICPropertyElement));
        }

        /// <summary>
        /// Stays null until the nested interface rebuilds its list; UpdateInternalList is the only
        /// code shown that writes it.
        /// </summary>
        public IEnumerable<VideoFormat> Formats { get; set; }

        public VideoFormat FormatFromString(string value)
        {
            // Matches on a substring, so a partial name returns the first format in list order
            // whose name contains it; returns null when none matches.
            return Formats.FirstOrDefault(fmt => fmt.Name.Contains(value));
        }

        public class VideoFormatListInterface : ICPropertyInterface, ListValueInterface
        {
            ICImageSource _source;
            public override bool Available => true;
            public override bool ReadOnly => false;

            /// <summary>
            /// Equality comparer built from delegates. With the single-argument constructor every
            /// item hashes to 0, so Distinct groups every item in one bucket and decides equality
            /// by the delegate alone.
            /// </summary>
            public class LambdaComparer<T> : IEqualityComparer<T>
            {
                private readonly Func<T, T, bool> _lambdaComparer;
                private readonly Func<T, int> _lambdaHash;

                public LambdaComparer(Func<T, T, bool> lambdaComparer) :
                    this(lambdaComparer, o => 0)
                {
                }

                public LambdaComparer(Func<T, T, bool> lambdaComparer, Func<T, int> lambdaHash)
                {
                    if (lambdaComparer == null)
                        throw new ArgumentNullException("lambdaComparer");
                    if (lambdaHash == null)
                        throw new ArgumentNullException("lambdaHash");

                    _lambdaComparer = lambdaComparer;
                    _lambdaHash = lambdaHash;
                }

                public bool Equals(T x, T y)
                {
                    return _lambdaComparer(x, y);
                }

                public int GetHashCode(T obj)
                {
                    return _lambdaHash(obj);
                }
            }

            /// <summary>
            /// Sets the interface Guid, names the element and caches the source. It then calls
            /// Update, which fills the list and applies the default.
            /// </summary>
            public VideoFormatListInterface(ICPropertyElement element)
                : base(element, PropertyInterfaceID.MapStrings)
            {
                Guid = VideoFormatItfGuid;
                element.Name = "Videoformat";
                _source = (Element.Property as ICProperty).Source as ICImageSource;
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
                        // If the device is invalid, or checking it throws, the assignment is
                        // ignored without an error.
                        if (!_source.DeviceValid)
                        {
                            return;
                        }
                    }
                    catch
                    {
                        return;
                    }

                    // Needs an exact match with a name from the last rebuild, unlike the substring
                    // match in FormatFromString.
                    if (!_values.Contains(value))
                    {
                        throw new Exception("Videoformat does not Exist");
                    }

                    // A handler can cancel the change before anything is stopped or applied.
                    if (OnPropertyChange().Cancel)
                    {
                        return;
                    }

                    // Remembers whether live video was running, so every exit after this point can
                    // restart it.
                    bool runlive = _source.LiveVideoRunning;
                    // Changing VideoFormat implies Stopping stream
                    if (runlive)
                    {
                        _source.StopLive();
                    }
                    // A factor of 1 means no binning or skipping. GetSkippingBinningValues
                    // overwrites one of the two pairs at most.
                    int vBinning = 1;
                    int hBinning = 1;
                    int vSkipping = 1;
                    int hSkipping = 1;

                    GetSkippingBinningValues(ref vBinning, ref hBinning, ref vSkipping, ref hSkipping);

                    // Queries the SDK formats again for the current factors, then takes the first
                    // whose name contains the value and whose four factors all match exactly.
                    TIS.Imaging.VideoFormat foundFormat =
                        GetStandardVideoFormats(vBinning, hBinning, vSkipping, hSkipping)
                            .FirstOrDefault(
                                fmt =>
                                    fmt.Name.Contains(value)
                                    && fmt.SkippingFactorHorizontal == hSkipping && fmt.SkippingFactorVertical == vSkipping
                                    && fmt.BinningFactorVertical == vBinning && fmt.BinningFactorHorizontal == hBinning);

                    // On failure, live video restarts before the throw, and _value keeps its old
                    // value.
                    if (foundFormat == null)
                    {
                        if (runlive)
                        {
                            _source.StartLive();
                        }
                        throw new Exception("Binning/Skipping/Videoformat combination issue!");
                    }
                    _value = value;

                    Console.WriteLine("ICImagingControl::VideoFormat");
                    _source.IC.VideoFormat = foundFormat;

                    // VideoFormat change implies Framerate change
                    if (_source.Properties != null)
                    {
                        // The available frame rates depend on the format, so the Framerate list
                        // interface is rebuilt. Each missing link in the property, element and
                        // interface chain turns this step into a no-op.
                        Property prop = _source.Properties.FirstOrDefault(p => p.ID == PropertyID.Framerate);
                        if (prop != null)
                        {
                            PropertyElement elem = prop.Elements.FirstOrDefault(e => e.ID == PropertyElementID.Value);
                            if (elem != null)
                            {
                                PropertyInterface itf = elem.Interfaces.FirstOrDefault(i => i.ID == PropertyInterfaceID.MapStrings);
                                if (itf != null)
                                {
                                    itf.Update();
                                }
                            }
                        }
                    }

                    // OnPropertyChanging fires after the new format is applied but before live
                    // video restarts. OnPropertyChanged fires after the restart.
                    OnPropertyChanging();

                    if (runlive)
                    {
                        _source.StartLive();
                    }

                    OnPropertyChanged();
                }
            }

            string _default;
            /// <summary>
            /// Name of the first format from the most recent rebuild.
            /// </summary>
            public string Default => _default;

            List<string> _values = new List<string>();
            /// <summary>
            /// Returns a copy, so callers cannot change the list the setter checks against.
            /// </summary>
            public IEnumerable<string> Values => _values.ToList();

            /// <summary>
            /// Rebuilds Formats, Default and Values from the SDK for the current binning and
            /// skipping setting.
            /// </summary>
            private void UpdateInternalList()
            {
                int vBinning = 1;
                int hBinning = 1;
                int vSkipping = 1;
                int hSkipping = 1;

                GetSkippingBinningValues(ref vBinning, ref hBinning, ref vSkipping, ref hSkipping);

                ICVideoformatProperty prop = Element.Property as ICVideoformatProperty;
                // Turns each SDK format into this program's VideoFormat: factors, size, frame type
                // name, bit depth and FourCC.
                prop.Formats =
                    GetStandardVideoFormats(vBinning, hBinning, vSkipping, hSkipping)
                        .Select(
                            fmt =>
                                new VideoFormat
                                {
                                    vBinning = fmt.BinningFactorVertical,
                                    hBinning = fmt.BinningFactorHorizontal,
                                    vSkipping = fmt.SkippingFactorVertical,
                                    hSkipping = fmt.SkippingFactorHorizontal,
                                    Width = fmt.Width,
                                    Height = fmt.Height,
                                    Name = fmt.FrameType.Name,
                                    BitsPerPixel = fmt.BitsPerPixel,
                                    PixelFormat = fmt.FrameType.FourCC,
                                }).ToList();

                // With an empty format list, FirstOrDefault returns null and reading Name throws.
                _default = prop.Formats.FirstOrDefault().Name;

                _values = prop.Formats.Select(fmt => fmt.Name).ToList();
            }

            /// <summary>
            /// When the device is invalid, this returns and leaves the list and value as they were.
            /// Otherwise it rebuilds the list and resets to the default.
            /// </summary>
            public override void Update()
            {
                // Check if Device is Valid and open
                if (!_source.DeviceValid)
                {
                    return;
                }

                UpdateInternalList();
                Reset();
            }

            /// <summary>
            /// Used after a binning or skipping change. It rebuilds the list, then picks the format
            /// of the same type whose pixel count is closest to w*h.
            /// </summary>
            public void UpdateFromBinning(int w, int h)
            {
                // Check if Device is Valid and open
                if (!_source.DeviceValid)
                {
                    return;
                }

                UpdateInternalList();

                // The type is the current name up to its first '(', or the whole name when it has
                // none.
                string type = Value.Split('(')[0];
                int pixelCount = w * h;
                // Example: with w=640 and h=480, pixelCount is 307200. A 640x480 format differs by
                // 0 and a 1024x768 format by 479232, so 640x480 wins. OrderBy is stable, so on a
                // tie the earlier format wins.
                VideoFormat vf =
                    (Element.Property as ICVideoformatProperty).Formats.Where(fmt => fmt.Name.Contains(type)).
                        OrderBy(item => Math.Abs(pixelCount - (item.Width * item.Height))).FirstOrDefault();
                if (vf != null)
                {
                    Value = vf.Name;
                    return;
                }

                // With no candidate of the same type, falls back to the default.
                Reset();
            }

            public override void Reset()
            {
                // Goes through the full Value setter, so validation, cancellation, the live
                // restart and the events all apply.
                Value = Default;
            }

            /// <summary>
            /// Follows Properties, then BinningSkipping, its Value element and its MapStrings
            /// interface. It finds the description whose ToString equals that interface's current
            /// value. Any missing link leaves the caller's values as they are.
            /// </summary>
            private void GetSkippingBinningValues(ref int vBinning, ref int hBinning, ref int vSkipping,
                ref int hSkipping)
            {
                // If BinningSkipping is available set the Skipping/Binning values in the SDK.
                if (_source.Properties != null)
                {
                    Property prop = _source.Properties.FirstOrDefault(p => p.ID == PropertyID.BinningSkipping);
                    if (prop != null)
                    {
                        PropertyElement elem = prop.Elements.FirstOrDefault(e => e.ID == PropertyElementID.Value);
                        if (elem != null)
                        {
                            ListValueInterface itf =
                                    (ListValueInterface)
                                        elem.Interfaces.FirstOrDefault(i => i.ID == PropertyInterfaceID.MapStrings);
                            if (itf != null)
                            {
                                ICBinningSkippingProperty bsProp = prop as ICBinningSkippingProperty;
                                if (bsProp != null)
                                {
                                    BinningSkippingDesc format =
                                        bsProp.Formats.FirstOrDefault(fmt => fmt.ToString() == itf.Value);
                                    if (format != null)
                                    {
                                        // IsBinning decides which pair is written. Only one pair
                                        // changes, so binning and skipping are never both taken
                                        // from here.
                                        if (format.IsBinning)
                                        {
                                            vBinning = (int)format.Vertical;
                                            hBinning = (int)format.Horizontal;
                                        }
                                        else
                                        {
                                            vSkipping = (int)format.Vertical;
                                            hSkipping = (int)format.Horizontal;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the SDK format list for the given factors.
            /// </summary>
            private List<TIS.Imaging.VideoFormat> GetStandardVideoFormats(int vBinning, int hBinning, int vSkipping, int hSkipping)
            {
                // Handle Cameras, that have over 100 entries in their video format list. Get the ones,
                // the camera really supports.
                if (_source.IC.VideoNormAvailable)
                {
                    // Devices that support a video norm get one format per description, at its
                    // MaxSize, and the factors are not checked.
                    return
                        _source.IC.VideoFormatDescs.Select(
                            desc => desc.CreateVideoFormat(desc.MaxSize))
                            .ToList();
                }
                else
                {
                    // Candidate sizes from the device: the frame sizes of its formats that are at
                    // least 1024 wide.
                    IEnumerable<Size> sizes = _source.IC.VideoFormats.Where(fmt => fmt.Width >= 1024).
                        Select(fmt => fmt.FrameType.Size);

                    // Two sizes count as duplicates when both width and height match.
                    sizes = sizes.Distinct(new LambdaComparer<Size>((x,y) => x.Width == y.Width && x.Height == y.Height));

                    // Fixed extra candidate sizes. Each one is kept only if a description accepts
                    // it after scaling.
                    List<Size> knownSizes = new List<Size>
                        {
                            new Size(640, 480),
                            new Size(648,480),
                            new Size(1024, 768),
                            new Size(1032, 768),
                            new Size(1280, 720),
                            new Size(1284,720),
                            new Size(1280, 960),
                            new Size(1284,960),
                            new Size(1600, 1200),
                            new Size(1608,1200),
                            new Size(1920, 1080),
                            new Size(2048, 1536),
                            new Size(2052,1536),
                            new Size(2560, 1920),
                            new Size(2568,1440),
                            new Size(2568, 1920),
                            new Size(3444, 1440),
                            new Size(3840, 2160),
                            new Size(4104, 2160),
                            new Size(5424, 5360),
                            new Size(7716,5360)
                        };

                    List<TIS.Imaging.VideoFormat> resultList = new List<TIS.Imaging.VideoFormat>();

                    var allDescs = _source.IC.VideoFormatDescs;
                    List<TIS.Imaging.VideoFormat> worker = new List<TIS.Imaging.VideoFormat>();

                    foreach (var desc in allDescs)
                    {

                        List<TIS.Imaging.VideoFormat> list = new List<TIS.Imaging.VideoFormat>();

                        // When any RGB32 description exists, the RGB24 and BY8 descriptions are
                        // skipped.
                        if (allDescs.Any(d => d.Subtype == MediaSubtypes.RGB32) &&
                        (desc.Subtype == MediaSubtypes.RGB24 || desc.Subtype == MediaSubtypes.BY8))
                        {
                            continue;
                        }

                        // For these two device classes, Y800 and Y16 are skipped. For other
                        // classes, when either of them exists, only Y800 and Y16 descriptions are
                        // kept.
                        if (_source.DeviceClass == DeviceClass.USBCONVERTER_CONEXANT ||
                            _source.DeviceClass == DeviceClass.HDSDI)
                        {
                            if (desc.Subtype == MediaSubtypes.Y800)
                            {
                                continue;
                            }
                            if (desc.Subtype == MediaSubtypes.Y16)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (allDescs.Any(d => d.Subtype == MediaSubtypes.Y16) || allDescs.Any(d => d.Subtype == MediaSubtypes.Y800))
                            {
                                if ((desc.Subtype != MediaSubtypes.Y16) && (desc.Subtype != MediaSubtypes.Y800))
                                {
                                    continue;
                                }
                            }
                        }

                        // Only descriptions whose four factors equal the requested ones add
                        // formats.
                        if (desc.BinningFactorHorizontal == hBinning && desc.BinningFactorVertical == vBinning &&
                            desc.SkippingFactorHorizontal == hSkipping && desc.SkippingFactorVertical == vSkipping)
                        {
                            // The divisor is the binning factor when it is above 1, otherwise the
                            // skipping factor. Example: hBinning 2 scales a 1280 width to 640;
                            // with no binning or skipping the divisor is 1.
                            int fx = (hBinning > 1) ? hBinning : hSkipping;
                            int fy = (vBinning > 1) ? vBinning : vSkipping;

                            IEnumerable<Size> resultTemplate =
                                sizes.Select(s => new Size(s.Width / fx, s.Height / fy));

                            IEnumerable<Size> knownSizeTemplate =
                                knownSizes.Select(s => new Size(s.Width / fx, s.Height / fy));

                            // Sizes derived from the device come first, then the known sizes. Each
                            // is kept only when the description reports it valid.
                            list.AddRange(
                                resultTemplate.Where(size => desc.IsValidSize(size))
                                    .Select(size => desc.CreateVideoFormat(size))
                                    .ToArray());

                            list.AddRange(
                                knownSizeTemplate.Where(size => desc.IsValidSize(size))
                                    .Select(size => desc.CreateVideoFormat(size)).ToArray());

                            // Makes sure the description's MaxSize is offered even when no
                            // candidate produced it.
                            Size s = desc.MaxSize;

                            if (!list.Any(size => size.Width == s.Width && size.Height == s.Height))
                            {
                                // add maxsize

                                list.Add(desc.CreateVideoFormat(desc.MaxSize));
                            }


                            // worker is never cleared between descriptions, so each later matching
                            // description adds all earlier formats to resultList again. The final
                            // Distinct removes the repeats.
                            worker.AddRange(list.ToArray());
                            // Sorts in ascending order of pixel count.
                            worker.Sort((a, b) => a.Width * a.Height - b.Width * b.Height);
                            // Keeps formats under 50 megapixels. The product is computed as an int
                            // before the cast. Example: 7716x5360 gives 41357760, which is 41.36
                            // and is kept.
                            resultList.AddRange(worker.Where(fmt => (float)(fmt.Width * fmt.Height) / (1000 * 1000) < 50 ).ToArray());
                        }
                    }

                    // Keeps the first format with each name, in resultList order.
                    return resultList.Distinct(new LambdaComparer<TIS.Imaging.VideoFormat>((x,y) => x.Name == y.Name)).ToList();
                }
            }
        }
    }
}
