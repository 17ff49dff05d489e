using Microsoft.AspNetCore.Components.Web;

namespace POPCORN
{
    /// <summary>Writes the exceptions that an ErrorBoundary catches to the program's log.</summary>
    public class MyErrorBoundaryLogger : IErrorBoundaryLogger
    {
        public ValueTask LogErrorAsync(Exception exception)
        {
            Global.Log.Error(exception);
            return ValueTask.CompletedTask;
        }
    }
}
