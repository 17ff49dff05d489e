/*
 * bUnit tests of the Login and MainLayout components, using the stub server. Login fills its
 * fields from saved settings and, when the account already has a session, opens a confirmation
 * showing the server's answer. The menu shows items according to the signed-in account's rights,
 * and switching the culture changes the text on screen. The tests change shared settings and the
 * shared culture, and reset the culture at the end.
 */
using Bunit;
using POPCORN.Properties;
using Xunit;

namespace POPCORN.Tests
{
    public partial class ShellTests
    {
        // Login's OK asks the server whether the account already has a session; one made by an
        // earlier sign-in brings up the double-login confirmation with the server's answer.
        [Fact]
        public void LoginOkAsksServerForOpenSession()
        {
            // Signing in first leaves an open session on the server, which the OK click then
            // finds.
            server.SignIn();
            Settings.Default.CompanyCode = StubServerFixture.CompanyCode;
            Settings.Default.LoginName = StubServerFixture.LoginName;
            // The form's validity check for "loginform" is set to pass, so OK goes on to ask the
            // server.
            JSInterop.Setup<bool>("ReportValidity", "loginform").SetResult(true);
            var login = Render<Login>(p => p.Add(x => x.root, new Root()));
            Assert.Equal(StubServerFixture.CompanyCode, login.Find("#companyCode").GetAttribute("value"));
            Assert.Equal(StubServerFixture.LoginName, login.Find("#loginId").GetAttribute("value"));
            login.Find("#password").Change(StubServerFixture.Password);

            login.Find("div.modal-footer button.popcorn-button").Click();

            Assert.True(Called("showDialog"));
            var body = login.Find("#SessionConfirmDialog .modal-body").TextContent;
            Assert.Contains(StubServerFixture.LoginName, body);
            // The dialog must show a timestamp in year/month/day hour:minute:second form.
            Assert.Matches(@"\d{4}/\d\d/\d\d \d\d:\d\d:\d\d", body);
        }

        // The menu offers what the signed-in account's rights allow.
        [Fact]
        public void MenuFollowsRights()
        {
            // No rights are given, so every right is unset for this account.
            server.AddAccount("menuco", "basic", "pw");
            server.SignIn("menuco", "basic", "pw");
            var menu = Render<MainLayout>(p => p.Add(x => x.root, new Root()));
            var items = menu.FindAll(".dropdown-item").Select(i => i.TextContent).ToList();
            // Menu entries are the resource text followed by "...".
            Assert.Contains(Resources.OpenGeneratedZip + "...", items);
            Assert.DoesNotContain(Resources.MainMenuVideoList + "...", items);
            Assert.DoesNotContain(Resources.ManageHTML + "...", items);
            Assert.DoesNotContain(Resources.MainMenuSttDict + "...", items);

            server.SignIn();
            // Re-rendering the same component after signing in as the full-rights account shows
            // that the menu reads the rights each time it renders.
            menu.Render();
            items = menu.FindAll(".dropdown-item").Select(i => i.TextContent).ToList();
            Assert.Contains(Resources.MainMenuVideoList + "...", items);
            Assert.Contains(Resources.ManageHTML + "...", items);
            Assert.Contains(Resources.MainMenuSttDict + "...", items);
        }

        [Fact]
        public void LanguageSwitchChangesTexts()
        {
            var login = Render<Login>(p => p.Add(x => x.root, new Root()));
            Assert.Equal("ログイン", login.Find(".modal-title").TextContent);
            ResourceService.Current.ChangeCulture("en");
            login.Render();
            Assert.Equal("Log in", login.Find(".modal-title").TextContent);
            // The culture is shared, so it is set back to "ja" for tests that expect Japanese
            // text.
            ResourceService.Current.ChangeCulture("ja");
        }
    }
}
