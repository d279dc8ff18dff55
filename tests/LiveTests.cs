using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TIS.Imaging;
using Xunit;

namespace ImageSource.Tests
{
    public class LiveTests
    {
        [Fact]
        public void OpensByUniqueNameAndWritesDeviceXmlOnFirstUse()
        {
            VideoCaptureDevice.AppName = Path.Combine("ImageSourceTests", "fresh");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VideoCaptureDevice.AppName);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            using (var dev = new VideoCaptureDevice(Camera.Mono))
            {
                Assert.Contains("<GPU>true</GPU>", File.ReadAllText(Path.Combine(folder, "device.xml")));
                var size = dev.VideoFormatCurrrent;
                Assert.Equal(dev.VideoFormats.First(), dev.VideoFormat);
                Assert.Equal("Y800 (" + size.Width + "x" + size.Height + ")", dev.VideoFormat);
                Assert.NotEmpty(dev.Framerates);
                Assert.Contains(dev.Pipeline.Filters, f => f.Name == "debayer");
            }
            Assert.Equal("Device does not exist.", Assert.Throws<Exception>(() => new VideoCaptureDevice("No Camera (1)")).Message);
        }

        [Fact]
        public void LiveVideoDeliversEachFrameOfThePatternWithTheEvents()
        {
            var events = new ConcurrentQueue<string>();
            var frames = new ConcurrentQueue<(int W, int H, int N)>();
            Size size;
            using (var dev = Camera.Open(Camera.Mono))
            {
                size = dev.VideoFormatCurrrent;
                dev.LiveStart += (s, e) => events.Enqueue("LiveStart");
                dev.LiveStarted += (s, e) => events.Enqueue("LiveStarted");
                dev.LiveStop += (s, e) => events.Enqueue("LiveStop");
                dev.ImageReady += (s, e) => frames.Enqueue((e.Buffer.Width, e.Buffer.Height, Camera.FrameNumber(e.Buffer)));
                dev.Start();
                Assert.True(Camera.WaitUntil(() => frames.Count >= 3));
                dev.Stop();
                int count = frames.Count;
                Thread.Sleep(300);
                Assert.Equal(count, frames.Count);
                Assert.Equal(new[] { "LiveStart", "LiveStarted", "LiveStop" }, events);
            }
            var list = frames.ToList();
            Assert.All(list, f => Assert.Equal(size, new Size(f.W, f.H)));
            Assert.All(list, f => Assert.NotEqual(-1, f.N));
            Assert.All(list.Skip(1).Zip(list, (b, a) => (b.N - a.N) & 255), d => Assert.Equal(1, d));
        }

        [Fact]
        public void PauseHoldsFramesAndSnapsTheHeldFrameUntilResumed()
        {
            int count = 0;
            using (var dev = Camera.Open(Camera.Mono))
            {
                dev.ImageReady += (s, e) => Interlocked.Increment(ref count);
                dev.Start();
                try
                {
                    Assert.True(Camera.WaitUntil(() => count >= 2));
                    dev.Pause = true;
                    Assert.True(Camera.WaitUntil(() => dev.Pause));
                    Thread.Sleep(200);
                    int paused = count;
                    int first = Camera.FrameNumber(dev.SnapImage());
                    Thread.Sleep(300);
                    Assert.Equal(paused, count);
                    Assert.NotEqual(-1, first);
                    Assert.Equal(first, Camera.FrameNumber(dev.SnapImage()));
                    dev.Pause = false;
                    Assert.True(Camera.WaitUntil(() => count > paused));
                }
                finally
                {
                    dev.Stop();
                }
            }
        }

        [Fact]
        public void NoImagesInLiveModeOnlyWithoutTriggerMode()
        {
            int silentRaised = 0, triggeredRaised = 0;
            SimulatedCameras.SetSilent("DMK 37UX250-P", true);
            using (var silent = Camera.Open(Camera.Polarization))
            using (var triggered = Camera.Open(Camera.Mono))
            {
                var trigger = triggered.FindInterface<SwitchInterface>(PropertyID.TriggerMode, PropertyElementID.Value);
                try
                {
                    trigger.Switch = true;
                    silent.NoImagesInLiveMode += (s, e) => Interlocked.Increment(ref silentRaised);
                    triggered.NoImagesInLiveMode += (s, e) => Interlocked.Increment(ref triggeredRaised);
                    silent.Start();
                    triggered.Start();
                    Assert.False(Camera.WaitUntil(() => silentRaised > 0, 4500));
                    Assert.True(Camera.WaitUntil(() => silentRaised > 0, 2000));
                    Thread.Sleep(500);
                    Assert.Equal(0, triggeredRaised);
                }
                finally
                {
                    SimulatedCameras.SetSilent("DMK 37UX250-P", false);
                    trigger.Switch = false;
                    silent.Stop();
                    triggered.Stop();
                }
            }
        }

        [Fact]
        public void UnpluggingTheOpenCameraRaisesDeviceLost()
        {
            var lost = new ConcurrentQueue<string>();
            using (var dev = Camera.Open(Camera.Mono))
            {
                dev.DeviceLost += (s, e) => lost.Enqueue(e.DeviceName);
                dev.Start();
                try
                {
                    SimulatedCameras.Unplug("Mono Camera X250");
                }
                finally
                {
                    SimulatedCameras.Plug("Mono Camera X250");
                }
                Assert.Equal(new[] { "Mono Camera X250" }, lost);
                Assert.False(dev.LiveVideoRunning);
                dev.Stop();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SnapsTheNextFrameTransformedRawAndAsync(bool gpu)
        {
            using (var dev = Camera.Open(Camera.Mono, gpu))
            {
                dev.Start();
                try
                {
                    using (var bmp = dev.SnapImage())
                    {
                        Assert.Equal(dev.VideoFormatCurrrent, bmp.Size);
                        Assert.True(Camera.FrameNumber(bmp) >= 0, "bmp");
                    }
                    Assert.Null(dev.SnapImage(false, true));
                    var raw = dev.ImageActiveBuffer;
                    Assert.Equal(TIS.Image.ImageType.Y800, raw.Type);
                    Assert.True(Camera.FrameNumber(raw) >= 0, "raw");
                    using (var bmp = await dev.SnapImageAsync())
                        Assert.True(Camera.FrameNumber(bmp) >= 0, "bmp");
                    var transformed = dev.GetTransformedImage();
                    Assert.Equal(TIS.Image.ImageType.BGRA_32, transformed.Type);
                    Assert.True(Camera.FrameNumber(transformed) >= 0, "transformed");
                }
                finally
                {
                    dev.Stop();
                }
            }
        }

        [Fact]
        public async Task CancelAsyncImageSnapMakesTheWaitingSnapReturnNull()
        {
            using (var dev = Camera.Open(Camera.Mono))
            {
                var task = dev.SnapImageAsync();
                Assert.True(Camera.WaitUntil(() =>
                {
                    try
                    {
                        dev.CancelAsyncImageSnap();
                    }
                    catch (NullReferenceException)
                    {
                    }
                    return task.IsCompleted;
                }));
                Assert.Null(await task);
            }
        }
    }
}
