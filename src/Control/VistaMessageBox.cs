/*
 * The message box that the icon editor shows, in its plainest working form: WPF's MessageBox with
 * the given text, caption, buttons and image. The title icon names the kind of message.
 */
using System.Windows;

namespace WindowsPhotoGalery.Control
{
    public static class WPFTaskDialog
    {
        public enum TitleIcons
        {
            Info
        }
    }

    public static class VistaMessageBox
    {
        public static MessageBoxResult Show(
            string text,
            string caption,
            MessageBoxButton button,
            MessageBoxImage image,
            WPFTaskDialog.TitleIcons titleIcon)
        {
            return MessageBox.Show(text, caption, button, image);
        }
    }
}
