using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using FilterLibNet;
using TIS.Imaging;
using Xunit;

namespace ImageSource.Tests
{
    public class FilterPropertyTests
    {
        // "Property.Element=filter.parameter"; the colour matrix's nine elements follow in code.
        static readonly string[] Map =
        {
            "Brightness.Value=debayer.brightness", "Contrast.Value=debayer.contrast", "Hue.Value=debayer.hue",
            "Saturation.Value=debayer.saturation", "Gamma.Value=debayer.gamma", "ColorMatrix.Value=debayer.color correction",
            "Sharpness.Value=sharpness_denoise.sharpness", "Denoise.Value=sharpness_denoise.denoise",
            "ToneMapping.Value=debayer.tonemapping", "ToneMapping.ToneMappingIntensity=debayer.tonemapping_intensity",
            "ToneMapping.ToneMappingContrast=debayer.tonemapping_global_brightness", "Stacking.Value=stacking.factor",
            "PerspectiveCorrection.Value=perspective.enabled", "PerspectiveCorrection.PerspectiveCorrectionStrength=perspective.strength",
            "PerspectiveCorrection.PerspectiveCorrectionOffsetX=perspective.h_offset", "PerspectiveCorrection.PerspectiveCorrectionOffsetY=perspective.v_offset",
            "Vignetting.Value=vingetting.enabled", "Vignetting.VingettingPower=vingetting.power", "Vignetting.VingettingLowerBound=vingetting.lower_bound",
            "Vignetting.VingettingHigherBound=vingetting.higher_bound", "Vignetting.VingettingInner=vingetting.inner_offset",
        };

        static readonly PropertyID[] GpuOnly = { PropertyID.Stacking, PropertyID.ToneMapping, PropertyID.PerspectiveCorrection, PropertyID.Vignetting, PropertyID.Shading };

        static object Value(FilterParameter p) => p is AbsFilterParameter a ? a.Value : p is RangeFilterParameter r ? r.Value : (object)((SwitchFilterParameter)p).Value;

        static object Default(PropertyInterface i) => i is AbsoluetValueInterface a ? (float)a.Default : i is RangeInterface r ? r.Default : (object)((SwitchInterface)i).Default;

        static object Change(PropertyInterface i)
        {
            if (i is AbsoluetValueInterface a)
                return (float)(a.Value = (float)(a.Default * 0.5 + 0.1));
            if (i is RangeInterface r)
                return r.Value = r.Default + 1;
            var s = (SwitchInterface)i;
            return s.Switch = !s.Default;
        }

