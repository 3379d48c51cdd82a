/*
 * Shows one image file at a time and runs the program's tools on it. ShowImage is the only place
 * that sets currentFile, so it is the file that properties, rename, rating, crop, wallpaper, icon
 * editor and slideshow act on. The crop reads the selection rectangle on cropOverlay, maps it onto
 * photoImage and then onto the bitmap's pixels. The slideshow builds its file list once from
 * currentFile's folder and calls ShowImage on each timer tick. AppSettings supplies the stored
 * window bounds, fit mode, GIF playback and slideshow options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: shows one image and starts every other part of the
    /// program from its toolbar.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used as the suffix of the window title and as the caption of every error box.
        /// </summary>
        private const string Caption = "Windows Photo Galery";

        /// <summary>
        /// The formats of the Settings window's file-type list, for the open dialog and for a
        /// slideshow through all formats.
        /// </summary>
        private static readonly string[] ImageExtensions =
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp",
            ".svg", ".heic", ".heif", ".jxr", ".wdp", ".ico"
        };

        /// <summary>
        /// Public so that other windows can reuse it as their icon, as settingsBt_Click does for
        /// Settings.
        /// </summary>
        public BitmapFrame bestFrame;
        /// <summary>
        /// Always a full path once set, because ShowImage passes it through Path.GetFullPath; null
        /// until the first image opens successfully.
        /// </summary>
        private string currentFile;

        /// <summary>
        /// True only between a left button press and release on the overlay; MouseMove uses it to
        /// resize the selection.
        /// </summary>
        private bool isSelecting = false;
        private Point selectionStart;

        /// <summary>
        /// Non-null exactly while a slideshow runs; slideshowBt_Click uses this to toggle between
        /// starting and stopping.
        /// </summary>
        private DispatcherTimer slideshowTimer;
        private List<string> slideshowFiles;
        private int slideshowIndex;

        public MainWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent because ApplyFit sets properties on photoImage and
            // gifPlayer, which exist only once the XAML has loaded.
            ApplyProgramIcon();
            ApplyFit();

            if (AppSettings.RememberWindowPosition)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = AppSettings.MainX;
                Top = AppSettings.MainY;
                Width = AppSettings.MainWidth;
                Height = AppSettings.MainHeight;
            }
        }

        /// <summary>
        /// Takes the largest frame of the chosen program icon (Images/0.ico or Images/1.ico) as
        /// the window's icon; the Settings window calls it again when the choice changes.
        /// </summary>
        public void ApplyProgramIcon()
        {
            // The file name is the setting's value plus ".ico", so a ProgramIcon of 0 loads
            // Images/0.ico from the assembly's resources.
            Uri uri = new Uri(
                "pack://application:,,,/WindowsPhotoGalery;component/Images/" + AppSettings.ProgramIcon + ".ico",
                UriKind.Absolute);
            StreamResourceInfo sri = Application.GetResourceStream(uri);

            IconBitmapDecoder decoder = new IconBitmapDecoder(
                sri.Stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);

            // OrderByDescending on PixelWidth puts the widest frame first, so an icon with 16, 32
            // and 256 pixel frames gives the 256 pixel one. The OnLoad cache option has already
            // decoded the frames, so the resource stream can be disposed on the next line.
            bestFrame = decoder.Frames.OrderByDescending(frame => frame.PixelWidth).First();
            sri.Stream.Dispose();
            Icon = bestFrame;
        }

        private void ApplyFit()
        {
            // Uniform scales the image to fit the area and keeps its aspect ratio; None shows it
            // at its own size.
            Stretch stretch = AppSettings.AutoFit ? Stretch.Uniform : Stretch.None;
            photoImage.Stretch = stretch;
            gifPlayer.Stretch = stretch;
        }

        private void ShowError(string text)
        {
            MessageBox.Show(this, text, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void mainWnd_Loaded(object sender, RoutedEventArgs e)
        {
            // A file association starts the program with "%1".
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the executable path at index 0, so the file to open is at
            // index 1.
            if (args.Length < 2)
                return;

            ShowImage(args[1]);

            // For an .ico file the icon editor opens as well, whether or not ShowImage succeeded.
            if (Path.GetExtension(args[1]).Equals(".ico", StringComparison.OrdinalIgnoreCase))
                ShowIconEditor(args[1]);
        }

        private void mainWnd_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!AppSettings.RememberWindowPosition)
                return;

            // RestoreBounds holds the normal-state position and size, so a window closed while
            // maximized stores its size from before maximizing.
            Rect bounds = RestoreBounds;
            AppSettings.MainX = bounds.Left;
            AppSettings.MainY = bounds.Top;
            AppSettings.MainWidth = bounds.Width;
            AppSettings.MainHeight = bounds.Height;
        }

        /// <summary>
        /// Reads the whole file into memory before decoding, so the file stays free for renaming
        /// and for date and rating writes. Returns false, after a message, when it cannot be shown.
        /// </summary>
        private bool ShowImage(string path)
        {
            BitmapImage bitmap = new BitmapImage();
            try
            {
                // Inside the try, so an invalid path is reported by the same message as an
                // unreadable file.
                path = Path.GetFullPath(path);
                using (MemoryStream memory = new MemoryStream(File.ReadAllBytes(path)))
                {
                    bitmap.BeginInit();
                    // OnLoad makes EndInit decode everything at once, which lets the MemoryStream
                    // be disposed right after; Freeze then makes the bitmap read-only.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = memory;
                    bitmap.EndInit();
                }
                bitmap.Freeze();
            }
            catch (Exception ex)
            {
                ShowError("A kép nem nyitható meg:\n" + path + "\n\n" + ex.Message);
                return false;
            }

            // Reached only after a successful decode, so a failed open leaves the previous image,
            // title and currentFile unchanged.
            currentFile = path;
            Title = Path.GetFileName(path) + " - " + Caption;
            photoImage.Source = bitmap;
            selectionRect.Visibility = Visibility.Collapsed;

            bool playGif = AppSettings.AutoPlayGif &&
                Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase);

            // The GIF player gets the file's URI and reads the file itself; for any other file it
            // gets null.
            gifPlayer.Source = playGif ? new Uri(path) : null;
            gifPlayer.Visibility = playGif ? Visibility.Visible : Visibility.Collapsed;
            // Hidden, not collapsed: the still image keeps its place, which the crop maps from.
            photoImage.Visibility = playGif ? Visibility.Hidden : Visibility.Visible;
            if (playGif)
                gifPlayer.Play();

            // Refreshes the panel only while it is open; propertiesBt_Click fills it when it is
            // opened later.
            if (propertiesPanel.Visibility == Visibility.Visible)
                FillProperties();

            return true;
        }

        private void gifPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Loops the animation by seeking back near the start and playing again each time the
            // media ends.
            gifPlayer.Position = TimeSpan.FromMilliseconds(1);
            gifPlayer.Play();
        }

        private void openBt_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // Builds one pattern from the list, "*.jpg;*.jpeg;*.png" and so on, followed by an
            // entry that matches any file.
            dialog.Filter = "Képfájlok|" + string.Join(";", ImageExtensions.Select(ext => "*" + ext)) +
                "|Minden fájl (*.*)|*.*";

            if (dialog.ShowDialog(this) == true)
                ShowImage(dialog.FileName);
        }

        private void settingsBt_Click(object sender, RoutedEventArgs e)
        {
            Settings settings = new Settings();
            settings.Owner = this;
            settings.Icon = bestFrame;
            // ShowDialog blocks until Settings closes, so ApplyFit then picks up any change to the
            // fit setting.
            settings.ShowDialog();

            ApplyFit();
        }

        private void wallpaperBt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the wallpaper call is shown as an error box instead of
                // escaping the click handler.
                WallpaperManager.SetWallpaper(currentFile);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        #region Icon editor

        private void iconEditorBt_Click(object sender, RoutedEventArgs e)
        {
            ShowIconEditor(currentFile);
        }

        private void ShowIconEditor(string fileName)
        {
            // The editor is made visible before the file opens, so after a failed open it stays
            // visible behind the error message.
            iconEditor.Visibility = Visibility.Visible;
            try
            {
                iconEditor.OpenFile(fileName);
            }
            catch (Exception ex)
            {
                ShowError("Az ikon nem nyitható meg:\n" + fileName + "\n\n" + ex.Message);
            }
        }

        private void iconEditor_CloseRequested(object sender, EventArgs e)
        {
            iconEditor.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Properties

        private void propertiesBt_Click(object sender, RoutedEventArgs e)
        {
            if (currentFile == null)
            {
                ShowError("Nincs megnyitott kép.");
                return;
            }

            // Visible first: SetRating finds its stars in the applied templates.
            propertiesPanel.Visibility = Visibility.Visible;
            FillProperties();
        }

        private void FillProperties()
        {
            FileInfo info = new FileInfo(currentFile);
            // The cast holds because ShowImage is the only method here that sets
            // photoImage.Source, and it always sets a BitmapImage.
            BitmapSource bitmap = (BitmapSource)photoImage.Source;

            propertiesPanel.fileName = info.Name;
            // Both values come from the last write time, which the date and time handlers below
            // change.
            propertiesPanel.fileDate = info.LastWriteTime.ToString("yyyy. MM. dd.", CultureInfo.InvariantCulture);
            propertiesPanel.fileTime = info.LastWriteTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Rounds the size up to whole kilobytes: 1025 bytes gives (1025 + 1023) / 1024 = 2 KB,
            // and 0 bytes gives 0 KB.
            propertiesPanel.fileInfo = (info.Length + 1023) / 1024 + " KB, " +
                bitmap.PixelWidth + " × " + bitmap.PixelHeight + " pixel";
            // The setter also fills the labels from the fields above.
            propertiesPanel.PreviewImage = bitmap;
            propertiesPanel.SetRating(ReadRating(currentFile));
        }

        /// <summary>
        /// The rating stored in the file's metadata, or 0 where there is none or the format keeps
        /// no metadata.
        /// </summary>
        private static int ReadRating(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    // DelayCreation leaves the frames undecoded until they are needed, and the
                    // stream stays open only while the rating is read.
                    BitmapDecoder decoder = BitmapDecoder.Create(
                        stream,
                        BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None);
                    BitmapMetadata metadata = decoder.Frames[0].Metadata as BitmapMetadata;
                    return metadata == null ? 0 : metadata.Rating;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes the rating into the file's own metadata without re-encoding it; false when the
        /// format or the file leaves no room for it.
        /// </summary>
        private static bool WriteRatingInPlace(string path, int rating)
        {
            try
            {
                // ReadWrite access is needed because the in-place writer saves into the same
                // stream that the decoder reads.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(
                        stream,
                        BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.Default);
                    // The writer can only use room that already exists in the file's metadata, so
                    // TrySave returns false when the new value does not fit instead of growing the
                    // file.
                    InPlaceBitmapMetadataWriter writer = decoder.Frames[0].CreateInPlaceBitmapMetadataWriter();
                    if (writer == null)
                        return false;

                    writer.Rating = rating;
                    return writer.TrySave();
                }
            }
            catch
            {
                return false;
            }
        }

        private void propertiesPanel_CloseRequested(object sender, EventArgs e)
        {
            propertiesPanel.Visibility = Visibility.Collapsed;
        }

        private void propertiesPanel_RenameRequested(object sender, PropertiesPanel.FileRenameEventArgs e)
        {
            // The panel supplies only the base name, so the current extension is kept: renaming
            // "a.jpg" to "b" gives "b.jpg" in the same folder.
            string newPath = Path.Combine(
                Path.GetDirectoryName(currentFile),
                e.NewName + Path.GetExtension(currentFile));

            // The case-insensitive comparison lets a case-only rename such as "photo.jpg" to
            // "Photo.jpg" pass the existence check, which would otherwise find the file itself.
            if (!string.Equals(newPath, currentFile, StringComparison.OrdinalIgnoreCase) && File.Exists(newPath))
            {
                ShowError("Már létezik ilyen nevű fájl: " + Path.GetFileName(newPath));
                return;
            }

            try
            {
                // This comparison is case-sensitive, so a case-only rename still runs File.Move,
                // and only an identical name skips it.
                if (newPath != currentFile)
                    File.Move(currentFile, newPath);
            }
            catch (Exception ex)
            {
                ShowError("Az átnevezés nem sikerült.\n\n" + ex.Message);
                return;
            }

            currentFile = newPath;
            Title = Path.GetFileName(newPath) + " - " + Caption;
            // Setting Success tells the panel that the rename took effect; FillProperties then
            // shows the file under its new name.
            e.Success = true;
            FillProperties();
        }

        private void propertiesPanel_FileDateChanged(object sender, PropertiesPanel.FileDateChangedEventArgs e)
        {
            try
            {
                DateTime current = File.GetLastWriteTime(currentFile);
                // Only the date part is replaced; the time of day stays as it was.
                File.SetLastWriteTime(currentFile, e.NewDate.Date + current.TimeOfDay);
                e.Success = true;
            }
            catch (Exception ex)
            {
                ShowError("A dátum módosítása nem sikerült.\n\n" + ex.Message);
            }
        }

        private void propertiesPanel_FileTimeChanged(object sender, PropertiesPanel.FileTimeChangedEventArgs e)
        {
            try
            {
                DateTime current = File.GetLastWriteTime(currentFile);
                // The mirror of the date handler: the calendar day is kept and only the time of
                // day is replaced by NewTime.
                File.SetLastWriteTime(currentFile, current.Date + e.NewTime);
                e.Success = true;
            }
            catch (Exception ex)
            {
                ShowError("Az időpont módosítása nem sikerült.\n\n" + ex.Message);
            }
        }

        private void propertiesPanel_RatingChanged(object sender, PropertiesPanel.RatingChangedEventArgs e)
        {
            string extension = Path.GetExtension(currentFile).ToLowerInvariant();
            // HEIC and HEIF ratings go through HeicMetadata; every other format is written in
            // place by WriteRatingInPlace.
            bool saved = extension == ".heic" || extension == ".heif"
                ? HeicMetadata.SetRating(currentFile, e.Rating)
                : WriteRatingInPlace(currentFile, e.Rating);

            if (!saved)
                ShowError("Az értékelés mentése nem sikerült.");
        }

        private void propertiesPanel_RatingDeleteRequested(object sender, EventArgs e)
        {
            // Deleting writes a rating of 0 in place for every format, and the stars are cleared
            // only when that write succeeds.
            if (WriteRatingInPlace(currentFile, 0))
                propertiesPanel.SetRating(0);
            else
                ShowError("Az értékelés törlése nem sikerült.");
        }

        #endregion

        #region Crop

        private void cropOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (photoImage.Source == null)
                return;

            isSelecting = true;
            selectionStart = e.GetPosition(cropOverlay);
            // Mouse capture keeps move and release events coming to the overlay while the cursor
            // is dragged outside it.
            cropOverlay.CaptureMouse();
            UpdateSelection(selectionStart);
            selectionRect.Visibility = Visibility.Visible;
        }

        private void cropOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            if (isSelecting)
                UpdateSelection(e.GetPosition(cropOverlay));
        }

        private void cropOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isSelecting = false;
            cropOverlay.ReleaseMouseCapture();
        }

        private void UpdateSelection(Point end)
        {
            // Rect built from two points takes their minimum and maximum, so dragging up or left
            // still gives a positive width and height.
            Rect rect = new Rect(selectionStart, end);
            Canvas.SetLeft(selectionRect, rect.X);
            Canvas.SetTop(selectionRect, rect.Y);
            selectionRect.Width = rect.Width;
            selectionRect.Height = rect.Height;
        }

        private void cropBt_Click(object sender, RoutedEventArgs e)
        {
            BitmapSource source = photoImage.Source as BitmapSource;
            Rect selection = Rect.Empty;

            if (source != null && selectionRect.Visibility == Visibility.Visible)
            {
                // From the overlay to the shown image, then from its display size to its pixels.
                double left = Canvas.GetLeft(selectionRect);
                double top = Canvas.GetTop(selectionRect);
                // TranslatePoint maps both corners from overlay coordinates into photoImage's own
                // coordinates, which start at the shown image's top left corner.
                selection = new Rect(
                    cropOverlay.TranslatePoint(new Point(left, top), photoImage),
                    cropOverlay.TranslatePoint(new Point(left + selectionRect.Width, top + selectionRect.Height), photoImage));
                // Converts display units to pixels: a 4000 pixel wide image shown 800 units wide
                // gives a factor of 5, so a selection from 100 to 300 becomes 500 to 1500.
                selection.Scale(
                    source.PixelWidth / photoImage.ActualWidth,
                    source.PixelHeight / photoImage.ActualHeight);
                // Clips the selection to the bitmap; a selection wholly outside the image becomes
                // Rect.Empty and is rejected below.
                selection.Intersect(new Rect(0, 0, source.PixelWidth, source.PixelHeight));
            }

            if (selection.IsEmpty || selection.Width < 1 || selection.Height < 1)
            {
                ShowError("Jelöljön ki egy területet a képen a vágáshoz.");
                return;
            }

            // The Int32Rect casts drop the fractional part of each coordinate and size.
            CroppedBitmap cropped = new CroppedBitmap(
                source,
                new Int32Rect((int)selection.X, (int)selection.Y, (int)selection.Width, (int)selection.Height));

            CropPreviewWindow preview = new CropPreviewWindow(cropped);
            preview.Owner = this;
            if (preview.ShowDialog() != true)
                return;

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = Path.GetFileNameWithoutExtension(currentFile) + "_vagott";
            dialog.DefaultExt = ".png";
            dialog.Filter = "PNG kép (*.png)|*.png|JPEG kép (*.jpg)|*.jpg;*.jpeg";
            if (dialog.ShowDialog(this) != true)
                return;

            string extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            // Only .jpg and .jpeg give JPEG output; any other extension typed into the dialog is
            // saved as PNG.
            BitmapEncoder encoder = extension == ".jpg" || extension == ".jpeg"
                ? (BitmapEncoder)new JpegBitmapEncoder()
                : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(cropped));

            try
            {
                // FileMode.Create overwrites an existing file, which the save dialog asks the user
                // to confirm.
                using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
            catch (Exception ex)
            {
                ShowError("A kivágott kép mentése nem sikerült.\n\n" + ex.Message);
            }
        }

        #endregion

        #region Slideshow

        private void slideshowBt_Click(object sender, RoutedEventArgs e)
        {
            if (slideshowTimer != null)
            {
                StopSlideshow();
                return;
            }

            if (currentFile == null)
            {
                ShowError("Nincs megnyitott kép.");
                return;
            }

            // Only the current file's format, or every format of the file-type list.
            string extension = Path.GetExtension(currentFile);
            bool allFormats = AppSettings.SlideshowAllFormats;
            // ImageExtensions holds lowercase entries, hence the ToLowerInvariant; the list is
            // sorted by full path, ignoring case.
            slideshowFiles = Directory.GetFiles(Path.GetDirectoryName(currentFile))
                .Where(file => allFormats
                    ? ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())
                    : Path.GetExtension(file).Equals(extension, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Finds where the current file stands in the list, so the first tick shows the file
            // after it; if it is not found the index is -1 and the first tick shows the first
            // file.
            slideshowIndex = slideshowFiles.FindIndex(
                file => file.Equals(currentFile, StringComparison.OrdinalIgnoreCase));

            slideshowTimer = new DispatcherTimer();
            // The setting is read as seconds, so a value of 5 shows a new image every five
            // seconds.
            slideshowTimer.Interval = TimeSpan.FromSeconds(AppSettings.SlideshowInterval);
            slideshowTimer.Tick += slideshowTimer_Tick;
            slideshowTimer.Start();
            slideshowBt.Content = "Vetítés leállítása";
        }

        private void slideshowTimer_Tick(object sender, EventArgs e)
        {
            // Stopped while the next image loads, so that an error message does not let further
            // ticks pile up behind it.
            slideshowTimer.Stop();

            slideshowIndex++;
            // With three files, an index of 2 steps to 3, which is past the end, so the show
            // either stops or wraps to index 0 when repeating is on.
            if (slideshowIndex >= slideshowFiles.Count)
            {
                if (!AppSettings.SlideshowRepeat)
                {
                    StopSlideshow();
                    return;
                }

                slideshowIndex = 0;
            }

            // The fade is started only when the image actually opened, animating imageHost's
            // opacity from 0 to 1 over 600 milliseconds.
            if (ShowImage(slideshowFiles[slideshowIndex]) && AppSettings.SlideshowFadeEffect)
                imageHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)));

            // Restarting the timer only after ShowImage returns means the interval counts from
            // when the image appears.
            slideshowTimer.Start();
        }

        private void StopSlideshow()
        {
            slideshowTimer.Stop();
            // Setting the timer to null is what marks the slideshow as stopped for the next button
            // click.
            slideshowTimer = null;
            slideshowBt.Content = "Vetítés";
        }

        #endregion
    }
}
