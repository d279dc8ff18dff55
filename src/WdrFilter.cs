/*
 * Transform copies each input frame into a ring of four slots, averages the stored frames whose
 * size matches the input, and writes that average as 16-bit words into output.
 */
using System;
using System.Drawing.Imaging;
using TIS.Image;

namespace ImageSource
{
    /// <summary>
    /// Widens each frame to 16 bits. With Stacking, the frames of a multi-frame burst (told apart
    /// by their ID, the burst index) are averaged into one image; with AutoExposure that image is
    /// scaled to use the 16-bit range.
    /// </summary>
    public class WdrFilter
    {
        private ImageDescriptor[] _frames = new ImageDescriptor[4];

        public WdrFilter(ICImageSource source)
        {
        }

        public bool Enabled { get; set; }
        public bool AutoExposure { get; set; }
        public bool Stacking { get; set; }
        public int BufferCount { get; set; } = 1;

        public unsafe void Transform(ImageDescriptor input, ImageDescriptor output)
        {
            // When stacking, BufferCount is clamped to 1..4: 6 gives 4 and 0 gives 1.
            int count = Stacking ? Math.Max(1, Math.Min(BufferCount, _frames.Length)) : 1;
            // The slot is the frame ID modulo count, so with count 3, IDs 7 and 10 both land in
            // slot 1. Without stacking, slot 0 is overwritten on every call.
            ImageDescriptor.CreateCopy(input.Type, input, ref _frames[Stacking ? input.ID % count : 0]);

            var sum = new int[input.Width * input.Height];
            int frames = 0;
            for (int k = 0; k < count; k++)
            {
                var frame = _frames[k];
                // Empty slots and frames of another size are neither summed nor counted, so after
                // a resolution change only frames of the new size are averaged.
                if (frame == null || frame.Width != input.Width || frame.Height != input.Height)
                    continue;
                frames++;
                using (var data = frame.GetImageData(ImageLockMode.ReadOnly))
                {
                    for (int y = 0; y < data.Height; y++)
                    {
                        byte* row = data.BytePtr + y * data.Stride;
                        // An 8-bit Y800 sample times 257 spans 0..65535 (255 × 257 = 65535); other
                        // types are read as 16-bit words.
                        for (int x = 0; x < data.Width; x++)
                            sum[y * data.Width + x] += data.Type == ImageType.Y800 ? row[x] * 257 : ((ushort*)row)[x];
                    }
                }
            }

            int max = 0;
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] /= frames;
                max = Math.Max(max, sum[i]);
            }

            using (var data = output.GetImageData(ImageLockMode.WriteOnly))
            {
                for (int y = 0; y < data.Height; y++)
                {
                    ushort* row = (ushort*)(data.BytePtr + y * data.Stride);
                    // Long arithmetic keeps sum × 65535 from overflowing int; for example, with
                    // max 32768 a pixel of 16384 becomes 32767.
                    for (int x = 0; x < data.Width; x++)
                        row[x] = (ushort)(AutoExposure && max > 0 ? sum[y * data.Width + x] * 65535L / max : sum[y * data.Width + x]);
                }
            }
        }
    }
}
