/*
 * Each test gets a fresh instance, and with it its own temporary folder holding a Pictures folder
 * and a library file beside it; Dispose deletes the whole tree afterwards. WriteLibrary writes a
 * minimal library description listing one URL, and the tests check how
 * LibraryResolver.ContainsFolder answers for matching, non-matching, missing and malformed files.
 */
using System;
using System.IO;
using Xunit;

namespace WindowsPhotoGalery.Tests
{
    public class LibraryResolverTests : IDisposable
    {
        /// <summary>
        /// The GUID makes every instance's folder unique.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "LibraryResolverTests-" + Guid.NewGuid().ToString("N"));
        readonly string pictures;
        readonly string library;

        public LibraryResolverTests()
        {
            pictures = Path.Combine(folder, "Pictures");
            library = Path.Combine(folder, "Pictures.library-ms");
            Directory.CreateDirectory(pictures);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        void WriteLibrary(string url)
        {
            File.WriteAllText(library,
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<libraryDescription xmlns=\"http://schemas.microsoft.com/windows/2009/library\">\n" +
                "  <searchConnectorDescriptionList>\n" +
                "    <searchConnectorDescription>\n" +
                "      <simpleLocation><url>" + url + "</url></simpleLocation>\n" +
                "    </searchConnectorDescription>\n" +
                "  </searchConnectorDescriptionList>\n" +
                "</libraryDescription>\n");
        }

        [Fact]
        public void FindsAFolderListedAsAFileUrl()
        {
            // AbsoluteUri turns the local path into a file URL.
            WriteLibrary(new Uri(pictures).AbsoluteUri);

            Assert.True(LibraryResolver.ContainsFolder(library, pictures));
            // This name only shares the listed path as a prefix, so it must not match.
            Assert.False(LibraryResolver.ContainsFolder(library, pictures + "Backup"));
        }

        [Fact]
        public void MissingOrMalformedLibraryGivesFalse()
        {
            // The library file has not been written yet.
            Assert.False(LibraryResolver.ContainsFolder(library, pictures));

            // Unclosed XML: the resolver must answer false here rather than throw.
            File.WriteAllText(library, "<libraryDescription><url>" + new Uri(pictures).AbsoluteUri);
            Assert.False(LibraryResolver.ContainsFolder(library, pictures));
        }
    }
}
