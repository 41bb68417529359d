using System.IO;
using System.Runtime.InteropServices;

namespace Lanvetec.App.Services;

/// <summary>
/// 麦克风录音（Windows waveIn）：16 kHz、单声道、16 位 PCM，停止时返回内存里的 WAV 字节，不落盘。
/// 供语音识别（IArchiveService.SpeechToTextAsync）使用。
/// </summary>
public sealed class VoiceRecorder : IDisposable
{
    private const int SampleRate = 16000;
    private const short Channels = 1;
    private const short BitsPerSample = 16;
    private const int BufferCount = 4;
    /// <summary>Each buffer holds 100 ms of audio: 16000 samples/s × 2 bytes × 0.1 s.</summary>
    private const int BufferBytes = SampleRate * 2 / 10;

    /// <summary>
    /// _lock serializes Start, Stop and Dispose. The pump thread never takes it, so Shutdown can
    /// Join the pump while holding it.
    /// </summary>
    private readonly object _lock = new();
    private IntPtr _device;
    private readonly List<(IntPtr Header, IntPtr Data)> _buffers = new();
    private AutoResetEvent? _bufferDone;
    private Thread? _pump;
    private volatile bool _recording;
    /// <summary>
    /// The pump thread writes here under lock(_pcm). Start replaces the stream only while no pump
    /// runs.
    /// </summary>
    private MemoryStream _pcm = new();

    /// <summary>录音出错（没有麦克风、设备被占用等），参数是给用户看的说明。</summary>
    public event Action<string>? Error;

    public bool IsRecording => _recording;

