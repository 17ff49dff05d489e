// Test-time stand-in: the base type of POPCORN.App, so that App's static members load on Linux.
namespace System.Windows
{
    public class Application
    {
    }
}
