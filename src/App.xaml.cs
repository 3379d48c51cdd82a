using System.Windows;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// Interaction logic for App.xaml; the start opens MainWindow.xaml.
    /// </summary>
    public partial class App : Application
    {
    }
}
