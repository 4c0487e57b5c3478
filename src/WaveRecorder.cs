using System;
using NAudio.Wave;

// Microphone capture for the page's recording bridge: the default input device as 16 kHz,
// 16-bit, mono PCM. Each captured buffer goes to the chunk callback; after Stop the done
// callback gets the recorded length in milliseconds, once.
internal sealed class WaveRecorder
{
    private readonly Action<byte[]> _onChunk;
    private readonly Action<int> _onDone;
    private readonly WaveInEvent _wave;
    private long _bytes;

    public WaveRecorder(Action<byte[]> onChunk, Action<int> onDone)
    {
        _onChunk = onChunk;
        _onDone = onDone;
        _wave = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1) };
        _wave.DataAvailable += OnData;
        _wave.RecordingStopped += OnStopped;
    }

    // Throws when no capture device opens; the caller reports that to the page.
    public void Start()
    {
        try { _wave.StartRecording(); }
        catch { _wave.Dispose(); throw; }
    }

    public void Stop()
    {
        _wave.StopRecording();
    }

    private void OnData(object sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        // The device buffer is reused, so the callback gets a copy of just the recorded bytes.
        byte[] pcm = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, pcm, 0, e.BytesRecorded);
        _bytes += pcm.Length;
        _onChunk(pcm);
    }

    private void OnStopped(object sender, StoppedEventArgs e)
    {
        _wave.Dispose();
        // 16000 samples/s x 2 bytes = 32 bytes per millisecond.
        _onDone((int)(_bytes / 32));
    }
}
