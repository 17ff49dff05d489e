/*
 * A Blazor row component lets the user pick a PowerPoint file with a native Windows open-file
 * dialog and reports the chosen path to its parent through ValueChanged. The label column, the
 * picker button with a read-only text box, and a check mark that appears once a path is set are
 * all built by hand in BuildRenderTree. A click first goes through the parent's ProgressTracker,
 * which decides whether to ask before discarding pending edits. Only after that does the WPF
 * dispatcher open the dialog. The duplicatingBlocks flag is shared between the click handler and
 * both of its callbacks, and it keeps a second click from opening another dialog.
 */
using System;
using System.IO;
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
    public class PPTFileSelectRow : ComponentBase
    {
        /// <summary>
        /// Inline SVG written into the picker button as raw markup; its rem-based size scales with
        /// the surrounding font.
        /// </summary>
        private const string FileSlidesIcon =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.00rem\" height=\"1.00rem\" fill=\"currentColor\" class=\"bi bi-file-slides\" viewBox=\"0 0 16 16\">"
            + "<path d=\"M5 4a.5.5 0 0 0-.496.438l-.5 4A.5.5 0 0 0 4.5 9h3v2.016c-.863.055-1.5.251-1.5.484 0 .276.895.5 2 .5s2-.224 2-.5c0-.233-.637-.429-1.5-.484V9h3a.5.5 0 0 0 .496-.562l-.5-4A.5.5 0 0 0 11 4H5zm2 3.78V5.22c0-.096.106-.156.19-.106l2.13 1.279a.125.125 0 0 1 0 .214l-2.13 1.28A.125.125 0 0 1 7 7.778z\"></path>\n                    "
            + "<path d=\"M2 2a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V2zm10-1H4a1 1 0 0 0-1 1v12a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V2a1 1 0 0 0-1-1z\"></path></svg>";

        /// <summary>
        /// Raw markup for the third column, written only while Value holds a non-blank path.
        /// </summary>
        private const string CheckIcon =
            "<svg mlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" fill=\"#ff8a05\" class=\"bi bi-check-circle-fill\" viewBox=\"0 0 16 16\">"
            + "<path d=\"M16 8A8 8 0 1 1 0 8a8 8 0 0 1 16 0zm-3.97-3.03a.75.75 0 0 0-1.08.022L7.477 9.417 5.384 7.323a.75.75 0 0 0-1.06 1.06L6.97 11.03a.75.75 0 0 0 1.079-.02l3.992-4.99a.75.75 0 0 0-.01-1.05z\"></path></svg>";

        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        [Inject]
        private ResourceService ResourceService { get; set; } = null!;

        /// <summary>
        /// Must be set by the parent, because the click handler reads its save flags and calls its
        /// methods without a null check.
        /// </summary>
        [Parameter]
        public ProgressTracker progressTracker { get; set; } = null!;

        /// <summary>
        /// Value and ValueChanged form the Blazor two-way binding pair: the component never assigns
        /// Value itself, it only reports new paths through ValueChanged and waits for the parent to
        /// pass them back in.
        /// </summary>
        [Parameter]
        public string Value { get; set; } = "";

        [Parameter]
        public EventCallback<string> ValueChanged { get; set; }

        [Parameter]
        public string BSRowClass { get; set; } = "";

        /// <summary>
        /// Its only effect here is tabindex -1 on the button and the text box, which takes them out
        /// of keyboard tab order; mouse clicks still reach the handler.
        /// </summary>
        [Parameter]
        public bool NotOnSession { get; set; }

        /// <summary>
        /// True from the moment the confirmed action starts until the file dialog closes; while it
        /// is set, OnInputPPTFileChange returns at once.
        /// </summary>
        private bool duplicatingBlocks { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals that Blazor uses to diff renders, so they must stay
        /// unique and unchanged per position even where output is conditional, as with the check
        /// icon.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row justify-content-start align-items-center " + BSRowClass);

            builder.OpenComponent<BSCol>(2);
            builder.AddAttribute(3, "Column", "3");
            builder.AddAttribute(4, "Align", Align.Middle);
            builder.AddAttribute(5, "Class", "text-end");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenComponent<BSLabel>(7);
                col.AddAttribute(8, "MarginBottom", Margins.Small);
                col.AddAttribute(9, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(10, Resources.PPToVideoPPButton);
                    label.AddContent(11, ":");
                }));
                col.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\n    ");

            builder.OpenComponent<BSCol>(13);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(col =>
            {
                col.OpenElement(15, "div");
                col.AddAttribute(16, "class", "input-group");

                col.OpenElement(17, "button");
                col.AddAttribute(18, "class", "btn popcorn-button-accent py-0 shadow0");
                col.AddAttribute(19, "type", "button");
                col.AddAttribute(20, "id", "button-openpptx");
                col.AddAttribute(21, "tabindex", NotOnSession ? "-1" : "0");
                // The button and the read-only text box share this handler, so clicking the path
                // text also opens the picker.
                col.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInputPPTFileChange));
                col.AddMarkupContent(23, FileSlidesIcon);
                col.CloseElement();
                col.AddMarkupContent(24, "\n            ");

                col.OpenElement(25, "input");
                col.AddAttribute(26, "type", "text");
                col.AddAttribute(27, "class", "form-control");
                col.AddAttribute(28, "style", "cursor:pointer;");
                col.AddAttribute(29, "value", Value);
                col.AddAttribute(30, "placeholder", Resources.PPTFilePlease);
                col.AddAttribute(31, "readonly", "readonly");
                col.AddAttribute(32, "aria-describedby", "button-openpptx");
                col.AddAttribute(33, "tabindex", NotOnSession ? "-1" : "0");
                col.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnInputPPTFileChange));
                col.CloseElement();

                col.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(35, "\n    ");

            builder.OpenComponent<BSCol>(36);
            builder.AddAttribute(37, "Column", "1");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(col =>
            {
                col.AddMarkupContent(39, "\n        &nbsp;\n");
                if (!string.IsNullOrWhiteSpace(Value))
                {
                    col.AddMarkupContent(40, CheckIcon);
                }
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void OnInputPPTFileChange()
        {
            if (duplicatingBlocks)
            {
                return;
            }
            // Passes the save-button state of both decks as the condition, a continue action and a
            // decline action; the decline action only releases the re-entry flag.
            progressTracker.ConfirmDiscardPPTIf(progressTracker.SaveButtonEnabled || progressTracker.SaveButtonEnabledDest,
                async () =>
                {
                    duplicatingBlocks = true;
                    // Re-reports the current path unchanged, so if the dialog is cancelled the
                    // parent keeps the previous selection.
                    await ValueChanged.InvokeAsync(Value);
                    // The dialog must run on the WPF UI thread. Task.Run moves off the Blazor
                    // context, and Dispatcher.Invoke blocks until the modal dialog closes, so this
                    // await finishes only after the user is done.
                    await Task.Run(() =>
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            OpenFileDialog ofd = new()
                            {
                                Filter = "PowerPoint File|*.ppt;*.pptx",
                                InitialDirectory = File.Exists(Value) ? Path.GetDirectoryName(Value) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                            };
                            if (ofd.ShowDialog() == true)
                            {
                                // These calls are not awaited, so the dispatcher callback returns
                                // without waiting for the parent or the tracker to handle the new
                                // file.
                                ValueChanged.InvokeAsync(ofd.FileName);
                                progressTracker.RefreshSelectedPPTAsync();
                            }
                            // Runs whether the dialog was confirmed or cancelled, which re-enables
                            // clicks.
                            duplicatingBlocks = false;
                        });
                    });
                },
                () =>
                {
                    duplicatingBlocks = false;
                }
            );
        }
    }
}
