/*
 * Shows a cropped bitmap and its pixel size in a modal dialog, whose DialogResult the caller
 * reads: true from Save, false from the Cancel button.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace WindowsPhotoGalery
{
    public partial class CropPreviewWindow : Window
    {
        public CropPreviewWindow()
        {
            InitializeComponent();
            // Handled after the window handle exists.
            SourceInitialized += CropPreviewWindow_SourceInitialized;
        }

        private void CropPreviewWindow_SourceInitialized(object sender, System.EventArgs e)
        {
            AeroBorderFix.Apply(this, applyTint: true);
        }

        public CropPreviewWindow(BitmapSource image)
            : this()
        {
            PreviewImage.Source = image;
            // Needs a non-null image; 800×600 shows "800 × 600 pixel".
            ImageSizeText.Text = string.Format("{0} × {1} pixel", image.PixelWidth, image.PixelHeight);
        }

        private void SaveBt_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
