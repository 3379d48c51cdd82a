/*
 * Runs PhotoGaleryAssoc.exe as a child process, passing an extension and a ProgId, then reads the
 * current user's UserChoice key for .phototest to see what it wrote. An exit code of 0 means
 * success. These tests and the settings tests run one at a time because of the assembly attribute
 * in AppSettingsTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace WindowsPhotoGalery.Tests
{
    public class PhotoGaleryAssocTests
    {
        const string UserChoice = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.phototest\UserChoice";

        // Starts the helper as Settings.SetFileAssociation does, from the program's folder with
        // quoted arguments; Mono runs a managed exe started this way itself.
        static int RunHelper(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhotoGaleryAssoc.exe"),
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Waiting for exit ensures the registry is read only after the helper has finished.
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static string CurrentProgId()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserChoice))
            {
                // Gives null when the key is absent or ProgId is not a string.
                return key == null ? null : key.GetValue("ProgId") as string;
            }
        }

        [Fact]
        public void SetsReplacesAndRemovesTheUserChoice()
        {
            // Setting another ProgId first shows that the second call replaces an existing choice.
            Assert.Equal(0, RunHelper("\".phototest\" \"Other.Viewer.phototest\""));
            Assert.Equal(0, RunHelper("\".phototest\" \"TalneTor.PhotoViewer.phototest\""));
            Assert.Equal("TalneTor.PhotoViewer.phototest", CurrentProgId());

            // The <NONE> argument must remove the ProgId.
            Assert.Equal(0, RunHelper("\".phototest\" \"<NONE>\""));
            Assert.Null(CurrentProgId());
        }

        [Fact]
        public void WrongArgumentCountFails()
        {
            // No arguments at all must give a nonzero exit code.
            Assert.NotEqual(0, RunHelper(""));
        }
    }
}
