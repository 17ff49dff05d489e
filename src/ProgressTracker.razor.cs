using BlazorStrap;

using JpnKanaConversion;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;


using Color = System.Drawing.Color;

namespace POPCORN
{
	public partial class ProgressTracker : ComponentBase
	{
		/// <summary>
		/// Timer callbacks run on a thread-pool thread, so UI updates from them must go through
		/// InvokeAsync.
		/// </summary>
		private System.Threading.Timer hideTooltipTimer;

		private BSTooltip vttFileNameWarningTooltip;

		private BlazorStrap.BSInput<string> vttFileNameInput;

		private string _SelectedPPTFilePathDest;
		private string _InitialSaveDirName;
		private string _InitialSaveDirNameDest;

		private bool duplicatingBlocks = false;
		private PowerPointToMovie powerPointToMovie;
		public string translatedPowerpointOutputFileName;

		/// <summary>
		/// A cancelled source stays cancelled, so a later run needs a fresh source and token.
		/// </summary>
		private System.Threading.CancellationTokenSource cts;
		private System.Threading.CancellationToken token;

		/// <summary>
		/// States are plain strings, so typed literals still compile. Use these constants.
		/// </summary>
		private const string htmlStateUploaded = "uploaded";
		private const string htmlStateError = "error";
		private const string htmlStateAborted = "aborted";
		private const string htmlStateConverting = "converting";
		private const string htmlStateWaiting = "waiting";
		private const string htmlStateFinished = "finished";

		private MyPowerPoint SelectedPowerPoint;
		private MyPowerPoint _SelectedPowerPointDest;
	}
}
