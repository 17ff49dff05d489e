/*
 * Checks the monthly speech-to-text line the realtime dialog shows, first for a pay-per-use
 * account and then for the default sign-in.
 */
using Xunit;
using POPCORN.Properties;

namespace POPCORN.Tests
{
    public partial class TextToolsTests
    {
        // The quota line after Stop has reported 1.5 h: used time for pay-per-use, time left (of 10 h) otherwise.
        [Fact]
        public void QuotaLineFromAppInfo()
        {
            server.AddAccount("textco", "payer", "pw", "pay_as_you_go_popcorn_video");
            server.SignIn("textco", "payer", "pw");
            Auth.StartSTT();
            // 5400 seconds is 1 h 30 min, shown as 1 and "30"; for the default account the
            // expected time left is 8 and "30".
            Auth.EndSTT(5400, false);
            var dialog = new RealtimeSTTDialog { appInfo = Auth.GetAppInfo() };
            var month = DateTime.Now.Month.ToString("D2");
            Assert.Equal(Resources.SpeechToTextUsedTime.Replace("XX", month).Replace("YY", string.Format(Resources.CommonHourFormat, 1, "30")), dialog.infoString1);

            server.SignIn();
            Assert.Equal(Resources.SpeechToTextMaxTime.Replace("XX", month).Replace("YY", string.Format(Resources.CommonHourFormat, 8, "30")), dialog.infoString1);
        }
    }
}
