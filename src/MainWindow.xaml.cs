using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace POPCORN
{
    /// <summary>
    /// The window App.xaml starts: it hosts Root in the BlazorWebView with the "services" provider.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = App.Title;
        }

        /// <summary>
        /// Closing is asked first: the components get the request through the same WindowStateService
        /// and show ConfirmAppExitDialog, whose Exit ends the program (Global.AppExit), where WPF
        /// closes the window without asking again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            var services = (IServiceProvider)Application.Current.Resources["services"];
            services.GetRequiredService<WindowStateService>().SetAppClosingEvent();
        }
    }
}
