using Bunit;
using Microsoft.Extensions.DependencyInjection;
using POPCORN.Properties;
using Xunit;

namespace POPCORN.Tests
{
    /// <summary>The video tool dialogs as ToolIndex renders and opens them.</summary>
    public class VideoToolDialogsTests : BunitContext
    {
        public VideoToolDialogsTests()
        {
            Services.AddSingleton(ResourceService.Current);
            JSInterop.Mode = JSRuntimeMode.Loose;
        }

        // ShowAsync opens each dialog with the choices last saved: ConcatMovieDialog's markup and
        // code as one component, and the extract dialog's last source.
        [Fact]
        public void DialogsOpenWithTheLastChoices()
        {
            var dir = TestSetup.NewDir();
            var source = Path.Combine(dir, "source.mp4");
            File.WriteAllText(source, "");
            Settings.Default.ExtractMovieSource = source;
            Settings.Default.ConcatMovieSource = dir;
            try
            {
                var extract = Render<ExtractFromMovieDialog>();
                extract.InvokeAsync(extract.Instance.ShowAsync);
                var concat = Render<ConcatMovieDialog>();
                concat.InvokeAsync(concat.Instance.ShowAsync);
                OpenedWith(extract, source);
                OpenedWith(concat, dir);
            }
            finally
            {
                Settings.Default.Reset();
            }
        }

        static void OpenedWith<T>(IRenderedComponent<T> dialog, string value) where T : Microsoft.AspNetCore.Components.IComponent
        {
            Assert.NotNull(dialog.Find(".modal.show"));
            Assert.Contains(dialog.FindAll("input"), input => input.GetAttribute("value") == value);
        }
    }
}
