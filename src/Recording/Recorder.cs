using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BrideFen.Models;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BrideFen.Recording;

/// <summary>
/// Records options.Region of one monitor into an MP4: DXGI Desktop Duplication for the picture,
/// WASAPI for system sound and microphone, and a Media Foundation sink writer for H.264 + AAC.
/// Capture, encoding and clean-up all run on one recorder thread (MTA, so the COM objects it
/// creates never depend on the UI thread, which the self-test blocks while recording).
/// </summary>
internal sealed class Recorder : IDisposable
{
    private const int AudioSampleRate = 48000;
    private const int AudioChannels = 2;
    /// <summary>
    /// Audio is written this far behind the recording clock, so that the capture packets for that
    /// span have arrived (NAudio delivers them about every 50 ms).
    /// </summary>
    private static readonly long AudioLatencyTicks = TimeSpan.FromMilliseconds(200).Ticks;

    // Media Foundation identifiers that NAudio does not define.
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MFTranscodeContainerType_MPEG4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");
    private const int MFVideoInterlace_Progressive = 2;

    // DXGI_OUTDUPL_POINTER_SHAPE_TYPE values.
    private const uint PointerMonochrome = 1;
    private const uint PointerMaskedColor = 4;

    private readonly RecordingOptions _options;
    private readonly object _sync = new();
    private RecorderState _state = RecorderState.Idle;
    private TimeSpan _recordedBefore;
    /// <summary>
    /// Stopwatch timestamp of the last start or resume; 0 while the clock stands still.
    /// </summary>
    private long _runningSince;
    private Thread? _thread;
    private volatile bool _stopRequested;
    private Exception? _failure;

    // Owned by the recorder thread.
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _staging;
    private int _regionLeft;
    private int _regionTop;
    private byte[] _pointerShape = [];
    private OutduplPointerShapeInfo _pointerInfo;
    private Int2 _pointerPosition;
    private bool _pointerVisible;
    private IMFSinkWriter? _writer;
    private bool _writing;
    private int _videoStream;
    private int _audioStream;
    private readonly List<AudioSource> _audioSources = [];
    private IWaveProvider? _audioMix;
    private byte[] _audioBuffer = [];
    /// <summary>
    /// Audio frames (at 48 kHz) written so far; the capture threads read it to place their packets.
    /// </summary>
    private long _audioFramesWritten;

    private delegate void FillBuffer(Span<byte> target);

    public Recorder(RecordingOptions options)
    {
        _options = options;
    }

    public event Action<RecorderState>? StateChanged;
    public event Action<Exception>? Failed;

    public string OutputPath => _options.OutputPath;
    public string? Warning { get; private set; }
    public bool AudioEnabled { get; private set; }

    public RecorderState State
    {
        get { lock (_sync) return _state; }
    }

    /// <summary>
    /// Time recorded so far; paused time is left out.
    /// </summary>
    public TimeSpan Elapsed
    {
        get
        {
            lock (_sync)
            {
                return _runningSince == 0 ? _recordedBefore : _recordedBefore + Stopwatch.GetElapsedTime(_runningSince);
            }
        }
    }

    /// <summary>
    /// Sets up capture and encoder on the recorder thread and returns once it records; throws what
    /// the set-up threw.
    /// </summary>
    public void Start()
    {
        if (_thread is not null) throw new InvalidOperationException("录制已经开始。");
        var started = new TaskCompletionSource();
        _thread = new Thread(() => Run(started)) { IsBackground = true, Name = "BrideFen recorder" };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        started.Task.GetAwaiter().GetResult();
    }

    public void Pause() => SetPaused(true);

    public void Resume() => SetPaused(false);

    /// <summary>
    /// Ends the recording, waits until the file is finalized and returns its path. On an idle
    /// recorder it does nothing; a second caller while stopping waits for the same file.
    /// </summary>
    public string Stop()
    {
        bool stopping;
        lock (_sync)
        {
            if (_state == RecorderState.Idle) return OutputPath;
            stopping = _state != RecorderState.Stopping;
            StopClock();
            _state = RecorderState.Stopping;
            _stopRequested = true;
        }
        if (stopping) StateChanged?.Invoke(RecorderState.Stopping);
        if (_thread != Thread.CurrentThread) _thread?.Join();
        if (_failure is not null) ExceptionDispatchInfo.Capture(_failure).Throw();
        return OutputPath;
    }

