// Stand-in for what MAUI's XAML compiler generates for the app's MainPage.xaml: the base class, the x:Name field and
// InitializeComponent building the page's content. BackgroundColor (a DynamicResource) is left out: no native control is drawn.
namespace RoomControllerUploader
{
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
        private global::Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView blazor_web_view;

        private void InitializeComponent()
        {
            blazor_web_view = new global::Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView { HostPage = "wwwroot/Index.html" };
            blazor_web_view.RootComponents.Add(new global::Microsoft.AspNetCore.Components.WebView.Maui.RootComponent
            {
                Selector = "#app",
                ComponentType = typeof(global::RoomControllerUploader.Main),
            });
            Content = blazor_web_view;
        }
    }
}
