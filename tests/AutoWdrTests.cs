/*
 * Tests of the wide-dynamic-range mode. The live tests switch AutoWDR or the multi-frame output
 * properties on an opened device. They capture the frame with a chosen burst index through Capture
 * and check its pixel type and values with Row and AssertMerged. They then check that switching
 * off restores the exposure settings. The last test drives WdrFilter directly with hand-made
 * 3-by-1 images, with no device. Every live test calls Camera.Restore in a finally block so later
 * tests start from the defaults.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using TIS.Image;
using Xunit;
using E = ImageSource.PropertyElementID;
using P = ImageSource.PropertyID;

namespace ImageSource.Tests
{
    public class AutoWdrTests
    {
        /// <summary>
        /// Reads the first n pixels of an 8-bit (Y800) or 16-bit image. The buffer is sized for 16
        /// bits, but only n bytes are copied for Y800. 16-bit pixels are decoded two bytes at a
        /// time with BitConverter, so bytes 0x34, 0x12 read back as 4660 on a little-endian
        /// machine.
        /// </summary>
        static int[] Row(ImageDescriptor d, int n)
        {
            var bytes = new byte[2 * n];
            Marshal.Copy(d.GetImageData(ImageLockMode.ReadOnly).Ptr, bytes, 0, d.Type == ImageType.Y800 ? n : 2 * n);
            return Enumerable.Range(0, n).Select(x => d.Type == ImageType.Y800 ? bytes[x] : (int)BitConverter.ToUInt16(bytes, 2 * x)).ToArray();
        }

        // Live until the first frame of burst index k: its type and first 256 pixels, and the blue bytes of the
        // next frame's buffer (the GPU pipeline hands out each frame's output one frame late).
        static unsafe (ImageType Type, int[] Row, int[] Shown) Capture(VideoCaptureDevice dev, uint k)
        {
            // type, row and shown are written on the ImageReady thread and read after WaitUntil
            // returns. shown is only filled once row is set, so it always comes from a later event
            // than the one that filled row.
            ImageType type = 0;
            int[] row = null, shown = null;
            EventHandler<ImageReadyEventArgs> handler = (s, e) =>
            {
                // This check must stay before the row branch. Reversed, the event that fills row
                // would also fill shown from its own buffer instead of the next one.
                if (row != null && shown == null)
                {
                    using (var data = e.Buffer.GetBufferData(FilterLibNet.AccesType.READ))
                        shown = Enumerable.Range(0, 256).Select(x => (int)data.Ptr[4 * x]).ToArray();
                }
                // Only the first frame whose ID equals k is kept; the row == null test stops a
                // later burst with the same index from overwriting it.
                if (row == null && e.ImageDescriptor.ID == k)
                {
                    type = e.ImageDescriptor.Type;
                    row = Row(e.ImageDescriptor, 256);
                }
            };
            dev.ImageReady += handler;
            dev.Start();
            try
            {
                // Fails the test if the frame after the wanted one has not arrived within 30
                // seconds. The finally block stops the device and detaches the handler either way,
                // so the next Capture starts clean.
                Assert.True(Camera.WaitUntil(() => shown != null, 30000));
            }
            finally
            {
                dev.Stop();
                dev.ImageReady -= handler;
            }
            return (type, row, shown);
        }

        // Burst frames n..n+3, frame j being (x + n + j) mod 256 shifted right by j: widened to 16 bits,
        // averaged and scaled so that the brightest value is 65535.
        static void AssertMerged(int[] row)
        {
            // merged(r) is the expected average at a pixel whose first burst frame holds r. For
            // example, r = 252 sums 252 + 126 + 63 + 31 = 472, giving 118 * 257 = 30326. That is
            // the largest value over 0..255 and so the one scaled to 65535.
            Func<int, double> merged = r => Enumerable.Range(0, 4).Average(j => (((r + j) & 255) >> j) * 257.0);
            double max = Enumerable.Range(0, 256).Max(merged);
            // The offset n is not known in advance, so every offset is tried. The row passes if
            // one offset keeps every pixel less than 6 away from the scaled average.
            Assert.Contains(Enumerable.Range(0, 256), n => row.Select((v, x) => Math.Abs(v - merged((x + n) & 255) * 65535 / max)).Max() < 6);
            // The 256 pixels cover every value of (x + n) & 255, so the row includes r = 252, and
            // its pixel must reach 65535 exactly.
            Assert.Equal(65535, row.Max());
        }

        [Fact]
        public void AutoWdrMergesTheBurstAndRestoresTheSavedSettings()
        {
            using (var dev = Camera.Open(Camera.Mono))
            {
                Func<P, E, SwitchInterface> sw = (p, e) => dev.FindInterface<SwitchInterface>(p, e);
                var exposureAuto = sw(P.Exposure, E.Auto);
                var gainAuto = sw(P.Gain, E.Auto);
                var tonemapping = sw(P.ToneMapping, E.Value);
                var gain = dev.FindInterface<AbsoluetValueInterface>(P.Gain, E.Value);
                var reference = dev.FindInterface<RangeInterface>(P.Exposure, E.AutoReference);
                var brightness = dev.FindInterface<RangeInterface>(P.Brightness, E.Value);
                try
                {
                    // Non-default values for settings that AutoWDR takes over, so the check at the
                    // end can tell restored values from defaults.
                    gainAuto.Switch = true;
                    gain.Value = 6;
                    reference.Value = 200;
                    brightness.Value = 20;
                    // Brightness is not in the snapshot, so its value after AutoWDR is switched
                    // off is not checked.
                    Func<object[]> saved = () => new object[] { exposureAuto.Switch, gainAuto.Switch, gain.Value, reference.Value, tonemapping.Switch };
                    var before = saved();

                    dev.AutoWDR = true;
                    // Switching AutoWDR on turns on multi-frame output with auto and stacking, and
                    // tone mapping at intensity 1.5. It also turns camera auto exposure and auto
                    // gain off and sets gain 0, reference 128 and brightness 0.
                    Assert.Equal(new object[] { true, true, true, true, 1.5, false, false, 0.0, 128, 0 }, new object[]
                    {
                        sw(P.MultiFrameOutputMode, E.Value).Switch, sw(P.MultiFrameOutputMode, E.Auto).Switch, sw(P.MultiFrameOutputMode, E.Stacking).Switch,
                        tonemapping.Switch, dev.FindInterface<AbsoluetValueInterface>(P.ToneMapping, E.ToneMappingIntensity).Value,
                        exposureAuto.Switch, gainAuto.Switch, gain.Value, reference.Value, brightness.Value
                    });
                    // Burst index 3 is the last of the four frames that AssertMerged averages.
                    var frame = Capture(dev, 3);
                    Assert.Equal(ImageType.Bpp16U, frame.Type);
                    AssertMerged(frame.Row);
                    // The displayed buffer holds the top byte of each 16-bit output pixel: 65535
                    // shows as 255 and 30326 as 118.
                    Assert.Equal(frame.Row.Select(v => v >> 8), frame.Shown);

                    dev.AutoWDR = false;
                    Assert.False(sw(P.MultiFrameOutputMode, E.Value).Switch);
                    // Switching off must restore the exposure, gain, reference and tone-mapping
                    // values captured before switching on.
                    Assert.Equal(before, saved());
                }
                finally
                {
                    // Repeated here so a failed assertion still leaves AutoWDR off before Restore
                    // runs.
                    dev.AutoWDR = false;
                    Camera.Restore(dev);
                }
            }
        }

        [Fact]
        public void MultiFrameOutputPropertyConfiguresTheWdrFilter()
        {
            using (var dev = Camera.Open(Camera.Mono))
            {
                var mfo = dev.FindInterface<SwitchInterface>(P.MultiFrameOutputMode, E.Value);
                var exposureAuto = dev.FindInterface<SwitchInterface>(P.Exposure, E.Auto);
                try
                {
                    mfo.Switch = true;
                    // Turning multi-frame output on directly also turns camera auto exposure off.
                    Assert.False(exposureAuto.Switch);
                    var frame = Capture(dev, 2);
                    Assert.Equal(ImageType.Bpp16U, frame.Type);
                    // Without auto or stacking, the output is the single burst frame widened by
                    // 257. Burst index 2 is the frame shifted right by 2, so a sample of 200
                    // becomes 50 * 257 = 12850.
                    Assert.Contains(Enumerable.Range(0, 256), n => frame.Row.Select((v, x) => (((x + n) & 255) >> 2) * 257).SequenceEqual(frame.Row));

                    // With auto and stacking on, burst index 3 carries the four-frame merge again.
                    dev.FindInterface<SwitchInterface>(P.MultiFrameOutputMode, E.Auto).Switch = true;
                    dev.FindInterface<SwitchInterface>(P.MultiFrameOutputMode, E.Stacking).Switch = true;
                    AssertMerged(Capture(dev, 3).Row);

                    mfo.Switch = false;
                    // Switching the property off returns auto exposure to its default and the
                    // output to 8-bit Y800 frames.
                    Assert.Equal(exposureAuto.Default, exposureAuto.Switch);
                    Assert.Equal(ImageType.Y800, Capture(dev, 0).Type);
                }
                finally
                {
                    mfo.Switch = false;
                    Camera.Restore(dev);
                }
            }
        }

        [Fact]
        public void WithoutMultiFrameOutputAutoWdrSwitchesToneMappingOnly()
        {
            // On the colour camera, AutoWDR only switches tone mapping on and off and leaves auto
            // exposure at its default.
            using (var dev = Camera.Open(Camera.Colour))
            {
                var tonemapping = dev.FindInterface<SwitchInterface>(P.ToneMapping, E.Value);
                var exposureAuto = dev.FindInterface<SwitchInterface>(P.Exposure, E.Auto);
                try
                {
                    dev.AutoWDR = true;
                    Assert.True(tonemapping.Switch);
                    Assert.Equal(exposureAuto.Default, exposureAuto.Switch);
                    dev.AutoWDR = false;
                    Assert.False(tonemapping.Switch);
                }
                finally
                {
                    dev.AutoWDR = false;
                    Camera.Restore(dev);
                }
            }
        }

        [Fact]
        public void WdrFilterWidensMergesByBurstIndexAndScalesTheMaximum()
        {
            var filter = new WdrFilter(null);
            var output = new ImageDescriptor(new Size(3, 1), ImageType.Bpp16U);
            // Writes values into a 3x1 image with the given burst ID and pixel type (one byte per
            // Y800 pixel, two per 16-bit pixel). It then transforms that image into the shared
            // 16-bit output and reads the output back.
            Func<uint, ImageType, int[], int[]> run = (id, type, values) =>
            {
                var input = new ImageDescriptor(new Size(3, 1), type) { ID = id };
                var bytes = values.SelectMany(v => type == ImageType.Y800 ? new[] { (byte)v } : BitConverter.GetBytes((ushort)v)).ToArray();
                Marshal.Copy(bytes, 0, input.GetImageData(ImageLockMode.WriteOnly).Ptr, bytes.Length);
                filter.Transform(input, output);
                return Row(output, 3);
            };

            // With every option off, an 8-bit frame is only widened by 257, so 255 maps to 65535.
            Assert.Equal(new[] { 0, 100 * 257, 255 * 257 }, run(2, ImageType.Y800, new[] { 0, 100, 255 }));

            filter.Stacking = true;
            filter.BufferCount = 2;
            // With two buffers and one frame stored, the first frame comes back widened: 40 * 257
            // = 10280.
            Assert.Equal(new[] { 40 * 257, 80 * 257, 120 * 257 }, run(0, ImageType.Y800, new[] { 40, 80, 120 }));
            // Frame 1 is averaged with the stored widened frame 0 using integer division: (10280 +
            // 1000) / 2 = 5640.
            Assert.Equal(new[] { (40 * 257 + 1000) / 2, (80 * 257 + 2000) / 2, (120 * 257 + 3000) / 2 }, run(1, ImageType.Bpp16U, new[] { 1000, 2000, 3000 }));
            // A new frame 0 replaces the stored frame 0 while frame 1 is kept. The zeros therefore
            // average with 1000, 2000, 3000 to give 500, 1000, 1500.
            Assert.Equal(new[] { 500, 1000, 1500 }, run(0, ImageType.Y800, new[] { 0, 0, 0 }));

            filter.Stacking = false;
            filter.AutoExposure = true;
            // Auto exposure scales the largest value to 65535: 100 * 257 = 25700 becomes 65535,
            // and 25 becomes 65535 / 4 = 16383 after integer truncation.
            Assert.Equal(new[] { 65535 / 4, 65535 / 2, 65535 }, run(0, ImageType.Y800, new[] { 25, 50, 100 }));
        }
    }
}
