// Stand-in for what MAUI's XAML compiler generates for the app's DriverCheck.xaml: the base class and InitializeComponent.
// The page's layout (labels, activity indicator, Install/Skip/Always skip buttons) is not built: no native control is drawn,
// and the stand-in driver check always finds the driver, so the page moves on to MainPage at once.
namespace RoomControllerUploader
{
    public partial class DriverCheck : global::Microsoft.Maui.Controls.ContentPage
    {
        private void InitializeComponent()
        {
            Title = "DriverCheck";
        }
    }
}
