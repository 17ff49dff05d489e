using Xunit;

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
    }
}
