/*
 * Runs captured frames through a filter pipeline built on a FilterLibNet device. UpdatePipeline
 * builds the device, the pipeline and the filter chain. Run copies each frame into a source buffer
 * and transforms it into an output buffer taken from a small pool. ClosePipeline tears everything
 * down. These work under lock(this), and _hasPipeline gates Run so no frame is processed while the
 * pipeline is missing or half built. Buffers that Run hands out come back through ReleaseBuffer,
 * and the next Run rebuilds buffers flagged by _updateSrcBuffer or _releaseBufferCollection.
 */
using FilterLibNet;
using System;
using System.Collections.Concurrent;
using System.Linq;
using TIS.Helper;
using Buffer = FilterLibNet.Buffer;

namespace ImageSource
{
    class ICFilterPipeline
    {
        /// <summary>
        /// Number of render-target output buffers in the pool; once all of them are out with
        /// callers or held back, Run gets no free buffer and returns null.
        /// </summary>
        private const int BUFFER_COUNT = 5;
        private static class NativeMethods
        {
            /// <summary>
            /// Raw C runtime memcpy, used by Run to copy each image row straight between unmanaged
            /// pointers.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false)]
            public static extern unsafe void* MemCpy(void* dest, void* src, int count);
        }

        /// <summary>
        /// Raised once a new pipeline has its filters and Bayer pattern set, and after
        /// UpdateBuffers has flagged the pool for rebuild.
        /// </summary>
        public event EventHandler PipelineChanged;
        /// <summary>
        /// Raised before the pipeline or its buffers are torn down, in ClosePipeline and
        /// UpdateBuffers, while the old pipeline still exists and the lock is held.
        /// </summary>
        public event EventHandler PipelineChange;
        /// <summary>
        /// Raised inside Run, under the lock, when the pipeline's Transform throws.
        /// </summary>
        public event EventHandler TransformFailed;

        private VideoCaptureDevice _videoDevice;
        private Device _device;
        private FilterPipeline _pipeline;
        /// <summary>
        /// Pipeline-owned upload buffer sized from the current video format; CreateSrcBuffer
        /// recreates it on a size, format or pipeline change.
        /// </summary>
        private Buffer _srcBuffer;
        /// <summary>
        /// Output of the last GPU transform, held back one frame and returned by the next Run.
        /// </summary>
        private Buffer _prevOutBuffer;
        private ConcurrentQueue<Buffer> _bufferCollection = new ConcurrentQueue<Buffer>();
        /// <summary>
        /// Snapshot of the buffers the current pool created; ReleaseBuffer uses it to tell current
        /// buffers from ones made by an earlier pool.
        /// </summary>
        private Buffer[] _poolBuffers = new Buffer[0];
        private System.Threading.ManualResetEventSlim _imageAvailableWaitHandle = new System.Threading.ManualResetEventSlim();
        private System.Threading.ManualResetEventSlim _waitHandle = new System.Threading.ManualResetEventSlim();
        private volatile bool _isGpuPipeline;
        private volatile bool _hasPipeline;
        private bool _updateSrcBuffer = false; // detecting changes in image format
        private bool _releaseBufferCollection = false; // detecting changes in image (pipeline) format

        public FilterPipeline Pipeline { get { return _pipeline; } }
        public Buffer CreateBuffer(int w, int h, ImageType type, bool rendertarget)
        {
            // Needs a live pipeline: _pipeline is null before UpdatePipeline and after
            // ClosePipeline.
            return _pipeline.CreateBuffer(w, h, type, rendertarget);
        }
        public D3D11Device D3D11Device { get { return _device.GetD3D11(); } }

        public ICFilterPipeline(VideoCaptureDevice videoDevice)
        {
            _videoDevice = videoDevice;
        }

        public void ReleaseBuffer(Buffer buffer)
        {
            // Locks the same object as Run and ClosePipeline, so a returned buffer cannot race a
            // pool rebuild.
            lock (this)
            {
                // A buffer whose pool was released since it was handed out is disposed, not queued.
                if (_bufferCollection != null && _poolBuffers.Contains(buffer))
                    _bufferCollection.Enqueue(buffer);
                else
                    buffer.Dispose();
            }
        }

