/*
 * Shows a scaled preview and the properties of one image, and lets the user edit its rating, file
 * name, date and time in place. The panel never touches files itself. It raises events, and for
 * rename, date and time it waits for the handler to set Success before it leaves edit mode.
 * Callers fill the public fileName, fileDate, fileTime and fileInfo fields before assigning
 * PreviewImage, because the setter copies them into the labels. Each editor works by swapping a
 * button for an editor control through Visibility, and the isEditing flags stop an editor from
 * being re-entered.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Globalization;
using System.Diagnostics;

namespace WindowsPhotoGalery
{
    public partial class PropertiesPanel : UserControl
    {
        public event EventHandler CloseRequested;
        /// <summary>
        /// fileDate is parsed with the hu-HU culture when date editing starts, so it must use that
        /// culture's form, such as the "yyyy. MM. dd." text SaveFileDate writes back.
        /// </summary>
        public string fileName;
        public string fileDate;
        public string fileTime;
        public string fileInfo;

        public event EventHandler<RatingChangedEventArgs> RatingChanged;
        public event EventHandler<FileRenameEventArgs> RenameRequested;
        public event EventHandler RatingDeleteRequested;

        private bool isEditingFileName = false;
        /// <summary>
        /// Kept in 0..5 when set through SetRating. A star click stores the button's Tag directly,
        /// without clamping.
        /// </summary>
        private int currentRating = 0;
        /// <summary>
        /// Clamps the value, so 7 becomes 5 and -2 becomes 0. A layout pass runs before UpdateStars
        /// so the star buttons have visual children when it searches them for their Image.
        /// </summary>
        public void SetRating(int rating)
        {
            if (rating < 0) rating = 0;
            if (rating > 5) rating = 5;

            currentRating = rating;
            this.UpdateLayout();
            UpdateStars(currentRating);
        }
        public class RatingChangedEventArgs : EventArgs
        {
            public int Rating { get; private set; }
            public RatingChangedEventArgs(int rating) { Rating = rating; }
        }
        /// <summary>
        /// The rename handler must set Success to true. Otherwise the name editor stays open with
        /// the typed text.
        /// </summary>
        public class FileRenameEventArgs : EventArgs
        {
            public string NewName { get; private set; }
            public bool Success { get; set; }
            public FileRenameEventArgs(string newName) { NewName = newName; }
        }

        public PropertiesPanel()
        {
            InitializeComponent();
        }

        private void closeBt_Click(object sender, RoutedEventArgs e)
        {
            if (CloseRequested != null) CloseRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fits a BitmapSource into a 110x80 box while keeping its aspect ratio. It then sizes the
        /// reflection, the shadow and the 3D quad from that fit. For a 400x300 bitmap, scale is
        /// min(0.275, 0.2667) = 0.2667, giving 106.67x80; the reflection is 85.33 wide with its top
        /// at 86.
        /// </summary>
        public ImageSource PreviewImage
        {
            get { return previewImage.Source; }
            set
            {
                previewImage.Source = value;

                var bitmap = value as System.Windows.Media.Imaging.BitmapSource;
                if (bitmap != null)
                { 
                    double maxWidth = 110;
                    double maxHeight = 80;

                    double scaleWidth = maxWidth / bitmap.PixelWidth;
                    double scaleHeight = maxHeight / bitmap.PixelHeight;
                    double scale = Math.Min(scaleWidth, scaleHeight);

                    double displayWidth = bitmap.PixelWidth * scale;
                    double displayHeight = bitmap.PixelHeight * scale;

                    previewImage.Width = displayWidth;
                    previewImage.Height = displayHeight;

                    previewReflection.Width = displayWidth * 0.8;
                    previewReflection.Height = 26;
                    previewReflection.Margin = new Thickness(0, displayHeight + 6, 0, 0);

                    // The quad's corners span ±ratio in x and ±1 in y, so the mesh has the same
                    // aspect as the displayed image. At 106.67x80, x runs from -1.333 to 1.333.
                    double ratio = displayWidth / displayHeight;
                    double shadowH, shadowY, shadowX;
                    // Portrait case: a 300x400 bitmap scales by 0.2 to 60x80, giving shadow width
                    // 25, top 30+48=78 and left 72. In the landscape example, width is 80, top
                    // 30+56=86 and left 96.
                    if (displayHeight > displayWidth)
                    {
                        shadowH = 25;
                        shadowY = 30 + displayHeight * 0.6;
                        shadowX = displayWidth * 1.2;
                    }
                    else
                    {
                        shadowH = 80;
                        shadowY = 30 + displayHeight * 0.7;
                        shadowX = shadowH * 1.2;
                    }
                    previewShadow.Width = shadowH;
                    previewShadow.Margin = new Thickness(shadowX, shadowY, 0, 0);

                    var positions = new System.Windows.Media.Media3D.Point3DCollection(new System.Windows.Media.Media3D.Point3D[]
                    {
                        new System.Windows.Media.Media3D.Point3D(-ratio, 1, 0),
                        new System.Windows.Media.Media3D.Point3D(ratio, 1, 0),
                        new System.Windows.Media.Media3D.Point3D(-ratio, -1, 0),
                        new System.Windows.Media.Media3D.Point3D(ratio, -1, 0)
                    });
                    previewMesh.Positions = positions;
                    
                    // The labels are refreshed only here, and only when the assigned value is a
                    // BitmapSource. Other ImageSource types leave the old texts showing.
                    fileNameLabel.Content = fileName;
                    fileDateLabel.Content = fileDate;
                    fileTimeLabel.Content = fileTime;
                    filesizeLabel.Content = fileInfo;
                }
            }
        }

        /// <summary>
        /// Each star button's Tag holds its star number. Hovering previews that rating in the hover
        /// style until MouseLeave restores currentRating.
        /// </summary>
        private void RatingStar_MouseEnter(object sender, MouseEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;

            int hoverRating = Convert.ToInt32(btn.Tag);
            UpdateStars(hoverRating, true);
        }

        private void RatingStar_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdateStars(currentRating);
        }

        /// <summary>
        /// Sets the rating from the clicked star's Tag and notifies listeners. Clicking the star
        /// that is already set keeps the same value rather than clearing it.
        /// </summary>
        private void RatingStar_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null) return;

            currentRating = Convert.ToInt32(btn.Tag);
            UpdateStars(currentRating);

            if (RatingChanged != null)
                RatingChanged(this, new RatingChangedEventArgs(currentRating));
        }
        /// <summary>
        /// Chooses each star's look by shifting its inner Image with a left margin. Stars at or
        /// below the rating get 0, or -16 while hovering, and stars above it get -32. With rating
        /// 3, tags 1–3 get 0 and tags 4–5 get -32. Children that are not buttons, or have no Image
        /// yet, are skipped.
        /// </summary>
        private void UpdateStars(int rating, bool hover = false)
        {
            foreach (var child in ratingPanel.Children)
            {
                var btn = child as Button;
                if (btn == null) continue;

                int index = Convert.ToInt32(btn.Tag);
                var image = FindVisualChild<Image>(btn);

                if (image == null) continue;
                
                if (index <= rating)
                {
                    if(hover) image.Margin = new Thickness(-16, 0, 0, 0);
                    else image.Margin = new Thickness(0, 0, 0, 0);
                }
                else
                {
                    image.Margin = new Thickness(-32, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first T in pre-order, checking a child before its
        /// descendants and earlier siblings first. It returns null when nothing matches.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                if (child is T)
                    return (T)child;
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }

        /// <summary>
        /// Only raises the event; the panel's stars and currentRating are not changed here.
        /// </summary>
        private void rateDel_bt_Click(object sender, RoutedEventArgs e)
        {
            if (RatingDeleteRequested != null)
                RatingDeleteRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// The editor starts with the name minus its extension, so "photo.jpg" shows "photo".
        /// NewName therefore normally lacks the extension. Nothing happens without a fileName or
        /// while an edit is already open.
        /// </summary>
        private void fileNameBt_Click(object sender, RoutedEventArgs e)
        {
            if (isEditingFileName) return;

            if (String.IsNullOrEmpty(fileName))
                return;

            isEditingFileName = true;
            fileNameEditor.Text = Path.GetFileNameWithoutExtension(fileName);
            fileNameBt.Visibility = Visibility.Collapsed;
            fileNameEditor.Visibility = Visibility.Visible;
            fileNameEditor.Focus();
            fileNameEditor.SelectAll();
        }

        private void fileNameEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveFileName();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelFileName();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Losing focus commits the edit. After Escape, CancelFileName has already cleared the
        /// flag, so the following focus loss does not save.
        /// </summary>
        private void fileNameEditor_LostFocus(object sender, RoutedEventArgs e)
        {
            if (isEditingFileName)
                SaveFileName();
        }

        /// <summary>
        /// Blank text after trimming cancels the edit. Invalid text shows a warning and keeps the
        /// editor open. The editor also stays open if no handler is subscribed or the handler
        /// reports failure.
        /// </summary>
        private void SaveFileName()
        {
            if (!isEditingFileName) return;

            string newName = fileNameEditor.Text.Trim();

            if (string.IsNullOrEmpty(newName))
            {
                CancelFileName();
                return;
            }

            // Rejects characters that are invalid in Windows file names, and trailing dots or
            // spaces, which Windows drops from file names.
            if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                newName.EndsWith(".") || newName.EndsWith(" "))
            {
                MessageBox.Show("Érvénytelen fájlnév!", "WindowsPhotoGalery",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (RenameRequested != null)
            {
                var args = new FileRenameEventArgs(newName);
                RenameRequested(this, args);
                if (args.Success)
                    CancelFileName();
            }
        }

        private void CancelFileName()
        {
            isEditingFileName = false;
            fileNameEditor.Visibility = Visibility.Collapsed;
            fileNameBt.Visibility = Visibility.Visible;
        }

        private bool isEditingFileDate = false;
        private DateTime originalFileDate;

        public event EventHandler<FileDateChangedEventArgs> FileDateChanged;

        public class FileDateChangedEventArgs : EventArgs
        {
            public DateTime NewDate { get; private set; }
            public bool Success { get; set; }
            public FileDateChangedEventArgs(DateTime newDate) { NewDate = newDate; }
        }

        /// <summary>
        /// Closes the time editor first so that only one editor is visible. If fileDate does not
        /// parse as a hu-HU date, editing does not start and the button stays shown.
        /// </summary>
        private void fileDateBt_Click(object sender, RoutedEventArgs e)
        {
            if (fileTimeEditor.Visibility == Visibility.Visible)
            {
                CloseTimeEditor();
            }

            fileDateEditor.IsDropDownOpen = false;
            
            if (isEditingFileDate) return;

            DateTime parsed;
            if (!DateTime.TryParse(fileDate, CultureInfo.GetCultureInfo("hu-HU"), DateTimeStyles.None, out parsed))
                return;

            originalFileDate = parsed;
            isEditingFileDate = true;
            fileDateEditor.SelectedDate = parsed;
            fileDateBt.Visibility = Visibility.Collapsed;
            fileDateEditor.Visibility = Visibility.Visible;
            fileDateEditor.Focus();
        }

        private void fileDateEditor_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Swaps the DatePicker's drop-down button template for the "Win7CalendarButtonTemplate"
        /// resource. ApplyTemplate is called first so "PART_Button" can be found in the template.
        /// If either is missing, the default look remains.
        /// </summary>
        private void fileDateEditor_Loaded(object sender, RoutedEventArgs e)
        {
            var dp = sender as DatePicker;
            if (dp == null) return;
            
            dp.ApplyTemplate();
            var btn = dp.Template.FindName("PART_Button", dp) as Button;
            if (btn == null) return;

            var template =
                this.TryFindResource("Win7CalendarButtonTemplate") as ControlTemplate;

            if (template != null)
            {
                btn.Template = template;
                Debug.WriteLine("Win7 naptárgomb sablon alkalmazva!");
            }
            else
            {
                Debug.WriteLine("Win7CalendarButtonTemplate nem található!");
            }
        }

        /// <summary>
        /// Closing the calendar pop-up commits the picked date.
        /// </summary>
        private void fileDateEditor_CalendarClosed(object sender, RoutedEventArgs e)
        {
            SaveFileDate();
        }

        private void fileDateEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveFileDate();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelFileDate();
                e.Handled = true;
            }
        }

        /// <summary>
        /// While the calendar pop-up is open, focus moves into it, and saving at that point would
        /// commit too early. Saving is skipped until the pop-up closes.
        /// </summary>
        private void fileDateEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!isEditingFileDate)
                return;

            if (fileDateEditor.IsDropDownOpen)
                return;

            SaveFileDate();
        }

        /// <summary>
        /// Any time of day is dropped with .Date. On success the label text is rewritten in "yyyy.
        /// MM. dd." form, which the hu-HU parse in fileDateBt_Click reads back. On failure, or with
        /// no handler, the editor stays open.
        /// </summary>
        private void SaveFileDate()
        {
            if (!isEditingFileDate || !fileDateEditor.SelectedDate.HasValue)
                return;

            DateTime selected = fileDateEditor.SelectedDate.Value.Date;

            var args = new FileDateChangedEventArgs(selected);
            if (FileDateChanged != null)
            {
                FileDateChanged(this, args);
                if (args.Success)
                {
                    fileDate = selected.ToString("yyyy. MM. dd.");
                    fileDateLabel.Content = fileDate;
                    CancelFileDate();
                }
            }
        }

        private void CancelFileDate()
        {
            isEditingFileDate = false;
            fileDateEditor.IsDropDownOpen = false;
            fileDateEditor.Visibility = Visibility.Collapsed;
            fileDateBt.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Has the same effect as CancelFileDate; it is used when switching to the time editor.
        /// </summary>
        private void CloseDateEditor()
        {
            fileDateEditor.IsDropDownOpen = false;
            fileDateEditor.Visibility = Visibility.Collapsed;
            fileDateBt.Visibility = Visibility.Visible;
            isEditingFileDate = false;
        }

        public event EventHandler<FileTimeChangedEventArgs> FileTimeChanged;

        /// <summary>
        /// Success starts false, so the handler must set it to true before the new time is shown.
        /// </summary>
        public class FileTimeChangedEventArgs : EventArgs
        {
            public TimeSpan NewTime { get; private set; }
            public bool Success { get; set; }

            public FileTimeChangedEventArgs(TimeSpan newTime)
            {
                NewTime = newTime;
                Success = false;
            }
        }

        /// <summary>
        /// Unlike name and date editing, time editing has no flag, and clicking again simply
        /// restarts the editor. The label is parsed as a TimeSpan, so "14:30" gives 14h30m; if it
        /// fails to parse, the current time of day is used.
        /// </summary>
        private void fileTimeBt_Click(object sender, RoutedEventArgs e)
        {
            if (isEditingFileDate || fileDateEditor.Visibility == Visibility.Visible)
            {
                CloseDateEditor();
            }

            fileDateEditor.IsDropDownOpen = false;
            fileDateEditor.Visibility = Visibility.Collapsed;
            fileDateBt.Visibility = Visibility.Visible;


            TimeSpan current;
            if (!TimeSpan.TryParse(Convert.ToString(fileTimeLabel.Content), out current))
            {
                current = DateTime.Now.TimeOfDay;
            }

            fileTimeEditor.SelectedTime = current;
            fileTimeBt.Visibility = Visibility.Collapsed;
            fileTimeEditor.Visibility = Visibility.Visible;
            fileTimeEditor.BeginEdit();
        }

        /// <summary>
        /// On success the label shows hours and minutes only, so 9h5m12s becomes "09:05". On
        /// failure, or with no handler, the editor stays open.
        /// </summary>
        private void fileTimeEditor_TimeAccepted(object sender, EventArgs e)
        {
            TimeSpan newTime = fileTimeEditor.SelectedTime;

            if (FileTimeChanged != null)
            {
                var args = new FileTimeChangedEventArgs(newTime);
                FileTimeChanged(this, args);
                if (args.Success)
                {
                    fileTimeLabel.Content = newTime.ToString(@"hh\:mm");
                    CloseTimeEditor();
                }
            }
        }

        private void fileTimeEditor_TimeCanceled(object sender, EventArgs e)
        {
            CloseTimeEditor();
        }

        /// <summary>
        /// Only swaps visibility, since there is no time-editing flag to reset.
        /// </summary>
        private void CloseTimeEditor()
        {
            fileTimeEditor.Visibility = Visibility.Collapsed;
            fileTimeBt.Visibility = Visibility.Visible;
        }
    }
}
