using System;

namespace POPCORN
{
    /// <summary>
    /// Records from an input device and hands each recorded buffer on through RecordDataAvailabled.
    /// </summary>
    public interface IAudioRecorder
    {
        event EventHandler<RecordDataAvailabledEventArgs> RecordDataAvailabled;

        /// <param name="device">WaveIn device index, as listed by RealtimeSTTDialog for Google.</param>
        void Start(int device);

        void Stop();
    }
}
