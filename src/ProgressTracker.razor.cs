/*
 * Part of a Blazor component holding a reference to a BlazorStrap string input, a public output
 * file name, and a fixed "waiting" label.
 */
using BlazorStrap;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;


using Color = System.Drawing.Color;

namespace POPCORN
{
	public partial class ProgressTracker : ComponentBase
	{
		// The screen's other fields are declared in ProgressTracker.Steps/.Conversion.razor.cs.
		private BlazorStrap.BSInput<string> vttFileNameInput;
		/// <summary>
		/// Public, so other code can read or set it directly.
		/// </summary>
		public string translatedPowerpointOutputFileName;
		private const string htmlStateWaiting = "waiting";
	}
}
