// Stand-in for CameraInfo, the camera-information library: sensor kind and sensor name read from a simulated camera.
using TIS.Imaging;

namespace CameraInfo
{
    public enum DeviceType
    {
        Unknown = 0,
        Mono = 1
    }

    public interface ICameraInformation
    {
        DeviceType DeviceType { get; }
        string SensorType { get; }
    }

    public static class CameraInformation
    {
        public static ICameraInformation Get(object camera)
        {
            var simulated = (SimulatedCamera)camera;
            switch (simulated.Sensor)
            {
                case SimulatedCamera.SensorKind.Mono:
                case SimulatedCamera.SensorKind.Polarization:
                    return new Information(DeviceType.Mono, simulated.SensorName);
                case SimulatedCamera.SensorKind.Bayer:
                    return new Information((DeviceType)4, simulated.SensorName);
                default:
                    return new Information(DeviceType.Unknown, simulated.SensorName);
            }
        }

        private class Information : ICameraInformation
        {
            internal Information(DeviceType deviceType, string sensorType)
            {
                DeviceType = deviceType;
                SensorType = sensorType;
            }

            public DeviceType DeviceType { get; }
            public string SensorType { get; }
        }
    }
}
