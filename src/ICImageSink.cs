/*
 * Sits in the capture driver's frame filter chain and hands each frame to ImageAvailable
 * subscribers, after a WDR or polarization transform when one is enabled. Transform reads a
 * trigger-source value from the frame's media sample info, at a bit position chosen by the sensor
 * type the constructor picks from the device name, and stamps it into the image descriptor's ID
 * before raising the event. No frame data is written to dest, and Transform returns false for
 * every frame.
 */
using System;
using System.Linq;
using TIS.Imaging;
using System.Drawing;
using TIS.Image;
using System.Collections.Concurrent;
using TIS.Helper;

namespace ImageSource
{
    public class FrameFilterContainer : FrameFilterImpl
    {
        enum SensorType
        {
            X252, X250, x267, x264, x265, x273
        }
        /// <summary>
        /// Query key passed to MediaSampleInfo.TryQueryRaw to get the raw info word.
        /// </summary>
        private const uint MediaSampleInfoQueryMmf = 322371589u;

        public event EventHandler<ImageReadyEventArgs> ImageAvailable;
        private ImageDescriptor _cachedInstance = null;

        private WdrFilter _wdrFilter;
        private PolarizationFilter _polarizationFilter;

        private SensorType _sensorType = SensorType.X250;

        public FrameFilterContainer(WdrFilter wdrFilter, PolarizationFilter polarizationFilter, string deviceName)
        {
            _wdrFilter = wdrFilter;
            _polarizationFilter = polarizationFilter;
            // Case-insensitive substring matches tried in this order; a name with none of these
            // tokens becomes x267, which reads the trigger bits at the default position.
            if (deviceName.ToLower().Contains("x250"))
            {
                _sensorType = SensorType.X250;
            }
            else if (deviceName.ToLower().Contains("x252"))
            {
                _sensorType = SensorType.X252;
            }
            else if (deviceName.ToLower().Contains("x264"))
            {
                _sensorType = SensorType.x264;
            }
            else if(deviceName.ToLower().Contains("x265"))
            {
                _sensorType = SensorType.x264;
            }
            else if (deviceName.ToLower().Contains("x273"))
            {
                _sensorType = SensorType.x273;
            }
            else
            {
                _sensorType = SensorType.x267;
            }
        }

        public override void GetSupportedInputTypes(System.Collections.ArrayList frameTypes)
        {
            frameTypes.Add(new TIS.Imaging.FrameType());
        }

        public override bool GetTransformOutputTypes(FrameType inType, System.Collections.ArrayList outTypes)
        {
            // The output frame type is the input type unchanged.
            outTypes.Add(inType);
            return true;
        }

        public override void NotifyStart(TIS.Imaging.FrameType inType, TIS.Imaging.FrameType outType)
        {
            base.NotifyStart(inType, outType);

        }

        public override void NotifyStop()
        {
            base.NotifyStop();
        }

        public override bool Transform(IFrame src, IFrame dest)
        {
            // With no subscribers the frame is not inspected at all.
            if (ImageAvailable != null)
            {
                // Stays 0 when the media sample info cannot be read.
                uint trig = 0;

                // Abfrage Trigger-Source
                byte[] bytes;
                if (MediaSampleInfo.TryQueryRaw(src, MediaSampleInfoQueryMmf, out bytes))
                {
                    var infoWord = BitConverter.ToUInt32(bytes, 0);
                    // The trigger id is a 2-bit field, bits 20-21 by default and bits 22-23 for
                    // X250 and X252. For infoWord 0x00C00000, X250 gives (0x00C00000 >> 22) & 3 =
                    // 3, while the default gives (>> 20) & 3 = 0.
                    var triggerId = (infoWord >> 20) & 3;
                    if (_sensorType == SensorType.X250)
                    {
                        triggerId = (infoWord >> 22) & 3;
                    }
                    else if (_sensorType == SensorType.X252)
                    {
                        triggerId = (infoWord >> 22) & 3;
                    }
                    else if (_sensorType == SensorType.x264 || _sensorType == SensorType.x265)
                    {
                        triggerId = (infoWord >> 20) & 3;
                    }
                    trig = triggerId;
                }
                
                // Wraps the frame's memory pointer with its size and FourCC; the pass-through
                // branch hands this descriptor straight to handlers.
                var input = ImageDescriptor.Adapt(src.GetIntPtr(), src.FrameType.Width, src.FrameType.Height, src.FrameType.FourCC);
                input.ID = trig;

                // Indivuelle Filter
                if (_wdrFilter != null && _wdrFilter.Enabled)
                {
                    // The WDR output is 16-bit and reuses its own cached descriptor, so a later
                    // frame overwrites the data an earlier event handler received.
                    var wdrImage = ImageDescriptor.Create(new Size(input.Width, input.Height), ImageType.Bpp16U, ref _cachedInstance);
                    wdrImage.ID = trig;
                    _wdrFilter.Transform(input, wdrImage);
                    ImageAvailable(this, new ImageReadyEventArgs(wdrImage));
                }
                else if (_polarizationFilter != null && _polarizationFilter.Enabled)
                {
                    // Uses the same _cachedInstance field as the WDR branch; the handler receives
                    // whatever the polarization filter returns.
                    ImageDescriptor.Create(new Size(input.Width, input.Height), ImageType.Bpp32, ref _cachedInstance);

                    ImageAvailable(this, new ImageReadyEventArgs(_polarizationFilter.Transform(input, _cachedInstance)));
                }
                else
                {
                    ImageAvailable(this, new ImageReadyEventArgs(input));
                }
            }

            return false;
        }

        /// <summary>
        /// Exchanges the two frame references through the ref parameters.
        /// </summary>
        private void SwapBuffers(ref IFrame tmpSrc, ref IFrame tmpDest)
        {
            IFrame t = tmpSrc;
            tmpSrc = tmpDest;
            tmpDest = t;
        }
    }

    #region Extensions

    /// <summary>
    /// Wraps a FilterLibNet Buffer as event data.
    /// </summary>
    public class TransformReadyEventArgs : EventArgs
    {
        public FilterLibNet.Buffer Buffer { get; set; }
        public TransformReadyEventArgs(FilterLibNet.Buffer buffer)
        {
            Buffer = buffer;
        }
    }

    #endregion
}
