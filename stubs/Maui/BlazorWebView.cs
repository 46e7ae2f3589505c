// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (BlazorWebView, RootComponent, AddMauiBlazorWebView) and the event
// arguments of Microsoft.AspNetCore.Components.WebView. There is no WebView2 here: when its page is shown, the BlazorWebView
// starts the program's host with server-side Blazor, serves its HostPage to a browser, prints the address, and adds each
// RootComponent into its Selector through Blazor's JavaScript root components. The host page loads
// _framework/blazor.webview.js, as in MAUI; here that script loads blazor.server.js, starts Blazor and adds the root components.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Server-side Blazor, with the root components of the shown BlazorWebView registered for JavaScript.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddServerSideBlazor();
            services.AddSingleton<JSRootComponents>();
            services.AddOptions<CircuitOptions>().Configure<JSRootComponents>((options, roots) =>
            {
                foreach (var root in roots)
                    options.RootComponents.RegisterForJavaScript(root.ComponentType!, root.Selector!);
            });
            return services;
        }
    }

    internal sealed class JSRootComponents : List<RootComponent> { }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();

        public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;
        /// <summary>Raised on the UI thread each time a browser loads the host page.</summary>
        public event EventHandler<UrlLoadingEventArgs>? UrlLoading;

        // Runs on the UI thread: a failure to start goes to Application.UnhandledException.
        internal override async void OnShown()
        {
            var maui = MauiApp.Current ?? throw new InvalidOperationException("BlazorWebView: no MauiApp has been built.");
            // Only the first BlazorWebView shown in the program's lifetime configures and starts
            // the host. Any later one, or the same one shown again, returns here without raising
            // its events, whereas in MAUI each BlazorWebView initializes its own WebView2.
            if (!maui.BeginWeb()) return;
            BlazorWebViewInitializing?.Invoke(this, new BlazorWebViewInitializingEventArgs());

            var web = maui.Web;
            web.Services.GetRequiredService<JSRootComponents>().AddRange(RootComponents);
            var hostPage = (HostPage ?? "wwwroot/index.html").Replace('\\', '/');
            if (hostPage.StartsWith("wwwroot/")) hostPage = hostPage["wwwroot/".Length..];
            var files = web.Environment.WebRootFileProvider;
            if (!files.GetFileInfo("_framework/blazor.server.js").Exists)
                Console.WriteLine("BlazorWebView: _framework/blazor.server.js is not a static web asset of the program " +
                                  "(its project needs RequiresAspNetWebAssets and UsingMicrosoftNETSdkWeb set to true).");

            web.UseStaticFiles();
            web.MapBlazorHub();
            var selectors = JsonSerializer.Serialize(RootComponents.Select(r => r.Selector));
            web.MapGet("/_framework/blazor.webview.js", () => Results.Text(LoaderScript(selectors), "text/javascript"));
            web.MapFallback(context => ServeHostPage(context, files.GetFileInfo(hostPage)));
            web.Lifetime.ApplicationStopping.Register(() => Microsoft.UI.Xaml.Application.Current.Exit());
            await web.StartAsync();

            foreach (var url in web.Urls)
                Console.WriteLine($"BlazorWebView: {HostPage} is served on {url}/ (open it in a browser)");
            // The WebView2 handed to BlazorWebViewInitialized is a new object whose Source is the
            // first served address, and nothing shows the page in it, unlike MAUI, where it is the
            // control that hosts the page.
            BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs(new WebView2 { Source = new Uri(web.Urls.First()) }));
        }

        private async Task ServeHostPage(HttpContext context, Microsoft.Extensions.FileProviders.IFileInfo page)
        {
            var args = new UrlLoadingEventArgs(new Uri(context.Request.GetDisplayUrl()), UrlLoadingStrategy.OpenInWebView);
            await MainThread.InvokeOnMainThreadAsync(() => { UrlLoading?.Invoke(this, args); return Task.CompletedTask; });
            // OpenExternally and CancelLoad both end with status 204 and no page, and nothing
            // opens the URL elsewhere, whereas MAUI opens it in the system browser for
            // OpenExternally.
            if (args.UrlLoadingStrategy != UrlLoadingStrategy.OpenInWebView || !page.Exists)
            {
                context.Response.StatusCode = page.Exists ? StatusCodes.Status204NoContent : StatusCodes.Status404NotFound;
                return;
            }
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.SendFileAsync(page);
        }

        // Each root component was registered for JavaScript under its selector.
        private static string LoaderScript(string selectors) => $$"""
            (() => {
              const script = document.createElement('script');
              script.src = '_framework/blazor.server.js';
              script.setAttribute('autostart', 'false');
              script.onload = async () => {
                await Blazor.start();
                for (const selector of {{selectors}}) {
                  const element = document.querySelector(selector);
                  if (element) await Blazor.rootComponents.add(element, selector, {});
                  else console.error('BlazorWebView: no element matches ' + selector);
                }
              };
              document.currentScript.after(script);
            })();
            """;
    }
}

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>The WebView2 options: nothing here reads them.</summary>
    public class BlazorWebViewInitializingEventArgs : EventArgs
    {
        public string? BrowserExecutableFolder { get; set; }
        public string? UserDataFolder { get; set; }
        public CoreWebView2EnvironmentOptions? EnvironmentOptions { get; set; }
    }

    public class BlazorWebViewInitializedEventArgs : EventArgs
    {
        internal BlazorWebViewInitializedEventArgs(WebView2 webView) => WebView = webView;
        public WebView2 WebView { get; }
    }

    public enum UrlLoadingStrategy { OpenExternally, OpenInWebView, CancelLoad }

    public class UrlLoadingEventArgs : EventArgs
    {
        internal UrlLoadingEventArgs(Uri url, UrlLoadingStrategy strategy) => (Url, UrlLoadingStrategy) = (url, strategy);
        public Uri Url { get; }
        public UrlLoadingStrategy UrlLoadingStrategy { get; set; }
    }
}
