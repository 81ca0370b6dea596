/*
 * Tests AppUtils and AppPath helpers: clearing the temp folder removes files but keeps subfolders,
 * file names lose forbidden characters, string hashes repeat for equal text and differ for near
 * neighbours, and type names lose their version and key.
 */
using System;
using System.IO;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J03_AppUtilsTests
    {
        [Fact]
        public void J03_ClearTempFolder_DeletesFilesAndKeepsSubfolders()
        {
            // The temp folder may not exist yet.
            Directory.CreateDirectory(AppPath.TempFolder);
            var file = Path.Combine(AppPath.TempFolder, "j03-" + Guid.NewGuid() + ".cs");
            var folder = Path.Combine(AppPath.TempFolder, "j03-" + Guid.NewGuid());
            File.WriteAllText(file, "x");
            Directory.CreateDirectory(folder);
            try
            {
                AppUtils.ClearTempFolder();

                // The temp folder lies under the local data folder.
                Assert.StartsWith(AppPath.LocalDataFolder, AppPath.TempFolder);
                Assert.False(File.Exists(file));
                Assert.True(Directory.Exists(folder));
            }
            finally
            {
                // The subfolder is expected to survive, so it is removed here; the file is
                // expected to be gone already.
                Directory.Delete(folder);
            }
        }

        [Fact]
        public void J03_MakeCorrectFileName_ReplacesEveryForbiddenCharacter()
        {
            // Each of the nine forbidden characters becomes "_".
            Assert.Equal("a_b_c_d_e_f_g_h_i_j", AppUtils.MakeCorrectFileName("a:b\\c/d<e>f*g?h\"i|j"));
        }

        [Fact]
        public void J03_StringHashes_AreStableAndTellNeighboursApart()
        {
            // "abc" has an odd length, so the last Int32 read of GetHashCode32 runs on padding.
            Assert.Equal(AppUtils.GetHashCode32("abc"), AppUtils.GetHashCode32(new string("abc".ToCharArray())));
            // Strings that differ only in the last character must hash apart.
            Assert.NotEqual(AppUtils.GetHashCode32("abc"), AppUtils.GetHashCode32("abd"));
            Assert.Equal(AppUtils.GetHashCode("BraneTro"), AppUtils.GetHashCode("BraneTro"));
            // Hashing is case sensitive.
            Assert.NotEqual(AppUtils.GetHashCode("BraneTro"), AppUtils.GetHashCode("BraneTrO"));
        }

        [Fact]
        public void J03_TypeNameHelpers_DropVersionAndKey()
        {
            // The expected form is the full type name, then only the assembly's simple name, with
            // no version, culture or key.
            var expected = typeof(AppPath).FullName + ", BraneTro.Utils";

            Assert.Equal(expected, typeof(AppPath).NonversionedTypeName());
            Assert.Equal(expected, AppUtils.GetTypeName(typeof(AppPath).AssemblyQualifiedName));
            Assert.Equal("BraneTro.Utils", AppUtils.GetAssemblyName(typeof(AppPath).AssemblyQualifiedName));
            // A string with no assembly part gives null.
            Assert.Null(AppUtils.GetTypeName("NoAssemblyPart"));
        }
    }
}
