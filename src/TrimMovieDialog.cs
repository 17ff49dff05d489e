/*
 * Blazor component hosted in a WPF application that lets the user pick a media file, preview it in
 * an HTML video element, choose start and end times, and cut that span into a new file with
 * ffmpeg. File and folder selection use WPF shell dialogs run on the application dispatcher.
 * Preview playback and the seek position use a JavaScript module imported in ShowAsync and a
 * DotNetObjectReference created on first render. Source path, trim bounds, output folder and name
 * live in private fields guarded by clamping property setters. ShowAsync restores them from saved
 * settings, and Save persists them before Trim runs ffmpeg on a thread-pool task.
 */
using BlazorStrap;
using log4net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using POPCORN.Properties;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Diagnostics;
using System.Windows;
using Microsoft.JSInterop;
using Microsoft.Win32;
using System.Globalization;

namespace POPCORN
{
	/// <summary>
	/// 動画ファイル切り抜きダイアログ
	/// </summary>
	public class TrimMovieDialog : ComponentBase, IAsyncDisposable
	{
		/// <summary>
		/// Semicolon-separated wildcard patterns used in two places: directly as the open-file
		/// dialog filter, and via MovieExtensionList as the set of source extensions an output file
		/// may inherit.
		/// </summary>
		private const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;*.mp3;*.wav;*.flac;*.wma;";

		/// <summary>
		/// Root state object of the host. Save and Cancel set its NotOnSession flag and call
		/// RefreshState on it.
		/// </summary>
		[Parameter]
		public Root? root { get; set; }

		/// <summary>
		/// Invoked at the end of Cancel, after the modal has been hidden and the root refreshed.
		/// </summary>
		[Parameter]
		public Action? closeAction { get; set; }

		/// <summary>
		/// Invoked from Save only when validation fails and Auth reports no active session.
		/// </summary>
		[Parameter]
		public Action? clearSessionAction { get; set; }

		// Component instances
		[Microsoft.AspNetCore.Components.Inject] private IJSRuntime JS { get; set; } = null!;
		/// <summary>
		/// Captured by the reference-capture frames in BuildRenderTree. It stays null until the
		/// first render has run, so the later Show calls on it depend on the component having
		/// rendered.
		/// </summary>
		private OKDialog? okDialog { get; set; }
		private BSModal? bsModal { get; set; }
		private ConfirmDialog? confirmDialog { get; set; }
		private ConfirmDialogYesNo? confirmDialogYesNo { get; set; }
		private PleaseWaitDialog? pleaseWaitDialog { get; set; }
		/// <summary>
		/// Passed as attributes to OKDialog on every render. CommonErrorDialog replaces this object
		/// and re-renders before calling Show, so the dialog displays the new text.
		/// </summary>
		private OKDialogProps okDialogProps { get; set; } = new();
		private ConfirmDialogProps confirmDialogProps { get; set; } = new();

		/// <summary>Reference to the HTML video element.</summary>
		private ElementReference videoElementRef;
		/// <summary>Reference to the JavaScript module for this component.</summary>
		private IJSObjectReference? module;
		/// <summary>Helper object reference for JS interop callbacks.</summary>
		private DotNetObjectReference<TrimMovieDialog>? dotNetHelper;

		/// <summary>
		/// Backing field for disableInputs. While true, the whole fieldset is disabled and the run
		/// button shows the wait label.
		/// </summary>
		private bool _disableInputs = false;
		private string? _selectedPath { get; set; }
		private string _trimMovieDestFileName { get; set; } = Resources.TrimmedFileName;
		private string? _trimMovieDestDir;
		/// <summary>
		/// Trim start in seconds, rounded to three decimals. The setter keeps it between 0 and
		/// movieDuration, and it is never greater than _trimVideoEndPoint.
		/// </summary>
		private double _trimVideoStartPoint;
		private double _trimVideoEndPoint;
		/// <summary>
		/// Length of the loaded source in seconds. A value of 0 means no usable file is loaded; it
		/// disables the play button, removes the upper clamp in the trim setters and fails
		/// validation.
		/// </summary>
		private double movieDuration { get; set; } = 0;
		/// <summary>
		/// Last playback position reported by JavaScript through UpdateSeekBarFromVideo, shown
		/// beside the duration under the video.
		/// </summary>
		private double currentSeekBarPosition { get; set; } = 0;

		/// <summary>Movie file extension list.</summary>
		private List<string> MovieExtensionList { get => MovieExtensions.Replace("*", "").Split(';').ToList().FindAll(g => !string.IsNullOrWhiteSpace(g)); }

		/// <summary>
		/// ダイアログの画面構成
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence numbers are fixed literals per frame so Blazor's diff can match frames
			// between renders. Reusing or reordering them would make the renderer treat elements
			// as replaced.
			builder.OpenComponent<BSModal>(0);
			builder.AddAttribute(1, "Class", "tool-dialog");
			builder.AddAttribute(2, "IsCentered", true);
			builder.AddAttribute(3, "IsStaticBackdrop", true);
			builder.AddAttribute(4, "DataId", "mainModal");
			builder.AddAttribute(5, "Size", BlazorStrap.Size.Large);
			builder.AddAttribute(6, "Header", (RenderFragment)(header =>
			{
				header.OpenElement(0, "h5");
				header.AddAttribute(1, "class", "modal-title");
				header.AddContent(2, Resources.MainMenuCutoutVideo);
				header.CloseElement();
			}));
			builder.AddAttribute(7, "Content", (RenderFragment)RenderContent);
			// Stores the BSModal instance so ShowAsync and Cancel can open and close it.
			builder.AddComponentReferenceCapture(8, value => bsModal = (BSModal)value);
			builder.CloseComponent();

			// The four helper dialogs are rendered alongside the modal but stay hidden until their
			// instances, captured here and below, are told to show.
			builder.OpenComponent<OKDialog>(9);
			builder.AddAttribute(10, "Body", okDialogProps.Body);
			builder.AddAttribute(11, "IconClass", okDialogProps.IconClass);
			builder.AddAttribute(12, "Title", okDialogProps.Title);
			builder.AddAttribute(13, "Text", okDialogProps.Text);
			builder.AddComponentReferenceCapture(14, value => okDialog = (OKDialog)value);
			builder.CloseComponent();

			builder.OpenComponent<ConfirmDialog>(15);
			builder.AddComponentReferenceCapture(16, value => confirmDialog = (ConfirmDialog)value);
			builder.CloseComponent();

			builder.OpenComponent<ConfirmDialogYesNo>(17);
			builder.AddComponentReferenceCapture(18, value => confirmDialogYesNo = (ConfirmDialogYesNo)value);
			builder.CloseComponent();

			builder.OpenComponent<PleaseWaitDialog>(19);
			builder.AddComponentReferenceCapture(20, value => pleaseWaitDialog = (PleaseWaitDialog)value);
			builder.CloseComponent();
		}

