using System.ComponentModel;

namespace POPCORN
{
    /// <summary>
    /// Tells the components that the window was asked to close (Value true), so they can ask first.
    /// </summary>
    public class WindowStateService : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Value { get; private set; }

        /// <summary>The window calls this when it is asked to close.</summary>
        public void SetAppClosingEvent()
        {
            Value = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }

        public void UnSetAppClosingEvent()
        {
            Value = false;
        }
    }
}
