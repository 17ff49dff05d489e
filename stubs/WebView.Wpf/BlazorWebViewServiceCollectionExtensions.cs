// Plain stand-in for Microsoft.AspNetCore.Components.WebView.Wpf: registers the served
// BlazorWebView services, which the WPF host would add to.
namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
    }
}
