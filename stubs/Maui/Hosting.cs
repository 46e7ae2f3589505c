// Stand-in for Microsoft.Maui.Hosting (MauiApp, MauiAppBuilder and the builder extensions the program calls). The builder wraps
// ASP.NET Core's WebApplicationBuilder, so builder.Services is the program's one container; MauiApp holds the built
// WebApplication, which the BlazorWebView configures and starts when its page is shown. Its address is ASPNETCORE_URLS,
// by default http://127.0.0.1:5000; its content root is the program's folder.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiAppBuilder
    {
        private readonly WebApplicationBuilder _web;

        internal MauiAppBuilder()
        {
            _web = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
                Args = ["--hostBuilder:reloadConfigOnChange=false"],
            });
            if (string.IsNullOrEmpty(_web.Configuration[WebHostDefaults.ServerUrlsKey]))
                _web.WebHost.UseUrls("http://127.0.0.1:5000");
            // wwwroot and the framework's scripts are static web assets: served from where the build found them.
            _web.WebHost.UseStaticWebAssets();
            if (!_web.Configuration.GetSection("Logging:LogLevel:Microsoft.AspNetCore").Exists())
                _web.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        }

        public IServiceCollection Services => _web.Services;
        public ConfigurationManager Configuration => _web.Configuration;

        public MauiApp Build() => MauiApp.Current = new MauiApp(_web.Build());
    }

    public sealed class MauiApp : IDisposable
    {
        private bool _webStarted;

        internal MauiApp(WebApplication web) => Web = web;

        /// <summary>The last one built: the one the program's BlazorWebView serves from.</summary>
        internal static MauiApp? Current { get; set; }
        internal WebApplication Web { get; }
        public IServiceProvider Services => Web.Services;

        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();

        /// <summary>True the first time only: the host is configured and started once.</summary>
        internal bool BeginWeb() => !_webStarted && (_webStarted = true);

        public void Dispose()
        {
            if (_webStarted) Web.StopAsync().GetAwaiter().GetResult();
            Web.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    public interface IEssentialsBuilder
    {
        IEssentialsBuilder UseVersionTracking();
    }

    public static class MauiAppBuilderExtensions
    {
        /// <summary>Registers the application; the platform application resolves it as IApplication.</summary>
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder, Func<IServiceProvider, TApp> implementationFactory)
            where TApp : class, IApplication
        {
            builder.Services.TryAddSingleton<IApplication>(implementationFactory);
            return builder;
        }

        /// <summary>Fonts are the browser's here: the delegate runs and its fonts are not loaded.</summary>
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(new NoFonts());
            return builder;
        }

        /// <summary>The Essentials stand-ins need no set-up: the delegate runs.</summary>
        public static MauiAppBuilder ConfigureEssentials(this MauiAppBuilder builder, Action<IEssentialsBuilder>? configureDelegate = null)
        {
            configureDelegate?.Invoke(new Essentials());
            return builder;
        }

        private sealed class NoFonts : IFontCollection
        {
            public IFontCollection AddFont(string filename, string? alias = null) => this;
        }

        private sealed class Essentials : IEssentialsBuilder
        {
            public IEssentialsBuilder UseVersionTracking() => this;
        }
    }
}
