// Plain stand-in for Microsoft.CognitiveServices.Speech: speech recognition is a service no served
// package does, so a recognized segment here is one stretch of sound in the audio given, its text
// telling where the stretch lies ("[sound 1.20-2.85s]"), with its duration from the audio.
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum OutputFormat { Simple, Detailed }
    public enum ResultReason { NoMatch, Canceled, RecognizingSpeech, RecognizedSpeech }
    public enum CancellationReason { Error, EndOfStream }
    public enum CancellationErrorCode { NoError, BadRequest }

    public class SpeechConfig
    {
        /// <summary>
        /// The recognizer here reads neither the language nor the output format, so Detailed adds
        /// nothing and the text does not depend on the language, unlike the SDK.
        /// </summary>
        public string SpeechRecognitionLanguage { get; set; }
        public OutputFormat OutputFormat { get; set; }

        /// <summary>
        /// Key and region are ignored and nothing connects to a service; the SDK's config directs
        /// recognition to the Azure Speech service in that region.
        /// </summary>
        public static SpeechConfig FromSubscription(string subscriptionKey, string region) =>
            new SpeechConfig();
    }

    public class SpeechRecognitionResult
    {
        public ResultReason Reason { get; internal set; }
        public string Text { get; internal set; } = "";
        public TimeSpan Duration { get; internal set; }
    }

    public class SessionEventArgs : EventArgs { }

    public class SpeechRecognitionEventArgs : SessionEventArgs
    {
        public SpeechRecognitionResult Result { get; internal set; }
    }

    public class SpeechRecognitionCanceledEventArgs : SpeechRecognitionEventArgs
    {
        public CancellationReason Reason { get; internal set; }
        public CancellationErrorCode ErrorCode { get; internal set; }
        public string ErrorDetails { get; internal set; }
    }

    public class SpeechRecognizer : IDisposable
    {
        readonly AudioConfig audio;
        CancellationTokenSource cts;
        Task session;

        public event EventHandler<SpeechRecognitionEventArgs> Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;
        public event EventHandler<SessionEventArgs> SessionStopped;

        public SpeechRecognizer(SpeechConfig config, AudioConfig audioConfig)
        {
            audio = audioConfig;
        }

        /// <summary>Runs the session in the background: the WAV's stretches of sound, or the
        /// microphone's silence (no device here), one NoMatch per second until stopped.</summary>
        public Task StartContinuousRecognitionAsync()
        {
            cts = new CancellationTokenSource();
            var token = cts.Token;
            session = Task.Run(async () =>
            {
                if (audio.WavFile != null)
                {
                    RecognizeFile(token);
                }
                else
                {
                    while (!token.IsCancellationRequested)
                    {
                        try { await Task.Delay(1000, token); } catch (OperationCanceledException) { break; }
                        Raise(Recognized, new SpeechRecognitionEventArgs { Result = new SpeechRecognitionResult { Reason = ResultReason.NoMatch, Duration = TimeSpan.FromSeconds(1) } });
                    }
                }
                Raise(SessionStopped, new SessionEventArgs());
            });
            return Task.CompletedTask;
        }

        public async Task StopContinuousRecognitionAsync()
        {
            cts?.Cancel();
            if (session != null) await session;
        }

        void RecognizeFile(CancellationToken token)
        {
            short[] samples;
            int rate;
            try
            {
                samples = Wav.Read(audio.WavFile, out rate);
            }
            catch (Exception e)
            {
                Raise(Canceled, new SpeechRecognitionCanceledEventArgs { Reason = CancellationReason.Error, ErrorCode = CancellationErrorCode.BadRequest, ErrorDetails = e.Message });
                return;
            }
            foreach (var (start, end) in Wav.SoundStretches(samples, rate))
            {
                if (token.IsCancellationRequested) return;
                var duration = TimeSpan.FromSeconds(end - start);
                var text = FormattableString.Invariant($"[sound {start:0.00}-{end:0.00}s]");
                // One Recognizing per stretch, with the same full text as the Recognized that
                // follows; the service instead sends a run of growing partial hypotheses before
                // the final result.
                Raise(Recognizing, new SpeechRecognitionEventArgs { Result = new SpeechRecognitionResult { Reason = ResultReason.RecognizingSpeech, Text = text, Duration = duration } });
                Raise(Recognized, new SpeechRecognitionEventArgs { Result = new SpeechRecognitionResult { Reason = ResultReason.RecognizedSpeech, Text = text, Duration = duration } });
            }
            Raise(Canceled, new SpeechRecognitionCanceledEventArgs { Reason = CancellationReason.EndOfStream });
        }

        // A handler that throws does not end the session: SessionStopped still follows.
        void Raise<T>(EventHandler<T> handler, T e)
        {
            try { handler?.Invoke(this, e); } catch { }
        }

        public void Dispose() => cts?.Dispose();
    }

    static class Wav
    {
        /// <summary>Reads a 16-bit PCM WAV, keeping the first channel.</summary>
        public static short[] Read(string path, out int rate)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file: " + path);
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAV file: " + path);
            int channels = 0, bits = 0;
            rate = 0;
            while (true)
            {
                var id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    var fmt = r.ReadBytes(size);
                    channels = BitConverter.ToInt16(fmt, 2);
                    rate = BitConverter.ToInt32(fmt, 4);
                    bits = BitConverter.ToInt16(fmt, 14);
                }
                else if (id == "data")
                {
                    if (bits != 16) throw new InvalidDataException("Only 16-bit PCM WAV is read.");
                    // ffmpeg writing to a pipe leaves the size unset; the data then runs to the end.
                    long left = r.BaseStream.Length - r.BaseStream.Position;
                    var data = r.ReadBytes(size <= 0 || size > left ? (int)left : size);
                    var samples = new short[data.Length / 2 / channels];
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2 * channels);
                    return samples;
                }
                else
                {
                    r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                }
            }
        }

        /// <summary>Start and end seconds of each stretch of sound: 10 ms frames louder than
        /// -40 dBFS, joined across pauses shorter than 0.3 s.</summary>
        public static List<(double start, double end)> SoundStretches(short[] samples, int rate)
        {
            var res = new List<(double, double)>();
            int frame = Math.Max(1, rate / 100), gap = 30, lastLoud = -1000, first = -1;
            int frames = samples.Length / frame;
            for (int f = 0; f < frames; f++)
            {
                double sum = 0;
                for (int i = f * frame; i < (f + 1) * frame; i++) sum += (double)samples[i] * samples[i];
                if (Math.Sqrt(sum / frame) < 328) continue;
                if (first >= 0 && f - lastLoud > gap)
                {
                    res.Add((first / 100.0, (lastLoud + 1) / 100.0));
                    first = -1;
                }
                if (first < 0) first = f;
                lastLoud = f;
            }
            if (first >= 0) res.Add((first / 100.0, (lastLoud + 1) / 100.0));
            return res;
        }
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioConfig
    {
        internal string WavFile { get; private set; }

        public static AudioConfig FromWavFileInput(string fileName) => new AudioConfig { WavFile = fileName };

        public static AudioConfig FromMicrophoneInput(string deviceName) => new AudioConfig();
    }
}
