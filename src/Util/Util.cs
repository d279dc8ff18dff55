/*
 * Shared helpers: trace logging, XML serialization to and from files, reuse of a bitmap when its
 * size fits, and row-by-row copying between image buffers of differing strides, optionally flipped
 * vertically.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Serialization;

namespace Util
{
    public static class Log
    {
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }

        public static void WriteException(Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }
    }

    public static class Serialization
    {
        public static void SerializeToXML(Type type, object value, string path)
        {
            // Creates the folder first so File.Create does not fail on a missing directory; an
            // existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
                new XmlSerializer(type).Serialize(stream, value);
        }

        public static object DeserializeFromXML(Type type, string path)
        {
            using (var stream = File.OpenRead(path))
                return new XmlSerializer(type).Deserialize(stream);
        }
    }

    public static class ImageUtil
    {
        /// <summary>
        /// Only the size is compared, so a same-sized bitmap is kept whatever its pixel format. A
        /// replaced bitmap is disposed first, and ref hands the new one back to the caller.
        /// </summary>
        public static void CreateBitmap(int width, int height, ref Bitmap bitmap)
        {
            if (bitmap == null || bitmap.Width != width || bitmap.Height != height)
            {
                bitmap?.Dispose();
                bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            }
        }
    }

    public static unsafe class ColorConversion
    {
        public static void CopyByLines(void* dest, int destStride, void* src, int srcStride, int lines, int lineBytes)
        {
            // Each side steps by its own stride, so row padding is skipped; for example, 640 bytes
            // per row can be copied from a 1024-byte stride to a 640-byte stride.
            for (int y = 0; y < lines; y++)
                Buffer.MemoryCopy((byte*)src + y * srcStride, (byte*)dest + y * destStride, lineBytes, lineBytes);
        }

        public static void CopyByLinesFlipped(void* dest, int destStride, void* src, int srcStride, int lines, int lineBytes)
        {
            // Source rows are read bottom-up: with 3 lines, destination row 0 gets source row 2
            // and row 2 gets row 0.
            for (int y = 0; y < lines; y++)
                Buffer.MemoryCopy((byte*)src + (lines - 1 - y) * srcStride, (byte*)dest + y * destStride, lineBytes, lineBytes);
        }
    }

    public struct RGB32
    {
        public byte B;
        public byte G;
        public byte R;
        public byte A;
    }
}
