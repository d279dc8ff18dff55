// Stand-in for TIS.Image, the camera SDK's image buffers: descriptors and locked views over real memory.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace TIS.Image
{
    public enum ImageType
    {
        Y800,
        Bpp16U,
        Bpp32,
        BGRA_32 = Bpp32,
        Bpp64
    }

    public class ImageDescriptor : IDisposable
    {
        private IntPtr _ptr;
        private bool _owned;

        public uint ID { get; set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public ImageType Type { get; private set; }
        private int Stride => Width * BytesPerPixel(Type);

        private ImageDescriptor(IntPtr ptr, int width, int height, ImageType type, bool owned)
        {
            _ptr = ptr;
            Width = width;
            Height = height;
            Type = type;
            _owned = owned;
        }

        public ImageDescriptor(Size size, ImageType type)
            : this(Marshal.AllocHGlobal(size.Width * size.Height * BytesPerPixel(type)), size.Width, size.Height, type, true)
        {
        }

        public unsafe ImageDescriptor(ImageDescriptor src)
            : this(new Size(src.Width, src.Height), src.Type)
        {
            ID = src.ID;
            System.Buffer.MemoryCopy((void*)src._ptr, (void*)_ptr, Stride * Height, Stride * Height);
        }

        ~ImageDescriptor()
        {
            Dispose();
        }

        public static int BytesPerPixel(ImageType type)
        {
            return type == ImageType.Y800 ? 1 : type == ImageType.Bpp16U ? 2 : type == ImageType.Bpp32 ? 4 : 8;
        }

        public static ImageDescriptor Adapt(IntPtr ptr, int width, int height, string fourCC)
        {
            var type = fourCC.StartsWith("Y16") ? ImageType.Bpp16U : fourCC == "RGB32" ? ImageType.Bpp32 : fourCC.StartsWith("RGB6") ? ImageType.Bpp64 : ImageType.Y800;
            return new ImageDescriptor(ptr, width, height, type, false);
        }

        public static ImageDescriptor Create(Size size, ImageType type, ref ImageDescriptor desc, bool allocNew = false)
        {
            if (allocNew || desc == null || desc.Width != size.Width || desc.Height != size.Height || desc.Type != type)
                desc = new ImageDescriptor(size, type);
            return desc;
        }

        public static unsafe ImageDescriptor CreateCopy(ImageType type, ImageDescriptor src, ref ImageDescriptor dst, bool allocNew = false)
        {
            Create(new Size(src.Width, src.Height), type, ref dst, allocNew);
            dst.ID = src.ID;
            System.Buffer.MemoryCopy((void*)src._ptr, (void*)dst._ptr, dst.Stride * dst.Height, Math.Min(src.Stride, dst.Stride) * dst.Height);
            return dst;
        }

        public ImageData GetImageData(ImageLockMode mode)
        {
            return ImageData.FromPtr(_ptr, Width, Height, Stride, Type);
        }

        public ImageData GetImageData(ImageLockMode mode, ImageType type)
        {
            return GetImageData(mode);
        }

        public unsafe void _Fill(Bitmap bitmap)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < Height; y++)
                System.Buffer.MemoryCopy((byte*)data.Scan0 + y * data.Stride, (byte*)_ptr + y * Stride, Stride, Width * 4);
            bitmap.UnlockBits(data);
        }

        public void Dispose()
        {
            if (_owned && _ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(_ptr);
            _ptr = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }
    }

    public unsafe class ImageData : IDisposable
    {
        public IntPtr Ptr { get; private set; }
        public byte* BytePtr => (byte*)Ptr;
        public int Stride { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public ImageType Type { get; private set; }

        public static ImageData FromPtr(IntPtr ptr, int width, int height, int stride, ImageType type)
        {
            return new ImageData { Ptr = ptr, Width = width, Height = height, Stride = stride, Type = type };
        }

        public void Dispose()
        {
        }
    }
}
