using Xunit;
using System.Buffers.Binary;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Speech.V1;
using Google.Protobuf;
using Grpc.Auth;
using Grpc.Core;
using POPCORN.Properties;

namespace POPCORN.Tests
{
    // RealtimeSTTDialog, AITextEditorDialog and FormatDocumentDialog do their server work as below;
    // their wait dialogs and file dialogs are WPF, which tests cannot run.
    [Collection("StubServer")]
    public partial class TextToolsTests
    {
        readonly StubServerFixture server;

        public TextToolsTests(StubServerFixture server)
        {
            this.server = server;
            server.SignIn();
        }

        // ExecTextGeneration's polling: status until it is no longer "running", then the result.
        static string Result(string id)
        {
            while (Auth.GetBackProcessText(id).status == "running")
            {
                Thread.Sleep(50);
            }
            return Auth.GetBackProcessTextResult(id).result;
        }

        const string Text = "Cats  sleep a lot. Do dogs like walks? Birds sing.";

        // The editor's job types (bullet points: ServerApiTests; format: below), as ExecTextGeneration starts them.
        [Fact]
        public void AiEditorJobsGiveTheirResults()
        {
            Assert.Equal("Cats  sleep a lot.Do dogs like walks?", Result(Auth.SummarizeTextId(Text, "en", 40)));
            Assert.Equal("Q: Do dogs like walks?", Result(Auth.PickUpQAndAId(Text, "en")));
            Assert.StartsWith("Q1: Cats  sleep a lot?\nA1: Cats  sleep a lot.\n\nQ2:", Result(Auth.MakeQAndAId(Text, "en")));
            Assert.Equal("Q1 (single_choice, easy): Cats  sleep a lot.\nA. Cats  sleep a lot.\nB. Do dogs like walks?",
                Result(Auth.MakeQuestionId(Text, "en", 1, "single_choice", 2, "easy")));
        }

        // FormatDocumentDialog.Save formats the whole input, SavePart only the selected part.
        [Fact]
        public void FormatAllAndSelection()
        {
            Assert.Equal("Cats sleep a lot. Do dogs like walks? Birds sing.", Result(Auth.FormatTextId(Text, "en")));
            Assert.Equal("Cats sleep", Result(Auth.FormatTextId(Text.Substring(0, 11), "en")));
        }

        // ConvertToText's Google path: credential from the sign-in, the config first, then the recorder's buffers.
        [Fact]
        public void RealtimeGooglePathTurnsAudioIntoText()
        {
            var credential = GoogleCredential.FromJson(Auth.GoogleJson).CreateScoped(new[] { "https://www.googleapis.com/auth/cloud-platform" });
            var client = new Speech.SpeechClient(new Channel("127.0.0.1:9", credential.ToChannelCredentials()));
            using var call = client.StreamingRecognize();
            call.RequestStream.WriteAsync(new StreamingRecognizeRequest { StreamingConfig = new StreamingRecognitionConfig
            {
                Config = new RecognitionConfig { SampleRateHertz = 16000, Encoding = RecognitionConfig.Types.AudioEncoding.Linear16, LanguageCode = "ja-JP" },
                InterimResults = true,
            } }).Wait();
            // 2 s of 16 kHz 16-bit mono, a tone from 0.5 s to 1.5 s, in 100 ms buffers as RecordModel hands them on.
            var pcm = new byte[64000];
            for (int i = 8000; i < 24000; i++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
            }
            for (int offset = 0; offset < pcm.Length; offset += 3200)
            {
                call.RequestStream.WriteAsync(new StreamingRecognizeRequest { AudioContent = ByteString.FromStream(new MemoryStream(pcm, offset, 3200)) }).Wait();
            }
            call.RequestStream.CompleteAsync().Wait();
            var text = "";
            while (call.ResponseStream.MoveNext().Result)
            {
                text = string.Concat(call.ResponseStream.Current.Results.Select(r => r.Alternatives[0].Transcript));
            }
            Assert.Equal("[sound 0.50-1.50s]", text);
        }
    }
}
