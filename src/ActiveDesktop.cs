/*
 * The shell's Active Desktop object and the parts of IActiveDesktop that WallpaperManager calls.
 * Methods are declared in native vtable order up to the last one called; the unused ones stay as
 * IntPtr-typed placeholders so that every call lands on its own slot.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsPhotoGalery
{
    [ComImport]
    [Guid("75048700-EF1F-11D0-9888-006097DEACF9")]
    internal class ActiveDesktop
    {
    }

    [ComImport]
    [Guid("F490EB00-1240-11D1-9888-006097DEACF9")]
    [InterfaceType(
        ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActiveDesktop
    {
        void ApplyChanges(
            AD_APPLY dwFlags);

        void GetWallpaper(
            IntPtr pwszWallpaper,
            uint cchWallpaper,
            uint dwFlags);

        void SetWallpaper(
            [MarshalAs(
                UnmanagedType.LPWStr)]
            string pwszWallpaper,
            int dwReserved);

        void GetWallpaperOptions(
            IntPtr pwpo,
            int dwReserved);

        void SetWallpaperOptions(
            ref WALLPAPEROPT pwpo,
            int dwReserved);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WALLPAPEROPT
    {
        public int dwSize;
        public WPSTYLE dwStyle;
    }

    internal enum WPSTYLE
    {
        CROPTOFIT = 4
    }

    [Flags]
    internal enum AD_APPLY
    {
        SAVE = 0x1,
        HTMLGEN = 0x2,
        REFRESH = 0x4,
        BUFFERED_REFRESH = 0x10
    }
}
