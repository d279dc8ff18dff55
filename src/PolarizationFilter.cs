/*
 * Turns a raw single-channel frame, whose 2x2 pixel blocks hold four separate channels, into a
 * 32-bit BGRA image in one of eleven view modes chosen by name. Setting ViewMode maps the name to
 * a Mode, falling back to SplitView. Transform then locks both images, wraps the source in a
 * reader that returns 0..255 for 8-bit or 16-bit data, and dispatches on the mode. Most modes work
 * per 2x2 block and write one colour to all four destination pixels of that block. The 3x3 modes
 * instead estimate the missing channels per pixel from neighbours. The angle modes share two
 * lookup tables that the constructor fills once.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

using TIS.Helper;
using TIS.Image;

namespace ImageSource
{
    public class PolarizationFilter
    {
        /// <summary>
        /// Maps each accepted ViewMode name to its Mode. Keys use the default case-sensitive
        /// comparer, so "0 degrees" would not match and would fall back to SplitView.
        /// </summary>
        private readonly static Dictionary<string, Mode> _dict = new Dictionary<string, Mode>
        {
            {"SplitView", Mode.SplitView},
            {"Average",   Mode.Average},
            {"PolValue",   Mode.PolValue },
            {"PolAngle",  Mode.PolAngle},
            {"PolAngle3x3", Mode.PolAngle3x3},
            {"Minimum",  Mode.Minimum},
            {"Maximum",  Mode.Maximum},
            {"0 Degrees",  Mode.Degrees_0},
            {"45 Degrees",  Mode.Degrees_45},
            {"90 Degrees",  Mode.Degrees_90},
            {"135 Degrees", Mode.Degrees_135 }
        };
        /// <summary>
        /// Volatile so that a value written on one thread is seen by reads on another without
        /// locking.
        /// </summary>
        private volatile bool _enabled = false;
        /// <summary>
        /// Only the ViewMode setter writes _viewMode and _mode, and it writes them together, so the
        /// name the getter returns always matches the mode Transform uses.
        /// </summary>
        private string _viewMode = "SplitView";
        private Mode _mode = Mode.SplitView;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string ViewMode
        {
            get
            {
                return _viewMode;
            }
            set
            {
                // An unknown name resets both fields to SplitView rather than keeping the previous
                // mode, so reading ViewMode back shows whether the name was accepted. A null name
                // throws from ContainsKey.
                if (_dict.ContainsKey(value))
                {
                    _mode = _dict[value];
                    _viewMode = value;
                }
                else
                {
                    _mode = Mode.SplitView;
                    _viewMode = "SplitView";
                }
            }
        }

        /// <summary>
        /// Field order b, g, r, a matches the byte order of one 4-byte destination pixel, so each
        /// algorithm stores a whole pixel with one struct assignment through a BGRA pointer.
        /// </summary>
        struct BGRA
        {
            public byte b;
            public byte g;
            public byte r;
            public byte a;
        }

        /// <summary>
        /// Returns the source sample at column x, row y. Both implementations return values in
        /// 0..255, which the byte casts and the precalc_table index arithmetic in the algorithms
        /// depend on.
        /// </summary>
        private interface IPixelData
        {
            int get(int x, int y);
        }

        private class BytePixelData : IPixelData
        {
            private int _stride;
            private unsafe byte* _srcPtr;

            public unsafe BytePixelData(ImageData data)
            {
                _stride = data.Stride;
                _srcPtr = data.BytePtr;
            }

            public unsafe int get(int x, int y)
            {
                // One byte per pixel, with row starts at stride times y, so any padding at the end
                // of a row is skipped.
                return _srcPtr[_stride * y + x * 1];
            }
        }

        private class UShortPixelData : IPixelData
        {
            private int _stride;
            private unsafe byte* _srcPtr;

            public unsafe UShortPixelData(ImageData data)
            {
                _stride = data.Stride;
                _srcPtr = data.BytePtr;
            }

            public unsafe int get(int x, int y)
            {
                // Reads two bytes per column and keeps the high byte of the 16-bit value, e.g.
                // 0xABCD becomes 0xAB (171), so 16-bit input lands in the same 0..255 range as
                // 8-bit input.
                return *(ushort*)(_srcPtr + _stride * y + x * 2) >> 8 ;
            }
        }

        enum Mode
        {
            SplitView,
            Average,
            PolValue,
            PolAngle,
            PolAngle3x3,
            Minimum,
            Maximum,
            Degrees_0,
            Degrees_45,
            Degrees_90,
            Degrees_135
        }

        /// <summary>
        /// One lookup result for a pair of channel differences: the vector length and the hue angle
        /// in degrees.
        /// </summary>
        private struct precalc_value
        {
            public float sqrtVal;
            public float atanVal;
        }

        /// <summary>
        /// Indexed as (y + 255) * 512 + (x + 255) for x and y in -255..255. Only 511 of each row's
        /// 512 slots are filled.
        /// </summary>
        precalc_value[] precalc_table = new precalc_value[512 * 512];
        /// <summary>
        /// Indexed as hue * 256 + value, for hue 0..359 and value 0..255, giving the fully
        /// saturated colour of that hue at that brightness.
        /// </summary>
        BGRA[] hsv_rgb_table = new BGRA[360 * 256];

        public PolarizationFilter()
        {
            // Covers every difference two 0..255 samples can produce, so lookups in the angle
            // algorithms stay inside the table.
            for (int y = -255; y < 256; ++y)
            {
                for (int x = -255; x < 256; ++x)
                {
                    // Converts atan2 from radians to degrees, turns it by -90 and wraps negatives
                    // by +360. For example, y = 20, x = 0 gives 90 - 90 = 0, while y = 0, x = 20
                    // gives -90, stored as 270.
                    float value = (float)Math.Atan2(y, x) * 57.2958f - 90f;
                    if (value < 0f)
                        value += 360f;

                    precalc_table[(y + 255) * 512 + x + 255].atanVal = value;
                    precalc_table[(y + 255) * 512 + x + 255].sqrtVal = (float)Math.Sqrt(x * x + y * y);
                }
            }
            for (int h = 0; h < 360; h++)
            {
                for (int v = 0; v < 256; v++)
                {
                    int r, g, b;
                    // Saturation is fixed at 1, so only hue and brightness vary. For example, h =
                    // 0 and v = 51 give r = 51, g = 0, b = 0.
                    HsvToRgb(h, 1, (float)v / 255.0f, out r, out g, out b);
                    hsv_rgb_table[h * 256 + v].r = (byte)r;
                    hsv_rgb_table[h * 256 + v].g = (byte)g;
                    hsv_rgb_table[h * 256 + v].b = (byte)b;
                }
            }
        }

        /// <summary>
        /// Fills dst in place and returns it. Both images stay locked until the using blocks
        /// dispose them, and the profiler section is closed on both return paths. Source and
        /// destination are read at the same coordinates, so the source must be at least as large as
        /// the destination.
        /// </summary>
        public ImageDescriptor Transform(ImageDescriptor src, ImageDescriptor dst)
        {
            InStackProfiler.StartSection("PolarizationFilter:Transform");
            using (ImageData srcData = src.GetImageData(ImageLockMode.ReadWrite, src.Type))
            using (ImageData dstData = dst.GetImageData(ImageLockMode.ReadWrite, dst.Type))
            {
                    // Y800 sources are read one byte per pixel. Every other source type is read
                    // two bytes per pixel.
                    IPixelData pixelDataReaderWriter = (srcData.Type == ImageType.Y800)             
                        ? (IPixelData)(new BytePixelData(srcData))          
                        : (IPixelData)(new UShortPixelData(srcData));
                // 8-bit PolAngle3x3 takes a direct pointer path. Other source types in that mode
                // go through the reader to PolAngleAlgorithm2 in the switch.
                if (srcData.Type == ImageType.Y800 && _mode == Mode.PolAngle3x3)
                {
                    PolAngleAlgorithm_3x3_Y800(srcData, dstData);
                    InStackProfiler.EndSection();
                    return dst;
                }

                switch (_mode)
                {
                    case Mode.SplitView:
                        SplitViewAlgorithm(pixelDataReaderWriter, dstData);
                        break;
                    case Mode.Average:
                        AverageAlgorithm(pixelDataReaderWriter, dstData);
                        break;
                    case Mode.PolValue:
                        PolValueAlgorithm(pixelDataReaderWriter, dstData);
                        break;
                    case Mode.PolAngle:
                        PolAngleAlgorithm(pixelDataReaderWriter, dstData);
                        break;
                    case Mode.PolAngle3x3:
                        PolAngleAlgorithm2(pixelDataReaderWriter, dstData);
                        break;
                    case Mode.Minimum:
                        MinimumAlgorithm(pixelDataReaderWriter, dstData);
                        break;
                    case Mode.Maximum:
                        MaximumAlgorithm(pixelDataReaderWriter, dstData);
                        break;
                    case Mode.Degrees_0:
                        // The last two arguments are the column and row offset inside each 2x2
                        // block that the shown channel is read from.
                        SpecificAngleAlgorithm(pixelDataReaderWriter, dstData, 1, 1);
                        break;
                    case Mode.Degrees_45:
                        SpecificAngleAlgorithm(pixelDataReaderWriter, dstData, 1, 0);
                        break;
                    case Mode.Degrees_90:
                        SpecificAngleAlgorithm(pixelDataReaderWriter, dstData, 0, 0);
                        break;
                    case Mode.Degrees_135:
                        SpecificAngleAlgorithm(pixelDataReaderWriter, dstData, 0, 1);
                        break;
                }
            }
            InStackProfiler.EndSection();
            return dst;
        }

        /// <summary>
        /// Shows one channel at half resolution. For each 2x2 block it reads the sample at (i + ix,
        /// j + iy) and writes it as grey to all four destination pixels of the block. With an odd
        /// width or height, the last column or row is not written, because the loops stop before
        /// Width - 1 and Height - 1.
        /// </summary>
        private unsafe void SpecificAngleAlgorithm(IPixelData srcData, ImageData dstData, int ix, int iy)
        {
            BGRA pixel_rgb = new BGRA();
            byte* dstPtr = dstData.BytePtr;
            for (int j = 0; j < dstData.Height - 1; j += 2)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * j);
                BGRA* dstReaderWriter_dst_line2 = (BGRA*)(dstPtr + dstData.Stride * (j + 1));
                for (int i = 0; i < dstData.Width - 1; i += 2)
                {
                    int srcPixel = srcData.get(i + ix, j + iy);

                    pixel_rgb.r = (byte)srcPixel;
                    pixel_rgb.g = (byte)srcPixel;
                    pixel_rgb.b = (byte)srcPixel;

                    *dstReaderWriter_dst_line1 = pixel_rgb;
                    *(dstReaderWriter_dst_line1 + 1) = pixel_rgb;
                    *dstReaderWriter_dst_line2 = pixel_rgb;
                    *(dstReaderWriter_dst_line2 + 1) = pixel_rgb;


                    dstReaderWriter_dst_line1 += 2;
                    dstReaderWriter_dst_line2 += 2;
                }
            }
        }

        /// <summary>
        /// Lays the four channels out as four quadrants, each half the destination width and
        /// height. Top-left comes from (i+1, j+1), top-right from (i+1, j), bottom-left from (i, j)
        /// and bottom-right from (i, j+1). Each 2x2 source block adds one pixel to every quadrant.
        /// </summary>
        private unsafe void SplitViewAlgorithm(IPixelData srcData, ImageData dstData)
        {
            BGRA pixel0_rgb = new BGRA();
            BGRA pixel1_rgb = new BGRA();
            BGRA pixel2_rgb = new BGRA();
            BGRA pixel3_rgb = new BGRA();
            byte* dstPtr = dstData.BytePtr;
            int dst_y = 0;
            int hw = dstData.Width / 2;
            int hh = dstData.Height / 2;
            for (int j = 0; j < dstData.Height - 1; j += 2)
            {
                BGRA*
                    dstReaderWriter_dst_line1_px0 = (BGRA*)(dstPtr + dstData.Stride * dst_y);
                // hw * 4 is the byte offset of the right half, at four bytes per BGRA pixel.
                BGRA*
                    dstReaderWriter_dst_line1_px1 = (BGRA*)(dstPtr + dstData.Stride * dst_y + hw * 4);
                BGRA*
                    dstReaderWriter_dst_line2_px0 = (BGRA*)(dstPtr + dstData.Stride * (dst_y + hh));
                // The bottom quadrants start hh rows below the top ones, on the matching row dst_y
                // + hh.
                BGRA*
                    dstReaderWriter_dst_line2_px1 = (BGRA*)(dstPtr + dstData.Stride * (dst_y + hh) + hw * 4);
                for (int i = 0; i < dstData.Width - 1; i += 2)
                {
                    int srcPixel0 = srcData.get(i + 1, j + 1);
                    int srcPixel1 = srcData.get(i, j);
                    int srcPixel2 = srcData.get(i + 1, j);
                    int srcPixel3 = srcData.get(i, j + 1);
                    pixel0_rgb.r = (byte)srcPixel0;
                    pixel0_rgb.g = (byte)srcPixel0;
                    pixel0_rgb.b = (byte)srcPixel0;

                    pixel1_rgb.r = (byte)srcPixel2;
                    pixel1_rgb.g = (byte)srcPixel2;
                    pixel1_rgb.b = (byte)srcPixel2;

                    pixel2_rgb.r = (byte)srcPixel1;
                    pixel2_rgb.g = (byte)srcPixel1;
                    pixel2_rgb.b = (byte)srcPixel1;

                    pixel3_rgb.r = (byte)srcPixel3;
                    pixel3_rgb.g = (byte)srcPixel3;
                    pixel3_rgb.b = (byte)srcPixel3;

                    *dstReaderWriter_dst_line1_px0 = pixel0_rgb;
                    *dstReaderWriter_dst_line1_px1 = pixel1_rgb;
                    *dstReaderWriter_dst_line2_px0 = pixel2_rgb;
                    *dstReaderWriter_dst_line2_px1 = pixel3_rgb;

                    dstReaderWriter_dst_line1_px0++;
                    dstReaderWriter_dst_line1_px1++;
                    dstReaderWriter_dst_line2_px0++;
                    dstReaderWriter_dst_line2_px1++;
                }
                // Moves down one output row for every two source rows, so the Height / 2 block
                // rows fill exactly the hh rows of each quadrant.
                dst_y += 1;
            }
        }

        /// <summary>
        /// Writes the mean of the four channels per block as grey. Integer division truncates, e.g.
        /// 10 + 11 + 12 + 12 = 45 gives 11.
        /// </summary>
        private unsafe void AverageAlgorithm(IPixelData srcData, ImageData dstData)
        {
            BGRA pixel0_rgb = new BGRA();
            byte* dstPtr = dstData.BytePtr;
            for (int j = 0; j < dstData.Height - 1; j += 2)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * j);
                BGRA* dstReaderWriter_dst_line2 = (BGRA*)(dstPtr + dstData.Stride * (j + 1));
                for (int i = 0; i < dstData.Width - 1; i += 2)
                {
                    int srcPixel = (srcData.get(i + 1, j + 1) +
                                    srcData.get(i, j) +
                                    srcData.get(i + 1, j) +
                                    srcData.get(i, j + 1)) / 4;

                    pixel0_rgb.r = (byte)srcPixel;
                    pixel0_rgb.g = (byte)srcPixel;
                    pixel0_rgb.b = (byte)srcPixel;

                    *dstReaderWriter_dst_line1 = pixel0_rgb;
                    *(dstReaderWriter_dst_line1 + 1) = pixel0_rgb;
                    *dstReaderWriter_dst_line2 = pixel0_rgb;
                    *(dstReaderWriter_dst_line2 + 1) = pixel0_rgb;

                    dstReaderWriter_dst_line1 += 2;
                    dstReaderWriter_dst_line2 += 2;
                }
            }
        }

        /// <summary>
        /// Writes grey from the length of the two channel differences divided by the sum of the
        /// first pair. For example, (i+1,j+1) = 120, (i,j) = 80, (i+1,j) = 100 and (i,j+1) = 70
        /// give sum 200, differences 40 and 30, length 50, ratio 0.25, value 63.
        /// </summary>
        private unsafe void PolValueAlgorithm(IPixelData srcData, ImageData dstData)
        {
            BGRA pixel0_rgb = new BGRA();
            byte* dstPtr = dstData.BytePtr;
            for (int j = 0; j < dstData.Height - 1; j += 2)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * j);
                BGRA* dstReaderWriter_dst_line2 = (BGRA*)(dstPtr + dstData.Stride * (j + 1));
                for (int i = 0; i < dstData.Width - 1; i += 2)
                {
                    int _0_0 = srcData.get(i + 1, j + 1);
                    int _0_1 = srcData.get(i, j);
                    int _1_0 = srcData.get(i + 1, j);
                    int _1_1 = srcData.get(i, j + 1);

                    int sum = _0_0 + _0_1;
                    int diff1 = _0_0 - _0_1;
                    int diff2 = _1_0 - _1_1;

                    double len = Math.Sqrt(diff1 * diff1 + diff2 * diff2) / sum;

                    // Ratios above 1 saturate at 255, so the byte cast never wraps.
                    byte value = len > 1.0 ? (byte)255 : (byte)(len * 255.0);
                    pixel0_rgb.r = value;
                    pixel0_rgb.g = value;    
                    pixel0_rgb.b = value;

                    *dstReaderWriter_dst_line1 = pixel0_rgb;
                    *(dstReaderWriter_dst_line1 + 1) = pixel0_rgb;
                    *dstReaderWriter_dst_line2 = pixel0_rgb;
                    *(dstReaderWriter_dst_line2 + 1) = pixel0_rgb;

                    dstReaderWriter_dst_line1 += 2;
                    dstReaderWriter_dst_line2 += 2;
                }
            }
        }

        /// <summary>
        /// Writes the darkest of the four channels in each block as grey to all four destination
        /// pixels.
        /// </summary>
        private unsafe void MinimumAlgorithm(IPixelData srcData, ImageData dstData)
        {
            BGRA pixel0_rgb = new BGRA();
            byte* dstPtr = dstData.BytePtr;
            for (int j = 0; j < dstData.Height - 1; j += 2)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * j);
                BGRA* dstReaderWriter_dst_line2 = (BGRA*)(dstPtr + dstData.Stride * (j + 1));
                for (int i = 0; i < dstData.Width - 1; i += 2)
                {
                    int _0_0 = srcData.get(i + 1, j + 1);
                    int _0_1 = srcData.get(i, j);
                    int _1_0 = srcData.get(i + 1, j);
                    int _1_1 = srcData.get(i, j + 1);

                    byte value = (byte)Math.Min(_0_0, Math.Min(_0_1, Math.Min(_1_0, _1_1)));
                    pixel0_rgb.r = value;
                    pixel0_rgb.g = value;
                    pixel0_rgb.b = value;

                    *dstReaderWriter_dst_line1 = pixel0_rgb;
                    *(dstReaderWriter_dst_line1 + 1) = pixel0_rgb;
                    *dstReaderWriter_dst_line2 = pixel0_rgb;
                    *(dstReaderWriter_dst_line2 + 1) = pixel0_rgb;

                    dstReaderWriter_dst_line1 += 2;
                    dstReaderWriter_dst_line2 += 2;
                }
            }
        }

        /// <summary>
        /// Writes the brightest of the four channels in each block as grey to all four destination
        /// pixels.
        /// </summary>
        private unsafe void MaximumAlgorithm(IPixelData srcData, ImageData dstData)
        {
            BGRA pixel0_rgb = new BGRA();
            byte* dstPtr = dstData.BytePtr;
            for (int j = 0; j < dstData.Height - 1; j += 2)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * j);
                BGRA* dstReaderWriter_dst_line2 = (BGRA*)(dstPtr + dstData.Stride * (j + 1));
                for (int i = 0; i < dstData.Width - 1; i += 2)
                {
                    int _0_0 = srcData.get(i + 1, j + 1);
                    int _0_1 = srcData.get(i, j);
                    int _1_0 = srcData.get(i + 1, j);
                    int _1_1 = srcData.get(i, j + 1);

                    byte value = (byte)Math.Max(_0_0, Math.Max(_0_1, Math.Max(_1_0, _1_1)));
                    pixel0_rgb.r = value;
                    pixel0_rgb.g = value;
                    pixel0_rgb.b = value;

                    *dstReaderWriter_dst_line1 = pixel0_rgb;
                    *(dstReaderWriter_dst_line1 + 1) = pixel0_rgb;
                    *dstReaderWriter_dst_line2 = pixel0_rgb;
                    *(dstReaderWriter_dst_line2 + 1) = pixel0_rgb;

                    dstReaderWriter_dst_line1 += 2;
                    dstReaderWriter_dst_line2 += 2;
                }
            }
        }

        /// <summary>
        /// Colours each block with hue from the difference angle and brightness from the
        /// length-to-sum ratio, using both lookup tables. For example, diff_h = 20, diff_v = 0 and
        /// sum_v = 100 give hue 0, length 20 and SV 0.2, so the index is 0 * 256 + 51, which is
        /// dark red (51, 0, 0).
        /// </summary>
        private unsafe void PolAngleAlgorithm(IPixelData srcData, ImageData dstData)
        {
            BGRA color = new BGRA();
            color.r = 255;
            color.g = 0;
            color.b = 255;
            byte* dstPtr = dstData.BytePtr;
            for (int j = 0; j < dstData.Height - 1; j += 2)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * j);
                BGRA* dstReaderWriter_dst_line2 = (BGRA*)(dstPtr + dstData.Stride * (j + 1));
                for (int i = 0; i < dstData.Width - 1; i += 2)
                {
                    int _0_0 = srcData.get(i + 1, j + 1);
                    int _0_1 = srcData.get(i, j);
                    int _1_0 = srcData.get(i + 1, j);
                    int _1_1 = srcData.get(i, j + 1);

                    int sum_v = _0_0 + _0_1;
                    int diff_h = _0_0 - _0_1;
                    int diff_v = _1_0 - _1_1;

                    // diff_h selects the table row (y) and diff_v the column (x). Both are offset
                    // by 255 so the indices are non-negative.
                    precalc_value pv = precalc_table[(diff_h + 255) * 512 + diff_v + 255];
                    // A zero sum gives brightness 0 without dividing. Capping at 1 keeps SV * 255
                    // within the 256 entries of a hue row.
                    float SV = (sum_v == 0) ? 0f : Math.Min(1f, pv.sqrtVal / sum_v);
                    float H = pv.atanVal;
                    // (int)H truncates the angle to a whole degree to pick the hue row.
                    color = hsv_rgb_table[((int)H * 256 + (int)(SV * 255f))];

                    *dstReaderWriter_dst_line1 = color;
                    *(dstReaderWriter_dst_line1 + 1) = color;
                    *dstReaderWriter_dst_line2 = color;
                    *(dstReaderWriter_dst_line2 + 1) = color;

                    dstReaderWriter_dst_line1 += 2;
                    dstReaderWriter_dst_line2 += 2;
                }
            }
        }

        /// <summary>
        /// Per-pixel 8-bit variant. For each interior pixel, its own sample is one channel and the
        /// other three are estimated from its neighbours; the colour is then looked up as in
        /// PolAngleAlgorithm. Here i is the row and j the column, and the one-pixel border is not
        /// written.
        /// </summary>
        private unsafe void PolAngleAlgorithm_3x3_Y800(ImageData srcData, ImageData dstData)
        {
            BGRA color = new BGRA();
            color.r = 255;
            color.g = 0;
            color.b = 255;
            int _0_0 = 0;
            int _0_1 = 0;
            int _1_0 = 0;
            int _1_1 = 0;

            byte* srcPtr = srcData.BytePtr;
            byte* dstPtr = dstData.BytePtr;

            for (int i = 1; i < dstData.Height - 1; i++)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * i);
                // Skips column 0 so the destination pointer matches column j = 1.
                dstReaderWriter_dst_line1++;

                // pb, pc and pd point at column 1 of the rows above, at and below row i. Offsets
                // of -1 and +1 from them reach the eight neighbours of the current pixel.
                byte* pb = srcPtr + srcData.Stride * (i - 1) + 1;
                byte* pc = srcPtr + srcData.Stride * (i + 0) + 1;
                byte* pd = srcPtr + srcData.Stride * (i + 1) + 1;

                for (int j = 1; j < dstData.Width - 1; j++)
                {
                    // Row and column parity decide which channel the centre sample is. The four
                    // diagonals give the channel opposite it in the block, the vertical pair and
                    // the horizontal pair give the other two. For example, at an even row and even
                    // column the centre is _0_1, the diagonals give _0_0, above and below give
                    // _1_1, and left and right give _1_0.
                    if (i % 2 == 0)
                    {
                        if (j % 2 == 0)
                        {
                            _0_1 = *pc;
                            // Divides as float and truncates, so 10 + 11 + 12 + 12 = 45 gives 11,
                            // the same as integer division for these non-negative sums.
                            _0_0 = (int)((float)(*(pb - 1) + *(pb + 1) + *(pd - 1) + *(pd + 1)) / 4f);
                            _1_1 = (int)((float)(*pb + *pd) / 2f);
                            _1_0 = (int)((float)(*(pc - 1) + *(pc + 1)) / 2f);
                        }
                        else
                        {
                            _1_0 = *pc;
                            _1_1 = (int)((float)(*(pb - 1) + *(pb + 1) + *(pd - 1) + *(pd + 1)) / 4f);
                            _0_0 = (int)((float)(*pb + *pd) / 2f);
                            _0_1 = (int)((float)(*(pc - 1) + *(pc + 1)) / 2f);
                        }
                    }
                    else
                    {
                        // In odd rows the assignments mirror the even-row cases, matching the
                        // block position of each pixel parity.
                        if (j % 2 == 0)
                        {
                            _1_1 = *pc;
                            _1_0 = (int)((float)(*(pb - 1) + *(pb + 1) + *(pd - 1) + *(pd + 1)) / 4f);
                            _0_1 = (int)((float)(*pb + *pd) / 2f);
                            _0_0 = (int)((float)(*(pc - 1) + *(pc + 1)) / 2f);
                        }
                        else
                        {
                            _0_0 = *pc;
                            _0_1 = (int)((float)(*(pb - 1) + *(pb + 1) + *(pd - 1) + *(pd + 1)) / 4f);
                            _1_0 = (int)((float)(*pb + *pd) / 2f);
                            _1_1 = (int)((float)(*(pc - 1) + *(pc + 1)) / 2f);
                        }
                    }

                    int sum_v = _0_0 + _0_1;
                    int diff_h = _0_0 - _0_1;
                    int diff_v = _1_0 - _1_1;

                    // Same lookup as the 2x2 angle mode, so the hue and brightness of one pixel
                    // follow the same rules.
                    precalc_value pv = precalc_table[(diff_h + 255) * 512 + diff_v + 255];
                    float SV = (sum_v == 0) ? 0f : Math.Min(1f, pv.sqrtVal / sum_v);
                    float H = pv.atanVal;

                    color = hsv_rgb_table[((int)H * 256 + (int)(SV * 255f))];

                    *dstReaderWriter_dst_line1 = color;

                    dstReaderWriter_dst_line1++;
                    // Advancing all three row pointers together keeps the 3x3 window centred on
                    // column j.
                    pb++;
                    pc++;
                    pd++;
                }
            }
        }

        /// <summary>
        /// Same neighbour interpolation as PolAngleAlgorithm_3x3_Y800 but through IPixelData, so
        /// 16-bit sources work too. Here j is the row and i the column. Integer division truncates
        /// exactly as the float version does.
        /// </summary>
        private unsafe void PolAngleAlgorithm2(IPixelData srcData, ImageData dstData)
        {
            BGRA color = new BGRA();
            color.r = 255;
            color.g = 0;
            color.b = 255;
            int _0_0 = 0;
            int _0_1 = 0;
            int _1_0 = 0;
            int _1_1 = 0;

            byte* dstPtr = dstData.BytePtr;

            // Starting at 1 and stopping before the last row and column keeps every i ± 1, j ± 1
            // read inside the image.
            for (int j = 1; j < dstData.Height - 1; j++)
            {
                BGRA* dstReaderWriter_dst_line1 = (BGRA*)(dstPtr + dstData.Stride * j);
                dstReaderWriter_dst_line1++;

                for (int i = 1; i < dstData.Width - 1; i++)
                {
                    if (j % 2 == 0)
                    {
                        if (i % 2 == 0)
                        {
                            _0_1 = srcData.get(i, j);
                            _0_0 = (srcData.get(i - 1, j - 1) + srcData.get(i + 1, j - 1) +
                                        srcData.get(i - 1, j + 1) + srcData.get(i + 1, j + 1)) / 4;
                            _1_1 = (srcData.get(i, j - 1) + srcData.get(i, j + 1)) / 2;
                            _1_0 = (srcData.get(i - 1, j) + srcData.get(i + 1, j)) / 2;
                        }
                        else
                        {
                            _1_0 = srcData.get(i, j);
                            _1_1 = (srcData.get(i - 1, j - 1) + srcData.get(i + 1, j - 1) +
                                        srcData.get(i - 1, j + 1) + srcData.get(i + 1, j + 1)) / 4;
                            _0_0 = (srcData.get(i, j - 1) + srcData.get(i, j + 1)) / 2;
                            _0_1 = (srcData.get(i - 1, j) + srcData.get(i + 1, j)) / 2;
                        }
                    }
                    else
                    {
                        if (i % 2 == 0)
                        {
                            _1_1 = srcData.get(i, j);
                            _1_0 = (srcData.get(i - 1, j - 1) + srcData.get(i + 1, j - 1) +
                                        srcData.get(i - 1, j + 1) + srcData.get(i + 1, j + 1)) / 4;
                            _0_1 = (srcData.get(i, j - 1) + srcData.get(i, j + 1)) / 2;
                            _0_0 = (srcData.get(i - 1, j) + srcData.get(i + 1, j)) / 2;
                        }
                        else
                        {
                            _0_0 = srcData.get(i, j);
                            _0_1 = (srcData.get(i - 1, j - 1) + srcData.get(i + 1, j - 1) +
                                        srcData.get(i - 1, j + 1) + srcData.get(i + 1, j + 1)) / 4;
                            _1_0 = (srcData.get(i, j - 1) + srcData.get(i, j + 1)) / 2;
                            _1_1 = (srcData.get(i - 1, j) + srcData.get(i + 1, j)) / 2;
                        }
                    }

                    int sum_v = _0_0 + _0_1;
                    int diff_h = _0_0 - _0_1;
                    int diff_v = _1_0 - _1_1;

                    precalc_value pv = precalc_table[(diff_h + 255) * 512 + diff_v + 255];
                    float SV = (sum_v == 0) ? 0f : Math.Min(1f, pv.sqrtVal / sum_v);
                    float H = pv.atanVal;
                    color = hsv_rgb_table[((int)H * 256 + (int)(SV * 255f))];

                    *dstReaderWriter_dst_line1 = color;
                    dstReaderWriter_dst_line1++;
                }
            }
        }

        /// <summary>
        /// Converts hue in degrees, and saturation and value in 0..1, to 0..255 channels by
        /// splitting the hue circle into six 60-degree sectors. For example, h = 90, S = 1, V = 1
        /// gives sector 1 with f = 0.5, so r = 127, g = 255, b = 0.
        /// </summary>
        private void HsvToRgb(float h, float S, float V, out int r, out int g, out int b)
        {
            // The loops below wrap any hue into [0, 360), e.g. -30 becomes 330 and 400 becomes 40.
            float H = h;
            while (H < 0) { H += 360; };
            while (H >= 360) { H -= 360; };
            double R, G, B;
            // Zero brightness gives black and zero saturation gives grey at level V, so neither
            // needs the sector math.
            if (V <= 0)
            { R = G = B = 0; }
            else if (S <= 0)
            {
                R = G = B = V;
            }
            else
            {
                float hf = H / 60.0f;
                int i = (int)Math.Floor(hf);
                float f = hf - i;
                // Within a sector, pv is the lowest component, tv rises with f and qv falls with
                // f.
                double pv = V * (1 - S);
                double qv = V * (1 - S * f);
                double tv = V * (1 - S * (1 - f));
                switch (i)
                {
                    // Red is the dominant color
                    case 0:
                        R = V;
                        G = tv;
                        B = pv;
                        break;

                    // Green is the dominant color
                    case 1:
                        R = qv;
                        G = V;
                        B = pv;
                        break;
                    case 2:
                        R = pv;
                        G = V;
                        B = tv;
                        break;

                    // Blue is the dominant color
                    case 3:
                        R = pv;
                        G = qv;
                        B = V;
                        break;
                    case 4:
                        R = tv;
                        G = pv;
                        B = V;
                        break;

                    // Red is the dominant color
                    case 5:
                        R = V;
                        G = pv;
                        B = qv;
                        break;

                    // Just in case we overshoot on our math by a little, we put these here. Since its a switch it won't slow us down at all to put these here.
                    case 6:
                        R = V;
                        G = tv;
                        B = pv;
                        break;
                    case -1:
                        R = V;
                        G = pv;
                        B = qv;
                        break;

                    // The color is not defined.
                    default:
                        R = G = B = V; // Just pretend its black/white
                        break;
                }
            }
            // Scales to 0..255 by truncation and clamps, so a component slightly outside 0..1
            // cannot wrap when stored as a byte.
            r = Clamp((int)(R * 255.0));
            g = Clamp((int)(G * 255.0));
            b = Clamp((int)(B * 255.0));
        }

        /// <summary>
        /// Clamp a value to 0-255
        /// </summary>
        private int Clamp(int i)
        {
            if (i < 0) return 0;
            if (i > 255) return 255;
            return i;
        }

    }
}
