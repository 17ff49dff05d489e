/*
 * Declares an empty class whose Execute method does nothing when called.
 */
namespace POPCORN
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
