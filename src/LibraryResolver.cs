/*
 * Decides whether a folder is one of the locations listed in a Windows library description file.
 * ContainsFolder reads every url element of the XML regardless of namespace. It turns each entry
 * into a local path, either through the shell's known-folder lookup or by parsing it as a file
 * URI, and compares that path with the directory after both are normalized. Any failure while
 * loading or comparing yields false rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace WindowsPhotoGalery
{
    internal static class LibraryResolver
    {
        /// <summary>
        /// Shell API that returns a known folder's path in memory the caller must free with
        /// CoTaskMemFree; an HRESULT of zero means success.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            ref Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr ppszPath);

        /// <summary>
        /// Accepts only text of the form knownfolder: followed by a GUID that Guid.TryParse
        /// understands, with or without braces. Any other prefix, or a GUID that cannot be parsed,
        /// returns null.
        /// </summary>
        private static string ResolveKnownFolder(string url)
        {
            if (!url.StartsWith("knownfolder:",
                StringComparison.OrdinalIgnoreCase))
                return null;

            Guid id;
            if (!Guid.TryParse(
                url.Substring("knownfolder:".Length),
                out id))
                return null;

            IntPtr ptr = IntPtr.Zero;

            try
            {
                int hr = SHGetKnownFolderPath(
                    ref id,
                    0,
                    IntPtr.Zero,
                    out ptr);

                if (hr != 0 || ptr == IntPtr.Zero)
                    return null;

                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Runs on both success and failure, so the shell-allocated string is freed once
                // PtrToStringUni has made the managed copy.
                if (ptr != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(ptr);
            }
        }

        public static bool ContainsFolder(
            string libraryPath,
            string directory)
        {
            // A missing library file answers false without any attempt to parse it.
            if (!File.Exists(libraryPath))
                return false;

            try
            {
                var doc = XDocument.Load(libraryPath);

                // Library XML może być:
                // <url xmlns="...">path</url>
                //
                // Dlatego NIE używamy doc.Descendants("url")
                // ani samego "url"
                //
                // Porównujemy po LocalName

                var urls = doc.Descendants()
                    .Where(x => x.Name.LocalName == "url")
                    .Select(x => x.Value);

                string normalizedDirectory =
                    Normalize(directory);

                foreach (string url in urls)
                {
                    string folderPath = null;

                    // unsupported scheme protection
                    if (url.StartsWith("knownfolder:",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        folderPath = ResolveKnownFolder(url);
                    }
                    else
                    {
                        Uri uri;
                        if (Uri.TryCreate(
                            url,
                            UriKind.Absolute,
                            out uri)
                            && uri.IsFile)
                        {
                            folderPath = uri.LocalPath;
                        }
                    }

                    if (string.IsNullOrEmpty(folderPath))
                        continue;

                    // Dokładne porównanie folderów:
                    // Pictures == Pictures
                    // NIE:
                    // Pictures == PicturesBackup
                    if (
                        string.Equals(
                            Normalize(folderPath),
                            normalizedDirectory,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                // Malformed XML, an invalid path or a null directory all end up here and return
                // false.
                return false;
            }
        }

        /// <summary>
        /// Expands relative segments and strips trailing backslashes, so C:\Photos\ and
        /// C:\Photos\.\ both become C:\Photos. A drive root C:\ becomes C:, but both sides of the
        /// comparison go through the same function.
        /// </summary>
        private static string Normalize(string path)
        {
            return Path.GetFullPath(path)
                .TrimEnd('\\');
        }
    }
}
