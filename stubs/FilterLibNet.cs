// Stand-in for FilterLibNet, the filter pipeline: a GPU renderer replaced by plain CPU code that demosaics and holds the other parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FilterLibNet
{
    public enum DeviceType { CPU, Direct3D11, GPU_PREFERRED = Direct3D11 }

    public enum ImageType { Unknown, R8, R16, RGBA8, RGBA16, Direct3D11 }

    public enum AccesType { READ, WriteOnly }

    public enum ParameterType { Float, Range, Switch, List }

    public class Device : IDisposable
    {
        private readonly D3D11Device _d3d11 = new D3D11Device();

        public Device(DeviceType type)
        {
            Type = type;
        }

        public DeviceType Type { get; }

        public D3D11Device GetD3D11()
        {
            return _d3d11;
        }

        public void Dispose()
        {
        }
    }

    public class FilterPipeline : IDisposable
    {
        private readonly Device _device;
        private readonly List<Filter> _filters = new List<Filter>();

        public FilterPipeline(Device device)
        {
            _device = device;
        }

        public IEnumerable<Filter> Filters => _filters;

        public string ProfilerString => string.Join(Environment.NewLine, _filters.Select(f => f.Name + ": " + (f.Enabled ? "enabled" : "disabled")));

        public void AddFilter(string name)
        {
            _filters.Add(new Filter(name, name != "sharpness_denoise", CreateParameters(name)));
        }

        private static List<FilterParameter> CreateParameters(string name)
        {
            switch (name)
            {
                case "debayer":
                    return new FilterParameter[]
                    {
                        new ListFilterParameter("Bayer-Pattern", "NONE", "MONO", "BGGR", "GBRG", "GRBG", "RGGB", "NONE"),
                        new RangeFilterParameter("brightness", -255, 255, 0),
                        new RangeFilterParameter("contrast", -100, 100, 0),
                        new RangeFilterParameter("hue", -180, 180, 0),
                        new RangeFilterParameter("saturation", 0, 200, 100),
                        new AbsFilterParameter("gamma", 0.1f, 5, 1),
                        new SwitchFilterParameter("color correction", false),
                    }
                    .Concat("rr rg rb gr gg gb br bg bb".Split(' ').Select(m => new AbsFilterParameter(m, -4, 4, m[0] == m[1] ? 1 : 0)))
                    .Concat(new FilterParameter[]
                    {
                        new SwitchFilterParameter("tonemapping", false),
                        new AbsFilterParameter("tonemapping_intensity", 0, 5, 1),
                        new AbsFilterParameter("tonemapping_global_brightness", 0, 1, 0.5f),
                    }).ToList();
                case "sharpness_denoise":
                    return new List<FilterParameter>
                    {
                        new RangeFilterParameter("sharpness", 0, 100, 0),
                        new RangeFilterParameter("denoise", 0, 100, 0),
                    };
                case "stacking":
                    return new List<FilterParameter>
                    {
                        new SwitchFilterParameter("enabled", false),
                        new RangeFilterParameter("factor", 0, 16, 0),
                    };
                case "perspective":
                    return new List<FilterParameter>
                    {
                        new SwitchFilterParameter("enabled", false),
                        new AbsFilterParameter("strength", -1, 1, 0),
                        new AbsFilterParameter("v_offset", -1, 1, 0),
                        new AbsFilterParameter("h_offset", -1, 1, 0),
                    };
                case "vingetting":
                    return new List<FilterParameter>
                    {
                        new SwitchFilterParameter("enabled", false),
                        new AbsFilterParameter("power", 0, 5, 1),
                        new AbsFilterParameter("lower_bound", 0, 1, 0),
                        new AbsFilterParameter("higher_bound", 0, 1, 1),
                        new AbsFilterParameter("inner_offset", 0, 1, 0),
                    };
                default:
                    throw new ArgumentException("Unknown filter: " + name, nameof(name));
            }
        }

        public Buffer CreateBuffer(int w, int h, ImageType type, bool rendertarget = false)
        {
            return new Buffer(w, h, type);
        }

        public unsafe void Transform(Buffer src, Buffer dst)
        {
            var debayer = _filters.FirstOrDefault(f => f.Name == "debayer" && f.Enabled);
            string pattern = debayer == null ? "NONE" : ((ListFilterParameter)debayer["Bayer-Pattern"]).Value;
            bool grey = src.Format == ImageType.R8 || src.Format == ImageType.R16;
            bool mosaic = grey && pattern != "MONO" && pattern != "NONE";
            int iR = pattern.IndexOf('R'), iB = pattern.IndexOf('B'), iG1 = pattern.IndexOf('G'), iG2 = pattern.LastIndexOf('G');
            int w = src.Width, h = src.Height, r = 0, g = 0, b = 0;
            var cell = new int[4];
            for (int y = 0; y < h; y++)
            {
                uint* row = (uint*)(dst.Ptr + (long)(_device.Type == DeviceType.CPU ? h - 1 - y : y) * dst.Stride);
                for (int x = 0; x < w; x++)
                {
                    if (mosaic)
                    {
                        if ((x & 1) == 0)
                        {
                            int cy = y & ~1, x1 = Math.Min(x + 1, w - 1), y1 = Math.Min(cy + 1, h - 1);
                            cell[0] = src.Sample(x, cy, 0);
                            cell[1] = src.Sample(x1, cy, 0);
                            cell[2] = src.Sample(x, y1, 0);
                            cell[3] = src.Sample(x1, y1, 0);
                            r = cell[iR];
                            b = cell[iB];
                            g = (cell[iG1] + cell[iG2]) / 2;
                        }
                    }
                    else if (grey)
                    {
                        r = g = b = src.Sample(x, y, 0);
                    }
                    else
                    {
                        b = src.Sample(x, y, 0);
                        g = src.Sample(x, y, 1);
                        r = src.Sample(x, y, 2);
                    }
                    row[x] = 0xFF000000u | (uint)(r << 16 | g << 8 | b);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class Filter
    {
        private readonly List<FilterParameter> _parameters;

        internal Filter(string name, bool enabled, List<FilterParameter> parameters)
        {
            Name = name;
            Enabled = enabled;
            _parameters = parameters;
        }

        public string Name { get; }

        public bool Enabled { get; set; }

        public IEnumerable<FilterParameter> Parameters => _parameters;

        public FilterParameter this[string name] => _parameters.First(p => p.Name == name);
    }

    public abstract class FilterParameter
    {
        protected FilterParameter(string name, ParameterType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public ParameterType Type { get; }
    }

    public class AbsFilterParameter : FilterParameter
    {
        private float _value;

        internal AbsFilterParameter(string name, float min, float max, float def)
            : base(name, ParameterType.Float)
        {
            Min = min;
            Max = max;
            Default = _value = def;
        }

        public float Min { get; }

        public float Max { get; }

        public float Default { get; }

        public float Value
        {
            get { return _value; }
            set
            {
                if (value < Min || value > Max)
                    throw new ArgumentOutOfRangeException(nameof(value), value, Name);
                _value = value;
            }
        }
    }

    public class RangeFilterParameter : FilterParameter
    {
        private int _value;

        internal RangeFilterParameter(string name, int min, int max, int def)
            : base(name, ParameterType.Range)
        {
            Min = min;
            Max = max;
            Default = _value = def;
        }

        public int Min { get; }

        public int Max { get; }

        public int Default { get; }

        public int Value
        {
            get { return _value; }
            set
            {
                if (value < Min || value > Max)
                    throw new ArgumentOutOfRangeException(nameof(value), value, Name);
                _value = value;
            }
        }
    }

    public class SwitchFilterParameter : FilterParameter
    {
        internal SwitchFilterParameter(string name, bool def)
            : base(name, ParameterType.Switch)
        {
            Default = Value = def;
        }

        public bool Default { get; }

        public bool Value { get; set; }
    }

    public class ListFilterParameter : FilterParameter
    {
        private string _value;
        private readonly string[] _values;

        internal ListFilterParameter(string name, string def, params string[] values)
            : base(name, ParameterType.List)
        {
            _values = values;
            _value = def;
        }

        public IEnumerable<string> Values => _values;

        public string Value
        {
            get { return _value; }
            set
            {
                if (!_values.Contains(value))
                    throw new ArgumentOutOfRangeException(nameof(value), value, Name);
                _value = value;
            }
        }
    }

    public unsafe class Buffer : IDisposable
    {
        private byte* _staging;

        internal Buffer(int width, int height, ImageType format)
        {
            Width = width;
            Height = height;
            Format = format;
            BytesPerPixel = new[] { 0, 1, 2, 4, 8, 4 }[(int)format];
            Stride = width * BytesPerPixel;
            Ptr = Allocate();
        }

        public int Width { get; }

        public int Height { get; }

        public ImageType Format { get; }

        public long TimeStamp { get; set; }

        internal int BytesPerPixel { get; }

        internal int Stride { get; }

        internal byte* Ptr { get; private set; }

        private long Size => (long)Stride * Height;

        public BufferData GetBufferData(AccesType access)
        {
            return new BufferData(access == AccesType.READ && _staging != null ? _staging : Ptr, Stride, Width, Height);
        }

        public void SetDebugName(string name)
        {
        }

        internal int Sample(int x, int y, int channel)
        {
            int size = BytesPerPixel > 2 ? BytesPerPixel / 4 : BytesPerPixel;
            return Ptr[(long)y * Stride + x * BytesPerPixel + channel * size + size - 1];
        }

        internal void Stage(bool copy)
        {
            if (_staging == null)
                _staging = Allocate();
            if (copy)
                System.Buffer.MemoryCopy(Ptr, _staging, Size, Size);
        }

        private byte* Allocate()
        {
            var p = (byte*)Marshal.AllocHGlobal((IntPtr)Math.Max(1, Size));
            for (long i = 0; i < Size; i++)
                p[i] = 0;
            return p;
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)Ptr);
            Marshal.FreeHGlobal((IntPtr)_staging);
            Ptr = null;
            _staging = null;
        }
    }

    public unsafe class BufferData : IDisposable
    {
        internal BufferData(byte* ptr, int stride, int width, int height)
        {
            Ptr = ptr;
            Stride = stride;
            Width = width;
            Height = height;
        }

        public byte* Ptr { get; }

        public int Stride { get; }

        public int Width { get; }

        public int Height { get; }

        public void Dispose()
        {
        }
    }

    public class D3D11Device
    {
        public enum FilterMode { NEAREST }

        private readonly Stack<(float, float)> _matrices = new Stack<(float, float)>();
        private float _sx = 1;
        private float _sy = 1;
        private Buffer _target;
        private int _vx, _vy, _vw, _vh;

        public void SetFilter(FilterMode mode)
        {
        }

        public void PushMatrix()
        {
            _matrices.Push((_sx, _sy));
        }

        public void PopMatrix()
        {
            (_sx, _sy) = _matrices.Pop();
        }

        public void Scale(float sx, float sy)
        {
            _sx *= sx;
            _sy *= sy;
        }

        public void UpdateMatrix()
        {
        }

        public void SetTarget(Buffer target)
        {
            _target = target;
        }

        public void SetViewport(int x, int y, int w, int h)
        {
            _vx = x;
            _vy = y;
            _vw = w;
            _vh = h;
        }

        public void SetKernel(float[] kernel)
        {
        }

        public unsafe void DrawBuffer(Buffer src, float tx, float ty)
        {
            _target.Stage(false);
            for (int y = _vy; y < _vy + _vh; y++)
            {
                int sy = Math.Max(0, Math.Min(src.Height - 1, (int)Math.Floor(y / _sy - ty)));
                uint* srcRow = (uint*)(src.Ptr + (long)sy * src.Stride);
                uint* dstRow = (uint*)(_target.Ptr + (long)y * _target.Stride);
                for (int x = _vx; x < _vx + _vw; x++)
                    dstRow[x] = srcRow[Math.Max(0, Math.Min(src.Width - 1, (int)Math.Floor(x / _sx - tx)))];
            }
        }

        public void CopyResource(Buffer buffer)
        {
            buffer.Stage(true);
        }

        public void Flush()
        {
        }
    }
}
