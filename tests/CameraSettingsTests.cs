/*
 * Tests on the mono camera covering four things: how property writes reach the camera and raise
 * events, how device state is saved and loaded, how a reset treats defaults, and how trigger mode
 * gates frames. Values are set through the FindInterface wrappers. Where the camera side matters,
 * Cam reads them back straight from the camera's property items. Each test changes settings inside
 * try and calls Camera.Restore in finally. The save and load test relies on this when it expects a
 * freshly opened device to start without binning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TIS.Imaging;
using Xunit;
using E = ImageSource.PropertyElementID;
using P = ImageSource.PropertyID;

namespace ImageSource.Tests
{
    public class CameraSettingsTests
    {
        /// <summary>
        /// Reads an element's value from the camera's own property items rather than from the
        /// wrapper. A switch interface gives its bool; any other interface is read as an absolute
        /// value and boxed as a double, so it compares equal to the doubles set through the
        /// wrappers.
        /// </summary>
        static object Cam(VideoCaptureDevice dev, Guid item, Guid element)
        {
            var itf = ((ICImageSource)dev.Source).IC.VCDPropertyItems.FindItem(item).Elements.First(e => e.ElementID == element).Interfaces[0];
            return (itf as VCDSwitchProperty)?.Switch ?? (object)(itf as VCDAbsoluteValueProperty).Value;
        }

        [Fact]
        public void SettingsWriteTheCameraWithEventsAndACancelKeepsTheValue()
        {
            using (var dev = Camera.Open(Camera.Mono))
            {
                var exposure = dev.FindInterface<AbsoluetValueInterface>(P.Exposure, E.Value);
                var exposureAuto = dev.FindInterface<SwitchInterface>(P.Exposure, E.Auto);
                var gain = dev.FindInterface<AbsoluetValueInterface>(P.Gain, E.Value);
                var gainAuto = dev.FindInterface<SwitchInterface>(P.Gain, E.Auto);
                var highlight = dev.FindInterface<SwitchInterface>(P.HighlightReduction, E.Value);
                var log = new List<string>();
                bool cancel = false;
                // Logs the property and element names run together, such as "before GainValue",
                // and cancels the change whenever cancel is set.
                dev.PropertyBeforeChange += (s, e) => { log.Add("before " + e.PropertyID + e.ElementID); e.Cancel = cancel; };
                // PropertyChanging's arguments are cast to PropertyUpdateEventArgs to reach the
                // property and element IDs.
                dev.PropertyChanging += (s, e) => log.Add("changing " + ((PropertyUpdateEventArgs)e).PropertyID + ((PropertyUpdateEventArgs)e).ElementID);
                dev.PropertyChanged += (s, e) => log.Add("changed " + e.PropertyID + e.ElementID);
                try
                {
                    // Each write differs from the default, so the camera readback proves it
                    // arrived.
                    exposure.Value = exposure.Default * 2;
                    exposureAuto.Switch = !exposureAuto.Default;
                    gain.Value = gain.Default + 6;
                    gainAuto.Switch = !gainAuto.Default;
                    highlight.Switch = !highlight.Default;
                    Assert.Equal(new object[] { exposure.Default * 2, !exposureAuto.Default, gain.Default + 6, !gainAuto.Default, !highlight.Default }, new[]
                    {
                        Cam(dev, VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Value), Cam(dev, VCDGUIDs.VCDID_Exposure, VCDGUIDs.VCDElement_Auto),
                        Cam(dev, VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Value), Cam(dev, VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Auto),
                        Cam(dev, VCDGUIDs.VCDID_HighlightReduction, VCDGUIDs.VCDElement_Value)
                    });
                    // Each write raises before, changing and changed in that order, and the writes
                    // appear in the order they were made.
                    Assert.Equal(new[] { "ExposureValue", "ExposureAuto", "GainValue", "GainAuto", "HighlightReductionValue" }
                        .SelectMany(n => new[] { "before " + n, "changing " + n, "changed " + n }), log);

                    log.Clear();
                    cancel = true;
                    // A cancelled write leaves the camera at the previous value and raises only
                    // the before event.
                    gain.Value = gain.Default + 12;
                    Assert.Equal(gain.Default + 6, Cam(dev, VCDGUIDs.VCDID_Gain, VCDGUIDs.VCDElement_Value));
                    Assert.Equal(new[] { "before GainValue" }, log);
                }
                finally
                {
                    // Cleared first, because the handlers stay attached to dev while Restore runs.
                    cancel = false;
                    Camera.Restore(dev);
                }
            }
        }

        [Fact]
        public void TriggerModeSendsOneFramePerSoftwareTrigger()
        {
            using (var dev = Camera.Open(Camera.Mono))
            {
                var trigger = dev.FindInterface<SwitchInterface>(P.TriggerMode, E.Value);
                var push = dev.FindInterface<ButtonInterface>(P.TriggerMode, E.SoftwareTrigger);
                int frames = 0;
                // ImageReady may run on another thread, so the count is incremented atomically.
                dev.ImageReady += (s, e) => Interlocked.Increment(ref frames);
                trigger.Switch = true;
                try
                {
                    Assert.True(dev.TriggerEnabled);
                    dev.Start();
                    // With no trigger sent, half a second of streaming must yield no frames.
                    Thread.Sleep(500);
                    Assert.Equal(0, frames);
                    for (int i = 1; i <= 2; i++)
                    {
                        push.Push();
                        // Each push must bring the count to exactly i, which is one frame per
                        // trigger.
                        Assert.True(Camera.WaitUntil(() => frames == i));
                    }
                    // A further pause checks that no extra frames follow the two triggers.
                    Thread.Sleep(500);
                    Assert.Equal(2, frames);
                }
                finally
                {
                    dev.Stop();
                    Camera.Restore(dev);
                }
                // Restore switches trigger mode off again.
                Assert.False(dev.TriggerEnabled);
            }
        }

        [Fact]
        public void SavedStateLoadsIntoANewDeviceSkippingUnknownGuids()
        {
            string saved = Path.GetTempFileName(), edited = Path.GetTempFileName(), again = Path.GetTempFileName(), binned;
            try
            {
                using (var dev = Camera.Open(Camera.Mono))
                {
                    var exposure = dev.FindInterface<AbsoluetValueInterface>(P.Exposure, E.Value);
                    var reference = dev.FindInterface<RangeInterface>(P.Exposure, E.AutoReference);
                    var polarity = dev.FindInterface<ListValueInterface>(P.TriggerMode, E.TriggerPolarity);
                    try
                    {
                        // Non-default values of each kind (absolute, switch, range, list), plus a
                        // video format and binning mode.
                        exposure.Value = exposure.Default * 5;
                        dev.FindInterface<SwitchInterface>(P.Exposure, E.Auto).Switch = false;
                        reference.Value = reference.Default + 50;
                        polarity.Value = polarity.Values.Last();
                        dev.FindInterface<RangeInterface>(P.Brightness, E.Value).Value = -20;
                        dev.FindInterface<AbsoluetValueInterface>(P.Gamma, E.Value).Value = 1.75;
                        dev.FindInterface<SwitchInterface>(P.ToneMapping, E.Value).Switch = true;
                        dev.VideoFormat = dev.VideoFormats.Last();
                        dev.BinningSkipping = "binning 2x2";
                        // The format name as reported once binning is applied; loading must
                        // reproduce it.
                        binned = dev.VideoFormat;
                        dev.SaveDeviceState(saved);
                    }
                    finally
                    {
                        // Puts the first device back to defaults; the second open below confirms
                        // this by finding binning off.
                        Camera.Restore(dev);
                    }
                }
                var doc = XDocument.Load(saved);
                // An entry whose item, element and interface GUIDs are all random, which loading
                // must skip.
                doc.Root.Add(new XElement("Unknown", new XAttribute("Item", Guid.NewGuid()),
                    new XElement("Value", new XAttribute("Element", Guid.NewGuid()), new XAttribute("Interface", Guid.NewGuid()), "1")));
                // An extra Exposure entry with the right element but an unknown interface GUID and
                // value 3, which must not change the exposure.
                doc.Root.Element("Exposure").Add(new XElement("Value", new XAttribute("Element", VCDGUIDs.VCDElement_Value),
                    new XAttribute("Interface", Guid.NewGuid()), "3"));
                doc.Save(edited);

                using (var dev = Camera.Open(Camera.Mono))
                {
                    try
                    {
                        Assert.Equal("none", dev.BinningSkipping);
                        dev.LoadDevieState(edited);
                        Assert.Equal(new[] { "binning 2x2", binned }, new[] { dev.BinningSkipping, dev.VideoFormat });
                        dev.SaveDeviceState(again);
                    }
                    finally
                    {
                        Camera.Restore(dev);
                    }
                }
                // Saving the loaded device must reproduce the first save's text exactly. That
                // shows every value came back and neither added entry had any effect.
                Assert.Equal(File.ReadAllText(saved), File.ReadAllText(again));
            }
            finally
            {
                // The temporary files are removed even if a step fails.
                File.Delete(saved);
                File.Delete(edited);
                File.Delete(again);
            }
        }

        [Fact]
        public void LoadParsesEachValueKindWhateverTheCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so invariant-formatted input
            // would misparse if Load used the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var dev = Camera.Open(Camera.Mono))
                {
                    var exposure = dev.FindInterface<AbsoluetValueInterface>(P.Exposure, E.Value);
                    var highlight = dev.FindInterface<SwitchInterface>(P.HighlightReduction, E.Value);
                    var polarity = dev.FindInterface<ListValueInterface>(P.TriggerMode, E.TriggerPolarity);
                    var brightness = dev.FindInterface<RangeInterface>(P.Brightness, E.Value);
                    double value = exposure.Default / 3;
                    try
                    {
                        // G17 keeps every digit of the double, so the loaded value can be compared
                        // exactly.
                        exposure.Load(value.ToString("G17", CultureInfo.InvariantCulture));
                        // bool.ToString gives True or False.
                        highlight.Load((!highlight.Default).ToString());
                        polarity.Load(polarity.Values.Last());
                        brightness.Load("-20");
                        Assert.Equal(new object[] { value, !highlight.Default, polarity.Values.Last(), -20 },
                            new object[] { exposure.Value, highlight.Switch, polarity.Value, brightness.Value });
                    }
                    finally
                    {
                        Camera.Restore(dev);
                    }
                }
            }
            finally
            {
                // The thread's culture is put back so later tests are unaffected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ResetPropertiesRestoresDefaultsAndKeepsFormatSettings()
        {
            using (var dev = Camera.Open(Camera.Mono, true, "<DebugOverlayProperty>true</DebugOverlayProperty>"))
            {
                var exposureAuto = dev.FindInterface<SwitchInterface>(P.Exposure, E.Auto);
                var reference = dev.FindInterface<RangeInterface>(P.Exposure, E.AutoReference);
                var gain = dev.FindInterface<AbsoluetValueInterface>(P.Gain, E.Value);
                var brightness = dev.FindInterface<RangeInterface>(P.Brightness, E.Value);
                var gamma = dev.FindInterface<AbsoluetValueInterface>(P.Gamma, E.Value);
                var overlay = dev.FindInterface<SwitchInterface>(P.DebugOverlay, E.Value);
                try
                {
                    exposureAuto.Switch = !exposureAuto.Default;
                    reference.Value = reference.Default + 50;
                    gain.Value = gain.Default + 6;
                    brightness.Value = brightness.Default + 20;
                    gamma.Value = gamma.Default * 2;
                    // The debug overlay is grouped with the format settings: ResetProperties must
                    // leave it as set.
                    overlay.Switch = !overlay.Default;
                    // Picks any framerate other than the current one, so a reset to the default
                    // would show.
                    dev.Framerate = dev.Framerates.First(f => f != dev.Framerate);
                    dev.BinningSkipping = dev.BinningSkippingModes.Last();
                    var kept = new object[] { dev.VideoFormat, dev.Framerate, dev.BinningSkipping, overlay.Switch };

                    // Resets the image properties to their defaults, while the video format,
                    // framerate, binning mode and overlay keep their values.
                    dev.ResetProperties();
                    Assert.Equal(kept, new object[] { dev.VideoFormat, dev.Framerate, dev.BinningSkipping, overlay.Switch });
                    Assert.Equal(new object[] { exposureAuto.Default, reference.Default, gain.Default, brightness.Default, gamma.Default },
                        new object[] { exposureAuto.Switch, reference.Value, gain.Value, brightness.Value, gamma.Value });
                }
                finally
                {
                    Camera.Restore(dev);
                }
            }
        }
    }
}
