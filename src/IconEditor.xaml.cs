/*
 * Lets the user inspect, edit and save the images of a multi-size icon, or of a PNG treated as a
 * one-image icon. OpenFile fills the list box with ListBoxItemsData entries, and each entry owns a
 * GDI+ Bitmap plus a WPF copy for display. Selection shows a preview, resize adds a scaled entry,
 * and move, sort and delete change the list. SaveIcon writes every remaining bitmap, in list
 * order, to an .ico file in the layout chosen by AppSettings.IconSaveFormat. The handlers share
 * the list box items, selectedFileName (the path plain Save writes to) and ListboxObject.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.Drawing.IconLib;
using WindowsPhotoGalery.Control;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// Interaction logic for IconEditor.xaml
    /// </summary>
    public partial class IconEditor : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Raised by the close button; the control itself does nothing else when closing.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Only the images of the first icon in the loaded .ico are listed.
        /// </summary>
        private MultiIcon mMultiIcon = new MultiIcon();
        /// <summary>
        /// Empty until a file is opened, so Save does nothing before that; after a successful Save
        /// As it points to the new .ico.
        /// </summary>
        private string selectedFileName = "";

        /// <summary>
        /// One list entry: bmps is the bitmap used for preview, export and save, ImageData is its
        /// display copy, and itemH is the sort key for auto sort.
        /// </summary>
        [Serializable()]
        public class ListBoxItemsData
        {
            private ImageSource _ImageData;
            /// <summary>
            /// Owned by the entry; it is disposed on reopen or delete, which is why every reader
            /// checks it for null.
            /// </summary>
            public System.Drawing.Bitmap bmps;
            public string _ImageName;
            private int _itemH;

            #region properties
            public string Title { get; set; }
            public ImageSource ImageData
            {
                get { return this._ImageData; }
                set { this._ImageData = value; }
            }

            public int itemH
            {
                get { return this._itemH; }
                set { this._itemH = value; }
            }
            #endregion
        }

        public IconEditor()
        {
            InitializeComponent();
        }

        private void closeBt_Click(object sender, RoutedEventArgs e)
        {
            if (CloseRequested != null)
            {
                CloseRequested(this, EventArgs.Empty);
            }
        }

        public void OpenFile(string selectedFile)
        {
            // A null path keeps the current list untouched.
            if (selectedFile == null) return;
            selectedFileName = selectedFile;
            // Disposes the previous entries' bitmaps before clearing, so their GDI+ handles are
            // released.
            foreach (ListBoxItemsData item in lbxIcons.Items)
                if (item.bmps != null) item.bmps.Dispose();
            lbxIcons.Items.Clear();
            // Compared lower-cased, so ".ICO" also matches; any other extension leaves the list
            // empty.
            string extension = Path.GetExtension(selectedFile).ToLowerInvariant();
            if (extension == ".ico")
            {
                mMultiIcon.Load(selectedFile);
                // Each IconImage is one size of the icon, e.g. 16x16, 32x32 and 256x256 give three
                // entries titled "16x16", "32x32" and "256x256".
                foreach (IconImage iconImage in mMultiIcon[0])
                {
                    Bitmap bitmap = iconImage.Icon.ToBitmap();
                    BitmapImage bmpImage = BitmapToImageSource(bitmap);

                    lbxIcons.Items.Add(new ListBoxItemsData
                    {
                        Title = iconImage.Size.Width + "x" + iconImage.Size.Height,
                        ImageData = bmpImage,
                        bmps = bitmap,
                        itemH = iconImage.Size.Height
                    });
                }
            }
            else if (extension == ".png")
            {
                // The file-backed bitmap is copied into a new Bitmap and then disposed, so the
                // entry does not depend on the open file.
                using (Bitmap originalBitmap = new Bitmap(selectedFile))
                {
                    Bitmap bmp = new Bitmap(originalBitmap);
                    BitmapImage bmpImage = BitmapToImageSource(bmp);
                    lbxIcons.Items.Add(new ListBoxItemsData
                    {
                        Title = bmp.Width + "x" + bmp.Height,
                        ImageData = bmpImage,
                        bmps = bmp,
                        itemH = bmp.Height
                    });
                }
            }
            // Selecting the first entry raises SelectionChanged, which fills the preview.
            if (lbxIcons.Items.Count > 0)
                lbxIcons.SelectedIndex = 0;
        }

        /// <summary>
        /// Round-trips through PNG so transparency survives; OnLoad makes EndInit read the whole
        /// stream, so disposing the MemoryStream on return is fine, and the frozen image cannot be
        /// changed afterwards.
        /// </summary>
        private BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;

                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.StreamSource = memory;
                bitmapimage.EndInit();

                if (bitmapimage.CanFreeze)
                    bitmapimage.Freeze();  // More memory-efficient

                return bitmapimage;
            }
        }

        /// <summary>
        /// Fits the source inside maxWidth x maxHeight keeping its aspect ratio and never enlarging
        /// it: 256x128 into 64x64 gives scale min(0.25, 0.5) = 0.25 and a 64x32 result, while 32x32
        /// into 64x64 caps scale at 1 and stays 32x32.
        /// </summary>
        private System.Windows.Media.ImageSource CreateResizedImage(
            System.Windows.Media.ImageSource source, int maxWidth, int maxHeight)
        {
            if (source == null) return null;
            double origWidth = source.Width;
            double origHeight = source.Height;
            // A zero-size source is returned unchanged rather than dividing by zero.
            if (origWidth <= 0 || origHeight <= 0) return source;
            double scale = Math.Min(maxWidth / origWidth, maxHeight / origHeight);

            // Don't upscale
            if (scale > 1.0) scale = 1.0;
            // Each side is at least 1 pixel, since a bitmap cannot have zero size.
            int width = Math.Max(1, (int)Math.Round(origWidth * scale));
            int height = Math.Max(1, (int)Math.Round(origHeight * scale));

            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawImage(source, new System.Windows.Rect(0, 0, width, height));
            }

            // Rendering at 96 DPI makes one pixel equal one device-independent unit, so width and
            // height are pixel counts.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);

            if (rtb.CanFreeze) rtb.Freeze();
            return rtb;
        }

        private void exportPNG_Click(object sender, RoutedEventArgs e)
        {
            if (lbxIcons.SelectedIndex < 0) return;
            // Reads the selected entry into the shared field; exporting writes the full bitmap,
            // not the display copy.
            ListboxObject = (ListBoxItemsData)lbxIcons.Items[lbxIcons.SelectedIndex];
            if (ListboxObject.bmps == null) return;
            var saveFile = new System.Windows.Forms.SaveFileDialog();
            saveFile.FileName = "Ikon_PNG";
            saveFile.DefaultExt = ".png";
            saveFile.Filter = "PNG kép (.png)|*.png";

            // Nothing is written unless the dialog returns OK.
            if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ListboxObject.bmps.Save(saveFile.FileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// The preview is rebuilt from bmps on every selection rather than reusing ImageData.
        /// </summary>
        private void lbxIcons_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (lbxIcons.SelectedItem == null) return;
            ListboxObject = (ListBoxItemsData)lbxIcons.SelectedItem;
            if (ListboxObject.bmps == null) return;
            BitmapImage bmp = BitmapToImageSource(ListboxObject.bmps);
            prewIconImage.Source = bmp;
        }

        /// <summary>
        /// Last entry touched by export, selection or resize; each handler reassigns it before use.
        /// </summary>
        ListBoxItemsData ListboxObject;
        private void ResizeItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.MenuItem mi = sender as System.Windows.Controls.MenuItem;
            if (mi == null) return;

            if (lbxIcons.SelectedItem == null)
                return;

            // The menu item's Tag must hold a whole number, e.g. "48" adds a 48x48 entry whatever
            // the source's aspect ratio; a missing or non-numeric Tag throws.
            int size = int.Parse(mi.Tag.ToString());
            ListboxObject = (ListBoxItemsData)lbxIcons.SelectedItem;

            if (ListboxObject.bmps == null) return;
            // The source entry is left as it is; the scaled bitmap becomes a new entry appended at
            // the end.
            Bitmap bmpThumbnail = ImageResizeTest.IMGResize.Resize(ListboxObject.bmps, size, size);
            BitmapImage bmpImage = BitmapToImageSource(bmpThumbnail);
            lbxIcons.Items.Add(new ListBoxItemsData
            {
                Title = size + "x" + size,
                ImageData = bmpImage,
                bmps = bmpThumbnail,
                itemH = size
            });

            // Selecting the new entry also updates the preview.
            lbxIcons.SelectedIndex = lbxIcons.Items.Count - 1;
            lbxIcons.ScrollIntoView(lbxIcons.SelectedItem);
        }

        /// <summary>
        /// Returns false without creating a file when there are no entries or none still has a
        /// bitmap; the icon images are written in the current list order, so moving and sorting
        /// decide their order in the file.
        /// </summary>
        private bool SaveIcon(string fileName)
        {
            if (lbxIcons.Items.Count == 0) return false;

            List<Bitmap> bitmaps = new List<Bitmap>();
            foreach (ListBoxItemsData item in lbxIcons.Items)
            {
                if (item.bmps != null) bitmaps.Add(item.bmps);
            }
            if (bitmaps.Count == 0) return false;


            // FileMode.Create truncates an existing file, which is how Save overwrites the opened
            // .ico.
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                // Any value other than "DIB" or "PNG" uses the automatic variant.
                if (AppSettings.IconSaveFormat == "DIB") { ImageResizeTest.IconFactory.SaveDibsAsIcon(bitmaps, fs); }
                else if (AppSettings.IconSaveFormat == "PNG") { ImageResizeTest.IconFactory.SavePngsAsIcon(bitmaps, fs); }
                else { ImageResizeTest.IconFactory.SaveAutoAsIcon(bitmaps, fs); }
            }
            return true; // jelezzük, hogy a mentés megtörtént
        }

        private void saveIconBt_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(selectedFileName)) return;
            // A PNG source goes to Save As instead, so the original .png is not overwritten with
            // icon data.
            if (!System.IO.Path.GetExtension(selectedFileName).Equals(".ico", StringComparison.OrdinalIgnoreCase))
            {
                saveAsIconBt_Click(sender, e);
                return;
            }

            if (SaveIcon(selectedFileName))
                VistaMessageBox.Show("Az ikon mentése sikeresen megtörtént.", "Windows Photo Gallery", MessageBoxButton.OK, MessageBoxImage.Asterisk, WPFTaskDialog.TitleIcons.Info);
        }

        private void saveAsIconBt_Click(object sender, RoutedEventArgs e)
        {
            if (lbxIcons.Items.Count == 0) return;

            var saveFile = new SaveFileDialog();
            saveFile.FileName = "Ikon";
            saveFile.DefaultExt = ".ico";
            saveFile.Filter = "Ikon fájl (.ico)|*.ico";

            if (saveFile.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            if (SaveIcon(saveFile.FileName))
            {
                // Later plain Saves write to this file.
                selectedFileName = saveFile.FileName;
                VistaMessageBox.Show("Az ikon mentése sikeresen megtörtént.", "Windows Photo Gallery", MessageBoxButton.OK, MessageBoxImage.Asterisk, WPFTaskDialog.TitleIcons.Info);
            }
        }

        private void moveUpBt_Click(object sender, RoutedEventArgs e)
        {
            var index = lbxIcons.SelectedIndex;
            // Stops for the first entry and for no selection (-1).
            if (!(index > 0)) return;

            var item = lbxIcons.Items[index];   
            // Remove then reinsert one place earlier: with the item at index 2 it ends at 1 and
            // the former index 1 moves to 2.
            lbxIcons.Items.RemoveAt(index);
            lbxIcons.Items.Insert(index - 1, item);
            lbxIcons.SelectedIndex = index - 1;
            lbxIcons.ScrollIntoView(item);
        }

        private void moveDownBt_Click(object sender, RoutedEventArgs e)
        {
            var index = lbxIcons.SelectedIndex;
            // Stops for no selection and for the last entry, which has nowhere lower to go.
            if (index < 0 || index >= lbxIcons.Items.Count - 1) return;

            var item = lbxIcons.Items[index];  
            lbxIcons.Items.RemoveAt(index);
            lbxIcons.Items.Insert(index + 1, item);
            lbxIcons.SelectedIndex = index + 1;
            lbxIcons.ScrollIntoView(item);
        }

        private void autoSortBt_Click(object sender, RoutedEventArgs e)
        {
            if (lbxIcons.Items.Count < 2) return;

            // Largest height first, e.g. 16, 256, 32 becomes 256, 32, 16; OrderByDescending is
            // stable, so equal heights keep their relative order.
            var items = lbxIcons.Items.Cast<ListBoxItemsData>()
                .OrderByDescending(x => x.itemH)
                .ToList();
            
            // The items are held directly in Items, so the sorted order is applied by clearing and
            // re-adding them.
            lbxIcons.Items.Clear();

            foreach (var it in items)       // Visszarakjuk rendezve
            {
                lbxIcons.Items.Add(it);
            }

            if (lbxIcons.Items.Count > 0)
                 lbxIcons.SelectedIndex = 0;
        }

        private void delIconBt_Click(object sender, RoutedEventArgs e)
        {
            if (lbxIcons.SelectedItem == null) return;

            int index = lbxIcons.SelectedIndex;
            var item = (ListBoxItemsData)lbxIcons.SelectedItem;

            // The bitmap is disposed before the entry leaves the list, since nothing else
            // references it.
            if (item.bmps != null) 
            { 
                item.bmps.Dispose(); 
                item.bmps = null; 
            }

            lbxIcons.Items.Remove(item);

            if (lbxIcons.Items.Count > 0)
            {
                // Deleting the last entry moves selection to the new last one: with three entries,
                // deleting index 2 selects index 1.
                if (index >= lbxIcons.Items.Count)
                    index = lbxIcons.Items.Count - 1;

                lbxIcons.SelectedIndex = index;
                lbxIcons.ScrollIntoView(lbxIcons.SelectedItem);
            }
            else
            {
                // No selection change will refill the preview once the list is empty, so it is
                // cleared here.
                prewIconImage.Source = null;
            }
        }
    }
}
