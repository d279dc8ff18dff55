using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using TIS.Image;
using Xunit;

namespace ImageSource.Tests
{
    public class PolarizationFilterTests
    {
        // Four 2x2 cells (I0, I45, I90, I135) of a 4x4 frame; in a cell 90° sits at (0, 0), 45° at (1, 0),
        // 135° at (0, 1) and 0° at (1, 1), so Site[dx + 2 * dy] is the angle's index.
        static readonly int[][] Cells = { new[] { 50, 100, 50, 0 }, new[] { 90, 90, 90, 90 }, new[] { 10, 20, 30, 40 }, new[] { 200, 0, 100, 60 } };
        static readonly int[] Site = { 2, 1, 3, 0 };
        static readonly string[] Angles = { "0 Degrees", "45 Degrees", "90 Degrees", "135 Degrees" };

        static int Sample(int x, int y) => Cells[y / 2 * 2 + x / 2][Site[x % 2 + 2 * (y % 2)]];

        static int[] Grey(int v) => new[] { v, v, v };

        // Runs the filter on a w x h frame of 8 bits, or of 16 bits with the sample in the high byte;
        // returns the BGRA output.
        static byte[] Run(string mode, int w, int h, Func<int, int, int> v, bool wide)
        {
            var src = new ImageDescriptor(new Size(w, h), wide ? ImageType.Bpp16U : ImageType.Y800);
            var dst = new ImageDescriptor(new Size(w, h), ImageType.BGRA_32);
            var bytes = new byte[w * h * (wide ? 2 : 1)];
            for (int i = 0; i < w * h; i++)
            {
                if (wide)
                    bytes[2 * i] = 0xA5;
                bytes[wide ? 2 * i + 1 : i] = (byte)v(i % w, i / w);
            }
            var output = new byte[w * h * 4];
            IntPtr dstPtr = dst.GetImageData(ImageLockMode.WriteOnly).Ptr;
            Marshal.Copy(bytes, 0, src.GetImageData(ImageLockMode.WriteOnly).Ptr, bytes.Length);
            Marshal.Copy(output, 0, dstPtr, output.Length);
            new PolarizationFilter { ViewMode = mode }.Transform(src, dst);
            Marshal.Copy(dstPtr, output, 0, output.Length);
            return output;
        }

        static int[] Expected(string mode, int x, int y)
        {
            var c = Cells[y / 2 * 2 + x / 2];
            switch (mode)
            {
                case "SplitView":
                    // Quadrants 0°, 45° (top) and 90°, 135° (bottom), each holding one sample per cell.
                    return Grey(Cells[y % 2 * 2 + x % 2][x / 2 + 2 * (y / 2)]);
                case "Average":
                    return Grey(c.Sum() / 4);
                case "Minimum":
                    return Grey(c.Min());
                case "Maximum":
                    return Grey(c.Max());
                case "PolValue":
                    return Grey((int)Math.Min(255, Math.Sqrt(Math.Pow(c[0] - c[2], 2) + Math.Pow(c[1] - c[3], 2)) / (c[0] + c[2]) * 255));
                case "PolAngle":
                    // The degree of polarization is the value, at saturation 1. Cell 0 has I0 = I90 and
                    // I45 - I135 = I0 + I90: hue 270, fully polarized; cell 1 is unpolarized: black.
                    return y > 1 ? null : x < 2 ? new[] { 255, 0, 127 } : Grey(0);
                case "PolAngle3x3":
                    return null;
                default:
                    return Grey(c[Array.IndexOf(Angles, mode)]);
            }
        }

        [Theory]
        [InlineData("SplitView")]
        [InlineData("Average")]
        [InlineData("PolValue")]
        [InlineData("PolAngle")]
        [InlineData("PolAngle3x3")]
        [InlineData("Minimum")]
        [InlineData("Maximum")]
        [InlineData("0 Degrees")]
        [InlineData("45 Degrees")]
        [InlineData("90 Degrees")]
        [InlineData("135 Degrees")]
        public void ModeGivesTheSameOutputOn8And16Bits(string mode)
        {
            var output = Run(mode, 4, 4, Sample, false);
            Assert.Equal(output, Run(mode, 4, 4, Sample, true));
            for (int i = 0; i < 16; i++)
            {
                var expected = Expected(mode, i % 4, i / 4);
                if (expected != null)
                    Assert.Equal(expected, new int[] { output[4 * i], output[4 * i + 1], output[4 * i + 2] });
            }
        }

        [Theory]
        [InlineData(100, 50, 0, 50, 0, 0, 255)]
        [InlineData(50, 100, 50, 0, 255, 0, 127)]
        public void PolAngle3x3ColoursEveryInnerPixelFromItsNeighbours(int i0, int i45, int i90, int i135, int b, int g, int r)
        {
            // One cell repeated: every inner pixel sees all four angles, I0 - I90 = I0 + I90 with I45 = I135 giving
            // hue 0 and I0 = I90 with I45 - I135 = I0 + I90 giving hue 270, fully saturated; the outer ring stays unwritten.
            var cell = new[] { i0, i45, i90, i135 };
            foreach (bool wide in new[] { false, true })
            {
                var output = Run("PolAngle3x3", 6, 6, (x, y) => cell[Site[x % 2 + 2 * (y % 2)]], wide);
                for (int i = 0; i < 36; i++)
                {
                    bool inner = i % 6 > 0 && i % 6 < 5 && i / 6 > 0 && i / 6 < 5;
                    Assert.Equal(inner ? new[] { b, g, r } : Grey(0), new int[] { output[4 * i], output[4 * i + 1], output[4 * i + 2] });
                }
            }
        }
    }
}