        private bool GetFreeBuffer(out Buffer buffer)
        {
            // Fails when every pooled buffer is out with a caller or held as _prevOutBuffer.
            return _bufferCollection.TryDequeue(out buffer);
        }

        /// <summary>
        /// Uploads src into _srcBuffer, transforms it into a pooled buffer and returns an output
        /// buffer the caller gives back through ReleaseBuffer, or null. On a GPU pipeline without
        /// trigger mode the result lags one frame: the new output is kept in _prevOutBuffer and the
        /// previous one is returned, so the first such call returns null. With trigger mode on, or
        /// on another device type, the fresh output is returned at once.
        /// </summary>
        public Buffer Run(TIS.Image.ImageDescriptor src, bool flipSrc=false)
        {
			// Read before taking the lock; with trigger mode on, Run returns the frame it just
			// transformed instead of holding it back.
			var oneShotEnabled = _videoDevice.TriggerEnabled;
            TIS.Helper.InStackProfiler.StartSection("ICFilterPipeline:Run");
            Buffer buffer = null;
            Buffer rBuffer = null;

            lock (this)
            {
                // Returns null while no pipeline exists or while UpdatePipeline is still building
                // one; the outer profiler section is closed first.
                if (!_hasPipeline)
                {
                    TIS.Helper.InStackProfiler.EndSection();
                    return null;
                }

                TIS.Helper.InStackProfiler.StartSection("ICFilterPipeline:Run--Upload");

                // Check if buffers have to be re-created
                CreateSrcBuffer(src);
				// The pool is rebuilt here, if flagged, before a buffer is dequeued below.
				CreateBufferCollection();

				using (var srcData = src.GetImageData(System.Drawing.Imaging.ImageLockMode.ReadOnly))
				{
					unsafe
					{
						byte* srcPtr = srcData.BytePtr;
						// Stride may be negative for bottom-up images, so its magnitude is the row
						// length; each row copies upStride bytes into a destination row spaced by
						// destData.Stride.
						int upStride = Math.Abs(srcData.Stride);
						int stride = upStride;
						if (flipSrc)
						{
							// Flipping starts at the last source row and walks upward: with Height
							// 4 and stride 100, destination row 0 reads source offset 300, row 1
							// offset 200, row 3 offset 0.
							srcPtr = srcData.BytePtr + (upStride * (srcData.Height - 1));
							stride = -upStride;
						}

						using (var destData = _srcBuffer.GetBufferData(AccesType.WriteOnly))
						{
							// The row count comes from the destination, which CreateSrcBuffer
							// sizes from the video format, so the source needs at least that many
							// rows of upStride bytes.
							for (int i = 0; i < destData.Height; i++)
							{
								NativeMethods.MemCpy((void*)(destData.Ptr + (i * destData.Stride)), (void*)(srcPtr + (i * stride)), upStride);
							}
						}
					}
				}
				TIS.Helper.InStackProfiler.EndSection();
				TIS.Helper.InStackProfiler.StartSection("ICFilterPipeline:Run--Transform");

				if (GetFreeBuffer(out buffer))
				{
					// rBuffer starts as the held-back output so the GPU path can return it while
					// the new output takes its place.
					rBuffer = _prevOutBuffer;
					try
					{
						_pipeline.Transform(_srcBuffer, buffer);
						// GPU without trigger keeps this output and returns the previous one;
						// otherwise this output is returned and _prevOutBuffer stays as it was.
						if (_isGpuPipeline && !oneShotEnabled)
						{
							_prevOutBuffer = buffer;
						}
						else
						{
							rBuffer = buffer;
						}
					}
					catch (Exception ex)
					{
						TIS.Helper.InStackProfiler.StartSection(ex.Message);
						TIS.Helper.InStackProfiler.EndSection();
						Util.Log.WriteLine("Filter transform failed!");
						Util.Log.WriteException(ex);
						// The output buffer goes back to the pool so a failed transform does not
						// shrink it. rBuffer still holds the previous output, and that is
						// returned, once.
						ReleaseBuffer(buffer);
						// Clearing the field leaves the returned previous output solely with the
						// caller, so it is not also released by ReleaseBufferCollection.
						_prevOutBuffer = null;
						if (TransformFailed != null) TransformFailed(this, new EventArgs());
					}
				}
				else
				{
					// With the pool exhausted no transform runs, Run returns null and
					// _prevOutBuffer is kept for the next call.
					Util.Log.WriteLine("Failed to Dequeue output buffer!");

				}
				TIS.Helper.InStackProfiler.EndSection(); // Filter transform
            }
            TIS.Helper.InStackProfiler.EndSection();
            return rBuffer;
        }

