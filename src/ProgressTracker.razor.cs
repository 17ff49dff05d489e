using BlazorStrap;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;


using Color = System.Drawing.Color;

namespace POPCORN
{
	public partial class ProgressTracker : ComponentBase
	{
		// Mend: the other fields this file declared repeat those of ProgressTracker.2/.3.razor.cs and
		// are declared there only, so each member stands once.
		private BlazorStrap.BSInput<string> vttFileNameInput;
		public string translatedPowerpointOutputFileName;
		private const string htmlStateWaiting = "waiting";
	}
}
