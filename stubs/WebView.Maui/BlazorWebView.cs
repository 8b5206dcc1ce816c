// Stand-in for the BlazorWebView control of Microsoft.AspNetCore.Components.WebView.Maui, which no
// registry serves here. It only holds what MainPage.xaml sets (the host page and the root
// components); the phone stand-in (stubs/Phone) reads them and shows them in a browser.
using System.Collections.ObjectModel;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        /// <summary>The host page, relative to the app's content root (e.g. "wwwroot/index.html").</summary>
        public string? HostPage { get; set; }

        public ObservableCollection<RootComponent> RootComponents { get; } = [];
    }

    public class RootComponent
    {
        /// <summary>CSS selector of the element the component is rendered into.</summary>
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }

        public IDictionary<string, object?>? Parameters { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Registers the services that Blazor in a web view needs.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
