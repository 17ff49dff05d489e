// Plain stand-in for Google.Cloud.Speech.V1: speech recognition is a service no served package
// does, so the streaming call answers from the audio written to it: one result per stretch of
// sound, its transcript telling where the stretch lies ("[sound 1.20-2.85s]"). Every response
// holds the results of the call so far; the stretch still sounding is interim.
using Google.Protobuf;
using Google.Protobuf.Collections;
using Grpc.Core;

namespace Google.Cloud.Speech.V1
{
    public static partial class Speech
    {
        public class SpeechClient
        {
            // Nothing is sent over the channel: the call is answered here.
            public SpeechClient(ChannelBase channel) { }

            public AsyncDuplexStreamingCall<StreamingRecognizeRequest, StreamingRecognizeResponse> StreamingRecognize()
            {
                var call = new StreamingCall();
                // Response headers and trailers are always empty and the status always OK, as
                // nothing comes from a server; on the service they reflect the call and its
                // errors.
                return new AsyncDuplexStreamingCall<StreamingRecognizeRequest, StreamingRecognizeResponse>(
                    call, call, Task.FromResult(new Metadata()), () => Status.DefaultSuccess, () => new Metadata(), call.End);
            }
        }
    }

    public class RecognitionConfig
    {
        public int SampleRateHertz { get; set; }
        /// <summary>
        /// Encoding and LanguageCode are ignored: audio is always read as 16-bit little-endian PCM
        /// at SampleRateHertz, where the service decodes by Encoding and transcribes in that
        /// language.
        /// </summary>
        public Types.AudioEncoding Encoding { get; set; }
        public string LanguageCode { get; set; } = "";

        public static partial class Types
        {
            public enum AudioEncoding { EncodingUnspecified, Linear16 }
        }
    }

    public class StreamingRecognitionConfig
    {
        public RecognitionConfig Config { get; set; }
        public bool InterimResults { get; set; }
        /// <summary>
        /// Never read here, so the stream keeps going after a pause, where the service ends
        /// recognition once one utterance is over.
        /// </summary>
        public bool SingleUtterance { get; set; }
    }

    public class StreamingRecognizeRequest
    {
        public StreamingRecognitionConfig StreamingConfig { get; set; }
        public ByteString AudioContent { get; set; } = ByteString.Empty;
    }

    public class StreamingRecognizeResponse
    {
        public RepeatedField<StreamingRecognitionResult> Results { get; } = new RepeatedField<StreamingRecognitionResult>();
    }

    /// <summary>
    /// Carries no IsFinal or Stability, and each response repeats every stretch so far; the service
    /// marks results final or interim and sends a settled result as final only once.
    /// </summary>
    public class StreamingRecognitionResult
    {
        public RepeatedField<SpeechRecognitionAlternative> Alternatives { get; } = new RepeatedField<SpeechRecognitionAlternative>();
    }

    public class SpeechRecognitionAlternative
    {
        public string Transcript { get; set; } = "";
    }

    /// <summary>Both ends of one streaming call. LINEAR16 audio is cut into 10 ms frames; a frame
    /// louder than -40 dBFS is sound, and sound resumed within 0.3 s joins the same stretch.</summary>
    class StreamingCall : IClientStreamWriter<StreamingRecognizeRequest>, IAsyncStreamReader<StreamingRecognizeResponse>
    {
        readonly System.Threading.Channels.Channel<StreamingRecognizeResponse> responses =
            System.Threading.Channels.Channel.CreateUnbounded<StreamingRecognizeResponse>();
        StreamingRecognitionConfig config;
        readonly List<byte> pending = new List<byte>();
        readonly List<(int first, int last)> stretches = new List<(int, int)>();
        int frames;
        bool completed;
        string lastSent = "";

        public WriteOptions WriteOptions { get; set; }
        public StreamingRecognizeResponse Current { get; private set; }

        public Task WriteAsync(StreamingRecognizeRequest message)
        {
            lock (this)
            {
                if (completed) throw new InvalidOperationException("The request stream is completed.");
                if (message.StreamingConfig != null) config = message.StreamingConfig;
                if (message.AudioContent.IsEmpty) return Task.CompletedTask;
                if (config == null) throw new RpcException(new Status(StatusCode.InvalidArgument, "The first request must carry the streaming config."));
                pending.AddRange(message.AudioContent.ToByteArray());
                int frameBytes = Math.Max(1, config.Config.SampleRateHertz / 100) * 2;
                while (pending.Count >= frameBytes)
                {
                    double sum = 0;
                    for (int i = 0; i < frameBytes; i += 2)
                    {
                        double v = (short)(pending[i] | pending[i + 1] << 8);
                        sum += v * v;
                    }
                    pending.RemoveRange(0, frameBytes);
                    if (Math.Sqrt(sum / (frameBytes / 2)) >= 328)
                    {
                        int n = stretches.Count;
                        if (n > 0 && frames - stretches[n - 1].last <= 30) stretches[n - 1] = (stretches[n - 1].first, frames);
                        else stretches.Add((frames, frames));
                    }
                    frames++;
                }
                Send(false);
            }
            return Task.CompletedTask;
        }

        public Task CompleteAsync()
        {
            lock (this)
            {
                if (!completed && config != null) Send(true);
                End();
            }
            return Task.CompletedTask;
        }

        internal void End()
        {
            completed = true;
            responses.Writer.TryComplete();
        }

        // Sends the results when they changed; without InterimResults only once no stretch is
        // still sounding.
        void Send(bool final)
        {
            bool open = !final && stretches.Count > 0 && frames - stretches[^1].last <= 30;
            if (stretches.Count == 0 || (open && !config.InterimResults)) return;
            var response = new StreamingRecognizeResponse();
            foreach (var (first, last) in stretches)
            {
                var result = new StreamingRecognitionResult();
                result.Alternatives.Add(new SpeechRecognitionAlternative
                {
                    Transcript = FormattableString.Invariant($"[sound {first / 100.0:0.00}-{(last + 1) / 100.0:0.00}s]")
                });
                response.Results.Add(result);
            }
            var key = string.Join("", response.Results.Select(r => r.Alternatives[0].Transcript)) + open;
            if (key == lastSent) return;
            lastSent = key;
            responses.Writer.TryWrite(response);
        }

        public async Task<bool> MoveNext(CancellationToken cancellationToken)
        {
            if (!await responses.Reader.WaitToReadAsync(cancellationToken)) return false;
            Current = responses.Reader.TryRead(out var r) ? r : null;
            return Current != null;
        }
    }
}
