/*
 * Code-behind for a WPF settings window. It loads values from AppSettings into its controls,
 * writes control changes back to AppSettings, and manages per-user file associations for the
 * viewer. On Loaded it fills the controls while isLoadingSettings is raised, so the change
 * handlers do not write back the values being loaded. It then builds the file-type list, placing
 * each type in the associated or available list box by comparing the Explorer UserChoice ProgId
 * with the type's ProgId. Adding a type saves the prior ProgId under the app's own registry key
 * and runs PhotoGaleryAssoc.exe for each extension; removing a type sends the saved ProgId back
 * through the same helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// The XAML-generated controls must exist before any handler touches them, so
        /// InitializeComponent runs first.
        /// </summary>
        public Settings()
        {
            InitializeComponent();
            // SourceInitialized is raised once the window's native handle exists, which is the
            // point at which AeroBorderFix.Apply is given the window.
            this.SourceInitialized += SettingsWindow_SourceInitialized;
        }
        /// <summary>
        /// Win32 icon extraction: nIconIndex selects an icon by position, or by resource ID when
        /// negative, and the large and small handle arrays receive up to nIcons handles.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern uint ExtractIconEx(
            string szFileName,
            int nIconIndex,
            IntPtr[] phiconLarge,
            IntPtr[] phiconSmall,
            uint nIcons);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Pulls the large icon at the given position from the system imageres.dll and returns it
        /// as a frozen 24x24 WPF bitmap, or null when no icon comes back.
        /// </summary>
        private ImageSource LoadSystemIcon(int index)
        {
            string dllPath = System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\imageres.dll");

            IntPtr[] icons = new IntPtr[1];
            // Only the large-icon array is passed, so at most one handle is written into icons[0];
            // the return count is not checked here, so the handle test below decides success.
            ExtractIconEx(dllPath, index, icons, null, 1);

            if (icons[0] == IntPtr.Zero)
                return null;

            try
            {
                BitmapSource bmp = Imaging.CreateBitmapSourceFromHIcon(
                    icons[0],
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(24, 24));

                // Freezing makes the bitmap read-only, so it can be shared by the list items and
                // used from other threads.
                bmp.Freeze();
                return bmp;
            }
            finally
            {
                // The native icon handle is released in finally, so it is freed both after a
                // successful conversion and when the conversion throws.
                DestroyIcon(icons[0]);
            }
        }

        /// <summary>
        /// Win32 LoadImage flag values for the icon image type and default colour loading.
        /// </summary>
        private const uint IMAGE_ICON = 1;
        private const uint LR_DEFAULTCOLOR = 0;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr LoadImage(IntPtr hinst, IntPtr lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        /// <summary>
        /// Loads an icon embedded in the file the executing assembly was loaded from, chosen by
        /// resource ID rather than by position, and returns it as a frozen 24x24 bitmap or null.
        /// </summary>
        private ImageSource LoadAppIcon(int resourceId)
        {
            string exePath = Assembly.GetExecutingAssembly().Location;

            IntPtr[] icons = new IntPtr[1];
            // The ID is negated because ExtractIconEx treats a negative index as a resource ID;
            // for example LoadAppIcon(104) passes -104 and asks for the icon whose resource ID is
            // 104.
            uint extracted = ExtractIconEx(exePath, -resourceId, icons, null, 1);

            // Both a zero extraction count and an empty handle are treated as "no icon", so the
            // caller gets null rather than an exception.
            if (extracted == 0 || icons[0] == IntPtr.Zero)
                return null;

            try
            {
                BitmapSource bmp = Imaging.CreateBitmapSourceFromHIcon(
                    icons[0],
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(24, 24));

                bmp.Freeze();
                return bmp;
            }
            finally
            {
                DestroyIcon(icons[0]);
            }
        }

        private void SettingsWindow_SourceInitialized(object sender, EventArgs e)
        {
            AeroBorderFix.Apply(this, true);
        }
        /// <summary>
        /// Reads a multi-size .ico packed into the application's resources and returns the frame
        /// whose width and height both equal size, or the first frame when none matches. For
        /// example, with frames of 16, 32 and 48 pixels and size 32, the 32x32 frame is returned;
        /// with only 16 and 48 it returns the 16 frame. An icon with no frames yields null.
        /// </summary>
        private ImageSource LoadIcon(string path, int size)
        {
            Uri uri = new Uri("pack://application:,,," + path, UriKind.Absolute);
            StreamResourceInfo sri = Application.GetResourceStream(uri);

            // Az Icon rögzítésének megakadályozása
            IconBitmapDecoder decoder = new IconBitmapDecoder(
                sri.Stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);

            // Egyedi frame keresése (pl. 48x48)
            BitmapFrame selectedFrame = null;
            // The first exact square match wins, so when duplicate sizes exist, the frame decoded
            // earlier is used.
            foreach (BitmapFrame frame in decoder.Frames)
            {
                if (frame.PixelWidth == size && frame.PixelHeight == size)
                {
                    selectedFrame = frame;
                    break;
                }
            }
            if (selectedFrame == null && decoder.Frames.Count > 0)
            {
                selectedFrame = decoder.Frames[0];
            }
            // The stream can be disposed before the frame is returned because the decoder was
            // created with BitmapCacheOption.OnLoad, which reads the pixel data during
            // construction.
            sri.Stream.Dispose();
            return selectedFrame;
        }
        /// <summary>
        /// Checks whether the extension's default value under HKCU\Software\Classes names this
        /// app's ProgId. The extension is normalized first, so "png" and ".png" both read the .png
        /// key and compare against TalneTor.PhotoViewer.png, ignoring case.
        /// </summary>
        private bool IsAssociatedWithUs(string extension)
        {
            if (!extension.StartsWith("."))
                extension = "." + extension;

            string expectedProgId = "TalneTor.PhotoViewer." + extension.TrimStart('.');

            // A missing key means nothing is registered per user for that extension, so the result
            // is false rather than an error.
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + extension))
            {
                if (key == null)
                    return false;

                object value = key.GetValue("");

                return string.Equals(
                    value as string,
                    expectedProgId,
                    StringComparison.OrdinalIgnoreCase
                );
            }
        }

        /// <summary>
        /// The four toggles act as a single-choice sidebar: every menu handler clears all of them
        /// and then checks only its own.
        /// </summary>
        private void ToggleUncheck()
        {
            Toggle1.IsChecked = false;
            Toggle2.IsChecked = false;
            Toggle3.IsChecked = false;
            Toggle4.IsChecked = false;
        }
        /// <summary>
        /// Menu handlers map menu n to tab index n-1 and light toggle n.
        /// </summary>
        private void menu1_Click(object sender, RoutedEventArgs e)
        {
            tabControl1.SelectedIndex = 0;
            ToggleUncheck();
            Toggle1.IsChecked = true;
        }
        private void menu2_Click(object sender, RoutedEventArgs e)
        {
            tabControl1.SelectedIndex = 1;
            ToggleUncheck();
            Toggle2.IsChecked = true;
        }
        private void menu3_Click(object sender, RoutedEventArgs e)
        {
            tabControl1.SelectedIndex = 2;
            ToggleUncheck();
            Toggle3.IsChecked = true;
        }
        private void menu4_Click(object sender, RoutedEventArgs e)
        {
            tabControl1.SelectedIndex = 3;
            ToggleUncheck();
            Toggle4.IsChecked = true;
        }
        /// <summary>
        /// The window is closed first and the two settings are taken from the controls afterwards;
        /// ProgramIcon becomes 1 only when VistaIconBt is explicitly checked, and 0 when it is
        /// unchecked or indeterminate.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();

            AppSettings.AutoFit =
     autoFitCheckBox.IsChecked == true;
            AppSettings.ProgramIcon =
            VistaIconBt.IsChecked == true ? 1 : 0;
        }
        /// <summary>
        /// Rebuilds both list boxes from a fixed list of supported formats. Each entry pairs
        /// display text with the dotted extensions and the ProgId that the association code uses.
        /// System formats take their icons from imageres.dll positions, and the WebP, SVG and HEIF
        /// icons come from the executable's own resources.
        /// </summary>
        private void LoadFileTypes()
        {

            // Both lists are cleared first, so calling this again redistributes the items instead
            // of duplicating them.
            aviableFileType.Items.Clear();
            associatedFileType.Items.Clear();

            AddFileType(new FileTypeItem(
            "JPEG",
            "*.jpg, *.jpeg",
            LoadSystemIcon(67),          // JPEG
            new[] { ".jpg", ".jpeg" },
            "TalneTor.PhotoViewer.jpg"));

            AddFileType(new FileTypeItem(
            "PNG",
            "*.png",
            LoadSystemIcon(78),          // PNG
            new[] { ".png" },
            "TalneTor.PhotoViewer.png"));

            AddFileType(new FileTypeItem(
            "BMP",
            "*.bmp",
            LoadSystemIcon(65),          // BMP
            new[] { ".bmp" },
            "TalneTor.PhotoViewer.bmp"));

            AddFileType(new FileTypeItem(
            "GIF",
            "*.gif",
            LoadSystemIcon(66),          // GIF
            new[] { ".gif" },
            "TalneTor.PhotoViewer.gif"));

            // Both .tif and .tiff are associated under the single ProgId ending in "tiff";
            // likewise, the JPEG XR entry uses the "jxr" ProgId for .wdp as well.
            AddFileType(new FileTypeItem(
            "TIFF",
            "*.tif, *.tiff",
            LoadSystemIcon(159),         // TIFF
            new[] { ".tif", ".tiff" },
            "TalneTor.PhotoViewer.tiff"));

            AddFileType(new FileTypeItem(
            "WebP",
            "*.webp",
            LoadAppIcon(104),            // WebP
            new[] { ".webp" },
            "TalneTor.PhotoViewer.webp"));

            AddFileType(new FileTypeItem(
            "SVG",
            "*.svg",
            LoadAppIcon(103),            // SVG
            new[] { ".svg" },
            "TalneTor.PhotoViewer.svg"));

            AddFileType(new FileTypeItem(
            "HEIF",
            "*.heic, *.heif",
            LoadAppIcon(105),            // HEIF
            new[] { ".heic", ".heif" },
            "TalneTor.PhotoViewer.heif"));

            AddFileType(new FileTypeItem(
            "JPEG XR",
            "*.jxr, *.wdp",
            LoadSystemIcon(67),          // JXR / WDP -> JPEG ikon
            new[] { ".jxr", ".wdp" },
            "TalneTor.PhotoViewer.jxr"));

            AddFileType(new FileTypeItem(
            "Windows ikon",
            "*.ico",
            LoadSystemIcon(70),          // ICO
            new[] { ".ico" },
            "TalneTor.PhotoViewer.ico"));
        }
        /// <summary>
        /// Registers the per-user open command for the ICO ProgId, lists that ProgId in .ico's
        /// OpenWithProgids, and declares .ico under the executable's Applications\SupportedTypes
        /// key. CreateSubKey opens existing keys or creates them, so repeated calls overwrite the
        /// same values.
        /// </summary>
        private void RegisterIcoOpenWith()
        {
            string exePath = Assembly.GetExecutingAssembly().Location;
            string progId = "TalneTor.PhotoViewer.ico";

            using (RegistryKey key =
                Registry.CurrentUser.CreateSubKey(
                    "Software\\Classes\\" + progId +
                    "\\shell\\open\\command"))
            {
                // The command line quotes both the executable path and %1, which the shell
                // replaces with the file being opened, so paths containing spaces stay a single
                // argument.
                key.SetValue("", "\"" + exePath + "\" \"%1\"", RegistryValueKind.String);
            }

            AddOpenWithProgId(".ico", progId);

            // Opcionális, de ajánlott:
            // legyen ismert alkalmazásként az EXE számára.
            using (RegistryKey applicationsKey =
                Registry.CurrentUser.CreateSubKey(
                    "Software\\Classes\\Applications\\" +
                    Path.GetFileName(exePath) +
                    "\\SupportedTypes"))
            {
                applicationsKey.SetValue(".ico", "", RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Puts an item in the associated list if the current UserChoice of any one of its
        /// extensions equals its ProgId. For example, the JPEG item is listed as associated even
        /// when only .jpeg, and not .jpg, points at TalneTor.PhotoViewer.jpg.
        /// </summary>
        private void AddFileType(FileTypeItem item)
        {
            bool isOurs = false;

            foreach (string ext in item.AssociationExtensions)
            {
                if (IsOurDefaultViewer(ext, item.ProgId))
                {
                    isOurs = true;
                    break;
                }
            }

            if (isOurs)
                associatedFileType.Items.Add(item);
            else
                aviableFileType.Items.Add(item);
        }
        /// <summary>
        /// A missing or empty UserChoice ProgId counts as not ours; otherwise the comparison
        /// ignores case.
        /// </summary>
        private bool IsOurDefaultViewer(string extension, string ourProgId)
        {
            string currentProgId = GetCurrentProgId(extension);

            if (string.IsNullOrEmpty(currentProgId))
                return false;

            return string.Equals(
                currentProgId,
                ourProgId,
                StringComparison.OrdinalIgnoreCase
            );
        }
        /// <summary>
        /// Returns the ProgId that Explorer records as the user's choice for the extension, read
        /// from FileExts\&lt;ext&gt;\UserChoice under HKCU. Returns null when that key is absent or
        /// the value is not a string.
        /// </summary>
        private string GetCurrentProgId(string extension)
        {
            string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" +
                             extension +
                             @"\UserChoice";

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key == null)
                    return null;

                return key.GetValue("ProgId") as string;
            }
        }
        /// <summary>
        /// Records the extension's current UserChoice ProgId under the app's FileAssociations key,
        /// so that removing the association can restore it later. Must run before
        /// SetFileAssociation changes the choice.
        /// </summary>
        private void SavePreviousProgId(string extension)
        {
            string previousProgId = GetCurrentProgId(extension);

            using (RegistryKey key =
                Registry.CurrentUser.CreateSubKey(
                    @"Software\TalneTor\WindowsPhotoGalery\FileAssociations"))
            {
                if (key == null)
                    return;

                // With no current choice, the marker "<NONE>" is stored instead of a ProgId, and
                // the removal path checks for that same marker.
                if (string.IsNullOrEmpty(previousProgId))
                {
                    key.SetValue(extension, "<NONE>", RegistryValueKind.String);
                    return;
                }

                // An existing choice that already belongs to this app is not stored. This keeps
                // the ProgId saved by an earlier add from being overwritten by our own, so a
                // second add of .png still restores the earlier handler.
                if (previousProgId.StartsWith(
                        "TalneTor.PhotoViewer.",
                        StringComparison.OrdinalIgnoreCase))
                    return;

                key.SetValue(extension, previousProgId, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Reports whether the ProgId appears as a value name under the extension's OpenWithProgids
        /// key; Array.IndexOf compares the names exactly, including case.
        /// </summary>
        private bool IsRegisteredFileType(string extension, string progId)
        {
            using (RegistryKey key =
                Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\" + extension + @"\OpenWithProgids"))
            {
                if (key == null)
                    return false;

                return Array.IndexOf(key.GetValueNames(), progId) >= 0;
            }
        }
        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes inner quotes for the helper's
        /// command line. For example, a"b becomes "a\"b", and null becomes an empty quoted pair.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
        /// <summary>
        /// Runs PhotoGaleryAssoc.exe from the application folder, passing the quoted extension and
        /// ProgId, and reports success only when it exits with code 0. Every failure path shows a
        /// message box and returns false, so callers only need to test the result.
        /// </summary>
        private bool SetFileAssociation(string extension, string progId)
        {
            try
            {
                string helperPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "PhotoGaleryAssoc.exe");

                // A missing helper is reported here and returns false without starting anything.
                if (!File.Exists(helperPath))
                {
                    MessageBox.Show(
                        "A PhotoGaleryAssoc.exe nem található.",
                        "Windows Photo Galery",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return false;
                }

                // UseShellExecute is false so the helper is started directly as an executable,
                // with CreateNoWindow hiding any console.
                Process process = Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = helperPath,
                        Arguments = QuoteArgument(extension) + " " + QuoteArgument(progId),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });

                using (process)
                {
                    // WaitForExit blocks the calling UI thread until the helper finishes, which is
                    // what lets ExitCode be read on the next line.
                    process.WaitForExit();

                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Windows Photo Galery",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }
        /// <summary>
        /// Deletes this ProgId from the extension's OpenWithProgids; a missing key or value is
        /// silently ignored, because DeleteValue is called with throwOnMissingValue set to false.
        /// </summary>
        private void RemoveOpenWithProgId(string extension, string progId)
        {
            using (RegistryKey key =
                Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\" + extension + @"\OpenWithProgids",
                    true))
            {
                if (key == null)
                    return;

                key.DeleteValue(progId, false);
            }
        }

        /// <summary>
        /// Adds the ProgId as an empty-string value under OpenWithProgids; only the value's name
        /// carries meaning there.
        /// </summary>
        private void AddOpenWithProgId(string extension, string progId)
        {
            using (RegistryKey key =
                Registry.CurrentUser.CreateSubKey(
                    @"Software\Classes\" + extension + @"\OpenWithProgids"))
            {
                if (key == null)
                    return;

                key.SetValue(progId, "", RegistryValueKind.String);
            }
        }
        /// <summary>
        /// One supported image format as shown in the two list boxes, carrying both its display
        /// data and the data the association code needs.
        /// </summary>
        public class FileTypeItem
        {
            public string Name { get; set; }
            public string Extensions { get; set; }

            public ImageSource Icon { get; set; }

            /// <summary>
            /// Dotted extensions such as ".jpg" that are actually associated, unlike Extensions,
            /// which is only wildcard display text.
            /// </summary>
            public string[] AssociationExtensions { get; set; }
            public string ProgId { get; set; }

            /// <summary>
            /// Combines name and wildcard text, for example "JPEG (*.jpg, *.jpeg)".
            /// </summary>
            public string DisplayName
            {
                get { return Name + " (" + Extensions + ")"; }
            }

            public FileTypeItem(
                string name,
                string extensions,
                ImageSource icon,
                string[] associationExtensions,
                string progId)
            {
                Name = name;
                Extensions = extensions;
                Icon = icon;
                AssociationExtensions = associationExtensions;
                this.ProgId = progId;
            }

            // ListBoxItem.Content ToString() alapján jelenik meg
            public override string ToString()
            {
                return DisplayName;
            }
        }
        /// <summary>
        /// True while settingsWnd_Loaded pushes stored values into controls; the change handlers
        /// return early while it is set, so loading does not rewrite the settings it is reading.
        /// </summary>
        private bool isLoadingSettings = false;


        /// <summary>
        /// Fills every tab from AppSettings, loads the header and icon-choice images, and builds
        /// the file-type lists.
        /// </summary>
        private void settingsWnd_Loaded(object sender, RoutedEventArgs e)
        {
            isLoadingSettings = true;
            LoadSlideshowInterval();
            LoadSlideshowFormat();
            // Vetítés beállítások
            slideshowFadeCb.IsChecked = AppSettings.SlideshowFadeEffect;

            // Ismétlődő vetítés
            slideshowRepeatCb.IsChecked = AppSettings.SlideshowRepeat;

            // Ablak pozíciójának megjegyzése
            rememberWindowPositionCb.IsChecked = AppSettings.RememberWindowPosition;

            // GIF automatikus lejátszása
            autoPlayGifCb.IsChecked = AppSettings.AutoPlayGif;
            // The sidebar toggle for the first tab is lit only when the window opens on that tab;
            // other tabs are selected through the menu handlers.
            if (tabControl1.SelectedIndex == 0)
            {

                Toggle1.IsChecked = true;
            }


            defaultIcon.Source = LoadIcon(
           "/WindowsPhotoGalery;component/Images/0.ico",
           32);

            vistaIcon.Source = LoadIcon(
                "/WindowsPhotoGalery;component/Images/1.ico",
                32);

            mainIconLogo.Source = LoadIcon(
                "/WindowsPhotoGalery;component/Images/0.ico",
                32);

            autoFitCheckBox.IsChecked =
           AppSettings.AutoFit;

            // ProgramIcon 0 selects the default icon button and 1 the Vista one; any other value
            // leaves both unchecked.
            int mode = AppSettings.ProgramIcon;

            w7IconBt.IsChecked = mode == 0;
            VistaIconBt.IsChecked = mode == 1;
            LoadFileTypes();
            // The guard is lowered before the icon-format radio buttons are set, but
            // ico_rb_Checked does not consult it; checking one button re-derives IconSaveFormat
            // from the buttons and writes back the same value just read. An unrecognized stored
            // format checks none of them, and nothing is written.
            isLoadingSettings = false;

            icoPNG_rb.IsChecked = AppSettings.IconSaveFormat == "PNG";
            icoDIB_rb.IsChecked = AppSettings.IconSaveFormat == "DIB";
            icoAUTO_rb.IsChecked = AppSettings.IconSaveFormat == "AUTO";
        }

        /// <summary>
        /// Selects the Vista icon, stores ProgramIcon 1, asks the main window to apply it, and then
        /// gives this window the main window's bestFrame, which is read after ApplyProgramIcon has
        /// run.
        /// </summary>
        private void VistaIconBt_Click(object sender, RoutedEventArgs e)
        {
            VistaIconBt.IsChecked = true;
            w7IconBt.IsChecked = false;

            AppSettings.ProgramIcon = 1;

            MainWindow main =
                Application.Current.MainWindow as MainWindow;

            if (main != null)
                main.ApplyProgramIcon();

            this.Icon = main.bestFrame;
        }

        /// <summary>
        /// Mirror of VistaIconBt_Click for the default icon, storing ProgramIcon 0.
        /// </summary>
        private void w7IconBt_Click(object sender, RoutedEventArgs e)
        {
            w7IconBt.IsChecked = true;
            VistaIconBt.IsChecked = false;

            AppSettings.ProgramIcon = 0;

            MainWindow main =
                Application.Current.MainWindow as MainWindow;

            if (main != null)
                main.ApplyProgramIcon();

            this.Icon = main.bestFrame;
        }

        /// <summary>
        /// Associates every extension of the selected available type, then moves the item to the
        /// associated list. If any extension fails, a message is shown and the method returns: the
        /// item stays in the available list, while extensions handled earlier in the loop keep
        /// their new association.
        /// </summary>
        private void addFileTypeBt_Click(object sender, RoutedEventArgs e)
        {
            FileTypeItem selectedType =
                aviableFileType.SelectedItem as FileTypeItem;

            if (selectedType == null)
                return;

            foreach (string extension in selectedType.AssociationExtensions)
            {
                if (extension.Equals(
                        ".ico",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // ICO first gets its own open command and registrations, then goes through the
                    // same save-and-associate steps as the other formats.
                    RegisterIcoOpenWith();
                    SavePreviousProgId(extension);

                    if (!SetFileAssociation(
                            extension,
                            selectedType.ProgId))
                    {
                        MessageBox.Show(
                            "Az ICO-fájltársítás nem sikerült.",
                            "Windows Photo Galery",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // The common path is skipped for ICO because RegisterIcoOpenWith has already
                    // added the OpenWithProgids entry.
                    continue;
                }

                SavePreviousProgId(extension);

                if (!SetFileAssociation(
                        extension,
                        selectedType.ProgId))
                {
                    MessageBox.Show(
                        "A(z) " + extension +
                        " fájltársítás nem sikerült.",
                        "Windows Photo Galery",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // The OpenWithProgids entry is added only after the helper reports success.
                AddOpenWithProgId(
                    extension,
                    selectedType.ProgId);
            }

            aviableFileType.Items.Remove(selectedType);
            associatedFileType.Items.Add(selectedType);
        }
        /// <summary>
        /// Restores each extension of the selected associated type to its saved ProgId and drops
        /// our OpenWithProgids entry, then moves the item back to the available list. The first
        /// failure shows a message and returns with the item still listed as associated.
        /// </summary>
        private void removeFileTypeBt_Click(object sender, RoutedEventArgs e)
        {
            FileTypeItem selectedType =
                associatedFileType.SelectedItem as FileTypeItem;

            if (selectedType == null)
                return;

            foreach (string extension in selectedType.AssociationExtensions)
            {
                // Reads the value that SavePreviousProgId stored for this extension; a missing key
                // or value leaves it null.
                string previousProgId = null;

                using (RegistryKey key =
                    Registry.CurrentUser.OpenSubKey(
                        @"Software\TalneTor\WindowsPhotoGalery\FileAssociations"))
                {
                    if (key != null)
                        previousProgId =
                            key.GetValue(extension) as string;
                }

                // Nothing was saved: the helper is called with "<NONE>" only when the current
                // choice is still ours, so a choice the user has since changed elsewhere is left
                // alone.
                if (string.IsNullOrEmpty(previousProgId))
                {
                    string currentProgId =
                        GetCurrentProgId(extension);

                    if (string.Equals(
                            currentProgId,
                            selectedType.ProgId,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        if (!SetFileAssociation(
                                extension,
                                "<NONE>"))
                        {
                            MessageBox.Show(
                                "A(z) " + extension +
                                " társításának eltávolítása nem sikerült.",
                                "Windows Photo Galery",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }
                    }

                    RemoveOpenWithProgId(
                        extension,
                        selectedType.ProgId);

                    continue;
                }

                // The "<NONE>" marker means there was no choice before our add, and it is passed
                // to the helper as is.
                if (previousProgId == "<NONE>")
                {
                    if (!SetFileAssociation(
                            extension,
                            previousProgId))
                    {
                        MessageBox.Show(
                            "A(z) " + extension +
                            " korábbi fájltársításának visszaállítása nem sikerült.",
                            "Windows Photo Galery",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    RemoveOpenWithProgId(
                        extension,
                        selectedType.ProgId);

                    continue;
                }

                // A real saved ProgId is handed back to the helper; the saved value stays in the
                // FileAssociations key afterwards.
                if (!SetFileAssociation(
                        extension,
                        previousProgId))
                {
                    MessageBox.Show(
                        "A(z) " + extension +
                        " korábbi fájltársításának visszaállítása nem sikerült.",
                        "Windows Photo Galery",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                RemoveOpenWithProgId(
                    extension,
                    selectedType.ProgId);
            }

            // The lists are updated only after every extension has been processed without a
            // failure.
            associatedFileType.Items.Remove(selectedType);
            aviableFileType.Items.Add(selectedType);
        }
        /// <summary>
        /// Opens the Windows Default Programs control panel through the shell and reports any start
        /// failure in a message box.
        /// </summary>
        private void OpenWindowsAssociationDialog(string extension)
        {
            try
            {
                ProcessStartInfo psi =
                    new ProcessStartInfo
                    {
                        FileName = "control.exe",
                        Arguments = "/name Microsoft.DefaultPrograms",
                        UseShellExecute = true
                    };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Nem sikerült megnyitni a Windows társításkezelőjét.\n\n" +
                    ex.Message,
                    "Windows Photo Galery",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Repeatedly selects the first available item and runs the single-add handler on it, which
        /// removes it from this list on success.
        /// </summary>
        private void addAllFileTypeBt_Click(
    object sender,
    RoutedEventArgs e)
        {
            while (aviableFileType.Items.Count > 0)
            {
                FileTypeItem selectedType =
                    aviableFileType.Items[0] as FileTypeItem;

                // A non-FileTypeItem entry would never be removed, so the loop stops there instead
                // of spinning on it.
                if (selectedType == null)
                    break;

                aviableFileType.SelectedItem = selectedType;

                addFileTypeBt_Click(sender, e);

                // Kilépés, ha nem sikerült áthelyezni
                if (aviableFileType.Items.Contains(selectedType))
                    break;
            }
        }

        /// <summary>
        /// Same loop as addAllFileTypeBt_Click, but for the associated list, using the
        /// single-remove handler; it stops at the first item that stays put after a failure.
        /// </summary>
        private void removeAllFileTypeBt_Click(
            object sender,
            RoutedEventArgs e)
        {
            while (associatedFileType.Items.Count > 0)
            {
                FileTypeItem selectedType =
                    associatedFileType.Items[0] as FileTypeItem;

                if (selectedType == null)
                    break;

                associatedFileType.SelectedItem = selectedType;

                removeFileTypeBt_Click(sender, e);

                // Kilépés, ha nem sikerült áthelyezni
                if (associatedFileType.Items.Contains(selectedType))
                    break;
            }
        }
        /// <summary>
        /// Selects the combo item whose Tag parses to the stored interval; for example, a stored 5
        /// selects the item tagged "5". With no matching tag, the current selection is left
        /// unchanged.
        /// </summary>
        private void LoadSlideshowInterval()
        {
            int interval = AppSettings.SlideshowInterval;

            foreach (ComboBoxItem item in slideshowTimeCb.Items)
            {
                int value;

                if (item.Tag != null &&
                    int.TryParse(item.Tag.ToString(), out value) &&
                    value == interval)
                {
                    slideshowTimeCb.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the parsed Tag of the chosen item as the interval; items without a Tag or with a
        /// non-numeric Tag change nothing.
        /// </summary>
        private void slideshowTimeCb_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (isLoadingSettings)
                return;

            ComboBoxItem selectedItem =
                slideshowTimeCb.SelectedItem as ComboBoxItem;

            if (selectedItem == null || selectedItem.Tag == null)
                return;

            int seconds;

            if (int.TryParse(
                    selectedItem.Tag.ToString(),
                    out seconds))
            {
                AppSettings.SlideshowInterval = seconds;
            }
        }
        /// <summary>
        /// Shared by both format radio buttons: the setting is true only when the "all formats"
        /// button is checked, so checking the JPEG button stores false.
        /// </summary>
        private void slideshowFormat_Checked(
    object sender,
    RoutedEventArgs e)
        {
            if (isLoadingSettings)
                return;

            AppSettings.SlideshowAllFormats =
                slideshowAllRb.IsChecked == true;
        }
        /// <summary>
        /// Sets the two radio buttons to opposite states, so exactly one is checked for either
        /// stored value.
        /// </summary>
        private void LoadSlideshowFormat()
        {
            bool allFormats =
                AppSettings.SlideshowAllFormats;

            slideshowAllRb.IsChecked = allFormats;
            slideshowJpegRb.IsChecked = !allFormats;
        }
        /// <summary>
        /// Like the other slideshow checkbox handlers, this stores true only for an explicitly
        /// checked box, so an indeterminate box counts as false.
        /// </summary>
        private void slideshowFade_Checked(
    object sender,
    RoutedEventArgs e)
        {
            if (isLoadingSettings)
                return;

            AppSettings.SlideshowFadeEffect =
                slideshowFadeCb.IsChecked == true;
        }

        private void slideshowRepeat_Checked(
            object sender,
            RoutedEventArgs e)
        {
            if (isLoadingSettings)
                return;

            AppSettings.SlideshowRepeat =
                slideshowRepeatCb.IsChecked == true;
        }

        private void rememberWindowPosition_Checked(
            object sender,
            RoutedEventArgs e)
        {
            if (isLoadingSettings)
                return;

            AppSettings.RememberWindowPosition =
                rememberWindowPositionCb.IsChecked == true;
        }

        private void autoPlayGif_Checked(
            object sender,
            RoutedEventArgs e)
        {
            if (isLoadingSettings)
                return;

            AppSettings.AutoPlayGif =
                autoPlayGifCb.IsChecked == true;
        }
        /// <summary>
        /// Derives the format from whichever button is checked, tested in order PNG, DIB, then
        /// AUTO, with AUTO also covering the case where none is checked.
        /// </summary>
        private void ico_rb_Checked(object sender, RoutedEventArgs e)
        {
            if (icoPNG_rb.IsChecked == true)
                AppSettings.IconSaveFormat = "PNG";
            else if (icoDIB_rb.IsChecked == true)
                AppSettings.IconSaveFormat = "DIB";
            else
                AppSettings.IconSaveFormat = "AUTO";
        }
    }
}
