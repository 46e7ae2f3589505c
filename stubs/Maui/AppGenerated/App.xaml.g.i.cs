// Stand-in for the entry point that WinUI's XAML compiler generates for the app's Platforms/Windows/App.xaml:
// it starts the WinUI application, RoomControllerUploader.WinUI.App, on the main thread.
namespace RoomControllerUploader.WinUI
{
    public static partial class Program
    {
        [global::System.STAThread]
        private static void Main(string[] args)
        {
            global::Microsoft.UI.Xaml.Application.Start(p => new App());
        }
    }
}
