/*
 * Lists the cameras, opens the one named on the command line or else the first listed, and prints
 * its formats and frame rates. It then counts the frames delivered during one second of live
 * capture, saves a snapshot and the device state, and stops.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using ImageSource;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            foreach (var name in VideoCaptureDevice.UniqueDeviceList)
                Console.WriteLine("Camera: " + name);

            // First() throws when no camera is listed and no name was given.
            string camera = args.Length > 0 ? args[0] : VideoCaptureDevice.UniqueDeviceList.First();
            using (var device = new VideoCaptureDevice(camera))
            {
                Console.WriteLine("Opened " + device.UniqueName);
                foreach (var format in device.VideoFormats)
                    Console.WriteLine("Format: " + format);
                Console.WriteLine("Frame rates: " + string.Join(", ", device.Framerates));

                int frames = 0;
                // Interlocked keeps the count exact if ImageReady is raised on a thread other than
                // Main's.
                device.ImageReady += (s, e) => Interlocked.Increment(ref frames);
                device.Start();
                Thread.Sleep(1000);
                Console.WriteLine("Frames in one second: " + frames);

                using (var image = device.SnapImage())
                    image.Save("snap.png", ImageFormat.Png);
                device.SaveDeviceState("device-state.xml");
                device.Stop();
                Console.WriteLine("Saved snap.png and device-state.xml");
            }
        }
    }
}
