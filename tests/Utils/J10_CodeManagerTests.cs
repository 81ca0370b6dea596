/*
 * Checks CodeManager, which names a generated source file and its compiled assembly under
 * AppPath.TempFolder, with a distinct FileBase for each instance. It decides whether a rebuild is
 * needed by comparing source times with the assembly's last write time, and it loads the assembly
 * from a file or from bytes. The rebuild checks run inside WithGenerator, which registers a
 * file-based IAssemblyGenerator through the static Locator and clears the provider afterwards. For
 * this reason the class is in the "Global" collection.
 */
using System;
using System.IO;
using BraneTro.Utils;
using BraneTro.Utils.ioc;
using Xunit;

namespace BraneTro.Tests
{
    [Collection("Global")]
    public class J10_CodeManagerTests
    {
        private sealed class FileAssemblyGenerator : IAssemblyGenerator
        {
            /// <summary>
            /// Returns whether the file exists, with its last write time, or DateTime.MinValue when
            /// the file is missing.
            /// </summary>
            public bool TryGetLastWriteTime(string assemblyFileName, out DateTime lastWriteTime)
            {
                lastWriteTime = File.Exists(assemblyFileName) ? File.GetLastWriteTime(assemblyFileName) : DateTime.MinValue;
                return File.Exists(assemblyFileName);
            }
        }

        private static void WithGenerator(Action test)
        {
            var container = new ObjectContainer();
            container.Register<IAssemblyGenerator>(new FileAssemblyGenerator());
            Locator.SetLocatorProvider(() => container);
            // Creates the temp folder, because the tests copy and write files into it directly.
            Directory.CreateDirectory(AppPath.TempFolder);
            try
            {
                test();
            }
            finally
            {
                Locator.SetLocatorProvider(null);
            }
        }

        [Fact]
        public void J10_CodeManager_RebuildsOnlyForNewerSourcesAndLoadsTheDll()
        {
            WithGenerator(() =>
            {
                var manager = new CodeManager("j10");
                Assert.StartsWith("j10-", manager.FileBase);
                // Two managers for the same name get different FileBase values, each starting with
                // the name and a dash.
                Assert.NotEqual(manager.FileBase, new CodeManager("j10").FileBase);
                Assert.Equal(Path.Combine(AppPath.TempFolder, manager.FileBase + ".cs"), manager.CodeName);
                Assert.Equal(manager.FileBase, manager.AssemblyName.Name);
                // With no assembly file yet, a rebuild is required even when no source times are
                // given.
                Assert.True(manager.RebuildRequired(new DateTime[0], false));

                // Copies the library's own assembly to the expected path to get a real, loadable
                // file. A source five minutes older than that file needs no rebuild.
                File.Copy(typeof(CodeManager).Assembly.Location, manager.AssemblyFileName);
                var written = File.GetLastWriteTime(manager.AssemblyFileName);
                Assert.False(manager.RebuildRequired(new[] { written.AddMinutes(-5) }, false));

                // A file-based load reports the managed path as the assembly's location.
                var assembly = manager.LoadAssembly(new CompilerResult(manager.AssemblyFileName), true);
                Assert.Equal("BraneTro.Utils", assembly.GetName().Name);
                Assert.Equal(manager.AssemblyFileName, assembly.Location);

                // A source five minutes newer than the assembly requires a rebuild, and the
                // outdated assembly file is deleted.
                Assert.True(manager.RebuildRequired(new[] { written.AddMinutes(5) }, false));
                Assert.False(File.Exists(manager.AssemblyFileName));
            });
        }

        [Fact]
        public void J10_LoadAssembly_FromBytesOrNullOnFailure()
        {
            var manager = new CodeManager("j10");
            var bytes = File.ReadAllBytes(typeof(CodeManager).Assembly.Location);

            // Loading from bytes works with no file at all. Loading from a path where no file
            // exists returns null instead of throwing.
            Assert.NotNull(manager.LoadAssembly(new CompilerResult(null, bytes), false));
            Assert.Null(manager.LoadAssembly(new CompilerResult(manager.AssemblyFileName), true));
        }

        [Fact]
        public void J10_ForcedRebuild_ClearsFilesButKeepsPdbUnderANewFileBase()
        {
            WithGenerator(() =>
            {
                var manager = new CodeManager("j10");
                var oldBase = manager.FileBase;
                var pdb = Path.Combine(AppPath.TempFolder, oldBase + ".pdb");
                File.WriteAllText(manager.CodeName, "class A {}");
                File.WriteAllText(manager.AssemblyFileName, "dll");
                File.WriteAllText(pdb, "pdb");
                try
                {
                    Assert.True(manager.RebuildRequired(new DateTime[0], true));

                    Assert.False(File.Exists(Path.Combine(AppPath.TempFolder, oldBase + ".cs")));
                    Assert.True(File.Exists(pdb));
                    Assert.NotEqual(oldBase, manager.FileBase);
                }
                finally
                {
                    // The manager leaves the .pdb behind, so the test deletes it itself.
                    File.Delete(pdb);
                }
            });
        }
    }
}