		/// <summary>
		/// ダイアログ本体の入力欄とボタン
		/// </summary>
		private void RenderContent(RenderTreeBuilder builder)
		{
			// A disabled fieldset disables every form control inside it, so one flag locks the
			// whole form while a shell dialog is open.
			builder.OpenElement(0, "fieldset");
			builder.AddAttribute(1, "disabled", disableInputs);

			// 被切り抜きファイル
			builder.OpenComponent<BSRow>(2);
			builder.AddAttribute(3, "Class", "mb-2");
			builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
			{
				row.OpenComponent<BSCol>(0);
				row.AddAttribute(1, "Column", "3");
				row.AddAttribute(2, "Class", "text-end th pe-1");
				row.AddAttribute(3, "ChildContent", (RenderFragment)(col =>
				{
					col.AddContent(0, Resources.TrimVideoSourceFilename);
					col.AddContent(1, ":");
				}));
				row.CloseComponent();

				row.OpenComponent<BSCol>(4);
				row.AddAttribute(5, "Column", "7");
				row.AddAttribute(6, "Class", "ps-1");
				row.AddAttribute(7, "ChildContent", (RenderFragment)(col =>
				{
					col.OpenElement(0, "input");
					col.AddAttribute(1, "type", "text");
					col.AddAttribute(2, "class", "w-100 form-control form-control-sm");
					col.AddAttribute(3, "style", "cursor:pointer;");
					col.AddAttribute(4, "value", selectedPath);
					col.AddAttribute(5, "placeholder", "");
					col.AddAttribute(6, "readonly", "readonly");
					// The read-only text box and the Reference button both open the same file
					// picker, because the box cannot be typed into.
					col.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFile));
					col.CloseElement();
				}));
				row.CloseComponent();

