using BlazorStrap;
using CSharpFunctionalExtensions;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Maui.Storage;
using RoomControllerUploader.Code;
using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Utils;
using System.Globalization;
using System.IO;
using System.Reflection;
using TelroFen.Lib;
using TelroFen.Lib.Extensions;
#if WINDOWS
using WinRT;
#endif
namespace RoomControllerUploader;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        Environment.CurrentDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory!.FullName;

        string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json")
            .AddJsonFile($"appsettings.{environment}.json", true)
            .Build();

        Serilog.ILogger logger = configuration.GetLogger();

        MauiExceptions.UnhandledException += (sender, args) =>
                                             {
                                                 logger.Error($"Unhandled exception: {sender} {args}");
                                                 logger.Error($"Unhandled exception info: {args.ExceptionObject}");

                                                 logger.LogException(args.ExceptionObject.As<Exception>());
                                             };

        MauiExceptions.FirstChanceException += (sender, e) =>
                                               {
                                                   logger.Debug($"First Chance exception exception: {sender} {e}");
                                               };

        MauiAppBuilder builder = MauiApp.CreateBuilder()
                                        .UseMauiApp<App>(provider => new App(provider.GetRequiredService<SerialPortMonitor>(),
                                                                             provider.GetService<Serilog.ILogger>()))
                                        .ConfigureFonts(fonts =>
                                                        {
                                                            logger.Error("Configure fonts [START]");

                                                            fonts.AddFont("OpenSans-Regular.ttf",
                                                                          "OpenSansRegular");

                                                            logger.Error("Configure fonts [DONE]");
                                                        })
                                        .ConfigureEssentials(essentials =>
                                                             {
                                                                 logger.Error("Configure version tracking [START]");

                                                                 essentials.UseVersionTracking();

                                                                 logger.Error("Configure version tracking [DONE]");
                                                             });

        logger.Error("AddMauiBlazorWebView");
        builder.Services.AddMauiBlazorWebView();

        logger.Error("AddBlazorStrap");
        builder.Services.AddBlazorStrap();

        logger.Error("AddLocalization");
        builder.Services.AddLocalization();

        logger.Error("ILocalizer Localizer");
        builder.Services.AddSingleton<ILocalizer, Localizer>();

        logger.Error("Services add basic services");
        builder.Services
               .AddSingleton(_ =>
                             {
                                 logger.Error("App Environment [START]");

                                 Preferences.Default.Set("environment", environment.ToEnum<ApplicationEnvironement>().ToString());

                                 logger.Error($"App Environment [DONE] {Preferences.Default}");

                                 return Preferences.Default;
                             })
               .AddSingleton(_ =>
                             {
                                 logger.Error("ThermostatModels [START]");

                                 ThermostatModels res = ThermostatModels.Create(configuration["Uploader:ThermostatModelsJsonFile"]);

                                 logger.Error($"ThermostatModels [DONE] {res}");

                                 return res;
                             })
               .RegisterServices(configuration);
        if (!OperatingSystem.IsWindows()) builder.Services.AddSingleton<TelroFen.Lib.Communication.SerialPort.ISerialPortHardwarePlatform, SerialPortLinks.SerialPortHardwareLinks>();

        logger.Error("Build Application");
        MauiApp app = builder.Build();
        IServiceProvider services = app.Services;



        logger.Error("Application services builded");

        CultureInfo cultInfo = CultureInfo.CreateSpecificCulture(Preferences.Default.Get("language",
                                                                                         "en"));
        Thread.CurrentThread.CurrentUICulture = cultInfo;
        Thread.CurrentThread.CurrentCulture = cultInfo;
        CultureInfo.DefaultThreadCurrentUICulture = cultInfo;
        CultureInfo.DefaultThreadCurrentCulture = cultInfo;

        logger.Error("Culture set");

        logger.Error("Creating services call [START]");
        StaticServiceProvider.Create(services);
        logger.Error("Creating services call [DONE]");

        logger.Error("MAUI app created");
        return app;
    }
}
