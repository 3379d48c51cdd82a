/*
 * Sets the desktop wallpaper to an existing image file through the shell's Active Desktop COM
 * object. SetWallpaper checks the path, sends a message to the Progman window if one is found,
 * then sets crop-to-fit style and the absolute path, applies the changes, and releases the COM
 * object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WindowsPhotoGalery
{
    internal static class WallpaperManager
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string className, IntPtr windowName);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            UIntPtr wParam,
            IntPtr lParam,
            SendMessageTimeoutFlags fuFlags,
            uint uTimeout,
            out UIntPtr lpdwResult);

        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        public static void SetWallpaper(string fileName)
        {
            // A null, empty or missing path throws before any window or COM work happens.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new FileNotFoundException("A képfájl nem található.", fileName);
            }

            UIntPtr ignored;
            // With a null window name, FindWindow matches on class alone. If no window is found,
            // the message step is skipped.
            IntPtr progman = FindWindow("Progman", IntPtr.Zero);
            if (progman != IntPtr.Zero)
            {
                // The 500 ms timeout bounds the wait. The return value and result are ignored, so
                // a failure here does not stop the wallpaper change.
                SendMessageTimeout(
                    progman,
                    0x052C,
                    UIntPtr.Zero,
                    IntPtr.Zero,
                    SendMessageTimeoutFlags.SMTO_NORMAL,
                    500,
                    out ignored);
            }

            IActiveDesktop activeDesktop = null;
            try
            {
                // A cast with 'as' yields null rather than throwing, which is why null is checked
                // next.
                activeDesktop = new ActiveDesktop() as IActiveDesktop;
                if (activeDesktop == null)
                {
                    throw new InvalidOperationException("Az ActiveDesktop nem érhető el.");
                }

                // dwSize must hold the structure's marshalled size.
                WALLPAPEROPT options = new WALLPAPEROPT
                {
                    dwSize = Marshal.SizeOf(typeof(WALLPAPEROPT)),
                    dwStyle = WPSTYLE.CROPTOFIT
                };

                activeDesktop.SetWallpaperOptions(ref options, 0);
                // GetFullPath resolves a relative name against the current directory.
                activeDesktop.SetWallpaper(Path.GetFullPath(fileName), 0);
                activeDesktop.ApplyChanges(AD_APPLY.SAVE | AD_APPLY.HTMLGEN | AD_APPLY.REFRESH | AD_APPLY.BUFFERED_REFRESH);
            }
            finally
            {
                // Releasing in finally frees the COM reference even when a call above throws.
                if (activeDesktop != null && Marshal.IsComObject(activeDesktop))
                {
                    Marshal.ReleaseComObject(activeDesktop);
                }
            }
        }
    }
}
