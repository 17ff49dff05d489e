using System.ComponentModel;
using System.Globalization;

namespace POPCORN
{
    /// <summary>
    /// Switches the language of the texts (Properties.Resources) between Japanese and English.
    /// </summary>
    public class ResourceService : INotifyPropertyChanged
    {
        public static ResourceService Current { get; } = new ResourceService();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <param name="name">"ja" or "en"</param>
        public void ChangeCulture(string name)
        {
            var culture = CultureInfo.GetCultureInfo(name);
            Properties.Resources.Culture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Properties.Resources)));
        }
    }
}
