/*
 * bUnit tests of the two confirmation dialogs, run against the stub server shared through the
 * StubServer collection. The constructor registers the shared ResourceService and switches to
 * Japanese before any test renders. Each test drives a dialog and then waits through Called for
 * the script call it expects.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace POPCORN.Tests
{
    [Collection("StubServer")]
    public partial class ShellTests : BunitContext
    {
        readonly StubServerFixture server;

        public ShellTests(StubServerFixture server)
        {
            this.server = server;
            Services.AddSingleton(ResourceService.Current);
            // Loose mode answers JS calls that were not set up with default values instead of
            // throwing, so showDialog and closeDialog only get recorded in Invocations.
            JSInterop.Mode = JSRuntimeMode.Loose;
            ResourceService.Current.ChangeCulture("ja");
        }

        // Reset settings asks first; its OK runs the action and closes the dialog.
        [Fact]
        public void ConfirmDialogOkRunsItsAction()
        {
            var confirmed = false;
            var dialog = Render<ConfirmDialog>();
            dialog.InvokeAsync(() => dialog.Instance.Show(new ConfirmDialogProps { Body = "<b>Reset?</b>", ConfirmedAction = () => confirmed = true }));
            Assert.True(Called("showDialog"));
            Assert.Equal("Reset?", dialog.Find(".modal-body b").TextContent);

            dialog.Find("button.popcorn-button").Click();
            Assert.True(confirmed);
            Assert.True(Called("closeDialog"));
        }

        // Closing the window asks first; Cancel keeps the program and its session.
        [Fact]
        public void ClosingAsksFirstAndCancelKeepsTheSession()
        {
            server.SignIn();
            Services.AddSingleton<WindowStateService>();
            var dialog = Render<ConfirmAppExitDialog>();
            dialog.InvokeAsync(Services.GetRequiredService<WindowStateService>().SetAppClosingEvent);
            Assert.True(Called("ShowConfirmAppExitDialog"));

            // Index 1 is the Cancel button.
            dialog.FindAll("button")[1].Click();
            Assert.True(Called("closeDialog"));
            Assert.True(Auth.HasActiveSession);
        }

        // The dialogs open after a short delay, outside a render.
        bool Called(string function) => SpinWait.SpinUntil(() => JSInterop.Invocations.Any(i => i.Identifier == function), 5000);
    }
}
