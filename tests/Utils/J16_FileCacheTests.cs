/*
 * Checks that FileCacheDataProvider writes a cache file, creates missing folders, and keeps
 * numbered .bakN copies of earlier contents. The Save helper calls CreateBackup before each write,
 * so each backup holds what the file contained before that write.
 */
using System;
using System.IO;
using BraneTro.Utils;
using Xunit;

namespace BraneTro.Tests
{
    public class J16_FileCacheTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps runs apart; xUnit calls Dispose after each test
        /// to delete it.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "j16-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(m_root))
                Directory.Delete(m_root, true);
        }

        private static void Save(ICacheDataProvider provider, string path, string text)
        {
            provider.CreateBackup(path);
            using (var writer = new StreamWriter(provider.GetWriter(path)))
                writer.Write(text);
        }

        [Fact]
        public void J16_FileCache_SavesWithBackupsAndReadsBack()
        {
            var provider = new FileCacheDataProvider();
            var path = Path.Combine(m_root, "a", "b", "cache.xml");
            // Neither the file nor its parent folders a and b exist yet, so the first Save must
            // create them.
            Assert.False(provider.IsCacheExist(path));

            Save(provider, path, "v1");
            Save(provider, path, "v2");
            Save(provider, path, "v3");

            Assert.True(provider.IsCacheExist(path));
            using (var reader = new StreamReader(provider.GetReader(path)))
                Assert.Equal("v3", reader.ReadToEnd());
            // After v1, v2 and v3 the newest backup, bak0, holds v2 and bak1 holds v1.
            Assert.Equal("v2", File.ReadAllText(path + ".bak0"));
            Assert.Equal("v1", File.ReadAllText(path + ".bak1"));
        }

        [Fact]
        public void J16_CreateBackup_OlderSlotsKeepTheirSnapshotWithinADay()
        {
            var provider = new FileCacheDataProvider();
            var path = Path.Combine(m_root, "a", "b", "cache.xml");

            for (var version = 1; version <= 6; version++)
                Save(provider, path, "v" + version);

            Assert.Equal("v5", File.ReadAllText(path + ".bak0"));
            Assert.Equal("v4", File.ReadAllText(path + ".bak1"));
            Assert.Equal("v3", File.ReadAllText(path + ".bak2"));
            // Six saves made within one run are expected to leave v5, v4 and v3 in the first three
            // slots, while slot 3 keeps v1 instead of moving to v2, and no bak5 is written.
            Assert.Equal("v1", File.ReadAllText(path + ".bak3"));
            Assert.False(File.Exists(path + ".bak5"));
        }
    }
}
