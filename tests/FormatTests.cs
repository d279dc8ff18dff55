using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ImageSource.Tests
{
    public class FormatTests
    {
        static ConcurrentQueue<(Size Size, int N)> Frames(VideoCaptureDevice dev)
        {
            var frames = new ConcurrentQueue<(Size, int)>();
            dev.ImageReady += (s, e) => frames.Enqueue((new Size(e.Buffer.Width, e.Buffer.Height), Camera.FrameNumber(e.Buffer)));
            return frames;
        }

        static TIS.Imaging.ICImagingControl IC(VideoCaptureDevice dev)
        {
            return ((ICImageSource)dev.Source).IC;
        }

        [Fact]
        public void VideoFormatChangeWhileLiveRestartsInTheNewSizeAndType()
        {
            var held = new ConcurrentQueue<FilterLibNet.Buffer>();
            FilterLibNet.Buffer kept;
            var dev = Camera.Open(Camera.Mono);
            using (dev)
            {
                var frames = Frames(dev);
                // Two buffers of a larger format are kept: one comes back after the change, one after Dispose.
                dev.VideoFormat = "Y800 (1280x960)";
                dev.ImageReady += (s, e) =>
                {
                    if (held.Count < 2)
                    {
                        held.Enqueue(e.Buffer);
                        e.BufferHandled = true;
                    }
                };
                dev.Start();
                try
                {
                    Assert.True(Camera.WaitUntil(() => frames.Count > 0));
                    Assert.Contains("Y16 (1024x768)", dev.VideoFormats);
                    dev.VideoFormat = "Y16 (1024x768)";
                    Assert.True(dev.LiveVideoRunning);
                    Assert.Equal(new Size(1024, 768), dev.VideoFormatCurrrent);
                    Assert.True(Camera.WaitUntil(() => frames.Any(f => f.Size == dev.VideoFormatCurrrent)));
                    Assert.True(held.TryDequeue(out kept) && kept.Width == 1280);
                    dev.ReleaseBuffer(kept);
                    int count = frames.Count;
                    Assert.True(Camera.WaitUntil(() => frames.Count > count + 8));
                    dev.SnapImage(false, true);
                    var raw = dev.ImageActiveBuffer;
                    Assert.Equal(TIS.Image.ImageType.Bpp16U, raw.Type);
                    Assert.Equal(dev.VideoFormatCurrrent, new Size(raw.Width, raw.Height));
                    Assert.True(Camera.FrameNumber(raw) >= 0);
                }
                finally
                {
                    dev.Stop();
                }
                var after = frames.SkipWhile(f => f.Size != dev.VideoFormatCurrrent).ToList();
                Assert.All(after, f => Assert.Equal(dev.VideoFormatCurrrent, f.Size));
                Assert.All(after, f => Assert.NotEqual(-1, f.N));
            }
            Assert.True(held.TryDequeue(out kept));
            dev.ReleaseBuffer(kept);
        }

        [Fact]
        public void FramerateReachesTheCameraAndFollowsTheFormat()
        {
            using (var dev = Camera.Open(Camera.Mono))
            {
                dev.VideoFormat = dev.VideoFormats.Last();
                Assert.Equal(new[] { "7.5", "15", "30" }, dev.Framerates);
                dev.Framerate = "7.5";
                Assert.Equal(7.5f, dev.DeviceFramerate);
                Assert.Equal(7.5f, IC(dev).DeviceFrameRate);
                dev.VideoFormat = "Y800 (1024x768)";
                Assert.Contains("60", dev.Framerates);
                dev.Framerate = "60";
                Assert.Equal(60f, IC(dev).DeviceFrameRate);
            }
        }

        [Fact]
        public void VideoNormSwitchesTheConverterBetweenPalAndNtscFormats()
        {
            using (var dev = Camera.Open(Camera.Converter))
            {
                var frames = Frames(dev);
                Assert.Equal(new[] { "PAL", "NTSC" }, dev.VideoNorms);
                Assert.Equal("PAL", dev.VideoNorm);
                Assert.All(dev.VideoFormats, f => Assert.EndsWith("(720x576)", f));
                dev.Start();
                try
                {
                    dev.VideoNorm = "NTSC";
                    Assert.True(dev.LiveVideoRunning);
                    Assert.All(dev.VideoFormats, f => Assert.EndsWith("(720x480)", f));
                    Assert.Equal(new Size(720, 480), dev.VideoFormatCurrrent);
                    Assert.True(Camera.WaitUntil(() => frames.Any(f => f.Size == new Size(720, 480) && f.N >= 0)));
                }
                finally
                {
                    dev.Stop();
                }
            }
        }

        [Fact]
        public void InputChannelSwitchesOnTheConverterOnly()
        {
            using (var dev = Camera.Open(Camera.Converter))
            {
                Assert.True(dev.InputChannelAvailable);
                Assert.Equal(new[] { "Composite", "S-Video" }, dev.InputChannels);
                Assert.Equal("Composite", dev.InputChannel);
                dev.Start();
                dev.InputChannel = "S-Video";
                Assert.True(dev.LiveVideoRunning);
                dev.Stop();
                Assert.Equal("S-Video", IC(dev).InputChannel);
            }
            using (var dev = Camera.Open(Camera.Mono))
            {
                Assert.False(dev.InputChannelAvailable);
            }
        }

        [Fact]
        public void BinningHalvesTheFormatAndNoneRestoresIt()
        {
            using (var dev = Camera.Open(Camera.Mono))
            {
                var frames = Frames(dev);
                dev.VideoFormat = dev.VideoFormats.Last();
                var full = dev.VideoFormatCurrrent;
                var half = new Size(full.Width / 2, full.Height / 2);
                Assert.Equal(new[] { "none", "binning 2x2", "skipping 2x2" }, dev.BinningSkippingModes);
                dev.Start();
                try
                {
                    dev.BinningSkipping = "binning 2x2";
                    Assert.Equal(half, dev.VideoFormatCurrrent);
                    Assert.Equal(2, IC(dev).VideoFormatCurrent.BinningFactorHorizontal);
                    Assert.True(Camera.WaitUntil(() => frames.Any(f => f.Size == half && f.N >= 0)));
                    dev.BinningSkipping = "skipping 2x2";
                    Assert.Equal(half, dev.VideoFormatCurrrent);
                    Assert.Equal(2, IC(dev).VideoFormatCurrent.SkippingFactorVertical);
                    dev.BinningSkipping = "none";
                    Assert.Equal(full, dev.VideoFormatCurrrent);
                    Assert.Equal(1, IC(dev).VideoFormatCurrent.SkippingFactorVertical);
                    Assert.True(dev.LiveVideoRunning);
                }
                finally
                {
                    dev.Stop();
                }
            }
        }

        [Fact]
        public void ValuesNotInTheListsThrow()
        {
            using (var dev = Camera.Open(Camera.Converter))
            {
                Assert.Equal("Videoformat does not Exist", Assert.Throws<Exception>(() => dev.VideoFormat = "UYVY (1x1)").Message);
                Assert.Equal("Framerate does not Exist", Assert.Throws<Exception>(() => dev.Framerate = "1000").Message);
                Assert.Equal("Videonorm does not Exist", Assert.Throws<Exception>(() => dev.VideoNorm = "SECAM").Message);
                Assert.Equal("Input channel does not Exist", Assert.Throws<Exception>(() => dev.InputChannel = "Tuner").Message);
                Assert.Equal("Binning/Skipping mode does not Exist", Assert.Throws<Exception>(() => dev.BinningSkipping = "binning 3x3").Message);
            }
        }
    }
}
