/*
 * Hosts the Blazor web view and records its start-up and failures. The constructor builds the XAML
 * tree, then subscribes to the BlazorWebView lifecycle events. Once the web view is initialized,
 * it also subscribes to events of the underlying WebView2 control. Every handler and page
 * lifecycle override only writes diagnostics, all at Error level, and the overrides still call
 * their base methods.
 */
using Microsoft.AspNetCore.Components.WebView;

using Serilog;

namespace RoomControllerUploader;

public partial class MainPage
{
    protected ILogger Logger;

    public MainPage(ILogger logger)
    {
        Logger = logger;

        Logger.Error("Main page constructor [START]");
        InitializeComponent();
        Logger.Error("Main page constructor [END]");

        // blazor_web_view exists only after InitializeComponent has built the XAML tree, so these
        // subscriptions must follow it.
        blazor_web_view.BlazorWebViewInitializing += BlazorWebViewInitializing;
        blazor_web_view.BlazorWebViewInitialized  += BlazorWebViewInitialized;
        blazor_web_view.UrlLoading                += BlazorWebViewUrlLoading;
    }

    void BlazorWebViewInitializing(object                               sender,
                                   BlazorWebViewInitializingEventArgs   args)
    {
        // EnvironmentOptions can be null, and the null-conditional then logs an empty value
        // instead of throwing.
        Logger.Error($"Main page BlazorWebViewInitializing: env options additionnal args: {args.EnvironmentOptions?.AdditionalBrowserArguments}");
        Logger.Error($"Main page BlazorWebViewInitializing: env options browser version: {args.EnvironmentOptions?.TargetCompatibleBrowserVersion}");
        Logger.Error($"Main page BlazorWebViewInitializing: browser exec folder: {args.BrowserExecutableFolder}");
        Logger.Error($"Main page BlazorWebViewInitializing: user data folder: {args.UserDataFolder}");
    }

    void BlazorWebViewInitialized(object                            sender,
                                  BlazorWebViewInitializedEventArgs args)
    {
        Logger.Error($"Main page BlazorWebViewInitialized: {args?.WebView}");

        // The native WebView2 control is reachable only from this event, so its handlers can be
        // attached no earlier than here.
        args.WebView.CoreWebView2Initialized += BlazorWebViewCoreWebView2Initialized;
        args.WebView.CoreProcessFailed       += BlazorWebViewCoreProcessFailed;
    }

    void BlazorWebViewCoreWebView2Initialized(Microsoft.UI.Xaml.Controls.WebView2              sender,
                                              Microsoft.UI.Xaml.Controls.CoreWebView2InitializedEventArgs args)
    {
        // Exception is null when CoreWebView2 starts successfully, so a normal start logs an empty
        // value here.
        Logger.Error($"Main page BlazorWebViewCoreWebView2Initialized: exception: {args?.Exception}");
    }

    void BlazorWebViewCoreProcessFailed(Microsoft.UI.Xaml.Controls.WebView2                  sender,
                                              Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs args)
    {
        // Raised when a WebView2 browser, renderer or other process fails; Reason, ExitCode and
        // ProcessFailedKind together identify which process failed and how.
        Logger.Error($"Main page CoreProcessFailed: reason: {args.Reason}");
        Logger.Error($"Main page CoreProcessFailed: exit code: {args.ExitCode}");
        Logger.Error($"Main page CoreProcessFailed: process description: {args.ProcessDescription}");
        Logger.Error($"Main page CoreProcessFailed: kind: {args.ProcessFailedKind}");
        Logger.Error($"Main page CoreProcessFailed: Frame info: {args.FrameInfosForFailedProcess}");
    }

    void BlazorWebViewUrlLoading(object               sender,
                                 UrlLoadingEventArgs args)
    {
        // Runs for each URL the web view is about to load; the strategy records whether it opens
        // inside the view, opens externally or is cancelled.
        Logger.Error($"Main page UrlLoading: url: {args.Url}");
        Logger.Error($"Main page UrlLoading: strategy: {args.UrlLoadingStrategy}");
    }

    protected override void OnAppearing()
    {
        Logger.Error("Main page on appearing [START]");

        base.OnAppearing();

        Logger.Error("Main page on appearing [DONE]");
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        Logger.Error($"Main page OnNavigatedFrom {args}");
        base.OnNavigatedFrom(args);
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        Logger.Error($"Main page OnNavigatedTo {args}");

        base.OnNavigatedTo(args);
    }
}
