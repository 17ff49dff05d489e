using Xunit;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using POPCORN.Server;

namespace POPCORN.Tests
{
    /// <summary>
    /// The stand-in POPCORN server hosted in this process on 127.0.0.1 (free port), with one account
    /// holding every "_available" right and use_translation, signed in through Auth as Login does.
    /// Test classes using it join the "StubServer" collection: [Collection("StubServer")] and a
    /// StubServerFixture constructor parameter; one server serves them all.
    /// </summary>
    public class StubServerFixture : IDisposable
    {
        public const string CompanyCode = "testco", LoginName = "tester", Password = "pass-word";
        public WebApplication App { get; }
        public string Url { get; }
        int accounts;

        public StubServerFixture()
        {
            App = StubServer.Build(new[]
            {
                "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
                "--DataDir", TestSetup.NewDir(),
            });
            var rights = typeof(AuthResponse).GetProperties().Select(p => p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName)
                .Where(name => name != null && (name.EndsWith("_available") || name == "use_translation"));
            AddAccount(CompanyCode, LoginName, Password, rights.ToArray());
            App.StartAsync().GetAwaiter().GetResult();
            Url = App.Urls.First();
            SignIn();
        }

        /// <summary>
        /// Adds an account with the given rights (AuthResponse JSON names) set to 1.
        /// </summary>
        public void AddAccount(string companyCode, string loginName, string password, params string[] rights)
        {
            var key = "Accounts:" + accounts++ + ":";
            App.Configuration[key + "CompanyCode"] = companyCode;
            App.Configuration[key + "LoginName"] = loginName;
            App.Configuration[key + "Password"] = password;
            App.Configuration[key + "UserName"] = loginName;
            foreach (var right in rights)
            {
                App.Configuration[key + "Rights:" + right] = "1";
            }
        }

        /// <summary>
        /// Points the program at this server and signs in the test account (or the one given).
        /// </summary>
        public void SignIn(string companyCode = CompanyCode, string loginName = LoginName, string password = Password)
        {
            Properties.Settings.Default.ServerAddr = Url;
            MyApiRequest.ApiAddr = Properties.Settings.Default.ServerAddr;
            Auth.Create(companyCode, loginName, password);
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("StubServer")]
    public class StubServerCollection : ICollectionFixture<StubServerFixture>
    {
    }
}