    /// <summary>
    /// Safe to call again: Stop does nothing on an idle recorder.
    /// </summary>
    public void Dispose()
    {
        // Dispose must not throw; a failure while finalizing here has nobody left to tell.
        try { Stop(); } catch { }
    }

    private void SetPaused(bool paused)
    {
        var state = paused ? RecorderState.Paused : RecorderState.Recording;
        lock (_sync)
        {
            if (_state != (paused ? RecorderState.Recording : RecorderState.Paused)) return;
            if (paused) StopClock();
            else _runningSince = Stopwatch.GetTimestamp();
            _state = state;
        }
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Call inside _sync.
    /// </summary>
    private void StopClock()
    {
        if (_runningSince == 0) return;
        _recordedBefore += Stopwatch.GetElapsedTime(_runningSince);
        _runningSince = 0;
    }

    private void Run(TaskCompletionSource started)
    {
        Exception? failure = null;
        bool mediaFoundation = false, recording = false;
        try
        {
            // Fails on Windows editions without the Media Feature Pack.
            MediaFoundationInterop.MFStartup(MediaFoundationInterop.MF_VERSION, 0);
            mediaFoundation = true;
            OpenScreen();
            OpenAudio();
            OpenWriter();
            lock (_sync)
            {
                _state = RecorderState.Recording;
                _runningSince = Stopwatch.GetTimestamp();
            }
            recording = true;
            started.SetResult();
            StateChanged?.Invoke(RecorderState.Recording);
            Record();
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // Release finalizes the file, so a recording that failed midway still leaves a playable part.
        try { Release(); }
        catch (Exception ex) { failure ??= ex; }
        if (mediaFoundation) MediaFoundationInterop.MFShutdown();

        if (!recording)
        {
            started.SetException(failure!);
            return;
        }
        bool stopRequested;
        lock (_sync)
        {
            StopClock();
            _state = RecorderState.Idle;
            _failure = failure;
            stopRequested = _stopRequested;
        }
        StateChanged?.Invoke(RecorderState.Idle);
        // A failure during Stop is thrown by Stop itself.
        if (failure is not null && !stopRequested) Failed?.Invoke(failure);
    }

    /// <summary>
    /// Writes frames at a steady options.Fps: each frame is the newest desktop image, repeated
    /// while the screen does not change, and audio follows the same clock.
    /// </summary>
    private void Record()
    {
        int fps = _options.Fps;
        long frame = 0;
        // The first acquire after duplicating returns the whole desktop, so frame 0 is not blank.
        AcquireFrame(500);
        while (!_stopRequested)
        {
            var paused = State == RecorderState.Paused;
            long due = frame * TimeSpan.TicksPerSecond / fps;
            long wait = paused ? 50 : (due - Elapsed.Ticks) / TimeSpan.TicksPerMillisecond;
            AcquireFrame((int)Math.Clamp(wait, 0, 50));
            if (paused) continue;

            long now = Elapsed.Ticks;
            if (now >= due)
            {
                // Slots the encoder fell behind on are skipped rather than written late.
                frame = Math.Max(frame, now * fps / TimeSpan.TicksPerSecond);
                WriteVideoFrame(frame * TimeSpan.TicksPerSecond / fps, TimeSpan.TicksPerSecond / fps);
                frame++;
            }
            WriteAudio(now - AudioLatencyTicks);
        }
        WriteAudio(Elapsed.Ticks);
    }

    private void OpenScreen()
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        IDXGIAdapter1? adapter = null;
        IDXGIOutput? output = null;
        for (uint a = 0; output is null && factory.EnumAdapters1(a, out var candidate).Success; a++)
        {
            for (uint o = 0; output is null && candidate.EnumOutputs(o, out var current).Success; o++)
            {
                if (current.Description.Monitor == _options.Monitor.Handle) output = current;
                else current.Dispose();
            }
            if (output is null) candidate.Dispose();
            else adapter = candidate;
        }
        if (adapter is null || output is null) throw new InvalidOperationException("找不到所选显示器的屏幕输出，请重新选择显示器。");

        using (adapter)
        using (output)
        {
            // The device must live on the adapter that drives the output, or duplication fails.
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0], out _device, out _context).CheckError();
            using var output1 = output.QueryInterface<IDXGIOutput1>();
            _duplication = output1.DuplicateOutput(_device);
            var desktop = output.Description.DesktopCoordinates;
            _regionLeft = _options.Region.X - desktop.Left;
            _regionTop = _options.Region.Y - desktop.Top;
        }
        _staging = _device!.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm,
            (uint)_options.Region.Width, (uint)_options.Region.Height, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
    }

    /// <summary>
    /// Waits up to timeout for a desktop change and keeps the region of the newest image in the
    /// staging texture, with the pointer's position and shape.
    /// </summary>
    private unsafe void AcquireFrame(int timeout)
    {
        var result = _duplication!.AcquireNextFrame((uint)timeout, out var info, out var resource);
        if (result == Vortice.DXGI.ResultCode.WaitTimeout) return;
        // AccessLost (display mode change, secure desktop) ends the recording as a failure.
        result.CheckError();
        try
        {
            if (info.LastPresentTime != 0)
            {
                using var texture = resource.QueryInterface<ID3D11Texture2D>();
                _context!.CopySubresourceRegion(_staging!, 0, 0, 0, 0, texture, 0,
                    new Box(_regionLeft, _regionTop, 0, _regionLeft + _options.Region.Width, _regionTop + _options.Region.Height, 1));
            }
            if (info.LastMouseUpdateTime != 0)
            {
                // Position is where the shape's top-left goes: the hotspot is already taken off.
                _pointerVisible = info.PointerPosition.Visible;
                _pointerPosition = info.PointerPosition.Position;
            }
            if (info.PointerShapeBufferSize > 0)
            {
                if (_pointerShape.Length < info.PointerShapeBufferSize) _pointerShape = new byte[info.PointerShapeBufferSize];
                fixed (byte* shape = _pointerShape)
                {
                    _duplication.GetFramePointerShape((uint)_pointerShape.Length, (IntPtr)shape, out _, out _pointerInfo).CheckError();
                }
            }
        }
        finally
        {
            resource.Dispose();
            _duplication.ReleaseFrame();
        }
    }

    private void WriteVideoFrame(long time, long duration)
    {
        int width = _options.Region.Width, height = _options.Region.Height, rowBytes = width * 4;
        var mapped = _context!.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            WriteSample(_videoStream, rowBytes * height, time, duration, target =>
            {
                var source = mapped.AsSpan((int)mapped.RowPitch * height);
                for (int y = 0; y < height; y++)
                {
                    source.Slice(y * (int)mapped.RowPitch, rowBytes).CopyTo(target.Slice(y * rowBytes));
                }
                if (_options.IncludeCursor && _pointerVisible && _pointerShape.Length > 0) DrawPointer(target);
            });
        }
        finally
        {
            _context.Unmap(_staging!, 0);
        }
    }

    /// <summary>
    /// Draws the pointer into a top-down BGRA frame of the region, clipped to its edges.
    /// </summary>
    private void DrawPointer(Span<byte> frame)
    {
        var monochrome = _pointerInfo.Type == PointerMonochrome;
        // A monochrome shape holds an AND mask above an XOR mask, one bit a pixel.
        int width = (int)_pointerInfo.Width, pitch = (int)_pointerInfo.Pitch;
        int height = monochrome ? (int)_pointerInfo.Height / 2 : (int)_pointerInfo.Height;
        int left = _pointerPosition.X - _regionLeft, top = _pointerPosition.Y - _regionTop;
        int frameWidth = _options.Region.Width, frameHeight = _options.Region.Height;
        for (int row = Math.Max(0, -top); row < height && top + row < frameHeight; row++)
        {
            for (int col = Math.Max(0, -left); col < width && left + col < frameWidth; col++)
            {
                int target = ((top + row) * frameWidth + left + col) * 4;
                if (monochrome)
                {
                    int bit = 0x80 >> (col % 8);
                    var keep = (_pointerShape[row * pitch + col / 8] & bit) != 0;
                    var invert = (_pointerShape[(row + height) * pitch + col / 8] & bit) != 0;
                    for (int c = 0; c < 3; c++) frame[target + c] = (byte)((keep ? frame[target + c] : 0) ^ (invert ? 0xFF : 0));
                    continue;
                }
                int source = row * pitch + col * 4;
                int alpha = _pointerShape[source + 3];
                for (int c = 0; c < 3; c++)
                {
                    int pixel = _pointerShape[source + c], screen = frame[target + c];
                    // Masked colour: alpha 0 replaces the screen pixel and 0xFF XORs it; colour: alpha blend.
                    frame[target + c] = (byte)(_pointerInfo.Type == PointerMaskedColor
                        ? (alpha == 0 ? pixel : screen ^ pixel)
                        : (pixel * alpha + screen * (255 - alpha)) / 255);
                }
            }
        }
    }

    /// <summary>
    /// Opens the chosen sources; one that fails is left out and named in Warning.
    /// </summary>
    private void OpenAudio()
    {
        var warnings = new List<string>();
        if (_options.SystemAudio) OpenAudioSource("系统声音", () => new WasapiLoopbackCapture(), warnings);
        if (_options.Microphone)
        {
            OpenAudioSource("麦克风", () =>
            {
                if (_options.MicrophoneDeviceId is not { } id) return new WasapiCapture();
                using var enumerator = new MMDeviceEnumerator();
                return new WasapiCapture(enumerator.GetDevice(id));
            }, warnings);
        }
        Warning = warnings.Count == 0 ? null : string.Join(" ", warnings);
        if (_audioSources.Count == 0) return;

        var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(AudioSampleRate, AudioChannels)) { ReadFully = true };
        foreach (var source in _audioSources) mixer.AddMixerInput(source.Output);
        _audioMix = new SampleToWaveProvider16(mixer);
    }

    private void OpenAudioSource(string name, Func<WasapiCapture> create, List<string> warnings)
    {
        WasapiCapture? capture = null;
        try
        {
            capture = create();
            _audioSources.Add(new AudioSource(this, capture));
        }
        catch (Exception ex)
        {
            capture?.Dispose();
            warnings.Add($"无法录制{name}（{ex.Message}），已跳过。");
        }
    }

    private void OpenWriter()
    {
        var attributes = MediaFoundationApi.CreateAttributes(1);
        try
        {
            // Set explicitly, so an output path without the .mp4 extension is still an MP4.
            attributes.SetGUID(MediaFoundationAttributes.MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType_MPEG4);
            MediaFoundationInterop.MFCreateSinkWriterFromURL(_options.OutputPath, null, attributes, out var writer);
            _writer = writer;
        }
        finally
        {
            Marshal.ReleaseComObject(attributes);
        }

        int width = _options.Region.Width, height = _options.Region.Height;
        var h264 = CreateVideoType(MFVideoFormat_H264, width, height);
        var rgb = CreateVideoType(MFVideoFormat_RGB32, width, height);
        try
        {
            h264.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, RecordingOptions.CalculateBitrate(width, height, _options.Fps, _options.Quality));
            // A positive stride marks the frames as top-down, as Desktop Duplication delivers them.
            rgb.SetUINT32(MF_MT_DEFAULT_STRIDE, width * 4);
            _writer.AddStream(h264, out _videoStream);
            _writer.SetInputMediaType(_videoStream, rgb, null);
        }
        finally
        {
            Marshal.ReleaseComObject(h264);
            Marshal.ReleaseComObject(rgb);
        }

        if (_audioSources.Count > 0)
        {
            var aac = MediaFoundationApi.CreateMediaType();
            var pcm = MediaFoundationApi.CreateMediaTypeFromWaveFormat(new WaveFormat(AudioSampleRate, 16, AudioChannels));
            try
            {
                aac.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Audio);
                aac.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, AudioSubtypes.MFAudioFormat_AAC);
                aac.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
                aac.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_SAMPLES_PER_SECOND, AudioSampleRate);
                aac.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_NUM_CHANNELS, AudioChannels);
                // 24000 bytes a second (192 kbps) is the highest rate the AAC encoder accepts.
                aac.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 24000);
                _writer.AddStream(aac, out _audioStream);
                _writer.SetInputMediaType(_audioStream, pcm, null);
            }
            finally
            {
                Marshal.ReleaseComObject(aac);
                Marshal.ReleaseComObject(pcm);
            }
        }

        _writer.BeginWriting();
        _writing = true;
        AudioEnabled = _audioSources.Count > 0;
    }

    private IMFMediaType CreateVideoType(Guid subtype, int width, int height)
    {
        var type = MediaFoundationApi.CreateMediaType();
        type.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        type.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, subtype);
        type.SetUINT32(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
        // Sizes and ratios pack two 32-bit numbers into one 64-bit value, the first in the high half.
        type.SetUINT64(MF_MT_FRAME_SIZE, ((long)width << 32) | (uint)height);
        type.SetUINT64(MF_MT_FRAME_RATE, ((long)_options.Fps << 32) | 1);
        type.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1);
        return type;
    }

    /// <summary>
    /// Mixes the sources up to untilTicks on the recording timeline and writes them as one block;
    /// blocks under 10 ms wait for the next call.
    /// </summary>
    private void WriteAudio(long untilTicks)
    {
        if (_audioMix is null) return;
        long count = untilTicks * AudioSampleRate / TimeSpan.TicksPerSecond - _audioFramesWritten;
        if (count < AudioSampleRate / 100) return;
        int bytes = (int)count * AudioChannels * 2;
        if (_audioBuffer.Length < bytes) _audioBuffer = new byte[bytes];
        _audioMix.Read(_audioBuffer, 0, bytes);
        WriteSample(_audioStream, bytes, _audioFramesWritten * TimeSpan.TicksPerSecond / AudioSampleRate,
            count * TimeSpan.TicksPerSecond / AudioSampleRate, target => _audioBuffer.AsSpan(0, bytes).CopyTo(target));
        Interlocked.Add(ref _audioFramesWritten, count);
    }

    /// <summary>
    /// Times are in 100 ns units, as both TimeSpan and Media Foundation count them.
    /// </summary>
    private unsafe void WriteSample(int stream, int length, long time, long duration, FillBuffer fill)
    {
        var buffer = MediaFoundationApi.CreateMemoryBuffer(length);
        var sample = MediaFoundationApi.CreateSample();
        try
        {
            buffer.Lock(out var data, out _, out _);
            try
            {
                fill(new Span<byte>((void*)data, length));
            }
            finally
            {
                buffer.Unlock();
            }
            buffer.SetCurrentLength(length);
            sample.AddBuffer(buffer);
            sample.SetSampleTime(time);
            sample.SetSampleDuration(duration);
            _writer!.WriteSample(stream, sample);
        }
        finally
        {
            // Released at once: a frame's buffer is megabytes of native memory the GC cannot see.
            Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buffer);
        }
    }

    /// <summary>
    /// Stops the audio, finalizes the file and frees every capture and encoder object.
    /// </summary>
    private void Release()
    {
        try
        {
            foreach (var source in _audioSources) source.Dispose();
            _audioSources.Clear();
            if (_writing) _writer!.DoFinalize();
        }
        finally
        {
            if (_writer is not null) Marshal.ReleaseComObject(_writer);
            _writer = null;
            _writing = false;
            _staging?.Dispose();
            _duplication?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
        }
    }

    /// <summary>
    /// One WASAPI capture, converted to 48 kHz stereo float. Each packet is placed where it belongs
    /// on the recording timeline: a gap (loopback sends nothing while the speakers are silent) is
    /// filled with silence, and audio that runs ahead of the clock is dropped.
    /// </summary>
    private sealed class AudioSource : IDisposable
    {
        private readonly Recorder _owner;
        private readonly WasapiCapture _capture;
        private readonly BufferedWaveProvider _buffer;

        public AudioSource(Recorder owner, WasapiCapture capture)
        {
            _owner = owner;
            _capture = capture;
            _buffer = new BufferedWaveProvider(capture.WaveFormat.AsStandardWaveFormat()) { DiscardOnBufferOverflow = true };
            var output = _buffer.ToSampleProvider();
            if (output.WaveFormat.Channels != AudioChannels) output = new MultiplexingSampleProvider([output], AudioChannels);
            if (output.WaveFormat.SampleRate != AudioSampleRate) output = new WdlResamplingSampleProvider(output, AudioSampleRate);
            Output = output;
            capture.DataAvailable += OnDataAvailable;
            capture.StartRecording();
        }

        public ISampleProvider Output { get; }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Nothing is recorded while paused or before recording begins.
            if (_owner.State != RecorderState.Recording) return;
            var format = _buffer.WaveFormat;
            long packet = e.BytesRecorded / format.BlockAlign;
            long start = _owner.Elapsed.Ticks * format.SampleRate / TimeSpan.TicksPerSecond - packet;
            long end = Interlocked.Read(ref _owner._audioFramesWritten) * format.SampleRate / AudioSampleRate
                + _buffer.BufferedBytes / format.BlockAlign;
            long drift = start - end, tolerance = format.SampleRate / 10;
            int skip = 0;
            if (drift > tolerance) _buffer.AddSamples(new byte[drift * format.BlockAlign], 0, (int)drift * format.BlockAlign);
            else if (drift < -tolerance) skip = (int)Math.Min(-drift, packet) * format.BlockAlign;
            _buffer.AddSamples(e.Buffer, skip, e.BytesRecorded - skip);
        }

        public void Dispose()
        {
            _capture.DataAvailable -= OnDataAvailable;
            _capture.Dispose();
        }
    }
}
