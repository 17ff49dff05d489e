using System;
using NAudio.Wave;

namespace POPCORN
{
    /// <summary>
    /// Records 16 kHz 16-bit mono PCM (LINEAR16, what the Google streaming config expects) from a
    /// WaveIn device.
    /// </summary>
    public class RecordModel : IAudioRecorder
    {
        public event EventHandler<RecordDataAvailabledEventArgs> RecordDataAvailabled;

        private WaveInEvent waveIn;

        public void Start(int device)
        {
            var recorder = new WaveInEvent
            {
                DeviceNumber = device,
                WaveFormat = new WaveFormat(16000, 16, 1),
            };
            recorder.DataAvailable += (s, e) => RecordDataAvailabled?.Invoke(this, new RecordDataAvailabledEventArgs(e.Buffer, e.BytesRecorded));
            // The device is let go once the recording has really ended.
            recorder.RecordingStopped += (s, e) => recorder.Dispose();
            waveIn = recorder;
            recorder.StartRecording();
        }

        public void Stop()
        {
            waveIn?.StopRecording();
        }
    }
}
