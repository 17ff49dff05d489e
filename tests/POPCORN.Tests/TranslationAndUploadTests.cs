/*
 * Checks that a video uploaded through Auth with its captions shows up in the server's video list
 * and is served back byte for byte. The constructor signs in on the shared stub server. It also
 * registers ResourceService, so that bUnit can render the dialogs this partial class's other tests
 * use.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace POPCORN.Tests
{
    [Collection("StubServer")]
    public partial class TranslationAndUploadTests : BunitContext
    {
        readonly StubServerFixture server;

        public TranslationAndUploadTests(StubServerFixture server)
        {
            this.server = server;
            server.SignIn();
            Services.AddSingleton(ResourceService.Current);
            // Loose mode answers JavaScript calls from rendered components with defaults instead
            // of requiring each call to be set up.
            JSInterop.Mode = JSRuntimeMode.Loose;
        }

        // UploadVideo's upload (video, then its captions) puts the video in the list ShowQRCode
        // reads, under the same guid, with the title and an address serving the clip.
        [Fact]
        public void UploadedVideoShowsInList()
        {
            var dir = TestSetup.NewDir();
            var clip = TestSetup.MakeClip(dir, "deck.mp4", 1);
            File.WriteAllText(Path.Combine(dir, "deck.vtt"), "WEBVTT\n\n00:00.000 --> 00:01.000\nHello\n");
            var guid = Global.MakeGuid();

            Auth.UploadVideo(guid, "Deck", clip, "memo", true);
            Auth.UploadVttFile(guid, Path.Combine(dir, "deck.vtt"), "English", Global.MakeGuid());

            var video = new MyApiRequest().GetVideos().Find(v => v.Guid == guid);
            Assert.Equal("Deck", video.Name);
            // Trimming '/' from the server address keeps a slash at its end from doubling with the
            // path in VideoUrl.
            var served = WebRequestResponse.httpClient.GetByteArrayAsync(Properties.Settings.Default.ServerAddr.Trim('/') + video.VideoUrl).Result;
            Assert.Equal(File.ReadAllBytes(clip), served);
        }
    }
}