        [Theory]
        [InlineData(Camera.Mono, true)]
        [InlineData(Camera.Mono, false)]
        [InlineData(Camera.Colour, true)]
        [InlineData(Camera.Colour, false)]
        public void AdjustmentsExistAsDecidedSetTheirParametersAndReset(string name, bool gpu)
        {
            var map = Map.Concat("rr rg rb gr gg gb br bg bb".Split(' ').Select((m, k) => "ColorMatrix." + (PropertyElementID.ColorMatrixRR + k) + "=debayer." + m));
            using (var vcd = Camera.Open(name, gpu))
            {
                var changed = new List<string>();
                vcd.PropertyChanged += (s, e) => changed.Add(e.PropertyID + "." + e.ElementID);
                var items = ((ICImageSource)vcd.Source).IC.VCDPropertyItems;
                for (int k = 0; k < 9; k++)
                {
                    var cam = items.FindInterface(ColorMatrixProperty.VCDID_COLORMATRIX, new Guid("57480AA" + k + "-2883-4C7D-A066-357D07C4527D"), VCDGUIDs.VCDInterface_AbsoluteValue) as VCDAbsoluteValueProperty;
                    Assert.Equal(cam == null ? (k % 4 == 0 ? 1 : 0) : (float)cam.Value, (float)vcd.FindInterface<AbsoluetValueInterface>(PropertyID.ColorMatrix, PropertyElementID.ColorMatrixRR + k).Value);
                }
                Assert.NotEqual(true, (items.FindInterface(ColorMatrixProperty.VCDID_COLORMATRIX, VCDGUIDs.VCDElement_Value, VCDGUIDs.VCDInterface_Switch) as VCDSwitchProperty)?.Switch);
                Assert.Equal(gpu, vcd.FindInterface<SwitchInterface>(PropertyID.ToneMapping, PropertyElementID.ToneMapping16Bit)?.Switch == true);
                foreach (var id in GpuOnly)
                    Assert.Equal(gpu, vcd.Properties.Any(p => p.ID == id));

                var set = new List<(PropertyInterface, FilterParameter)>();
                foreach (var entry in map.Select(m => m.Split('=', '.')))
                {
                    var itf = vcd.Properties.FirstOrDefault(p => p.ID.ToString() == entry[0])?.Elements.First(e => e.ID.ToString() == entry[1]).Interfaces.First();
                    if (itf == null && !gpu && GpuOnly.Any(id => id.ToString() == entry[0]))
                        continue;
                    var param = vcd.Pipeline.Filters.First(f => f.Name == entry[2])[entry[3]];
                    Assert.Equal(Change(itf), Value(param));
                    Assert.Contains(entry[0] + "." + entry[1], changed);
                    set.Add((itf, param));
                }
                var sharpnessDenoise = vcd.Pipeline.Filters.First(f => f.Name == "sharpness_denoise");
                var stacking = vcd.Pipeline.Filters.FirstOrDefault(f => f.Name == "stacking");
                Assert.True(sharpnessDenoise.Enabled);
                Assert.Equal(gpu, (stacking?["enabled"] as SwitchFilterParameter)?.Value == true);

                vcd.ResetProperties();
                foreach (var (itf, param) in set)
                    Assert.Equal(Default(itf), Value(param));
                Assert.False(sharpnessDenoise.Enabled);
                Assert.NotEqual(true, (stacking?["enabled"] as SwitchFilterParameter)?.Value);
            }
        }

        [Fact]
        public void DeviceXmlFlagsAddDebugOverlaySmoothMotionAndFilterParams()
        {
            using (var vcd = Camera.Open(Camera.Mono, true, "<DebugOverlayProperty>true</DebugOverlayProperty><SmoothMotionProperty>true</SmoothMotionProperty><FilterParams>true</FilterParams>"))
            {
                var perFilter = vcd.Properties.Where(p => p.ID == PropertyID.FilterPipelineProperty).ToList();
                Assert.Equal(vcd.Pipeline.Filters.Select(f => f.Name).OrderBy(n => n), perFilter.Select(p => p.Name).OrderBy(n => n));
                foreach (var f in vcd.Pipeline.Filters)
                    Assert.Equal(f.Parameters.Select(p => p.Name), perFilter.First(p => p.Name == f.Name).Elements.Select(e => e.Name));

                var overlay = vcd.FindInterface<SwitchInterface>(PropertyID.DebugOverlay, PropertyElementID.Value);
                var smooth = vcd.FindInterface<SwitchInterface>(PropertyID.SmoothMotion, PropertyElementID.Value);
                Assert.False(overlay.Switch || smooth.Switch);
                overlay.Switch = smooth.Switch = true;
                vcd.ResetProperties();
                Assert.True(overlay.Switch);
                Assert.False(smooth.Switch);
            }
            using (var vcd = Camera.Open(Camera.Mono, true))
                Assert.DoesNotContain(vcd.Properties, p => p.ID == PropertyID.DebugOverlay || p.ID == PropertyID.SmoothMotion || p.ID == PropertyID.FilterPipelineProperty);
        }

