/*
 * Renders the program's Root component with bUnit, with the services App registers, against the
 * stub server. The tests check what the first render asks for, which tool buttons the signed-in
 * rights show, that an open tool locks the menu, and how text and language pass between dialogs.
 * Each test signs in or changes settings itself, because Auth and Settings are shared by the whole
 * process. A component factory replaces the realtime dialog with one that renders nothing.
 */
using Bunit;
using Bunit.ComponentFactories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using POPCORN.Properties;
using Xunit;

namespace POPCORN.Tests
{
    /// <summary>Root as MainWindow hosts it, with the services App registers.</summary>
    [Collection("StubServer")]
    public class ToolMenuTests : BunitContext
    {
        readonly StubServerFixture server;

        public ToolMenuTests(StubServerFixture server)
        {
            this.server = server;
            Services.AddSingleton(ResourceService.Current);
            Services.AddSingleton<WindowStateService>();
            Services.AddSingleton<IErrorBoundaryLogger, MyErrorBoundaryLogger>();
            // Loose mode answers the components' JavaScript calls with default values instead of
            // failing the render.
            JSInterop.Mode = JSRuntimeMode.Loose;
            ResourceService.Current.ChangeCulture("ja");
            // The realtime dialog lists the sound input devices on each render; there are none here.
            ComponentFactories.Add(new RealtimeDialogWithoutDevices());
        }

        /// <summary>
        /// Any RealtimeSTTDialog in the tree is built as a subclass that renders no markup but
        /// keeps the dialog's members, such as translateAction used below.
        /// </summary>
        class RealtimeDialogWithoutDevices : IComponentFactory
        {
            public bool CanCreate(Type componentType) => componentType == typeof(RealtimeSTTDialog);

            public IComponent Create(Type componentType) => new Quiet();

            class Quiet : RealtimeSTTDialog
            {
                protected override void BuildRenderTree(RenderTreeBuilder builder) { }
            }
        }

        /// <summary>
        /// A modal counts as shown when the component's markup has a div with both the modal and
        /// show classes; FindComponent throws if T is not in the tree.
        /// </summary>
        static bool ModalShown<T>(IRenderedComponent<Root> root) where T : Microsoft.AspNetCore.Components.IComponent =>
            root.FindComponent<T>().FindAll("div.modal.show").Count > 0;

        /// <summary>
        /// The trimmed text of each image button in ToolIndex, in render order.
        /// </summary>
        static List<string> ToolLabels(IRenderedComponent<Root> root) =>
            root.FindComponent<ToolIndex>().FindAll("button.btn-img").Select(b => b.TextContent.Trim()).ToList();

        [Fact]
        public void FirstRenderAsksForServerThenForLogin()
        {
            // With an empty server address, Root opens the Setting modal and not Login.
            Settings.Default.ServerAddr = "";
            var root = Render<Root>();
            root.WaitForAssertion(() => Assert.True(ModalShown<Setting>(root)));
            Assert.False(ModalShown<Login>(root));

            // After signing in and logging out, a fresh Root opens Login instead of Setting.
            server.SignIn();
            Auth.Logout();
            root = Render<Root>();
            root.WaitForAssertion(() => Assert.True(ModalShown<Login>(root)));
            Assert.False(ModalShown<Setting>(root));
        }

        [Fact]
        public void ToolButtonsFollowRights()
        {
            // An account with only speech_to_text_available sees file STT and compression but not
            // the realtime, text generation, format or translation tools. The default account sees
            // all four.
            server.AddAccount("toolco", "stt", "pw", "speech_to_text_available");
            server.SignIn("toolco", "stt", "pw");
            var labels = ToolLabels(Render<Root>());
            Assert.Contains(Resources.MainMenuSTT, labels);
            Assert.Contains(Resources.MainMenuCompressVideo, labels);
            Assert.DoesNotContain(Resources.RealtimeStt, labels);
            Assert.DoesNotContain(Resources.MainMenuTextGeneratorTool, labels);
            Assert.DoesNotContain(Resources.MainMenuFormatText, labels);
            Assert.DoesNotContain(Resources.MainMenuTranslateDoc, labels);

            server.SignIn();
            labels = ToolLabels(Render<Root>());
            Assert.Contains(Resources.RealtimeStt, labels);
            Assert.Contains(Resources.MainMenuTextGeneratorTool, labels);
            Assert.Contains(Resources.MainMenuFormatText, labels);
            Assert.Contains(Resources.MainMenuTranslateDoc, labels);
        }

        [Fact]
        public void OpenToolLocksMenuUntilItCloses()
        {
            server.SignIn();
            var root = Render<Root>();
            var menu = root.FindComponent<ToolIndex>();
            // Clicking compression sets ToolIndex's disabled flag, and with it the fieldset's
            // disabled attribute, until the dialog's closeAction clears both.
            menu.FindAll("button.btn-img").First(b => b.TextContent.Contains(Resources.MainMenuCompressVideo)).Click();
            Assert.True(menu.Instance.disabled);
            Assert.True(ModalShown<CompressMovieDialog>(root));
            Assert.NotNull(menu.Find("fieldset").GetAttribute("disabled"));

            // closeAction runs through InvokeAsync so that the state change happens on the
            // renderer's dispatcher.
            menu.InvokeAsync(() => root.FindComponent<CompressMovieDialog>().Instance.closeAction());
            Assert.False(menu.Instance.disabled);
            Assert.Null(menu.Find("fieldset").GetAttribute("disabled"));
        }

        [Fact]
        public void RealtimeTextIsHandedOnToTranslation()
        {
            server.SignIn();
            var root = Render<Root>();
            // The stub translation prefixes the target language, so "[EN-US]" in the translation
            // dialog's markup shows it received the realtime text and translated it.
            root.InvokeAsync(() => root.FindComponent<RealtimeSTTDialog>().Instance.translateAction("おはよう", "ja", "EN-US", "deepl"));
            root.WaitForAssertion(() => Assert.Contains("[EN-US]", root.FindComponent<TranslationDocumentDialog>().Markup));
            Assert.True(ModalShown<TranslationDocumentDialog>(root));
        }

        // A region tag handed to an AI dialog keeps its language (the editor matches it the same way).
        [Fact]
        public void AIDialogKeepsTheLanguageHandedOn()
        {
            server.SignIn();
            var root = Render<Root>();
            var dialog = root.FindComponent<FormatDocumentDialog>();
            // A null text with the region tag en-US must leave sourceLang as the whole tag en-US.
            dialog.InvokeAsync(() => dialog.Instance.ShowAsync(null, "en-US"));
            dialog.WaitForAssertion(() => Assert.Equal("en-US", dialog.Instance.sourceLang));
        }
    }
}
