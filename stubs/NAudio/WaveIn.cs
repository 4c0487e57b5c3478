// Stand-in for the NAudio capture device, compiled into the shell on builds other than Windows,
// where there is no winmm.dll and no microphone. The device always opens and records silence:
// from StartRecording a background thread raises DataAvailable about every 100 ms with 100 ms of
// zero samples in the given format, until StopRecording; then RecordingStopped is raised once.
using System;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveFormat
    {
        internal readonly int BytesPerSecond;

        public WaveFormat(int rate, int bits, int channels)
        {
            BytesPerSecond = rate * bits / 8 * channels;
        }
    }

    public class WaveInEventArgs : EventArgs
    {
        internal WaveInEventArgs(byte[] buffer, int bytes) { Buffer = buffer; BytesRecorded = bytes; }
        public byte[] Buffer { get; private set; }
        public int BytesRecorded { get; private set; }
    }

    public class StoppedEventArgs : EventArgs
    {
    }

    public class WaveInEvent : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);

        public WaveFormat WaveFormat { get; set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            var thread = new Thread(Record) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording()
        {
            _stop.Set();
        }

        private void Record()
        {
            byte[] silence = new byte[WaveFormat.BytesPerSecond / 10];
            while (!_stop.WaitOne(100))
            {
                var h = DataAvailable;
                if (h != null) h(this, new WaveInEventArgs(silence, silence.Length));
            }
            var stopped = RecordingStopped;
            if (stopped != null) stopped(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            _stop.Set();
        }
    }
}
