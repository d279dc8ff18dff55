/*
 * Checks the static device list: names, count, a serial lookup and the unique-name list. It then
 * unplugs and replugs one camera and checks the DeviceListChanged events. The handler is detached
 * in finally, before its collected lists are checked.
 */
using System.Collections.Generic;
using System.Linq;
using TIS.Imaging;
using Xunit;

namespace ImageSource.Tests
{
    public class DeviceListTests
    {
        [Fact]
        public void ListsTheCamerasWithSerialsAndReportsChanges()
        {
            var devices = VideoCaptureDevice.Devices.ToList();
            Assert.Contains("Mono Camera X250", devices);
            Assert.Equal(4, devices.Count);
            Assert.Equal("10000001", VideoCaptureDevice.GetDeviceSerialNumber("Mono Camera X250"));
            Assert.Contains(Camera.Mono, VideoCaptureDevice.UniqueDeviceList);

            var lists = new List<List<string>>();
            System.EventHandler<DeviceListChangedEventArgs> handler = (s, e) => lists.Add(e.DeviceList);
            VideoCaptureDevice.DeviceListChanged += handler;
            try
            {
                SimulatedCameras.Unplug("Colour Camera X264");
                Assert.DoesNotContain("Colour Camera X264", VideoCaptureDevice.Devices);
                SimulatedCameras.Plug("Colour Camera X264");
            }
            finally
            {
                VideoCaptureDevice.DeviceListChanged -= handler;
            }
            // The first event carries the list without the unplugged camera; the last carries the
            // full list again, compared with order ignored.
            Assert.Equal(devices.Count - 1, lists[0].Count);
            Assert.Equal(devices.OrderBy(d => d), lists.Last().OrderBy(d => d));
        }
    }
}