        protected void OnPipelineChange()
        {
            PipelineChange?.Invoke(this, new EventArgs());
        }

        protected void OnPipelineChanged()
        {
            PipelineChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Clears _hasPipeline first so a concurrent Run returns null, notifies listeners while the
        /// old pipeline still exists, then disposes the pool buffers before the pipeline and device
        /// that created them.
        /// </summary>
        public void ClosePipeline()
        {
            lock (this)
            {
                _hasPipeline = false;
                OnPipelineChange();

                ReleaseBufferCollection();

                if (_pipeline != null)
                {
                    _pipeline.Dispose();
                    _pipeline = null;
                }
                if (_device != null)
                {
                    _device.Dispose();
                    _device = null;
                }

                // forcing garbage collection
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        /// <summary>
        /// ClosePipeline runs outside this method's lock, so a Run arriving in between returns null
        /// because _hasPipeline is false. Both rebuild flags are set so the next Run creates its
        /// source buffer and pool on the new device.
        /// </summary>
        public void UpdatePipeline(FilterLibNet.DeviceType type,ImageSource source, ImageType fmt = ImageType.R8)
        {
            ClosePipeline();
            

            lock (this)
            {
                // Only GPU_PREFERRED counts as GPU; this switches Run to the one-frame-delayed
                // output.
                _isGpuPipeline = type == FilterLibNet.DeviceType.GPU_PREFERRED;
                _device = new Device(type);
                _pipeline = new FilterPipeline(_device);
                _updateSrcBuffer = true;
                _releaseBufferCollection = true;
                // Stacking filter
                if (type == FilterLibNet.DeviceType.GPU_PREFERRED && source.ToString() != "DMK 37UX250-P" && !String.IsNullOrEmpty(_videoDevice.VideoFormat))
                {
                    // Stacking is added first and only on GPU, for Y800 or Y16 video formats and
                    // for sources other than the one excluded by name.
                    if (_videoDevice.VideoFormat.Contains("Y800") || _videoDevice.VideoFormat.Contains("Y16"))
                    {
                        _pipeline.AddFilter("stacking");
                    }
                }
                // Filters run in the order added: optional stacking, debayer, sharpness_denoise,
                // then perspective and vingetting on GPU only. Property classes look these filters
                // up by name, so the names here and there must match.
                _pipeline.AddFilter("debayer");
                _pipeline.AddFilter("sharpness_denoise");
                if (type == FilterLibNet.DeviceType.GPU_PREFERRED)
                {
                    _pipeline.AddFilter("perspective");
                    _pipeline.AddFilter("vingetting");
                }

                // Nothing is set when the debayer filter has no Bayer-Pattern parameter.
                SetFilterListParam("debayer", "Bayer-Pattern", source.BayerFormat.ToString());
                OnPipelineChanged();

                GC.Collect();
                // Set last, so Run only sees a fully configured pipeline.
                _hasPipeline = true;
            }
        }
        /// <summary>
        /// Takes the first filter and parameter with the given names; missing names are ignored,
        /// but a parameter that is not a ListFilterParameter throws InvalidCastException at the
        /// cast.
        /// </summary>
        private void SetFilterListParam(string filterName, string paramName, string value)
        {
            var filter = _pipeline.Filters.FirstOrDefault(f => f.Name == filterName);
            var param = filter?.Parameters.FirstOrDefault(p => p.Name == paramName);

            if (param != null)
            {
                ListFilterParameter listparam = (ListFilterParameter)param;

                listparam.Value = value;
            }
        }
        /// <summary>
        /// Maps the pixel type to a buffer format (16-bit to R16, 32-bit to RGBA8, 64-bit to
        /// RGBA16, anything else R8) and takes the size from the device's current video format, not
        /// from desc. A switch from 8-bit to 16-bit frames, for example, disposes the R8 buffer and
        /// creates an R16 one.
        /// </summary>
        private void CreateSrcBuffer(global::TIS.Image.ImageDescriptor desc)
        {
            ImageType imageType = ImageType.R8;
            if(desc.Type == TIS.Image.ImageType.Bpp16U)
            {
                imageType = ImageType.R16;
            }
            else if( desc.Type == TIS.Image.ImageType.Bpp32)
            {
                imageType = ImageType.RGBA8;
            }
            else if (desc.Type == TIS.Image.ImageType.Bpp64)
            {
                imageType = ImageType.RGBA16;
            }

            int w = _videoDevice.VideoFormatCurrrent.Width;
            int h = _videoDevice.VideoFormatCurrrent.Height;
            
            if (_srcBuffer != null)
            {
                if (_updateSrcBuffer || _srcBuffer.Width != w || _srcBuffer.Height != h || _srcBuffer.Format != imageType)
                {
                    _srcBuffer.Dispose();
                    _srcBuffer = null;
                }
            }

            // The source buffer is also recreated when _updateSrcBuffer is set, even if the size
            // and format are unchanged, because a new pipeline needs buffers from its own device.
            if (_srcBuffer == null || _updateSrcBuffer)
            {
                Console.WriteLine("--CreateSrcBuffer--");
                _srcBuffer = _pipeline.CreateBuffer(w, h, imageType);
                _srcBuffer.SetDebugName("SourceBuffer");
            }
            _updateSrcBuffer = false;
        }
        /// <summary>
        /// Only flags the pool; its buffers are freed and recreated on the next Run.
        /// </summary>
        public void UpdateBuffers()
        {
            lock (this)
            {
                OnPipelineChange();
                _releaseBufferCollection = true;
                OnPipelineChanged();

            }
        }
        /// <summary>
        /// Runs under the caller's lock. The held-back output goes back to the queue through
        /// ReleaseBuffer first, so the loop below disposes it with the rest.
        /// </summary>
        private void ReleaseBufferCollection()
        {
            if (_bufferCollection == null) return;
            if (_prevOutBuffer != null)
            {
                ReleaseBuffer(_prevOutBuffer);
                _prevOutBuffer = null;
            }

            Console.WriteLine("ReleaseBufferCollection: " + _bufferCollection.Count);
            // dispose all buffers in the collection.
            Buffer buffer = null;
            while (_bufferCollection.TryDequeue(out buffer))
                buffer.Dispose();

            // Setting the pool to null makes CreateBufferCollection allocate a fresh pool. Buffers
            // still held by callers are disposed when they come back through ReleaseBuffer.
            _bufferCollection = null;
        }
        /// <summary>
        /// Called from Run under the lock. A new pool holds BUFFER_COUNT RGBA8 render targets sized
        /// from the current video format, and _poolBuffers records them so ReleaseBuffer can
        /// recognise them.
        /// </summary>
        private void CreateBufferCollection()
        {
            // if buffer collection has to be released (after change of pipeline).
            if (_releaseBufferCollection)
            {
                _releaseBufferCollection = false;
                ReleaseBufferCollection();
            }

            if (_bufferCollection == null)
            {
                _bufferCollection = new ConcurrentQueue<Buffer>();
                for(int i = 0; i < BUFFER_COUNT; i++)
                {
                    Buffer dstBuffer = _pipeline.CreateBuffer(_videoDevice.VideoFormatCurrrent.Width, _videoDevice.VideoFormatCurrrent.Height, ImageType.RGBA8, true);
                    dstBuffer.SetDebugName("DestBuffer" + i);
                    _bufferCollection.Enqueue(dstBuffer);
                    Console.WriteLine("_bufferCollection.Enqueue: " + _bufferCollection.Count);
                }
                _poolBuffers = _bufferCollection.ToArray();
            }
        }
    }
}
