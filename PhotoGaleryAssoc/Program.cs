/*
 * The helper that the Settings window runs to set or take back a file association for the
 * current user: PhotoGaleryAssoc.exe "<extension>" "<ProgId>" writes the ProgId into the
 * extension's UserChoice key, replacing any earlier one, and "<NONE>" as the ProgId removes that
 * key. Exit code 0 means success; a wrong argument count or a registry error prints one line on
 * standard error and exits with a non-zero code.
 */
using System;
using Microsoft.Win32;

namespace PhotoGaleryAssoc
{
    static class Program
    {
        const string NoProgId = "<NONE>";

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Használat: PhotoGaleryAssoc.exe <kiterjesztés> <ProgId | " + NoProgId + ">");
                return 1;
            }

            string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" +
                             args[0] +
                             @"\UserChoice";

            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);

                if (args[1] != NoProgId)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                    {
                        key.SetValue("ProgId", args[1], RegistryValueKind.String);
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("A(z) " + args[0] + " társítása nem sikerült: " + ex.Message);
                return 2;
            }
        }
    }
}
