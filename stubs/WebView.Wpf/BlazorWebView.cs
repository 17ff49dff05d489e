// Plain stand-in for Microsoft.AspNetCore.Components.WebView.Wpf's BlazorWebView: the web-view host is a
// renderer host, so this control only holds what the window gives it (host page, services, root
// components) and shows the host page's path in place of the rendered page.
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    public class BlazorWebView : ContentControl
    {
        public string HostPage { get => (string)Content; set => Content = value; }

        public IServiceProvider Services { get; set; }

        public RootComponentsCollection RootComponents { get; } = new RootComponentsCollection();
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent>
    {
    }

    public class RootComponent
    {
        public string Selector { get; set; }

        public Type ComponentType { get; set; }
    }
}
