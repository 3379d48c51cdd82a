/*
 * Asks the Desktop Window Manager to draw a window's non-client frame, so that a dialog keeps its
 * Aero border, and optionally gives the window the system's dialog background. Called from
 * SourceInitialized, once the window handle exists; the HRESULT is not reported.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WindowsPhotoGalery
{
    internal static class AeroBorderFix
    {
        private const int DWMWA_NCRENDERING_POLICY = 2;
        private const int DWMNCRP_ENABLED = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);

        public static void Apply(Window window, bool applyTint)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            int policy = DWMNCRP_ENABLED;

            DwmSetWindowAttribute(
                handle,
                DWMWA_NCRENDERING_POLICY,
                ref policy,
                sizeof(int));

            if (applyTint)
                window.Background = SystemColors.ControlBrush;
        }
    }
}
