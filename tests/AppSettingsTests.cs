using Microsoft.Win32;
using Xunit;

// The settings and association tests share the one registry of the current user.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsPhotoGalery.Tests
{
    public class AppSettingsTests
    {
        const string SettingsKey = @"Software\TalneTor\WindowsPhotoGalery";

        public AppSettingsTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
        }

        [Fact]
        public void WrittenValuesReadBackThroughTheirOwnGetters()
        {
            AppSettings.AutoPlayGif = false;          // 0/1 DWORD flag
            AppSettings.SlideshowInterval = 15;       // int
            AppSettings.SlideshowAllFormats = true;   // bool stored as a string
            AppSettings.MainWidth = 1024.5;           // double stored as a string
            AppSettings.IconSaveFormat = "DIB";       // string

            Assert.False(AppSettings.AutoPlayGif);
            Assert.Equal(15, AppSettings.SlideshowInterval);
            Assert.True(AppSettings.SlideshowAllFormats);
            Assert.Equal(1024.5, AppSettings.MainWidth);
            Assert.Equal("DIB", AppSettings.IconSaveFormat);
        }

        [Fact]
        public void UnwrittenValuesGiveTheirDefaults()
        {
            // No key at all yet.
            Assert.True(AppSettings.AutoFit);
            Assert.Equal("AUTO", AppSettings.IconSaveFormat);

            // The key exists, the value does not.
            AppSettings.AutoFit = false;
            Assert.Equal(5, AppSettings.SlideshowInterval);
            Assert.False(AppSettings.SlideshowAllFormats);
            Assert.True(AppSettings.RememberWindowPosition);
            Assert.Equal(900.0, AppSettings.MainWidth);
        }
    }
}
