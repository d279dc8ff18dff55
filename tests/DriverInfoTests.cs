/*
 * Tests what opening a camera reads from its driver and where that information lands. This covers
 * the image source's device class, type, Bayer format and colour matrix, the debayer filter's
 * pattern parameter, and trace output. Two further tests stream frames from the converter and
 * polarization cameras. They compare snapped pixels relative to pixel (0, 0), which cancels the
 * frame counter n that each pattern adds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using FilterLibNet;
using TIS.Imaging;
using Xunit;

namespace ImageSource.Tests
{
    public class DriverInfoTests
    {
        [Theory]
        [InlineData(Camera.Mono, true, DeviceClass.USB3, DeviceType.Sensor_Mono, BayerFormat.MONO)]
        [InlineData(Camera.Colour, true, DeviceClass.USB3, DeviceType.Sensor_Bayer, BayerFormat.BGGR)]
        [InlineData(Camera.Polarization, true, DeviceClass.USB3, DeviceType.Sensor_Mono, BayerFormat.MONO)]
        [InlineData(Camera.Converter, true, DeviceClass.USBCONVERTER_CONEXANT, DeviceType.Unknown, BayerFormat.RGGB)]
        [InlineData(Camera.Mono, false, DeviceClass.UVC, DeviceType.Sensor_Bayer, BayerFormat.RGGB)]
        public void OpeningReadsDriverInfoIntoTheSourceAndThePipeline(string name, bool answers, DeviceClass deviceClass, DeviceType deviceType, BayerFormat bayer)
        {
            // The model is the part of the name before the first " (", or the whole name if there
            // is none.
            string model = name.Split(new[] { " (" }, StringSplitOptions.None)[0];
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            // answers sets whether the simulated camera replies to driver info queries. The false
            // case expects the fallback values UVC, Bayer sensor and RGGB.
            SimulatedCameras.SetDriverInfo(model, answers);
            try
            {
                using (var vcd = Camera.Open(name))
                {
                    var source = (ICImageSource)vcd.Source;
                    Assert.Equal(deviceClass, source.DeviceClass);
                    Assert.Equal(deviceType, source.DeviceType);
                    Assert.Equal(bayer, source.BayerFormat);
                    // Only a Bayer sensor that answered gets a model-specific matrix; every other
                    // case expects the 3x3 identity.
                    var matrix = deviceType == DeviceType.Sensor_Bayer && answers ? ColorMatrixInfo.GetColorMatrix(model, "IMX264", 32001) : new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
                    Assert.Equal(matrix, source.ColorMatrix);
                    Assert.Equal(bayer.ToString(), ((ListFilterParameter)vcd.Pipeline.Filters.First(f => f.Name == "debayer")["Bayer-Pattern"]).Value);
                    // The ModelName and DeviceClass lines appear in the trace exactly when the
                    // driver answered.
                    Assert.Equal(answers, log.ToString().Contains("ModelName: " + model + Environment.NewLine) && log.ToString().Contains("DeviceClass: " + deviceClass + Environment.NewLine));
                }
            }
            finally
            {
                // Returns the camera to answering for later tests, and removes the listener so the
                // StringWriter stops collecting.
                SimulatedCameras.SetDriverInfo(model, true);
                Trace.Listeners.Remove(listener);
            }
        }

        // Snaps three times, so the image comes from a frame transformed after the last setting.
        static Bitmap Snap(VideoCaptureDevice vcd)
        {
            vcd.SnapImage();
            vcd.SnapImage();
            return vcd.SnapImage();
        }

        [Fact]
        public void ConverterRgbFramesAreNotTreatedAsRgb()
        {
            using (var vcd = Camera.Open(Camera.Converter))
            {
                vcd.VideoFormat = vcd.VideoFormats.First(f => f.StartsWith("RGB32"));
                vcd.Start();
                Bitmap bmp;
                try
                {
                    bmp = Snap(vcd);
                }
                finally
                {
                    vcd.Stop();
                }
                // The converter's RGB32 frame: B = x + y + n, G = y + n, R = x + n.
                var origin = bmp.GetPixel(0, 0);
                foreach (var (x, y) in new[] { (1, 0), (0, 1), (7, 300), (bmp.Width - 1, bmp.Height - 1) })
                {
                    var c = bmp.GetPixel(x, y);
                    // Subtracting the origin mod 256 removes n, so each channel must show its own
                    // offset. For example, B at (7, 300) must be 307 & 255 = 51.
                    Assert.Equal(new[] { (x + y) & 255, y & 255, x & 255 }, new[] { (c.B - origin.B) & 255, (c.G - origin.G) & 255, (c.R - origin.R) & 255 });
                }
            }
        }

        [Fact]
        public void PolarizationSwitchAndViewModeDriveTheFilter()
        {
            using (var vcd = Camera.Open(Camera.Polarization))
            {
                var on = vcd.FindInterface<SwitchInterface>(PropertyID.Polarization, PropertyElementID.Value);
                var mode = vcd.FindInterface<ListValueInterface>(PropertyID.Polarization, PropertyElementID.ViewMode);
                Bitmap raw, zero, off;
                vcd.Start();
                try
                {
                    raw = Snap(vcd);
                    on.Switch = true;
                    mode.Value = "0 Degrees";
                    zero = Snap(vcd);
                    on.Switch = false;
                    off = Snap(vcd);
                }
                finally
                {
                    vcd.Stop();
                }
                // Raw v = x + y + n; "0 Degrees" fills each 2x2 cell with its (1, 1) sample, and the
                // filter's BGRA output is flipped on upload, so image row y shows output row h - 1 - y.
                int h = raw.Height;
                // rel gives the red channel's difference from pixel (0, 0), wrapped to 0..255.
                Func<Bitmap, int, int, int> rel = (b, x, y) => (b.GetPixel(x, y).R - b.GetPixel(0, 0).R) & 255;
                foreach (var (x, y) in new[] { (1, 0), (0, 1), (2, 1), (3, 2), (101, 300), (raw.Width - 1, h - 1) })
                {
                    Assert.Equal((x + y) & 255, rel(raw, x, y));
                    // The trailing & 255 applies to the whole sum, since & binds looser than + and
                    // -. The last term is the cell of output row h - 1, which image row 0 shows.
                    // With h even, (2, 1) maps to output row h - 2, in the same cell as row h - 1,
                    // giving 2 + 0 = 2.
                    Assert.Equal((x & ~1) + ((h - 1 - y) & ~1) - ((h - 1) & ~1) & 255, rel(zero, x, y));
                    // Switching polarization off returns the plain raw pattern.
                    Assert.Equal((x + y) & 255, rel(off, x, y));
                }
            }
        }
    }
}
