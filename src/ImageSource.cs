/*
 * Declares the contract between camera sources and the rest of the program. A factory lists source
 * names and builds a source for one of them. CreateSource hands the new source an event context,
 * whose methods cover device, live-video, image and property events. The argument classes carry
 * the data of those callbacks.
 */
using System;
using System.Collections.Generic;

namespace ImageSource
{
    public interface ImageSource : IDisposable
    {
        List<Property> PropertyList { get; }
        IEnumerable<Property> Properties { get; }
        BayerFormat BayerFormat { get; }
        string SerialNumber { get; }
        bool AutoWDR { get; set; }
        bool LivePause { get; set; }
        bool DeviceValid { get; }
        bool LiveVideoRunning { get; }
        void StartLive();
        void StopLive();
    }

    public interface ImageSourceFactory
    {
        event EventHandler<DeviceListChangedEventArgs> DeviceListChnaged;
        string FileFilter { get; }
        IEnumerable<string> Sources { get; }
        string GetDeviceSerialNumber(string name);
        ImageSource CreateSource(string name, ImageSourceEventContext context);
    }

    public interface ImageSourceEventContext
    {
        void OnDevicePrepare();
        void OnDevicePrepared();
        void OnDeviceLost(DeviceLostEventArgs e);
        void OnLiveStart();
        void OnLiveStarted();
        void OnLiveStop();
        void OnImageReady(ImageReadyEventArgs e);
        void OnPropertyInvalid(PropertyUpdateEventArgs e);
        /// <summary>
        /// OnPropertyBeforeChange takes the same argument type whose Cancel flag
        /// ICPropertyInterface.Change checks before it writes.
        /// </summary>
        void OnPropertyBeforeChange(PropertyUpdateEventArgs e);
        void OnPropertyChanging(PropertyUpdateEventArgs e);
        void OnPropertyChanged(PropertyUpdateEventArgs e);
    }

    public class ImageReadyEventArgs : EventArgs
    {
        public ImageReadyEventArgs(TIS.Image.ImageDescriptor imageDescriptor)
        {
            ImageDescriptor = imageDescriptor;
        }

        public TIS.Image.ImageDescriptor ImageDescriptor { get; private set; }
        /// <summary>
        /// The constructor fixes ImageDescriptor, but Buffer and BufferHandled are settable, so a
        /// receiver of the event can attach a filter buffer and flag that it has dealt with it.
        /// </summary>
        public FilterLibNet.Buffer Buffer { get; set; }
        public bool BufferHandled { get; set; }
    }

    public class DeviceLostEventArgs : EventArgs
    {
        public DeviceLostEventArgs(ImageSource source)
        {
            Source = source;
        }

        public ImageSource Source { get; private set; }
        public string DeviceName { get; set; }
    }

    public class DeviceListChangedEventArgs : EventArgs
    {
        public List<string> DeviceList { get; set; }
    }
}
