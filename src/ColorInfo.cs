using System.Collections.Generic;

namespace ImageSource
{
    /// <summary>
    /// Colour matrices of the colour sensors whose driver does not report one, looked up by sensor.
    /// </summary>
    public static class ColorMatrixInfo
    {
        private static readonly Dictionary<string, float[]> _matrices = new Dictionary<string, float[]>
        {
            { "IMX264", new float[] { 1.6f, -0.4f, -0.2f, -0.3f, 1.5f, -0.2f, -0.1f, -0.6f, 1.7f } }
        };

        public static float[] GetColorMatrix(string deviceName, string sensorType, uint deviceSubClass)
        {
            float[] matrix;
            return _matrices.TryGetValue(sensorType ?? string.Empty, out matrix) ? (float[])matrix.Clone() : new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        }
    }

    /// <summary>
    /// Bayer patterns of sensors whose driver does not report one, looked up by sensor.
    /// </summary>
    public static class BayerPatternInfo
    {
        private static readonly Dictionary<string, BayerFormat> _patterns = new Dictionary<string, BayerFormat>
        {
            { "IMX264", BayerFormat.BGGR }
        };

        public static BayerFormat GetBayerFormat(string deviceName, string sensorType, uint deviceSubClass)
        {
            BayerFormat format;
            return _patterns.TryGetValue(sensorType ?? string.Empty, out format) ? format : BayerFormat.RGGB;
        }
    }
}