        // Runs live on the Mono Camera and collects the number n of each transformed frame from the raw
        // frame's pixel (0, 0); on the GPU path ImageReady carries the previous frame's output.
        static void Live(bool gpu, Action<VideoCaptureDevice, Action> run, List<int> frames)
        {
            using (var vcd = Camera.Open(Camera.Mono, gpu))
            {
                vcd.ImageReady += (s, e) =>
                {
                    lock (frames)
                        frames.Add(Marshal.ReadByte(e.ImageDescriptor.GetImageData(ImageLockMode.ReadOnly).Ptr) - (gpu ? 1 : 0) & 255);
                };
                vcd.Start();
                try
                {
                    run(vcd, () =>
                    {
                        int count = frames.Count;
                        Assert.True(Camera.WaitUntil(() => frames.Count >= count + 2));
                    });
                }
                finally
                {
                    vcd.Stop();
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PickColorReturnsThePixelOfARecentTransformedFrameWithClamping(bool gpu)
        {
            var frames = new List<int>();
            var picks = new List<(int X, int Y, Color C)>();
            Live(gpu, (vcd, wait) =>
            {
                var size = vcd.VideoFormatCurrrent;
                foreach (var (x, y, cx, cy) in new[] { (10, 20, 10, 20), (-5, size.Height + 100, 0, size.Height - 1), (size.Width + 3, -1, size.Width - 1, 0) })
                {
                    // The CPU path answers with the pixel asked for one call earlier, the GPU path two calls earlier.
                    Color c = default(Color);
                    for (int i = 0; i < 3; i++, wait())
                        c = vcd.PickColor(x, y);
                    picks.Add((cx, cy, c));
                }
            }, frames);
            foreach (var (x, y, c) in picks)
            {
                Assert.True(c.A == 255 && c.R == c.G && c.G == c.B);
                Assert.Contains((c.R - x - y) & 255, frames);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HistogramImageIsA256PreviewOfTheTransformedFrame(bool gpu)
        {
            TIS.Image.ImageDescriptor img = null;
            Size size = default(Size);
            Live(gpu, (vcd, wait) =>
            {
                size = vcd.VideoFormatCurrrent;
                for (int i = 0; i < 3; i++, wait())
                    img = vcd.HistogramImage;
            }, new List<int>());
            Assert.Equal(256, img.Width);
            Assert.Equal(TIS.Image.ImageType.BGRA_32, img.Type);
            var data = img.GetImageData(ImageLockMode.ReadOnly);
            Func<int, int, int> px = (x, y) => Marshal.ReadByte(data.Ptr, y * data.Stride + x * 4);
            // Preview (x, y) samples column x * W / 256 and row y * H / 256, top-down on both paths.
            Func<int, int> row = y => y * size.Height / 256;
            foreach (int x in new[] { 0, 1, 101, 255 })
                foreach (int y in new[] { 0, 3, 101, 255 })
                    Assert.Equal((x * size.Width / 256 + row(y) - row(0)) & 255, (px(x, y) - px(0, 0)) & 255);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ColourCameraRawFramesAreDemosaicedByItsBayerPattern(bool gpu)
        {
            using (var vcd = Camera.Open(Camera.Colour, gpu))
            {
                vcd.Start();
                Bitmap bmp;
                try
                {
                    bmp = vcd.SnapImage();
                }
                finally
                {
                    vcd.Stop();
                }
                // Each 2x2 cell of v = x + y + n takes R and B from their sites, G as the mean of the two G sites.
                string pattern = vcd.BayerFormat.ToString();
                Func<char, int> site = ch => pattern.IndexOf(ch) % 2 + pattern.IndexOf(ch) / 2;
                int n = bmp.GetPixel(0, 0).B - site('B');
                foreach (var (x, y) in new[] { (0, 0), (1, 0), (0, 1), (3, 3), (255, 100), (bmp.Width - 1, bmp.Height - 1) })
                {
                    var c = bmp.GetPixel(x, y);
                    int v = (x & ~1) + (y & ~1) + n;
                    Assert.Equal(new[] { (v + site('B')) & 255, (v + 1) & 255, (v + site('R')) & 255 }, new int[] { c.B, c.G, c.R });
                }
            }
        }
    }
}
