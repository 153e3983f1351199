// Device stand-in for NAudio.WinMM's WaveInEvent (the winmm microphone), compiled in only where
// NAudio.WinMM is not referenced, that is off Windows. It records no sound: from StartRecording to
// StopRecording it hands out a generated 440 Hz tone, BufferMilliseconds at a time, in the
// requested 16-bit PCM format, so RecordWindow can record, stop and upload as it would on Windows.
using System;
using System.Buffers.Binary;
using System.Threading;

namespace NAudio.Wave;

public class WaveInEvent : IWaveIn
{
    private readonly object _lock = new();
    private Timer? _timer;
    private long _samplesWritten;

    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);

    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        lock (_lock)
        {
            if (_timer != null) throw new InvalidOperationException("Already recording");
            _timer = new Timer(_ => RaiseBuffer(), null, BufferMilliseconds, BufferMilliseconds);
        }
    }

    /// <summary>
    /// No buffer is raised once this returns.
    /// </summary>
    public void StopRecording()
    {
        lock (_lock)
        {
            if (_timer == null) return;
            _timer.Dispose();
            _timer = null;
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    private void RaiseBuffer()
    {
        lock (_lock)
        {
            if (_timer == null) return;
            var frames = WaveFormat.SampleRate * BufferMilliseconds / 1000;
            var buffer = new byte[frames * WaveFormat.BlockAlign];
            for (var i = 0; i < frames; i++, _samplesWritten++)
            {
                var value = (short)(short.MaxValue / 4 * Math.Sin(2 * Math.PI * 440 * _samplesWritten / WaveFormat.SampleRate));
                for (var c = 0; c < WaveFormat.Channels; c++)
                    BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(i * WaveFormat.BlockAlign + c * 2), value);
            }
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }
    }

    public void Dispose() => StopRecording();
}