    /// <summary>
    /// Opens the default input device and starts recording. A failure raises Error and leaves
    /// IsRecording false.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_recording) return;
            // A device left open by an interrupted recording is closed before a new one opens.
            Shutdown();
            _pcm = new MemoryStream();
            _bufferDone = new AutoResetEvent(false);
            var format = new WaveFormatEx
            {
                FormatTag = WaveFormatPcm,
                Channels = Channels,
                SamplesPerSec = SampleRate,
                AvgBytesPerSec = SampleRate * Channels * BitsPerSample / 8,
                BlockAlign = Channels * BitsPerSample / 8,
                BitsPerSample = BitsPerSample,
                Size = 0,
            };
            int rc;
            try
            {
                // With CallbackEvent, the driver signals this event as buffers complete, which
                // wakes the pump.
                rc = waveInOpen(out _device, WaveMapper, ref format, _bufferDone.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _device = IntPtr.Zero;
                Fail("本机不支持录音。");
                return;
            }
            // Any nonzero result means no device was opened. _device is reset so Release does not
            // close it.
            if (rc != 0)
            {
                _device = IntPtr.Zero;
                Fail("没有找到可用的麦克风，或麦克风正被其他程序占用。");
                return;
            }

            for (var i = 0; i < BufferCount; i++)
            {
                var data = Marshal.AllocHGlobal(BufferBytes);
                var header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHdr>());
                Marshal.StructureToPtr(new WaveHdr { Data = data, BufferLength = BufferBytes }, header, false);
                // The buffer is listed before preparing, so a failure below still frees it in
                // Release.
                _buffers.Add((header, data));
                if (waveInPrepareHeader(_device, header, Marshal.SizeOf<WaveHdr>()) != 0
                    || waveInAddBuffer(_device, header, Marshal.SizeOf<WaveHdr>()) != 0)
                {
                    Shutdown();
                    Fail("麦克风初始化失败，请重试。");
                    return;
                }
            }
            if (waveInStart(_device) != 0)
            {
                Shutdown();
                Fail("无法开始录音，请检查麦克风。");
                return;
            }
            // This is set only after the device has started, so every earlier failure returns with
            // IsRecording false.
            _recording = true;
            _pump = new Thread(Pump) { IsBackground = true, Name = "VoiceRecorder" };
            _pump.Start();
        }
    }

    /// <summary>
    /// Stops recording and returns the audio as a WAV file in memory, or null when nothing was
    /// recording or nothing was captured.
    /// </summary>
    public byte[]? Stop()
    {
        lock (_lock)
        {
            if (!_recording) return null;
            Shutdown();
            var pcm = _pcm.ToArray();
            return pcm.Length == 0 ? null : ToWav(pcm);
        }
    }

    public void Dispose()
    {
        lock (_lock) Shutdown();
    }

    /// <summary>
    /// Ends the pump, stops the device and collects the audio still in its buffers, then frees
    /// them. Reset hands back every queued buffer marked done, so none is freed while the driver
    /// still owns it.
    /// </summary>
    private void Shutdown()
    {
        _recording = false;
        // Wakes the pump from WaitOne at once, so the Join does not wait up to 200 ms.
        _bufferDone?.Set();
        // Joining from the pump thread itself would never return, so that case is skipped.
        if (_pump != null && _pump != Thread.CurrentThread) _pump.Join();
        _pump = null;
        if (_device != IntPtr.Zero)
        {
            waveInStop(_device);
            waveInReset(_device);
            // Buffers are collected without requeueing, since the device is being torn down.
            CollectDone(requeue: false);
        }
        Release();
    }

    /// <summary>Waits for filled buffers, copies their audio out and queues them again.</summary>
    private void Pump()
    {
        while (_recording)
        {
            // The 200 ms timeout rechecks _recording even when no buffer event arrives.
            _bufferDone?.WaitOne(200);
            if (!_recording) break;
            if (!CollectDone(requeue: true))
            {
                // A failed requeue ends recording. The device stays open until the next Start or
                // Dispose.
                _recording = false;
                // Error is raised on the pump thread, so UI handlers must marshal.
                Fail("录音中断，请重试。");
                break;
            }
        }
    }

    private bool CollectDone(bool requeue)
    {
        foreach (var (header, _) in _buffers)
        {
            var hdr = Marshal.PtrToStructure<WaveHdr>(header);
            // Buffers still owned by the driver lack the done flag and are left alone.
            if ((hdr.Flags & WhdrDone) == 0) continue;
            if (hdr.BytesRecorded > 0)
            {
                var chunk = new byte[hdr.BytesRecorded];
                Marshal.Copy(hdr.Data, chunk, 0, chunk.Length);
                lock (_pcm) _pcm.Write(chunk, 0, chunk.Length);
            }
            if (requeue)
            {
                // Clearing the done flag and the byte count before requeueing hands the header
                // back to the driver.
                hdr.Flags &= ~WhdrDone;
                hdr.BytesRecorded = 0;
                Marshal.StructureToPtr(hdr, header, false);
                if (waveInAddBuffer(_device, header, Marshal.SizeOf<WaveHdr>()) != 0) return false;
            }
        }
        return true;
    }

    /// <summary>Unprepares and frees every buffer and closes the device; safe to call twice.</summary>
    private void Release()
    {
        foreach (var (header, data) in _buffers)
        {
            // Unprepare needs the open device handle, so it runs before waveInClose.
            if (_device != IntPtr.Zero) waveInUnprepareHeader(_device, header, Marshal.SizeOf<WaveHdr>());
            Marshal.FreeHGlobal(header);
            Marshal.FreeHGlobal(data);
        }
        _buffers.Clear();
        if (_device != IntPtr.Zero)
        {
            waveInClose(_device);
            _device = IntPtr.Zero;
        }
        _bufferDone?.Dispose();
        _bufferDone = null;
    }

    private void Fail(string message) => Error?.Invoke(message);

    /// <summary>Wraps 16-bit mono PCM in a 44-byte RIFF/WAVE header.</summary>
    private static byte[] ToWav(byte[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(ms);
        var blockAlign = (short)(Channels * BitsPerSample / 8);
        w.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 36 header bytes plus the data. One
        // second of audio gives 36 + 32000 = 32036.
        w.Write(36 + pcm.Length);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        // The fmt chunk is 16 bytes, plain PCM with no extension field.
        w.Write(16);
        w.Write(WaveFormatPcm);
        w.Write(Channels);
        w.Write(SampleRate);
        // Byte rate: 16000 × 2 = 32000.
        w.Write(SampleRate * blockAlign);
        w.Write(blockAlign);
        w.Write(BitsPerSample);
        w.Write("data"u8);
        w.Write(pcm.Length);
        w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    // ── winmm waveIn ──
    private const short WaveFormatPcm = 1;
    /// <summary>
    /// Device id -1 lets the system choose the default input device.
    /// </summary>
    private const int WaveMapper = -1;
    private const int CallbackEvent = 0x00050000;
    private const int WhdrDone = 0x00000001;

    /// <summary>
    /// Pack = 2 gives 18 bytes with no tail padding: 2+2+4+4+2+2+2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public short FormatTag;
        public short Channels;
        public int SamplesPerSec;
        public int AvgBytesPerSec;
        public short BlockAlign;
        public short BitsPerSample;
        public short Size;
    }

    /// <summary>
    /// The IntPtr fields make the size differ between 32- and 64-bit processes, hence
    /// Marshal.SizeOf at every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public IntPtr Data;
        public int BufferLength;
        public int BytesRecorded;
        public IntPtr User;
        public int Flags;
        public int Loops;
        public IntPtr Next;
        public IntPtr Reserved;
    }

    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out IntPtr phwi, int uDeviceID, ref WaveFormatEx pwfx, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);

    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(IntPtr hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInStop(IntPtr hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(IntPtr hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(IntPtr hwi);
}
