/*
 * Runs the client's Auth, MyApiRequest and WebRequestResponse calls against the stub server, one
 * feature per test. It covers sign-in, rights and logout, login failures, a refused signature, a
 * session taken over elsewhere, a polled AI text job, text to speech, and a video upload that then
 * shows up in the list. The constructor signs in again before each test, because earlier tests
 * leave the client logged out, pointed at a dead address or holding a bad key.
 */
using Xunit;
using System.Net;
using System.Security.Authentication;
using Newtonsoft.Json;

namespace POPCORN.Tests
{
    [Collection("StubServer")]
    public class ServerApiTests
    {
        /// <summary>
        /// This is kept so tests can reach the server's base URL for raw requests and downloads.
        /// </summary>
        readonly StubServerFixture server;

        public ServerApiTests(StubServerFixture server)
        {
            this.server = server;
            server.SignIn();
        }

        [Fact]
        public void LoginInfoLogout()
        {
            Assert.True(Auth.HasActiveSession);
            // This is the mix of rights the test expects for the fixture's default account.
            Assert.True(Auth.CanSpeechToText && Auth.CanCreatePopcornVideo && !Auth.CanUseAiTextUnlimited);
            // Exists reports whether the account has an open session: 1 while signed in, 0 after
            // Logout.
            Assert.Equal(1, Auth.SessionConfirm(StubServerFixture.CompanyCode, StubServerFixture.LoginName, StubServerFixture.Password).Exists);
            var info = Auth.GetAppInfo();
            Assert.True(info.AiTextCharMax > 0);
            Assert.Equal("false", info.Env["TEXTTO_REALTIME_AUDIO_API_DISABLE"]);

            Auth.Logout();
            Assert.False(Auth.HasActiveSession);
            Assert.Equal(0, Auth.SessionConfirm(StubServerFixture.CompanyCode, StubServerFixture.LoginName, StubServerFixture.Password).Exists);
            // Without a session the client refuses to call the server and throws
            // AuthenticationException.
            Assert.Throws<AuthenticationException>(() => Auth.GetAppInfo());
        }

        // The messages Login.DoAuth sorts: a field name from the server, or a WebException.
        [Fact]
        public void LoginFailures()
        {
            // Both a wrong and an empty password give a message that names the password field.
            var e = Assert.ThrowsAny<Exception>(() => Auth.Create(StubServerFixture.CompanyCode, StubServerFixture.LoginName, "wrong"));
            Assert.Contains("パスワード", e.Message);
            Assert.Contains("パスワード", Assert.ThrowsAny<Exception>(() => Auth.Create(StubServerFixture.CompanyCode, StubServerFixture.LoginName, "")).Message);

            // This address is left in place; the next test's constructor resets it through SignIn.
            MyApiRequest.ApiAddr = "http://127.0.0.1:9";
            Assert.Throws<WebException>(() => Auth.Create(StubServerFixture.CompanyCode, StubServerFixture.LoginName, StubServerFixture.Password));
        }

        [Fact]
        public void BadSignatureIsRefusedAndKeepsKey()
        {
            // The key is replaced with 64 zeros. The test expects the server to refuse the call
            // while the client still counts the session as active.
            Auth.ApiKey = new string('0', 64);
            Assert.Throws<AuthenticationException>(() => Auth.GetAppInfo());
            Assert.True(Auth.HasActiveSession);
        }

        // Signing in elsewhere ends this session; the reply speaks of the session and clears the key.
        [Fact]
        public void SessionEndedElsewhereClearsKey()
        {
            var form = new Dictionary<string, string> { { "content", JsonConvert.SerializeObject(new Dictionary<string, string> {
                { "company_code", StubServerFixture.CompanyCode }, { "login_name", StubServerFixture.LoginName }, { "password", StubServerFixture.Password } }) } };
            // The same account signs in through a raw request that bypasses Auth. The server
            // issues a new session, and the client's key is now out of date.
            WebRequestResponse.Request(server.Url + "/api/login", new(), "POST", form);

            Assert.Throws<AuthenticationException>(() => Auth.GetAppInfo());
            Assert.Equal("", Auth.ApiKey);
            Assert.False(Auth.HasActiveSession);
        }

        [Fact]
        public void AiTextJobFromIdToResult()
        {
            var used = Auth.GetAppInfo().AiTextCharUsed;
            var text = "Cats sleep a lot. Dogs like walks. Birds sing.";
            // This starts a background job that turns the text into 2 bullet points and returns
            // its id.
            var id = Auth.MakeBulletPointsId(text, "en", 2);
            // The loop polls every 50 ms and has no time limit.
            while (Auth.GetBackProcessText(id).status == "running")
            {
                Thread.Sleep(50);
            }
            Assert.Equal("・Cats sleep a lot.\n・Dogs like walks.", Auth.GetBackProcessTextResult(id).result);
            // Usage grows by the length of the input, 46 characters here, not by the length of the
            // result.
            Assert.Equal(used + text.Length, Auth.GetAppInfo().AiTextCharUsed);
        }

        [Fact]
        public void TextToSpeechWritesAudio()
        {
            var mp3 = Path.Combine(TestSetup.NewDir(), "test_0001.mp3");
            // 30 characters at 0.1 s each make 3 s, checked within 2.8 to 3.3 s.
            Auth.DownloadTextToSpeech(new Dictionary<string, string> { { "text", new string('a', 30) }, { "use_ssml", "0" }, { "speed", "1.0" } }, mp3);
            Assert.InRange(double.Parse(FFMpeg.GetDuration(mp3), System.Globalization.CultureInfo.InvariantCulture), 2.8, 3.3);
        }

        [Fact]
        public async Task UploadedVideoIsListed()
        {
            var dir = TestSetup.NewDir();
            var mp4 = TestSetup.MakeClip(dir, "lesson.mp4", 1);
            var vtt = Path.Combine(dir, "lesson.vtt");
            File.WriteAllText(vtt, "WEBVTT\n\n00:00.000 --> 00:01.000\nhello\n");
            // The "N" format gives 32 hex digits without dashes.
            var guid = Guid.NewGuid().ToString("N");

            Auth.UploadVideo(guid, "Lesson 1", mp4, "first", true);
            Auth.UploadVttFile(guid, vtt, "ja", Guid.NewGuid().ToString("N"));

            // Single fails if the list has no video with this guid, or more than one.
            var video = new MyApiRequest().GetVideos().Single(v => v.Guid == guid);
            Assert.Equal("Lesson 1", video.Name);
            // VideoUrl is a path on the server, so it is joined to the base URL. The download must
            // match the uploaded file byte for byte.
            Assert.Equal(File.ReadAllBytes(mp4), await WebRequestResponse.httpClient.GetByteArrayAsync(server.Url + video.VideoUrl));
        }
    }
}
