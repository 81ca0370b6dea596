/*
 * Storage of cache files: existence, reading, writing and a backup before overwrite.
 */
using System.IO;

namespace BraneTro.Utils
{
    public interface ICacheDataProvider
    {
        bool IsCacheExist(string path);

        Stream GetReader(string path);

        void CreateBackup(string path);

        Stream GetWriter(string path);
    }
}