				row.OpenComponent<BSCol>(8);
				row.AddAttribute(9, "Column", "2");
				row.AddAttribute(10, "Class", "text-start ps-1");
				row.AddAttribute(11, "ChildContent", (RenderFragment)(col =>
				{
					col.OpenComponent<BSButton>(0);
					col.AddAttribute(1, "Class", "popcorn-button-outlined btn-sm");
					col.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFile));
					col.AddAttribute(3, "ChildContent", (RenderFragment)(button =>
					{
						button.AddContent(0, Resources.Reference);
						button.AddContent(1, "...");
					}));
					col.CloseComponent();
				}));
				row.CloseComponent();
			}));
			builder.CloseComponent();

			// The preview row and the time inputs exist only once a source path is set. The video
			// element reference is therefore captured only after a render that follows setting
			// _selectedPath, which is why ShowAsync renders before LoadMovieInfo.
			if (!string.IsNullOrEmpty(selectedPath))
			{
				// プレビューと開始・終了位置のボタン
				builder.OpenComponent<BSRow>(5);
				builder.AddAttribute(6, "Class", "mb-2 align-items-end");
				builder.AddAttribute(7, "ChildContent", (RenderFragment)(row =>
				{
					row.OpenComponent<BSCol>(0);
					row.AddAttribute(1, "Column", "2");
					row.CloseComponent();

					row.OpenComponent<BSCol>(2);
					row.AddAttribute(3, "Column", "7");
					row.AddAttribute(4, "ChildContent", (RenderFragment)(col =>
					{
						col.OpenElement(0, "div");
						col.AddAttribute(1, "class", "d-flex justify-content-center");
						col.OpenElement(2, "video");
						col.AddAttribute(3, "controls");
						col.AddAttribute(4, "style", "max-height: 250px; max-width: 100%; background-color: black;");
						// The captured reference is passed to every JavaScript call that works on
						// the player.
						col.AddElementReferenceCapture(5, value => videoElementRef = value);
						col.AddMarkupContent(6, "Your browser does not support the video tag.");
						col.CloseElement();
						col.CloseElement();

						col.OpenComponent<BSRow>(7);
						col.AddAttribute(8, "ChildContent", (RenderFragment)(innerRow =>
						{
							innerRow.OpenComponent<BSCol>(0);
							innerRow.AddAttribute(1, "Column", "12");
							innerRow.AddAttribute(2, "Class", "text-center small");
							innerRow.AddAttribute(3, "ChildContent", (RenderFragment)(innerCol =>
							{
								// Shown with three decimals, matching the rounding the trim
								// setters apply, e.g. "12.345 / 60.000 sec".
								innerCol.AddContent(0, $"{currentSeekBarPosition:F3} / {movieDuration:F3} sec");
							}));
							innerRow.CloseComponent();
						}));
						col.CloseComponent();
					}));
					row.CloseComponent();

					row.OpenComponent<BSCol>(5);
					row.AddAttribute(6, "Column", "3");
					row.AddAttribute(7, "Class", "d-flex flex-column justify-content-end align-items-start pb-4");
					row.AddAttribute(8, "ChildContent", (RenderFragment)(col =>
					{
						col.OpenComponent<BSButton>(0);
						col.AddAttribute(1, "Class", "popcorn-button-outlined mb-1 w-100");
						col.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetStartTimeFromVideo));
						// Both capture buttons stay disabled until ShowAsync has imported the
						// JavaScript module, since reading the playback time needs it.
						col.AddAttribute(3, "disabled", module == null);
						col.AddAttribute(4, "ChildContent", (RenderFragment)(button =>
						{
							button.AddContent(0, Resources.AddVideoStartSectionHere);
						}));
						col.CloseComponent();

						col.OpenComponent<BSButton>(5);
						col.AddAttribute(6, "Class", "popcorn-button-outlined w-100");
						col.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetEndPointFromVideo));
						col.AddAttribute(8, "disabled", module == null);
						col.AddAttribute(9, "ChildContent", (RenderFragment)(button =>
						{
							button.AddContent(0, Resources.SetEndTimeHere);
						}));
						col.CloseComponent();
					}));
					row.CloseComponent();
				}));
				builder.CloseComponent();

				// 開始位置・終了位置の入力欄
				builder.OpenComponent<BSRow>(8);
				builder.AddAttribute(9, "Class", "mb-2 align-items-center justify-content-center");
				builder.AddAttribute(10, "ChildContent", (RenderFragment)(row =>
				{
					row.OpenComponent<BSCol>(0);
					row.AddAttribute(1, "Column", "3");
					row.AddAttribute(2, "Class", "text-end th pe-1");
					row.AddAttribute(3, "ChildContent", (RenderFragment)(col =>
					{
						col.AddContent(0, Resources.TrimVideoStartPoint);
						col.AddContent(1, ":");
					}));
					row.CloseComponent();

					row.OpenComponent<BSCol>(4);
					row.AddAttribute(5, "Column", "2");
					row.AddAttribute(6, "Class", "ps-0");
					row.AddAttribute(7, "ChildContent", (RenderFragment)(col =>
					{
						col.OpenElement(0, "input");
						col.AddAttribute(1, "type", "number");
						col.AddAttribute(2, "class", "form-control form-control-sm");
						col.AddAttribute(3, "min", "0");
						// The HTML max is the duration rounded up to an integer, e.g. 12.3 s gives
						// 13. The property setter still caps the stored value at the exact
						// duration.
						col.AddAttribute(4, "max", (int)Math.Ceiling(movieDuration));
						col.AddAttribute(5, "step", "0.001");
						// Formatting and parsing use the invariant culture, so the decimal
						// separator is always '.' regardless of the system locale. The browser's
						// number input expects that form.
						col.AddAttribute(6, "value", BindConverter.FormatValue(trimVideoStartPoint, CultureInfo.InvariantCulture));
						// The binder writes through the trimVideoStartPoint property, so the typed
						// value is rounded and clamped by its setter rather than stored as
						// entered.
						col.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder<double>(this, value => trimVideoStartPoint = value, trimVideoStartPoint, CultureInfo.InvariantCulture));
						col.SetUpdatesAttributeName("value");
						col.CloseElement();
					}));
					row.CloseComponent();

					row.OpenComponent<BSCol>(8);
					row.AddAttribute(9, "Column", "3");
					row.AddAttribute(10, "Class", "text-end th ps-2 pe-1");
					row.AddAttribute(11, "ChildContent", (RenderFragment)(col =>
					{
						col.AddContent(0, Resources.TrimVideoEndPoint);
						col.AddContent(1, ": ");
					}));
					row.CloseComponent();

					row.OpenComponent<BSCol>(12);
					row.AddAttribute(13, "Column", "2");
					row.AddAttribute(14, "Class", "ps-0");
					row.AddAttribute(15, "ChildContent", (RenderFragment)(col =>
					{
						col.OpenElement(0, "input");
						col.AddAttribute(1, "type", "number");
						col.AddAttribute(2, "class", "form-control form-control-sm");
						// The end input's minimum follows the current start, and the setter also
						// raises any lower entry up to the start.
						col.AddAttribute(3, "min", trimVideoStartPoint);
						col.AddAttribute(4, "max", (int)Math.Ceiling(movieDuration));
						col.AddAttribute(5, "step", "0.001");
						col.AddAttribute(6, "value", BindConverter.FormatValue(trimVideoEndPoint, CultureInfo.InvariantCulture));
						col.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder<double>(this, value => trimVideoEndPoint = value, trimVideoEndPoint, CultureInfo.InvariantCulture));
						col.SetUpdatesAttributeName("value");
						col.CloseElement();
					}));
					row.CloseComponent();

					row.OpenComponent<BSCol>(16);
					row.AddAttribute(17, "Column", "2");
					row.AddAttribute(18, "Class", "ps-1");
					row.AddAttribute(19, "ChildContent", (RenderFragment)(col =>
					{
						col.OpenComponent<BSButton>(0);
						col.AddAttribute(1, "Size", BlazorStrap.Size.Small);
						col.AddAttribute(2, "Class", "p-1 button-gray");
						col.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayTrimSelection));
						// Disabled when no source is loaded or its duration could not be read,
						// because PlayTrimSelection has nothing valid to seek to then.
						col.AddAttribute(4, "disabled", string.IsNullOrEmpty(selectedPath) || movieDuration <= 0);
						col.AddAttribute(5, "ChildContent", (RenderFragment)(button =>
						{
							button.AddMarkupContent(0, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" class=\"bi bi-play-fill\" viewBox=\"0 0 16 16\"><path d=\"m11.596 8.697-6.363 3.692c-.54.313-1.233-.066-1.233-.697V4.308c0-.63.692-1.01 1.233-.696l6.363 3.692a.802.802 0 0 1 0 1.393\"></path></svg>");
						}));
						col.CloseComponent();
					}));
					row.CloseComponent();
				}));
				builder.CloseComponent();
			}

			// 出力先フォルダ
			builder.OpenComponent<BSRow>(11);
			builder.AddAttribute(12, "Class", "mb-2");
			builder.AddAttribute(13, "ChildContent", (RenderFragment)(row =>
			{
				row.OpenComponent<BSCol>(0);
				row.AddAttribute(1, "Column", "3");
				row.AddAttribute(2, "Class", "text-end th pe-1");
				row.AddAttribute(3, "ChildContent", (RenderFragment)(col =>
				{
					col.AddContent(0, Resources.CommonDestDir);
					col.AddContent(1, ":");
				}));
				row.CloseComponent();

				row.OpenComponent<BSCol>(4);
				row.AddAttribute(5, "Column", "7");
				row.AddAttribute(6, "Class", "ps-1");
				row.AddAttribute(7, "ChildContent", (RenderFragment)(col =>
				{
					col.OpenElement(0, "input");
					col.AddAttribute(1, "type", "text");
					col.AddAttribute(2, "class", "w-100 form-control form-control-sm");
					col.AddAttribute(3, "style", "cursor:pointer;");
					// Bound to the property, which may be null before ShowAsync fills it with a
					// saved or default folder.
					col.AddAttribute(4, "value", trimMovieDestDir);
					col.AddAttribute(5, "placeholder", "");
					col.AddAttribute(6, "readonly", "readonly");
					col.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolder));
					col.CloseElement();
				}));
				row.CloseComponent();

				row.OpenComponent<BSCol>(8);
				row.AddAttribute(9, "Column", "2");
				row.AddAttribute(10, "Class", "text-start ps-1");
				row.AddAttribute(11, "ChildContent", (RenderFragment)(col =>
				{
					col.OpenComponent<BSButton>(0);
					col.AddAttribute(1, "Class", "popcorn-button-outlined btn-sm");
					col.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFolder));
					col.AddAttribute(3, "ChildContent", (RenderFragment)(button =>
					{
						button.AddContent(0, Resources.Reference);
						button.AddContent(1, "...");
					}));
					col.CloseComponent();
				}));
				row.CloseComponent();
			}));
			builder.CloseComponent();

			// 出力ファイル名
			builder.OpenComponent<BSRow>(14);
			builder.AddAttribute(15, "Class", "mb-3");
			builder.AddAttribute(16, "ChildContent", (RenderFragment)(row =>
			{
				row.OpenComponent<BSCol>(0);
				row.AddAttribute(1, "Column", "3");
				row.AddAttribute(2, "Class", "text-end th pe-1");
				row.AddAttribute(3, "ChildContent", (RenderFragment)(col =>
				{
					col.AddContent(0, Resources.CommonOutputFilename);
					col.AddContent(1, ":");
				}));
				row.CloseComponent();

				row.OpenComponent<BSCol>(4);
				row.AddAttribute(5, "Column", "7");
				row.AddAttribute(6, "Class", "ps-1");
				row.AddAttribute(7, "ChildContent", (RenderFragment)(col =>
				{
					col.OpenElement(0, "input");
					col.AddAttribute(1, "type", "text");
					col.AddAttribute(2, "class", "form-control form-control-sm w-100");
					col.AddAttribute(3, "value", BindConverter.FormatValue(trimMovieDestFileName));
					// A plain string binder; the null-forgiving write lets a cleared box store an
					// empty name, which Valid later rejects.
					col.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, value => trimMovieDestFileName = value!, trimMovieDestFileName));
					col.SetUpdatesAttributeName("value");
					col.CloseElement();
				}));
				row.CloseComponent();

				row.OpenComponent<BSCol>(8);
				row.AddAttribute(9, "Column", "2");
				row.CloseComponent();
			}));
			builder.CloseComponent();

			// 実行・キャンセルボタン
			builder.OpenComponent<BSRow>(17);
			builder.AddAttribute(18, "ChildContent", (RenderFragment)(row =>
			{
				row.OpenComponent<BSCol>(0);
				row.AddAttribute(1, "Column", "6");
				row.CloseComponent();

				row.OpenComponent<BSCol>(2);
				row.AddAttribute(3, "Column", "3");
				row.AddAttribute(4, "ChildContent", (RenderFragment)(col =>
				{
					// While a shell dialog or other blocking step holds disableInputs, a disabled
					// placeholder replaces the run button so Save cannot be clicked again.
					if (disableInputs)
					{
						col.OpenComponent<BSButton>(0);
						col.AddAttribute(1, "Class", "popcorn-button w-100");
						col.AddAttribute(2, "disabled", true);
						col.AddAttribute(3, "ChildContent", (RenderFragment)(button =>
						{
							button.AddContent(0, Resources.CommonWait);
						}));
						col.CloseComponent();
						return;
					}
					col.OpenElement(4, "fieldset");
					col.AddAttribute(5, "class", "w-100");
					col.OpenComponent<BSButton>(6);
					col.AddAttribute(7, "Class", "popcorn-button w-100");
					col.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
					col.AddAttribute(9, "ChildContent", (RenderFragment)(button =>
					{
						button.AddContent(0, Resources.TrimMovie);
					}));
					col.CloseComponent();
					col.CloseElement();
				}));
				row.CloseComponent();

				row.OpenComponent<BSCol>(5);
				row.AddAttribute(6, "Column", "3");
				row.AddAttribute(7, "ChildContent", (RenderFragment)(col =>
				{
					col.OpenComponent<BSButton>(0);
					col.AddAttribute(1, "Class", "popcorn-button-outlined w-100");
					col.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
					col.AddAttribute(3, "ChildContent", (RenderFragment)(button =>
					{
						button.AddContent(0, Resources.CommonCancel);
					}));
					col.CloseComponent();
				}));
				row.CloseComponent();
			}));
			builder.CloseComponent();

			builder.CloseElement();
		}

		/// <summary>
		/// Each of these wrapper properties re-renders only when the value actually changes.
		/// InvokeAsync marshals the StateHasChanged call to the renderer's context, so the setters
		/// can be called from WPF dispatcher or pool threads.
		/// </summary>
		private bool disableInputs
		{
			get => _disableInputs;
			set
			{
				if (_disableInputs != value)
				{
					_disableInputs = value;
					_ = InvokeAsync(() => this.StateHasChanged());
				}
			}
		}

		public string? selectedPath
		{
			get { return _selectedPath; }
			set
			{
				if (_selectedPath != value)
				{
					_selectedPath = value;
					_ = InvokeAsync(() => this.StateHasChanged());
				}
			}
		}

		public string? trimMovieDestDir
		{
			get { return _trimMovieDestDir; }
			set
			{
				if (_trimMovieDestDir != value)
				{
					_trimMovieDestDir = value;
					_ = InvokeAsync(() => this.StateHasChanged());
				}
			}
		}

		public string trimMovieDestFileName
		{
			get { return _trimMovieDestFileName; }
			set
			{
				if (_trimMovieDestFileName != value)
				{
					_trimMovieDestFileName = value;
					_ = InvokeAsync(() => this.StateHasChanged());
				}
			}
		}

		public double trimVideoStartPoint
		{
			get => _trimVideoStartPoint;
			set
			{
				// Worked example with a 10 s movie: 12.34567 rounds to 12.346, Max with 0 keeps
				// it, and Min with the duration gives 10. An input of -2 becomes 0.
				var roundedValue = Math.Round(value, 3);
				var validValue = Math.Max(0, roundedValue);
				// 動画の長さを得ている場合のみ、動画の長さを上限として設定する
				if (movieDuration > 0)
				{
					validValue = Math.Min(validValue, movieDuration);
				}

				// 値が実際に変更される場合のみ処理を実行 (ちらつきの原因になる過度な更新を防ぐ)
				if (_trimVideoStartPoint != validValue)
				{
					_trimVideoStartPoint = validValue;

					// トリミング終了時間が開始時間より前なら調整
					if (_trimVideoEndPoint < _trimVideoStartPoint)
					{
						_trimVideoEndPoint = _trimVideoStartPoint;
					}

					_ = InvokeAsync(() => this.StateHasChanged());
				}
			}
		}

		public double trimVideoEndPoint
		{
			get => _trimVideoEndPoint;
			set
			{
				var roundedValue = Math.Round(value, 3);
				// The end is floored at the current start before the duration cap. With start 4
				// and duration 10, an input of 2.5 becomes 4 and an input of 15 becomes 10. With
				// no duration loaded, only the floor applies.
				var validValue = Math.Max(roundedValue, _trimVideoStartPoint);
				if (movieDuration > 0)
				{
					validValue = Math.Min(validValue, movieDuration);
				}

				// 値が実際に変更される場合のみ処理を実行
				if (_trimVideoEndPoint != validValue)
				{
					_trimVideoEndPoint = validValue;
					_ = InvokeAsync(() => this.StateHasChanged());
				}
			}
		}

		/// <summary>
		/// ファイルを選択
		/// </summary>
		private async void SelectFile()
		{
			// Re-entry guard: a second click while the picker is open does nothing.
			if (disableInputs) return;
			disableInputs = true;
			// The WPF OpenFileDialog must run on the WPF UI thread, so the work is queued to a
			// pool thread that then invokes onto the application dispatcher.
			await Task.Run(() =>
			{
				Application.Current.Dispatcher.Invoke(async () =>
				{
					var dialog = new OpenFileDialog();
					dialog.Title = Resources.CommonSelectFile.Replace("file", Resources.CommonVideoFile.ToLower());
					// Starts in the folder of the current source when that folder still exists;
					// otherwise it starts in My Documents.
					dialog.InitialDirectory = !string.IsNullOrEmpty(_selectedPath) && System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(_selectedPath!)) ? System.IO.Path.GetDirectoryName(_selectedPath!) : Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
					dialog.Filter = Resources.CommonVideoFile + "|" + MovieExtensions;
					try
					{
						if (dialog.ShowDialog() == true)
						{
							var newPath = dialog.FileName;
							// パスが変わった場合のみ更新とリロードを行う
							if (_selectedPath != newPath)
							{
								// Written to the field rather than the property so no render is
								// scheduled before LoadMovieInfo, which reloads the duration,
								// reclamps the trim bounds and renders once itself.
								_selectedPath = newPath;
								await LoadMovieInfo();
							}
						}
					}
					finally
					{
						// In finally so the form is unlocked even if the dialog or loading throws.
						disableInputs = false; // Enable inputs after dialog closes
						await this.InvokeAsync(() => this.StateHasChanged()); // Ensure UI update
					}
				});
			});
		}

		/// <summary>
		/// 出力先のディレクトリを選択する
		/// </summary>
		private async void SelectFolder()
		{
			if (disableInputs) return;
			disableInputs = true;
			await Task.Run(() =>
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					using var dialog = new CommonOpenFileDialog();
					dialog.Title = Resources.SelectFolder;
					// Reuses the current destination folder when it exists, otherwise My
					// Documents.
					dialog.InitialDirectory = System.IO.Directory.Exists(_trimMovieDestDir) ? _trimMovieDestDir : Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
					dialog.IsFolderPicker = true;
					try
					{
						if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
						{
							// Assigned through the property so the text box re-renders with the
							// new folder.
							trimMovieDestDir = dialog.FileName;
						}
					}
					finally
					{
						disableInputs = false; // Enable inputs after dialog closes
						InvokeAsync(() => this.StateHasChanged()); // Ensure UI update
					}
				});
			});
		}

		/// <summary>
		/// 共通エラーダイアログ表示
		/// </summary>
		/// <param name="body"></param>
		private void CommonErrorDialog(string body)
		{
			// A fresh props object is built each call, so the warning icon and error title are
			// always set together with the body.
			okDialogProps = new OKDialogProps
			{
				IconClass = OKDialogProps.IconClassWarning,
				Title = Resources.CommonError,
				Body = body
			};
			// The render must happen before Show so the OKDialog has received the new props. Both
			// run on the renderer's context because callers may be on other threads.
			InvokeAsync(() =>
			{
				StateHasChanged(); // Ensure UI update if needed before showing
				okDialog!.Show();
			});
		}

		/// <summary>
		/// ダイアログを初期化して表示する 
		/// </summary>
		public async Task ShowAsync()
		{
			// The module is imported only on the first ShowAsync and kept for later openings;
			// DisposeAsync releases it.
			module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/TrimMovieDialog.js");
			// Clears any previous state and video before restoring saved values, so settings that
			// fail to load leave defaults in place.
			await ResetDialogState();
			try
			{
				// The saved source path is restored only when a saved output name exists, and both
				// are restored together.
				if (!string.IsNullOrEmpty(Settings.Default.TrimMovieFileName))
				{
					_selectedPath = Settings.Default.TrimMovieSourceFileName!;
					_trimMovieDestFileName = Settings.Default.TrimMovieFileName!;
				}
				if (!string.IsNullOrEmpty(Settings.Default.TrimMovieDestDir) && System.IO.Directory.Exists(Settings.Default.TrimMovieDestDir))
				{
					_trimMovieDestDir = Settings.Default.TrimMovieDestDir!;
				}
				else
				{
					_trimMovieDestDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
				}
			}
			catch (Exception ex)
			{
				Global.Log.Warn("Failed to load settings for TrimMovieDialog.", ex);
				await ResetDialogState(); // Reset on load error
			}
			// This render creates the preview row for a restored path, so the video element
			// reference exists before LoadMovieInfo hands it to JavaScript.
			await InvokeAsync(() => this.StateHasChanged());
			await bsModal!.ShowAsync();
			// 保存されたパスがあれば、動画情報をロード
			if (!string.IsNullOrEmpty(_selectedPath))
			{
				await LoadMovieInfo();
			}
			else
			{
				await InvokeAsync(() => this.StateHasChanged());
			}
		}

		/// <summary>
		/// 動画情報を読込む
		/// </summary>
		/// <returns></returns>
		private async Task LoadMovieInfo()
		{
			// With no file on disk the duration is zeroed and the end collapsed to the start,
			// which disables playback and makes Valid report an invalid file.
			if (string.IsNullOrEmpty(_selectedPath) || !File.Exists(_selectedPath))
			{
				movieDuration = 0;
				_trimVideoEndPoint = _trimVideoStartPoint;
				await InvokeAsync(() => this.StateHasChanged());
				return;
			}
			try
			{
				// The value from FFMpeg.GetDuration is converted with the invariant culture, so a
				// '.' decimal separator is read correctly on any locale.
				movieDuration = Convert.ToDouble(FFMpeg.GetDuration(_selectedPath), CultureInfo.InvariantCulture);
				currentSeekBarPosition = 0;
				// The stored bounds are re-fitted to the new duration. For example, start 5 and
				// end 20 with a 12.5 s file become 5 and 12.5.
				_trimVideoStartPoint = Math.Min(Math.Max(0, _trimVideoStartPoint), movieDuration);
				_trimVideoEndPoint = Math.Min(Math.Max(_trimVideoStartPoint, _trimVideoEndPoint), movieDuration);
				await InvokeAsync(() => this.StateHasChanged());
				await LoadVideoSource();
			}
			catch (Exception ex)
			{
				Global.Log.Error("Failed to get video duration: " + _selectedPath, ex);
				CommonErrorDialog(Resources.CompressVideoInvalidFile + "\n" + ex.Message);
				// After an unreadable file the dialog is fully reset, including the source path
				// and trim bounds.
				await ResetDialogState();
				await InvokeAsync(() => this.StateHasChanged());
			}
		}

		/// <summary>
		/// 動画情報をロードした後に動画ソースに適用し、UI更新を行う
		/// </summary>
		/// <returns></returns>
		private async Task LoadVideoSource()
		{
			// Without a file or module, only the current blob URL is released and nothing is
			// loaded.
			if (string.IsNullOrEmpty(_selectedPath) || !File.Exists(_selectedPath) || module == null)
			{
				if (module != null)
				{
					try
					{
						await module.InvokeVoidAsync("revokeVideoBlobUrl", videoElementRef);
					}
					catch { /* Ignore errors revoking URL */ }
				}
				return;
			}
			// Stays false unless the JavaScript load returns, and the finally block uses it to
			// zero the duration for every failure path.
			bool success = false;
			try
			{
				// ファイルをバイト配列として直接読み込む
				byte[] videoBytes = await File.ReadAllBytesAsync(_selectedPath);

				// コンテンツタイプを推測する
				string? guessedContentType = Path.GetExtension(_selectedPath).ToLowerInvariant() switch
				{
					".mp4" => "video/mp4",
					".m4v" => "video/mp4",
					".mov" => "video/quicktime",
					".avi" => "video/x-msvideo",
					".wmv" => "video/x-ms-wmv",
					".mpg" => "video/mpeg",
					".mpeg" => "video/mpeg",
					".webm" => "video/webm",
					".ogv" => "video/ogg",
					_ => "application/octet-stream"
				};
				if (guessedContentType == "application/octet-stream")
				{
					Global.Log.Warn("Unknown video content type: " + _selectedPath);
				}

				// バイト配列をJSに直接渡してBlob URLを作成
				await module.InvokeVoidAsync("loadVideoWithBytes", videoElementRef, videoBytes, guessedContentType);
				success = true; // Mark success after JS call

				// Add listener after successful load
				if (dotNetHelper != null)
				{
					try
					{
						await module.InvokeVoidAsync("addVideoTimeUpdateListener", videoElementRef, dotNetHelper);
					}
					catch { /* Ignore */ }
				}
			}
			catch (Exception ex) when (ex is FileNotFoundException || ex is IOException || ex is JSException or ObjectDisposedException)
			{
				HandleLoadVideoError(ex);
				// State rollback happens in finally
			}
			catch (Exception ex) // Catch other unexpected errors
			{
				Global.Log.Error("Unexpected error loading video: " + _selectedPath, ex);
				CommonErrorDialog(Resources.CommonError);
				await ResetDialogState(); // Ensure full reset
			}
			finally
			{
				if (!success)
				{
					movieDuration = 0;    // Reset duration if loading failed
					_trimVideoEndPoint = _trimVideoStartPoint; // Reset end point
				}
				await InvokeAsync(() => this.StateHasChanged()); // Ensure UI updates reliably
			}
		}

		/// <summary>
		/// LoadVideoSource時の例外処理を処理する
		/// </summary>
		/// <param name="ex">例外</param>
		private void HandleLoadVideoError(Exception ex)
		{
			Global.Log.Error("Error loading video source: " + ex.Message, ex);
			// FileNotFoundException derives from IOException, so its arm must stay first or it
			// would receive the generic I/O message.
			var title = ex switch
			{
				FileNotFoundException => Resources.CommonNotFound.Replace("File", _selectedPath ?? "video"),
				IOException ioEx => Resources.CommonError + ": " + ioEx.Message,
				JSException => "Error initializing video player.",
				_ => Resources.CommonError
			};
			CommonErrorDialog(title);
		}

		/// <summary>
		/// JSから呼び出す開始位置インジケータ更新用のコールバック関数
		/// </summary>
		/// <param name="currentTime">再生位置</param>
		[JSInvokable]
		public void UpdateSeekBarFromVideo(double currentTime)
		{
			// 再生位置の差が0.05秒以内なら表示を更新しない
			if (Math.Abs(currentSeekBarPosition - currentTime) > 0.05)
			{
				currentSeekBarPosition = currentTime;
				// Use standard InvokeAsync + StateHasChanged for Blazor state updates
				InvokeAsync(() => this.StateHasChanged());
			}
		}

		/// <summary>
		/// Called after the component has rendered.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			// The object reference is created once, on the first render, and is disposed in
			// DisposeAsync.
			if (firstRender)
			{
				// Create the .NET object reference Note: Module is loaded in ShowAsync for dynamic dialogs
				try
				{
					dotNetHelper = DotNetObjectReference.Create(this);
				}
				catch (Exception ex)
				{
					Global.Log.Error("JS module import failed.", ex);
					CommonErrorDialog("Initialization failed."); // User-friendly error
				}
			}
		}

		/// <summary>
		/// Cleans up resources like the JS module reference and calls JS dispose.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			// The listener is removed and the blob URL revoked before the module itself is
			// disposed, since both calls go through the module. Errors in any step are swallowed
			// so disposal always reaches the .NET reference.
			if (module != null)
			{
				try
				{
					// Clean up JS listeners and objects
					await module.InvokeVoidAsync("removeVideoTimeUpdateListener", videoElementRef);
					await module.InvokeVoidAsync("revokeVideoBlobUrl", videoElementRef);
				}
				catch { /* Ignore */ }
				finally
				{
					try
					{
						await module.DisposeAsync();
					}
					catch { /* Ignore */ }
					// Cleared so later code sees the module as unavailable, as the null checks in
					// the loaders and buttons expect.
					module = null;
				}
			}
			// Dispose the .NET reference
			dotNetHelper?.Dispose();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// ダイアログの状態（パス、時間、出力先）を初期化
		/// </summary>
		private async Task ResetDialogState()
		{
			// Asks JavaScript to reset the video element's source before the fields are cleared.
			if (module != null)
			{
				try
				{
					// JS側のリソース解放（URL.revokeObjectURL など）
					await module.InvokeVoidAsync("resetVideoSource", videoElementRef);
				}
				catch { /* ignore */ }
			}
			// フィールドを初期値に
			_selectedPath = null;
			_trimVideoStartPoint = 0;
			_trimVideoEndPoint = 0;
			_trimMovieDestFileName = Resources.TrimmedFileName; // Reset to default base name
			movieDuration = 0;
			currentSeekBarPosition = 0;

			// 保存済みの出力先フォルダがあればそれを使う
			if (!string.IsNullOrEmpty(Settings.Default.TrimMovieDestDir) && Directory.Exists(Settings.Default.TrimMovieDestDir))
			{
				_trimMovieDestDir = Settings.Default.TrimMovieDestDir!;
			}
			else
			{
				_trimMovieDestDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			}

		}

		/// <summary>「ここから」ボタンでスライダーに現在の再生位置をセット</summary>
		private async void SetStartTimeFromVideo()
		{
			if (module != null)
			{
				try
				{
					// Reads the player's current position from JavaScript.
					var time = await module.InvokeAsync<double>("getVideoCurrentTime", videoElementRef);
					// Assigned through the property, which also clamps to the duration and may
					// push the end forward.
					trimVideoStartPoint = Math.Max(0, Math.Round(time, 3));
					// UI には setter で既に反映済みだが、一応更新
					await InvokeAsync(() => this.StateHasChanged());
				}
				catch (Exception ex) when (ex is JSException or ObjectDisposedException)
				{
					// Log or ignore if JS time retrieval fails
					Global.Log.Warn("Failed to get current time: " + ex.Message);
				}
			}
		}

		/// <summary>「ここまで」ボタンでスライダーに現在の再生位置をセット</summary>
		private async void SetEndPointFromVideo()
		{
			if (module != null)
			{
				try
				{
					var time = await module.InvokeAsync<double>("getVideoCurrentTime", videoElementRef);
					// Goes through the end setter, so a playback position before the current start
					// is raised up to the start.
					trimVideoEndPoint = Math.Max(0, Math.Round(time, 3));
					// UI には setter で既に反映済みだが、一応更新
					await InvokeAsync(() => this.StateHasChanged());
				}
				catch (Exception ex) when (ex is JSException or ObjectDisposedException)
				{
					// Log or ignore if JS time retrieval fails
					Global.Log.Warn("Failed to get current time: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// [▶︎]アイコンで再生位置をトリミング開始位置に設定して再生
		/// </summary>
		private async void PlayTrimSelection()
		{
			// 検証項目：被切り抜きファイルの時間が0より大きいか、
			//開始時間が0以上か、終了時間が開始時間より後か、開始時間が時間内か
			if (module != null && movieDuration > 0)
			{
				double start = _trimVideoStartPoint;
				double end = _trimVideoEndPoint;
				// Returns without playing when the range is empty or the start lies at or past the
				// end of the media. A start of 10 on a 10 s file is rejected.
				if (start < 0 || end <= start || start >= movieDuration)
				{
					return;
				}
				// 終了時間が動画時間を超えないよう調整
				if (end > movieDuration)
				{
					end = movieDuration;
				}
				try
				{
					// Seeks the player to the trim start, then starts playback from there.
					await module.InvokeVoidAsync("setVideoTime", videoElementRef, start);
					await module.InvokeVoidAsync("playVideo", videoElementRef);
				}
				catch (Exception ex) when (ex is JSException or ObjectDisposedException)
				{
					Global.Log.Warn("PlayTrimSelection failed: " + ex.Message);
				}
			}
		}

		private async Task ShowPleaseWaitDialog(string str, Action? cancelAction = null)
		{
			// Runs on the WPF dispatcher, like the other dialog calls from Trim, with "..."
			// appended to the text and the optional cancel callback handed to the dialog.
			await Application.Current.Dispatcher.Invoke(async () =>
			{
				if (pleaseWaitDialog != null)
				{
					pleaseWaitDialog.SetBody(str + "...", false);
					await pleaseWaitDialog.ShowAsync(cancelAction);
				}
			});
		}

		/// <summary>
		/// 実行ボタンをクリックしたときの処理。必要項目が入力されているかチェック、
		/// 出力先が既に存在すれば確認してから切り抜きを開始する。
		/// </summary>
		private void Save()
		{
			// Valid fills errorMessage, so the message is always set when it returns false.
			if (Valid() == false)
			{
				CommonErrorDialog(errorMessage!);
				// When the failure came with a lost session, the host is told to refresh and clear
				// its session after the error is shown.
				if (Auth.HasActiveSession == false)
				{
					root!.NotOnSession = false;
					root!.RefreshState();
					clearSessionAction!();
				}
				return;
			}
			try
			{
				// 設定保存処理
				Settings.Default.TrimMovieSourceFileName = _selectedPath;
				Settings.Default.TrimMovieDestDir = _trimMovieDestDir;
				Settings.Default.TrimMovieFileName = _trimMovieDestFileName;
				Settings.Default.Save();
				// Also update the application resource dictionary
				Application.Current.Resources["TrimMovieSourceFileName"] = _selectedPath;
				Application.Current.Resources["TrimMovieDestDir"] = _trimMovieDestDir;
				Application.Current.Resources["TrimMovieFileName"] = _trimMovieDestFileName;

				var destinationPath = DestFileName;
				if (string.IsNullOrEmpty(destinationPath))
				{
					CommonErrorDialog("Could not determine output file path.");
					return;
				}

				// Trim runs on a pool thread and Save returns immediately; progress and results
				// come back through the wait and confirmation dialogs.
				Action startTrimAction = () => _ = Task.Run(() => Trim(destinationPath));

				// An existing output file needs Yes/No confirmation before it is replaced.
				// ffmpeg's -y flag then allows the overwrite.
				if (File.Exists(destinationPath))
				{
					confirmDialogYesNo!.Show(new ConfirmDialogProps
					{
						Body = Resources.CommonOverwrite.Replace("filename", destinationPath),// ファイルを上書きします。よろしいですか？
						ConfirmedAction = startTrimAction
					});
				}
				else if (Directory.Exists(destinationPath))
				{
					confirmDialogYesNo!.Show(new ConfirmDialogProps
					{
						Body = Resources.CommonDeleteDir.Replace("dirname", destinationPath),// フォルダを削除して新たにファイルを作成します。よろしいですか？
						ConfirmedAction = () =>
						{
							try
							{
								MyFile.DeleteDirectory(destinationPath);
							}
							catch (Exception e)
							{
								Global.Log.Error(e);
								CommonErrorDialog(e.Message);
								return;
							}
							startTrimAction();
						}
					});
				}
				else
				{
					startTrimAction();
				}
			}
			catch (Exception ex)
			{
				Global.Log.Error("Save operation failed.", ex);
				CommonErrorDialog("Save failed: " + ex.Message);
			}
		}

		/// <summary>
		///  変換先のファイル名を返す。拡張子がない場合は変換元の拡張子（動画拡張子でなければ.mp4）を付ける。
		///    ファイル名の入力がない、変換先フォルダの入力がない、変換元ファイルの登録がない場合は、null
		/// </summary>
		/// <returns></returns>
		private string? GetDestFileName()
		{
			// Returns null when any of the three inputs is empty. Valid has already rejected these
			// cases before Save reaches this point.
			if (string.IsNullOrEmpty(_trimMovieDestDir) || string.IsNullOrEmpty(_trimMovieDestFileName) || string.IsNullOrEmpty(_selectedPath))
			{
				return null;
			}
			var destPath = Path.Combine(_trimMovieDestDir, _trimMovieDestFileName);
			var sourceExt = Path.GetExtension(_selectedPath);
			// Only a name with no extension gets one. For example, folder C:\out, name "clip" and
			// source "a.MOV" give C:\out\clip.MOV because ".MOV" matches ".mov" ignoring case. A
			// source "a.mkv" gives C:\out\clip.mp4. A name such as "clip.avi" is kept as typed.
			if (string.IsNullOrEmpty(Path.GetExtension(destPath)))
			{
				destPath = destPath + ((!string.IsNullOrEmpty(sourceExt) && MovieExtensionList.Any(ext => sourceExt.Equals(ext, StringComparison.OrdinalIgnoreCase))) ? sourceExt : ".mp4");
			}
			return destPath;
		}

		/// <summary>
		/// Computed fresh on each read from the current fields.
		/// </summary>
		private string? DestFileName
		{
			get
			{
				return GetDestFileName();
			}
		}

		/// <summary>
		/// トリミング処理
		/// </summary>
		private async void Trim(string destinationPath)
		{
			Global.Log.Info($"Start Trim: {_selectedPath} [{_trimVideoStartPoint}s - {_trimVideoEndPoint}s] -> {destinationPath}");

			using var cts = new CancellationTokenSource();
			try
			{
				// キャンセル押下時に処理を止める
				await ShowPleaseWaitDialog(Resources.TrimVideoNow, () => cts.Cancel());

				progressString = "";

				Task? exec = null;
				string? optionString = null;
				// Example with start 1.5 and end 4.25: "-y -i "src" -ss 1.5 -to 4.25 -map_metadata
				// 0 "dest"". Invariant formatting keeps '.' as the separator. Placing -ss/-to
				// after -i applies them as output options, -y overwrites without asking, and
				// -map_metadata 0 copies metadata from the first input.
				optionString = $"-y -i \"{_selectedPath}\" -ss {_trimVideoStartPoint.ToString(CultureInfo.InvariantCulture)} -to {_trimVideoEndPoint.ToString(CultureInfo.InvariantCulture)} -map_metadata 0 \"{destinationPath}\"";
				Global.Log.Info("FFmpeg options: " + optionString);

				exec = Task.Run(() =>
				{
					// Set from the worker thread; the property setter pushes the text to the wait
					// dialog through the dispatcher.
					this.progressString = Resources.TrimVideoNow;
					FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, optionString);
				});

				// Polls the ffmpeg task until it finishes, checking on each pass whether the user
				// pressed cancel in the wait dialog.
				while (!exec.IsCompleted && !exec.IsFaulted && !exec.IsCanceled)
				{
					// Check for cancellation from the dialog flag. As in ConcatMovieDialog, the
					// running ffmpeg is ended through FFMpeg.Processes; once its task has ended, the
					// partial output is deleted.
					if (pleaseWaitDialog!.Canceled)
					{
						// FFMpeg.Processes is looked up with the exact option string, so that
						// string must not change between starting the process and this lookup.
						if (FFMpeg.Processes.TryGetValue(optionString, out var process)) process.Kill();
						await exec.ContinueWith(_ => MyFile.Delete(destinationPath));
						// Thrown as a TaskCanceledException so the OperationCanceledException
						// handler below closes the wait dialog without an error message.
						throw new TaskCanceledException();
					}
					// Check if the Task faulted
					if (exec.IsFaulted)
					{
						Global.Log.Error(exec.Exception!);
						throw exec.Exception!.InnerException!;
					}
				}
				// The loop also ends when the task faults.
				if (exec.IsFaulted) throw exec.Exception!.InnerException!;
				// このタスクの処理からは直接PleaseWaitDialogやOKダイアログを操作しないこと

				// Success: Close wait, show open dialog
				await Application.Current.Dispatcher.Invoke(async () =>
				{
					if (pleaseWaitDialog != null)
					{
						await pleaseWaitDialog.CloseAsync();
					}

					confirmDialogYesNo!.Show(new ConfirmDialogProps
					{
						// X was completed successfully. Would you like to open...?
						Body = Resources.CommonCompleteDoing.Replace("doing", Resources.TrimVideo.ToLower()) + "<br><br>" + Resources.CommonVideoCheck,
						ConfirmedAction = () =>
						{
							// OS関連付けられているアプリケーションで動画を開く
							try
							{
								// UseShellExecute opens the file with the application the OS
								// associates with its extension.
								Process.Start(new ProcessStartInfo(destinationPath) { UseShellExecute = true });
								return;
							}
							catch (Exception e)
							{
								Global.Log.Error("Failed to open: " + destinationPath, e);
								CommonErrorDialog(Resources.CantOpenFile);
								return;
							}
						}
					});
				});
			}
			catch (OperationCanceledException) // User requested cancellation or internal cancellation
			{
				Global.Log.Info("Trim operation canceled.");
				// The cancel path only closes the wait dialog; the partial output was already
				// deleted in the loop.
				await Application.Current.Dispatcher.Invoke(async () =>
				{
					if (pleaseWaitDialog != null) await pleaseWaitDialog.CloseAsync();
				});
			}
			catch (Exception ex) // Other errors from Task.Run or fault checks
			{
				Global.Log.Error("Trim failed", ex);
				// Failures close the wait dialog and then report the exception message in the
				// error dialog.
				await Application.Current.Dispatcher.Invoke(async () =>
				{
					if (pleaseWaitDialog != null) await pleaseWaitDialog.CloseAsync();
					CommonErrorDialog($"Trim failed: {ex.Message}");
				});
			}
			finally
			{
				// cts は using で自動 Dispose
				Global.Log.Info("End Trim operation.");
			}
		}

		/// <summary>
		/// 変換キャンセル
		/// </summary>
		private async void Cancel()
		{
			// 状態を完全にリセット
			await ResetDialogState();
			// Fields are reset before the modal closes, so reopening starts clean even if
			// ShowAsync is not awaited in full.
			await bsModal!.HideAsync();
			if (root != null)
			{
				root.NotOnSession = false;
				root.RefreshState();
			}
			closeAction?.Invoke();
		}

		/// <summary>
		/// 実行中のメッセージ
		/// </summary>
		private string progressString
		{
			get { return _progressString!; }
			set
			{
				_progressString = value;
				// The update runs synchronously on the WPF dispatcher, so the worker thread in
				// Trim waits until the dialog text has been set.
				Application.Current.Dispatcher.Invoke(() =>
				{
					if (pleaseWaitDialog != null)
					{
						pleaseWaitDialog!.SetBody(_progressString, false);
					}
				});
			}
		}
		private string? _progressString = "";
		private string? errorMessage;

		/// <summary>
		/// 入力値の正当性確認
		/// </summary>
		/// <returns></returns>
		private bool Valid()
		{
			// Checks run in a fixed order and the first failing one sets the message. The checks
			// that depend on the duration run only if all earlier checks passed.
			errorMessage = null;
			// 被切り抜きファイルパスの入力チェック
			if (string.IsNullOrEmpty(_selectedPath))
			{
				errorMessage = Resources.SelectFileText;
			}
			else if (!File.Exists(_selectedPath))
			{
				errorMessage = Resources.CommonNotFound.Replace("File", _selectedPath);
			}
			// 出力先ディレクトリの入力値チェック
			else if (string.IsNullOrEmpty(_trimMovieDestDir))
			{
				errorMessage = Resources.CommonEnterError.Replace("file", Resources.CommonDestDir);
			}
			else if (!Directory.Exists(_trimMovieDestDir))
			{
				errorMessage = Resources.CommonNotFound.Replace("File", _trimMovieDestDir);
			}
			// 出力先ファイル名の入力値チェック
			else if (string.IsNullOrEmpty(_trimMovieDestFileName))
			{
				errorMessage = Resources.CommonEnterError.Replace("file", Resources.CommonOutputFilename);
			}
			else if (_trimMovieDestFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				errorMessage = Resources.CommonRegexError.Replace("filename", Resources.CommonOutputFilename) +
				  "<br>" + "/\"<>?[]:｜*, '~$";
			}
			else
			{
				// Catches output that would overwrite the source. For example, source C:\v\a.mp4
				// with folder C:\v and name "a" resolves to C:\v\a.mp4, and the case-insensitive
				// match reports an error.
				var destPath = GetDestFileName();
				// 変換元と出力先が同じファイルにならないかチェック
				if (destPath != null && destPath.Equals(_selectedPath, StringComparison.OrdinalIgnoreCase))
				{
					errorMessage = Resources.ErrorSourceAndDestIsSameFileName;
				}
			}

			// Only check duration if a source file is valid and selected
			if (errorMessage == null && !string.IsNullOrEmpty(_selectedPath))
			{
				if (movieDuration <= 0)
				{
					errorMessage = Resources.CompressVideoInvalidFile; // Assume invalid or zero length file
				}
				else if (_trimVideoStartPoint < 0)
				{
					errorMessage = Resources.TrimVideoStartTimeError;
				}
				else if (_trimVideoEndPoint < _trimVideoStartPoint)
				{
					errorMessage = Resources.TrimVideoEndTimeError;
				}
				else if (_trimVideoEndPoint > movieDuration)
				{
					errorMessage = Resources.TrimVideoEndTimeExceedsDurationError;
				}
				else if (Math.Abs(_trimVideoEndPoint - _trimVideoStartPoint) < 0.001) // Avoid zero-length trims
				{
					errorMessage = Resources.TrimVideoStartEndSameError;
				}
			}

			// 認証確認
			try
			{
				// Runs even when an earlier check failed. Any exception it throws replaces the
				// earlier message, so an authentication error always takes precedence.
				Auth.GetAppInfo();
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
			}
			return errorMessage == null;
		}
	}
}
