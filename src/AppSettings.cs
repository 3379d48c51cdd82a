/*
 * Keeps the viewer's per-user preferences as named values under one registry key in the current
 * user's hive, reading and writing each value on every property access with no caching.
 * SaveSetting creates the key on the first write, and LoadSetting falls back to the caller's
 * default when the key or the value does not exist yet, so a fresh profile sees the defaults
 * without any setup step. Flags and counts are stored as integers, while window geometry, the
 * later flags and the icon format are stored through their own .NET type, and that choice decides
 * how each getter converts what it reads back.
 */
using System;
using Microsoft.Win32;

namespace WindowsPhotoGalery
{
    class AppSettings
    {
        /// <summary>
        /// Path relative to HKEY_CURRENT_USER; every setting in this class is a value directly
        /// under this one key.
        /// </summary>
        const string SettingsKey =
            @"Software\TalneTor\WindowsPhotoGalery";

        /// <summary>
        /// CreateSubKey opens the key for writing and creates it, with any missing parent keys, if
        /// needed. The key is disposed right after the single write. SetValue stores an int as a
        /// DWORD and other types, such as double or bool, as strings made with ToString.
        /// </summary>
        static void SaveSetting(
            string name,
            object value)
        {
            using (RegistryKey key =
                Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// OpenSubKey returns null when nothing was ever saved, which is handled before GetValue is
        /// reached. GetValue also returns the default when the key exists but the named value does
        /// not.
        /// </summary>
        static object LoadSetting(
            string name,
            object defaultValue)
        {
            using (RegistryKey key =
                Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                if (key == null)
                    return defaultValue;

                return key.GetValue(
                    name,
                    defaultValue);
            }
        }

        /// <summary>
        /// AutoFit to window
        /// </summary>
        public static bool AutoFit
        {
            get
            {
                // A stored DWORD comes back boxed as int, so the cast works. Any nonzero value
                // means true, and the default 1 keeps fitting on until the user turns it off.
                return ((int)LoadSetting("AutoFit", 1)) != 0;
            }

            set
            {
                SaveSetting("AutoFit", value ? 1 : 0);
            }
        }

        /// <summary>
        /// AutoPlay animated GIFs.
        /// </summary>
        public static bool AutoPlayGif
        {
            get
            {
                return ((int)LoadSetting("AutoPlayGif", 1)) != 0;
            }

            set
            {
                SaveSetting("AutoPlayGif", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Slideshow interval in seconds.
        /// </summary>
        public static int SlideshowInterval
        {
            get
            {
                // Whatever int was saved is returned as is, with no range applied; 5 seconds is
                // used only when nothing was stored.
                return (int)LoadSetting("SlideshowInterval", 5);
            }

            set
            {
                SaveSetting("SlideshowInterval", value);
            }
        }

        /// <summary>
        /// Repeat slideshow after last image.
        /// </summary>
        public static bool SlideshowRepeat
        {
            get
            {
                return ((int)LoadSetting("SlideshowRepeat", 0)) != 0;
            }

            set
            {
                SaveSetting("SlideshowRepeat", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Program icon selection.
        /// </summary>
        public static int ProgramIcon
        {
            get
            {
                return (int)LoadSetting("ProgramIcon", 0);
            }

            set
            {
                SaveSetting("ProgramIcon", value);
            }
        }

        /// <summary>
        /// Main window X position.
        /// </summary>
        public static double MainX
        {
            get
            {
                return Convert.ToDouble(
                    LoadSetting(
                        "main_x",
                        100.0));
            }

            set
            {
                SaveSetting("main_x", value);
            }
        }

        /// <summary>
        /// Main window Y position.
        /// </summary>
        public static double MainY
        {
            get
            {
                return Convert.ToDouble(
                    LoadSetting(
                        "main_y",
                        100.0));
            }

            set
            {
                SaveSetting("main_y", value);
            }
        }

        /// <summary>
        /// Main window width.
        /// </summary>
        public static double MainWidth
        {
            get
            {
                return Convert.ToDouble(
                    LoadSetting(
                        "main_w",
                        900.0));
            }

            set
            {
                SaveSetting("main_w", value);
            }
        }

        /// <summary>
        /// Main window height.
        /// </summary>
        public static double MainHeight
        {
            get
            {
                return Convert.ToDouble(
                    LoadSetting(
                        "main_h",
                        650.0));
            }

            set
            {
                SaveSetting("main_h", value);
            }
        }

        /// <summary>
        /// Slideshow through all file formats
        /// instead of only the current format.
        /// </summary>
        public static bool SlideshowAllFormats
        {
            get
            {
                // The bool is stored as the string True or False and parsed by Convert.ToBoolean,
                // unlike the 0/1 DWORD flags above. The two styles must not be mixed for the same
                // value name.
                return Convert.ToBoolean(
                    LoadSetting(
                        "SlideshowAllFormats",
                        false));
            }

            set
            {
                SaveSetting(
                    "SlideshowAllFormats",
                    value);
            }
        }

        /// <summary>
        /// Fade image transitions during
        /// slideshow playback.
        /// </summary>
        public static bool SlideshowFadeEffect
        {
            get
            {
                return Convert.ToBoolean(
                    LoadSetting(
                        "SlideshowFadeEffect",
                        true));
            }

            set
            {
                SaveSetting(
                    "SlideshowFadeEffect",
                    value);
            }
        }

        /// <summary>
        /// Restore main window position
        /// and size on startup.
        /// </summary>
        public static bool RememberWindowPosition
        {
            get
            {
                return Convert.ToBoolean(
                    LoadSetting(
                        "RememberWindowPosition",
                        true));
            }

            set
            {
                SaveSetting(
                    "RememberWindowPosition",
                    value);
            }
        }

        /// <summary>
        /// Format used when creating new icons.
        /// </summary>
        public static string IconSaveFormat
        {
            get
            {
                // Returns AUTO when nothing was saved; otherwise the stored string comes back
                // exactly as it was written.
                return (string)LoadSetting(
                    "IconSaveFormat",
                    "AUTO");
            }

            set
            {
                SaveSetting(
                    "IconSaveFormat",
                    value);
            }
        }
    }
}
