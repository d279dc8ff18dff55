/*
 * Offers the binning and skipping modes as a selectable list property and, when one is chosen,
 * asks the video-format property to move to the matching format size. The property builds its mode
 * list once from the format descriptions of source.IC and removes duplicates by their display
 * text. Its single Value element carries one list interface that looks modes up by that text.
 * Setting a mode scales the current format size by the ratio of old to new factors and hands the
 * result to the VideoFormatListInterface, so the video-format property must already be in
 * source.Properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageSource
{
    public class VideoFormat
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int BitsPerPixel { get; set; }
        public string PixelFormat { get; set; }
        public int vBinning { get; set; }
        public int hBinning { get; set; }
        public int vSkipping { get; set; }
        public int hSkipping { get; set; }
    }

    public class BinningSkippingDesc
    {
        public BinningSkippingDesc(bool isBinning, uint horizontal, uint vertical)
        {
            IsBinning = isBinning;
            Horizontal = horizontal;
            Vertical = vertical;
        }

        public bool IsBinning { get; private set; }
        public uint Horizontal { get; private set; }
        public uint Vertical { get; private set; }

        public override string ToString()
        {
            // A 1x1 mode prints as "none" whether it is binning or skipping, so the grouping in
            // ICBinningSkippingProperty merges every format that is neither binned nor skipped
            // into the leading entry.
            if (Horizontal == 1 && Vertical == 1)
                return "none";
            return (IsBinning ? "binning " : "skipping ") + Horizontal + "x" + Vertical;
        }
    }

    /// <summary>
    /// The binning and skipping modes that the camera's format descriptions offer, after "none".
    /// </summary>
    public class ICBinningSkippingProperty : ICProperty
    {
        public ICBinningSkippingProperty(ICImageSource source)
            : base(source, PropertyID.BinningSkipping, ICPropertyFactory.MakeGuid(PropertyID.BinningSkipping), "Virtual")
        {
            // A format with a binning factor above 1 counts as binning; otherwise its skipping
            // factors are used. Grouping by ToString keeps the first mode of each text, so the
            // explicit "none" stays first and repeats, such as two 2x2 binning formats, collapse
            // to one.
            Formats = new[] { new BinningSkippingDesc(false, 1, 1) }.Concat(source.IC.VideoFormatDescs.Select(d => d.BinningFactorHorizontal > 1 || d.BinningFactorVertical > 1
                ? new BinningSkippingDesc(true, (uint)d.BinningFactorHorizontal, (uint)d.BinningFactorVertical)
                : new BinningSkippingDesc(false, (uint)d.SkippingFactorHorizontal, (uint)d.SkippingFactorVertical)))
                .GroupBy(f => f.ToString()).Select(g => g.First()).ToList();

            List<PropertyInterface> interfaces = new List<PropertyInterface>();
            Elements = new List<ICPropertyElement>
            {
                new ICPropertyElement(this, PropertyElementID.Value, interfaces, ICPropertyFactory.ElementGuid(PropertyElementID.Value))
            };
            // The interface is added after Elements is assigned because it needs its element. The
            // list is passed by reference, so the element sees the later addition.
            interfaces.Add(new BinningSkippingListInterface(Elements.First() as ICPropertyElement, this));
        }

        public IEnumerable<BinningSkippingDesc> Formats { get; private set; }

        class BinningSkippingListInterface : ICPropertyInterface, ListValueInterface
        {
            ICBinningSkippingProperty _property;
            string _value;

            public BinningSkippingListInterface(ICPropertyElement element, ICBinningSkippingProperty property)
                : base(element, PropertyInterfaceID.MapStrings)
            {
                element.Name = "BinningSkipping";
                _property = property;
                _value = Default;
            }

            /// <summary>
            /// A list holding only "none" leaves nothing to choose.
            /// </summary>
            public override bool Available => _property.Formats.Count() > 1;
            public override bool ReadOnly => false;
            public string Default => _property.Formats.First().ToString();
            public IEnumerable<string> Values => _property.Formats.Select(f => f.ToString()).ToList();

            public string Value
            {
                get { return _value; }
                set
                {
                    var mode = _property.Formats.FirstOrDefault(f => f.ToString() == value);
                    if (mode == null)
                    {
                        throw new Exception("Binning/Skipping mode does not Exist");
                    }
                    // A cancelled change leaves both the mode and the format as they were.
                    if (OnPropertyChange().Cancel)
                    {
                        return;
                    }

                    // The old mode is looked up before _value is overwritten, since its factors
                    // are needed for the scaling.
                    var old = _property.Formats.First(f => f.ToString() == _value);
                    _value = value;
                    var source = _property.Source as ICImageSource;
                    var format = source.Properties.First(p => p.ID == PropertyID.VideoFormat).Elements.First().Interfaces.First() as ICVideoformatProperty.VideoFormatListInterface;
                    // Example: at 1280x960, switching from none (1x1) to binning 2x2 requests
                    // 1280*1/2 by 960*1/2 = 640x480. The integer division truncates odd results.
                    var current = source.IC.VideoFormatCurrent;
                    // The current format's size in the new mode, so the nearest format of that mode becomes current.
                    format.UpdateFromBinning((int)(current.Width * old.Horizontal / mode.Horizontal), (int)(current.Height * old.Vertical / mode.Vertical));
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Empty because the mode list is fixed when the property is constructed.
            /// </summary>
            public override void Update()
            {
            }

            public override void Reset()
            {
                Value = Default;
            }
        }
    }
}
