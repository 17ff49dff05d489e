/*
 * A Blazor row for the PPT editor picks a PowerPoint test file through a native Windows dialog and
 * offers a Save button next to it. The chosen path goes to the parent through ValueChanged. Save
 * state comes in as SaveButtonEnabled, and the click runs whatever SaveAction the parent supplied.
 * Unlike the other file row, a click clears the current path before the dialog opens, and no
 * confirmation step comes first. The Save column therefore disappears while the dialog is open,
 * and it stays hidden if the user cancels.
 */
using System.Threading.Tasks;
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Win32;
using POPCORN.Properties;

namespace POPCORN
{
    public class PptEditorFileSelectRow : ComponentBase
    {
        /// <summary>
        /// Same icon as the other file row at a larger size; here it follows the button's text
        /// label.
        /// </summary>
        private const string FileSlidesIcon =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.25rem\" height=\"1.25rem\" fill=\"currentColor\" class=\"bi bi-file-slides\" viewBox=\"0 0 16 16\">"
            + "<path d=\"M5 4a.5.5 0 0 0-.496.438l-.5 4A.5.5 0 0 0 4.5 9h3v2.016c-.863.055-1.5.251-1.5.484 0 .276.895.5 2 .5s2-.224 2-.5c0-.233-.637-.429-1.5-.484V9h3a.5.5 0 0 0 .496-.562l-.5-4A.5.5 0 0 0 11 4H5zm2 3.78V5.22c0-.096.106-.156.19-.106l2.13 1.279a.125.125 0 0 1 0 .214l-2.13 1.28A.125.125 0 0 1 7 7.778z\"></path>\n                    "
            + "<path d=\"M2 2a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V2zm10-1H4a1 1 0 0 0-1 1v12a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V2a1 1 0 0 0-1-1z\"></path></svg>";

        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        [Inject]
        private ResourceService ResourceService { get; set; } = null!;

        [Parameter]
        public string Value { get; set; } = "";

        [Parameter]
        public EventCallback<string> ValueChanged { get; set; }

        [Parameter]
        public string BSRowClass { get; set; } = "";

        /// <summary>
        /// Only read to enable or disable the Save button; this component never changes it.
        /// </summary>
        [Parameter]
        public bool SaveButtonEnabled { get; set; }
        [Parameter]
        public EventCallback<bool> SaveButtonEnabledChanged { get; set; }
        // The Save button's click: the screen hands in that deck's save (SavePPT / SavePPTDest).
        [Parameter]
        public Action SaveAction { get; set; }

        /// <summary>
        /// Set for the whole time the file dialog is pending, so repeated clicks don't stack
        /// dialogs.
        /// </summary>
        private bool duplicatingBlocks { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals that Blazor uses for diffing; the Save button keeps
        /// its numbers whether or not it renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row " + BSRowClass);

            builder.OpenComponent<BSCol>(2);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenElement(4, "div");
                col.AddAttribute(5, "class", "input-group");

                col.OpenElement(6, "button");
                col.AddAttribute(7, "class", "btn popcorn-button-accent py-0");
                col.AddAttribute(8, "type", "button");
                col.AddAttribute(9, "id", "button-openpptx");
                col.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInputPPTFileChange));
                col.AddContent(11, Resources.TestPptFileLabel);
                col.AddMarkupContent(12, "\n                ");
                col.AddMarkupContent(13, FileSlidesIcon);
                col.CloseElement();
                col.AddMarkupContent(14, "\n            ");

                col.OpenElement(15, "input");
                col.AddAttribute(16, "type", "text");
                col.AddAttribute(17, "class", "form-control");
                col.AddAttribute(18, "style", "cursor:pointer;");
                col.AddAttribute(19, "value", Value);
                col.AddAttribute(20, "placeholder", Resources.TestPptFilePlaceHolder);
                col.AddAttribute(21, "readonly", "readonly");
                col.AddAttribute(22, "aria-describedby", "button-openpptx");
                // The read-only text box opens the same picker as the button.
                col.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInputPPTFileChange));
                col.CloseElement();

                col.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(24, "\n    ");

            builder.OpenComponent<BSCol>(25);
            builder.AddAttribute(26, "Column", "2");
            builder.AddAttribute(27, "Class", "text-end");
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(col =>
            {
                // Unlike the other row's whitespace check, only an empty path hides Save, so a
                // path of blanks still shows the button.
                if (!string.IsNullOrEmpty(Value))
                {
                    col.OpenComponent<BSButton>(29);
                    // The button stays visible but greyed out until the parent reports that there
                    // is something to save.
                    col.AddAttribute(30, "disabled", !SaveButtonEnabled);
                    col.AddAttribute(31, "MarginBottom", Margins.Small);
                    col.AddAttribute(32, "Class", "btn-sm");
                    col.AddAttribute(33, "style", "height: 33px;width: 100%;");
                    col.AddAttribute(34, "Color", BSColor.Primary);
                    col.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddContent(36, Resources.CommonSave)));
                    col.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAction));
                    col.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// async void, so the click event completes at the first await; the flag alone guards
        /// against a second click.
        /// </summary>
        private async void OnInputPPTFileChange()
        {
            if (duplicatingBlocks)
            {
                return;
            }
            duplicatingBlocks = true;
            // Clears the path first: the parent sees "" while the dialog is open, and cancelling
            // leaves it empty with Save hidden.
            await ValueChanged.InvokeAsync("");
            // Dispatcher.Invoke runs the modal dialog on the WPF UI thread and blocks until it
            // closes, so this await ends only after the user picks or cancels.
            await Task.Run(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // No InitialDirectory is set, so the dialog opens in its own default folder,
                    // not the current file's.
                    OpenFileDialog ofd = new()
                    {
                        Filter = "PowerPoint File|*.ppt;*.pptx"
                    };
                    if (ofd.ShowDialog() == true)
                    {
                        // Not awaited, so the parent may still be handling the new path when the
                        // flag is cleared.
                        ValueChanged.InvokeAsync(ofd.FileName);
                    }
                    // Cleared after either outcome, which allows the next click to open the dialog
                    // again.
                    duplicatingBlocks = false;
                });
            });
        }
    }
}
